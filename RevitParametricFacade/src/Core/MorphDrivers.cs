using System;
using System.Collections.Generic;
using System.Drawing;

namespace RevitParametricFacade.Core
{
    /// <summary>Drivers: abstract environmental/planning pressures (Sun, Wind, Views, Access, Noise, Green, Privacy,
    /// Daylight, Street) that explain a step on the morphology timeline. A step names its driver explicitly, or it is
    /// inferred from the step's caption word (English or Arabic).
    /// <para>Drivers are display only: they produce arrows and never change the mass.</para></summary>
    public static class MorphDrivers {
        // each driver's own key is also accepted by Key()
        public static readonly string[] Keys = {"", "sun", "wind", "view", "access", "noise", "green", "privacy",
            "daylight", "street"};
        /// <summary>
        /// Names lines up index by index with Keys.
        /// </summary>
        public static readonly string[] Names = {"No driver", "Sun", "Wind", "Views", "Access / entrance", "Noise",
            "Green / landscape", "Privacy", "Daylight", "Street edge"};
        public static string Key(string word) {
            string t = (word ?? "").Trim().ToLowerInvariant();
            switch (t) {
                case "wind": case "رياح": case "ريح": return "wind";
                case "sun": case "شمس": return "sun";
                case "privacy": case "خصوصية": return "privacy";
                case "view": case "views": case "اطلالة": case "إطلالة": return "view";
                case "entrance": case "access": case "مدخل": return "access";
                case "noise": case "ضجيج": case "ضوضاء": return "noise";
                case "landscape": case "خضرة": case "حديقة": return "green";
                case "daylight": case "light": case "إضاءة": case "اضاءة": return "daylight";
                case "street": case "شارع": return "street";
            }
            // Any other word is kept only if it is already a key; everything else gives "".
            return Array.IndexOf(Keys, t) >= 0 ? t : "";
        }
        public static Color ColorOf(string key) {
            switch (key) {
                case "sun": return Color.FromArgb(240, 168, 40);
                case "wind": return Color.FromArgb(70, 150, 220);
                case "view": return Color.FromArgb(150, 100, 210);
                case "access": return Color.FromArgb(40, 160, 110);
                case "noise": return Color.FromArgb(220, 70, 60);
                case "green": return Color.FromArgb(90, 170, 70);
                case "privacy": return Color.FromArgb(120, 120, 130);
                case "daylight": return Color.FromArgb(245, 210, 80);
                case "street": return Color.FromArgb(60, 60, 64);
                // The empty key and any unknown key draw grey.
                default: return Color.Gray;
            }
        }
        /// <summary>The arrows that explain state k, as abstract vectors placed around this state's bounding box.
        /// The step's explicit driver and direction are used; when the step has no driver, both are inferred from
        /// its caption.</summary>
        public static List<MorphArrow> For(MorphologyParameters p, List<List<MassPiece>> states, int k) {
            List<MorphArrow> arrows = new List<MorphArrow>();
            MorphStep st = MorphologyModel.StepOf(p, k);
            // StepOf runs before the range check, and this guard returns no arrows when there is
            // no step, k is out of range or the state has no pieces.
            if (st == null || k < 0 || k >= states.Count || states[k].Count == 0) return arrows;
            string driver = st.Driver;
            double fromDeg = st.DriverFrom;
            // An explicit driver keeps its own DriverFrom; only an inferred driver replaces the
            // bearing with the one Infer picks.
            if (string.IsNullOrEmpty(driver)) {
                driver = Infer(st.Caption, out fromDeg);
                if (string.IsNullOrEmpty(driver)) return arrows;
            }
            MorphArrows.Box b = MorphArrows.Box.Of(states[k]);
            double cx = (b.X0 + b.X1) / 2, cy = (b.Y0 + b.Y1) / 2;
            // topZ is at least 1, so arrow heights scaled from it stay visible for flat or
            // zero-height boxes.
            double hw = (b.X1 - b.X0) / 2, hd = (b.Y1 - b.Y0) / 2, topZ = Math.Max(1, b.Top);
            // span is at least 4, so tiny footprints still get arrows of readable size.
            double span = Math.Max(4, Math.Max(hw, hd) * 2);
            // With 0°=N clockwise, x=sin and y=cos, so 90° gives ux=1, uy=0, pointing east.
            // Positive "along" lies on the side the driver comes from.
            double ar = fromDeg * Math.PI / 180.0;                       // 0°=N, clockwise — forces blow TOWARD heading+180°
            double ux = Math.Sin(ar), uy = Math.Cos(ar);                 // along
            double px = -uy, py = ux;                                    // across
            // This is the box half-extent projected on the heading. For example, hw=10, hd=5 and
            // 90° give reach=10, span=20, hi=12.4 and lo=25.
            double reach = Math.Abs(ux) * hw + Math.Abs(uy) * hd;        // half the footprint along the heading
            double hi = reach + span * 0.12;                             // just beyond the footprint
            double lo = reach + span * 0.75;                             // farther out, where arrows start
            Func<double, double, double, double[]> P = (along, across, z) =>
                new double[] { cx + ux * along + px * across, cy + uy * along + py * across, z };
            Func<MorphArrow> A = () => { var a = new MorphArrow(ArrowKind.Move) { Driver = driver }; arrows.Add(a); return a; };
            Action<double[], double[]> S = (q0, q1) => { A().Add(q0[0], q0[1], q0[2]).Add(q1[0], q1[1], q1[2]); };
            switch (driver) {
                case "sun": // parallel rays coming down at an angle with the heading
                case "daylight":
                    foreach (double spread in new double[] { -0.28, 0, 0.28 })
                        S(P(lo, spread * span, topZ * (driver == "sun" ? 1.45 : 1.2)),
                          P(hi, spread * span * 0.8, topZ * (driver == "sun" ? 0.75 : 0.5)));
                    break;
                case "wind": // near-horizontal streamlines blowing along the heading
                    foreach (double off in new double[] { -0.3, 0, 0.3 }) {
                        MorphArrow wa = A();
                        double wz = topZ * (0.45 + off * 0.4);
                        for (int j = 0; j <= 12; j++) {
                            double t = j / 12.0;
                            // The streamline starts span*0.15 beyond lo and ends exactly at hi
                            // when t=1.
                            double along = lo + span * 0.15 - t * (lo + span * 0.15 - hi);
                            double[] q = P(along, off * span + Math.Sin(t * Math.PI * 2) * span * 0.05, wz);
                            wa.Add(q[0], q[1], q[2]);
                        }
                    }
                    break;
                case "green": // vegetation: a trunk and radiating canopy
                    // The trunk runs from hi out to lo, away from the mass, unlike the sun and
                    // access arrows.
                    S(P(hi, 0, 0.3), P(lo, 0, 0.3));
                    foreach (double off in new double[] { -0.25, 0.25 })
                        S(P(hi, off * span * 0.3, 0.3), P(lo * 0.92, off * span, 0.3));
                    break;
                case "privacy": // a single line toward the mass
                    S(P(lo + span * 0.1, 0, topZ * 0.35), P((hi + lo) / 2, 0, topZ * 0.35));
                    break;
                case "view": // sight lines reaching out, parallel with the heading
                    // Sight lines start near the mass at a tenth of their spread and fan out to
                    // the full spread at lo.
                    foreach (double vo in new double[] { -0.3, 0, 0.3 }) S(P(hi, vo * span * 0.1, topZ * 0.7), P(lo, vo * span, topZ * 0.7 + topZ * 0.03));
                    break;
                case "access": // circulation: an entry path at ground level toward the mass
                    S(P(lo, 0, 0.3), P(hi - span * 0.05, 0, 0.3));
                    break;
                case "noise": { // a zig-zag line toward the mass
                        double z2 = topZ * 0.4;
                        MorphArrow na = A();
                        for (int j = 0; j <= 8; j++) {
                            double t = j / 8.0, along = lo - t * (lo - hi);
                            // Even points sit on the centre line, j%4==1 swings to +1 and j%4==3
                            // to -1. The Min term is 0 only at j=0 and j=8, which pins both ends
                            // to the centre.
                            double[] q = P(along, (j % 2 == 0 ? 0 : (j % 4 == 1 ? 1 : -1)) * span * 0.05 * Math.Min(1, Math.Min(j, 8 - j)), z2);
                            na.Add(q[0], q[1], q[2]);
                        }
                        break;
                    }
                case "street": // a double-headed street edge across the heading, beyond the mass
                    // zs is a distance along the heading, not a height; the street line sits just
                    // beyond hi.
                    double zs = hi + span * 0.15;
                    MorphArrow stA = A();
                    stA.BothEnds = true; double[] sa = P(zs, -span * 0.55, 0.2), sb = P(zs, span * 0.55, 0.2);
                    stA.Add(sa[0], sa[1], sa[2]).Add(sb[0], sb[1], sb[2]);
                    break;
            }
            return arrows;
        }
        /// <summary>Guesses a driver + a direction (compass degrees, 0=N clockwise) from a caption word (either language).</summary>
        public static string Infer(string caption, out double from) {
            // The bearing is set even when no driver is found, so callers always get 180 on an
            // empty result.
            from = 180; // default: south
            string s = (caption ?? "").ToLowerInvariant();
            if (s.Length == 0) return "";
            // This is a plain substring test, and the first matching group wins. A caption naming
            // both sun and daylight therefore gives "sun", and "panoram" or "خصوصي" also match
            // longer words.
            Func<string[], bool> any = (ws) => { foreach (string w in ws) if (s.Contains(w)) return true; return false; };
            if (any(new[] { "wind", "breeze", "رياح", "ريح", "هواء" })) { from = 315; return "wind"; }     // NW
            if (any(new[] { "sun", "solar", "shade", "shadow", "شمس", "ظل", "تظليل" })) { from = 180; return "sun"; }
            if (any(new[] { "daylight", "light", "اضاءة", "إضاءة", "ضوء" })) { from = 160; return "daylight"; } // usually sun-driven
            if (any(new[] { "view", "vista", "panoram", "اطلال", "إطلال", "منظر" })) { from = 0; return "view"; }
            if (any(new[] { "entrance", "access", "entry", "gate", "مدخل", "دخول", "بوابة" })) { from = 180; return "access"; }
            if (any(new[] { "noise", "acoustic", "ضجيج", "ضوضاء" })) { from = 90; return "noise"; }
            if (any(new[] { "garden", "green", "park", "landscape", "terrace", "حديقة", "خضر", "تراس" })) { from = 200; return "green"; }
            if (any(new[] { "privacy", "private", "خصوصي" })) { from = 270; return "privacy"; }
            if (any(new[] { "street", "road", "شارع", "طريق" })) { from = 180; return "street"; }
            return "";
        }
        /// <summary>A small readout of the state's outcome — approximate floor area and height — and its volume change from the previous state. Real, computed from the form only.</summary>
        public static string Metrics(List<List<MassPiece>> states, int k) {
            if (k < 0 || k >= states.Count) return "";
            MorphologyModel.Metrics(states[k], out double vol, out double ftp, out double eave);
            // The floor-area figure is volume divided by 3.6; for example, vol=3600 shows "≈ 3,600
            // / 3.6 = 1,000 m²".
            string s = "≈ " + (vol / 3.6).ToString("#,0") + " m²  ·  " + eave.ToString("0") + " m";
            if (k > 0) {
                MorphologyModel.Metrics(states[k - 1], out double pv, out double pe, out double pf);
                if (pv > 0) {
                    // This is the change as a percentage of the previous volume; for example,
                    // pv=1000 and vol=1200 give +20.
                    double dv = (vol - pv) / pv * 100;
                    // Changes under 0.5 % are left out. A negative dv keeps its own minus sign, so
                    // -12.4 reads "▼ -12 %".
                    if (Math.Abs(dv) >= 0.5) s += "  ·  " + (dv >= 0 ? "▲ +" : "▼ ") + dv.ToString("0") + " %";
                }
            }
            return s;
        }
    }

