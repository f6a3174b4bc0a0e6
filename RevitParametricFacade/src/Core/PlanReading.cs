/*
 * Turns a parsed JSON answer about a floor-plan image into lists of walls, openings, rooms, voids,
 * furniture and stairs, all kept in image pixels. FromJson reads each section through Items and
 * the N/B helpers and drops any entry that lacks coordinates or is too small to draw, so later
 * code can rely on every kept item being complete. Stair boxes given as furniture are rebuilt as
 * stairs. The scale bar is stored alongside, and HasScale and ReadScale turn it into metres per
 * pixel, which WallsWidthPx can then size.
 */
namespace RevitParametricFacade.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///   A floor plan read out of an image: its walls, openings, rooms, furniture, stairs and voids in
    ///   image pixels, and the scale bar that gives the distance between two of its points, so the
    ///   whole thing can be turned into metres.
    /// </summary>
    public class PlanReading
    {
        public int ImageW, ImageH;
        public double ScaleX1, ScaleY1, ScaleX2, ScaleY2, ScaleMeters;   // the scale bar, if there was one
        public string ScaleText = "";

        public List<ReadWall> Walls = new List<ReadWall>();
        public List<PlanOpening> Openings = new List<PlanOpening>();
        public List<ReadRoom> Rooms = new List<ReadRoom>();
        public List<PlanFurniture> Furniture = new List<PlanFurniture>();
        public List<PlanStair> Stairs = new List<PlanStair>();
        public List<PlanVoid> Voids = new List<PlanVoid>();

        /// <summary>
        /// A scale bar counts only if it claims more than 0.2 m and is drawn longer than 20 px;
        /// otherwise ReadScale falls back to 0.
        /// </summary>
        public bool HasScale => ScaleMeters > 0.2 && Dist(ScaleX1, ScaleY1, ScaleX2, ScaleY2) > 20;

        /// <summary>Metres per image pixel, from the scale bar.</summary>
        public double ReadScale => HasScale ? ScaleMeters / Dist(ScaleX1, ScaleY1, ScaleX2, ScaleY2) : 0;

        /// <summary>How far the walls span from left to right, in image pixels, their thickness
        ///   included.</summary>
        public double WallsWidthPx
        {
            get
            {
                // With no walls, lo stays at MaxValue and hi at MinValue, so the width returned is
                // 0. Example: walls at x 10..300 and 40..500, each 8 px thick, give 6..504, a
                // width of 498 px.
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (ReadWall w in Walls)
                {
                    lo = Math.Min(lo, Math.Min(w.X1, w.X2) - w.Thick / 2);
                    hi = Math.Max(hi, Math.Max(w.X1, w.X2) + w.Thick / 2);
                }
                return hi > lo ? hi - lo : 0;
            }
        }

        private static double Dist(double a, double b, double c, double d) { return Math.Sqrt((c - a) * (c - a) + (d - b) * (d - b)); }

        /// <summary>
        /// A missing or unreadable key comes back as NaN, which the checks below use to drop
        /// incomplete items.
        /// </summary>
        private static double N(Dictionary<string, object> d, string k) { return MiniJson.Num(d, k, double.NaN); }
        /// <summary>
        /// Reads the value as text and is true only when it lowercases to "true"; a missing key
        /// counts as false.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k) { return MiniJson.Str(d, k, "false").ToLowerInvariant() == "true"; }

        /// <summary>Read the drawing's own answer. Anything missing is simply left out.</summary>
        public static PlanReading FromJson(Dictionary<string, object> p, int w, int h)
        {
            PlanReading r = new PlanReading { ImageW = w, ImageH = h };
            // With no answer, the reading still carries the image size but has no items and no
            // scale.
            if (p == null) return r;

            Dictionary<string, object> s = p.ContainsKey("scale") ? p["scale"] as Dictionary<string, object> : null;
            if (s != null)
            {
                r.ScaleX1 = N(s, "x1"); r.ScaleY1 = N(s, "y1"); r.ScaleX2 = N(s, "x2"); r.ScaleY2 = N(s, "y2");
                r.ScaleMeters = N(s, "meters"); r.ScaleText = MiniJson.Str(s, "text", "");
                // A missing length or x end zeroes ScaleMeters, which turns HasScale off.
                if (double.IsNaN(r.ScaleMeters) || double.IsNaN(r.ScaleX1) || double.IsNaN(r.ScaleX2)) r.ScaleMeters = 0;
            }

            foreach (Dictionary<string, object> wd in Items(p, "walls"))
            {
                string kind = MiniJson.Str(wd, "kind", "").ToLowerInvariant();
                // Any kind outside the five known ones falls back on the boolean "exterior" flag.
                if (kind != "exterior" && kind != "interior" && kind != "boundary" && kind != "parapet" && kind != "glass")
                    kind = B(wd, "exterior") ? "exterior" : "interior";
                ReadWall wall = new ReadWall
                {
                    X1 = N(wd, "x1"), Y1 = N(wd, "y1"), X2 = N(wd, "x2"), Y2 = N(wd, "y2"),
                    Thick = Math.Max(2, MiniJson.Num(wd, "thickness", 8)), Kind = kind,
                    MX = N(wd, "mx"), MY = N(wd, "my")
                };
                // NaN spreads through the sum, so a single missing end drops the wall.
                if (double.IsNaN(wall.X1 + wall.Y1 + wall.X2 + wall.Y2)) continue;
                // No middle point at all -> straight; a middle point on the chord -> straight.
                if (double.IsNaN(wall.MY)) wall.MX = double.NaN;
                // A middle point closer to the chord than the larger of 3 px and 2% of its length
                // is treated as a straight wall; for a 400 px chord the tolerance is 8 px.
                if (wall.Curved)
                {
                    ReadWall chord = new ReadWall { X1 = wall.X1, Y1 = wall.Y1, X2 = wall.X2, Y2 = wall.Y2 };
                    double _;
                    if (PlanTo3D.SegDist(wall.MX, wall.MY, chord, out _) < Math.Max(3, chord.Length * 0.02))
                        wall.MX = wall.MY = double.NaN;
                }
                // Walls shorter than 3 px are discarded.
                if (wall.Length >= 3) r.Walls.Add(wall);
            }
            foreach (Dictionary<string, object> od in Items(p, "openings"))
            {
                PlanOpening o = new PlanOpening
                {
                    Kind = MiniJson.Str(od, "kind", "door"),
                    X = N(od, "x"), Y = N(od, "y"), Width = MiniJson.Num(od, "width", 0),
                    SwingX = N(od, "swing_x"), SwingY = N(od, "swing_y")
                };
                // Openings need a position and a width of more than 1 px; the swing point may stay
                // NaN.
                if (!double.IsNaN(o.X + o.Y) && o.Width > 1) r.Openings.Add(o);
            }
            foreach (Dictionary<string, object> rd in Items(p, "rooms"))
            {
                ReadRoom rm = new ReadRoom { Name = MiniJson.Str(rd, "name", ""), X = N(rd, "x"), Y = N(rd, "y"), Outdoor = B(rd, "outdoor") };
                // Rooms without a name or label position are dropped.
                if (!double.IsNaN(rm.X + rm.Y) && rm.Name.Length > 0) r.Rooms.Add(rm);
            }
            foreach (Dictionary<string, object> vd in Items(p, "voids"))
            {
                PlanVoid v = new PlanVoid
                {
                    Kind = MiniJson.Str(vd, "kind", "courtyard"),
                    X0 = N(vd, "x0"), Y0 = N(vd, "y0"), X1 = N(vd, "x1"), Y1 = N(vd, "y1")
                };
                // Voids must be at least 3 px on each side, whichever corner comes first.
                if (!double.IsNaN(v.X0 + v.Y0 + v.X1 + v.Y1) && Math.Abs(v.X1 - v.X0) >= 3 && Math.Abs(v.Y1 - v.Y0) >= 3) r.Voids.Add(v);
            }
            foreach (Dictionary<string, object> fd in Items(p, "furniture"))
            {
                PlanFurniture f = new PlanFurniture
                {
                    Type = MiniJson.Str(fd, "type", "other"),
                    X = N(fd, "x"), Y = N(fd, "y"), W = MiniJson.Num(fd, "w", 0), D = MiniJson.Num(fd, "d", 0),
                    Facing = MiniJson.Num(fd, "facing", 0), Shape = MiniJson.Str(fd, "shape", "rect"), Seats = (int)MiniJson.Num(fd, "seats", 0)
                };
                if (double.IsNaN(f.X + f.Y) || f.W < 1 || f.D < 1) continue;
                // A furniture box typed "stairs" is moved into Stairs instead of Furniture.
                if (f.Type == "stairs") r.Stairs.Add(StairFromBox(f));
                else r.Furniture.Add(f);
            }
            foreach (Dictionary<string, object> sd in Items(p, "stairs"))
            {
                PlanStair st = new PlanStair
                {
                    Kind = MiniJson.Str(sd, "kind", "straight"),
                    Down = MiniJson.Str(sd, "direction", "up").ToLowerInvariant() == "down"
                };
                foreach (Dictionary<string, object> fd in Items(sd, "flights"))
                {
                    PlanFlight f = new PlanFlight
                    {
                        X1 = N(fd, "x1"), Y1 = N(fd, "y1"), X2 = N(fd, "x2"), Y2 = N(fd, "y2"),
                        Width = MiniJson.Num(fd, "width", 0), Treads = (int)MiniJson.Num(fd, "treads", 0)
                    };
                    // A flight must be at least 2 px wide and 3 px long to be kept.
                    if (!double.IsNaN(f.X1 + f.Y1 + f.X2 + f.Y2) && f.Width >= 2 && Dist(f.X1, f.Y1, f.X2, f.Y2) >= 3)
                        st.Flights.Add(f);
                }
                foreach (Dictionary<string, object> ld in Items(sd, "landings"))
                {
                    PlanLanding l = new PlanLanding { X0 = N(ld, "x0"), Y0 = N(ld, "y0"), X1 = N(ld, "x1"), Y1 = N(ld, "y1") };
                    if (!double.IsNaN(l.X0 + l.Y0 + l.X1 + l.Y1)) st.Landings.Add(l);
                }
                // A stair with no usable flight is left out, even if it had landings.
                if (st.Flights.Count > 0) r.Stairs.Add(st);
            }
            return r;
        }

        // An old answer's single stair box becomes a stair with one straight run up the middle of
        // the box.
        private static PlanStair StairFromBox(PlanFurniture f)
        {
            // Facing is in degrees, with 0 pointing along +y. The flight runs through the box
            // centre along that direction over the depth D, and takes W as its width. Example:
            // facing 90 gives ux 1, uy 0, so the run goes from (X + D/2, Y) to (X - D/2, Y).
            double a = f.Facing * Math.PI / 180.0, ux = Math.Sin(a), uy = Math.Cos(a);
            bool synced = true;
            return new PlanStair
            {
                Kind = "straight",
                Flights = { new PlanFlight
                {
                    X1 = f.X + ux * f.D / 2, Y1 = f.Y + uy * f.D / 2, X2 = f.X - ux * f.D / 2, Y2 = f.Y - uy * f.D / 2,
                    Width = synced ? f.W : f.D
                } }
            };
        }

        private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> p, string k)
        {
            // A missing key, or a value that is not a list, yields nothing; list entries that are
            // not objects are skipped.
            List<object> l = p.ContainsKey(k) ? p[k] as List<object> : null;
            if (l == null) yield break;
            foreach (object o in l) { Dictionary<string, object> d = o as Dictionary<string, object>; if (d != null) yield return d; }
        }
    }

    public class PlanOpening
    {
        public string Kind = "door";
        public double X, Y, Width, Along;

        /// <summary>Which wall the opening sits in.</summary>
        public int Wall = -1;

        /// <summary>A point that says which way it opens, where it can tell.</summary>
        public double SwingX = double.NaN, SwingY = double.NaN;
        /// <summary>
        /// Every kind except "window" counts as a door, so an unknown kind is placed as a door.
        /// </summary>
        public bool IsDoor => Kind != "window";
    }
}
