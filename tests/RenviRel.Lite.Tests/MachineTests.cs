using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RenviRel.Lite.Tests
{
    /// <summary>The jobs of the machine image that run here: the secure attention service, the local smoke bridge, the driver setup, the firewall rule's removal, background start.</summary>
    [Collection("signaling")]
    public class MachineTests
    {
        static readonly string Built = Path.Combine(Support.Repo, "bin/Debug/net48");

        static Process Mono(string program, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Built, program) + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Built, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["HOME"] = Support.TempDir(); start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            Process process = Process.Start(start); process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine(); process.BeginErrorReadLine(); return process;
        }

        /// <summary>The embedded service program serves its pipe, and the client's Ctrl+Alt+Del request gets its ok.</summary>
        [Fact]
        public void SecureAttentionServiceAnswersTheClient()
        {
            using (Process service = Mono("RenviRel.Lite.SecureAttention.exe", "--console"))
                try
                {
                    Exception last = null;
                    for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(200))
                        try { SecureAttentionClient.Send().GetAwaiter().GetResult(); return; }
                        catch (Exception error) when (error is IOException || error is TimeoutException) { last = error; }
                    throw last;
                }
                finally { service.Kill(); }
        }

        /// <summary>--install-virtual-microphone runs the driver package's setup and returns its exit code.</summary>
        [Fact]
        public void DriverSetupRuns()
        {
            using (Process install = Mono("RenviRel Lite.exe", "--install-virtual-microphone"))
            { Assert.True(install.WaitForExit(60000), "setup hung"); Assert.Equal(0, install.ExitCode); }
        }

        /// <summary>
        /// The install first removes every firewall rule of its name, and the firewall answers "no rule
        /// of that name" with 0x80070002, which .NET raises as FileNotFoundException: that ends the removal.
        /// </summary>
        [Fact]
        public void FirewallRemovalEndsWhenNoRuleOfTheNameIsLeft()
        {
            MethodInfo remove = typeof(RenviRel.Local.LocalFirewall).GetMethod("Remove", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(string) }, null);
            Assert.Equal(2, remove.Invoke(null, new object[] { new Rules { Left = 2 }, "RenviRel Lite" }));
        }
        public sealed class Rules { public int Left; public object Item(string name) { if (Left == 0) throw new FileNotFoundException(); return new object(); } public void Remove(string name) { Left--; } }

        /// <summary>Host and viewer engines joined through the local TLS tunnel, as the local secure-desktop smoke joins them: frames reach the viewer.</summary>
        [Fact]
        public void LocalSmokeBridgeCarriesFrames()
        {
            Support.FreshData();
            using (var host = new NativeEngineClient(Guid.NewGuid().ToString("N")))
            using (var viewer = new NativeEngineClient(Guid.NewGuid().ToString("N")))
            using (LiteLocalSmokeBridge bridge = LiteLocalSmokeBridge.Create(Support.TempDir()).GetAwaiter().GetResult())
            {
                var frame = new TaskCompletionSource<bool>();
                viewer.OnFrameReceived += bitmap => { bitmap.Dispose(); frame.TrySetResult(true); };
                string viewerIdentity = viewer.EnsureReadyAsync(35000, CancellationToken.None).GetAwaiter().GetResult();
                string password = Guid.NewGuid().ToString("N");
                Assert.NotNull(host.HostAsync(viewerIdentity, password, 7, true).GetAwaiter().GetResult());
                bridge.Bind(host.LocalHostPort);
                Assert.False(viewer.ConnectAsync("127.0.0.1:" + bridge.Proxy(), "wrong", true).GetAwaiter().GetResult());
                Assert.True(viewer.ConnectAsync("127.0.0.1:" + bridge.Proxy(), password, true).GetAwaiter().GetResult());
                Assert.True(frame.Task.Wait(30000), "no frame through the tunnel");
            }
        }

        /// <summary>--show wins over every background flag, which match in any case.</summary>
        [Theory]
        [InlineData(true, "--auto-start-session")]
        [InlineData(true, "/verysilent")]
        [InlineData(true, "/SILENT")]
        [InlineData(false, "/SILENT", "--SHOW")]
        [InlineData(false, "--portable")]
        public void BackgroundStartFlags(bool background, params string[] args) { Assert.Equal(background, Program.BackgroundStart(args)); }

        /// <summary>
        /// A background start keeps the dock hidden with only the tray icon until the tray's «نمایش»
        /// brings it back.
        /// </summary>
        [Fact]
        public void BackgroundStartStaysInTheTray()
        {
            Support.FreshData();
            Support.Sta(() =>
            {
                DockScaling.Initialize();
                var form = new MainForm(true, true);
                form.SetBackgroundReadyId(Guid.NewGuid().ToString("N"));
                var menu = SessionTests.Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items;
                Support.Run(form, dock =>
                {
                    Assert.False(dock.Until(() => form.Visible, 3000), "background start showed the dock");
                    Assert.True(form.TrayCreated);
                    dock.Do(() => menu[0].PerformClick());
                    Assert.True(dock.Until(() => form.Visible), "dock did not come back");
                });
            });
        }
    }
}
