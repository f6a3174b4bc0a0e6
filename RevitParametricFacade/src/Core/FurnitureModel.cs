/*
 * Fits furniture into a room outline and builds the geometry and materials for each piece. Layout
 * is the entry point. Prepare turns the outline into the axes of its dominant wall direction,
 * finds the largest rectangle inside it, and records doors and windows on that rectangle's four
 * sides in a per-call Ctx. A template for the chosen room kind then places pieces through Wall and
 * Put, which reject any footprint that leaves the outline, enters a blocked zone or overlaps an
 * earlier piece. Layout then rotates and shifts the results back into drawing coordinates. Parts
 * and Material turn a placed piece's key, size and palette into boxes, cylinders and spheres with
 * named colours.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Fits real furniture into a drawn room, with no AI and no internet. You pick the
    /// kind of space (bedroom, living room, office, restaurant…); the room is read off
    /// the plan; every piece is placed against a wall and checked for doors, windows,
    /// walking space and overlaps — so rooms of any size and shape get a plausible fit,
    /// and small rooms simply get fewer pieces.
    /// </summary>
    public static class FurnitureModel
    {
        /// <summary>The pieces each kind of room is made of, in placement order.</summary>
        public static string[] Groups(RoomKind k)
        {
            // The strings returned here are the same names the templates pass to want(), so a name
            // listed in FurnitureParameters.Skip removes exactly that group; the order matches
            // each template's placement order.
            switch (k)
            {
                case RoomKind.Bedroom:
                    return new[] { "Bed", "Bedside tables", "Wardrobe", "Desk and chair", "Dresser", "Armchair" };
                case RoomKind.Living:
                    return new[] { "Sofa", "Armchairs", "Coffee table", "TV unit", "Side tables", "Bookshelf" };
                case RoomKind.Dining:
                    return new[] { "Dining table and chairs", "Sideboard" };
                case RoomKind.Office:
                    return new[] { "Desks and chairs", "Storage cabinets" };
                case RoomKind.PrivateOffice:
                    return new[] { "Desk and chair", "Visitor chairs", "Bookshelf", "Small meeting table" };
                case RoomKind.Meeting:
                    return new[] { "Meeting table and chairs", "Screen" };
                case RoomKind.Classroom:
                    return new[] { "Student desks", "Teacher desk", "Bookshelf" };
                case RoomKind.Restaurant:
                    return new[] { "Tables for four", "Tables for two" };
                case RoomKind.Waiting:
                    return new[] { "Sofas", "Coffee tables", "Reception desk" };
                case RoomKind.Library:
                    return new[] { "Bookshelves", "Reading tables" };
                case RoomKind.Majlis:
                    return new[] { "Floor seating along the walls", "Coffee tables" };
            }
            // Kinds with no case return an empty array rather than null, so callers can enumerate
            // the result without a check.
            return new string[0];
        }

        /// <summary>Reads the space type from the room's own name; with no name, from its size.</summary>
        public static RoomKind Guess(string name, double area)
        {
            // A null name becomes empty. Lowercasing with the invariant culture makes the Latin
            // keywords match regardless of case.
            string n = (name ?? "").ToLowerInvariant();
            // Matching is by substring, so "bed" also hits "bedroom", and any name containing a
            // keyword counts.
            Func<string[], bool> has = w =>
            {
                foreach (string x in w) if (n.Contains(x)) return true;
                return false;
            };
            // The tests run in a fixed order and the first match wins. For example, "bedroom
            // office" is a Bedroom because "bed" is checked before "office".
            if (has(new[] { "bed", "master", "guest room", "نوم" })) return RoomKind.Bedroom;
            if (has(new[] { "majlis", "مجلس", "ديوان", "diwan" })) return RoomKind.Majlis;
            if (has(new[] { "dining", "طعام", "سفرة" })) return RoomKind.Dining;
            if (has(new[] { "meeting", "conference", "board", "اجتماع" })) return RoomKind.Meeting;
            if (has(new[] { "class", "صف", "فصل", "دراس", "lecture" })) return RoomKind.Classroom;
            if (has(new[] { "restaurant", "cafe", "café", "canteen", "مطعم", "مقهى", "كافي" })) return RoomKind.Restaurant;
            if (has(new[] { "lobby", "waiting", "reception", "انتظار", "استقبال", "لوبي" })) return RoomKind.Waiting;
            if (has(new[] { "library", "reading", "مكتبة", "قراءة" })) return RoomKind.Library;
            // Office names split by area: a room named "Office" of 45 becomes Office (open plan),
            // the same name at 12 becomes PrivateOffice.
            if (has(new[] { "office", "work", "studio", "مكتب" })) return area > 30 ? RoomKind.Office : RoomKind.PrivateOffice;
            if (has(new[] { "living", "lounge", "family", "salon", "sitting", "معيشة", "صالة", "جلوس", "صالون" })) return RoomKind.Living;
            // With no keyword at all, area alone decides: under 16 gives Bedroom, and 16 or more
            // gives Living.
            return area < 16 ? RoomKind.Bedroom : RoomKind.Living;
        }

        /// <summary>
        /// Eleven display names, listed in the same order as the cases in Groups.
        /// </summary>
        public static readonly string[] KindNames = { "Bedroom", "Living room", "Dining room",
            "Open office", "Private office", "Meeting room", "Classroom",
            "Restaurant / café", "Waiting area / lobby", "Library / reading room",
            "Majlis (Arabic sitting room)" };
        /// <summary>
        /// Four names. Material clamps its palette index to 0..3, so index i here is the palette
        /// Material uses for i.
        /// </summary>
        public static readonly string[] PaletteNames = { "Warm oak and linen", "Walnut and charcoal", "White and light grey", "Black and tan leather" };
        /// <summary>
        /// Index matches FurnitureParameters.Density as Layout reads it: 0 sets Clear to 1.18, 2
        /// sets 0.86, anything else 1.0.
        /// </summary>
        public static readonly string[] DensityNames = { "Spacious", "Normal", "As many as fit" };

        // Plan-space along the room's main wall line, so "left" means left as you stand in
        // the room and not world-up. Rotation comes from the walls themselves.
        private class Rect
        {
            /// <summary>
            /// Edges in room axes. The constructor keeps X0 &lt;= X1 and Y0 &lt;= Y1, so W and D
            /// are never negative.
            /// </summary>
            public double X0, X1, Y0, Y1;
            public double W { get { return X1 - X0; } }
            public double D { get { return Y1 - Y0; } }
            /// <summary>
            /// Corners may be passed in either order. This matters because callers build rectangles
            /// from points that may lie on either side of a centre.
            /// </summary>
            public Rect(double x0, double x1, double y0, double y1)
            { X0 = Math.Min(x0, x1); X1 = Math.Max(x0, x1); Y0 = Math.Min(y0, y1); Y1 = Math.Max(y0, y1); }
            /// <summary>
            /// Strict overlap test shrunk by gap. Rectangles that only touch, or overlap by less
            /// than gap, do not hit. For example, [0,2] and [2,4] in X give 2 &lt; 2 - 0.005, which
            /// is false.
            /// </summary>
            public bool Hits(Rect o, double gap) { return X0 < o.X1 - gap && o.X0 < X1 - gap && Y0 < o.Y1 - gap && o.Y0 < Y1 - gap; }
        }

        /// <summary>
        /// Holds all per-call working state. Prepare creates it, every template reads and writes
        /// it, and Layout converts its Out list at the end.
        /// </summary>
        private class Ctx
        {
            /// <summary>
            /// Sides of R are numbered 0 = Y0 edge, 1 = X1 edge, 2 = Y1 edge, 3 = X0 edge. DoorsOn,
            /// WindowsOn, AgainstRect and BackTo all use this numbering.
            /// </summary>
            public Rect R;                      // room in own axes, walls at the rectangle's edge
            public double Ang, Cx, Cy;           // to put the result back in drawing coordinates
            /// <summary>
            /// Every loop of the room, holes included, in room axes, so Inside can reject
            /// footprints that fall into a hole or cross any edge.
            /// </summary>
            public List<List<Pt2>> Poly = new List<List<Pt2>>();
            /// <summary>
            /// Zones no piece may overlap. Put checks these for every piece, whatever its owner.
            /// </summary>
            public List<Rect> Blocked = new List<Rect>();       // doors, windows, walking space
            /// <summary>
            /// One list per side. Each entry is an [a0, a1] interval along that side, measured from
            /// X0 for sides 0 and 2 and from Y0 for sides 1 and 3.
            /// </summary>
            public List<double[]>[] DoorsOn = { new List<double[]>(), new List<double[]>(), new List<double[]>(), new List<double[]>() };
            public List<double[]>[] WindowsOn = { new List<double[]>(), new List<double[]>(), new List<double[]>(), new List<double[]>() };
            /// <summary>
            /// Footprints and front-clearance rectangles, each tagged with the id of the piece it
            /// belongs to. Put lets a piece ignore rectangles tagged with its own owner id.
            /// </summary>
            public List<KeyValuePair<Rect, int>> Taken = new List<KeyValuePair<Rect, int>>();
            /// <summary>
            /// Positions and rotations here stay in room axes until Layout maps them back.
            /// </summary>
            public List<FurnPlace> Out = new List<FurnPlace>();
            public Random Rnd;
            public double Clear = 1;           // 1.18 spacious, 1 normal, 0.86 as many as fit
            /// <summary>
            /// Incremented only when Put accepts a piece, so ids are unique within one Layout call.
            /// </summary>
            public int NextId;
        }

        // ---------------------------------------------------------------- public API

        public static List<FurnPlace> Layout(RoomShape room, FurnitureParameters p, out string note)
        {
            // An empty note means the layout ran normally.
            note = "";
            Ctx c = Prepare(room);
            // Prepare returns null for no loops, a degenerate outer loop, or no rectangle that
            // fits inside the outline.
            if (c == null) { note = "The room outline could not be read."; return new List<FurnPlace>(); }
            // Clear scales clearances and grid spacings in every template, so "Spacious" spreads
            // pieces out and "As many as fit" packs them.
            c.Clear = p.Density == 0 ? 1.18 : (p.Density == 2 ? 0.86 : 1.0);
            c.Rnd = new Random(p.Seed * 977 + 13);
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Skip is a comma-separated list of group names, trimmed and compared
            // case-insensitively. For example, "bed, WARDROBE" removes both the Bed and Wardrobe
            // groups.
            foreach (string s in (p.Skip ?? "").Split(','))
                if (s.Trim().Length > 0) skip.Add(s.Trim());
            Func<string, bool> want = g => !skip.Contains(g);
            // The check is on the largest inscribed rectangle, not the whole outline, so a large
            // but very narrow room can still be refused.
            if (c.R.W < 1.4 || c.R.D < 1.4) { note = "The room is too small to furnish."; return new List<FurnPlace>(); }

            // A kind with no case places nothing, and the empty result then produces the "Nothing
            // fits" note.
            switch (p.Kind)
            {
                case RoomKind.Bedroom: Bedroom(c, want, p); break;
                case RoomKind.Living: Living(c, want, p); break;
                case RoomKind.Majlis: Majlis(c, want, p); break;
                case RoomKind.Dining: Dining(c, want, p); break;
                case RoomKind.Office: OpenOffice(c, want, p); break;
                case RoomKind.PrivateOffice: PrivateOffice(c, want, p); break;
                case RoomKind.Meeting: Meeting(c, want, p); break;
                case RoomKind.Classroom: Classroom(c, want, p); break;
                case RoomKind.Restaurant: Restaurant(c, want, p); break;
                case RoomKind.Waiting: Waiting(c, want, p); break;
                case RoomKind.Library: Library(c, want, p); break;
            }
            // Plants run after the template, so they only take corners the furniture left free.
            if (p.Plants) Plants(c);

            // Back into drawing coordinates, which is where the floor actually sits.
            var outl = new List<FurnPlace>();
            // Rotating by +Ang and then adding the centroid undoes the transform tr in Prepare,
            // which subtracted the centroid and rotated by -Ang.
            double cos = Math.Cos(c.Ang), sin = Math.Sin(c.Ang);
            foreach (FurnPlace q in c.Out)
            {
                // A new FurnPlace is built, so the entries in c.Out keep their room-axis values.
                var f = new FurnPlace { Key = q.Key, Name = q.Name, W = q.W, D = q.D, H = q.H };
                f.X = c.Cx + q.X * cos - q.Y * sin;
                f.Y = c.Cy + q.X * sin + q.Y * cos;
                // Rotations are returned in (-π, π]; see Norm.
                f.Rot = Norm(q.Rot + c.Ang);
                outl.Add(f);
            }
            // Rugs and plants count as output, so this note appears only when nothing at all was
            // placed.
            if (outl.Count == 0) note = "Nothing fits in this room with these settings.";
            return outl;
        }

        /// <summary>
        /// Brings an angle into (-π, π] by whole turns. For example, 3π/2 becomes -π/2, and -π
        /// becomes π.
        /// </summary>
        private static double Norm(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a <= -Math.PI) a += 2 * Math.PI;
            return a;
        }

        // ----------------------------------------------------------------- setup

        private static Ctx Prepare(RoomShape room)
        {
            // A room with no loops cannot be furnished; Layout turns the null into a note.
            if (room.Loops.Count == 0) return null;
            // The outer boundary is the biggest loop; holes (shafts, atriums) are kept out.
            List<Pt2> outer = room.Loops[0];
            // The loop with the largest absolute area is the outer boundary. Taking the absolute
            // value makes winding direction irrelevant.
            double best = 0;
            foreach (var l in room.Loops)
            {
                double a = Math.Abs(MorphologyModel.Area(l));
                if (a > best) { best = a; outer = l; }
            }
            // Fewer than three points, or an outer area under 1.0, is treated as unreadable.
            if (outer.Count < 3 || best < 1.0) return null;

            // The main wall direction: total length of edges per angle, modulo 90°.
            double[] hist = new double[90];
            // Each edge votes its length into a 1-degree bin of its direction, folded into 0..89,
            // so parallel and perpendicular walls add to the same bin.
            for (int i = 0; i < outer.Count; i++)
            {
                Pt2 a = outer[i], b = outer[(i + 1) % outer.Count];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // The angle in degrees is taken mod 90 and shifted to be non-negative. For
                // example, an edge at 120° gives 30, and one at -60° gives (-60 + 90) % 90 = 30. A
                // result that rounds to 90 wraps to 0.
                int bin = (int)Math.Round((Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI % 90 + 90) % 90) % 90;
                hist[bin] += len;
            }
            // The bin with the most wall length wins; on a tie the lower angle stays.
            int mode = 0;
            for (int i = 1; i < 90; i++) if (hist[i] > hist[mode]) mode = i;

            // Ang lies between 0 and 89 degrees, in radians.
            var c = new Ctx { Ang = mode * Math.PI / 180 };
            double cx = 0, cy = 0;
            // The centroid is a plain vertex average, not an area centroid. It only serves as the
            // origin for the rotation, which Layout undoes with the same values.
            foreach (Pt2 p in outer) { cx += p.X; cy += p.Y; }
            c.Cx = cx / outer.Count; c.Cy = cy / outer.Count;
            // Cosine and sine of -Ang turn drawing coordinates into room axes, so the dominant
            // walls become axis-parallel.
            double co = Math.Cos(-c.Ang), si = Math.Sin(-c.Ang);
            Func<Pt2, Pt2> tr = q => new Pt2((q.X - c.Cx) * co - (q.Y - c.Cy) * si, (q.X - c.Cx) * si + (q.Y - c.Cy) * co);

            // All loops, holes included, are transformed so later tests see the same geometry as
            // the outer boundary.
            foreach (var l in room.Loops)
            {
                var pl = new List<Pt2>();
                foreach (Pt2 p in l) pl.Add(tr(p));
                c.Poly.Add(pl);
            }
            // Biggest rectangle in the part of the outline that is the room itself, so an
            // L-shaped room gets furnished on its long leg and its short leg is walking space.
            c.R = LargestRect(c.Poly);
            // No rectangle fit anywhere in the outline.
            if (c.R == null) return null;

            // Doors and windows are mapped into room axes first, then snapped onto the rectangle's
            // sides.
            foreach (RoomOpening o in room.Doors) Mark(c, tr(o.P), o.Width, true);
            foreach (RoomOpening o in room.Windows) Mark(c, tr(o.P), o.Width, false);
            return c;
        }

        // An opening sits on whichever of the rectangle's four edges it lies nearest, and
        // is a doorway if it is close to that edge and inside the space spanned by it.
        private static void Mark(Ctx c, Pt2 q, double width, bool door)
        {
            // The four distances follow the side numbering: 0 = Y0, 1 = X1, 2 = Y1, 3 = X0.
            Rect R = c.R;
            double[] dist = { Math.Abs(q.Y - R.Y0), Math.Abs(q.X - R.X1), Math.Abs(q.Y - R.Y1), Math.Abs(q.X - R.X0) };
            int side = 0;
            // On equal distances the lower side index is kept, so an opening exactly in a corner
            // goes to side 0 or to the first of the two sides.
            for (int i = 1; i < 4; i++) if (dist[i] < dist[side]) side = i;
            // Position along the chosen side, measured from X0 or Y0 to match Free and
            // AgainstRect.
            double along = side is 0 or 2 ? q.X - R.X0 : q.Y - R.Y0;
            double span = SideLen(R, side);
            // An opening more than 0.9 from the side, or more than 0.6 past either end, is not on
            // the rectangle, for example in the unused leg of an L-shaped room. A door there only
            // blocks a square 1.5 × width on a side around itself; a window there is ignored.
            if (dist[side] > 0.9 || along < -0.6 || along > span + 0.6)
            {
                if (door) c.Blocked.Add(new Rect(q.X - width * .75, q.X + width * .75, q.Y - width * .75, q.Y + width * .75));
                return;
            }
            // The interval is padded 0.12 on each side. For example, a door 0.9 wide at along 2.0
            // covers [1.43, 2.57].
            double a0 = along - width / 2 - .12, a1 = along + width / 2 + .12;
            (door ? c.DoorsOn : c.WindowsOn)[side].Add(new double[] { a0, a1 });
            // Doors also block floor in front of them: the padded width across (1.14 in the
            // example) and width + 0.3 into the room (1.2 for a 0.9 door), so no piece blocks the
            // swing.
            if (door) c.Blocked.Add(AgainstRect(R, side, (a0 + a1) / 2, a1 - a0, width + .3));
        }

        /// <summary>
        /// Sides 0 and 2 run along X, so their length is W; sides 1 and 3 run along Y, so their
        /// length is D.
        /// </summary>
        private static double SideLen(Rect R, int side) { return side is 0 or 2 ? R.W : R.D; }

        /// <summary>
        /// A rectangle of width w along the side, centred t from the side's start, reaching depth d
        /// into the room from that edge.
        /// </summary>
        private static Rect AgainstRect(Rect R, int side, double t, double w, double d)
        {
            switch (side)
            {
                case 0: return new Rect(R.X0 + t - w / 2, R.X0 + t + w / 2, R.Y0, R.Y0 + d);
                case 1: return new Rect(R.X1 - d, R.X1, R.Y0 + t - w / 2, R.Y0 + t + w / 2);
                case 2: return new Rect(R.X0 + t - w / 2, R.X0 + t + w / 2, R.Y1 - d, R.Y1);
                default: return new Rect(R.X0, R.X0 + d, R.Y0 + t - w / 2, R.Y0 + t + w / 2);
            }
        }

        /// <summary>
        /// The rotation whose front direction (sin rot, -cos rot) points away from that side into
        /// the room. For example, side 2 gives rot 0 and front (0, -1); side 1 gives -π/2 and front
        /// (-1, 0).
        /// </summary>
        private static double BackTo(int side)   // rotation that faces the room from `side`
        {
            switch (side)
            {
                case 2: return 0;
                case 1: return -Math.PI / 2;
                case 0: return Math.PI;
                default: return Math.PI / 2;
            }
        }
        /// <summary>
        /// Maps 0↔2 and 1↔3.
        /// </summary>
        private static int Opposite(int side) { return (side + 2) % 4; }

        // ---------------------------------------------------------------- placement

        // Biggest rectangle whose every corner lies inside one of the loops (and which keeps
        // clear of the outline itself). Candidate coordinates are the outline's own vertices.
        private static Rect LargestRect(List<List<Pt2>> poly)
        {
            // Candidate edges are the outline's own coordinates in room axes. After deduplication
            // and thinning there are at most 34 per axis, which bounds the four nested loops to
            // about 561 × 561 candidate rectangles.
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var l in poly) foreach (Pt2 p in l) { Add(xs, p.X); Add(ys, p.Y); }
            xs.Sort(); ys.Sort();
            // Caps each list at 34 values, trading some precision on very detailed outlines for
            // bounded run time.
            Thin(xs, 34); Thin(ys, 34);
            Rect best = null;
            double bestA = 0;
            for (int i = 0; i < xs.Count; i++)
                for (int j = i + 1; j < xs.Count; j++)
                    for (int k = 0; k < ys.Count; k++)
                        for (int l = k + 1; l < ys.Count; l++)
                        {
                            double a = (xs[j] - xs[i]) * (ys[l] - ys[k]);
                            // Rectangles no larger than the current best skip the costly Inside
                            // test.
                            if (a <= bestA) continue;
                            var r = new Rect(xs[i], xs[j], ys[k], ys[l]);
                            // Only a strictly larger area replaces the best, so among equal areas
                            // the first one found stays.
                            if (Inside(poly, r)) { bestA = a; best = r; }
                        }
            // Null when no pair of coordinates gives a rectangle inside the outline.
            return best;
        }

        private static void Add(List<double> l, double v)
        {
            // A value within 0.02 of one already present is treated as the same coordinate.
            foreach (double x in l) if (Math.Abs(x - v) < .02) return;
            l.Add(v);
        }

        private static void Thin(List<double> l, int max)
        {
            // Repeatedly removes the interior value whose neighbours are closest together. The
            // first and last values are never removed, so the outline's full extent survives.
            while (l.Count > max)  // drop the value closest to its neighbour
            {
                int k = 1; double best = double.MaxValue;
                for (int i = 1; i < l.Count - 1; i++)
                {
                    // The gap between i's two neighbours is what remains where i is removed, so
                    // the smallest one loses the least resolution.
                    double d = l[i + 1] - l[i - 1];
                    if (d < best) { best = d; k = i; }
                }
                l.RemoveAt(k);
            }
        }

        private static bool Inside(List<List<Pt2>> poly, Rect r)
        {
            // Shrinking by 0.015 lets a rectangle lie exactly on a wall without its edges counting
            // as crossing that wall.
            double eps = .015;
            Rect q = new Rect(r.X0 + eps, r.X1 - eps, r.Y0 + eps, r.Y1 - eps);
            // A rectangle thinner than twice the shrink has nothing left to test and is refused.
            if (q.W <= 0 || q.D <= 0) return false;
            // Four corners plus the centre. The centre catches a rectangle whose corners are all
            // inside but which spans a hole.
            Pt2[] corners = { new Pt2(q.X0, q.Y0), new Pt2(q.X1, q.Y0), new Pt2(q.X1, q.Y1), new Pt2(q.X0, q.Y1), new Pt2((q.X0 + q.X1) / 2, (q.Y0 + q.Y1) / 2) };
            foreach (Pt2 p in corners) if (!InPoly(poly, p.X, p.Y)) return false;
            // Any outline edge entering the shrunk rectangle rejects it, which catches notches and
            // columns poking in between the corners.
            foreach (var l in poly)
                for (int i = 0; i < l.Count; i++)
                {
                    Pt2 a = l[i], b = l[(i + 1) % l.Count];          // no wall crossing
                    if (SegHitsRect(a, b, q)) return false;
                }
            return true;
        }

        private static bool InPoly(List<List<Pt2>> poly, double x, double y)
        {
            bool inside = false;
            // Toggling once for each loop that contains the point gives even-odd inside. A point
            // in the outer loop and also in a hole toggles twice and counts as outside.
            foreach (var l in poly) if (MorphArrows.PointIn(l, x, y)) inside = !inside;
            return inside;
        }

        // Liang-Barsky clip of a segment against an axis-aligned rectangle.
        private static bool SegHitsRect(Pt2 a, Pt2 b, Rect r)
        {
            // The segment is a + t·(b − a) for t in [0, 1]; each of the four rectangle sides trims
            // that range.
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - r.X0, r.X1 - a.X, a.Y - r.Y0, r.Y1 - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to a side and outside it can never enter the rectangle.
                if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
                double t = q[i] / p[i];
                // A negative p means the segment enters through this side, so its t raises t0.
                // Otherwise it leaves through this side and its t lowers t1. If the range empties,
                // there is no hit.
                if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            // Only a positive-length overlap counts, so a segment touching the rectangle at a
            // single point is not a hit.
            return t1 - t0 > 1e-9;
        }

        /// <summary>
        /// Central placement test. If the piece is rejected, nothing in Ctx changes and id stays
        /// -1. If it is accepted, its footprint and front clearance go into Taken and the piece
        /// goes into Out.
        /// </summary>
        private static bool Put(Ctx c, string key, string name, double x, double y, double rot, double w, double d, double h, double front, int owner, out int id)
        {
            id = -1;
            // Rotations closer to ±90° than to 0 or π swap width and depth for the footprint; all
            // footprints are axis-aligned in room axes.
            bool vert = Math.Abs(Math.Sin(rot)) > .5;
            double bw = vert ? d : w, bd = vert ? w : d;
            Rect body = new Rect(x - bw / 2, x + bw / 2, y - bd / 2, y + bd / 2);
            // The whole footprint must lie inside the outline, clear of holes and walls.
            if (!Inside(c.Poly, body)) return false;
            foreach (Rect b in c.Blocked) if (body.Hits(b, .005)) return false;
            // With owner < 0 every taken rectangle counts. With an owner id, that piece's own
            // rectangles are ignored, so a chair can stand in its desk's front clearance.
            foreach (var t in c.Taken) if ((owner < 0 || t.Value != owner) && body.Hits(t.Key, .005)) return false;
            // The id is consumed only on success, so failed attempts leave no gaps.
            id = c.NextId++;
            c.Taken.Add(new KeyValuePair<Rect, int>(body, id));
            if (front > 0)
            {
                // Front direction is (sin rot, -cos rot), the direction BackTo faces into.
                double ux = Math.Sin(rot), uy = -Math.Cos(rot);
                // The clearance rectangle sits directly in front of the piece. For a bed 2.1 deep
                // with front 0.6, its centre is 1.05 + 0.3 = 1.35 ahead of the bed centre.
                double fx = x + ux * (d / 2 + front / 2), fy = y + uy * (d / 2 + front / 2);
                // The clearance spans the piece's full width and is front deep, with the axes
                // swapped for pieces turned a quarter.
                double fw = vert ? front : w, fd = vert ? w : front;
                // The clearance is tagged with this piece's id, so pieces placed with this id as
                // owner may stand in it.
                c.Taken.Add(new KeyValuePair<Rect, int>(new Rect(fx - fw / 2, fx + fw / 2, fy - fd / 2, fy + fd / 2), id));
            }
            // Out keeps the nominal width and depth with the rotation, not the swapped footprint,
            // so Parts always builds a piece in its own axes.
            c.Out.Add(new FurnPlace { Key = key, Name = name, X = x, Y = y, Rot = rot, W = w, D = d, H = h });
            return true;
        }

        // Places a piece against a side of the room, centred at `t` along that side and
        // facing the room. `owner` ties a whole group (a bed and its two nightstands…).
        private static bool Wall(Ctx c, string key, string name, int side, double t, double w, double d, double h, double front, int owner, out int id)
        {
            // The piece is centred in the strip against the side, backed to the wall and facing
            // the room; its clearance is scaled by the density factor.
            Rect r = AgainstRect(c.R, side, t, w, d);
            return Put(c, key, name, (r.X0 + r.X1) / 2, (r.Y0 + r.Y1) / 2, BackTo(side), w, d, h, front * c.Clear, owner, out id);
        }
        /// <summary>
        /// Convenience form with no owner, which discards the new id.
        /// </summary>
        private static bool Wall(Ctx c, string key, string name, int side, double t, double w, double d, double h, double front) { int k; return Wall(c, key, name, side, t, w, d, h, front, -1, out k); }

        // Free stretches along a side, after taking out doorways (and windows if wanted).
        private static List<double[]> Free(Ctx c, int side, bool noWindows)
        {
            // Copies the door list so adding windows and sorting never changes DoorsOn itself.
            var cut = new List<double[]>(c.DoorsOn[side]);
            if (noWindows) cut.AddRange(c.WindowsOn[side]);
            // Sorted by start, so one left-to-right sweep finds the gaps.
            cut.Sort((a, b) => a[0].CompareTo(b[0]));
            var r = new List<double[]>();
            double len = SideLen(c.R, side), at = 0;
            foreach (double[] z in cut)
            {
                // Only gaps longer than 0.05 count as free; a cut starting past the side's end is
                // clipped to the side length.
                if (z[0] > at + .05) r.Add(new[] { at, Math.Min(len, z[0]) });
                // Taking the maximum handles overlapping or nested cuts. For example, on a side
                // 4.0 long with a door at [1.43, 2.57], the free runs are [0, 1.43] and [2.57,
                // 4.0].
                at = Math.Max(at, z[1]);
            }
            if (len > at + .05) r.Add(new[] { at, len });
            return r;
        }

        private static double[] Longest(List<double[]> l)
        {
            double[] best = null;
            // The first of equally long runs is kept; an empty list gives null.
            foreach (double[] z in l) if (best == null || z[1] - z[0] > best[1] - best[0]) best = z;
            return best;
        }

        // Choose which side a whole room hangs off: a doorway lets a sofa or a bed's
        // headboard ride with it, a window does not.
        private static int MainSide(Ctx c, double need, double depth, bool avoidWindows)
        {
            // Scores each side by its longest free run and returns the best side.
            int best = -1;
            double score = double.MinValue;
            for (int s = 0; s < 4; s++)
            {
                double[] f = Longest(Free(c, s, avoidWindows));
                if (f == null) continue;
                double len = f[1] - f[0], reach = s is 0 or 2 ? c.R.D : c.R.W;
                // Run length counts up to 1.6 × need. A run shorter than need costs 100, and a
                // room reach short of depth costs 50. For example, need 2.6 with a 3.5 run and
                // enough reach scores 3.5 before door and window adjustments.
                double v = Math.Min(len, need * 1.6) - (len < need ? 100 : 0) - (reach < depth ? 50 : 0);
                // A door on the side costs 2, a door on the opposite side adds 1.2, and a window
                // on the side costs 0.4.
                if (c.DoorsOn[s].Count > 0) v -= 2;
                if (c.DoorsOn[Opposite(s)].Count > 0) v += 1.2;
                v += c.WindowsOn[s].Count > 0 ? -.4 : 0;
                if (v > score) { score = v; best = s; }
            }
            // If no side has any free run, side 2 is used.
            return best < 0 ? 2 : best;
        }

        /// <summary>
        /// Returns the middle of the run, or 0 when there is no run.
        /// </summary>
        private static double Mid(double[] f, double w) { return f == null ? 0 : (f[0] + f[1]) / 2; }

        // ------------------------------------------------------------ room templates

        private static void Bedroom(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            // Bed size follows the room. A short side of at least 3.6 and area of at least 14
            // gives a queen bed 1.8 wide; a short side of at least 2.9 gives a double 1.6 wide;
            // anything smaller gives a single 0.95 wide. For example, 3.0 × 4.0 gets a double.
            double shortSide = Math.Min(c.R.W, c.R.D);
            string bed = shortSide >= 3.6 && c.R.W * c.R.D >= 14 ? "bed_queen" : (shortSide >= 2.9 ? "bed_double" : "bed_single");
            double bw = bed == "bed_queen" ? 1.8 : (bed == "bed_double" ? 1.6 : 0.95), bd = 2.1;
            // The headboard wall needs bed width + 1 of free run and bed depth + 0.7 of room
            // reach.
            int side = MainSide(c, bw + 1, bd + 0.7, false);
            double[] run = Longest(Free(c, side, false));
            double span = SideLen(c.R, side);
            double t = Mid(run, bw);
            // A single bed is pushed to the start of the run, into a corner, rather than centred.
            if (bed == "bed_single" && run != null) t = run[0] + bw / 2 + .02;

            bool made = false;
            FurnPlace bedP = null;
            if (want("Bed"))
                for (int attempt = 0; attempt < 9 && !made; attempt++)
                {
                    // Up to nine positions alternate around t in 0.25 steps: t, t − 0.25, t +
                    // 0.25, t − 0.5, … up to t + 1.0.
                    double at = t + (attempt % 2 == 0 ? 1 : -1) * ((attempt + 1) / 2) * .25;
                    // Positions that would put the bed past either end of the side are skipped
                    // without a placement attempt.
                    if (at < bw / 2 || at > span - bw / 2) continue;
                    // The bed keeps 0.6 of clearance at its foot, before density scaling.
                    made = Wall(c, bed, "Bed", side, at, bw, bd, 1, .6, -1, out _);
                    if (made) t = at;
                }
            // Put appends on success and nothing is appended between these steps, so the last
            // entry in Out is the bed.
            if (made) bedP = c.Out[c.Out.Count - 1];
            if (made && want("Bedside tables"))
            {
                // Each bedside table is centred 0.27 beyond a bed edge, leaving about 0.045
                // between the bed and the 0.45-wide table. A single bed gets only the table on its
                // lower side.
                Wall(c, "nightstand", "Bedside table", side, t - bw / 2 - .27, .45, .4, .55, .3);
                if (bed != "bed_single") Wall(c, "nightstand", "Bedside table", side, t + bw / 2 + .27, .45, .4, .55, .3);
            }
            if (bedP != null && p.Rug)
            {
                // The foot direction is the bed's front; the rug is centred 0.35 toward the foot
                // and is bw + 0.9 by 1.7.
                double ux = Math.Sin(bedP.Rot), uy = -Math.Cos(bedP.Rot);    // foot of the bed
                Rug(c, bedP.X + ux * .35, bedP.Y + uy * .35, bedP.Rot, bw + .9, 1.7);
            }

            if (want("Wardrobe"))
            {
                bool got = false;
                // Wardrobe sides are tried in this order: the two sides next to the bed wall, then
                // the side opposite it, then the bed wall itself. The first run that takes it ends
                // the search.
                foreach (int s in new[] { (side + 1) % 4, (side + 3) % 4, Opposite(side), side })
                {
                    if (got) break;
                    foreach (double[] z in Free(c, s, true))
                    {
                        // Width is the run minus 0.05, rounded down to multiples of 0.3 and capped
                        // at 2.4. For example, a 1.7 run gives floor(1.65 / 0.3) × 0.3 = 1.5.
                        double ww = Math.Min(2.4, Math.Floor((z[1] - z[0] - .05) / .3) * .3);
                        if (ww < .9) continue;
                        // In rooms whose short side is 3.2 or less the wardrobe is capped at 1.8.
                        ww = Math.Min(ww, shortSide > 3.2 ? 2.4 : 1.8);
                        // If the side's first door lies in the first half of the side, the
                        // wardrobe goes to the far end of the run, away from it. Otherwise it goes
                        // to the near end. The second attempt below always uses the far end.
                        double tt = c.DoorsOn[s].Count > 0 && c.DoorsOn[s][0][0] < SideLen(c.R, s) / 2 ? z[1] - ww / 2 - .02 : z[0] + ww / 2 + .02;
                        if (Wall(c, "wardrobe", "Wardrobe", s, tt, ww, .62, 2.2, .8)) { got = true; break; }
                        tt = z[1] - ww / 2 - .02;
                        if (Wall(c, "wardrobe", "Wardrobe", s, tt, ww, .62, 2.2, .8)) { got = true; break; }
                    }
                }
            }
            // The desk prefers a window wall; see DeskWithChair.
            if (want("Desk and chair")) DeskWithChair(c, 1.2, .6, true);
            if (want("Dresser"))
            {
                // The dresser tries only the wall opposite the bed, in the first run longer than
                // 1.3 where it fits.
                int s = Opposite(side);
                foreach (double[] z in Free(c, s, false))
                    if (z[1] - z[0] > 1.3 && Wall(c, "dresser", "Dresser", s, (z[0] + z[1]) / 2, 1.1, .48, .85, .7)) break;
            }
            // The armchair takes the first room corner that is still free.
            if (want("Armchair")) CornerChair(c);
        }

        private static bool DeskWithChair(Ctx c, double w, double d, bool preferWindow)
        {
            // A window wall is the best place for work: a view and daylight.
            var order = new List<int> { 0, 1, 2, 3 };
            // Sides with at least one window sort ahead of sides with none.
            order.Sort((a, b) => (c.WindowsOn[b].Count > 0 ? 1 : 0).CompareTo(c.WindowsOn[a].Count > 0 ? 1 : 0));
            foreach (int s in order)
                foreach (double[] z in Free(c, s, false))
                {
                    // A run must be at least the desk width plus 0.05.
                    if (z[1] - z[0] < w + .05) continue;
                    // Candidate centres: the middle of the run, hard against its start, and hard
                    // against its end.
                    double[] at = { (z[0] + z[1]) / 2, z[0] + w / 2 + .03, z[1] - w / 2 - .03 };
                    if (preferWindow && c.WindowsOn[s].Count > 0)
                    {
                        double wt = (c.WindowsOn[s][0][0] + c.WindowsOn[s][0][1]) / 2;
                        // On a window side, the middle of the first window, clamped so the desk
                        // stays inside the run, is tried first.
                        at = new[] { Math.Max(z[0] + w / 2, Math.Min(z[1] - w / 2, wt)), at[0], at[1] };
                    }
                    foreach (double t in at)
                    {
                        // The desk keeps 0.85 of front clearance (scaled), where its chair will
                        // go.
                        if (!Wall(c, "desk", "Desk", s, t, w, d, .75, .85, -1, out int id)) continue;
                        Rect r = AgainstRect(c.R, s, t, w, d);
                        double rot = BackTo(s);
                        double ux = Math.Sin(rot), uy = -Math.Cos(rot);
                        // The chair is centred 0.3 beyond the desk's front edge, turned to face
                        // the desk, and owned by the desk so it may stand in the desk's clearance.
                        // The method returns after the first desk placed, whether or not the chair
                        // fits.
                        Put(c, "office_chair", "Chair", (r.X0 + r.X1) / 2 + ux * (d / 2 + .3), (r.Y0 + r.Y1) / 2 + uy * (d / 2 + .3), Norm(rot + Math.PI), .6, .6, 1.0, 0, id, out _);
                        return true;
                    }
                }
            // False when no side has a run where a desk fits.
            return false;
        }

        private static void CornerChair(Ctx c)
        {
            // Corners are tried in order Y0/X0, Y1/X1, Y1/X0, Y0/X1, with the chair centre 0.15 +
            // half its width from both walls.
            double w = .85;
            foreach (int[] sides in new[] { new[] { 0, 3 }, new[] { 2, 1 }, new[] { 2, 3 }, new[] { 0, 1 } })
            {
                double x = sides[1] == 3 ? c.R.X0 + w / 2 + .15 : c.R.X1 - w / 2 - .15;
                double y = sides[0] == 0 ? c.R.Y0 + w / 2 + .15 : c.R.Y1 - w / 2 - .15;
                double dx = (c.R.X0 + c.R.X1) / 2 - x, dy = (c.R.Y0 + c.R.Y1) / 2 - y;
                // Atan2(−dx, dy) gives the rotation whose front points away from the room centre.
                // It is snapped to a quarter turn because footprints are axis-aligned, and the
                // half turn added below then makes the chair face into the room.
                double rot = Math.Atan2(-dx, dy);
                rot = Math.Round(rot / (Math.PI / 2)) * (Math.PI / 2);
                // Stops at the first corner where the chair and its 0.5 front clearance fit.
                if (Put(c, "armchair", "Armchair", x, y, Norm(rot + Math.PI), w, w, .8, .5, -1, out _)) return;
            }
        }

        private static void Living(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            // The TV wall is the side chosen by MainSide, with windows excluded from its runs; the
            // sofa relates to that side and its opposite.
            int side = MainSide(c, 2.2, 3.0, true), opp = Opposite(side);
            // Depth is the room size at right angles to the TV wall; span is the wall's own
            // length.
            double depth = side is 0 or 2 ? c.R.D : c.R.W, span = SideLen(c.R, side);
            double[] wall = Longest(Free(c, side, true));
            // The TV is centred on the longest window-free run, or mid-wall if there is none.
            double t = wall != null ? Mid(wall, 1.8) : span / 2;

            // TV width is 45% of the wall, held between 1.4 and 2.0. For example, a 4.0 wall gives
            // 1.8.
            if (want("TV unit")) Wall(c, "tv_unit", "TV unit", side, t, Math.Min(2.0, Math.Max(1.4, span * .45)), .45, .5, .4);
            // Sofa width follows wall length: 3.4 or more gives 2.3 (three seats), 2.6 or more
            // gives 1.7, otherwise 1.4.
            double sofaW = span >= 3.4 ? 2.3 : (span >= 2.6 ? 1.7 : 1.4);
            string sofaKey = sofaW >= 2.2 ? "sofa3" : "sofa2";
            double sofaD = 0.95;
            // Viewing distance is 55% of the room depth, held between 2.2 and 3.2. For example,
            // depth 5.0 gives 2.75.
            double clear = System.Math.Min(3.2, System.Math.Max(2.2, depth * .55));   // the space between sofa and TV
            // The sofa faces the TV across the middle of the room, clear of it.
            int owner = -1;
            bool made = false;
            if (want("Sofa"))
            {
                // In rooms no deeper than 4.6, with no door on the opposite wall, the sofa backs
                // onto that wall first.
                if (depth <= 4.6 && c.DoorsOn[opp].Count == 0) made = Wall(c, sofaKey, "Sofa", opp, t, sofaW, sofaD, .82, .45, -1, out owner);
                if (!made)
                {
                    double rot = BackTo(opp);
                    Rect r = AgainstRect(c.R, side, t, 1.8, .45);
                    double ux = Math.Sin(BackTo(side)), uy = -Math.Cos(BackTo(side));
                    // Distance from the TV strip's centre to the sofa centre: half the TV depth
                    // (0.225), then the viewing gap, then half the sofa depth. With a gap of 2.75
                    // that is 3.45.
                    double dp = 0.225 + clear + sofaD / 2;
                    double sx = (r.X0 + r.X1) / 2 + ux * dp, sy = (r.Y0 + r.Y1) / 2 + uy * dp;
                    // The sofa faces back toward the TV wall, with 0.4 of scaled front clearance.
                    made = Put(c, sofaKey, "Sofa", sx, sy, rot, sofaW, sofaD, .82, .4 * c.Clear, -1, out owner);
                    // If the free-standing sofa does not fit, a placement against the opposite
                    // wall is tried, even in deeper rooms.
                    if (!made) made = Wall(c, sofaKey, "Sofa", opp, t, sofaW, sofaD, .82, .45, -1, out owner);
                }
            }
            // The sofa is the last appended piece when it was made, because nothing else is placed
            // between.
            FurnPlace sofa = made ? c.Out[c.Out.Count - 1] : null;
            if (sofa != null)
            {
                double ux = Math.Sin(sofa.Rot), uy = -Math.Cos(sofa.Rot);
                // The coffee table centre lies 0.75 beyond the sofa's front edge.
                double fx = sofa.X + ux * (sofaD / 2 + .45 + .3), fy = sofa.Y + uy * (sofaD / 2 + .45 + .3);
                // The rug is centred 0.9 in front of the sofa, at least 2.0 wide and 2.0 deep.
                if (p.Rug) Rug(c, sofa.X + ux * .9, sofa.Y + uy * .9, sofa.Rot, Math.Max(2.0, sofaW + .6), 2.0);
                // Owned by the sofa so it may sit inside the sofa's front clearance; it is at most
                // 1.2 or 55% of the sofa width.
                if (want("Coffee table")) Put(c, "coffee", "Coffee table", fx, fy, sofa.Rot, Math.Min(1.2, sofaW * .55), .6, .4, 0, owner, out _);
                if (want("Armchairs"))
                {
                    // Two chairs around the coffee table, clear of it.
                    double sx = -uy, sy = ux, dp = Math.Min(1.2, sofaW * .55) / 2 + .425 + .45;
                    // Atan2(−sx, sy) gives a front of (−sx, −sy), turning this chair toward the
                    // table; the second chair below mirrors it.
                    Put(c, "armchair", "Armchair", fx + sx * dp, fy + sy * dp, Norm(Math.Atan2(-sx, sy)), .85, .85, .8, 0, owner, out _);
                    Put(c, "armchair", "Armchair", fx - sx * dp, fy - sy * dp, Norm(Math.Atan2(sx, -sy)), .85, .85, .8, 0, owner, out _);
                }
                if (want("Side tables"))
                {
                    double sx = -uy, sy = ux;
                    // One side table sits 0.3 past one end of the sofa. It has no owner, so it
                    // must also clear the sofa's front rectangle.
                    Put(c, "side_table", "Side table", sofa.X + sx * (sofaW / 2 + .3), sofa.Y + sy * (sofaW / 2 + .3), sofa.Rot, .45, .45, .5, 0, -1, out _);
                }
            }
            if (!want("Bookshelf")) return;
            // The bookshelf tries only the two sides next to the TV wall, in the longest
            // window-free run over 1.0, and stops at the first success.
            foreach (int s in new[] { (side + 1) % 4, (side + 3) % 4 })
            {
                double[] f = Longest(Free(c, s, true));
                if (f != null && f[1] - f[0] > 1.0 && Wall(c, "bookshelf", "Bookshelf", s, (f[0] + f[1]) / 2, Math.Min(1.8, f[1] - f[0] - .1), .35, 2.0, .6)) break;
            }
        }

        private static void Majlis(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            if (want("Floor seating along the walls"))
            {
                // Every free run on every side gets seating; windows are not excluded here.
                for (int s = 0; s < 4; s++)
                    foreach (double[] f in Free(c, s, false))
                    {
                        // Seats on sides 1 and 3 stop 0.8 short of each end of their run, while
                        // seats on sides 0 and 2 run to 0.01 of theirs. The 0.8-deep seats along
                        // sides 0 and 2 therefore reach the corners without colliding with those
                        // on 1 and 3.
                        double len = f[1] - f[0], seatW = s is 1 or 3 ? 1.6 : .02;
                        double usable = len - seatW;
                        // Runs leaving less than 0.9 of seat are skipped.
                        if (usable < .9) continue;
                        double t = (s is 1 or 3 ? f[0] + .8 : f[0] + .01) + usable / 2;
                        // Zero front clearance, so the central table can come close to the
                        // seating.
                        Wall(c, "majlis_seat", "Majlis seating", s, t, usable, .8, .75, 0);
                    }
            }
            if (want("Coffee tables"))
            {
                double cx = (c.R.X0 + c.R.X1) / 2, cy = (c.R.Y0 + c.R.Y1) / 2;
                // The table is the room size minus 3.2, held to 1.0–2.6 wide and 0.6–1.2 deep. For
                // example, a 5 × 4 room gives 1.8 × 0.8.
                double w = Math.Max(1.0, Math.Min(2.6, c.R.W - 3.2)), d = Math.Max(.6, Math.Min(1.2, c.R.D - 3.2));
                // The rug is the room size minus 2 in each direction, at least 1.6 by 1.4, and is
                // clipped to the room by Rug.
                if (p.Rug) Rug(c, cx, cy, 0, Math.Max(1.6, c.R.W - 2), Math.Max(1.4, c.R.D - 2));
                Put(c, "coffee", "Coffee table", cx, cy, 0, w, d, .35, 0, -1, out _);
            }
        }

        private static void Dining(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            // The table runs along the longer dimension of the rectangle; on a square room that is
            // X.
            bool alongX = c.R.W >= c.R.D;
            double depth = alongX ? c.R.W : c.R.D, width = alongX ? c.R.D : c.R.W;
            double cx = (c.R.X0 + c.R.X1) / 2, cy = (c.R.Y0 + c.R.Y1) / 2;
            if (want("Dining table and chairs"))
            {
                // 1.25 of scaled space is kept between the table and each wall for chairs and
                // passage.
                double margin = 1.25 * c.Clear;
                // For example, a 4.5 × 3.5 room at normal density gives a length of min(3.0, 2.0)
                // = 2.0 and a width of min(1.0, 1.0) = 1.0.
                double tl = Math.Min(3.0, depth - 2 * margin), tw = Math.Min(1.0, width - 2 * margin);
                if (tl >= 1.0 && tw >= .8)
                {
                    // The length is rounded down to whole 0.6 chair places: 2.0 becomes 1.8.
                    tl = Math.Floor(tl / .6) * .6;
                    // One chair per 0.6 on each long side, at least one; 1.8 gives three per side.
                    int per = Math.Max(1, (int)Math.Floor(tl / .6) - (tl >= 1.8 ? 0 : 0));
                    if (p.Rug) Rug(c, cx, cy, alongX ? 0 : Math.PI / 2, tl + 1.4, tw + 1.4);
                    // The table's id owns its chairs, letting them overlap table-owned rectangles.
                    Put(c, "dining_table", "Dining table", cx, cy, alongX ? 0 : Math.PI / 2, tl, tw, .75, 0, -1, out int o);
                    // End chairs need a table of at least 1.8 and more than 2.2 left along the
                    // room. The example gives 4.5 − 1.8 = 2.7, so the end chairs are placed.
                    ChairsAround(c, cx, cy, alongX, tl, tw, per, tl >= 1.8 && depth - tl > 2.2, o);
                }
                else if (width >= 2.6)   // round table instead
                {
                    Put(c, "round_table", "Round table", cx, cy, 0, 1.0, 1.0, .75, 0, -1, out int o);
                    for (int i = 0; i < 4; i++)
                    {
                        double a = i * Math.PI / 2;
                        // Chairs stand 0.78 from the centre at quarter turns, each turned to face
                        // the table.
                        Put(c, "chair", "Chair", cx + Math.Sin(a) * .78, cy - Math.Cos(a) * .78, Norm(a + Math.PI), .48, .5, .85, 0, o, out _);
                    }
                }
            }
            if (!want("Sideboard")) return;
            // The sideboard tries only the two long walls, taking the first window-free run over
            // 1.4 where it fits.
            foreach (int s in alongX ? new[] { 2, 0 } : new[] { 1, 3 })
            {
                double[] f = Longest(Free(c, s, true));
                if (f != null && f[1] - f[0] > 1.4 && Wall(c, "sideboard", "Sideboard", s, (f[0] + f[1]) / 2, Math.Min(1.8, f[1] - f[0] - .2), .45, .85, .3)) break;
            }
        }

        private static void ChairsAround(Ctx c, double cx, double cy, bool alongX, double tl, double tw, int per, bool ends, int owner)
        {
            // Chairs sit at the middle of equal slots along the table. For example, tl 1.8 with
            // three per side puts them at −0.6, 0 and +0.6, each 0.3 outside the long edge.
            double sp = tl / per;
            for (int i = 0; i < per; i++)
            {
                double u = -tl / 2 + sp * (i + .5);
                if (alongX)
                {
                    // Rotation π gives a front of (0, 1), turning the low-Y chair toward the
                    // table; the opposite chair uses 0.
                    Put(c, "chair", "Chair", cx + u, cy - tw / 2 - .3, Math.PI, .48, .5, .85, 0, owner, out _);
                    Put(c, "chair", "Chair", cx + u, cy + tw / 2 + .3, 0, .48, .5, .85, 0, owner, out _);
                }
                else
                {
                    Put(c, "chair", "Chair", cx - tw / 2 - .3, cy + u, Math.PI / 2, .48, .5, .85, 0, owner, out _);
                    Put(c, "chair", "Chair", cx + tw / 2 + .3, cy + u, -Math.PI / 2, .48, .5, .85, 0, owner, out _);
                }
            }
            if (ends)
            {
                // End chairs sit 0.3 past each end and face the table.
                if (alongX) { Put(c, "chair", "Chair", cx - tl / 2 - .3, cy, Math.PI / 2, .48, .5, .85, 0, owner, out _); Put(c, "chair", "Chair", cx + tl / 2 + .3, cy, -Math.PI / 2, .48, .5, .85, 0, owner, out _); }
                else { Put(c, "chair", "Chair", cx, cy - tl / 2 - .3, Math.PI, .48, .5, .85, 0, owner, out _); Put(c, "chair", "Chair", cx, cy + tl / 2 + .3, 0, .48, .5, .85, 0, owner, out _); }
            }
        }

        private static void OpenOffice(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            bool alongX = c.R.W >= c.R.D;
            // Storage cabinets along the sides first.
            if (want("Storage cabinets"))
            {
                // Storage goes on side 2 or 1: the side whose length is the room's longer
                // dimension. Cabinets 0.9 wide go every 0.92 from 0.5 into the run, with starting
                // points under 4 past the run start, so there are at most four.
                int s = alongX ? 2 : 1;
                double[] f = Longest(Free(c, s, true));
                if (f != null)
                    for (double t = f[0] + .5; t + .45 < f[1] && t < f[0] + 4; t += .92)
                        Wall(c, "cabinet", "Storage cabinet", s, t, .9, .45, 1.1, .9);
            }
            if (!want("Desks and chairs")) return;
            // Desks are 1.4 × 0.7 with 0.75 for each chair. The aisle between desk pairs is 1.0,
            // scaled by density.
            double deskL = 1.4, deskW = .7, gap = .75, gapW = 1.0 * c.Clear;
            double depth = alongX ? c.R.W : c.R.D, width = alongX ? c.R.D : c.R.W;
            // One back-to-back pair of desks with its chairs and aisle takes 2 × 0.7 + 2 × 0.75 +
            // 1.0 = 3.9 at normal density.
            double pair = 2 * deskW + 2 * gap + gapW;     // desks face back to back
            // For example, 8 across gives floor((8 − 0.8 + 1.0) / 3.9) = 2 rows of pairs; the last
            // aisle is not needed, so it is added back.
            int rows = Math.Max(0, (int)Math.Floor((width - 2 * .4 + gapW) / pair));
            // Columns per row: for example, 10 along gives floor(8 / 1.4) = 5.
            int cols = Math.Max(0, (int)Math.Floor((depth - 2 * c.Clear) / deskL));
            if (rows == 0 || cols == 0)
            {
                // Too small for rows: a single desk against the room's own four sides.
                DeskWithChair(c, deskL, deskW, true);
                return;
            }
            // The total width of the desk block, without the trailing aisle.
            double usedW = rows * pair - gapW;
            // The shared back line of the first pair sits a chair gap plus a desk depth in from
            // the block's edge.
            double start = -usedW / 2 + gap + deskW + 0.0;   // first pair's shared back line
            // The centre of the first column, so the columns are centred on the room.
            double g0 = -cols * deskL / 2 + deskL / 2;       // first column along the room
            double coxW = (c.R.X0 + c.R.X1) / 2, coyW = (c.R.Y0 + c.R.Y1) / 2;
            for (int r = 0; r < rows; r++)
                for (int cq = 0; cq < cols; cq++)
                    for (int face = 0; face < 2; face++)
                    {
                        double along = g0 + cq * deskL;
                        // In each pair, face 0 sits on the low side of the back line and face 1 on
                        // the high side.
                        double across = start + r * pair + (face == 0 ? -deskW : deskW) / 2;
                        double jx = alongX ? coxW + along : coxW + across;
                        double jy = alongX ? coyW + across : coyW + along;
                        // Each desk's front points away from the shared back line, toward its own
                        // chair.
                        double rot = alongX ? (face == 0 ? .0 : Math.PI) : (face == 0 ? -Math.PI / 2 : Math.PI / 2);
                        // A desk that hits a wall, door zone or other piece is skipped on its own;
                        // the rest of the grid still goes in.
                        if (!Put(c, "desk", "Desk", jx, jy, rot, deskL, deskW, .75, 0, -1, out int id)) continue;
                        double ux = Math.Sin(rot), uy = -Math.Cos(rot);
                        // The chair stands 0.32 beyond the desk's front edge, facing it, and is
                        // owned by the desk.
                        Put(c, "office_chair", "Office chair", jx + ux * (deskW / 2 + .32), jy + uy * (deskW / 2 + .32), Norm(rot + Math.PI), .6, .6, 1.0, 0, id, out _);
                    }
        }

        private static void PrivateOffice(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            int entry = -1;
            // The entry is the first side, by index, that has any door.
            for (int s = 0; s < 4; s++) if (c.DoorsOn[s].Count > 0) { entry = s; break; }
            // The desk backs onto the side opposite the entry, or onto MainSide's choice when
            // there is no door.
            int side = entry >= 0 ? Opposite(entry) : MainSide(c, 2, 2.4, false);
            double span = SideLen(c.R, side), centre = span / 2;
            if (want("Desk and chair"))
            {
                // The desk is 1.6 wide when the back wall is at least 3.2 long, otherwise 1.3.
                double w = (side is 0 or 2 ? c.R.W : c.R.D) >= 3.2 ? 1.6 : 1.3, d = .75;
                // The desk's front turns toward the back wall, where its user sits facing the room
                // and the entry.
                double rot = BackTo(Opposite(side));
                double ux = Math.Sin(BackTo(side)), uy = -Math.Cos(BackTo(side));
                Rect floorR = AgainstRect(c.R, side, centre, w, .01);
                double fx = (floorR.X0 + floorR.X1) / 2, fy = (floorR.Y0 + floorR.Y1) / 2;
                // The desk centre is 0.95 + d/2 from the wall, leaving 0.95 behind it for the
                // chair.
                double tx = fx + ux * (.95 + d / 2), ty = fy + uy * (.95 + d / 2);
                // The free-standing desk needs more than 3.0 of room depth from that wall.
                // Otherwise, or if it does not fit, DeskWithChair puts a desk against a wall.
                if ((side is 0 or 2 ? c.R.D : c.R.W) > 3.0 && Put(c, "desk_large", "Desk", tx, ty, rot, w, d, .75, 0, -1, out int id))
                {
                    Put(c, "office_chair", "Desk chair", fx + ux * .5, fy + uy * .5, Norm(BackTo(side)), .6, .6, 1.0, 0, id, out _);
                    // keep the chair out of the visitor area
                    c.Taken.Add(new KeyValuePair<Rect, int>(new Rect(fx - .6, fx + .6, fy - .6, fy + .6), id));
                    if (want("Visitor chairs"))
                        for (int sgn = -1; sgn <= 1; sgn += 2)
                        {
                            double sx = -uy, sy = ux;
                            // Visitor chairs stand 0.45 beyond the desk's far edge, 0.38 to either
                            // side of its centre line, turned to face the desk.
                            Put(c, "chair", "Visitor chair", tx + ux * (d / 2 + .45) + sx * sgn * .38, ty + uy * (d / 2 + .45) + sy * sgn * .38, Norm(BackTo(Opposite(side))), .5, .52, .85, 0, -1, out _);
                        }
                }
                else DeskWithChair(c, w, d, true);
            }
            if (want("Bookshelf"))
            {
                bool placed = false;
                foreach (int s in new[] { side, (side + 1) % 4, (side + 3) % 4 })
                {
                    double[] f = Longest(Free(c, s, true));
                    if (f == null || f[1] - f[0] < 1.0) continue;
                    double wid = Math.Min(1.8, f[1] - f[0] - .1);
                    // On the desk's own wall the bookshelf tries both ends of the run, keeping
                    // 0.05 from each. On the other walls it tries the middle.
                    double[] at = s != side ? new[] { (f[0] + f[1]) / 2 } : new[] { f[0] + wid / 2 + .05, f[1] - wid / 2 - .05 };
                    foreach (double t in at)
                        if (Wall(c, "bookshelf", "Bookshelf", s, t, wid, .35, 2.0, .6)) { placed = true; break; }
                    if (placed) break;
                }
            }
            if (want("Small meeting table"))
            {
                // A small round table in the first corner of the room with space for it.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    // Corners are tried in order X0/Y0, X1/Y0, X0/Y1, X1/Y1, with the table centre
                    // 1.1 from each wall.
                    double cx = attempt % 2 == 0 ? c.R.X0 + 1.1 : c.R.X1 - 1.1;
                    double cy = attempt < 2 ? c.R.Y0 + 1.1 : c.R.Y1 - 1.1;
                    if (Put(c, "round_table", "Round table", cx, cy, 0, .9, .9, .75, 0, -1, out int id))
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // Three chairs at 30°, 150° and 270°, 0.72 from the table centre, each
                            // turned to face it.
                            double a = i * Math.PI * 2 / 3 + Math.PI / 6;
                            Put(c, "chair", "Chair", cx + Math.Sin(a) * .72, cy - Math.Cos(a) * .72, Norm(a + Math.PI), .48, .5, .85, 0, id, out _);
                        }
                        break;
                    }
                }
            }
        }

        private static void Meeting(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            bool alongX = c.R.W >= c.R.D;
            double depth = alongX ? c.R.W : c.R.D, width = alongX ? c.R.D : c.R.W;
            double cx = (c.R.X0 + c.R.X1) / 2, cy = (c.R.Y0 + c.R.Y1) / 2;
            if (want("Screen"))
            {
                // The screen goes on side 1 when the room runs along X, otherwise side 2, and
                // moves to the opposite side if that wall has a door.
                int side = alongX ? 1 : 2;       // the wall facing into the room
                if (c.DoorsOn[side].Count > 0) side = Opposite(side);
                // The screen unit is 60% of its wall, at most 2.0, centred on the wall.
                Wall(c, "screen_unit", "Screen", side, SideLen(c.R, side) / 2, Math.Min(2.0, SideLen(c.R, side) * .6), .4, .5, .9);
                // The table centre moves 0.4 away from the screen, and 0.8 less room length is
                // counted for it.
                if (alongX) cx += side == 1 ? -.4 : .4; else cy += side == 2 ? -.4 : .4;
                depth -= .8;
            }
            if (!want("Meeting table and chairs")) return;
            // Designed from the table outward so the whole thing sits centred in the room.
            double margin = 1.2 * c.Clear;
            // The table length is the remaining length minus margins, at most 6.0. Its width is
            // held between 0.9 and 1.4.
            double tl = Math.Min(6.0, depth - 2 * margin), tw = Math.Max(.9, Math.Min(1.4, width - 2 * margin));
            // If there is too little room for a long table, a single round table without chairs is
            // tried at the centre.
            if (tl < 1.2 || (width - 2 * margin) < .9) { Put(c, "round_table", "Round table", cx, cy, 0, 1, 1, .75, 0, -1, out _); return; }
            // The length is rounded down to 0.7 places. For example, 6.0 − 0.8 − 2.4 = 2.8 stays
            // 2.8, giving four chairs per side.
            tl = Math.Floor(tl / .7) * .7;
            Put(c, "meeting_table", "Meeting table", cx, cy, alongX ? 0 : Math.PI / 2, tl, tw, .75, 0, -1, out int o);
            int per = Math.Max(1, (int)Math.Floor(tl / .7));
            // An end chair needs more than 2.4 of room length beyond the table.
            ChairsAroundOffice(c, cx, cy, alongX, tl, tw, per, depth - tl > 2.4, o);
        }

        private static void ChairsAroundOffice(Ctx c, double cx, double cy, bool alongX, double tl, double tw, int per, bool ends, int owner)
        {
            // Same slot spacing as ChairsAround, but office chairs 0.6 square stand 0.35 out from
            // the edge.
            double sp = tl / per;
            for (int i = 0; i < per; i++)
            {
                double u = -tl / 2 + sp * (i + .5);
                if (alongX)
                {
                    Put(c, "office_chair", "Chair", cx + u, cy - tw / 2 - .35, Math.PI, .6, .6, 1.0, 0, owner, out _);
                    Put(c, "office_chair", "Chair", cx + u, cy + tw / 2 + .35, 0, .6, .6, 1.0, 0, owner, out _);
                }
                else
                {
                    Put(c, "office_chair", "Chair", cx - tw / 2 - .35, cy + u, Math.PI / 2, .6, .6, 1.0, 0, owner, out _);
                    Put(c, "office_chair", "Chair", cx + tw / 2 + .35, cy + u, -Math.PI / 2, .6, .6, 1.0, 0, owner, out _);
                }
            }
            if (ends)
            {
                // Only one end chair, at the lower-coordinate end of the table.
                if (alongX) { Put(c, "office_chair", "Chair", cx - tl / 2 - .35, cy, Math.PI / 2, .6, .6, 1.0, 0, owner, out _); }
                else { Put(c, "office_chair", "Chair", cx, cy - tl / 2 - .35, Math.PI, .6, .6, 1.0, 0, owner, out _); }
            }
        }

        private static void Classroom(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            // The teacher wall is side 3 when W >= D, otherwise side 0; it moves to the opposite
            // side if it holds a door.
            int side = c.R.W >= c.R.D ? 3 : 0;   // teacher wall
            if (c.DoorsOn[side].Count > 0) side = Opposite(side);  // and the door on the other
            double span = SideLen(c.R, side);
            // (ux, uy) points from the teacher wall into the room.
            double ux = Math.Sin(BackTo(side)), uy = -Math.Cos(BackTo(side));
            double depth = side is 0 or 2 ? c.R.D : c.R.W;
            if (want("Teacher desk"))
            {
                Rect r = AgainstRect(c.R, side, span / 2, 1.4, .01);
                // The teacher desk stands 1.2 out from the wall, with its front toward the wall.
                // Its chair goes 0.7 further toward the wall, facing the class.
                double tx = (r.X0 + r.X1) / 2 + ux * 1.2, ty = (r.Y0 + r.Y1) / 2 + uy * 1.2;
                if (Put(c, "teacher_desk", "Teacher desk", tx, ty, Norm(BackTo(side) + Math.PI), 1.4, .7, .75, 0, -1, out int o))
                    Put(c, "office_chair", "Chair", tx - ux * .7, ty - uy * .7, BackTo(side), .6, .6, 1, 0, o, out _);
            }
            if (want("Bookshelf"))
            {
                int s = Opposite(side);
                double[] f = Longest(Free(c, s, true));
                // The bookshelf, only 1.2 tall, goes at the back of the room, opposite the teacher
                // wall.
                if (f != null && f[1] - f[0] > 1.2) Wall(c, "bookshelf", "Bookshelf", s, (f[0] + f[1]) / 2, Math.Min(2.4, f[1] - f[0] - .2), .35, 1.2, .6);
            }
            if (!want("Student desks")) return;
            // Row pitch is (0.5 + 0.75) × density + 0.05, which is 1.3 at normal density. The
            // aisle between desk pairs is 0.7, also scaled.
            double deskL = .7, deskW = .5, pitch = (deskW + .75) * c.Clear + .05, rowGap = .7 * c.Clear;
            // Rows start 2.3 from the teacher wall and stop 0.9 short of the back wall.
            double front = 2.3, back = depth - .9;
            // For example, depth 8 gives floor((7.1 − 2.3) / 1.3) + 1 = 4 rows. A room too shallow
            // gives zero or fewer rows and no desks.
            int rows = (int)Math.Floor((back - front) / pitch) + 1;
            double margin = .6 * c.Clear;
            // Desks come in side-by-side pairs, with at least one pair per row. For example, span
            // 7 gives floor(6.5 / 2.1) = 3 pairs.
            int pairs = Math.Max(1, (int)Math.Floor((span - 2 * margin + rowGap) / (2 * deskL + rowGap)));
            // Half the total width of a row of pairs, negative, so the block is centred on the
            // wall. Three pairs give −(4.2 + 1.4) / 2 = −2.8.
            double g0 = -pairs * 2 * deskL - (pairs - 1) * rowGap;
            g0 /= 2;
            Rect wall = AgainstRect(c.R, side, span / 2, 1, .01);
            double ox = (wall.X0 + wall.X1) / 2, oy = (wall.Y0 + wall.Y1) / 2;
            double uxa = -uy, uya = ux;    // along-wall unit
            for (int row = 0; row < rows; row++)
                for (int p_ = 0; p_ < pairs; p_++)
                    for (int s2 = 0; s2 < 2; s2++)
                    {
                        // Along-wall centre of desk s2 within pair p_.
                        double a = g0 + p_ * (2 * deskL + rowGap) + s2 * deskL + deskL / 2;
                        double dpos = front + row * pitch + deskW / 2;
                        double x = ox + uxa * a + ux * dpos, y = oy + uya * a + uy * dpos;
                        // Each chair sits 0.28 beyond its desk edge, on the side away from the
                        // teacher wall, turned to face that wall. It is owned by its desk.
                        if (Put(c, "student_desk", "Student desk", x, y, BackTo(side), deskL, deskW, .72, 0, -1, out int o))
                            Put(c, "chair", "Chair", x + ux * (deskW / 2 + .28), y + uy * (deskW / 2 + .28), Norm(BackTo(side) + Math.PI), .44, .46, .82, 0, o, out _);
                    }
        }

        private static void Restaurant(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            bool four = want("Tables for four"), two = want("Tables for two");
            if (!four && !two) return;
            // A table for four takes a cell 2.0 × 2.0, a table for two 1.6 × 1.7, both scaled.
            // Cells are sized for four whenever four-seat tables are wanted.
            double w = (four ? 2.0 : 1.6) * c.Clear, d = (four ? 2.0 : 1.7) * c.Clear;
            double margin = .8 * c.Clear;
            // For example, an 8 m side at normal density gives floor((8 − 1.6) / 2.0) = 3 columns;
            // there is always at least one.
            int cols = Math.Max(1, (int)Math.Floor((c.R.W - 2 * margin) / w));
            int rows = Math.Max(1, (int)Math.Floor((c.R.D - 2 * margin) / d));
            // The grid is centred on the rectangle.
            double x0 = (c.R.X0 + c.R.X1) / 2 - (cols - 1) * w / 2, y0 = (c.R.Y0 + c.R.Y1) / 2 - (rows - 1) * d / 2;
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    // When both kinds are wanted, cells with (i + j) % 3 == 2 get a table for two.
                    // When only two-seat tables are wanted, every cell gets one.
                    bool big = four && !(two && (i + j) % 3 == 2);
                    double x = x0 + i * w, y = y0 + j * d;
                    double tw = big ? .8 : .7;
                    // Tables are 0.8 square for four and 0.7 square for two. A table that does not
                    // fit skips its chairs too.
                    if (Put(c, big ? "cafe_table" : "cafe_table", "Table", x, y, 0, tw, tw, .75, 0, -1, out int o))
                    {
                        int n = big ? 4 : 2;
                        for (int k = 0; k < n; k++)
                        {
                            // Four chairs at quarter turns, or two facing each other, each 0.3
                            // beyond the table edge and turned toward it.
                            double a = big ? k * Math.PI / 2 : k * Math.PI;
                            Put(c, "chair", "Chair", x + Math.Sin(a) * (tw / 2 + .3), y - Math.Cos(a) * (tw / 2 + .3), Norm(a + Math.PI), .46, .48, .85, 0, o, out _);
                        }
                    }
                }
        }

        private static void Waiting(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            if (want("Reception desk"))
            {
                int door = -1;
                // The first side with a door, by index, is the entrance.
                for (int s = 0; s < 4; s++) if (c.DoorsOn[s].Count > 0) { door = s; break; }
                // Reception faces the entrance from the opposite wall, or from side 2 when there
                // is no door.
                int side = door >= 0 ? Opposite(door) : 2;
                double len = SideLen(c.R, side);
                double[] run = Longest(Free(c, side, false));
                // It is centred on that wall's longest run; windows are not excluded.
                double t = run != null ? (run[0] + run[1]) / 2 : len / 2;
                Rect r = AgainstRect(c.R, side, t, 2.2, .01);
                double ux = Math.Sin(BackTo(side)), uy = -Math.Cos(BackTo(side));
                // The desk centre stands 1.6 out from the wall, with its front and its 1.0
                // clearance toward the wall, where the staff chair goes 0.75 behind it.
                double cx = (r.X0 + r.X1) / 2 + ux * 1.6, cy = (r.Y0 + r.Y1) / 2 + uy * 1.6;
                if (Put(c, "reception", "Reception desk", cx, cy, Norm(BackTo(side) + Math.PI), 2.2, .75, 1.1, 1.0, -1, out int o))
                {
                    Put(c, "office_chair", "Chair", cx - ux * .75, cy - uy * .75, BackTo(side), .6, .6, 1, 0, o, out _);
                    // Extra space reserved for staff, owned by the desk: the points 0.4 and 1.0
                    // behind the desk centre, each widened by 1.1 in every direction. Rect sorts
                    // the bounds whatever the wall's direction.
                    c.Taken.Add(new KeyValuePair<Rect, int>(new Rect(cx - ux * 1.0 - 1.1, cx - ux * .4 + 1.1, cy - uy * 1.0 - 1.1, cy - uy * .4 + 1.1), o));
                }
            }
            for (int s = 0; s < 4; s++)
            {
                // Sofas are optional; when they are skipped, their coffee tables are skipped too.
                if (!want("Sofas")) break;
                foreach (double[] f in Free(c, s, false))
                {
                    // A sofa every 2.6 m along the wall run, each with its own coffee table.
                    for (double t = f[0] + 1.0; t + .9 <= f[1]; t += 2.6)
                    {
                        if (!Wall(c, "sofa2", "Sofa", s, t + .8, 1.7, .9, .82, .5, -1, out int o)) continue;
                        if (!want("Coffee tables")) continue;
                        FurnPlace sofa = c.Out[c.Out.Count - 1];
                        double ux = Math.Sin(sofa.Rot), uy = -Math.Cos(sofa.Rot);
                        // The coffee table stands 0.95 in front of the sofa centre, owned by that
                        // sofa so it may sit in its clearance.
                        Put(c, "coffee", "Coffee table", sofa.X + ux * .95, sofa.Y + uy * .95, sofa.Rot, 1.0, .55, .4, 0, o, out _);
                    }
                }
            }
        }

        private static void Library(Ctx c, Func<string, bool> want, FurnitureParameters p)
        {
            // Shelves 0.9 wide go every 0.92 along every window-free run, with 0.9 of scaled
            // clearance for reaching the books.
            if (want("Bookshelves"))
                for (int s = 0; s < 4; s++)
                    foreach (double[] f in Free(c, s, true))
                        for (double t = f[0] + .05; t + .9 <= f[1]; t += .92)
                            Wall(c, "bookshelf", "Bookshelf", s, t + .45, .9, .35, 2.1, .9);
            if (!want("Reading tables")) return;
            double w = 1.6, d = .9;
            // At normal density the table rows are 2.8 apart and the columns 3.1 apart.
            double pitch = (d + 1.9) * c.Clear, rowGap = (w + 1.5) * c.Clear;
            double margin = 2.1;
            // A margin of 2.1 keeps tables off the shelving. For example, W 10 gives floor((10 −
            // 4.2 − 1.6) / 3.1) + 1 = 2 columns; there is always at least one.
            int cols = Math.Max(1, (int)Math.Floor((c.R.W - 2 * margin - w) / rowGap) + 1);
            int rows = Math.Max(1, (int)Math.Floor((c.R.D - 2 * margin - d) / pitch) + 1);
            double x0 = (c.R.X0 + c.R.X1) / 2 - (cols - 1) * rowGap / 2, y0 = (c.R.Y0 + c.R.Y1) / 2 - (rows - 1) * pitch / 2;
            for (int i = 0; i < cols; i++)
                for (int j = 0; j < rows; j++)
                {
                    double x = x0 + i * rowGap, y = y0 + j * pitch;
                    if (Put(c, "dining_table", "Reading table", x, y, 0, w, d, .75, 0, -1, out int o))
                        ChairsAround(c, x, y, true, w, d, 2, false, o);
                }
        }

        // ----------------------------------------------------------- shared extras

        private static void Rug(Ctx c, double x, double y, double rot, double w, double d)
        {
            // Rugs skip Put: they are clipped to the rectangle inset 0.08, never enter Taken, and
            // never block other pieces.
            bool vert = Math.Abs(Math.Sin(rot)) > .5;
            double bw = vert ? d : w, bd = vert ? w : d;
            const double m = .08;
            double x0 = Math.Max(c.R.X0 + m, x - bw / 2), x1 = Math.Min(c.R.X1 - m, x + bw / 2);
            double y0 = Math.Max(c.R.Y0 + m, y - bd / 2), y1 = Math.Min(c.R.Y1 - m, y + bd / 2);
            // A rug that clips to under 0.8 in either direction is dropped.
            if (x1 - x0 < .8 || y1 - y0 < .8) return;
            // Sizes are rounded to whole centimetres.
            bw = Math.Round(x1 - x0, 2); bd = Math.Round(y1 - y0, 2);
            // The rug is inserted at the front of Out. Later code that reads the last entry of Out
            // still finds the last piece placed.
            c.Out.Insert(0, new FurnPlace { Key = "rug", Name = "Rug", X = (x0 + x1) / 2, Y = (y0 + y1) / 2, Rot = rot, W = vert ? bd : bw, D = vert ? bw : bd, H = .01 });
        }

        private static void Plants(Ctx c)
        {
            // Corners are tried diagonally first (X0/Y0, X1/Y1), then the other two. Each plant is
            // 0.5 square, centred 0.35 from both walls.
            double[][] corners = {
                new[] { c.R.X0 + .35, c.R.Y0 + .35 }, new[] { c.R.X1 - .35, c.R.Y1 - .35 },
                new[] { c.R.X1 - .35, c.R.Y0 + .35 }, new[] { c.R.X0 + .35, c.R.Y1 - .35 } };
            int made = 0;
            foreach (double[] cn in corners)
            {
                if (Put(c, "plant", "Plant", cn[0], cn[1], 0, .5, .5, 1.3, 0, -1, out _)) made++;
                // Rooms over 30 in area get up to two plants, others one.
                if (made >= (c.R.W * c.R.D > 30 ? 2 : 1)) break;
            }
        }

        // ------------------------------------------------------------- part geometry

        private static PartSpec B(double x, double y, double z0, double w, double d, double h, string m)
        { return new PartSpec { Type = "box", X = x, Y = y, Z = z0 + h / 2, W = w, D = d, H = h, Material = m }; }
        /// <summary>
        /// B converts its base height into a centre (Z = z0 + h/2); Cy passes its base height z0
        /// through unchanged, with a vertical axis.
        /// </summary>
        private static PartSpec Cy(double x, double y, double z0, double r, double h, string m)
        { return new PartSpec { Type = "cylinder", X = x, Y = y, Z = z0, Radius = r, H = h, Material = m, Axis = "z" }; }
        /// <summary>
        /// The sphere's Z is its centre.
        /// </summary>
        private static PartSpec Sp(double x, double y, double z, double r, string m)
        { return new PartSpec { Type = "sphere", X = x, Y = y, Z = z, Radius = r, Material = m }; }

        /// <summary>
        /// Four vertical cylinders, one under each corner, set inset in from both edges.
        /// </summary>
        private static void Legs(List<PartSpec> l, double w, double d, double h, double inset, double r, string m)
        {
            foreach (double sx in new[] { -1.0, 1.0 })
                foreach (double sy in new[] { -1.0, 1.0 })
                    l.Add(Cy(sx * (w / 2 - inset), sy * (d / 2 - inset), 0, r, h, m));
        }

        /// <summary>The small family of parts each piece is made of. Every number is the
        /// furniture's own size in metres.</summary>
        public static List<PartSpec> Parts(string key, double W, double D, double H)
        {
            // Parts are in the piece's own axes, centred on the origin with the floor at zero.
            // Backs and headboards sit toward +Y and pulls toward −Y, matching Put's front
            // direction of (0, −1) at rotation 0.
            var P = new List<PartSpec>();
            switch (key)
            {
                case "bed_single":
                case "bed_double":
                case "bed_queen":
                    // A combined base and mattress block sits on short legs 0.06 high.
                    P.Add(B(0, -0.02, 0.06, W, D - 0.04, 0.26, "Wood"));                              // base and mattress
                    Legs(P, W, D - 0.04, 0.06, 0.08, 0.025, "Frame");
                    P.Add(B(0, -0.06, 0.32, W - 0.06, D - 0.16, 0.22, "Bedding"));                    // duvet
                    // The headboard is at the +Y end, slightly wider than the bed, with the full
                    // height H.
                    P.Add(B(0, D / 2 - 0.04, 0, W + 0.04, 0.08, H, "Fabric"));                        // headboard
                    // Beds wider than 1.2 get two pillows, otherwise one centred pillow.
                    int pillows = W > 1.2 ? 2 : 1;
                    for (int i = 0; i < pillows; i++)
                        P.Add(B(pillows == 1 ? 0 : (i == 0 ? -1 : 1) * (W / 4 - 0.02), D / 2 - 0.36, 0.54, W / pillows - 0.16, 0.38, 0.13, "Bedding"));
                    P.Add(B(0, -D * 0.17, 0.54, W - 0.02, D * 0.6, 0.05, "Fabric"));                  // throw
                    break;

                case "nightstand":
                    P.Add(B(0, 0, 0.08, W, D, H - 0.08, "Wood"));
                    Legs(P, W, D, 0.08, 0.04, 0.015, "Frame");
                    P.Add(B(0, -D / 2 - 0.005, H * 0.62, W * 0.4, 0.012, 0.02, "Frame"));              // drawer pull
                    P.Add(Cy(W * 0.18, D * 0.1, H, 0.07, 0.25, "Frame"));                              // lamp
                    P.Add(Cy(W * 0.18, D * 0.1, H + 0.25, 0.12, 0.16, "Fabric"));
                    break;

                case "wardrobe":
                    P.Add(B(0, 0, 0.06, W, D, H - 0.06, "Wood"));
                    P.Add(B(0, 0, 0, W - 0.04, D - 0.04, 0.06, "Frame"));                             // base protrusion
                    // One door per roughly 0.5 of width, at least two. For example, W 1.8 gives
                    // four doors and three dividing strips.
                    int gaps = Math.Max(2, (int)Math.Round(W / 0.5));
                    for (int g = 1; g < gaps; g++) P.Add(B(-W / 2 + W * g / gaps, -D / 2 - 0.002, 0.08, 0.004, 0.006, H - 0.12, "Frame"));
                    for (int g = 0; g < gaps; g++)
                    {
                        // Handles alternate ±38% of a door width from each door's centre, so
                        // handles on neighbouring doors 0 and 1 meet near their shared joint.
                        double cx = -W / 2 + W * (g + 0.5) / gaps + (g % 2 == 0 ? 1 : -1) * (W / gaps * 0.38);
                        P.Add(B(cx, -D / 2 - 0.015, H * 0.45, 0.015, 0.02, 0.35, "Frame"));
                    }
                    break;

                case "dresser":
                case "cabinet":
                case "sideboard":
                    // Cabinets stand 0.04 off the floor and use the White slot. Dressers and
                    // sideboards stand 0.12 up and use Wood.
                    P.Add(B(0, 0, key == "cabinet" ? 0.04 : 0.12, W, D, H - (key == "cabinet" ? 0.04 : 0.12), key == "cabinet" ? "White" : "Wood"));
                    Legs(P, W, D, key == "cabinet" ? 0.04 : 0.12, 0.05, 0.015, "Frame");
                    // Dressers get three drawer rows, the others two, with a divider between rows
                    // and a pull centred in each row.
                    int rows = key == "dresser" ? 3 : 2;
                    for (int r = 1; r < rows; r++) P.Add(B(0, -D / 2 - 0.002, (key == "cabinet" ? 0.04 : 0.12) + (H - (key == "cabinet" ? 0.04 : 0.12)) * r / rows, W - 0.04, 0.006, 0.004, "Frame"));
                    for (int r = 0; r < rows; r++)
                        P.Add(B(0, -D / 2 - 0.012, (key == "cabinet" ? 0.04 : 0.12) + (H - (key == "cabinet" ? 0.04 : 0.12)) * (r + 0.5) / rows, W * 0.25, 0.015, 0.015, "Frame"));
                    break;

                case "desk":
                case "desk_large":
                case "teacher_desk":
                case "student_desk":
                    P.Add(B(0, 0, H - 0.03, W, D, 0.03, "Wood"));                                     // top
                    foreach (double sx in new[] { -1.0, 1.0 })
                        P.Add(B(sx * (W / 2 - 0.04), 0, 0, 0.04, D - 0.06, H - 0.03, "Frame"));
                    // Every desk except a student desk gets a back panel near +Y.
                    if (key != "student_desk") P.Add(B(0, D / 2 - 0.1, 0.3, W - 0.1, 0.02, H - 0.36, key == "desk" ? "Frame" : "Wood"));
                    // Large and teacher desks add a drawer pedestal toward the +X end.
                    if (key == "desk_large" || key == "teacher_desk") P.Add(B(W / 2 - 0.25, 0, 0.05, 0.42, D - 0.1, H - 0.1, "Wood"));
                    break;

                case "round_table":
                case "cafe_table":
                    // Cafe tables get a square top; round tables get a disc of radius W/2.
                    if (key == "cafe_table") P.Add(B(0, 0, H - 0.03, W, D, 0.03, "Wood"));
                    else P.Add(Cy(0, 0, H - 0.04, W / 2, 0.04, "Wood"));
                    P.Add(Cy(0, 0, 0.02, 0.04, H - 0.06, "Frame"));                                    // pedestal
                    // The foot's radius is 28% of the smaller plan size.
                    P.Add(Cy(0, 0, 0, Math.Min(W, D) * 0.28, 0.02, "Frame"));                          // foot
                    break;

                case "meeting_table":
                case "dining_table":
                    // Meeting tables use the White slot on two panel legs at ±0.3 W; dining and
                    // reading tables use four wooden corner legs.
                    P.Add(B(0, 0, H - 0.04, W, D, 0.04, key == "meeting_table" ? "White" : "Wood"));
                    if (key == "meeting_table")
                        foreach (double sx in new[] { -1.0, 1.0 }) P.Add(B(sx * W * 0.3, 0, 0, 0.12, D * 0.45, H - 0.04, "Frame"));
                    else Legs(P, W, D, H - 0.04, 0.08, 0.03, "Wood");
                    break;

                case "chair":
                    P.Add(B(0, -0.02, 0.43, W, D - 0.06, 0.05, "Wood"));                              // seat
                    // The chair back rises from the seat at the +Y edge to the full height H.
                    P.Add(B(0, D / 2 - 0.03, 0.48, W, 0.03, H - 0.48, "Wood"));                       // back
                    Legs(P, W - 0.02, D - 0.04, 0.43, 0.03, 0.015, "Frame");
                    P.Add(B(0, -0.02, 0.48, W - 0.06, D - 0.14, 0.03, "Fabric"));
                    break;

                case "office_chair":
                    // The base disc and column are cylinders; the seat and back are boxes scaled
                    // from W and D.
                    P.Add(Cy(0, 0, 0.02, W * 0.45, 0.04, "Frame"));                                   // star base
                    P.Add(Cy(0, 0, 0.06, 0.03, 0.36, "Frame"));                                       // column
                    P.Add(B(0, -0.02, 0.42, W * 0.82, D * 0.78, 0.08, "Fabric"));                     // seat
                    P.Add(B(0, D / 2 - 0.07, 0.55, W * 0.78, 0.07, H - 0.55, "Fabric"));              // back
                    break;

                case "armchair":
                    P.Add(B(0, 0, 0.1, W, D, 0.32, "Fabric"));                                        // seat base
                    Legs(P, W, D, 0.1, 0.06, 0.02, "Frame");
                    P.Add(B(0, D / 2 - 0.1, 0.42, W, 0.2, H - 0.42, "Fabric"));                       // back
                    // Arms are 0.16 wide, set in from each side and shifted 0.08 toward the front.
                    foreach (double sx in new[] { -1.0, 1.0 }) P.Add(B(sx * (W / 2 - 0.08), -0.08, 0.42, 0.16, D - 0.2, 0.2, "Fabric"));  // arms
                    P.Add(B(0, -0.1, 0.42, W - 0.34, D - 0.3, 0.1, "Bedding"));                       // cushion
                    break;

                case "sofa2":
                case "sofa3":
                case "majlis_seat":
                    // Majlis seating has no legs and no arms and sits directly on the floor, on a
                    // lower base.
                    bool low = key == "majlis_seat";
                    double baseH = low ? 0 : 0.1, armW = low ? 0 : 0.18;
                    P.Add(B(0, 0, baseH, W, D, low ? 0.2 : 0.3, low ? "Wood" : "Fabric"));            // seat base
                    if (!low) Legs(P, W, D, baseH, 0.06, 0.02, "Frame");
                    P.Add(B(0, D / 2 - 0.11, baseH + (low ? 0.2 : 0.3), W - 2 * armW, 0.22, H - baseH - (low ? 0.2 : 0.3), "Fabric")); // back
                    if (!low) foreach (double sx in new[] { -1.0, 1.0 }) P.Add(B(sx * (W / 2 - armW / 2), 0, baseH, armW, D, 0.62 - baseH, "Fabric"));  // arms
                    // Majlis seating gets one cushion per roughly 0.8 (usable 3.2 gives four), a
                    // three-seat sofa gets three, and a two-seat sofa gets two.
                    int cushions = low ? Math.Max(1, (int)Math.Round(W / 0.8)) : (key == "sofa3" ? 3 : 2);
                    // Cushions share the width between the arms equally.
                    double cw = (W - 2 * armW) / cushions;
                    for (int i = 0; i < cushions; i++)
                    {
                        double cx = -W / 2 + armW + cw * (i + 0.5);
                        P.Add(B(cx, -0.1, baseH + (low ? 0.2 : 0.3), cw - 0.02, D - 0.3, 0.12, "Bedding"));                 // cushion
                        P.Add(B(cx, D / 2 - 0.3, baseH + (low ? 0.32 : 0.42), cw - 0.06, 0.16, low ? 0.4 : 0.36, low ? "Bedding" : "Fabric")); // back cushion
                    }
                    break;

                case "coffee":
                    P.Add(B(0, 0, H - 0.04, W, D, 0.04, "Wood"));
                    P.Add(B(0, 0, 0.1, W - 0.1, D - 0.1, 0.02, "Wood"));                              // lower shelf
                    Legs(P, W, D, H - 0.04, 0.05, 0.018, "Frame");
                    break;

                case "side_table":
                    P.Add(Cy(0, 0, H - 0.03, W / 2, 0.03, "Wood"));                                   // round top
                    P.Add(Cy(0, 0, 0.02, 0.03, H - 0.05, "Frame"));                                   // pedestal
                    P.Add(Cy(0, 0, 0, W * 0.32, 0.02, "Frame"));                                      // foot
                    break;

                case "bookshelf":
                    foreach (double sx in new[] { -1.0, 1.0 }) P.Add(B(sx * (W / 2 - 0.0125), 0, 0, 0.025, D, H, "Wood"));
                    P.Add(B(0, D / 2 - 0.006, 0, W - 0.05, 0.012, H, "Wood"));                        // back
                    // One shelf per roughly 0.38 of height, at least two. For example, H 2.0 gives
                    // five.
                    int shelves = Math.Max(2, (int)Math.Round(H / 0.38));
                    // Seeded from the size, so a bookshelf of a given width and height gets the
                    // same books on every call.
                    var rnd = new Random((int)(W * 100 + H * 10));
                    for (int s = 0; s <= shelves; s++) P.Add(B(0, 0, Math.Min(H - 0.025, s * H / shelves), W - 0.05, D, 0.025, "Wood")); // shelves
                    for (int s = 0; s < shelves; s++)
                    {
                        double z = s * H / shelves + 0.025, used = (-W) / 2 + 0.05;
                        // Each shelf fills left to right with books 0.12–0.40 wide and 55–85% of
                        // the shelf height. About 18% of slots are left empty, and filling stops
                        // when the next book would pass 0.05 from the right side.
                        while (used < W / 2 - 0.12)
                        {
                            double bw = 0.12 + rnd.NextDouble() * 0.28, bh = (H / shelves) * (0.55 + rnd.NextDouble() * 0.3);
                            if (used + bw > W / 2 - 0.05) break;
                            if (rnd.NextDouble() < 0.82) P.Add(B(used + bw / 2, 0.01, z, bw - 0.01, D * 0.75, bh, rnd.NextDouble() < 0.5 ? "Fabric" : "White")); // books
                            used += bw + 0.02;
                        }
                    }
                    break;

                case "tv_unit":
                case "screen_unit":
                    P.Add(B(0, 0, 0.08, W, D, 0.4, "Wood"));
                    Legs(P, W, D, 0.08, 0.05, 0.015, "Frame");
                    // The screen is capped at 1.9 for a meeting screen and 1.45 for a TV, and at
                    // the unit width minus 0.2. Its height is 58% of its width.
                    double sw = Math.Min(W - 0.2, key == "screen_unit" ? 1.9 : 1.45), sh = sw * 0.58;
                    P.Add(B(0, D / 2 - 0.12, 0.62, sw, 0.04, sh, "Screen"));
                    P.Add(B(0, D / 2 - 0.12, 0.48, 0.3, 0.12, 0.02, "Frame"));
                    P.Add(B(0, D / 2 - 0.12, 0.50, 0.05, 0.03, 0.14, "Frame"));
                    break;

                // Any key without a case becomes a plain Wood box of the full size.
                default:
                    P.Add(B(0, 0, 0, W, D, H, "Wood"));                                               // plain box
                    break;

                case "rug":
                    P.Add(B(0, 0, 0, W, D, 0.01, "Rug"));
                    break;

                case "plant":
                    // A terracotta pot 0.42 tall with two overlapping spheres of foliage above it.
                    P.Add(Cy(0, 0, 0, W * 0.36, 0.42, "Pot"));
                    P.Add(Sp(0, 0, 0.42 + H * 0.30, W * 0.5, "Plant"));
                    P.Add(Sp(0.06, -0.05, 0.42 + H * 0.52, W * 0.38, "Plant"));
                    break;

                case "reception":
                    P.Add(B(0, 0, 0, W, D, H - 0.04, "White"));
                    // The counter top overhangs the body by 0.02 on each side and is shifted 0.05
                    // toward −Y.
                    P.Add(B(0, -0.05, H - 0.04, W + 0.04, D + 0.1, 0.04, "Wood"));                    // counter top
                    P.Add(B(0, -D / 2 - 0.2, 0.72, W - 0.1, 0.5, 0.03, "Wood"));                       // kick panel
                    break;
            }
            return P;
        }

        // ------------------------------------------------------------- materials

        /// <summary>A small palette so a whole room of furniture comes out in one
        /// coherent colour story rather than every slot fighting the others.</summary>
        public static MaterialInfo Material(string slot, int palette)
        {
            // Four palettes of six colours. The column order is Wood, Fabric, Bedding, Frame,
            // White, Rug, as the cases below index it.
            var colours = new byte[][][] {
                new[] { new byte[]{176,132,88}, new byte[]{206,196,178}, new byte[]{246,244,238}, new byte[]{40,40,40}, new byte[]{240,238,232}, new byte[]{196,180,156} },   // oak
                new[] { new byte[]{108,72,48},  new byte[]{76,76,80},    new byte[]{236,234,228}, new byte[]{30,30,30}, new byte[]{226,222,214}, new byte[]{124,114,104} }, // walnut
                new[] { new byte[]{222,214,200}, new byte[]{192,194,196}, new byte[]{250,250,248}, new byte[]{168,168,168}, new byte[]{248,248,246}, new byte[]{212,210,204} }, // white
                new[] { new byte[]{42,40,38},   new byte[]{166,110,66},  new byte[]{240,236,228}, new byte[]{22,22,22}, new byte[]{230,226,220}, new byte[]{150,130,110} } }; // black and leather
            string[] names = { "Warm oak", "Walnut", "White", "Black" };
            // Out-of-range palettes are clamped: 7 becomes 3, and −1 becomes 0.
            palette = Math.Max(0, Math.Min(3, palette));
            byte[] col;
            string name;
            // A null slot is treated as empty, which falls to the default Wood colour.
            switch (slot ?? "")
            {
                case "Wood": col = colours[palette][0]; name = "Furniture Wood"; break;
                case "Fabric": col = colours[palette][1]; name = "Furniture Fabric"; break;
                case "Bedding": col = colours[palette][2]; name = "Furniture Cushion"; break;
                case "Frame": col = colours[palette][3]; name = "Furniture Metal"; break;
                case "White": col = colours[palette][4]; name = "Furniture Lacquer"; break;
                // Screen, Plant and Pot have fixed colours whatever the palette.
                case "Screen": return new MaterialInfo("Pelvatra - Screen Black", 14, 14, 16, true);
                case "Plant": return new MaterialInfo("Pelvatra - Plant Green", 74, 112, 64, true);
                case "Pot": return new MaterialInfo("Pelvatra - Terracotta", 186, 108, 72, true);
                case "Rug": col = colours[palette][5]; name = "Furniture Rug"; break;
                default: col = colours[palette][0]; name = "Furniture"; break;
            }
            // The name combines the slot and palette names, so every piece sharing a slot and
            // palette gets the same material name.
            return new MaterialInfo("Pelvatra - " + name + " (" + names[palette] + ")", col[0], col[1], col[2], true);
        }
    }
}
