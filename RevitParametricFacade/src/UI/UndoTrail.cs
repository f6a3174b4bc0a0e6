using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    // A shared undo/redo trail for every form that has something to take back.
    // The mechanics are snapshot-based: capture a string that describes the
    // state, restore it, and let a short beat of normalisation decide what one
    // step is.
    //
    // Coalescing: a run of changes inside the same quarter-second beat is one
    // step. That keeps arrow-key and fling bursts from filling the stack.
    //
    // A new edit after an undo drops the redo tail. There is no branching
    // history.
    public class UndoTrail
    {
        /// <summary>
        /// Milliseconds, measured from the most recent recorded change rather than from the start
        /// of the burst. A steady burst therefore keeps extending one step.
        /// </summary>
        private const double QuickGap = 250;
        /// <summary>
        /// Past 100 steps, the oldest one is dropped.
        /// </summary>
        private const int Cap = 100;
        private readonly Func<string> capture;
        private readonly Action<string> restore;
        private readonly List<string> past = new List<string>();
        private readonly List<string> future = new List<string>();
        private string last;
        private DateTime lastPush = DateTime.MinValue;
        /// <summary>
        /// Set while restore runs, so that any Track triggered by the restore is ignored.
        /// </summary>
        private bool restoring;
        public System.Action Updated;
        public bool Started { get { return last != null; } }
        public bool CanBack { get { return past.Count > 0; } }

        public UndoTrail(Func<string> capture, Action<string> restore)
        {
            this.capture = capture;
            this.restore = restore;
        }

        // Whatever the state is now is the beginning of the trail. Do this
        // when the form becomes interactive, before the first edit reaches it.
        public void Reset()
        {
            // If capture fails, the trail stays unstarted and the next Track sets the baseline.
            try { last = capture(); } catch { last = null; }
        }

        // Call after every consumer action that might be an edit. Compares to
        // the last snapshot this trail remembers; a real change becomes a new
        // step, unless one was taken less than QuickGap ago, in which case the
        // remembered start of that run stays the thing that comes back.
        public void Track()
        {
            if (restoring) return;
            string now;
            try { now = capture(); } catch { return; }
            if (last == null) { last = now; return; }
            if (now == last) return;
            // Changes at 0, 100 and 200 ms make one step whose undo returns to the state before 0
            // ms. A change at 600 ms starts a new step. The very first change always makes a step.
            if (past.Count == 0 || (DateTime.Now - lastPush).TotalMilliseconds > QuickGap)
            {
                past.Add(last);
                if (past.Count > Cap) past.RemoveAt(0);
            }
            future.Clear();
            lastPush = DateTime.Now;
            last = now;
            if (Updated != null) Updated();
        }

        public void Back()
        {
            if (past.Count == 0) return;
            string to = past[past.Count - 1];
            past.RemoveAt(past.Count - 1);
            if (last != null) future.Add(last);
            restoring = true;
            try { restore(to); } catch { } finally { restoring = false; }
            // The state is captured again after restore, because restore may not reproduce the
            // snapshot string exactly. If that capture throws, the target string is kept.
            try { last = capture(); } catch { last = to; }
            // The next edit after an undo or redo always starts a new step.
            lastPush = DateTime.MinValue;
            if (Updated != null) Updated();
        }

        public void Forward()
        {
            if (future.Count == 0) return;
            string to = future[future.Count - 1];
            future.RemoveAt(future.Count - 1);
            if (last != null) past.Add(last);
            restoring = true;
            try { restore(to); } catch { } finally { restoring = false; }
            try { last = capture(); } catch { last = to; }
            lastPush = DateTime.MinValue;
            if (Updated != null) Updated();
        }

        // A Back button styled like the rest of this addin's form buttons: a
        // flat pill with the same Fill/TextColor/Border triple the Close and
        // Refresh row uses. Consumers set Location and wire Click.
        public static PillButton MakeButton()
        {
            // The size is in raw pixels and is not passed through HiDpi.P.
            return new PillButton { Text = "↶  Back", Size = new System.Drawing.Size(96, 30), Fill = System.Drawing.Color.FromArgb(250, 249, 245), TextColor = System.Drawing.Color.FromArgb(160, 156, 146), Border = System.Drawing.Color.FromArgb(226, 223, 214) };
        }

        // One place for the active and inactive presentation so every undo
        // control on this addin agrees.
        public static void Paint(PillButton b, bool can)
        {
            if (b == null) return;
            b.TextColor = can ? Color.FromArgb(24, 24, 22) : Color.FromArgb(170, 166, 156);
            b.Border = can ? Color.FromArgb(184, 151, 95) : Color.FromArgb(226, 223, 214);
            b.Cursor = can ? Cursors.Hand : Cursors.Default;
            b.Invalidate();
        }

        // A generic snapshot for a window that has knobs and boxes rather than
        // a domain object: every value the user can have changed, joined by a
        // separator that no field can contain. Checked lists record their
        // checked indices. Unknown control types are ignored.
        public static string Snapshot(Control root)
        {
            var sb = new StringBuilder();
            Walk(root, c =>
            {
                var n = c as NumericUpDown; var co = c as ComboBox; var ck = c as CheckBox;
                var rb = c as RadioButton; var cl = c as CheckedListBox; var tx = c as TextBox;
                // Invariant culture keeps the decimal separator the same whatever the user's
                // locale.
                if (n != null) sb.Append("n").Append(n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                else if (co != null) sb.Append("c").Append(co.SelectedIndex);
                else if (ck != null) sb.Append("k").Append(ck.Checked ? 1 : 0);
                else if (rb != null) sb.Append("r").Append(rb.Checked ? 1 : 0);
                else if (cl != null) { sb.Append("l"); foreach (var i in cl.CheckedIndices) sb.Append(i).Append(','); }
                else if (tx != null && !tx.ReadOnly) sb.Append("t").Append(tx.Text.Replace("\u001f", " ").Replace("\u001e", " "));
                else return;
                sb.Append('\u001f');
            });
            return sb.ToString();
        }

        public static void Apply(Control root, string snap)
        {
            // Restoring is by position. It assumes Walk visits the same controls in the same order
            // as when the snapshot was taken.
            var parts = snap.Split('\u001f'); int i = 0;
            Walk(root, c =>
            {
                var n = c as NumericUpDown; var co = c as ComboBox; var ck = c as CheckBox;
                var rb = c as RadioButton; var cl = c as CheckedListBox; var tx = c as TextBox;
                char kind = n != null ? 'n' : co != null ? 'c' : ck != null ? 'k' : rb != null ? 'r' : cl != null ? 'l' : tx != null && !tx.ReadOnly ? 't' : ' ';
                if (kind == ' ' || i >= parts.Length) return;
                // The index advances even when the kind prefix does not match. A control added or
                // removed in between therefore shifts every later value.
                var p = parts[i++];
                if (p.Length == 0 || p[0] != kind) return;
                var v = p.Substring(1);
                try
                {
                    // The value is clamped because assigning a NumericUpDown value outside its
                    // range throws.
                    if (n != null) { decimal d; if (decimal.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) n.Value = Math.Min(n.Maximum, Math.Max(n.Minimum, d)); }
                    else if (co != null) { var k = int.Parse(v); if (k < co.Items.Count && co.SelectedIndex != k) co.SelectedIndex = k; }
                    else if (ck != null) ck.Checked = v == "1";
                    else if (rb != null) rb.Checked = v == "1";
                    else if (cl != null) { var set = new HashSet<int>(); foreach (var x in v.Split(',')) { int k; if (int.TryParse(x, out k)) set.Add(k); } for (int j = 0; j < cl.Items.Count; j++) cl.SetItemChecked(j, set.Contains(j)); }
                    else if (tx != null && tx.Text != v) tx.Text = v;
                }
                catch { }
            });
        }

        private static void Walk(Control c, Action<Control> f)
        {
            foreach (Control k in c.Controls)
            {
                // Controls that match are not descended into. DataGridView children are never
                // visited.
                if (k is NumericUpDown || k is ComboBox || k is CheckBox || k is RadioButton || k is CheckedListBox || k is TextBox) f(k);
                else if (!(k is DataGridView)) Walk(k, f);
            }
        }
    }
}
