/*
 * Edits two user preferences, interface language and update checking. Both are loaded from
 * MechanismSettings when the dialog is built and written back only when Save is clicked. The
 * language list follows Loc.Lang order, so the stored value picks its row by index and Save reads
 * the choice back from the selected DilOge. A failed save keeps the dialog open; a changed
 * language is applied through Loc.Set and followed by a restart notice.
 */
using System;
using System.Windows.Forms;
using MechanismExpert.AddIn.Licensing;
using MechanismExpert.Core.Localization;
using MechanismExpert.Core.Settings;
using Calvedor.Sw.Ui;

namespace MechanismExpert.AddIn.UI
{
    /// <summary>Ayarlar — yalnızca kullanıcı tercihleri (dil, güncelleme denetimi).</summary>
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Loaded once per dialog; the Save handler changes it in place and then persists it.
        /// </summary>
        readonly MechanismSettings _ayar;
        /// <summary>
        /// DropDownList style allows only the listed languages, with no free text.
        /// </summary>
        readonly ComboBox _dil = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        readonly CheckBox _surum = new CheckBox { AutoSize = true, Margin = new Padding(0, 14, 0, 0) };

        public SettingsForm()
        {
            DialogStyle.Prepare(this);
            ProductIcon.Apply(this);
            // Load applies the stored language again; under Auto the language now in force stands for
            // the host's, which this dialog does not know.
            _ayar = MechanismSettings.Load(null, Loc.Code);
            Text = Product.WindowTitle(Loc.T("Win_Settings"));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 20, 22, 18);

            // Row order must match the numeric Loc.Lang values, because SelectedIndex below casts
            // the stored enum straight to an index: a stored German selects row 3 only if
            // Loc.Lang.German equals 3.
            _dil.Items.AddRange(new object[]
            {
                new DilOge(Loc.Lang.Auto,   Loc.T("Lang_Auto")),
                new DilOge(Loc.Lang.English,Loc.T("Lang_En")),
                new DilOge(Loc.Lang.Turkish,Loc.T("Lang_Tr")),
                new DilOge(Loc.Lang.German, Loc.T("Lang_De")),
                new DilOge(Loc.Lang.French, Loc.T("Lang_Fr")),
                new DilOge(Loc.Lang.Italian,Loc.T("Lang_It")),
                new DilOge(Loc.Lang.Spanish,Loc.T("Lang_Es")),
                new DilOge(Loc.Lang.Portuguese,Loc.T("Lang_Pt")),
                new DilOge(Loc.Lang.Polish, Loc.T("Lang_Pl")),
            });
            _dil.SelectedIndex = (int)_ayar.Language;

            var satir1 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            satir1.Controls.Add(new Label { Text = Loc.T("Fld_Language"), AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            satir1.Controls.Add(_dil);

            _surum.Text = Loc.T("Fld_CheckUpdates");
            _surum.Checked = _ayar.CheckUpdates;

            var yerlesim = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            };
            // satir1 was created with Dock Fill; it is reset to None before joining the top-down
            // panel so it keeps its own auto size.
            satir1.Dock = DockStyle.None;
            yerlesim.Controls.Add(satir1);
            yerlesim.Controls.Add(_surum);
            Controls.Add(yerlesim);

            var kaydet = new Button { Text = Loc.T("Btn_Save"), AutoSize = true, DialogResult = DialogResult.OK };
            var vazgec = new Button { Text = Loc.T("Btn_Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            DialogStyle.Footer(this, kaydet, vazgec);

            kaydet.Click += (s, e) =>
            {
                // SelectedItem is not null here: the constructor set an index, and a DropDownList
                // gives the user no way to clear it.
                var yeniDil = ((DilOge)_dil.SelectedItem!).Deger;
                // The change is judged against the loaded value before _ayar is overwritten.
                bool dilDegisti = yeniDil != _ayar.Language;
                _ayar.Language = yeniDil;
                _ayar.CheckUpdates = _surum.Checked;
                try { _ayar.Save(); }
                catch (Exception ex)
                {
                    MessageBox.Show(Loc.F("Msg_SettingsSaveFailed", ex.Message),
                        Product.Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Setting None undoes the close that the button's OK result would cause, so
                    // the user can try again or cancel.
                    DialogResult = DialogResult.None;
                    return;
                }
                if (dilDegisti)
                {
                    // The language switches only after a successful save. The restart message is
                    // looked up after Set.
                    Loc.Set(yeniDil);
                    MessageBox.Show(Loc.T("Msg_LangRestart"), Product.Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            CancelButton = vazgec;
            DialogStyle.Apply(this);
        }

        /// <summary>
        /// Pairs a Loc.Lang value with its localized name; ToString returns the name, which the
        /// ComboBox displays.
        /// </summary>
        sealed class DilOge
        {
            public readonly Loc.Lang Deger; readonly string _ad;
            public DilOge(Loc.Lang d, string ad) { Deger = d; _ad = ad; }
            public override string ToString() => _ad;
        }
    }
}
