using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Preliminary structural and facade-subsystem engineering: the
    /// structural system is chosen from the building's height and
    /// slenderness, and the floor slab, core walls and storey-by-storey
    /// columns are sized for it. The facade subsystem - brackets on the
    /// slab edge, anchors in each bracket, panels on the brackets - is
    /// checked against the wind code to Eurocode 1 EN 1991-1-4 or ASCE 7.
    /// It produces design schedules and an engineering report; a licensed
    /// structural engineer checks and signs them.
    /// </summary>
    public static class StructEngine
    {
        /// <summary>Structural-system names.</summary>
        public readonly static string[] SystemNames = new string[]
        {
            "Automatic (chosen from the height and slenderness)",
            "Core and frame (flat slabs on columns, concrete core)",
            "Framed tube (close perimeter columns + core)",
            "Braced tube / diagrid (triangulated perimeter)",
            "Core with outriggers and belt trusses",
            "Bundled tubes",
            "Mega-frame (mega-columns, belt trusses, core)",
        };

        /// <summary>Occupancy names and live loads (kN/m², EN 1991-1-1 class rates).</summary>
        public readonly static string[] UseNames = new string[]
        {
            "Office", "Residential", "Hotel", "School / university", "Hospital", "Retail / mall", "Car park",
        };
        /// <summary>
        /// This is indexed like UseNames, so keep the lengths equal.
        /// </summary>
        static readonly double[] LiveLoad = new double[] { 3.0, 2.0, 2.0, 3.0, 3.0, 5.0, 2.5 };

        /// <summary>Concrete grades (fck, MPa).</summary>
        public readonly static string[] ConcreteNames = new string[] { "C35/45", "C40/50", "C50/60", "C60/75", "C70/85" };
        /// <summary>
        /// This is indexed like ConcreteNames.
        /// </summary>
        static readonly double[] Fck = new double[] { 35, 40, 50, 60, 70 };

        /// <summary>Wind-code names.</summary>
        public readonly static string[] CodeNames = new string[] { "Eurocode EN 1991-1-4", "ASCE 7 (US)" };

        /// <summary>Terrain categories with z0 / zmin (Eurocode Annex A).</summary>
        public readonly static string[] TerrainNames = new string[]
        {
            "0 · Sea or coastal, open water",
            "I · Lakes, flat land without obstacles",
            "II · Low grass, isolated trees and buildings",
            "III · Suburbs, villages, forests",
            "IV · City centre (15 % covered by buildings over 15 m)",
        };
        /// <summary>
        /// Z0 and ZMin are indexed like TerrainNames, through the terrain clamped to 0 - 4.
        /// </summary>
        static readonly double[] Z0 = new double[] { 0.003, 0.01, 0.05, 0.3, 1.0 };
        static readonly double[] ZMin = new double[] { 1, 1, 2, 5, 10 };

        /// <summary>True when the structural / subsystem cards are on.</summary>
        public static bool Wanted(MassFormParameters p)
        {
            return p.Engineer || p.Subsystem;
        }

        /// <summary>Core plan size (m) from the tower height and typical floor: a required core area of 10 - 25 % of the typical-floor area depending on the height (at least 30 m²), shaped in the plate's own proportion (1 to 2.5), at least 6 × 5 m, and leaving about 7 m of floor on each side of the plate.</summary>
        public static void CoreSize(double height, double typArea, double plateW, double plateD, out double w, out double d)
        {
            // Up to 30 m the core is a fixed 8 × 6 m whatever the plate.
            if (height <= 30.0)
            {
                w = 8;
                d = 6;
                return;
            }
            double share = height <= 60 ? 0.10 : height <= 150 ? 0.15 : height <= 250 ? 0.20 : 0.25;
            double need = Math.Max(30.0, share * typArea);
            // The plate aspect ratio is clamped to 1 - 2.5, and unknown plate sizes default to
            // 1.4.
            double plate = plateW > 0 && plateD > 0
                ? Math.Max(1.0, Math.Min(2.5, Math.Max(plateW, plateD) / Math.Min(plateW, plateD)))
                : 1.4;
            // For example, height 100 m on a 1000 m² floor of 40 × 25 m needs 150 m² at ratio 1.6.
            // That gives 9.68 × 15.49 m, rounded to 9.5 × 15.5 m.
            double cd = Math.Sqrt(need / plate), cw = cd * plate;
            // The core leaves about 7 m of floor on each side of the plate.
            double plw = Math.Max(plateW, plateD), pld = Math.Min(plateW, plateD);
            // The 6 × 5 m minimum wins over the 7 m margin, so on narrow plates the floor strip
            // can be under 7 m.
            cw = Math.Min(cw, Math.Max(6, plw - 14));
            cd = Math.Min(cd, Math.Max(5, pld - 14));
            cw = Math.Max(6, Math.Round(cw * 2) / 2);
            cd = Math.Max(5, Math.Round(cd * 2) / 2);
            // The long side of the core follows the long side of the plate.
            if (plateW >= plateD) { w = cw; d = cd; }
            else { w = cd; d = cw; }
        }

        /// <summary>Builds the structure and facade report from the parameters and the storey frame.</summary>
        public static StructReport Of(MassFormParameters p, BuildingFrame f)
        {
            StructReport r = new StructReport();
            // This path returns without the closing sign-off warning.
            if (f == null || f.Storeys.Count == 0)
            {
                r.Warnings.Add("No storeys: switch on floors in card 14 first.");
                return r;
            }
            double H = f.StoreyHeight;
            r.Height = f.Top;
            r.Gfa = f.Gfa;
            // Slenderness uses the narrowest plan width over the lower
            // third of the storeys.
            double minW = double.MaxValue, maxW = 0;
            // Integer division, with at least one storey, so 1 - 5 storeys use only the first.
            int ti = Math.Max(1, f.Storeys.Count / 3);
            foreach (FrameStorey s in f.Storeys.Take(ti))
            {
                double a, b; Size(s, out a, out b);
                minW = Math.Min(minW, Math.Min(a, b));
                maxW = Math.Max(maxW, Math.Max(a, b));
            }
            // Empty plates give a 0 width from Size, and the 10 m fallback keeps the division
            // below finite.
            if (minW == double.MaxValue || minW < 1) minW = 10;
            r.MinWidth = minW;
            r.Slenderness = r.Height / minW;

            int sys = p.StructSystem;
            if (sys <= 0)
            {
                // The sys values index SystemNames, and 0 means automatic.
                if (r.Height <= 60) { sys = 1; r.Why = "up to 60 m the core and a column frame carry the wind easily"; }
                else if (r.Height <= 150) { sys = r.Slenderness > 7 ? 2 : 1; r.Why = r.Slenderness > 7 ? "a slender mid-rise: the perimeter tube adds the stiffness" : "a mid-rise: core and frame"; }
                else if (r.Height <= 250) { sys = r.Slenderness > 7 ? 4 : 2; r.Why = r.Slenderness > 7 ? "slender high-rise: outriggers tie the core to the perimeter columns" : "high-rise: framed tube"; }
                else if (r.Height <= 400) { sys = 4; r.Why = "supertall: core with outriggers and belt trusses"; }
                else { sys = (maxW / minW) > 1.6 ? 5 : 6; r.Why = sys == 5 ? "megatall on an elongated plan: bundled tubes" : "megatall: mega-frame"; }
            }
            else r.Why = "chosen by you";
            // Only the part of the name before the bracket.
            r.System = SystemNames[Math.Max(1, Math.Min(SystemNames.Length - 1, sys))].Split('(')[0].Trim();

            // Slab: flat slab up to ~9 m spans, post-tensioned to ~13 m,
            // beams/decks beyond.
            double span = Math.Max(3, p.GridSpacing);
            // Tube floors span from core to facade, so they take at least 9 m.
            if (sys == 2 || sys == 3) span = Math.Max(span, 9.0);
            // RC is span/30 and PT span/40, each rounded up to 50 mm. For example, an 8 m span
            // gives 0.267, which becomes 0.30 m.
            if (span <= 9.0) { r.SlabType = "flat slab (reinforced concrete)"; r.SlabThickness = Round05(Math.Max(0.20, span / 30.0)); }
            else if (span <= 13.0) { r.SlabType = "post-tensioned flat slab"; r.SlabThickness = Round05(Math.Max(0.22, span / 40.0)); }
            else { r.SlabType = "composite steel beams and slab"; r.SlabThickness = 0.15; r.Notes.Add("Spans over 13 m: steel or PT beams carry the floor (beam depth about span / 22 = " + (span / 22.0).ToString("0.00", CultureInfo.InvariantCulture) + " m)."); }

            // Columns: size each storey under the gravity of everything
            // above it: N = (1.35 G + 1.5 Q) × bay area × storeys,
            // A_req = N / (0.4 fck + 0.67 fyk ρ), ρ = 2 %. Sizes step in
            // groups of five storeys and never grow upwards.
            int gi = Math.Max(0, Math.Min(Fck.Length - 1, p.ConcreteGrade));
            double fck = Fck[gi];
            double live = LiveLoad[Math.Max(0, Math.Min(LiveLoad.Length - 1, p.Occupancy))];
            // The concrete self-weight is 25 kN/m³ × thickness, plus fixed kPa additions. The
            // mega-frame adds 0.5 kPa.
            double deadKpa = 25.0 * r.SlabThickness + 1.5 + 1.0 + (sys == 6 ? 0.5 : 0);
            double loadKpa = 1.35 * deadKpa + 1.5 * live;
            double bayArea = span * span;
            // 6.7 MPa is 0.67 × fyk × ρ with ρ = 0.02, which puts fyk at 500 MPa. For C40 the
            // design stress is 0.4 × 40 + 6.7 = 22.7 MPa.
            double fykd = 0.4 * fck + 6.7; // MPa: 0.4 fck + 0.67 fyk ρ
            int n = f.Storeys.Count;
            double[] req = new double[n];
            double[] load = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Storeys run bottom up, so storey i carries itself and the n − i − 1 storeys
                // above. For example, 16.3 kPa × 64 m² × 40 storeys × 1.05 gives 43 800 kN at the
                // base.
                load[i] = loadKpa * bayArea * (n - i) * 1.05; // kN at the base of that storey
                // 1 MPa is 1000 kN/m², so this gives the area in m². For example, 20 000 kN / 22
                // 700 gives 0.88 m².
                double Areq = load[i] / (fykd * 1000.0);
                // The side rounds up to the next 50 mm, with a floor of 400 mm. For example, √0.88
                // = 0.94 m becomes 0.95 m.
                req[i] = Math.Max(0.4, Math.Ceiling(Math.Sqrt(Areq) / 0.05) * 0.05);
            }
            // major (five-storey) steps, never growing upwards
            for (int i = 0; i < n; i += 5)
            {
                // Each five-storey group takes its largest requirement, counted from the base.
                double m = 0;
                for (int k = i; k < Math.Min(n, i + 5); k++) m = Math.Max(m, req[k]);
                for (int k = i; k < Math.Min(n, i + 5); k++) req[k] = m;
            }
            // Each storey is capped at the size below it. Together with the group maximum, this
            // keeps sizes non-increasing from the base up.
            for (int i = 1; i < n; i++) req[i] = Math.Min(req[i], req[i - 1]);

            // The mega-frame minimum is applied after the capping pass. Because it is a constant
            // floor, the order stays non-increasing.
            if (sys == 6)
                for (int i = 0; i < n; i++) req[i] = Math.Max(req[i], 0.6);

            // Outrigger / belt-truss levels: one, two over 300 m or three
            // over 450 m, spread evenly up the storeys.
            HashSet<int> plantFloors = new HashSet<int>();
            if (sys == 4 || sys == 6 || (sys == 5 && r.Height > 300))
            {
                int bands = r.Height > 450 ? 3 : (r.Height > 300 ? 2 : 1);
                for (int b = 1; b <= bands; b++)
                {
                    // A level is kept off the ground storey and the top storey. With n = 40 and
                    // two bands it lands at 13 and 27. On very short frames several bands collapse
                    // onto storey 1 in the set.
                    int t = Math.Max(1, Math.Min(n - 2, (int)Math.Round(n * b / (bands + 1.0))));
                    // This holds list positions, not storey Index values, because the lookup below
                    // uses i.
                    plantFloors.Add(t);
                }
                // The count is the requested bands, even when the set merged some of them.
                r.Notes.Add(bands + " outrigger and belt-truss level(s), each two storeys deep, used as plant and refuge floors.");
            }
            for (int i = 0; i < n; i++)
                r.Storeys.Add(new StructStorey { Index = f.Storeys[i].Index, Z = f.Storeys[i].Z, Area = f.Storeys[i].Area, ColumnSize = req[i], ColumnLoad = load[i], Outrigger = plantFloors.Contains(i) });

            // Core wall thickness.
            r.CoreWall = Round05(Math.Max(0.25, Math.Min(1.2, 0.20 + r.Height / 600.0)));
            double coreArea = 0;
            // This is the gross W × D of every core summed.
            foreach (FrameCore c in f.Cores) coreArea += c.W * c.D;
            // The storey at one third of the height stands for the typical floor.
            double mid = f.Storeys[Math.Min(n - 1, n / 3)].Area;
            // A zero area leaves the share at 0, which also skips the core-share warning.
            r.CoreShare = mid > 0 ? Math.Min(1.0, coreArea / mid) : 0;
            if (f.Cores.Count > 1) r.Notes.Add(f.Cores.Count + " cores (the floor is too wide or too spread out for one).");
            if (sys == 2 || sys == 3) r.Notes.Add("Tube: perimeter columns at 3 - 4.5 m centres tied by deep spandrel beams" + (sys == 3 ? ", or a diagrid of about 4 storeys per module" : "") + "; the floors span column-free from the core to the facade.");

            if (r.Height > 60 && f.Cores.Count == 0) r.Warnings.Add("No core: a building over 60 m needs a concrete core (switch on cores in card 14).");
            if (r.Height > 150 && r.CoreShare > 0 && r.CoreShare < 0.15) r.Warnings.Add("The core is " + Pct(r.CoreShare) + " of the floor: high-rises usually need 18 - 28 %. Make the core larger.");

            // Wind on the building, by the chosen code.
            double vb = Math.Max(10, p.WindSpeed);
            double vb_total = 0, mOver = 0, qpTop = 0;
            foreach (FrameStorey s in f.Storeys)
            {
                // Each storey's force acts at mid-storey, assuming a uniform storey height H.
                double z = s.Z + H / 2.0;
                double qp = Qp(p, z, vb);
                double ww, dd; Size(s, out ww, out dd);
                // A round plan takes a lower drag coefficient than a
                // rectangular one.
                double cd = Round(s) ? 0.8 : 1.3;
                // kPa × m² gives kN, taken on the wider plan face.
                double fc = qp * cd * Math.Max(ww, dd) * H;
                vb_total += fc; mOver += fc * z; qpTop = Math.Max(qpTop, qp);
            }
            r.BaseShear = vb_total;
            // kN·m / 1000 gives MN·m.
            r.Overturning = mOver / 1000.0;
            r.TopQp = qpTop;
            if (r.Slenderness > 7) r.Warnings.Add("Slenderness " + r.Slenderness.ToString("0.0", CultureInfo.InvariantCulture) + " (height / width over 7): wind comfort governs - check the top-floor acceleration; a tuned mass damper is usual over 8.");
            if (r.Slenderness > 12) r.Warnings.Add("Slenderness over 12 is beyond almost every built tower: widen the base.");

            if (p.Subsystem)
            {
                double bs = Math.Max(0.3, p.BracketSpacing);
                double cap = Math.Max(1, p.AnchorsPerBracket);
                // The −1.4 is the net of the external −1.2 and internal +0.2 that the report
                // prints for corner zone A. Change both places together.
                double cpe = -1.4, gQ = 1.5, gG = 1.35;
                // Bands of about 30 m up the height, each checked at the
                // pressure of its top.
                int bands = Math.Max(1, (int)Math.Ceiling(r.Height / 30.0));
                for (int i = 0; i < bands; i++)
                {
                    double z0 = i * r.Height / bands, z1 = (i + 1) * r.Height / bands;
                    // The top of the band has the highest pressure in it.
                    double qp = Qp(p, z1, vb);
                    FacadeBand fb = new FacadeBand { Z0 = z0, Z1 = z1, Qp = qp };
                    fb.Suction = gQ * Math.Abs(cpe) * qp;
                    // The tributary area is the bracket spacing × storey height.
                    fb.BracketWind = fb.Suction * bs * f.StoreyHeight;
                    fb.BracketDead = gG * Math.Max(0.1, p.PanelWeight) * bs * f.StoreyHeight;
                    // 1.2 is the prying factor, and the load is shared evenly by the anchors.
                    fb.AnchorTension = fb.BracketWind * 1.2 / cap;
                    fb.AnchorShear = fb.BracketDead / cap;
                    // This solves anchor tension = capacity for the bracket spacing, and the next
                    // line does the same for shear. The smaller of the two spacings governs.
                    double maxT = p.AnchorTension * cap / (1.2 * fb.Suction * f.StoreyHeight);
                    double maxV = p.AnchorShear * cap / (gG * Math.Max(0.1, p.PanelWeight) * f.StoreyHeight);
                    fb.MaxSpacing = Math.Min(maxT, maxV);
                    // The check uses the actual spacing. MaxSpacing only reports the limit.
                    fb.Ok = fb.AnchorTension <= p.AnchorTension && fb.AnchorShear <= p.AnchorShear;
                    // FacadeOk starts true, and any failing band turns it off for good.
                    if (!fb.Ok) r.FacadeOk = false;
                    r.Facade.Add(fb);
                }
                if (!r.FacadeOk) r.Warnings.Add("The anchors are over capacity in the red bands: bring the brackets closer (see the widest spacing allowed) or use stronger anchors.");
            }
            // Every report that reaches this point ends with the sign-off warning.
            r.Warnings.Add("Preliminary design aid. The structural design, the anchor selection and every number here must be checked and signed by a licensed structural engineer.");
            return r;
        }

        /// <summary>Peak wind pressure at height (kPa) by the chosen code.</summary>
        public static double Qp(MassFormParameters p, double z, double vb)
        {
            int t = Math.Max(0, Math.Min(4, p.Terrain));
            if (p.WindCode == 1)
            {
                // ASCE 7 power-law exposure coefficient: terrain 0 - I as
                // exposure D, II as C, III - IV as B.
                double alpha, zg;
                if (t <= 1) { alpha = 11.5; zg = 213.36; }
                else if (t == 2) { alpha = 9.5; zg = 274.32; }
                else { alpha = 7.0; zg = 365.76; }
                // Heights under 4.57 m take the 4.57 m value, and zg is in metres.
                double kz = 2.01 * Math.Pow(Math.Max(z, 4.57) / zg, 2.0 / alpha);
                // This is 0.613 Kz Kzt Kd V² in N/m², with Kzt 1.0 and Kd 0.85, divided by 1000
                // for kPa.
                return 0.613 * kz * 1.0 * 0.85 * vb * vb / 1000.0;
            }
            double z0 = Z0[t], zmin = ZMin[t];
            // The terrain factor is referenced to z0 = 0.05 m, which is category II. That gives kr
            // = 0.19 for II.
            double kr = 0.19 * Math.Pow(z0 / 0.05, 0.07);
            // Below zmin the pressure stays at its zmin value.
            double zz = Math.Max(z, zmin);
            double vm = kr * Math.Log(zz / z0) * vb;
            double Iv = 1.0 / Math.Log(zz / z0);
            // 1.25 kg/m³ is the air density, with k1 and c0 taken as 1. For example, terrain II, z
            // = 100 m and vb = 25 give vm ≈ 36.1 m/s, Iv ≈ 0.13 and qp ≈ 1.56 kPa.
            double qpCode = (1.0 + 7.0 * Iv) * 0.5 * 1.25 * vm * vm;
            return qpCode / 1000.0; // kPa
        }

        static void Size(FrameStorey s, out double w, out double d)
        {
            // All plate loops go into one bounding box, and an empty plate gives 0 × 0.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (List<Pt2> lp in s.Plate)
                foreach (Pt2 q in lp)
                {
                    minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                    minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                }
            w = maxX > minX ? maxX - minX : 0;
            d = maxY > minY ? maxY - minY : 0;
        }

        /// <summary>True when the plan reads as round (octagon / circle area).</summary>
        static bool Round(FrameStorey s)
        {
            double w, d; Size(s, out w, out d);
            // A circle fills π/4 ≈ 0.785 of its bounding box and a regular octagon about 0.83.
            // Rectangles near 1.0 and triangles near 0.5 fall outside the band.
            return w > 0 && d > 0 && s.Area > 0.72 * w * d && s.Area < 0.86 * w * d;
        }

        /// <summary>
        /// This rounds up to the next 0.05. The 1e-9 keeps exact multiples such as 0.25 from
        /// stepping up to 0.30 through float error.
        /// </summary>
        static double Round05(double v) { return Math.Ceiling(v / 0.05 - 1e-9) * 0.05; }

        static string Pct(double v) { return Math.Round(v * 100).ToString(CultureInfo.InvariantCulture) + " %"; }

        static string F(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }

        /// <summary>The HTML report: tables and warnings to open in a browser or print to PDF.</summary>
        public static string Html(MassFormParameters p, StructReport r, string title)
        {
            StringBuilder sb = new StringBuilder();
            // Null text is encoded as empty.
            Func<string, string> e = s => WebUtility.HtmlEncode(s ?? "");
            sb.Append("<!doctype html><html><head><meta charset=utf-8><title>").Append(e(title)).Append("</title><style>")
              .Append("body{font:14px/1.5 Segoe UI,Arial,sans-serif;color:#1d2229;margin:32px auto;max-width:980px;padding:0 20px}")
              .Append("h1{font-size:24px;margin:0}h2{font-size:17px;margin:28px 0 8px;border-bottom:2px solid #c9a24a;padding-bottom:4px}")
              .Append(".sub{color:#666}.warn{background:#fff6e5;border-left:4px solid #d08a00;padding:8px 12px;margin:6px 0}.bad{color:#b3261e;font-weight:600}")
              .Append("table{border-collapse:collapse;width:100%;margin:6px 0}td,th{border-bottom:1px solid #ddd;padding:5px 8px;text-align:left}th{background:#f4f1ea}")
              .Append(".kpi{display:inline-block;margin:6px 18px 6px 0}.kpi b{display:block;font-size:20px}")
              .Append("@media print{body{margin:0}}</style></head><body>");
            sb.Append("<h1>").Append(e(title)).Append("</h1><div class=sub>Pelvatra · preliminary structural and facade-subsystem report · ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("</div>");
            sb.Append("<div class=warn><b>Design aid only.</b> Rules of thumb and code formulas for early design. A licensed structural engineer must check, size and sign the structure, the facade subsystem and the anchors.</div>");

            sb.Append("<h2>Building</h2>");
            Kpi(sb, "Height", F(r.Height, "0") + " m");
            Kpi(sb, "Storeys", r.Storeys.Count.ToString());
            Kpi(sb, "Floor area (GFA)", F(r.Gfa, "#,0") + " m²");
            Kpi(sb, "Slenderness H/B", F(r.Slenderness, "0.0"));
            Kpi(sb, "Use", UseNames[Math.Max(0, Math.Min(UseNames.Length - 1, p.Occupancy))]);

            sb.Append("<h2>Structural system</h2><p><b>").Append(e(r.System)).Append("</b> - ").Append(e(r.Why)).Append(".</p>");
            sb.Append("<table><tr><th>Element</th><th>Preliminary size</th><th>Basis</th></tr>");
            sb.Append("<tr><td>Floor slab</td><td>").Append(e(r.SlabType)).Append(", ").Append(F(r.SlabThickness * 1000.0, "0")).Append(" mm</td><td>span ").Append(F(Math.Max(3, p.GridSpacing), "0.0")).Append(" m, span/depth 30 (RC) or 40 (PT)</td></tr>");
            sb.Append("<tr><td>Core walls</td><td>").Append(F(r.CoreWall * 1000.0, "0")).Append(" mm").Append(r.CoreShare > 0 ? ", core " + Pct(r.CoreShare) + " of the floor" : "").Append("</td><td>200 mm + height/600, 250 - 1200 mm</td></tr>");
            if (r.Storeys.Count > 0) sb.Append("<tr><td>Interior columns</td><td>").Append(F(r.Storeys[0].ColumnSize * 1000.0, "0")).Append(" mm at the base → ").Append(F(r.Storeys[r.Storeys.Count - 1].ColumnSize * 1000.0, "0")).Append(" mm at the top</td><td>").Append(ConcreteNames[Math.Max(0, Math.Min(4, p.ConcreteGrade))]).Append(", 2 % steel, N/(0.4 fck + 0.67 fyk ρ)</td></tr>");
            sb.Append("</table>");
            foreach (string n in r.Notes) sb.Append("<p>").Append(e(n)).Append("</p>");

            sb.Append("<h2>Columns storey by storey (interior column)</h2><table><tr><th>Storeys</th><th>Level (m)</th><th>Design load at the base of the group (kN)</th><th>Size (mm)</th><th></th></tr>");
            // The same five-storey groups as the sizing, from position 0. The first row of a group
            // carries its largest load and size.
            for (int i = 0; i < r.Storeys.Count; i += 5)
            {
                StructStorey a = r.Storeys[i];
                StructStorey b = r.Storeys[Math.Min(r.Storeys.Count - 1, i + 4)];
                // A group is flagged if any storey in it is an outrigger level.
                bool any = r.Storeys.Skip(i).Take(5).Any(x => x.Outrigger);
                sb.Append("<tr><td>").Append(a.Index).Append(" - ").Append(b.Index).Append("</td><td>").Append(F(a.Z, "0.0")).Append("</td><td>").Append(F(a.ColumnLoad, "#,0")).Append("</td><td>").Append(F(a.ColumnSize * 1000.0, "0")).Append(" × ").Append(F(a.ColumnSize * 1000.0, "0")).Append("</td><td>").Append(any ? "outrigger / belt truss" : "").Append("</td></tr>");
            }
            sb.Append("</table>");

            sb.Append("<h2>Wind on the building</h2>");
            Kpi(sb, "Code", CodeNames[Math.Max(0, Math.Min(1, p.WindCode))]);
            Kpi(sb, "Basic wind speed", F(p.WindSpeed, "0.#") + " m/s");
            // Only the category numeral before the "·" is shown.
            Kpi(sb, "Terrain", TerrainNames[Math.Max(0, Math.Min(4, p.Terrain))].Split('·')[0].Trim());
            Kpi(sb, "Peak pressure at the top", F(r.TopQp, "0.00") + " kPa");
            Kpi(sb, "Base shear", F(r.BaseShear, "#,0") + " kN");
            Kpi(sb, "Overturning moment", F(r.Overturning, "#,0") + " MN·m");

            if (r.Facade.Count > 0)
            {
                // Index 0 and out-of-range anchor systems print no product name.
                sb.Append("<h2>Facade subsystem: brackets and anchors</h2><p>Brackets on every slab edge every ").Append(F(p.BracketSpacing, "0.00")).Append(" m, ").Append(p.AnchorsPerBracket).Append(" anchor(s) each").Append(p.AnchorSystem > 0 && p.AnchorSystem < AnchorCatalogue.Names.Length ? " (" + AnchorCatalogue.Names[p.AnchorSystem] + "; indicative, verify with the manufacturer's ETA)" : "").Append(". Panels ").Append(F(p.PanelWeight, "0.00")).Append(" kN/m². Anchor capacity (from the manufacturer): tension ").Append(F(p.AnchorTension, "0.0")).Append(" kN, shear ").Append(F(p.AnchorShear, "0.0")).Append(" kN. Corner zone A, cpe −1.2, cpi +0.2, γQ 1.5, γG 1.35, prying 1.2. ")
                  .Append(p.FacadeOpen ? "Open / perforated facade: taken as solid (the safe side) unless a wind study gives lower coefficients." : "").Append("</p>");
                sb.Append("<table><tr><th>Height band (m)</th><th>qp (kPa)</th><th>Design suction (kPa)</th><th>Per bracket: wind / dead (kN)</th><th>Per anchor: tension / shear (kN)</th><th>Widest spacing allowed (m)</th><th></th></tr>");
                foreach (FacadeBand b in r.Facade)
                    sb.Append("<tr><td>").Append(F(b.Z0, "0")).Append(" - ").Append(F(b.Z1, "0")).Append("</td><td>").Append(F(b.Qp, "0.00")).Append("</td><td>").Append(F(b.Suction, "0.00")).Append("</td><td>").Append(F(b.BracketWind, "0.0")).Append(" / ").Append(F(b.BracketDead, "0.0")).Append("</td><td>").Append(F(b.AnchorTension, "0.0")).Append(" / ").Append(F(b.AnchorShear, "0.0")).Append("</td><td>").Append(F(b.MaxSpacing, "0.00")).Append("</td><td").Append(b.Ok ? ">OK" : " class=bad>over capacity").Append("</td></tr>");
                sb.Append("</table>");
            }

            if (r.Warnings.Count > 0)
            {
                sb.Append("<h2>Checks</h2>");
                foreach (string w in r.Warnings) sb.Append("<div class=warn>").Append(e(w)).Append("</div>");
            }
            sb.Append("</body></html>");
            return sb.ToString();
        }

        static void Kpi(StringBuilder b, string k, string v)
        {
            b.Append("<span class=kpi>").Append(WebUtility.HtmlEncode(k)).Append("<b>").Append(WebUtility.HtmlEncode(v)).Append("</b></span>");
        }
    }

    /// <summary>Structural result: the system, the storeyed column schedule, the wind and the facade subsystem.</summary>
    public class StructReport
    {
        /// <summary>Building height.</summary>
        public double Height;
        /// <summary>Narrowest floor width.</summary>
        public double MinWidth;
        /// <summary>Slenderness H / B.</summary>
        public double Slenderness;
        /// <summary>Floor area (gross).</summary>
        public double Gfa;

        /// <summary>Structural system name.</summary>
        public string System = "";
        /// <summary>Why that system, in one line.</summary>
        public string Why = "";
        /// <summary>Floor slab type.</summary>
        public string SlabType = "";
        /// <summary>Slab thickness (m).</summary>
        public double SlabThickness;
        /// <summary>Core wall thickness (m).</summary>
        public double CoreWall;
        /// <summary>Share of the mid-height floor that is core.</summary>
        public double CoreShare;

        /// <summary>One line per storey: index, level, area, column side, outrigger flag.</summary>
        public List<StructStorey> Storeys = new List<StructStorey>();

        /// <summary>Base shear (kN).</summary>
        public double BaseShear;
        /// <summary>Overturning moment (MN·m).</summary>
        public double Overturning;
        /// <summary>Peak pressure at the roof (kPa).</summary>
        public double TopQp;

        /// <summary>The facade subsystem rows.</summary>
        public List<FacadeBand> Facade = new List<FacadeBand>();
        /// <summary>Whether every facade band checked out.</summary>
        public bool FacadeOk = true;

        /// <summary>Notes.</summary>
        public List<string> Notes = new List<string>();
        /// <summary>Warnings.</summary>
        public List<string> Warnings = new List<string>();

        /// <summary>Column side at a storey (the same one through its group of five).</summary>
        public double ColumnAt(int storeyIndex)
        {
            // This assumes Storeys ascend by Index. It returns the size of the last storey at or
            // below the index asked for.
            double best = 0;
            foreach (StructStorey s in Storeys)
            {
                if (s.Index > storeyIndex) break;
                best = s.ColumnSize;
            }
            // An index below the first storey takes the base size. With no storeys it returns 0.6.
            return best > 0 ? best : (Storeys.Count > 0 ? Storeys[0].ColumnSize : 0.6);
        }
    }

    /// <summary>A storey with its column side.</summary>
    public class StructStorey
    {
        /// <summary>Storey index.</summary>
        public int Index;
        /// <summary>Storey level (m).</summary>
        public double Z;
        /// <summary>Floor area.</summary>
        public double Area;
        /// <summary>Column size for that storey's group.</summary>
        public double ColumnSize;
        /// <summary>Column design load (kN): factored load × bay area × storeys above.</summary>
        public double ColumnLoad;
        /// <summary>True at an outrigger / belt-truss level.</summary>
        public bool Outrigger;
    }
}
