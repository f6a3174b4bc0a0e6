/*
 * Shows one task as a card in a feed: a header with a status dot, step count and elapsed time,
 * followed by rows that are keyed by an integer id and each carry text and a numeric state. Set
 * adds, updates or removes rows, and Finish stops the clock and settles any row still in state 0.
 * Each of these changes, and each click that collapses or expands the card, ends by calling Grew.
 * All spinners are drawn at the shared static Spin angle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// A task: one header and the steps that came out of it.
    /// A task can be worked on while another works.
    /// </summary>
    class WorkItem : FeedItem
    {
        public bool Running = true;
        public bool Stopped, Failed;

        readonly List<Row> rows = new List<Row>();
        readonly DateTime started = DateTime.Now;
        DateTime ended;
        bool collapsed;

        public WorkItem()
        {
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// State 3 removes the row with this id. Any other state creates a missing row at the end
        /// of the list, so rows are drawn in the order their ids first arrived. Null or empty text
        /// keeps the earlier label, so a call that only changes the state leaves the row's wording
        /// alone.
        /// </summary>
        public void Set(int id, string text, int state)
        {
            var row = rows.Find(x => x.Id == id);
            if (state == 3)
            {
                if (row != null) rows.Remove(row);
                Grew();
                return;
            }
            if (row == null) { row = new Row { Id = id }; rows.Add(row); }
            if (!string.IsNullOrEmpty(text)) row.Text = text;
            row.State = state;
            Grew();
        }

        public void Finish(bool stopped, bool failed)
        {
            Running = false; Stopped = stopped; Failed = failed;
            ended = DateTime.Now;
            // Rows still at state 0 become 4 if the task was stopped and 2 otherwise. In OnPaint,
            // 2 draws red and 4 falls to the dim default dot.
            foreach (var r in rows)
                if (r.State == 0)
                    r.State = stopped ? 4 : 2;
            Grew();
        }

        // thinking and planning are not steps
        int Steps { get {
            // A row with null text counts as a step, because it becomes "" and matches none of the
            // prefixes.
            return rows.Count(r => !(r.Text ?? "").StartsWith("Reading scene")
                && !(r.Text ?? "").StartsWith("Thinking")
                && !(r.Text ?? "").StartsWith("Planning"));
        } }

        /// <summary>
        /// Minutes are truncated and never wrap at the hour: 125 seconds gives "2m 05s" and 3700
        /// seconds gives "61m 40s".
        /// </summary>
        static string Time(TimeSpan t) { return (int)t.TotalMinutes + "m " + t.Seconds.ToString("00") + "s"; }

        string Header()
        {
            // While running, the time is measured to now, so the header only moves forward when
            // the card is repainted.
            var took = (Running ? DateTime.Now : ended) - started;
            // Max keeps the header at "step 1" before any counted row exists. Stopped is tested
            // before Failed, so a task that is both reads as stopped.
            if (Running) return "Working  ·  step " + Math.Max(1, Steps) + "  ·  " + Time(took);
            if (Stopped) return "Stopped  ·  " + Steps + " steps  ·  " + Time(took);
            if (Failed) return "Stopped on an error  ·  " + Time(took);
            return "Done  ·  " + Steps + " steps  ·  took " + Time(took);
        }

        public override int Measure(int width)
        {
            int rowH = Ch.P(23);
            // Three expanded rows give P(40) + 3·P(23) + P(8). The width is ignored, because long
            // row text is cut with an ellipsis rather than wrapped.
            return Ch.P(40) + (collapsed ? 0 : rows.Count * rowH + Ch.P(8));
        }

        int RowH { get { return Ch.P(23); } }

        protected override void OnClick(EventArgs e)
        {
            collapsed = !collapsed;
            Grew();
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Ch.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Ch.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), Ch.P(12f), Ch.Card, Ch.Line);
            int x = Ch.P(14), y = Ch.P(12), dot = Ch.P(12);

            var dr = new Rectangle(x, y + Ch.P(2), dot, dot);
            if (Running) DrawSpinner(g, dr, Ch.Gold);
            else using (var b = new SolidBrush(Failed ? Ch.Red : Stopped ? Ch.Muted : Ch.Green)) g.FillEllipse(b, dr);

            TextRenderer.DrawText(g, Header(), Ch.Semi,
                new Rectangle(x + dot + Ch.P(8), y - Ch.P(1), Width - Ch.P(70), Ch.P(20)),
                Running ? Ch.Text : Ch.Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, collapsed ? "▸" : "▾", Ch.Small,
                new Rectangle(Width - Ch.P(30), y, Ch.P(18), Ch.P(18)),
                Ch.Muted, TextFormatFlags.Right | TextFormatFlags.NoPrefix);

            if (collapsed) return;

            // This must match the header height and row height used in Measure, or the rows will
            // be drawn past the card's bottom edge.
            int top = Ch.P(40);
            using (var pen = new Pen(Ch.Line)) g.DrawLine(pen, Ch.P(12), top - Ch.P(4), Width - Ch.P(12), top - Ch.P(4));

            foreach (var row in rows)
            {
                var r = new Rectangle(Ch.P(18), top + Ch.P(7), Ch.P(8), Ch.P(8));
                Color c = Ch.Text;
                switch (row.State)
                {
                    case 0:
                        DrawSpinner(g, new Rectangle(Ch.P(16), top + Ch.P(5), Ch.P(11), Ch.P(11)), Ch.Gold);
                        break;
                    case 1:
                        using (var b = new SolidBrush(Ch.Green)) g.FillEllipse(b, r); break;
                    case 2:
                        using (var b = new SolidBrush(Ch.Red)) g.FillEllipse(b, r);
                        c = Color.FromArgb(240, 140, 130);
                        break;
                    default: // pending
                        using (var b = new SolidBrush(Ch.Dim)) g.FillEllipse(b, r);
                        c = Ch.Muted; break;
                }
                TextRenderer.DrawText(g, row.Text ?? "", Ch.Small,
                    new Rectangle(Ch.P(36), top + Ch.P(3), Width - Ch.P(50), RowH), c,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                top += RowH;
            }
        }

        // a short arc that rotates
        public static float Spin;
        /// <summary>
        /// Draws a faint full ring with a 100-degree arc that starts at Spin on top of it. The pen
        /// is a sixth of the box width, and never thinner than 1.5.
        /// </summary>
        static void DrawSpinner(Graphics g, Rectangle r, Color c)
        {
            using (var back = new Pen(Color.FromArgb(60, c), Math.Max(1.5f, r.Width / 6f)))
                g.DrawEllipse(back, r);
            using (var pen = new Pen(c, Math.Max(1.5f, r.Width / 6f))
                { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(pen, r, Spin, 100f);
        }

        class Row { public int Id; public string Text; public int State; }
    }
}
