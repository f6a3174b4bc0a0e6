/*
 * Puts a two-part Finish / Cancel bar over Revit's own pick buttons and forwards clicks to them.
 * Start records every push button already under Revit's main window and starts a timer. Each tick
 * calls Look, which searches for new visible push buttons until it finds a row; after that it only
 * keeps the bar placed over that row. OnPaint stores the two half rectangles that the mouse
 * handlers use for hit tests. OnMouseUp posts a click to the matching Revit button, and Stop ends
 * polling and disposes the bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // A small Finish / Cancel bar laid over Revit's own pick buttons while a pick runs: it
    // looks for the push buttons that appear after it was started, sits at the right end of
    // their row and forwards clicks to Revit's buttons while they are enabled.
    internal sealed class ConfirmBar : Form
    {
        /// <summary>
        /// Callback for EnumChildWindows; returning true lets the enumeration go on to the next
        /// child window.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// WS_EX_NOACTIVATE stops a click on the bar from taking activation away from Revit's
        /// window, and WS_EX_TOOLWINDOW keeps it out of the taskbar and Alt+Tab.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
                return cp;
            }
        }

        private readonly IntPtr main;
        /// <summary>
        /// Push buttons that existed when the bar was built; only handles not in this set count as
        /// the pick's new buttons.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<IntPtr> before =
            new System.Collections.Generic.HashSet<IntPtr>();
        /// <summary>
        /// Polls at 120 ms while searching, drops to 400 ms after 40 fruitless looks, and runs at
        /// 250 ms once the row is found.
        /// </summary>
        private readonly System.Windows.Forms.Timer tick =
            new System.Windows.Forms.Timer { Interval = 120 };
        /// <summary>
        /// Both stay zero until a row is found; a non-zero finish switches Look from searching to
        /// following.
        /// </summary>
        private IntPtr finish = IntPtr.Zero, cancel = IntPtr.Zero;
        /// <summary>
        /// hot is -1 for no half, 0 for the Finish half and 1 for the Cancel half; looks counts the
        /// search ticks.
        /// </summary>
        private int hot = -1, looks;
        private readonly System.Windows.Forms.ToolTip tip = new System.Windows.Forms.ToolTip();
        /// <summary>
        /// Set in OnPaint and read by the mouse handlers, so before the first paint they are empty
        /// and clicks hit nothing.
        /// </summary>
        private Rectangle rFinish, rCancel;

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);
        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")] private static extern bool IsWindowEnabled(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "IsWindow")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        private struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll", EntryPoint = "GetParent")] private static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll", EntryPoint = "PostMessage")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// GWL_STYLE reads a window's style bits; BM_CLICK makes a button act as if it had been
        /// clicked.
        /// </summary>
        private const int GWL_STYLE = -16, BM_CLICK = 0x00F5;

        private ConfirmBar(IntPtr main)
        {
            this.main = main;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(250, 250, 250);
            Font = new System.Drawing.Font("Segoe UI", 9f);
            Size = new Size(HiDpi.P(196f), HiDpi.P(30f));
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            // If this snapshot fails, the error is logged and before stays empty, so every push
            // button later counts as new.
            try { foreach (IntPtr h in PushButtons()) before.Add(h); }
            catch (Exception ex) { Log.Write("pick confirm: " + ex.Message); }
            tick.Tick += delegate { Look(); };
        }

        /// <summary>Watch for Revit's Finish / Cancel while a pick is on. Null when Revit's
        /// main window is not known.</summary>
        public static ConfirmBar Start()
        {
            IntPtr main = RevitOwner.Instance.Handle;
            if (main == IntPtr.Zero) return null;
            ConfirmBar b = new ConfirmBar(main);
            // The timer starts only here; a bar built without Start never polls.
            b.tick.Start();
            return b;
        }

        /// <summary>Done - the pick has ended.</summary>
        public void Stop()
        {
            // The timer is stopped before disposal so no tick runs Look on a disposed form.
            tick.Stop();
            try { if (Visible) Hide(); } catch { }
            Dispose();
        }

        private System.Collections.Generic.List<IntPtr> PushButtons()
        {
            System.Collections.Generic.List<IntPtr> list = new System.Collections.Generic.List<IntPtr>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
            // EnumChildWindows also walks grandchildren, so buttons nested in panels of the main
            // window are found too.
            EnumChildWindows(main, delegate (IntPtr h, IntPtr l)
            {
                sb.Length = 0;
                if (GetClassName(h, sb, sb.Capacity) > 0 && sb.ToString().Equals("Button", StringComparison.OrdinalIgnoreCase))
                {
                    // The low four style bits hold the button type; 0 and 1 are push buttons, so
                    // check boxes, radio buttons and group boxes are skipped.
                    int t = GetWindowLong(h, GWL_STYLE) & 0xF;
                    if (t == 0 || t == 1) list.Add(h); // BS_PUSHBUTTON / BS_DEFPUSHBUTTON
                }
                return true;
            }, IntPtr.Zero);
            return list;
        }

        private void Look()
        {
            try
            {
                if (finish != IntPtr.Zero)
                {
                    // ours follows Revit's Finish: hidden while it is gone or hidden,
                    // placed on it while it shows
                    if (!IsWindow(finish) || !IsWindowVisible(finish))
                    { if (Visible) Hide(); }
                    else { Place(); Invalidate(); }
                    return;
                }
                // 40 ticks at 120 ms is about 4.8 s of searching before polling slows.
                if (++looks > 40) tick.Interval = 400;
                System.Collections.Generic.List<IntPtr> fresh = new System.Collections.Generic.List<IntPtr>();
                foreach (IntPtr h in PushButtons()) if (!before.Contains(h) && IsWindowVisible(h)) fresh.Add(h);
                // A pick row needs at least two new buttons; with fewer, the search goes on at the
                // next tick.
                if (fresh.Count < 2) return;
                IntPtr parent = GetParent(fresh[0]);
                // the new buttons that share the first one's parent and row
                var row = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, IntPtr>>();
                RECT rr;
                GetWindowRect(fresh[0], out rr);
                foreach (IntPtr h in fresh)
                {
                    RECT r;
                    // Buttons whose top is within 6 px of the first one's count as the same row;
                    // for example, tops at 500 and 504 qualify, 510 does not. A failed
                    // GetWindowRect leaves a button out.
                    if (GetParent(h) == parent && GetWindowRect(h, out r) && Math.Abs(r.Top - rr.Top) <= 6)
                        row.Add(new System.Collections.Generic.KeyValuePair<int, IntPtr>(r.Left, h));
                }
                if (row.Count < 2) return;
                // Sorting by left edge puts the row in screen order, left to right.
                row.Sort(delegate (System.Collections.Generic.KeyValuePair<int, IntPtr> a, System.Collections.Generic.KeyValuePair<int, IntPtr> b) { return a.Key.CompareTo(b.Key); });
                // the rightmost pair in the row, unless the buttons' captions say otherwise
                finish = row[row.Count - 2].Value;
                cancel = row[row.Count - 1].Value;
                foreach (System.Collections.Generic.KeyValuePair<int, IntPtr> p in row)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
                    GetWindowText(p.Value, sb, sb.Capacity);
                    // The & mnemonic marker is stripped, so "&Finish" matches "Finish"; only these
                    // English captions are compared.
                    string t = sb.ToString().Replace("&", "").Trim();
                    if (t.Equals("Finish", StringComparison.OrdinalIgnoreCase)) finish = p.Value;
                    else if (t.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) cancel = p.Value;
                }
                Place();
                // Showing with Revit's window as owner keeps the bar above that window.
                if (!Visible) Show(RevitOwner.Instance);
                tick.Interval = 250; // still followed: Revit's row may move
            }
            catch (Exception ex)
            {
                // Any failure stops the timer for good; the bar stays where and as it was until
                // Stop.
                Log.Write("pick confirm: " + ex.Message);
                tick.Stop();
            }
        }

        /// <summary>Height = the button row's height less 2, kept between 26 and 34 px (scaled);
        /// centred on the row vertically, its right edge 10 px (scaled) inside the row's or the
        /// main window's right edge, whichever is further left.</summary>
        private void Place()
        {
            // The row is measured from the Finish button's parent, or from the button itself when
            // it has none.
            IntPtr rowHost = GetParent(finish);
            RECT a, m;
            if (GetWindowRect(rowHost != IntPtr.Zero ? rowHost : finish, out a) && GetWindowRect(main, out m))
            {
                // Where P(34) is 34, a 40 px row host gives 38, which is clamped down to 34; a 20
                // px host gives 18, raised to P(26).
                int h = Math.Max(HiDpi.P(26f), Math.Min(HiDpi.P(34f), a.Bottom - a.Top - 2));
                if (Height != h) Height = h;
                int right = Math.Min(a.Right, m.Right) - HiDpi.P(10f);
                // Centres the bar vertically: with a host top of 300, a host height of 30 and a
                // bar height of 28, the bar's top is 301.
                Point want = new Point(right - Width, a.Top + (a.Bottom - a.Top - Height) / 2);
                if (Location != want) Location = want;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            using (Pen line = new Pen(Color.FromArgb(200, 200, 204)))
                g.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
            // d is the badge diameter, the bar height less 8 px scaled; half splits the bar into
            // its Finish and Cancel areas.
            int d = Height - HiDpi.P(8f), half = Width / 2;
            // The Finish badge is green only while Revit's Finish is enabled and greyed otherwise;
            // the Cancel badge is always red.
            bool confirm = finish != IntPtr.Zero && IsWindowEnabled(finish);
            rFinish = new Rectangle(0, 0, half, Height);
            rCancel = new Rectangle(half, 0, Width - half, Height);
            if (hot == 0) using (SolidBrush b = new SolidBrush(Color.FromArgb(228, 240, 230)))
                    g.FillRectangle(b, 1, 1, half - 1, Height - 2);
            if (hot == 1) using (SolidBrush b = new SolidBrush(Color.FromArgb(244, 230, 228)))
                    g.FillRectangle(b, half, 1, Width - half - 1, Height - 2);
            using (Pen b = new Pen(Color.FromArgb(220, 220, 224)))
                g.DrawLine(b, half, HiDpi.P(5f), half, Height - HiDpi.P(5f));
            Rectangle badge = new Rectangle(HiDpi.P(8f), (Height - d) / 2, d, d);
            using (SolidBrush b = new SolidBrush(confirm ? Color.FromArgb(46, 160, 67) : Color.FromArgb(170, 190, 175)))
                g.FillEllipse(b, badge);
            // The tick's three points are fractions of d, so the mark scales with the badge.
            using (Pen w = new Pen(Color.White, Math.Max(2f, d / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(w, new PointF[] { new PointF(badge.X + d * .26f, badge.Y + d * .53f), new PointF(badge.X + d * .43f, badge.Y + d * .70f), new PointF(badge.X + d * .75f, badge.Y + d * .34f) });
            // NoPrefix draws an & in a translated caption as text instead of as a mnemonic.
            TextRenderer.DrawText(g, Loc.T("Finish"), Font, new Rectangle(badge.Right + HiDpi.P(6f), 0, half - badge.Right - HiDpi.P(8f), Height), Color.FromArgb(30, 30, 32), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            Rectangle badge2 = new Rectangle(half + HiDpi.P(8f), (Height - d) / 2, d, d);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(214, 64, 52)))
                g.FillEllipse(b, badge2);
            using (Pen w = new Pen(Color.White, Math.Max(2f, d / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                float o = d * .32f, e2 = d * .68f;
                g.DrawLine(w, badge2.X + o, badge2.Y + o, badge2.X + e2, badge2.Y + e2);
                g.DrawLine(w, badge2.X + e2, badge2.Y + o, badge2.X + o, badge2.Y + e2);
            }
            TextRenderer.DrawText(g, Loc.T("Cancel"), Font, new Rectangle(badge2.Right + HiDpi.P(6f), 0, Width - badge2.Right - HiDpi.P(8f), Height), Color.FromArgb(30, 30, 32), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = rFinish.Contains(e.Location) ? 0 : (rCancel.Contains(e.Location) ? 1 : -1);
            // An empty string clears the tooltip when the pointer is over neither half.
            if (h != hot) { hot = h; Cursor = (h >= 0 ? Cursors.Hand : Cursors.Default); Invalidate(); tip.SetToolTip(this, h == 0 ? Loc.T("Finish the selection") : (h == 1 ? Loc.T("Cancel the selection") : "")); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only a left release counts; the click goes to Revit's button only while that handle is
        /// still a window and enabled, so a disabled Finish ignores it.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            IntPtr h = rFinish.Contains(e.Location) ? finish : (rCancel.Contains(e.Location) ? cancel : IntPtr.Zero);
            // PostMessage queues the click and returns without waiting for Revit to handle it.
            if (h != IntPtr.Zero && IsWindow(h) && IsWindowEnabled(h)) PostMessage(h, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
        }
        protected override void Dispose(bool disposing)
        {
            // The timer and tooltip are not in a components container, so they are disposed here
            // by hand.
            if (disposing) { tick.Dispose(); tip.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
