using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    // The setup program's windows, clicked through as a user would; needs a display (xvfb-run).
    [Collection("Display")]
    public class WizardTests
    {
        static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control parent)
        {
            foreach (System.Windows.Forms.Control c in parent.Controls)
            {
                yield return c;
                foreach (System.Windows.Forms.Control inner in All(c)) yield return inner;
            }
        }

        static Button Next(Form window)
        {
            return All(window).OfType<Button>().Single(b => b.Visible && b.Text != "Geri");
        }

        static void Pump(System.Func<bool> done, int ms = 20000)
        {
            Assert.True(System.Threading.SpinWait.SpinUntil(() => { Application.DoEvents(); return done(); }, ms));
        }

        [Fact]
        public void StatusWindowShowsItsFirstStatusAtOnceAndReleasesTheControlsEachRefreshReplaces()
        {
            using (var window = new BridgeWindow(true))
            {
                // Off Windows the worker answers at once; a slow start lets that answer come before the window is shown.
                System.Threading.Thread.Sleep(1000);
                window.Show();
                // The first status is shown before the 5 s timer's first tick.
                Pump(() => All(window).Any(c => c.Text == "Arka plan durumu alınamadı · WINDOWS_ONLY"), 3000);
                var shown = All(window).Where(c => c.Parent != window).ToList();
                // The 5 s refresh builds the status view again; what it replaced must not hold its window handles.
                Pump(() => !All(window).Contains(shown[0]));
                Assert.All(shown, c => Assert.True(c.IsDisposed));
            }
        }

        [Fact]
        public void WizardNeedsEachConsentAndEndsNotInstalledOffWindows()
        {
            using (var window = new BridgeWindow(false))
            {
                window.Show();
                Next(window).PerformClick();
                Assert.Contains(All(window), c => c.Text == "Kasanızı bulalım");
                Assert.False(Next(window).Enabled);
                All(window).OfType<CheckBox>().Single().Checked = true;
                Assert.True(Next(window).Enabled);
                Next(window).PerformClick();
                Assert.Contains(All(window), c => c.Text == "Güvenli biçimde hazırla");
                Assert.False(Next(window).Enabled);
                All(window).OfType<CheckBox>().Single().Checked = true;
                // Off Windows the elevated install refuses, so the result step says nothing was installed.
                Next(window).PerformClick();
                Assert.Contains(All(window), c => c.Text.StartsWith("KURULUM YAPILMADI"));
                Next(window).PerformClick();
                Assert.False(window.Visible);
            }
        }
    }
}
