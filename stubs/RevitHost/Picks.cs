// Stand-in for the Revit program: the modal dialogs that answer the add-in's picks.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RevitHost
{
    internal static class Picks
    {
        /// <summary>One (several) of the listed things; null when cancelled.</summary>
        public static List<T> FromList<T>(IWin32Window owner, string prompt, IList<KeyValuePair<string, T>> items, bool several)
        {
            using (var f = Dialog(prompt, several ? "Finish" : "OK"))
            {
                var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false,
                    SelectionMode = several ? SelectionMode.MultiExtended : SelectionMode.One };
                foreach (var it in items) list.Items.Add(it.Key);
                list.DoubleClick += (s, e) => { if (!several && list.SelectedIndex >= 0) f.DialogResult = DialogResult.OK; };
                f.Controls.Add(list);
                list.BringToFront();
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var picked = new List<T>();
                foreach (int i in list.SelectedIndices) picked.Add(items[i].Value);
                return picked;
            }
        }

        /// <summary>X, Y and Z in feet (Revit's internal unit); null when cancelled.</summary>
        public static double[] Point(IWin32Window owner, string prompt)
        {
            using (var f = Dialog(prompt, "OK"))
            {
                f.Height = 200;
                var boxes = new NumericUpDown[3];
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
                for (int i = 0; i < 3; i++)
                {
                    row.Controls.Add(new Label { Text = "XYZ"[i] + " (ft)", AutoSize = true, Margin = new Padding(8, 6, 2, 0) });
                    // The point is typed in, limited to ±100000 ft and three decimals. Revit takes
                    // a click on the active view's work plane.
                    boxes[i] = new NumericUpDown { Minimum = -100000, Maximum = 100000, DecimalPlaces = 3, Width = 90 };
                    boxes[i].Enter += (s, e) => ((NumericUpDown)s).Select(0, 32);
                    row.Controls.Add(boxes[i]);
                }
                f.Controls.Add(row);
                row.BringToFront();
                f.ActiveControl = boxes[0];
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                return new[] { (double)boxes[0].Value, (double)boxes[1].Value, (double)boxes[2].Value };
            }
        }

        private static Form Dialog(string prompt, string ok)
        {
            var f = new Form { Text = "Revit", Width = 520, Height = 420, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
            var okB = new Button { Text = ok, DialogResult = DialogResult.OK, Width = 90 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 90 };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(okB);
            f.Controls.Add(buttons);
            f.Controls.Add(new Label { Text = prompt, Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) });
            f.AcceptButton = okB;
            f.CancelButton = cancel;
            return f;
        }
    }
}
