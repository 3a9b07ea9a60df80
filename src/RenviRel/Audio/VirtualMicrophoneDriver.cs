using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace RenviRel.Audio {
    /// <summary>
    /// The virtual audio cable driver that gives the host its "CABLE Input" sink. It is a
    /// third-party package that the exe carries as a zip; its setup installs the driver.
    /// </summary>
    internal static class VirtualMicrophoneDriver {
        const string Resource = "RenviRel.Lite.microphone-driver.zip";
        const string Setup = "setup.exe";

        /// <summary>
        /// The embedded package, checked: it opens as a zip and its setup reads through whole. A
        /// missing or damaged package throws, which fails /VERIFY.
        /// </summary>
        internal static byte[] Package() {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource))
            using (var memory = new MemoryStream()) {
                if (input == null) throw new InvalidDataException("Virtual microphone driver package is missing.");
                input.CopyTo(memory); byte[] bytes = memory.ToArray();
                using (var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
                    ZipArchiveEntry setup = zip.GetEntry(Setup);
                    if (setup == null || setup.Length == 0) throw new InvalidDataException("Virtual microphone driver package has no " + Setup + ".");
                    using (var entry = setup.Open()) entry.CopyTo(Stream.Null);
                }
                return bytes;
            }
        }
        /// <summary>
        /// --install-virtual-microphone: the person at the machine answers the setup (and the
        /// elevation prompt on Windows); its exit code is the result.
        /// </summary>
        internal static int InstallInteractive() {
            string folder = Unpack();
            try { return Run(folder, "-i", true, null); }
            finally { Delete(folder); }
        }
        /// <summary>
        /// Null when the cable is already there or the package can't be unpacked: the driver is
        /// optional and never fails the machine install.
        /// </summary>
        internal static AutomaticInstallation PrepareAutomatic(Action<string> log) {
            WindowsMicrophoneDevices.WaitForInventory();
            if (WindowsMicrophoneDevices.VirtualError == null) { log("VB-CABLE component already present"); return null; }
            try { return new AutomaticInstallation(Unpack(), log); }
            catch (Exception error) { log("VB-CABLE component not prepared: " + error.Message); return null; }
        }
        /// <summary>
        /// Unpacked before the users' docks start and run after, so a slow driver setup never
        /// delays them.
        /// </summary>
        internal sealed class AutomaticInstallation : IDisposable {
            readonly string folder; readonly Action<string> log;
            internal AutomaticInstallation(string folder, Action<string> log) { this.folder = folder; this.log = log; }
            /// <summary>
            /// The setup's exit code, -1 when it could not run or took over two minutes.
            /// </summary>
            internal int Complete() {
                try { return Run(folder, "-i -h", false, 120000); }
                catch (Exception error) { log("VB-CABLE setup failed: " + error.Message); return -1; }
            }
            public void Dispose() { Delete(folder); }
        }

        static string Unpack() {
            byte[] package = Package();
            string folder = Path.Combine(Path.GetTempPath(), "RenviRelLite-microphone-" + Guid.NewGuid().ToString("N"));
            using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read)) zip.ExtractToDirectory(folder);
            return folder;
        }
        static int Run(string folder, string arguments, bool interactive, int? timeout) {
            string setup = Path.Combine(folder, Setup);
            // Installing a driver needs an administrator: a person is asked to elevate, the
            // machine installer already runs as SYSTEM.
            var start = new ProcessStartInfo(setup, arguments) { UseShellExecute = interactive, Verb = interactive ? "runas" : "", WorkingDirectory = folder };
            using (Process process = Process.Start(start)) {
                if (timeout.HasValue && !process.WaitForExit(timeout.Value)) { try { process.Kill(); } catch (InvalidOperationException) { } return -1; }
                process.WaitForExit(); return process.ExitCode;
            }
        }
        static void Delete(string folder) { try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
