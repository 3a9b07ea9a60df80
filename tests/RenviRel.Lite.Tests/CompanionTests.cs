using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static RenviRel.Lite.Tests.SessionTests;

namespace RenviRel.Lite.Tests
{
    /// <summary>Chat, files and the permission bits during a session opened as SessionTests opens one.</summary>
    [Collection("signaling")]
    public class CompanionTests
    {
        const string ChatTitle = "گفت\u200Cوگوی جلسه";
        static void Refused(SignalRClient signal, string kind, int size) { Assert.Throws<ArgumentException>(() => signal.SendForSessionAsync(signal.CurrentSessionId, kind, new byte[size]).GetAwaiter().GetResult()); }
        static bool Open(RemoteViewerForm viewer) { return Support.Pump(() => viewer.SessionOpen || viewer.IsDisposed, 60000) && viewer.SessionOpen; }

        /// <summary>
        /// The viewer's chat opens the host's chat window with the message, and a file of several
        /// chunks offered from the viewer, approved in the host's save dialog, arrives byte for byte.
        /// Without a virtual microphone sink the host grants all but the microphone bit.
        /// </summary>
        [Fact]
        public void ChatAndFileReachTheHost()
        {
            string folder = Support.TempDir(), source = Path.Combine(folder, "report.bin"), saved = Path.Combine(folder, "saved.bin");
            var data = new byte[300000]; new Random(4).NextBytes(data); File.WriteAllBytes(source, data);
            Session("1234", "1234", (viewer, host, boxes) =>
            {
                Assert.True(Open(viewer), viewer.StatusText);
                var signal = Field<SignalRClient>(viewer, "signal"); var companion = Field<SessionCompanion>(viewer, "companion");
                Assert.Equal(327, signal.Granted);
                Refused(signal, "microphone-input", 100);

                companion.ShowChat();
                Form mine = Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith(ChatTitle));
                All(mine).OfType<TextBox>().Single().Text = "سلام میزبان";
                Click(mine, "ارسال");
                Assert.True(Support.Pump(() => Application.OpenForms.Cast<Form>().Any(f => f != mine && f.Text.StartsWith(ChatTitle)
                    && All(f).OfType<Label>().Any(l => l.Text.StartsWith("طرف مقابل") && l.Text.EndsWith("سلام میزبان")))), "chat did not reach the host");

                // The offer and Mono's save dialog are modal, so a timer answers them from inside their loops.
                bool approved = false;
                using (var answer = new Timer { Interval = 150 })
                {
                    answer.Tick += delegate
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                            if (!approved && form.Text.StartsWith("دریافت فایل") && All(form).Any(c => c.Text == "تأیید و انتخاب مسیر"))
                            { approved = true; form.BeginInvoke((Action)(() => Click(form, "تأیید و انتخاب مسیر"))); }
                            else if (form.GetType().Name == "DialogForm" && form.Visible)
                            {
                                var dialog = Field<FileDialog>(form, "owner");
                                Field<ComboBox>(dialog, "fileNameComboBox").Text = saved; Field<Button>(dialog, "openSaveButton").PerformClick();
                            }
                    };
                    answer.Start();
                    Task sending = companion.SendFile(source);
                    Assert.True(Support.Pump(() => sending.IsCompleted, 60000), "transfer hung");
                }
                Assert.True(approved, "no offer reached the host");
                Assert.Equal(data, File.ReadAllBytes(saved));
                Assert.Empty(boxes);
                viewer.EndSession();
            });
        }

        /// <summary>
        /// A viewer granted screen, input and microphone only (the host's inventory finds the virtual
        /// cable at its first answer) may not chat (the send throws, the chat button says why); the
        /// host may never send microphone packets, and the viewer's are bounded.
        /// </summary>
        [Fact]
        public void ChatOutsideTheGrantAndMicrophoneDirectionAreRefused()
        {
            Session(null, "", (viewer, host, boxes) =>
            {
                host.OnIncomingRequest += request => request.RequestedAccess = 1 | 2 | 4 | 16;
                SessionDialog approval = null;
                Assert.True(Support.Pump(() => (approval = Approval()) != null, 60000), "host was not asked");
                PropertyInfo cable = typeof(RenviRel.Audio.WindowsMicrophoneDevices).GetProperty("VirtualError", BindingFlags.Static | BindingFlags.NonPublic);
                RenviRel.Audio.WindowsMicrophoneDevices.Start().Wait(); object missing = cable.GetValue(null); cable.SetValue(null, null);
                try { Click(approval, "پذیرش"); } finally { cable.SetValue(null, missing); }
                Assert.True(Open(viewer), viewer.StatusText);
                var signal = Field<SignalRClient>(viewer, "signal");
                Assert.Equal(23, signal.Granted);
                Refused(signal, "chat", 5);
                Field<SessionCompanion>(viewer, "companion").ShowChat();
                Assert.Equal("مجوز گفت\u200Cوگو برای این جلسه فعال نیست.", Field<string>(boxes.Single(), "msgbox_text"));
                Refused(host, "microphone-input", 100);
                Refused(signal, "microphone-input", 6411);
                viewer.EndSession();
            });
        }
    }
}
