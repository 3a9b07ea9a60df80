using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Web.Script.Serialization;
using SevenZip.Compression.LZMA;

namespace RenviRel.Lite {
    /// <summary>
    /// The native engine of the installed image, unpacked from the embedded payload into the
    /// install root's engine folder. Install stages the whole folder before swapping it in, so a
    /// failed install never leaves a half-written engine where NativeEngineClient looks.
    /// </summary>
    internal sealed class LiteNativeEngineDeployment : IDisposable {
        internal const string EngineFile = "RenviRel Engine.exe";
        /// <summary>The stored entry that pads the payload up to Verify's floor; it is never unpacked.</summary>
        const string Padding = ".padding";
        internal static string Folder { get { return Path.Combine(LiteInstallation.InstallRoot, "engine"); } }
        string staged;

        /// <summary>The caller has run LiteInstallation.Verify on this exe's payload.</summary>
        internal void Install() {
            staged = Folder + ".pending-" + Guid.NewGuid().ToString("N");
            Extract(staged);
            LiteInstallation.Retry(delegate { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); Directory.Move(staged, Folder); });
            staged = null;
            LiteInstallation.Log("Native engine deployed to " + Folder);
        }

        internal static void Remove() {
            LiteInstallation.Retry(delegate { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); });
        }

        internal static string PayloadHash() {
            using (Stream metadata = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenviRel.Lite.engine-build.json")) using (StreamReader reader = new StreamReader(metadata))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["Sha256"].ToString().ToUpperInvariant();
        }

        /// <summary>
        /// Decodes the payload in the layout Verify checks (5 property bytes, 8-byte length, LZMA
        /// data) and writes the zip inside it to folder.
        /// </summary>
        internal static void Extract(string folder) {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenviRel.Lite.engine.lzma")) using (MemoryStream decoded = new MemoryStream()) {
                byte[] properties = new byte[5], length = new byte[8];
                if (payload.Read(properties, 0, 5) != 5 || payload.Read(length, 0, 8) != 8) throw new InvalidDataException("Engine payload header is short.");
                Decoder decoder = new Decoder(); decoder.SetDecoderProperties(properties);
                decoder.Code(payload, decoded, payload.Length - 13, BitConverter.ToInt64(length, 0), null);
                decoded.Position = 0;
                string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
                using (ZipArchive zip = new ZipArchive(decoded, ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        if (entry.FullName == Padding || entry.Name.Length == 0) continue;
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Engine payload entry escapes its folder: " + entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, true);
                    }
            }
        }

        /// <summary>Removes a staged folder that Install did not swap in.</summary>
        public void Dispose() {
            string left = staged; staged = null;
            if (left != null && Directory.Exists(left)) try { Directory.Delete(left, true); } catch (Exception error) { LiteInstallation.Log("Staged engine cleanup failed: " + error.Message); }
        }
    }
}
