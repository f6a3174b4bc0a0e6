/*
 * Draws a small side-section panel into the bottom-right corner of a Graphics surface, from items
 * given in wall coordinates (metres along the wall, metres up from grade). Draw first scans the
 * items for their highest and lowest reach and word-wraps the Readings to size the panel. It then
 * derives one pixel-per-metre scale that fits both a Window-wide stretch of wall and the full
 * height. Items are painted over a hatched host body and a grade line, clipped to the drawing
 * area. Height and depth dimensions, a scale bar and the wrapped readings follow, and the caller's
 * smoothing mode is put back at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RevitParametricFacade.UI
{
    // nothing moves — reads what's there and measures it
    public class SectionInset
    {
        /// <summary>
        /// One thing to draw, tried in this order: an exact Profile outline with at least three
        /// points, then a leaning piece when Angle is set, otherwise a plain band.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// D0 and D1 may come in either order for a plain band, but A0 must be below A1 or the
            /// band is skipped; for a leaning piece D0 is its foot.
            /// </summary>
            public double A0, A1, D0, D1;
            public Color Color;
            /// <summary>
            /// Void items are filled near-black, and as plain bands they also get an accent
            /// outline.
            /// </summary>
            public bool Void;
            public List<PointF> Profile;          // outline polygon, wall coords (x along, y up); when set it's drawn exactly — no sonar, no guessing
            /// <summary>
            /// The label is drawn just above a plain band, and only when that band is wider than 30
            /// px on screen.
            /// </summary>
            public string Label;
            public double Angle = double.NaN;     // when set, the element leans this many degrees from upright → drawn as a rotated parallelogram so the fall reads off
        }

        public string Title = "SECTION";
        public double Along = 10;                // metres covered under the plan
        public double HostThickness = 0.30;      // solid being cut through; 0 = opening / no body
        public double Window = 3;                // widest stretch of plan to follow (metres)
        public List<Item> Items = new List<Item>();
        public List<string> Readings = new List<string>();
        public double Centre = double.NaN;       // wall coords of the window's middle; NaN = wall middle
        /// <summary>
        /// Tints the frame, the title, the dimensions and the void outlines.
        /// </summary>
        public Color Accent = Color.FromArgb(0xB8, 0x97, 0x5F);
        /// <summary>
        /// Rounds metres to whole millimetres: 0.3 gives "300 mm" and 0.0123 gives "12 mm".
        /// </summary>
        public static string Mm(double m) => Math.Round(m * 1000).ToString("0") + " mm";
        /// <summary>
        /// w and h are the surface size; the panel is anchored 12 px in from its bottom-right
        /// corner.
        /// </summary>
        public void Draw(Graphics g, int w, int h)
        {
            // With no items nothing is drawn at all, not even the empty frame.
            if (Items.Count == 0) return;

            // ——— what's in it ———
            double yUp = 0.01, yDn = 0;
            // yUp starts at 1 cm so the height used for scaling is never zero; yDn never rises
            // above grade (0).
            foreach (var it in Items)
            {
                double eLo = Math.Min(it.D0, it.D1), eHi = Math.Max(it.D0, it.D1);
                // A profile's own Y values widen the extent, since its outline can reach beyond
                // D0–D1.
                if (it.Profile != null) foreach (var p in it.Profile) { if (p.Y < eLo) eLo = p.Y; if (p.Y > eHi) eHi = p.Y; }
                // A leaning piece stands only cos(angle) of its length tall, plus 2 cm: a 1 m
                // piece at 60° counts as 0.52 m.
                if (!double.IsNaN(it.Angle)) { double temE = eHi - eLo; eHi = eLo + Math.Abs(Math.Cos(it.Angle * Math.PI / 180)) * temE + 0.02; }
                yUp = Math.Max(yUp, eHi);
                yDn = Math.Min(yDn, eLo);
            }

            // ——— panel: to the right, tucked under the plotted windows ———
            int pw = Math.Min(380, Math.Max(230, w / 3));
            // The panel is a third of the width clamped to 230–380 px and a quarter of the height
            // clamped to 104–160 px, so 900×600 gives 300×150.
            int ph = Math.Min(160, Math.Max(104, h / 4));
            var lines = new List<string>();
            using (var font = new Font("Segoe UI", 7.5f))
            {
                string cur = "";
                foreach (var s in Readings)
                {
                    string t = cur.Length == 0 ? s : cur + "  ·  " + s;
                    // Readings are joined with " · " until the next one would pass the inner width
                    // (pw − 16); a single reading wider than that still gets its own line and is
                    // not cut.
                    if (cur.Length > 0 && g.MeasureString(t, font).Width > pw - 16) { lines.Add(cur); cur = s; }
                    else cur = t;
                }
                if (cur.Length > 0) lines.Add(cur);
            }
            // Each wrapped line past the first adds 12 px here, and areaH and bot take the same 12
            // px back from the drawing area.
            ph += 12 * Math.Max(0, lines.Count - 1);
            int px = w - pw - 12, py = h - ph - 12;

            // The smoothing mode saved here is restored as the last step of Draw.
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bgr = new SolidBrush(Color.FromArgb(228, 30, 30, 30))) g.FillRectangle(bgr, px, py, pw, ph);
            using (var b = new Pen(Color.FromArgb(150, Accent), 1f)) g.DrawRectangle(b, px, py, pw, ph);
            using (var title = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (var ttb = new SolidBrush(Color.FromArgb(235, Accent)))
                g.DrawString(Title, title, ttb, px + 8, py + 5);

            // ——— scale: the window's width is the same on every sheet ———
            // the cut-through body always shows — a wall's line isn't where its stuff is, and centring on the line would hide every side window
            double hostHi = HostThickness <= 1e-6 ? 0 : Math.Min(HostThickness, Math.Max(0.08, yUp * 0.6));
            // Shown host depth, worked through: HostThickness 0.30 and yUp 0.2 give max(0.08,
            // 0.12) = 0.12 m; an item reaching −0.25 deepens it to 0.27 m, but never past
            // HostThickness.
            if (yDn < -1e-6 && HostThickness > 1e-6) hostHi = Math.Min(HostThickness, Math.Max(hostHi, -yDn + 0.02));
            // The depth reserved below grade is whichever is deeper, the shown body or the lowest
            // item.
            double hostLo = Math.Max(hostHi, -yDn);
            // The total height to fit, with a 12% margin plus 3 cm.
            double wallH = (yUp + hostLo) * 1.12 + 0.03;
            double areaW = pw - 16;
            double areaH = ph - 44 - 12 * Math.Max(0, lines.Count - 1);
            // Pixels per metre come from the tighter of two fits: Window (or the whole wall if
            // shorter) across, or wallH down. An areaW of 284 px and a Window of 3 m give 94.7
            // px/m when height is not the limit.
            double scale = Math.Min(areaW / Math.Min(Along, Window), areaH / wallH);
            // When height sets the scale, the shown span shrinks below Window so the drawing still
            // fills the width up to the whole wall.
            double span = Math.Min(Along, areaW / scale);

            // centred on the snippet — its own spot or the wall middle; the plan and the bands always read from the same stretch
            double mid = double.IsNaN(Centre) ? Along / 2 : Math.Max(span / 2, Math.Min(Along - span / 2, Centre));
            // mid is clamped so the window never runs off either wall end: with Along 10, span 3
            // and Centre 9.5, mid becomes 8.5, lo 7 and hi 10.
            double lo = Math.Max(0, mid - span / 2), hi = Math.Min(Along, lo + span);
            float px0 = px + 8;
            // Of the two pixel rows, the larger (lower on screen) wins. The grade sits low enough
            // for the tallest item to clear the title row, and otherwise as low as the reserved
            // below-grade depth and the reading rows allow.
            float bot = (float)Math.Max(py + 24 + yUp * scale + 3, py + ph - 22 - 12 * Math.Max(0, lines.Count - 1) - hostLo * scale);
            // Maps wall metres to pixels with lo at the area's left edge; Y is flipped so up on
            // the wall is up on screen.
            Func<double, float> X = a => (float)(px0 + (a - lo) * scale);
            Func<double, float> Y = d => (float)(bot - d * scale);
            Func<double, double, PointF> Pt = (a, d) => new PointF(X(a), Y(d));

            // ——— the cut-through body below grade (the one solid, hatched — reads at a glance) ———
            var hostR = new RectangleF(px0, Y(0), (float)((hi - lo) * scale), (float)(hostHi * scale));
            // The body is filled only when there is one; the grade line below is drawn in either
            // case.
            if (hostHi > 1e-6)
                using (var solid = new HatchBrush(HatchStyle.DarkUpwardDiagonal,
                    Color.FromArgb(120, 118, 112), Color.FromArgb(78, 76, 72))) g.FillRectangle(solid, hostR);
            // grade — one line, the read
            using (var gr = new Pen(Color.FromArgb(215, 255, 255, 255), 1.2f))
                g.DrawLine(gr, hostR.Left, Y(0), hostR.Right, Y(0));

            // ——— free-floating items: each band at its own wall-axis range ———
            g.SetClip(new RectangleF(px0 - 1, py + 20, (float)areaW + 2, (float)areaH + 6));
            // Items are painted in list order, so later ones cover earlier ones; the clip set
            // above keeps them inside the drawing area.
            foreach (var it in Items)
            {
                var fill = it.Void ? Color.FromArgb(22, 22, 22) : it.Color;
                // Profiles are drawn whole rather than trimmed to lo–hi, and the clip cuts off
                // what falls outside.
                if (it.Profile != null && it.Profile.Count >= 3) // true outline
                {
                    var pts = new PointF[it.Profile.Count];
                    for (int i = 0; i < pts.Length; i++) pts[i] = Pt(it.Profile[i].X, it.Profile[i].Y);
                    using (var fb = new SolidBrush(fill)) g.FillPolygon(fb, pts);
                    using (var ob = new Pen(Color.FromArgb(90, 0, 0, 0), 0.8f)) g.DrawPolygon(ob, pts);
                    continue;
                }
                // A band is trimmed to the visible stretch and skipped when none of it overlaps.
                double aLo = Math.Max(lo, it.A0), aHi = Math.Min(hi, it.A1);
                if (aHi <= aLo) continue;
                if (!double.IsNaN(it.Angle)) // leaning: a parallelogram
                {
                    double thg = it.Angle * Math.PI / 180;
                    // The base has thickness A1 − A0, is centred at the band's middle and at D0,
                    // and is tilted across the lean. It is then shifted by the length D1 − D0
                    // along the lean direction (sin, cos), so an Angle of 0 gives an upright
                    // rectangle from D0 to D1.
                    double dxx = (it.D1 - it.D0), dyy = Math.Sin(thg) * dxx, dzz = Math.Cos(thg) * dxx;
                    // The thickness has a 15 mm floor so thin pieces still show.
                    double thWd = Math.Max(0.015, it.A1 - it.A0);
                    double cwx = Math.Cos(thg) * thWd / 2, cwy = -Math.Sin(thg) * thWd / 2; // half the thickness, along the lean
                    double cx = (it.A0 + it.A1) / 2, cy = it.D0;
                    var quad = new[] { Pt(cx + cwx, cy + cwy), Pt(cx - cwx, cy - cwy), Pt(cx - cwx + dyy, cy - cwy + dzz), Pt(cx + cwx + dyy, cy + cwy + dzz) };
                    using (var fb = new SolidBrush(fill)) g.FillPolygon(fb, quad);
                    continue;
                }
                // The lower edge stops at the bottom of the reserved below-grade depth, so no band
                // hangs below the host.
                double dlo = Math.Max(Math.Min(it.D0, it.D1), -Math.Max(hostHi, hostLo));
                double dhi = Math.Max(it.D0, it.D1);
                // Each side is at least 1.5 px, so a hairline item stays visible.
                var r = new RectangleF(X(aLo), Y(dhi), Math.Max(1.5f, X(aHi) - X(aLo)), Math.Max(1.5f, Y(dlo) - Y(dhi)));
                using (var fb = new SolidBrush(fill)) g.FillRectangle(fb, r);
                if (it.Void) using (var ob = new Pen(Color.FromArgb(180, Accent), 1f)) g.DrawRectangle(ob, r.X, r.Y, r.Width, r.Height);
                if (!string.IsNullOrEmpty(it.Label) && r.Width > 30)
                    using (var ft = new Font("Segoe UI", 6.5f))
                    using (var tb = new SolidBrush(Color.FromArgb(230, 235, 235, 235)))
                        g.DrawString(it.Label, ft, tb, r.X + 2, r.Y - 11);
            }
            // The clip is removed before the dimensions so they can sit on the area's edges.
            g.ResetClip();

            // ——— dimensions ———
            // height
            if (yUp > 0.004)
            {
                // The height dimension runs at the window's right edge from grade to the highest
                // reach, labelled to its left and centred along it.
                float hx = X(hi) - 6;
                using (var bp = new Pen(Color.FromArgb(210, Accent), 1f))
                {
                    g.DrawLine(bp, hx, Y(0), hx, Y(yUp));
                    g.DrawLine(bp, hx - 3, Y(0), hx + 3, Y(0));
                    g.DrawLine(bp, hx - 3, Y(yUp), hx + 3, Y(yUp));
                }
                using (var ft = new Font("Segoe UI", 7f))
                using (var tb = new SolidBrush(Color.FromArgb(235, Accent)))
                {
                    string t = Mm(yUp);
                    var sz = g.MeasureString(t, ft);
                    g.DrawString(t, ft, tb, hx - sz.Width - 3, Math.Min(Y(0), Y(yUp)) + Math.Abs(Y(0) - Y(yUp)) / 2 - sz.Height / 2);
                }
            }
            if (yDn < -0.004)
            {
                // below grade to the body's lower face
                float hx = X(lo) + 6;
                using (var bp = new Pen(Color.FromArgb(210, Accent), 1f))
                {
                    g.DrawLine(bp, hx, Y(0), hx, Y(yDn));
                    g.DrawLine(bp, hx - 3, Y(yDn), hx + 3, Y(yDn));
                }
                using (var ft = new Font("Segoe UI", 7f))
                using (var tb = new SolidBrush(Color.FromArgb(235, Accent)))
                {
                    // The depth label reads "in" when a host body is shown and "below" when there
                    // is none.
                    g.DrawString(Mm(-yDn) + (hostHi > 1e-6 ? " in" : " below"), ft, tb, hx + 4, (Y(0) + Y(yDn)) / 2 - 7);
                }
            }

            // scale bar
            double desired = span > 2 ? 0.5 : 0.1;
            // The bar is 0.5 m when more than 2 m of wall shows and 0.1 m otherwise, placed under
            // the title row at the window's left.
            float barX = X(lo) + 4, barY = py + 22 + 6;
            using (var b = new Pen(Color.FromArgb(200, 220, 220, 220), 1f))
            {
                g.DrawLine(b, barX, barY, barX + (float)(desired * scale), barY);
                g.DrawLine(b, barX, barY - 3, barX, barY + 3);
                g.DrawLine(b, barX + (float)(desired * scale), barY - 3, barX + (float)(desired * scale), barY + 3);
            }
            using (var ft = new Font("Segoe UI", 6.5f))
            using (var tb = new SolidBrush(Color.FromArgb(220, 220, 220, 220)))
                g.DrawString(Mm(desired), ft, tb, barX + (float)(desired * scale) + 3, barY - 7);

            // Reading lines are stacked upward from the panel bottom: the last sits 16 px above it
            // and each earlier one 12 px higher.
            using (var ft = new Font("Segoe UI", 7.5f))
            using (var rb = new SolidBrush(Color.FromArgb(238, 238, 238)))
                for (int i = 0; i < lines.Count; i++)
                    g.DrawString(lines[i], ft, rb, px + 8, py + ph - 16 - 12 * (lines.Count - 1 - i));
            g.SmoothingMode = smoothing;
        }
    }
}
