/*
 * Drives the setup wizard's real form through its controls. It finds them by leading text or by
 * visibility, presses the one Next button page by page and reads the summary box. A second test
 * installs first and checks that a new wizard's checkboxes already match the installed components.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DorreTro.Tests
{
    /// <summary>The wizard in a real window (under Xvfb), driven through its own controls.</summary>
    public class WizardTests
    {
        /// <summary>
        /// Depth first, each control before its children, so controls inside nested panels are
        /// found too.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }

        private static T Find<T>(Form form, string text) where T : Control
        {
            // Matching is by prefix. First throws when nothing matches, which fails the test at
            // that step.
            return All(form).OfType<T>().First(c => c.Text.StartsWith(text));
        }

        private static IEnumerable<T> Shown<T>(Form form) where T : Control
        {
            // On a paged wizard the visible controls are those of the current page, so Single on
            // them fails if the page shows more than one.
            return All(form).OfType<T>().Where(c => c.Visible);
        }

        [Fact]
        public void WizardSummaryListsTheClientAndTheServer()
        {
            using (new Machine())
            using (var wizard = new WizardForm(false, null))
            {
                wizard.Show();
                // The same button is kept and clicked throughout, and on the last page its text
                // becomes Instalar.
                Button next = Find<Button>(wizard, "Siguiente");
                next.PerformClick();
                // The terms page has to be accepted before Next moves on.
                Find<RadioButton>(wizard, "Acepto").PerformClick();
                next.PerformClick();
                next.PerformClick();
                next.PerformClick();
                Find<CheckBox>(wizard, "JalneRio PuenteLAN Servidor  (con ventana)").Checked = true;
                next.PerformClick();
                Shown<NumericUpDown>(wizard).Single().Value = 7610;
                // Every visible password box gets the same key, whichever component it belongs to.
                foreach (TextBox key in Shown<TextBox>(wizard).Where(t => t.UseSystemPasswordChar)) key.Text = "clave-segura-1";
                next.PerformClick();
                next.PerformClick();
                next.PerformClick();

                string summary = Shown<TextBox>(wizard).Single(t => t.Multiline).Text;
                Assert.Contains("JalneRio PuenteLAN (cliente)", summary);
                Assert.Contains("JalneRio PuenteLAN Servidor (con ventana)", summary);
                // The client server line must follow the port chosen at 7610.
                Assert.Contains("Puerto 7610", summary);
                Assert.Contains("Servidor: 127.0.0.1:7610", summary);
                Assert.Equal("Instalar", next.Text);
            }
        }

        [Fact]
        public void SecondRunPreselectsTheInstalledChoices()
        {
            using (var m = new Machine())
            {
                InstallOptions o = m.Everything();
                // The GUI server and the manuals are turned off, so the preselection cannot simply
                // be all checked.
                o.ServerGui = false;
                o.Manuals = false;
                new Installer(o).Run();
                // Show is never called, so the preselection must already be in place once the form
                // is constructed.
                using (var wizard = new WizardForm(false, null))
                {
                    Assert.True(Find<CheckBox>(wizard, "JalneRio PuenteLAN  (cliente)").Checked);
                    Assert.False(Find<CheckBox>(wizard, "JalneRio PuenteLAN Servidor  (con ventana)").Checked);
                    Assert.True(Find<CheckBox>(wizard, "JalneRio PuenteLAN Servidor de consola").Checked);
                    Assert.False(Find<CheckBox>(wizard, "Manuales").Checked);
                    Assert.True(Find<CheckBox>(wizard, "Abrir JalneRio PuenteLAN al iniciar").Checked);
                }
            }
        }
    }
}
