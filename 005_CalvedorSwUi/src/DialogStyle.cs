using System.Drawing;
using System.Windows.Forms;

namespace Calvedor.Sw.Ui
{
    /// <summary>
    /// The family's dialog frame: Prepare first, Footer once the content exists, Apply last.
    /// </summary>
    public static class DialogStyle
    {
        const string FooterName = "CalvedorFooter";

        public static void Prepare(Form form)
        {
            form.Font = UiFont.Base;
            form.ForeColor = UiColor.Text;
            form.BackColor = Color.White;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ShowInTaskbar = false;
        }

        /// <summary>
        /// A bottom button row: accept and cancel on the right, the extra button on the left. The
        /// accept button becomes the form's AcceptButton.
        /// </summary>
        public static void Footer(Form form, Button accept, Button cancel = null, Button extra = null)
        {
            var row = new TableLayoutPanel
            {
                Name = FooterName, Dock = DockStyle.Bottom, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, RowCount = 1,
                Padding = new Padding(12, 8, 12, 10),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            if (extra != null) row.Controls.Add(extra, 0, 0);
            if (accept != null)
            {
                row.Controls.Add(accept, 2, 0);
                form.AcceptButton = accept;
            }
            if (cancel != null) row.Controls.Add(cancel, 3, 0);
            form.Controls.Add(row);
        }

        /// <summary>
        /// Gives every button the same minimum size and docks the footer before the content, so
        /// it keeps the bottom edge whatever was added after it.
        /// </summary>
        public static void Apply(Form form)
        {
            SizeButtons(form);
            form.Controls[FooterName]?.SendToBack();
            form.PerformLayout();
        }

        static void SizeButtons(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button b) b.MinimumSize = new Size(88, 28);
                SizeButtons(c);
            }
        }
    }
}
