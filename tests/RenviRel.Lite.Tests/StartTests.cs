using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RenviRel.Local;
using Xunit;

namespace RenviRel.Lite.Tests
{
    [Collection("signaling")]
    public class StartTests
    {
        static Control Find(Control root, System.Func<Control, bool> match)
        {
            foreach (Control child in root.Controls) { if (match(child)) return child; Control found = Find(child, match); if (found != null) return found; }
            return null;
        }

        /// <summary>Start as Program.Main does: the dock shows the code the server derived from this user's key, collapses to its handle, comes back, and exits.</summary>
        [Fact]
        public void DockShowsOwnCodeCollapsesRestoresAndExits()
        {
            Support.FreshData();
            Support.Sta(() =>
            {
                DockScaling.Initialize();
                var form = new MainForm(true, false);
                string expected;
                using (var identity = new LiteIdentity()) expected = MainForm.FormatCode(LocalDevice.Create(identity.PublicKeyBase64, null).Code);
                Support.Run(form, dock =>
                {
                    string code = null;
                    Assert.True(dock.Until(() => form.Visible && (code = Find(form, c => Regex.IsMatch(c.Text, @"^\d{3} \d{3} \d{3}$"))?.Text) != null), "no device code shown");
                    Assert.Equal(expected, code);

                    dock.Do(() => ((Button)Find(form, c => c.Text == "›")).PerformClick());
                    Assert.True(dock.Until(() => !form.Visible), "dock did not collapse");
                    Assert.True(dock.Read(() => Application.OpenForms.OfType<DockOverlay>().Any(h => h.Visible)), "no edge handle after the collapse");
                    dock.Do(form.RestoreDock);
                    Assert.True(dock.Until(() => form.Visible), "dock did not come back");
                });
                Assert.True(Support.Pump(() => form.IsDisposed && Application.OpenForms.Count == 0), "windows left open after exit");
            });
        }
    }
}
