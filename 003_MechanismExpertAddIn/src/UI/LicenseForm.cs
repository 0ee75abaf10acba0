/*
 * Shows whether a license or a trial is in force and lets the user activate a key online, release
 * it, or go the offline way by saving a request file and loading a license file that comes back.
 * Each action ends by calling DurumuTazele, which reads LicenseStore.Current again (and
 * Trial.Durum when unlicensed) and rewrites the status labels and button states. The form
 * therefore holds no license state of its own beyond the key box. The online actions are wrapped
 * in Bekle(true) and Bekle(false), and SonucGoster writes the outcome of an action into the result
 * label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Calvedor.Licensing;
using Calvedor.Sw.Ui;
using MechanismExpert.AddIn.Licensing;
using MechanismExpert.Core.Localization;

namespace MechanismExpert.AddIn.UI
{
    /// <summary>
    /// Lisans formu:
    ///   Etkinleştir   → ActivationClient.Activate
    ///   Lisansı bırak → ActivationClient.Deactivate
    ///   Kapat         → diyalog
    /// Çevrimdışı etkinleştirme için istek dosyası yazılır, lisans dosyası yüklenir.
    /// </summary>
    public sealed class LicenseForm : Form
    {
        /// <summary>
        /// Status heading and detail lines; DurumuTazele rewrites both each time it runs.
        /// </summary>
        readonly Label _durumBaslik = new Label();
        readonly Label _durumAyrinti = new Label();
        /// <summary>
        /// Key entry; the Activate button is enabled only while its trimmed text is at least
        /// ActivationClient.MinKeyLength long.
        /// </summary>
        readonly TextBox _anahtar = new TextBox();
        readonly Button _etkinlestir = new Button();
        readonly Button _birak = new Button();
        /// <summary>
        /// Result line: shows the contacting text while Bekle is on, then the last outcome in the
        /// Ok or Error color.
        /// </summary>
        readonly Label _sonuc = new Label();
        readonly Button _istekYaz = new Button();
        readonly Button _dosyaYukle = new Button();

        public LicenseForm()
        {
            // DialogStyle.Prepare runs before any control is built and DialogStyle.Apply only
            // after all are added.
            DialogStyle.Prepare(this);
            ProductIcon.Apply(this);
            Text = Product.WindowTitle(Loc.T("Win_License"));
            // The client area is fixed but AutoScroll is on, so content that outgrows 560x470
            // scrolls inside the dialog instead of resizing it.
            ClientSize = new Size(560, 470);
            AutoScroll = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            var govde = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(24, 20, 20, 8),
            };

            _durumBaslik.Font = UiFont.Title;
            // MaximumSize with width 500 and height 0 makes the auto-sized label wrap at 500
            // pixels and grow only in height.
            _durumBaslik.AutoSize = true; _durumBaslik.MaximumSize = new Size(500, 0); _durumBaslik.Margin = new Padding(0, 0, 0, 4);
            govde.Controls.Add(_durumBaslik);

            _durumAyrinti.AutoSize = true; _durumAyrinti.MaximumSize = new Size(500, 0);
            _durumAyrinti.ForeColor = UiColor.Muted;
            _durumAyrinti.Margin = new Padding(0, 0, 0, 18);
            govde.Controls.Add(_durumAyrinti);

            govde.Controls.Add(new Label { Text = Loc.T("Lic_KeyLabel"), AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            _anahtar.Width = 340;
            _anahtar.Font = UiFont.MonoLarge;
            // Typed or pasted letters are turned to upper case, and at most 40 characters are
            // accepted.
            _anahtar.CharacterCasing = CharacterCasing.Upper;
            _anahtar.MaxLength = 40;
            _anahtar.Margin = new Padding(0, 0, 0, 10);
            govde.Controls.Add(_anahtar);

            var satir = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
            _etkinlestir.Text = Loc.T("Lic_Activate"); _etkinlestir.Width = 140; _etkinlestir.Height = 32;
            _birak.Text = Loc.T("Lic_Deactivate"); _birak.Width = 170; _birak.Height = 32; _birak.Margin = new Padding(10, 0, 0, 0);
            satir.Controls.Add(_etkinlestir); satir.Controls.Add(_birak);
            govde.Controls.Add(satir);

            _sonuc.AutoSize = true; _sonuc.MaximumSize = new Size(500, 0); _sonuc.Margin = new Padding(0, 0, 0, 14);
            govde.Controls.Add(_sonuc);

            var satin = new LinkLabel
            {
                Text = Loc.T("Lic_BuyLink"), AutoSize = true, UseMnemonic = false,
                LinkColor = UiColor.Link,
            };
            // The purchase link opens through Ac, which turns a failure to launch into a warning
            // box.
            satin.LinkClicked += (s, e) => Ac("https://www.vendor.example");
            govde.Controls.Add(satin);

            // Çevrimdışı etkinleştirme
            var cvd = new GroupBox
            {
                Text = Loc.T("Lic_OfflineTitle"),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 10),
                Width = 500,
                Margin = new Padding(0, 20, 0, 0),
                ForeColor = UiColor.Text,
                Font = UiFont.Bold,
            };
            // The group box uses the bold font for its caption, so the inner panel sets the base
            // font and text color for the help label and buttons to inherit.
            var cvdIc = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Font = UiFont.Base,
                ForeColor = UiColor.Text,
            };
            var cvdYardim = new Label
            {
                Text = Loc.T("Lic_OfflineHelp"),
                AutoSize = true,
                MaximumSize = new Size(470, 0),
                ForeColor = UiColor.Muted,
                Margin = new Padding(0, 0, 0, 10),
                UseMnemonic = false,
            };
            cvdIc.Controls.Add(cvdYardim);
            var cvdSatir = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            _istekYaz.Text = Loc.T("Lic_OfflineSaveRequest"); _istekYaz.Width = 215; _istekYaz.Height = 30;
            _istekYaz.Click += (s, e) => IstekDosyasiYaz();
            _dosyaYukle.Text = Loc.T("Lic_OfflineLoadLicence"); _dosyaYukle.Width = 215; _dosyaYukle.Height = 30;
            _dosyaYukle.Margin = new Padding(10, 0, 0, 0);
            _dosyaYukle.Click += (s, e) => LisansDosyasiYukle();
            cvdSatir.Controls.Add(_istekYaz); cvdSatir.Controls.Add(_dosyaYukle);
            cvdIc.Controls.Add(cvdSatir);
            cvd.Controls.Add(cvdIc);
            govde.Controls.Add(cvd);

            Controls.Add(govde);

            var kapat = new Button { Text = Loc.T("Btn_Close"), AutoSize = true, DialogResult = DialogResult.OK };
            // Close carries DialogResult.OK, so clicking it ends the modal dialog without any
            // license action.
            DialogStyle.Footer(this, null, kapat, _birak);
            // Enter pressed in the key box triggers Activate.
            AcceptButton = _etkinlestir;

            _etkinlestir.Click += (s, e) => Etkinlestir();
            _birak.Click += (s, e) => Birak();
            _anahtar.TextChanged += (s, e) => _etkinlestir.Enabled = _anahtar.Text.Trim().Length >= ActivationClient.MinKeyLength;

            // Fills the status once at construction; until this call the status labels are empty.
            DurumuTazele();
            DialogStyle.Apply(this);
        }

        /// <summary>
        /// Rebuilds the status area. When licensed, the detail lists the masked key, activation id,
        /// seats and this machine's fingerprint, then adds at most one of the days-not-validated
        /// warning or the renewal note (ShouldWarn wins), and on its own line the clock-anomaly
        /// note. Release is enabled and the key box cleared. When unlicensed, the trial state picks
        /// between the expired and the outputs-left texts, and release is disabled. The Activate
        /// state is worked out last, so in the licensed case it reflects the cleared box.
        /// </summary>
        void DurumuTazele()
        {
            var d = LicenseStore.Current();
            if (d.Licensed)
            {
                _durumBaslik.Text = Loc.T("Lic_Licensed");
                _durumBaslik.ForeColor = UiColor.Ok;
                _durumAyrinti.Text = Loc.F("Lic_DetailLicensed",
                    d.Blob.KeyMasked, d.Blob.ActivationIdDisplay, d.Blob.Seats,
                    MachineFingerprint.Get());
                if (d.ShouldWarn)
                    _durumAyrinti.Text += Environment.NewLine + Loc.F("Lic_NotValidatedFor", d.DaysSinceValidation);
                else if (d.Stale || d.NeedsRenewal)
                    _durumAyrinti.Text += Environment.NewLine + Loc.T("Lic_NeedsRenewal");
                if (d.ClockAnomaly)
                    _durumAyrinti.Text += Environment.NewLine + Loc.T("Lic_ClockAnomaly");
                _birak.Enabled = true;
                _anahtar.Text = "";      // mevcut lisans var — anahtarı açıkta bırakma
            }
            else
            {
                var t = Trial.Durum();
                if (t.Expired)
                {
                    _durumBaslik.Text = Loc.T("Lic_TrialOver");
                    _durumBaslik.ForeColor = UiColor.Error;
                    _durumAyrinti.Text = Loc.F("Gate_TrialCountUp", Trial.MaxOutputs, "https://www.vendor.example");
                }
                else
                {
                    _durumBaslik.Text = Loc.T("Lic_TrialActive");
                    _durumBaslik.ForeColor = UiColor.Text;
                    _durumAyrinti.Text = Loc.F("Gate_TrialLeft", t.OutputsLeft, Trial.MaxOutputs);
                }
                _birak.Enabled = false;
            }
            _etkinlestir.Enabled = _anahtar.Text.Trim().Length >= ActivationClient.MinKeyLength;
        }

        /// <summary>
        /// Sends the key for online activation and, on success, stores the returned blob. A network
        /// success whose save fails is shown as a save error, not as activation. A failed
        /// activation shows the text LicenseText.For builds from the result.
        /// </summary>
        void Etkinlestir()
        {
            Bekle(true);
            var r = ActivationClient.Activate(_anahtar.Text);
            if (r.Ok && !LicenseStore.Kaydet(r.Blob, out var saveErr))
            {
                // Ağ başarılı ama diske yazılamadı
                Bekle(false);
                SonucGoster(false, Loc.F("Lic_SaveFailed", saveErr));
                DurumuTazele();
                return;
            }
            Bekle(false);
            SonucGoster(r.Ok, r.Ok ? Loc.T("Lic_ActivatedOk") : LicenseText.For(r));
            // The refresh must follow Bekle(false): that call enables both buttons no matter what,
            // and DurumuTazele sets them again from license state and key length.
            DurumuTazele();
        }

        /// <summary>
        /// Releases the stored license after a yes/no confirmation and returns quietly when none is
        /// stored. The local license is deleted only when the server call succeeds, so a failed
        /// release leaves this machine licensed.
        /// </summary>
        void Birak()
        {
            var mevcut = LicenseStore.Current();
            if (!mevcut.Licensed) return;
            if (MessageBox.Show(Loc.T("Lic_ConfirmDeactivate"), Product.Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            Bekle(true);
            // DurumuTazele clears the key box whenever a license is present, so the user must type
            // the key again before releasing. If the box is too short the server is not called and
            // a message asks for the key.
            var anahtar = _anahtar.Text.Trim();
            if (anahtar.Length < ActivationClient.MinKeyLength)
            {
                // This early return has to undo Bekle(true), or the wait cursor and disabled
                // buttons would remain.
                Bekle(false);
                SonucGoster(false, Loc.T("Lic_NeedKeyToDeactivate"));
                return;
            }
            var r = ActivationClient.Deactivate(anahtar);
            if (r.Ok) LicenseStore.Sil();
            Bekle(false);
            SonucGoster(r.Ok, r.Ok ? Loc.T("Lic_Deactivated") : LicenseText.For(r));
            DurumuTazele();
        }

        /// <summary>
        /// Enters or leaves the busy state. Entering shows the wait cursor, disables both action
        /// buttons and writes the muted contacting text. Leaving restores the cursor and enables
        /// both buttons again; the result text is left for SonucGoster to replace.
        /// </summary>
        void Bekle(bool acik)
        {
            Cursor = acik ? Cursors.WaitCursor : Cursors.Default;
            _etkinlestir.Enabled = !acik;
            _birak.Enabled = !acik;
            if (acik) { _sonuc.ForeColor = UiColor.Muted; _sonuc.Text = Loc.T("Lic_Contacting"); }
            Application.DoEvents();   // arayüz donmasın
        }

        void SonucGoster(bool ok, string mesaj)
        {
            _sonuc.ForeColor = ok ? UiColor.Ok : UiColor.Error;
            // A null message becomes an empty line, still colored for success or failure.
            _sonuc.Text = mesaj ?? "";
        }

        /// <summary>Çevrimdışı etkinleştirme talebini .txt olarak kaydet.</summary>
        void IstekDosyasiYaz()
        {
            // A key of at least MinKeyLength, after trimming, is needed to build the request;
            // otherwise an error is shown and focus goes back to the key box.
            var anahtar = _anahtar.Text.Trim();
            if (anahtar.Length < ActivationClient.MinKeyLength) { SonucGoster(false, Loc.T("Lic_OfflineNeedKey")); _anahtar.Focus(); return; }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = Loc.T("Lic_OfflineSaveRequest");
                sfd.Filter = "Text (*.txt)|*.txt";
                // The suggested name includes this machine's fingerprint, so requests saved on
                // different machines get different default names.
                sfd.FileName = "mechanism-expert-request-" + MachineFingerprint.Get() + ".txt";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Written as UTF-8 without a byte-order mark. A write failure goes to the
                    // result label instead of escaping the click handler.
                    File.WriteAllText(sfd.FileName, OfflineRequest.DosyaMetni(anahtar),
                        new UTF8Encoding(false));
                    SonucGoster(true, Loc.F("Lic_OfflineRequestSaved", "support@vendor.example"));
                }
                catch (Exception ex) { SonucGoster(false, ex.Message); }
            }
        }

        /// <summary>
        /// Reads a license file returned for an offline request. OfflineRequest.GovdeyiAyikla
        /// extracts the blob from the file text and LicenseStore.Kaydet stores it. Only a
        /// successful save refreshes the status; a refused blob shows Kaydet's error, and read or
        /// extraction exceptions show their own message.
        /// </summary>
        void LisansDosyasiYukle()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = Loc.T("Lic_OfflineLoadLicence");
                // .txt and .lic come first, with an all-files choice for license files saved under
                // another extension.
                ofd.Filter = "Licence (*.txt;*.lic)|*.txt;*.lic|All files (*.*)|*.*";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var blob = OfflineRequest.GovdeyiAyikla(File.ReadAllText(ofd.FileName));
                    if (LicenseStore.Kaydet(blob, out var err))
                    {
                        SonucGoster(true, Loc.T("Lic_OfflineLoaded"));
                        DurumuTazele();
                    }
                    else SonucGoster(false, Loc.F("Lic_OfflineBadFile", err));
                }
                catch (Exception ex) { SonucGoster(false, ex.Message); }
            }
        }

        // Bağlantı açılamazsa kullanıcı uyarılır.
        void Ac(string url)
        {
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.F("Msg_LinkFailed", url, ex.Message),
                    Product.Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
