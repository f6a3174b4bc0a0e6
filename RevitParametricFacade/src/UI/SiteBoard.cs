using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>The site analysis board: one drawing per study read off the map and the climate,
    /// the facts behind them, and the board that puts the chosen drawings together (as a picture
    /// or a web page). Everything is drawn from what was read; a study without its data says so.</summary>
    public static class SiteBoard
    {
        /// <summary>
        /// The sixteen studies the list offers, then the person's own notes as the seventeenth
        /// drawing.
        /// </summary>
        public static readonly string[] Titles = {
            "Location and surroundings", "Figure-ground", "Building heights", "Streets and access",
            "Green and water", "Amenities within reach", "Public transport", "Ground levels",
            "Slope", "Sun path", "Temperature through the year", "Rain through the year",
            "Wind rose", "Humidity through the year", "Sunshine and radiation", "Noise from the streets",
            "Your notes on the map"
        };

        static readonly string[] Months = { "J", "F", "M", "A", "M", "J", "J", "A", "S", "O", "N", "D" };
        static readonly Color Paper = Color.FromArgb(250, 249, 246);
        static readonly Color Ink = Color.FromArgb(34, 34, 36);
        static readonly Color Muted = Color.FromArgb(120, 118, 112);
        static readonly Color Red = Color.FromArgb(214, 60, 50);
        static readonly Color Green = Color.FromArgb(120, 170, 96);
        static readonly Color Water = Color.FromArgb(110, 160, 210);

        static string F(double v, string fmt) { return double.IsNaN(v) ? "-" : v.ToString(fmt, CultureInfo.InvariantCulture); }

        /// <summary>The drawings on the board: the studies asked for (all when none were set), and
        /// the notes when there are any.</summary>
        public static List<int> Chosen(SiteRaw d)
        {
            var r = new List<int>();
            // With no study list, or a list shorter than 16, the missing entries count as chosen.
            // Index 16 (the notes) is added only when there are notes.
            for (int i = 0; i < 16; i++) if (d == null || d.Studies == null || i >= d.Studies.Length || d.Studies[i]) r.Add(i);
            if (d != null && d.MapNotes.Count > 0) r.Add(16);
            return r;
        }

        // ---------------------------------------------------------------- the facts

        /// <summary>The facts read off the site, one row each.</summary>
        public static List<SiteRow> Rows(SiteRaw d)
        {
            var rows = new List<SiteRow>();
            // Empty values show as "-".
            Action<string, string, string, string> add = (g, l, v, n) => rows.Add(new SiteRow { Group = g, Label = l, Value = string.IsNullOrEmpty(v) ? "-" : v, Note = n });
            if (d == null) return rows;
            add("Place", "Address", d.Place, "Where the land is.");
            add("Place", "Street", d.Road, "The street the land is reached from.");
            add("Place", "City", d.City, "");
            add("Place", "Country", d.Country, "");
            add("Place", "Coordinates", F(d.Lat, "0.00000") + "°, " + F(d.Lon, "0.00000") + "°", "");
            add("Place", "Height above sea level", F(d.Elevation, "0") + " m", "");
            add("Place", "Time zone", d.TimeZone, "");
            // Area and perimeter need at least three points. The perimeter wraps the last point
            // back to the first.
            double area = d.Site.Count >= 3 ? Math.Abs(SketchModel.SignedArea(d.Site)) : double.NaN;
            double per = 0; for (int i = 0; i < d.Site.Count && d.Site.Count >= 3; i++) per += SketchModel.Dist(d.Site[i], d.Site[(i + 1) % d.Site.Count]);
            add("Land", "Land area", F(area, "#,0") + " m²", "");
            add("Land", "Land perimeter", d.Site.Count >= 3 ? F(per, "#,0") + " m" : "-", "");
            add("Land", "Study area around it", F(d.Radius, "0") + " m", "");

            int nB = 0; double sumH = 0, maxH = 0, built = 0; int withH = 0;
            double streets = 0, paths = 0, green = 0; int trees = 0;
            foreach (OsmWay w in d.Ways)
            {
                if (w.Kind == "building")
                {
                    nB++; built += Math.Abs(SketchModel.SignedArea(w.Pts));
                    double h = HeightOf(w);
                    if (!double.IsNaN(h)) { sumH += h; withH++; maxH = Math.Max(maxH, h); }
                }
                else if (w.Kind == "road") streets += Length(w.Pts);
                else if (w.Kind == "path") paths += Length(w.Pts);
                else if (w.Kind == "green" && w.Closed) green += Math.Abs(SketchModel.SignedArea(w.Pts));
                // a row of trees counts one tree every 8 m
                else if (w.Kind == "treerow") trees += Math.Max(1, (int)(Length(w.Pts) / 8));
            }
            foreach (OsmNode n in d.Nodes) if (n.Kind == "tree") trees++;
            // The study area is the full circle. For example, a radius of 500 m gives about
            // 785,398 m².
            double study = Math.PI * d.Radius * d.Radius;
            add("Built", "Buildings around", nB.ToString(), "");
            // The average is taken only over buildings whose height is known.
            add("Built", "Average height", withH > 0 ? F(sumH / withH, "0.0") + " m" : "-", "From the heights and storeys the map gives.");
            add("Built", "Tallest building", withH > 0 ? F(maxH, "0.0") + " m" : "-", "");
            add("Built", "Built-up share of the study area", study > 0 ? F(100 * built / study, "0") + " %" : "-", "");
            add("Streets", "Streets", F(streets / 1000, "0.0") + " km", "");
            add("Streets", "Footpaths", F(paths / 1000, "0.0") + " km", "");
            add("Green", "Green areas", F(green / 10000, "0.00") + " ha", "");
            add("Green", "Trees", trees.ToString(), "");
            Func<string, string> count = k => { int c = 0; foreach (OsmNode n in d.Nodes) if (n.Kind == k) c++; return c.ToString(); };
            add("Around", "Schools", count("school"), "");
            add("Around", "Health", count("health"), "");
            add("Around", "Shops", count("shop"), "");
            add("Around", "Food and drink", count("food"), "");
            add("Around", "Public transport stops", count("transport"), "");

            double[] tmax = Monthly(d, d.TMax, false), tmin = Monthly(d, d.TMin, false), rain = Monthly(d, d.Rain, true);
            // ArgMax and ArgMin give -1 when every month is NaN, and those rows then show "-".
            int hot = ArgMax(tmax), cold = ArgMin(tmin), wet = ArgMax(rain);
            add("Climate", "Hottest month (mean high)", hot >= 0 ? F(tmax[hot], "0.0") + " °C · " + Month(hot) : "-", "");
            add("Climate", "Coldest month (mean low)", cold >= 0 ? F(tmin[cold], "0.0") + " °C · " + Month(cold) : "-", "");
            add("Climate", "Mean temperature", F(Mean(d.TMean), "0.0") + " °C", "");
            add("Climate", "Rain in the year", F(Sum(d.Rain), "#,0") + " mm" + (wet >= 0 ? " · " + Loc.T("wettest") + " " + Month(wet) : ""), "");
            double[] rose = Rose(d);
            int prev = ArgMax(rose);
            // The bin index times 22.5 is the bearing of that bin. An all-zero rose shows "-" and
            // not N.
            add("Climate", "Prevailing wind", prev >= 0 && rose[prev] > 0 ? Compass(prev * 22.5) + " · " + F(Mean(d.WS), "0.0") + " m/s" : "-", "");
            add("Climate", "Mean humidity", F(Mean(d.RH), "0") + " %", "");
            // Sunshine is read in seconds and shown in hours.
            add("Climate", "Sunshine in the year", F(Sum(d.Sun) / 3600, "#,0") + " h", "");
            double g0, g1; Range(d.Grid, out g0, out g1);
            add("Ground", "Ground levels", d.Grid.Length > 0 ? F(g0, "0") + " to " + F(g1, "0") + " m" : "-", "");
            add("Ground", "Average slope", d.Grid.Length > 0 ? F(MeanSlope(d), "0.0") + " %" : "-", "");
            return rows;
        }

        /// <summary>
        /// m is 0..11, while GetMonthName counts from 1.
        /// </summary>
        static string Month(int m) { return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m + 1); }

        static string Compass(double deg)
        {
            string[] n = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
            // The double modulo keeps negative bearings in range. For example, -30° gives
            // round(-1.33) = -1, then (-1 % 16 + 16) % 16 = 15, which is NNW. 350° rounds to 16
            // and wraps to N.
            return n[((int)Math.Round(deg / 22.5) % 16 + 16) % 16];
        }

        static double HeightOf(OsmWay w)
        {
            if (w.Height > 0) return w.Height;
            // A given height wins over storeys. Storeys count 3.2 m each, so 5 levels give 16 m.
            if (w.Levels > 0) return w.Levels * 3.2;
            return double.NaN;
        }

        static bool IsWater(OsmWay w) { return w.Kind == "water" || w.Kind == "waterpart" || w.Kind == "coast"; }

        static double Length(List<Pt2> pts)
        {
            double s = 0;
            for (int i = 1; i < pts.Count; i++) s += SketchModel.Dist(pts[i - 1], pts[i]);
            return s;
        }

        /// <summary>
        /// NaN only for an empty array. An array that is all NaN sums to 0.
        /// </summary>
        static double Sum(double[] a) { double s = 0; foreach (double v in a) if (!double.IsNaN(v)) s += v; return a.Length == 0 ? double.NaN : s; }
        static double Mean(double[] a)
        {
            double s = 0; int n = 0;
            foreach (double v in a) if (!double.IsNaN(v)) { s += v; n++; }
            return n == 0 ? double.NaN : s / n;
        }
        /// <summary>
        /// On ties the earliest index wins.
        /// </summary>
        static int ArgMax(double[] a) { int k = -1; for (int i = 0; i < a.Length; i++) if (!double.IsNaN(a[i]) && (k < 0 || a[i] > a[k])) k = i; return k; }
        static int ArgMin(double[] a) { int k = -1; for (int i = 0; i < a.Length; i++) if (!double.IsNaN(a[i]) && (k < 0 || a[i] < a[k])) k = i; return k; }
        static void Range(double[] a, out double lo, out double hi)
        {
            lo = double.MaxValue; hi = double.MinValue;
            foreach (double v in a) if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            // With no valid value, lo stays above hi and both become NaN.
            if (lo > hi) lo = hi = double.NaN;
        }

        /// <summary>The month (0..11) of a day of the series: from its date when there is one,
        /// otherwise by its place in the year.</summary>
        static int MonthOfDay(SiteRaw d, int day, int days)
        {
            int m;
            // The date is read as month digits at positions 5 and 6, as in "yyyy-MM-dd", and
            // clamped to 0..11. Without a date, the day's share of the series decides. For
            // example, day 200 of 365 gives 2400 / 365 = 6, which is July.
            if (day < d.Days.Length && d.Days[day] != null && d.Days[day].Length >= 7 && int.TryParse(d.Days[day].Substring(5, 2), out m)) return Math.Max(0, Math.Min(11, m - 1));
            return Math.Max(0, Math.Min(11, day * 12 / Math.Max(1, days)));
        }

        /// <summary>A daily series by month: the sum (rain) or the mean. NaN for a month without
        /// data.</summary>
        static double[] Monthly(SiteRaw d, double[] daily, bool sum)
        {
            var s = new double[12]; var n = new int[12];
            for (int i = 0; i < daily.Length; i++)
            {
                if (double.IsNaN(daily[i])) continue;
                int m = MonthOfDay(d, i, daily.Length);
                s[m] += daily[i]; n[m]++;
            }
            var r = new double[12];
            // Rain is totalled per month, everything else averaged. A month with no valid days
            // stays NaN, not 0.
            for (int m = 0; m < 12; m++) r[m] = n[m] == 0 ? double.NaN : (sum ? s[m] : s[m] / n[m]);
            return r;
        }

        /// <summary>An hourly series by month (24 values a day).</summary>
        static double[] MonthlyHourly(SiteRaw d, double[] hourly)
        {
            var s = new double[12]; var n = new int[12];
            // Each run of 24 values is one day. days is at least 1 so the fallback month split
            // never divides by zero.
            int days = Math.Max(1, hourly.Length / 24);
            for (int i = 0; i < hourly.Length; i++)
            {
                if (double.IsNaN(hourly[i])) continue;
                int m = MonthOfDay(d, i / 24, days);
                s[m] += hourly[i]; n[m]++;
            }
            var r = new double[12];
            for (int m = 0; m < 12; m++) r[m] = n[m] == 0 ? double.NaN : s[m] / n[m];
            return r;
        }

        /// <summary>How often the wind comes from each of 16 directions, weighted by its speed.</summary>
        static double[] Rose(SiteRaw d)
        {
            var r = new double[16];
            for (int i = 0; i < d.WD.Length && i < d.WS.Length; i++)
            {
                if (double.IsNaN(d.WD[i]) || double.IsNaN(d.WS[i])) continue;
                // Rounding centres each bin on its direction, so 350° falls into bin 0 (N)
                // together with 10°.
                r[((int)Math.Round(d.WD[i] / 22.5) % 16 + 16) % 16] += d.WS[i];
            }
            return r;
        }

        static double MeanSlope(SiteRaw d)
        {
            int n = d.GN;
            // The grid is n × n, row by row, with GStep metres between samples. Each cell takes
            // the rise to its right and upper neighbour: a 1 m rise over a 10 m step is 10 %.
            // Cells touching a NaN sample are left out.
            if (n < 2 || d.Grid.Length < n * n || d.GStep <= 0) return double.NaN;
            double s = 0; int c = 0;
            for (int y = 0; y < n - 1; y++)
                for (int x = 0; x < n - 1; x++)
                {
                    double z = d.Grid[y * n + x], zx = d.Grid[y * n + x + 1], zy = d.Grid[(y + 1) * n + x];
                    if (double.IsNaN(z) || double.IsNaN(zx) || double.IsNaN(zy)) continue;
                    s += 100 * Math.Sqrt((zx - z) * (zx - z) + (zy - z) * (zy - z)) / d.GStep; c++;
                }
            return c == 0 ? double.NaN : s / c;
        }

        // ---------------------------------------------------------------- the drawings

        /// <summary>Study k as a picture of w × h pixels.</summary>
        public static Bitmap Diagram(int k, SiteRaw d, int w, int h)
        {
            var b = new Bitmap(Math.Max(1, w), Math.Max(1, h));
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Paper);
                if (d == null) { Empty(g, w, h, "No data yet"); return b; }
                var r = new Rectangle(10, 10, w - 20, h - 20);
                // k follows the order of Titles: 9 sun path, 10–14 climate bars, 7 and 8 ground,
                // and every other index a map.
                switch (k)
                {
                    case 9: SunPath(g, r, d.Lat); break;
                    case 10: Bars(g, r, new[] { Monthly(d, d.TMax, false), Monthly(d, d.TMean, false), Monthly(d, d.TMin, false) }, new[] { Red, Color.FromArgb(230, 160, 60), Water }, "°C"); break;
                    case 11: Bars(g, r, new[] { Monthly(d, d.Rain, true) }, new[] { Water }, "mm"); break;
                    case 12: WindRose(g, r, Rose(d)); break;
                    case 13: Bars(g, r, new[] { MonthlyHourly(d, d.RH) }, new[] { Color.FromArgb(90, 150, 170) }, "%"); break;
                    case 14:
                    {
                        double[] sun = Monthly(d, d.Sun, true);
                        // Sunshine seconds become hours. Radiation is summed as read and labelled
                        // MJ/m².
                        for (int m = 0; m < 12; m++) sun[m] /= 3600;
                        Bars(g, r, new[] { sun, Monthly(d, d.Rad, true) }, new[] { Color.FromArgb(236, 190, 60), Color.FromArgb(200, 110, 60) }, "h · MJ/m²");
                        break;
                    }
                    case 7: case 8: Ground(g, r, d, k == 8); break;
                    default: Plan(g, r, d, k); break;
                }
            }
            return b;
        }

        static void Empty(Graphics g, int w, int h, string text)
        {
            using (var f = new Font("Segoe UI", 10f))
            using (var br = new SolidBrush(Muted))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(Loc.T(text), f, br, new RectangleF(0, 0, w, h), sf);
        }

        /// <summary>The map studies: the surroundings within the study radius, north up.</summary>
        static void Plan(Graphics g, Rectangle r, SiteRaw d, int k)
        {
            // Coordinates are metres with the origin at the middle of the drawing, and y is
            // flipped so north is up. The radius is at least 50 m. The scale fits the diameter
            // into the shorter side: 500 m in a 400 px box gives 0.4 px per metre.
            double R = Math.Max(50, d.Radius);
            float s = (float)(Math.Min(r.Width, r.Height) / (2 * R));
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            Func<Pt2, PointF> P = q => new PointF(cx + (float)q.X * s, cy - (float)q.Y * s);
            Func<List<Pt2>, PointF[]> Ps = l => { var a = new PointF[l.Count]; for (int i = 0; i < l.Count; i++) a[i] = P(l[i]); return a; };
            // Starting at 1 keeps hh / maxH finite when no building has a height.
            double maxH = 1;
            foreach (OsmWay w in d.Ways) if (w.Kind == "building") { double hh = HeightOf(w); if (!double.IsNaN(hh)) maxH = Math.Max(maxH, hh); }
            // green and water first, then streets, then buildings
            foreach (OsmWay w in d.Ways)
            {
                if (w.Pts.Count < 2) continue;
                bool green = w.Kind == "green", water = IsWater(w);
                if (!green && !water) continue;
                // Green and water appear only on the location map (0) and the green study (4).
                if (k != 0 && k != 4) continue;
                Color c = water ? Water : Green;
                if (w.Closed && w.Pts.Count >= 3) using (var br = new SolidBrush(Color.FromArgb(water ? 200 : 150, c))) g.FillPolygon(br, Ps(w.Pts));
                else using (var p = new Pen(c, 2f)) g.DrawLines(p, Ps(w.Pts));
            }
            foreach (OsmWay w in d.Ways)
            {
                if (w.Pts.Count < 2 || (w.Kind != "road" && w.Kind != "path" && w.Kind != "rail")) continue;
                // Streets are left off the figure-ground, heights and green studies.
                if (k == 1 || k == 2 || k == 4) continue;
                bool main = w.Kind == "road" && (w.Sub == "primary" || w.Sub == "secondary" || w.Sub == "trunk" || w.Sub == "motorway" || w.Sub == "tertiary");
                float width = w.Kind == "rail" ? 2f : w.Kind == "path" ? 1f : main ? 4f : 2.5f;
                Color c = w.Kind == "rail" ? Color.FromArgb(90, 90, 96) : Color.FromArgb(150, 146, 138);
                // The noise band is drawn before the street line so the line stays on top. Band
                // widths are metres scaled by s: 60 m for main roads, 25 m for the rest.
                if (k == 15)
                {
                    // the noise study: a band round each street, wider for the busier ones
                    if (w.Kind != "road") continue;
                    float band = (float)((main ? 60 : 25) * s);
                    using (var p = new Pen(Color.FromArgb(main ? 90 : 50, Red), band) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(p, Ps(w.Pts));
                }
                // The transport study greys the streets so the stops stand out.
                if (k == 6 && w.Kind != "rail") c = Color.FromArgb(200, 198, 192);
                using (var p = new Pen(c, width) { LineJoin = LineJoin.Round }) g.DrawLines(p, Ps(w.Pts));
            }
            foreach (OsmWay w in d.Ways)
            {
                if (w.Kind != "building" || w.Pts.Count < 3) continue;
                Color c = Color.FromArgb(196, 192, 184);
                if (k == 1) c = Ink;
                else if (k == 2)
                {
                    double hh = HeightOf(w);
                    // t runs from 0 to 200 with height. The tallest building gets (140, 0, 20),
                    // one at half that height (190, 100, 70), and unknown heights a flat grey.
                    int t = double.IsNaN(hh) ? 0 : (int)(200 * Math.Min(1, hh / maxH));
                    c = double.IsNaN(hh) ? Color.FromArgb(210, 208, 200) : Color.FromArgb(240 - t / 2, 200 - t, 120 - t / 2);
                }
                using (var br = new SolidBrush(c)) g.FillPolygon(br, Ps(w.Pts));
            }
            // The location map shows every point except trees, the amenities study shows all of
            // them, and the transport study shows only stops.
            if (k == 0 || k == 5 || k == 6)
                foreach (OsmNode n in d.Nodes)
                {
                    if (k == 6 && n.Kind != "transport") continue;
                    if (k == 0 && n.Kind == "tree") continue;
                    Color c = n.Kind == "transport" ? Color.FromArgb(60, 110, 200) : n.Kind == "school" ? Color.FromArgb(230, 150, 40)
                        : n.Kind == "health" ? Red : n.Kind == "food" ? Color.FromArgb(160, 90, 170) : n.Kind == "shop" ? Color.FromArgb(40, 150, 140)
                        : n.Kind == "tree" ? Green : Muted;
                    PointF q = P(n.P);
                    using (var br = new SolidBrush(c)) g.FillEllipse(br, q.X - 3, q.Y - 3, 6, 6);
                }
            if (k == 4)
                foreach (OsmNode n in d.Nodes)
                    if (n.Kind == "tree") { PointF q = P(n.P); using (var br = new SolidBrush(Green)) g.FillEllipse(br, q.X - 2.5f, q.Y - 2.5f, 5, 5); }
            if (k == 5)
                // five and ten minutes on foot from the land
                foreach (double m in new[] { 400.0, 800.0 })
                    using (var p = new Pen(Color.FromArgb(150, Ink), 1f) { DashStyle = DashStyle.Dash })
                        g.DrawEllipse(p, cx - (float)(m * s), cy - (float)(m * s), (float)(2 * m * s), (float)(2 * m * s));
            if (k == 16)
                foreach (SketchShape sh in d.MapNotes)
                {
                    if (sh.Count < 1) continue;
                    int[] rgb = ZoningModel.RgbOf(sh.Color);
                    var pts = new List<Pt2>(); for (int i = 0; i < sh.Count; i++) pts.Add(sh.At(i));
                    using (var p = new Pen(Color.FromArgb(rgb[0], rgb[1], rgb[2]), 2.5f))
                    {
                        // For a circle, the first point is the centre and R its radius in metres.
                        if (sh.Kind == SketchKind.Circle && sh.R > 0) { PointF q = P(pts[0]); float rr = (float)(sh.R * s); g.DrawEllipse(p, q.X - rr, q.Y - rr, 2 * rr, 2 * rr); }
                        else if (pts.Count >= 2) { if (sh.Closed && pts.Count >= 3) g.DrawPolygon(p, Ps(pts)); else g.DrawLines(p, Ps(pts)); }
                    }
                    if (!string.IsNullOrEmpty(sh.Name))
                        using (var f = new Font("Segoe UI", 8.5f)) using (var br = new SolidBrush(Ink)) g.DrawString(sh.Name, f, br, P(SketchModel.Centroid(pts)));
                }
            // The land outline and the study circle come last so nothing covers them.
            if (d.Site.Count >= 3) using (var p = new Pen(Red, 2.5f)) g.DrawPolygon(p, Ps(d.Site));
            using (var p = new Pen(Color.FromArgb(90, Muted), 1f) { DashStyle = DashStyle.Dot })
                g.DrawEllipse(p, cx - (float)(R * s), cy - (float)(R * s), (float)(2 * R * s), (float)(2 * R * s));
            North(g, r);
        }

        static void North(Graphics g, Rectangle r)
        {
            float x = r.Right - 16, y = r.Top + 8;
            using (var br = new SolidBrush(Ink))
            {
                g.FillPolygon(br, new[] { new PointF(x, y), new PointF(x - 6, y + 16), new PointF(x + 6, y + 16) });
                using (var f = new Font("Segoe UI", 7.5f)) g.DrawString("N", f, br, x - 5, y + 17);
            }
        }

        /// <summary>The ground levels as bands of colour, or the slope between the samples.</summary>
        static void Ground(Graphics g, Rectangle r, SiteRaw d, bool slope)
        {
            int n = d.GN;
            // Fewer than n × n samples leaves nothing to draw.
            if (n < 2 || d.Grid.Length < n * n) { Empty(g, r.Width + 20, r.Height + 20, "No ground levels were read"); return; }
            var v = new double[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    if (!slope) { v[y * n + x] = d.Grid[y * n + x]; continue; }
                    // Inside the grid the slope uses central differences over two steps. At the
                    // edges it uses one-sided differences over one step, so the divisor never
                    // spans zero cells.
                    int x1 = Math.Min(n - 1, x + 1), x0 = Math.Max(0, x - 1), y1 = Math.Min(n - 1, y + 1), y0 = Math.Max(0, y - 1);
                    double gx = (d.Grid[y * n + x1] - d.Grid[y * n + x0]) / ((x1 - x0) * d.GStep);
                    double gy = (d.Grid[y1 * n + x] - d.Grid[y0 * n + x]) / ((y1 - y0) * d.GStep);
                    v[y * n + x] = 100 * Math.Sqrt(gx * gx + gy * gy);
                }
            double lo, hi; Range(v, out lo, out hi);
            if (double.IsNaN(lo)) { Empty(g, r.Width + 20, r.Height + 20, "No ground levels were read"); return; }
            float cell = Math.Min(r.Width, r.Height) / (float)n;
            float ox = r.X + (r.Width - cell * n) / 2f, oy = r.Y + (r.Height - cell * n) / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // A flat range takes the middle colour and does not divide by zero.
                    double t = hi - lo < 1e-9 ? 0.5 : (v[y * n + x] - lo) / (hi - lo);
                    Color c = slope ? Color.FromArgb(255, (int)(230 - 150 * t), (int)(200 - 170 * t))
                                    : Color.FromArgb((int)(90 + 150 * t), (int)(150 + 60 * t), (int)(110 - 40 * t));
                    // row 0 is the south edge, drawn at the bottom
                    using (var br = new SolidBrush(c)) g.FillRectangle(br, ox + x * cell, oy + (n - 1 - y) * cell, cell + 1, cell + 1);
                }
            using (var f = new Font("Segoe UI", 8f)) using (var br = new SolidBrush(Ink))
                g.DrawString(slope ? F(lo, "0") + " - " + F(hi, "0") + " %" : F(lo, "0") + " - " + F(hi, "0") + " m", f, br, ox + 4, oy + 4);
            North(g, r);
        }

        /// <summary>Monthly bars, one colour per series.</summary>
        static void Bars(Graphics g, Rectangle r, double[][] series, Color[] colours, string unit)
        {
            // lo starts at 0 so every bar rises from the zero line, and months below zero hang
            // beneath it. A flat range is widened by 1 to keep Y finite.
            double lo = 0, hi = double.MinValue;
            foreach (double[] s in series) foreach (double v in s) if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            if (hi == double.MinValue) { Empty(g, r.Width + 20, r.Height + 20, "No climate data was read"); return; }
            if (hi - lo < 1e-9) hi = lo + 1;
            float top = r.Y + 16, bottom = r.Bottom - 16, left = r.X + 30;
            // Each month slot leaves 10 % on either side. The series share the remaining 80 %
            // equally.
            float slot = (r.Right - left) / 12f, bw = slot * 0.8f / series.Length;
            Func<double, float> Y = v => bottom - (float)((v - lo) / (hi - lo)) * (bottom - top);
            using (var f = new Font("Segoe UI", 7.5f))
            using (var br = new SolidBrush(Muted))
            using (var axis = new Pen(Color.FromArgb(180, Muted)))
            {
                g.DrawLine(axis, left, Y(0), r.Right, Y(0));
                g.DrawString(F(hi, "0") + " " + unit, f, br, r.X, top - 12);
                for (int m = 0; m < 12; m++)
                {
                    for (int s = 0; s < series.Length; s++)
                    {
                        double v = series[s][m];
                        if (double.IsNaN(v)) continue;
                        float y0 = Y(0), y1 = Y(v);
                        using (var b = new SolidBrush(colours[s]))
                            g.FillRectangle(b, left + m * slot + slot * 0.1f + s * bw, Math.Min(y0, y1), bw, Math.Max(1, Math.Abs(y1 - y0)));
                    }
                    g.DrawString(Months[m], f, br, left + m * slot + slot * 0.35f, bottom + 2);
                }
            }
        }

        static void WindRose(Graphics g, Rectangle r, double[] rose)
        {
            double max = 0; foreach (double v in rose) max = Math.Max(max, v);
            if (max <= 0) { Empty(g, r.Width + 20, r.Height + 20, "No wind data was read"); return; }
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, R = Math.Min(r.Width, r.Height) / 2f - 14;
            using (var p = new Pen(Color.FromArgb(120, Muted)))
                for (int i = 1; i <= 3; i++) g.DrawEllipse(p, cx - R * i / 3, cy - R * i / 3, 2 * R * i / 3, 2 * R * i / 3);
            for (int i = 0; i < 16; i++)
            {
                // direction the wind comes FROM, clockwise from north
                double a0 = (i * 22.5 - 9) * Math.PI / 180, a1 = (i * 22.5 + 9) * Math.PI / 180;
                float l = (float)(R * rose[i] / max);
                using (var br = new SolidBrush(Color.FromArgb(200, 90, 150, 200)))
                    g.FillPolygon(br, new[] { new PointF(cx, cy), new PointF(cx + l * (float)Math.Sin(a0), cy - l * (float)Math.Cos(a0)), new PointF(cx + l * (float)Math.Sin(a1), cy - l * (float)Math.Cos(a1)) });
            }
            using (var f = new Font("Segoe UI", 8f)) using (var br = new SolidBrush(Ink))
            {
                g.DrawString("N", f, br, cx - 4, r.Y); g.DrawString("S", f, br, cx - 4, r.Bottom - 12);
                g.DrawString("E", f, br, r.Right - 10, cy - 6); g.DrawString("W", f, br, r.X, cy - 6);
            }
        }

        /// <summary>The sun's path across the sky at the solstices and the equinox, seen from
        /// above: the centre is overhead, the rim the horizon.</summary>
        static void SunPath(Graphics g, Rectangle r, double lat)
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, R = Math.Min(r.Width, r.Height) / 2f - 14;
            using (var p = new Pen(Color.FromArgb(120, Muted)))
                for (int i = 1; i <= 3; i++) g.DrawEllipse(p, cx - R * i / 3, cy - R * i / 3, 2 * R * i / 3, 2 * R * i / 3);
            double phi = lat * Math.PI / 180;
            // Days of the year for the June solstice, the March equinox and the December solstice,
            // drawn red, orange and blue.
            var days = new[] { 172, 80, 355 };
            var colours = new[] { Red, Color.FromArgb(230, 160, 60), Water };
            for (int k = 0; k < days.Length; k++)
            {
                // Declination in radians. For day 172, (284 + 172) / 365 of a turn gives sin ≈ 1,
                // so about 23.44°.
                double dec = 23.44 * Math.Sin(2 * Math.PI * (284 + days[k]) / 365.0) * Math.PI / 180;
                var pts = new List<PointF>();
                for (double hr = 4; hr <= 20; hr += 0.25)
                {
                    // Hour angle: 15° per hour from noon, with the clock hour taken as solar time.
                    // Hours below the horizon are skipped.
                    double H = (hr - 12) * 15 * Math.PI / 180;
                    double sinAlt = Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(H);
                    double alt = Math.Asin(Math.Max(-1, Math.Min(1, sinAlt)));
                    if (alt <= 0) continue;
                    // Azimuth from north. The divisor is kept above zero for the poles, and
                    // afternoon points are mirrored to the west.
                    double cosAz = (Math.Sin(dec) - Math.Sin(alt) * Math.Sin(phi)) / Math.Max(1e-9, Math.Cos(alt) * Math.Cos(phi));
                    double az = Math.Acos(Math.Max(-1, Math.Min(1, cosAz)));
                    if (H > 0) az = 2 * Math.PI - az;
                    // Distance from the centre falls linearly with altitude, so a sun at 45° sits
                    // halfway out.
                    float rr = (float)(R * (1 - alt / (Math.PI / 2)));
                    pts.Add(new PointF(cx + rr * (float)Math.Sin(az), cy - rr * (float)Math.Cos(az)));
                }
                if (pts.Count >= 2) using (var p = new Pen(colours[k], 2f)) g.DrawLines(p, pts.ToArray());
            }
            using (var f = new Font("Segoe UI", 8f)) using (var br = new SolidBrush(Ink))
            {
                g.DrawString("N", f, br, cx - 4, r.Y); g.DrawString("S", f, br, cx - 4, r.Bottom - 12);
                g.DrawString("E", f, br, r.Right - 10, cy - 6); g.DrawString("W", f, br, r.X, cy - 6);
            }
        }

        // ---------------------------------------------------------------- the board

        /// <summary>The chosen drawings on one sheet, under the project's name and the place.</summary>
        public static Bitmap Board(SiteRaw d, string project)
        {
            List<int> chosen = Chosen(d);
            // Four columns, with rows rounded up. For example, 17 drawings give 5 rows and a sheet
            // of 2320 × 2486 px.
            int cols = 4, rows = Math.Max(1, (chosen.Count + cols - 1) / cols);
            int cw = 560, ch = 420, head = 120, gap = 16;
            var b = new Bitmap(cols * cw + (cols + 1) * gap, head + rows * (ch + 34 + gap) + gap);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                using (var fh = new Font("Segoe UI Semibold", 30f))
                using (var fs = new Font("Segoe UI", 13f))
                using (var ink = new SolidBrush(Ink))
                using (var muted = new SolidBrush(Muted))
                {
                    g.DrawString(string.IsNullOrEmpty(project) ? Loc.T("Site analysis") : project, fh, ink, gap, 20);
                    // Without a place name the coordinates stand in.
                    string where = d == null ? "" : (d.Place.Length > 0 ? d.Place : F(d.Lat, "0.0000") + "°, " + F(d.Lon, "0.0000") + "°");
                    g.DrawString(where, fs, muted, gap + 4, 76);
                    using (var ft = new Font("Segoe UI Semibold", 12f))
                        for (int i = 0; i < chosen.Count; i++)
                        {
                            int x = gap + (i % cols) * (cw + gap), y = head + (i / cols) * (ch + 34 + gap);
                            g.DrawString((chosen[i] + 1).ToString("00") + "  " + Loc.T(Titles[chosen[i]]), ft, ink, x, y);
                            // Each drawing is made at its cell size and disposed once it is copied
                            // onto the sheet.
                            using (Bitmap one = Diagram(chosen[i], d, cw, ch)) g.DrawImage(one, x, y + 30, cw, ch);
                        }
                }
            }
            return b;
        }

        /// <summary>The board as a web page: the facts, then each chosen drawing.</summary>
        public static string Html(SiteRaw d, string name)
        {
            // Every piece of text is HTML-encoded, with null written as empty.
            Func<string, string> esc = s => System.Net.WebUtility.HtmlEncode(s ?? "");
            var sb = new StringBuilder();
            string title = string.IsNullOrEmpty(name) ? Loc.T("Site analysis") : name;
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(esc(title)).Append("</title>\n");
            sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;background:#faf9f6;color:#222;margin:32px}td{padding:3px 14px 3px 0}td.l{color:#78766f}figure{display:inline-block;margin:0 16px 16px 0}</style></head><body>\n");
            sb.Append("<h1>").Append(esc(title)).Append("</h1>\n");
            if (d != null) sb.Append("<p>").Append(esc(d.Place)).Append("</p>\n");
            sb.Append("<table>\n");
            List<SiteRow> rows = Rows(d);
            for (int i = 0; i < rows.Count; i++)
                sb.Append("<tr><td class=\"l\">").Append((i + 1).ToString("00")).Append("  ").Append(esc(Loc.T(rows[i].Label))).Append("</td><td>").Append(esc(rows[i].Value)).Append("</td></tr>\n");
            sb.Append("</table>\n");
            // The drawings go in as base64 PNG data URIs, so the page needs no files beside it.
            foreach (int k in Chosen(d))
                using (Bitmap one = Diagram(k, d, 640, 480))
                using (var ms = new MemoryStream())
                {
                    one.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    sb.Append("<figure><figcaption>").Append((k + 1).ToString("00")).Append("  ").Append(esc(Loc.T(Titles[k])))
                      .Append("</figcaption><img src=\"data:image/png;base64,").Append(Convert.ToBase64String(ms.ToArray())).Append("\"></figure>\n");
                }
            sb.Append("</body></html>\n");
            return sb.ToString();
        }
    }
}
