using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RenviRel.Lite.Tests
{
    /// <summary>
    /// A host dock and a viewer page in one process, joined through the signaling stand-in and two
    /// engine stand-ins as the program joins them.
    /// </summary>
    [Collection("signaling")]
    public class SessionTests
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// The viewer's identity comes from its own data folder; everything read later (the saved
        /// PIN, the engines) from the host's. Message boxes are closed as they open and counted.
        /// </summary>
        internal static void Session(string savedPin, string typedPin, Action<RemoteViewerForm, SignalRClient, List<Form>> check)
        {
            Support.FreshData(); var viewerIdentity = new LiteIdentity();
            Support.FreshData(); PasswordPreference.Save(savedPin);
            Support.Sta(() =>
            {
                DockScaling.Initialize();
                var boxes = new List<Form>(); Timer dismiss = Dismiss(boxes);
                var host = new MainForm(true, false);
                var signal = Field<SignalRClient>(host, "signal");
                Assert.True(Support.Pump(() => signal.DeviceCode != null), "host did not register");
                using (var standby = new NativeEngineStandby())
                using (var workspace = new SessionWorkspace(FontFamily.GenericSansSerif, false))
                {
                    var viewer = new RemoteViewerForm(signal.DeviceCode, null, typedPin, viewerIdentity, SignalingFixture.Url, standby, FontFamily.GenericSansSerif, () => false);
                    workspace.Add(viewer); viewer.Connect();
                    check(viewer, signal, boxes);
                }
                Exit(host);
                dismiss.Dispose();
            });
        }
        internal static Timer Dismiss(List<Form> boxes)
        {
            var dismiss = new Timer { Interval = 100 };
            dismiss.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) { boxes.Add(box); box.Close(); } };
            dismiss.Start(); return dismiss;
        }
        /// <summary>A private field, looked up the class chain (Mono's dialogs keep theirs in base classes).</summary>
        internal static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType) { FieldInfo field = type.GetField(name, Private); if (field != null) return (T)field.GetValue(owner); }
            throw new MissingFieldException(owner.GetType().Name, name);
        }
        /// <summary>Mono's Application.Exit leaves a quit that the next modal loop would take unless events are pumped once.</summary>
        internal static void Exit(MainForm dock) { typeof(MainForm).GetMethod("Exit", Private).Invoke(dock, null); Application.DoEvents(); }
        internal static SessionDialog Approval() { return Application.OpenForms.OfType<SessionDialog>().FirstOrDefault(d => d.Text == "درخواست اتصال" && d.Visible); }
        internal static void Click(Control root, string text) { ((Button)All(root).First(c => c is Button && c.Text == text)).PerformClick(); }
        internal static IEnumerable<Control> All(Control root) { foreach (Control child in root.Controls) { yield return child; foreach (Control inner in All(child)) yield return inner; } }

        /// <summary>
        /// A PIN typed in Persian digits that matches the saved one admits the viewer without the
        /// approval dialog; the host's screen reaches the page, and an end from the viewer returns
        /// the host to idle.
        /// </summary>
        [Fact]
        public void MatchingPinOpensTheSessionWithoutAskingAndEndReturnsBothToIdle()
        {
            Session("1234", "۱۲۳۴", (viewer, host, boxes) =>
            {
                Assert.True(Support.Pump(() => viewer.SessionOpen || viewer.IsDisposed || Approval() != null, 60000), "session did not open: " + viewer.StatusText + " boxes=" + boxes.Count);
                Assert.Null(Approval());
                Assert.True(viewer.SessionOpen, viewer.StatusText);
                Assert.True(host.SessionActive && host.IsHost);
                Assert.True(Support.Pump(() => typeof(RemoteViewerForm).GetField("frame", Private)?.GetValue(viewer) != null, 20000), "no frame from the host");
                viewer.EndSession();
                Assert.True(Support.Pump(() => !host.SessionActive && host.CurrentSessionId == Guid.Empty), "host stayed in the session");
                Assert.Empty(boxes);
            });
        }

        /// <summary>A wrong PIN is refused without asking the host; the viewer says so and closes.</summary>
        [Fact]
        public void WrongPinIsRefused()
        {
            Session("1234", "9999", (viewer, host, boxes) =>
            {
                Assert.True(Support.Pump(() => viewer.IsDisposed || Approval() != null, 60000), "viewer was not refused");
                Assert.Null(Approval());
                Assert.Equal("رد شد", viewer.StatusText);
                Assert.Single(boxes);
                Assert.False(host.SessionActive);
            });
        }

        /// <summary>With no PIN saved a password attempt is asked as usual: accept opens, deny refuses.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutSavedPinTheHostDecides(bool accept)
        {
            Session(null, "1234", (viewer, host, boxes) =>
            {
                SessionDialog approval = null;
                Assert.True(Support.Pump(() => (approval = Approval()) != null, 60000), "host was not asked");
                Click(approval, accept ? "پذیرش" : "رد");
                Assert.True(Support.Pump(() => viewer.SessionOpen || viewer.IsDisposed, 60000), "no outcome");
                Assert.Equal(accept, viewer.SessionOpen);
                Assert.Equal(accept ? "متصل" : "رد شد", viewer.StatusText);
                if (accept) viewer.EndSession();
            });
        }
    }
}
