/*
 * A self-sizing row holding a status label and one button. The button's click is raised again as
 * ActionClicked, and the properties pass straight through to the label and the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calvedor.Sw.Ui
{
    /// <summary>A licence or trial status text with one action button beside it.</summary>
    public sealed class LicenseStatusRow : UserControl
    {
        readonly Label _status = new Label
        {
            AutoSize = true, UseMnemonic = false, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 0),
        };
        readonly Button _action = new Button { AutoSize = true, Padding = new Padding(8, 2, 8, 2), Margin = Padding.Empty };

        public LicenseStatusRow()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var row = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty,
            };
            row.Controls.Add(_status);
            row.Controls.Add(_action);
            Controls.Add(row);
            // The sender is the row, not the inner button.
            _action.Click += (s, e) => ActionClicked?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ActionClicked;

        public string StatusText { get => _status.Text; set => _status.Text = value; }

        public Color StatusColor { get => _status.ForeColor; set => _status.ForeColor = value; }

        public string ButtonText { get => _action.Text; set => _action.Text = value; }

        /// <summary>The status text wraps at this width.</summary>
        public int StatusMaxWidth
        {
            get => _status.MaximumSize.Width;
            // Height 0 leaves the height unlimited, so the auto-sized label wraps at this width
            // and grows downward; a width of 0 removes the limit.
            set => _status.MaximumSize = new Size(value, 0);
        }
    }
}
