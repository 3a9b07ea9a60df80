/*
 * Installs a resolver for embedded assemblies, handles diagnostic and installation command lines
 * that exit early, and otherwise runs a single main form per session. The switches select the
 * path: virtual microphone install, a microphone probe that writes a JSON report, secure-desktop
 * diagnostics, installer actions through LiteInstallation.Dispatch, and finally normal startup. A
 * named local mutex allows only one main instance, and later launches ask the existing one to
 * restore its window unless they are background starts. Any startup exception is logged and
 * returned as exit code 43.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace RenviRel.Lite {
    internal static class Program {
        /// <summary>
        /// Set true once this process wins the mutex; the diagnostic and installer paths return
        /// before that point.
        /// </summary>
        internal static bool EnableUpdateChecks;
        /// <summary>
        /// --show overrides the silent flags, so a launch that includes it is never treated as a
        /// background start, even alongside /SILENT. All comparisons ignore case.
        /// </summary>
        internal static bool BackgroundStart(string[] args) {
            return args.Any(arg => arg.Equals("--show", StringComparison.OrdinalIgnoreCase)) ? false :
                args.Any(arg => arg.Equals("--auto-start-session", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)
                    || arg.Equals("/SILENT", StringComparison.OrdinalIgnoreCase));
        }

        [STAThread]
        private static int Main(string[] args) {
            // Dependencies are embedded as "RenviRel.Lite.<name>.dll" resources and loaded from
            // memory. This handler is registered before anything else so later types can resolve.
            // Returning null leaves the normal load failure in place.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, request) => {
                try {
                    var name = new AssemblyName(request.Name).Name;
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        "RenviRel.Lite." + name + ".dll")) {
                        if (stream == null) return null;
                        // stream.Read may return fewer bytes than requested, so the loop reads
                        // until the buffer is full or the stream ends. A short read returns null
                        // rather than loading a truncated image.
                        var bytes = new byte[stream.Length];
                        int read = 0, count;
                        while (read < bytes.Length && (count = stream.Read(bytes,
                            read, bytes.Length - read)) > 0) read += count;
                        return read == bytes.Length ? Assembly.Load(bytes) : null;
                    }
                } catch { return null; }
            };
            try {
                if (args.Length == 1 && args[0] == "--install-virtual-microphone") {
                    return RenviRel.Audio.VirtualMicrophoneDriver.InstallInteractive();
                }
                // Usage is --microphone-smoke followed by an output path. Loading the NAudio
                // assemblies by name first makes a missing one fail here, inside the outer catch,
                // before the probe is built.
                if (args.Length == 2 && args[0] == "--microphone-smoke") {
                    foreach (string dependency in new[] { "NAudio.Core", "NAudio.WinMM", "NAudio.Wasapi" }) {
                        Assembly.Load(dependency);
                    }
                    RenviRel.Audio.WindowsMicrophoneDevices.WaitForInventory();
                    // The probe gets stub callbacks that return false or a completed task, so it
                    // only reports device state; the JSON report goes to the second argument's
                    // path.
                    var probe = new RenviRel.Audio.SessionMicrophone(
                        _ => false, _ => false, (_, __, ___) => Task.CompletedTask, null);
                    try {
                        var report = new {
                            version = LiteInstallation.Version.ToString(),
                            microphone = probe.HasMicrophone,
                            source = RenviRel.Audio.WindowsMicrophoneDevices.SourceName,
                            sourceBackend = "WASAPI endpoint ID",
                            sourceError = RenviRel.Audio.WindowsMicrophoneDevices.SourceError,
                            virtualSink = probe.HasVirtualSink,
                            virtualError = RenviRel.Audio.WindowsMicrophoneDevices.VirtualError,
                            recording = probe.IsSending,
                            deviceError = probe.DeviceError
                        };
                        File.WriteAllText(args[1], new System.Web.Script.Serialization
                            .JavaScriptSerializer().Serialize(report));
                        return 0;
                    }
                    finally { probe.Dispose(); }
                }

                if (args.Length == 2 &&
                        (args[0] == "--native-secure-desktop-smoke" ||
                            args[0] == "--native-secure-desktop-local-smoke")) {
                    if (!LiteInstallation.IsInstalledImage) {
                        throw new InvalidOperationException("The secure-desktop diagnostic requires the installed Lite image.");
                    }
                    DockScaling.Initialize();
                    LiteSecureDesktopSmoke.Run(args[1], args[0] == "--native-secure-desktop-local-smoke")
                        .GetAwaiter().GetResult();
                    return 0;
                }
                // A non-null result means the arguments were an installation command that has
                // already been handled, and its value becomes the exit code.
                int? installationExit = LiteInstallation.Dispatch(args);
                if (installationExit.HasValue) return installationExit.Value;
                // A portable copy exits with 0 when CloseOlderPortableInstances returns false.
                if (!LiteInstallation.IsInstalledImage && !LiteWindowMessages.CloseOlderPortableInstances()) {
                    return 0;
                }

                bool createdNew;
                // The Local\ prefix scopes the mutex to the current Windows session, and the
                // process that creates it owns it from the start.
                using (var single = new Mutex(true, @"Local\RenviRelLite.App", out createdNew)) {
                    if (!createdNew) {
                        if (!BackgroundStart(args)) LiteWindowMessages.RestoreExisting();
                        return 0;
                    }
                    EnableUpdateChecks = true;
                    RenviRel.Audio.WindowsVirtualMicrophoneRoute.RefreshInstallation();
                    DockScaling.Initialize();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var main = new MainForm(true, BackgroundStart(args));
                    // The token after --tray-ready-id is passed on; if the switch is absent or is
                    // the last argument, readyId is null.
                    int readyIndex = Array.IndexOf(args, "--tray-ready-id");
                    string readyId = readyIndex >= 0 && readyIndex + 1 < args.Length
                        ? args[readyIndex + 1] : null;
                    main.SetBackgroundReadyId(readyId);
                    // Signals readiness once the form is shown, reporting whether the tray icon
                    // was created.
                    main.Shown += (s, e) => LiteTrayReady.Signal(readyId, main.TrayCreated);
                    // This match is exact and case-sensitive, while BackgroundStart ignores case.
                    if (args.Contains("--show")) {
                        main.Shown += (s, e) => main.RestoreDock();
                    }
                    Application.Run(main);
                    // Keeps the mutex object reachable until the message loop ends.
                    GC.KeepAlive(single);
                    return 0;
                }
            }
            catch (Exception ex) {
                LiteInstallation.Log("FAIL startup " + ex);
                return 43;
            }
            finally { DpiCursors.DisposeAll(); }
        }
    }
}
