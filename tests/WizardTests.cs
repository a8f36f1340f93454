using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    // The onboarding wizard, clicked through as a user would; needs a display (xvfb-run).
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