    /// <summary>One step of the morphology timeline: an operation with its parameters, a caption, and an optional
    /// driver with the compass bearing it comes from (clockwise from north). The driver is display only.</summary>
    public class MorphStep {
        public MorphOp Op;
        public int Axis;
        public double Amount = 1;
        public int Count = 3;
        public string On = "all";  // all pieces, or one piece's name
        public string Caption = "";
        public string Driver = "";   // which driver arrows to draw ("" = none) — see MorphDrivers.Keys
        public double DriverFrom = 180; // where the driver comes from, compass degrees (0=N); inferred from the caption when Driver is empty
        public MorphStep() { }
        public MorphStep(MorphOp o, double a, int c) { Op = o; Amount = a; Count = c; }
    }
    /// <summary>A transform of a profile section as a complex affine map z → a·z + b.</summary>
    public class MorphSec {
        public double Ar = 1, Ai, T, Br, Bi; // complex scale a = Ar + iAi ; translation b = Br + iBi
        /// <summary>
        /// Every field is a double, so the copy shares no state with the original.
        /// </summary>
        public MorphSec Clone() { return (MorphSec)MemberwiseClone(); }
        /// <summary>
        /// This is a complex product plus b; for example, Ar=0, Ai=1 turns (1,0) into (0,1), a
        /// quarter turn anticlockwise.
        /// </summary>
        public Pt2 Apply(Pt2 p) { return new Pt2(Ar * p.X - Ai * p.Y + Br, Ai * p.X + Ar * p.Y + Bi); }
    }
}
