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
                Control code = null;
                Assert.True(Support.Pump(() => form.Visible && (code = Find(form, c => Regex.IsMatch(c.Text, @"^\d{3} \d{3} \d{3}$"))) != null), "no device code shown");
                Assert.Equal(expected, code.Text);

                ((Button)Find(form, c => c.Text == "›")).PerformClick();
                Assert.True(Support.Pump(() => !form.Visible), "dock did not collapse");
                Assert.Contains(Application.OpenForms.OfType<DockOverlay>(), h => h.Visible);
                form.RestoreDock();
                Assert.True(Support.Pump(() => form.Visible), "dock did not come back");

                SessionTests.Exit(form);
                Assert.True(Support.Pump(() => form.IsDisposed && Application.OpenForms.Count == 0), "windows left open after exit");
            });
        }
    }
}
