/*
 * Builds the About dialog as one fixed-width column. It holds the brand block, a license status
 * row, an update-check button with its status label, website and support links, and a close
 * footer. The license row is filled from LicenseStore and Trial when the form is built, and again
 * each time the license dialog closes. The update check runs asynchronously, and its button stays
 * disabled until the check finishes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Calvedor.Sw.Ui;
using MechanismExpert.Core.Localization;

using MechanismExpert.AddIn.Licensing;
using Calvedor.Licensing;

namespace MechanismExpert.AddIn.UI
{
    /// <summary>
    /// Hakkında penceresi. Lisans satırı LicenseStatusRow ile gösterilir;
    /// geçerli lisans ve deneme durumu aynı satırda çözülür.
    /// </summary>
    public sealed class AboutForm : Form
    {
        private readonly Label  _surumDurum = new Label();
        private readonly Button _denetle    = new Button();
        private readonly LicenseStatusRow _lisans = new LicenseStatusRow();
        /// <summary>
        /// Used as both minimum and maximum width of the column, so the content is exactly 430 wide
        /// and only its height grows.
        /// </summary>
        private const int IcerikGenisligi = 430;
        private const int Ara = 6;

        public AboutForm()
        {
            DialogStyle.Prepare(this);
            ProductIcon.Apply(this);
            Text = Product.WindowTitle(Loc.T("Win_About"));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 20, 22, 18);

            // A height of 0 in both sizes leaves the height unconstrained, while the equal widths
            // pin the column width.
            var col = new TableLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Dock = DockStyle.Fill,
                MinimumSize = new Size(IcerikGenisligi, 0), MaximumSize = new Size(IcerikGenisligi, 0)
            };

            // Marka bloğu — logo + isim + sürüm + build. Build satırı tanı/destek için.
            var ust = new TableLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 12)
            };

            var logo = new PictureBox {
                Size = new Size(56, 56), Margin = new Padding(0, 2, 12, 0),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // Any failure while locating or loading the logo leaves the picture box empty instead
            // of stopping the dialog.
            try
            {
                string p = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(AboutForm).Assembly.Location) ?? "",
                    "Resources", "logo-glass256.png");
                // Image.FromFile keeps the file open until the image is disposed, which is why the
                // image is released when the form is disposed.
                if (System.IO.File.Exists(p)) logo.Image = Image.FromFile(p);
            }
            catch { /* logo yoksa kutu boş kalır; formu boğmaz. */ }
            // PictureBox does not dispose its image, so the form releases the logo and its file.
            var logoResmi = logo.Image;
            // The image is captured once here. It is null when nothing was loaded, and the
            // null-conditional call covers that case.
            Disposed += (s, e) => logoResmi?.Dispose();

            var kimlik = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = Padding.Empty
            };
            // The top margins of 0, 3, 2 and 1 set the small vertical gaps between name, tagline,
            // version and build.
            kimlik.Controls.Add(Yazi(Product.Name, UiFont.Hero, UiColor.Text, 0, 0));
            kimlik.Controls.Add(Yazi(Product.Tagline, UiFont.Base, SystemColors.ControlDarkDark, 3, 0));
            kimlik.Controls.Add(Yazi(Loc.F("Abt_Version", Product.Version), UiFont.Base, UiColor.Muted, 2, 0));
            kimlik.Controls.Add(Yazi(Loc.F("Abt_Build", Product.BuildId),  UiFont.MonoSmall, UiColor.Muted, 1, 0));

            ust.Controls.Add(logo, 0, 0);
            ust.Controls.Add(kimlik, 1, 0);
            col.Controls.Add(ust);

            // Lisans satırı — geçerlilik ya da deneme durumu.
            _lisans.StatusMaxWidth = 280;
            _lisans.Margin = new Padding(0, 0, 0, Ara);
            // The row is refreshed after the license dialog closes, so an activation or removal
            // made there shows immediately.
            _lisans.ActionClicked += (s, e) =>
            {
                using (var f = new LicenseForm()) f.ShowDialog(this);
                LisansiTazele();
            };
            col.Controls.Add(_lisans);
            // This is the initial fill, done before the form is shown.
            LisansiTazele();

            // Sürüm denetimi.
            var altAlan = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 6, 0, 12)
            };
            _denetle.Text = Loc.T("Abt_CheckUpdates");
            _denetle.AutoSize = true; _denetle.Padding = new Padding(8, 4, 8, 4);
            _denetle.Margin = new Padding(0, 0, 12, 0);
            // Awaiting in the handler keeps the UI thread free while the check runs. SurumDenetle
            // itself guards against repeated clicks.
            _denetle.Click += async (s, e) => await SurumDenetle();

            _surumDurum.AutoSize = true;
            // The 260 maximum width makes long update messages wrap instead of widening the fixed
            // column.
            _surumDurum.MaximumSize = new Size(260, 0);
            _surumDurum.ForeColor = UiColor.Muted;
            _surumDurum.Anchor = AnchorStyles.Left;
            _surumDurum.Margin = new Padding(0, 6, 0, 0);
            // With mnemonics off, an ampersand in a version or message is displayed literally.
            _surumDurum.UseMnemonic = false;

            altAlan.Controls.Add(_denetle);
            altAlan.Controls.Add(_surumDurum);
            col.Controls.Add(altAlan);

            // Bağlantılar (site, iletişim).
            var baglantilar = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Margin = new Padding(0, 0, 0, 12)
            };
            baglantilar.Controls.Add(Baglanti(Loc.T("Abt_Website"), "https://vendor.example"));
            baglantilar.Controls.Add(Baglanti(Loc.T("Abt_Support"), "mailto:support@vendor.example"));
            col.Controls.Add(baglantilar);

            var kapat = new Button { Text = Loc.T("Btn_Close"), AutoSize = true, DialogResult = DialogResult.OK };
            Controls.Add(col);
            DialogStyle.Footer(this, kapat);
            // Escape activates the close button, whose DialogResult of OK closes the dialog.
            CancelButton = kapat;
            // Apply runs last, after every control, including the footer, has been added.
            DialogStyle.Apply(this);
        }

        /// <summary>Geçerli lisans ya da deneme durumu — LicenseStore tek kapı.</summary>
        private void LisansiTazele()
        {
            // Produces one of three states: licensed, trial over, or trial running. Only the
            // licensed state offers license management; the other two offer license entry.
            if (LicenseStore.Current().Licensed)
            {
                _lisans.StatusText  = Loc.T("Lic_Licensed");
                _lisans.StatusColor = UiColor.Ok;
                _lisans.ButtonText  = Loc.T("Abt_ManageLicense");
                return;
            }
            var t = Trial.Durum();
            if (t.Expired) {
                _lisans.StatusText  = Loc.T("Lic_TrialOver");
                _lisans.StatusColor = UiColor.Error;
            } else {
                // The remaining count and maximum come from the same counter, for example 1 and 2
                // after one counted output.
                _lisans.StatusText  = Loc.F("Gate_TrialLeft", t.OutputsLeft, Trial.MaxOutputs);
                _lisans.StatusColor = UiColor.Text;
            }
            _lisans.ButtonText = Loc.T("Abt_EnterLicense");
        }

        private static Label Yazi(string metin, Font font, Color renk, int ustBosluk, int altBosluk)
        {
            // The 360 maximum width wraps long texts inside the column. The two margin arguments
            // only set top and bottom spacing.
            return new Label {
                Text = metin, Font = font, ForeColor = renk,
                AutoSize = true, MaximumSize = new Size(360, 0), UseMnemonic = false,
                Margin = new Padding(0, ustBosluk, 0, altBosluk)
            };
        }

        private async System.Threading.Tasks.Task SurumDenetle()
        {
            // The button stays disabled for the whole check, and the finally block re-enables it
            // on every path, including early returns and exceptions.
            _denetle.Enabled = false;
            _surumDurum.ForeColor = UiColor.Muted;
            _surumDurum.Text = Loc.T("Abt_Checking");
            try
            {
                var info = await MechanismExpert.AddIn.Update.VersionChecker.CheckAsync();
                // A null result is treated as a failed check and shown in the warning color.
                if (info == null) { _surumDurum.ForeColor = UiColor.Warn; _surumDurum.Text = Loc.T("Abt_CheckFailed"); return; }
                // When the product is already current, the muted color set above is kept.
                if (!info.IsNewerThanCurrent) { _surumDurum.Text = Loc.T("Abt_UpToDate"); return; }
                _surumDurum.ForeColor = UiColor.Ok;
                _surumDurum.Text = Loc.F("Abt_UpdateAvailable", info.Latest);
            }
            finally { _denetle.Enabled = true; }
        }

        private static LinkLabel Baglanti(string metin, string url)
        {
            var l = new LinkLabel {
                Text = metin, AutoSize = true, UseMnemonic = false,
                LinkColor = UiColor.Link, Margin = new Padding(0, 0, 18, 0)
            };
            l.LinkClicked += (s, e) => {
                try { Process.Start(url); } // mailto: varsayılan e-posta istemciyi açar.
                catch (Exception ex) {
                    // A failure to open the link is reported in a warning box with the URL and
                    // error message, and the About dialog stays open.
                    MessageBox.Show(Loc.F("Msg_LinkFailed", url, ex.Message), Product.Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            return l;
        }
    }
}
