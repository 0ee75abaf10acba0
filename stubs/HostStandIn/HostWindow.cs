// Stand-in for the CAD host's main window: a menu for each command group and, for Part and
// Assembly, the command tabs that the add-ins built.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.swpublished;

namespace HostStandIn
{
    public sealed class HostWindow : Form
    {
        static readonly string[] DocTypeNames = { null, "Part", "Assembly" };

        readonly ToolTip _tips = new ToolTip();

        public HostWindow(HostApp app, List<ISwAddin> addins)
        {
            Text = "CAD host stand-in";
            ClientSize = new Size(800, 560);
            var docs = new TabControl { Dock = DockStyle.Fill };
            var menu = new MenuStrip();
            for (int docType = 1; docType < DocTypeNames.Length; docType++)
            {
                var page = new TabPage(DocTypeNames[docType]);
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                foreach (CommandManagerStandIn m in app.Managers.Values)
                    foreach (CommandTabStandIn tab in m.Tabs.Where(t => t.DocType == docType))
                    {
                        flow.Controls.Add(new Label { Text = tab.Name, AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
                        foreach (CommandTabBoxStandIn box in tab.Boxes)
                        {
                            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                            foreach (CommandItem item in box.CommandIds.Select(m.Find).Where(i => i != null))
                                row.Controls.Add(Button(m, item));
                            flow.Controls.Add(row);
                        }
                    }
                page.Controls.Add(flow);
                docs.TabPages.Add(page);
            }
            foreach (CommandManagerStandIn m in app.Managers.Values)
                foreach (CommandGroupStandIn g in m.Groups.Values.Where(g => g.Active && g.HasMenu))
                {
                    var top = new ToolStripMenuItem(g.Title) { ToolTipText = g.Tooltip };
                    foreach (CommandItem item in g.InOrder)
                    {
                        // Enabled is read once when the window is built. SolidWorks asks the
                        // enable method again as it updates its interface, so a state change shows
                        // here only in a new window.
                        var mi = new ToolStripMenuItem(item.Name) { ToolTipText = item.Hint, Enabled = m.IsEnabled(item) };
                        mi.Click += (s, e) => m.Run(item);
                        top.DropDownItems.Add(mi);
                    }
                    menu.Items.Add(top);
                }
            Controls.Add(docs);
            Controls.Add(menu);
            MainMenuStrip = menu;
            FormClosing += (s, e) => addins.ForEach(a => System.Console.WriteLine("DisconnectFromSW: " + a.DisconnectFromSW()));
        }

        Button Button(CommandManagerStandIn m, CommandItem item)
        {
            var b = new Button { Text = item.Name, AutoSize = true, Enabled = m.IsEnabled(item) };
            _tips.SetToolTip(b, item.Hint);
            b.Click += (s, e) => m.Run(item);
            return b;
        }
    }
}
