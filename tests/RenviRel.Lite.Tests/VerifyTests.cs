using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace RenviRel.Lite.Tests
{
    public class VerifyTests
    {
        static readonly string Built = Path.Combine(Support.Repo, "bin/Debug/net48");

        static int RunVerify(string folder)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "RenviRel Lite.exe") + "\" /VERIFY") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = Support.TempDir(); start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process verify = Process.Start(start)) { Assert.True(verify.WaitForExit(120000), "/VERIFY hung"); return verify.ExitCode; }
        }
        static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= haystack.Length; i++)
            { int j = 0; while (j < needle.Length && haystack[i + j] == needle[j]) j++; if (j == needle.Length) return i; }
            throw new InvalidDataException("payload not found in the exe");
        }
        static byte[] Resource(string name)
        {
            using (Stream stream = typeof(LiteInstallation).Assembly.GetManifestResourceStream(name)) using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
        }

        [Fact]
        public void BuiltExeVerifies() { Assert.Equal(0, RunVerify(Built)); }

        /// <summary>
        /// A copy of the exe with one byte of an embedded payload changed is refused as malformed
        /// (22): a digit of the engine hash record, the service's MZ header, the driver zip's
        /// local header.
        /// </summary>
        [Theory]
        [InlineData("RenviRel.Lite.engine-build.json")]
        [InlineData("RenviRel.Lite.SecureAttention.exe")]
        [InlineData("RenviRel.Lite.microphone-driver.zip")]
        public void AlteredPayloadIsRefused(string resource)
        {
            string folder = Support.TempDir();
            foreach (string file in Directory.GetFiles(Built)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string exe = Path.Combine(folder, "RenviRel Lite.exe");
            byte[] bytes = File.ReadAllBytes(exe), content = Resource(resource);
            // The hash record ends with 64 hex digits and a quote.
            int at = IndexOf(bytes, content) + (resource.EndsWith(".json") ? Encoding.ASCII.GetString(content).LastIndexOf('"') - 64 : 0);
            bytes[at] = (byte)(bytes[at] == '0' ? '1' : '0');
            File.WriteAllBytes(exe, bytes);
            Assert.Equal(22, RunVerify(folder));
        }
    }
}
