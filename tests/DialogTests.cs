using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calvedor.Sw.Ui;
using MechanismExpert.AddIn;
using MechanismExpert.AddIn.Licensing;
using MechanismExpert.AddIn.UI;
using MechanismExpert.Core.Localization;
using MechanismExpert.Core.Settings;
using Xunit;

namespace MechanismExpert.Tests
{
    public class DialogTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "me-dialog-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test starts in English. Dispose removes _root and resets the language again.
        /// </summary>
        public DialogTests() { Loc.Set(Loc.Lang.English); }

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
            Loc.Set(Loc.Lang.English);
        }

        [Fact]
        public void SettingsAreSavedAndALanguageChangeAsksForRestart()
        {
            string path = MechanismSettings.DefaultPath;
            // The test writes the real default settings file, so its bytes are kept and restored
            // in the finally block.
            byte[] old = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                new MechanismSettings().Save();
                // Auto with a German host, so the save button reads "Speichern".
                Loc.Set(Loc.Lang.Auto, "german");
                using (var form = new SettingsForm())
                {
                    form.Show();
                    // The index comes from the enum, so this relies on the combo listing languages
                    // in Loc.Lang order.
                    Ui.All(form).OfType<ComboBox>().Single().SelectedIndex = (int)Loc.Lang.French;
                    string notice = null;
                    Ui.WhenModal(() => Ui.Find<Button>(form, "Speichern").PerformClick(), box => notice = box.Text);
                    Assert.Equal((Product.Caption, "fr"), (notice, Loc.Code));
                    Assert.Equal(Loc.Lang.French, MechanismSettings.Load().Language);

                    // Same language again, so the only message is the failure's.
                    Directory.CreateDirectory(path + ".tmp");
                    // A folder at path + ".tmp" makes saving fail. DialogResult is reset so the
                    // check shows that the failure keeps the form open.
                    form.DialogResult = DialogResult.None;
                    string failure = null;
                    Ui.WhenModal(() => Ui.Find<Button>(form, "Speichern").PerformClick(), box => failure = box.Text);
                    Assert.Equal((Product.Caption, DialogResult.None, true), (failure, form.DialogResult, form.Visible));
                }
            }
            finally
            {
                if (Directory.Exists(path + ".tmp")) Directory.Delete(path + ".tmp");
                if (old != null) File.WriteAllBytes(path, old); else File.Delete(path);
            }
        }

        [Fact]
        public void AboutShowsVersionAndTrialAndRefreshesAfterTheLicenceDialog()
        {
            // logo outlives the using block so the end can check the form disposed it: Width on a
            // disposed Image throws ArgumentException.
            System.Drawing.Image logo;
            using (var product = new TestProduct())
            using (var form = new AboutForm())
            {
                logo = Ui.All(form).OfType<PictureBox>().Single().Image;
                var counter = product.Counter(_root);
                // The counter lives under _root, so the trial state goes with Dispose.
                Trial.TestSayaci(counter);
                form.Show();
                var texts = Ui.All(form).Select(c => c.Text).ToList();
                Assert.Contains(Loc.F("Abt_Version", Product.Version), texts);
                Assert.Contains(Loc.F("Abt_Build", Product.BuildId), texts);
                var row = Ui.All(form).OfType<LicenseStatusRow>().Single();

                Form opened = null;
                Ui.WhenModal(() => Ui.Find<Button>(row, Loc.T("Abt_EnterLicense")).PerformClick(), f =>
                {
                    opened = f;
                    // One output is counted while the licence dialog is open. The About row must
                    // then read 4 of 5, proving it refreshes.
                    counter.RecordSuccessfulOutput();
                });
                Assert.IsType<LicenseForm>(opened);
                Assert.Equal(Loc.F("Gate_TrialLeft", 4, 5), row.StatusText);
            }
            // The closed dialog has let go of its logo.
            Assert.Throws<ArgumentException>(() => logo.Width);
        }

        [Fact]
        public void LicenceDialogShowsTrialAndActivates()
        {
            using (var server = new FakeServer())
            using (var product = new TestProduct(server.Url))
            {
                Trial.TestSayaci(product.Counter(_root));
                using (var form = new LicenseForm())
                {
                    form.Show();
                    var texts = Ui.All(form).Select(c => c.Text).ToList();
                    Assert.Contains(Loc.T("Lic_TrialActive"), texts);
                    Assert.Contains(Loc.F("Gate_TrialLeft", 5, 5), texts);

                    // Fourteen characters, over MinKeyLength, so the key is sent. With the fake
                    // server's default answer, the dialog shows KeyNotFound.
                    Ui.All(form).OfType<TextBox>().Single().Text = "ABCD-EFGH-1234";
                    var activate = Ui.Find<Button>(form, Loc.T("Lic_Activate"));
                    activate.PerformClick();
                    Assert.Contains(Loc.T("Lic_KeyNotFound"), Ui.All(form).Select(c => c.Text));
                    Assert.Contains("ABCD-EFGH-1234", server.Requests.Single());

                    // Now a 200 carrying a licence that verifies, so it is stored and Deactivate
                    // is enabled.
                    server.Answer = _ => (200, "{\"license\":\"" + product.Licence() + "\"}");
                    activate.PerformClick();
                    texts = Ui.All(form).Select(c => c.Text).ToList();
                    Assert.Contains(Loc.T("Lic_ActivatedOk"), texts);
                    Assert.Contains(Loc.T("Lic_Licensed"), texts);
                    Assert.True(Ui.Find<Button>(form, Loc.T("Lic_Deactivate")).Enabled);
                }
            }
        }
    }
}
