using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static RenviRel.Lite.Tests.SessionTests;

namespace RenviRel.Lite.Tests
{
    /// <summary>Two docks in one process: one hosts, the other connects by code as its user would.</summary>
    [Collection("signaling")]
    public class DockTests
    {
        static bool Shows(MainForm dock, string text) { return All(dock).OfType<Button>().Any(b => b.Text.Contains(text)); }

        /// <summary>
        /// A session opened by code puts the device in the viewer dock's recent list, which a restart
        /// reads back; a favourite's name and star survive the next restart too.
        /// </summary>
        [Fact]
        public void SessionByCodeIsRememberedAndFavouriteSurvivesRestart()
        {
            // Each dock's identity comes from its own folder; from then on everything (recent list,
            // no saved PIN, engines) is read from the viewer's.
            string viewerData = Support.FreshData();
            Support.Sta(() =>
            {
                DockScaling.Initialize();
                var boxes = new List<Form>();
                using (Timer dismiss = Dismiss(boxes))
                {
                    var dock = new MainForm(false, false);
                    Support.FreshData(); var host = new MainForm(true, false);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", viewerData);
                    var signal = Field<SignalRClient>(host, "signal");
                    Assert.True(Support.Pump(() => signal.DeviceCode != null), "host did not register");
                    string code = MainForm.FormatCode(signal.DeviceCode);
                    Assert.False(Shows(dock, code));
                    dock.Connect(signal.DeviceCode);
                    SessionDialog approval = null;
                    Assert.True(Support.Pump(() => (approval = Approval()) != null, 60000), "host was not asked");
                    Click(approval, "پذیرش");
                    Assert.True(Support.Pump(() => Shows(dock, code), 60000), "no recent entry");
                    Field<SessionWorkspace>(dock, "workspace").Viewers.Single().EndSession();
                    Exit(dock); Exit(host);

                    dock = new MainForm(false, false);
                    Assert.True(Shows(dock, code), "recent list not read back");
                    using (var name = new Timer { Interval = 100 })
                    {
                        name.Tick += delegate
                        {
                            Form prompt = Application.OpenForms.OfType<SessionDialog>().FirstOrDefault(f => f.Text == "نام دستگاه" && f.Visible);
                            if (prompt != null) { FavoriteNamePrompt.Input(prompt).Text = " office\n"; Click(prompt, "ذخیره"); }
                        };
                        name.Start();
                        Click(dock, "☆");
                    }
                    Exit(dock);
                    dock = new MainForm(false, false);
                    Assert.True(Shows(dock, "office") && Shows(dock, "★") && !Shows(dock, code), "favourite lost");
                    Exit(dock);
                }
                Assert.Empty(boxes);
            });
        }
    }
}
