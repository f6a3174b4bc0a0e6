/*
 * Generates alternative rectangular floor-plan layouts for a footprint and a room programme.
 * Layout rotates the outline into a local frame aligned with its main angle and works on the
 * frame's bounding rectangle. It carves circulation and room regions for the chosen scheme and
 * fills them with rooms through Strip or Squarify, then clips every rectangle against the
 * footprint with Clipper2. Walls, doors and windows are derived from shared axis-aligned edges
 * between the resulting cells, a score is computed, and ToModel maps all geometry back to the
 * building's grid as the last step. Layouts runs this once per scheme and turns failures into
 * placeholder layouts.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The integer values 0 to 4 index SchemeNames and are the values Layouts iterates over, so the
    /// member order here and there must agree.
    /// </summary>
    public enum PlanScheme { DoubleCorridor, SideCorridor, Zoned, OpenPlan, CentralHall }

    /// <summary>Floor-plan generation: rectangular apartments with corridors and rooms.</summary>
    public static class PlanModel
    {
        /// <summary>
        /// Display names indexed by (int)PlanScheme; Layout and Layouts look them up by that index,
        /// so this array keeps the enum's order.
        /// </summary>
        public static readonly string[] SchemeNames = {
            "Double-loaded corridor", "Side corridor", "Public / private zones", "Open plan", "Central hall" };

        // ---------------- Programmes (areas in m²) ----------------
        public static readonly Dictionary<string, PlanRoom[]> Programmes = new Dictionary<string, PlanRoom[]>
        {
            { "Apartment · 2 bedrooms", new[] {
                R("Living", 26, PlanZone.Public), R("Kitchen", 11, PlanZone.Service), R("Dining", 12, PlanZone.Public),
                R("Master bedroom", 16, PlanZone.Private), R("Bedroom", 12, PlanZone.Private),
                R("Bathroom", 5.5, PlanZone.Wet), R("Ensuite", 4.5, PlanZone.Wet), R("Storage", 3, PlanZone.Service) } },
            { "Apartment · 3 bedrooms", new[] {
                R("Living", 30, PlanZone.Public), R("Kitchen", 12, PlanZone.Service), R("Dining", 14, PlanZone.Public),
                R("Master bedroom", 17, PlanZone.Private), R("Bedroom 2", 12.5, PlanZone.Private), R("Bedroom 3", 11, PlanZone.Private),
                R("Bathroom", 5.5, PlanZone.Wet), R("Ensuite", 5, PlanZone.Wet), R("Laundry", 4, PlanZone.Service), R("Guest WC", 2.5, PlanZone.Wet) } },
            { "Villa · ground floor", new[] {
                R("Majlis", 32, PlanZone.Public), R("Living", 34, PlanZone.Public), R("Dining", 18, PlanZone.Public),
                R("Kitchen", 16, PlanZone.Service), R("Guest bedroom", 16, PlanZone.Private), R("Guest bath", 5, PlanZone.Wet),
                R("Guest WC", 3, PlanZone.Wet), R("Maid room", 9, PlanZone.Service), R("Maid bath", 3.5, PlanZone.Wet),
                R("Laundry", 6, PlanZone.Service), R("Store", 5, PlanZone.Service) } },
            { "Studio", new[] {
                R("Living / sleeping", 26, PlanZone.Public), R("Kitchenette", 7, PlanZone.Service),
                R("Bathroom", 4.5, PlanZone.Wet), R("Wardrobe", 3, PlanZone.Private) } },
            { "Small office", new[] {
                R("Reception", 18, PlanZone.Public), R("Open office", 60, PlanZone.Public), R("Meeting room", 20, PlanZone.Public),
                R("Manager", 16, PlanZone.Private), R("Office 2", 12, PlanZone.Private), R("Office 3", 12, PlanZone.Private),
                R("Pantry", 8, PlanZone.Service), R("WC men", 5, PlanZone.Wet), R("WC women", 5, PlanZone.Wet),
                R("Server / store", 6, PlanZone.Service) } },
            { "Clinic", new[] {
                R("Waiting", 30, PlanZone.Public), R("Reception", 10, PlanZone.Public),
                R("Consulting 1", 14, PlanZone.Private), R("Consulting 2", 14, PlanZone.Private), R("Consulting 3", 14, PlanZone.Private),
                R("Treatment", 16, PlanZone.Private), R("Lab", 12, PlanZone.Service), R("Staff", 10, PlanZone.Service),
                R("WC", 4, PlanZone.Wet), R("Accessible WC", 5, PlanZone.Wet), R("Store", 6, PlanZone.Service) } },
            { "Classroom block", new[] {
                R("Classroom 1", 56, PlanZone.Private), R("Classroom 2", 56, PlanZone.Private), R("Classroom 3", 56, PlanZone.Private),
                R("Teachers", 24, PlanZone.Service), R("Library", 40, PlanZone.Public),
                R("WC boys", 14, PlanZone.Wet), R("WC girls", 14, PlanZone.Wet), R("Store", 8, PlanZone.Service) } },
            { "Restaurant", new[] {
                R("Dining hall", 90, PlanZone.Public), R("Entrance / cashier", 14, PlanZone.Public),
                R("Kitchen", 36, PlanZone.Service), R("Cold store", 8, PlanZone.Service), R("Dry store", 8, PlanZone.Service),
                R("Staff", 10, PlanZone.Service), R("WC men", 7, PlanZone.Wet), R("WC women", 7, PlanZone.Wet) } },
        };

        /// <summary>
        /// Shorthand used by the Programmes presets: name, area in m² and zone. The zone drives the
        /// sort order and the scaling in Layout and the door rules in Openings.
        /// </summary>
        static PlanRoom R(string n, double a, PlanZone z) => new PlanRoom { Name = n, Area = a, Zone = z };

        // ------------------------------------------------------------------
        /// <summary>Footprint from the traced outline, or a Width × Depth rectangle; counter-clockwise.</summary>
        public static List<Pt2> Outline(PlanParameters p)
        {
            // Only the first boundary loop is read, as a flat x,y array; an odd trailing value is
            // ignored because pairs are taken only while i + 1 is in range.
            List<Pt2> poly = new List<Pt2>();
            if (p.Boundary.Count > 0)
            {
                double[] xy = p.Boundary[0];
                for (int i = 0; i + 1 < xy.Length; i += 2) poly.Add(new Pt2(xy[i], xy[i + 1]));
            }
            // Fewer than three points cannot enclose area, so an absent or degenerate trace falls
            // back to a Width × Depth rectangle anchored at the origin.
            if (poly.Count < 3)
                poly = new List<Pt2> { new Pt2(0, 0), new Pt2(p.Width, 0), new Pt2(p.Width, p.Depth), new Pt2(0, p.Depth) };
            // Reversed when SketchModel.SignedArea is negative, so every caller receives the same
            // winding whichever way the boundary was traced.
            if (SketchModel.SignedArea(poly) < 0) poly.Reverse();
            return poly;
        }

        public static double Angle(List<Pt2> l)
        {
            List<double[]> segs = new List<double[]>();
            // The modulo pairs the last vertex with the first, so every outline edge, including
            // the closing one, is passed to DimModel.MainAngle as x0, y0, x1, y1.
            for (int i = 0; i < l.Count; i++) segs.Add(new [] { l[i].X, l[i].Y, l[(i + 1) % l.Count].X, l[(i + 1) % l.Count].Y });
            return DimModel.MainAngle(segs);
        }

        // ------------------------------------------------------------------
        public static List<PlanLayout> Layouts(PlanParameters p)
        {
            List<PlanLayout> outL = new List<PlanLayout>();
            // One attempt per PlanScheme value 0..4. Any exception, such as the "No rooms."
            // failure from Layout, becomes a placeholder carrying only the scheme, its name and a
            // note, so the result has five entries in enum order.
            for (int s = 0; s < 5; s++)
            {
                try { outL.Add(Layout(p, (PlanScheme)s)); }
                catch { outL.Add(new PlanLayout { Scheme = (PlanScheme)s, Name = SchemeNames[s], Notes = "Could not lay out" }); }
            }
            return outL;
        }

        public static PlanLayout Layout(PlanParameters p, PlanScheme scheme)
        {
            List<Pt2> outline = Outline(p);
            // All placement runs in a frame rotated by this angle, so room rectangles are
            // axis-aligned relative to the building's dominant direction; ToModel undoes the
            // rotation at the end.
            double ang = Angle(outline);

            List<Pt2> r = new List<Pt2>();
            foreach (Pt2 q in outline) r.Add(DimModel.ToFrame(ang, q.X, q.Y));

            // Bounding rectangle of the rotated footprint. The schemes subdivide this rectangle;
            // on a non-rectangular outline, parts that fall outside are trimmed by the Clipper
            // intersection further down.
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (Pt2 q in r)
            {
                minU = Math.Min(minU, q.X); maxU = Math.Max(maxU, q.X);
                minV = Math.Min(minV, q.Y); maxV = Math.Max(maxV, q.Y);
            }
            Rect rect = new Rect(minU, minV, maxU, maxV);

            bool top = p.EntranceTop;
            // Area of the real footprint, not of its bounding box, so an L-shaped plan scales
            // rooms to its usable area.
            double area = Math.Abs(SketchModel.SignedArea(r));
            // Seeded from both the parameter seed and the scheme, so the same seed and scheme
            // repeat the same shuffle.
            Random rnd = new Random(p.Seed * 7919 + (int)scheme * 31 + 1);

            // ---- rooms, scaled to fill the usable footprint area ----
            List<Item> items = new List<Item>();
            // Rooms of 0.5 m² or less are dropped; Index keeps the position in p.Rooms for the
            // survivors.
            for (int i = 0; i < p.Rooms.Count; i++)
                if (p.Rooms[i].Area > 0.5) items.Add(new Item { Room = p.Rooms[i], A = p.Rooms[i].Area, Index = i });
            // With no room left the scheme cannot be built; Layouts catches this exception.
            if (items.Count == 0) throw new InvalidOperationException("No rooms.");

            double want = 0; foreach (Item it in items) want += it.A;
            // The target is 88% of the footprint, leaving space for corridors and walls, except
            // OpenPlan, which has no corridor and uses 100%. Areas are scaled up only when the
            // target exceeds the requested total by more than 5%. Otherwise they stay as entered,
            // and the packers below stretch or shrink them proportionally to their regions.
            double target = area * (scheme == PlanScheme.OpenPlan ? 1.0 : 0.88);
            if (target > want * 1.05)
            {
                // wet/service rooms don't get oversized; living areas absorb the extra
                double keep = 0, grow = 0;
                foreach (Item it in items)
                {
                    if (it.Room.Zone == PlanZone.Wet || it.Room.Zone == PlanZone.Service) keep += it.A; else grow += it.A;
                }
                // Wet and service rooms grow by a fixed 20%, and public and private rooms take
                // what remains without ever shrinking, because fg is at least 1. With only wet and
                // service rooms, fk becomes target / want so that group alone fills the target.
                // Example: target 88, keep 10, grow 50 gives keep 12, rem 76 and fg 1.52, so the
                // sum is 88.
                double fk = 1.2;
                if (grow < 1e-6) fk = target / want;
                double rem = target - keep * fk;
                double fg = grow > 1e-6 ? Math.Max(1.0, rem / grow) : 1.0;
                foreach (Item it in items) it.A *= (it.Room.Zone == PlanZone.Wet || it.Room.Zone == PlanZone.Service) ? fk : fg;
            }

            // Placement order is Public 0, Service 1, Wet 2, Private 3, anything else 4. Sorting
            // by rank and then by descending area puts large public rooms first, and the split
            // helpers hand the front of the list to the first region of each scheme.
            Func<PlanZone, int> rank = z => z == PlanZone.Private ? 3 : z == PlanZone.Wet ? 2 : z == PlanZone.Service ? 1 : z == PlanZone.Public ? 0 : 4;
            items.Sort((a, b) => rank(a.Room.Zone) != rank(b.Room.Zone) ? rank(a.Room.Zone).CompareTo(rank(b.Room.Zone)) : b.A.CompareTo(a.A));
            // tiny shuffle within zone for variations
            if (p.Seed > 0) Shuffle(items, rnd, rank);

            // Cells, walls, doors and windows are added to L by the steps below; nothing is
            // converted back to model coordinates until ToModel.
            PlanLayout L = new PlanLayout { Scheme = scheme, Name = SchemeNames[(int)scheme] };
            // Frame-space rectangle per item, in the order the packers emit them.
            List<KeyValuePair<Item, Rect>> placed = new List<KeyValuePair<Item, Rect>>();

            // Circulation rectangle of the scheme; OpenPlan leaves it null, so no corridor cell is
            // made.
            Rect? corridor = null;
            // Corridor width never goes below 0.9.
            double cw = Math.Max(0.9, p.Corridor);
            bool horiz = rect.W >= rect.H;                       // corridor runs along the long direction

            switch (scheme)
            {
                case PlanScheme.DoubleCorridor:
                {
                    // The corridor of width cw is centred across the short dimension and runs the
                    // full length, with a band of rooms on each side.
                    if (horiz)
                    {
                        double y = (rect.Y0 + rect.Y1) / 2;
                        corridor = new Rect(rect.X0, y - cw / 2, rect.X1, y + cw / 2);
                    }
                    else
                    {
                        double x = (rect.X0 + rect.X1) / 2;
                        corridor = new Rect(x - cw / 2, rect.Y0, x + cw / 2, rect.Y1);
                    }
                    Rect a = horiz ? new Rect(rect.X0, rect.Y0, rect.X1, corridor.Value.Y0) : new Rect(rect.X0, rect.Y0, corridor.Value.X0, rect.Y1);
                    Rect b = horiz ? new Rect(rect.X0, corridor.Value.Y1, rect.X1, rect.Y1) : new Rect(corridor.Value.X1, rect.Y0, rect.X1, rect.Y1);
                    // a receives the front, public-heavy part of the sorted list. EntranceTop
                    // swaps the bands so that part sits above the corridor, or to its right when
                    // the footprint is taller than wide.
                    if (top) { Rect t = a; a = b; b = t; }
                    // Items are split in proportion to the two band areas, so both bands are
                    // filled at a similar density.
                    SplitByZone(items, a.A / (a.A + b.A), out List<Item> A1, out List<Item> B1);
                    Strip(A1, a, horiz, placed);
                    Strip(B1, b, horiz, placed);
                    break;
                }
                case PlanScheme.SideCorridor:
                {
                    double along = horiz ? rect.H : rect.W;
                    // along is the short dimension. The single-loaded band takes 45% of what is
                    // left after the corridor, at least 3.2 and never more than all of it.
                    // Example: H 12 and cw 1.2 give 10.8 × 0.45 = 4.86.
                    double band = Math.Min(along - cw, Math.Max(3.2, (along - cw) * 0.45));
                    Rect r1, mid, r2;
                    if (horiz)
                    {
                        r1 = new Rect(rect.X0, rect.Y0, rect.X1, rect.Y0 + band);
                        mid = new Rect(rect.X0, r1.Y1, rect.X1, r1.Y1 + cw);
                        r2 = new Rect(rect.X0, mid.Y1, rect.X1, rect.Y1);
                        // EntranceTop mirrors the stack so the narrow band is at the top; the
                        // vertical branch has no such mirror.
                        if (top)
                        {
                            r2 = new Rect(rect.X0, rect.Y0, rect.X1, rect.Y1 - band - cw);
                            mid = new Rect(rect.X0, r2.Y1, rect.X1, r2.Y1 + cw);
                            r1 = new Rect(rect.X0, mid.Y1, rect.X1, rect.Y1);
                        }
                    }
                    else
                    {
                        r1 = new Rect(rect.X0, rect.Y0, rect.X0 + band, rect.Y1);
                        mid = new Rect(r1.X1, rect.Y0, r1.X1 + cw, rect.Y1);
                        r2 = new Rect(mid.X1, rect.Y0, rect.X1, rect.Y1);
                    }
                    corridor = mid;
                    SplitByZone(items, r1.A / (r1.A + r2.A), out List<Item> A1, out List<Item> B1);
                    // The narrow band gets a strip of side-by-side rooms, and the deeper band is
                    // squarified.
                    Strip(A1, r1, horiz, placed);
                    Squarify(B1, r2, placed);
                    break;
                }
                case PlanScheme.Zoned:
                {
                    // Day zone (public and service) against night zone (wet, private and any other
                    // zone); if either group is empty, the sorted list is halved by area instead.
                    List<Item> A1 = items.FindAll(x => x.Room.Zone == PlanZone.Public || x.Room.Zone == PlanZone.Service);
                    List<Item> B1 = items.FindAll(x => x.Room.Zone != PlanZone.Public && x.Room.Zone != PlanZone.Service);
                    if (A1.Count == 0 || B1.Count == 0) { SplitByZone(items, 0.5, out A1, out B1); }
                    double sa = Sum(A1), sb = Sum(B1);
                    // fA is the day zone's share of the area and sets where the corridor crosses
                    // the footprint. Example: 60 against 40 on a 20-wide plan with cw 1.2 puts the
                    // corridor at X0 + 18.8 × 0.6 = X0 + 11.28.
                    double fA = sa / (sa + sb);
                    Rect ra, corr, rb;
                    // In a wide footprint the zones sit side by side in X with the corridor
                    // crossing the full height; in a tall one they are stacked in Y.
                    if (horiz)
                    {
                        double w = rect.W - cw; double wa = rect.X0 + w * fA;
                        ra = new Rect(rect.X0, rect.Y0, wa, rect.Y1);
                        corr = new Rect(wa, rect.Y0, wa + cw, rect.Y1);
                        rb = new Rect(wa + cw, rect.Y0, rect.X1, rect.Y1);
                    }
                    else
                    {
                        double h = rect.H - cw; double ha = rect.Y0 + h * fA;
                        ra = new Rect(rect.X0, rect.Y0, rect.X1, ha);
                        corr = new Rect(rect.X0, ha, rect.X1, ha + cw);
                        rb = new Rect(rect.X0, ha + cw, rect.X1, rect.Y1);
                        // Only the tall case mirrors for EntranceTop: the day zone moves to the
                        // top with the same height.
                        if (top)
                        {
                            ra = new Rect(rect.X0, rect.Y1 - (ha - rect.Y0), rect.X1, rect.Y1);
                            corr = new Rect(rect.X0, ra.Y0 - cw, rect.X1, ra.Y0);
                            rb = new Rect(rect.X0, rect.Y0, rect.X1, corr.Y0);
                        }
                    }
                    corridor = corr;
                    Squarify(A1, ra, placed);
                    // A night zone wider than 6 + cw with more than two rooms gets its own
                    // cross-corridor s2 down its middle, with rooms strip-packed above and below.
                    // s2 is added to placed as a circulation item with Index -1, and Merge later
                    // joins it with the main corridor.
                    if (horiz && rb.W > 6 + cw && B1.Count > 2)
                    {
                        // split the far zone into two strips sharing its band
                        Rect s1 = new Rect(rb.X0, rb.Y0, rb.X1, rb.Y0 + (rb.H - cw) / 2);
                        Rect s2 = new Rect(rb.X0, s1.Y1, rb.X1, s1.Y1 + cw);
                        Rect s3 = new Rect(rb.X0, s2.Y1, rb.X1, rb.Y1);
                        SplitByZone(B1, 0.5, out List<Item> C1, out List<Item> D1);
                        Strip(C1, s1, true, placed);
                        Strip(D1, s3, true, placed);
                        placed.Add(new KeyValuePair<Item, Rect>(new Item { Room = new PlanRoom { Name = "Corridor", Zone = PlanZone.Circulation }, A = s2.A, Index = -1 }, s2));
                    }
                    else Squarify(B1, rb, placed);
                    break;
                }
                case PlanScheme.OpenPlan:
                {
                    // One squarified treemap over the whole bounding rectangle, with no
                    // circulation cell.
                    Squarify(items, rect, placed);
                    break;
                }
                default:
                {
                    // The hall area is 8% of the footprint, at least 6. Its width aims at an
                    // aspect of about 1.3, capped at 40% of the plan width, and its depth follows
                    // from the area, capped at 60% of the height. Example: a footprint of 150
                    // gives ha 12, hw √15.6 ≈ 3.95 and hh ≈ 3.04.
                    double ha = Math.Max(6, area * 0.08);
                    double hw = Math.Min(rect.W * 0.40, Math.Sqrt(ha * 1.3));
                    double hh = Math.Min(rect.H * 0.60, ha / hw);
                    double cx = (rect.X0 + rect.X1) / 2;
                    // The hall is centred on the entrance edge, at the bottom by default or at the
                    // top with EntranceTop. This leaves full-height left and right bands and a
                    // back band behind the hall.
                    Rect hall = top ? new Rect(cx - hw / 2, rect.Y1 - hh, cx + hw / 2, rect.Y1)
                                    : new Rect(cx - hw / 2, rect.Y0, cx + hw / 2, rect.Y0 + hh);
                    corridor = hall;
                    Rect left = new Rect(rect.X0, rect.Y0, hall.X0, rect.Y1);
                    Rect right = new Rect(hall.X1, rect.Y0, rect.X1, rect.Y1);
                    Rect back = top ? new Rect(hall.X0, rect.Y0, hall.X1, hall.Y0) : new Rect(hall.X0, hall.Y1, hall.X1, rect.Y1);
                    double tot = left.A + right.A + back.A;
                    List<Item> first = new List<Item>(items);      // most important zone naturally fills left/right first
                    List<Item> bL = new List<Item>(), bR = new List<Item>(), bB = new List<Item>();
                    double gL = 0, gR = 0, gB = 0;
                    // Greedy distribution in sorted order. Each want2 value is a region's share of
                    // the total area minus the share of items already given to it. Public rooms go
                    // left and private rooms right until that side is over its share by more than
                    // 2% of the total. Everything else goes to the region with the largest
                    // remaining share, with ties favouring back, then left.
                    foreach (Item it in first)
                    {
                        double want2L = left.A / tot - gL / Math.Max(1e-6, Sum(items));
                        double want2R = right.A / tot - gR / Math.Max(1e-6, Sum(items));
                        double want2B = back.A / tot - gB / Math.Max(1e-6, Sum(items));
                        if (it.Room.Zone == PlanZone.Public && want2L > -0.02) { bL.Add(it); gL += it.A; }
                        else if (it.Room.Zone == PlanZone.Private && want2R > -0.02) { bR.Add(it); gR += it.A; }
                        else if (want2B >= want2L && want2B >= want2R) { bB.Add(it); gB += it.A; }
                        else if (want2L >= want2R) { bL.Add(it); gL += it.A; }
                        else { bR.Add(it); gR += it.A; }
                    }
                    Squarify(bL, left, placed);
                    Squarify(bR, right, placed);
                    Squarify(bB, back, placed);
                    break;
                }
            }

            // ---- polygon per room: intersect its rect with the footprint ----
            Clipper2Lib.PathsD clips = new Clipper2Lib.PathsD { ToPath(r) };
            // The footprint in frame coordinates serves as the clip for every rectangle.
            List<KeyValuePair<Item, Rect>> plans = new List<KeyValuePair<Item, Rect>>(placed);
            // The scheme's corridor or hall is inserted first, so its cell comes before the room
            // cells.
            if (corridor.HasValue) plans.Insert(0, new KeyValuePair<Item, Rect>(new Item { Room = new PlanRoom { Name = scheme == PlanScheme.CentralHall ? "Hall" : "Corridor", Zone = PlanZone.Circulation }, A = corridor.Value.A, Index = -1 }, corridor.Value));
            foreach (var kv in plans)
            {
                Rect rr = kv.Value;
                // Degenerate rectangles under 5 cm thick are skipped before clipping.
                if (rr.W < 0.05 || rr.H < 0.05) continue;
                // Clipper2 intersection at 4 decimal places. A rectangle crossing a notch of a
                // non-rectangular footprint can split into several pieces, and each piece is kept
                // as a loop of the same cell.
                PathsD ips = Clipper.Intersect(new PathsD { new PathD { new PointD(rr.X0, rr.Y0), new PointD(rr.X1, rr.Y0), new PointD(rr.X1, rr.Y1), new PointD(rr.X0, rr.Y1) } }, clips, FillRule.NonZero, 4);
                // Want is the requested, unscaled programme area; circulation items have Index -1
                // and get 0.
                PlanCell cell = new PlanCell { Name = kv.Key.Room.Name, Zone = kv.Key.Room.Zone, Want = kv.Key.Index >= 0 ? kv.Key.Room.Area : 0 };
                foreach (PathD p2 in ips)
                {
                    // Fragments under 0.3 m² are discarded, and a room whose pieces are all
                    // discarded gets no cell.
                    if (Math.Abs(Clipper.Area(p2)) < 0.3) continue;
                    List<Pt2> lp = new List<Pt2>();
                    foreach (PointD q in p2) lp.Add(new Pt2(q.x, q.y));
                    // Loops are stored with the same winding as Outline, and Area sums the pieces.
                    if (SketchModel.SignedArea(lp) < 0) lp.Reverse();
                    cell.Loops.Add(lp);
                    cell.Area += Math.Abs(SketchModel.SignedArea(lp));
                }
                if (cell.Loops.Count > 0) L.Cells.Add(cell);
            }

            // merge corridor segments into one cell
            Merge(L.Cells, "Corridor");

            // ---- walls & doors from adjacency of the usable forms ----
            Func<int, bool> open = ci => p.OpenLiving && ci >= 0 && ci < L.Cells.Count && (L.Cells[ci].Zone == PlanZone.Public
                || (p.OpenKitchen && L.Cells[ci].Zone == PlanZone.Service && L.Cells[ci].Name.IndexOf("kitchen", StringComparison.OrdinalIgnoreCase) >= 0));
            // Merge has already gathered several circulation pieces into one cell at index 0, so
            // cell indices are final here. The open predicate, Walls, Openings and Score all
            // address cells by these indices. With OpenLiving, a public cell counts as open, and
            // with OpenKitchen so does a service cell whose name contains "kitchen"; circulation
            // is never open.
            Walls(L, r, open);
            // Doors and windows come from the same edge analysis of the final cells that Walls
            // uses.
            Openings(L, r, horiz, top, open, p.WindowSpacing, p.WindowWidth);
            // Score reads the Notes set by Openings, so it has to run afterwards.
            Score(L, items);
            // Last step, because everything up to here is in the rotated frame.
            ToModel(L, ang);
            return L;
        }

        // ------------------------------------------------------------------
        static void Shuffle(List<Item> items, Random rnd, Func<PlanZone, int> rank)
        {
            // Each position swaps with a random one only when both have the same rank. The zone
            // grouping from the sort therefore survives, and only the order inside a zone changes.
            for (int i = 0; i < items.Count; i++)
            {
                int j = rnd.Next(items.Count);
                if (rank(items[i].Room.Zone) == rank(items[j].Room.Zone))
                { Item t = items[i]; items[i] = items[j]; items[j] = t; }
            }
        }

        /// <summary>
        /// Axis-aligned rectangle in frame coordinates, with X0,Y0 as the low corner and X1,Y1 as
        /// the high one; W, H and A are derived from them.
        /// </summary>
        struct Rect { public double X0, Y0, X1, Y1; public double W { get { return X1 - X0; } } public double H { get { return Y1 - Y0; } } public double A { get { return W * H; } } public Rect(double a, double b, double c, double d) { X0 = a; Y0 = b; X1 = c; Y1 = d; } }
        /// <summary>
        /// A is the working area, possibly scaled, that the packers use; Index is the position in
        /// p.Rooms, or -1 for a generated corridor.
        /// </summary>
        class Item { public PlanRoom Room; public double A; public int Index; }

        static double Sum(List<Item> l) { double s = 0; foreach (Item i in l) s += i.A; return s; }

        /// <summary>Splits the items, in order, into two groups whose areas follow the given fraction.</summary>
        static void SplitByZone(List<Item> items, double fracA, out List<Item> a, out List<Item> b)
        {
            // An item joins a when the area already in a plus half its own stays within the target
            // share, or when a is still empty; otherwise it goes to b. Later, smaller items can
            // still fit into a. Example: 30, 20, 10 at fraction 0.5 (target 30) puts 30 in a and
            // 20 and 10 in b. If b ends empty while a holds several items, a's last item moves
            // over.
            a = new List<Item>(); b = new List<Item>();
            double total = Sum(items), acc = 0;
            foreach (Item it in items)
            {
                if (acc + it.A / 2 <= total * fracA || a.Count == 0) { a.Add(it); acc += it.A; }
                else b.Add(it);
            }
            if (b.Count == 0 && a.Count > 1) { b.Add(a[a.Count - 1]); a.RemoveAt(a.Count - 1); }
        }

        // ---------------- strips: balanced columns ----------------
        static void Strip(List<Item> items, Rect r, bool alongU, List<KeyValuePair<Item, Rect>> O)
        {
            // Rooms are laid in columns that advance along the strip; each column spans the full
            // depth, split between its rooms by area. perArea rescales item areas to the strip's
            // area, so a room's column width is A × perArea / across.
            if (items.Count == 0) return;
            double total = Sum(items);
            double along = alongU ? r.W : r.H, across = alongU ? r.H : r.W;
            double s0 = alongU ? r.X0 : r.Y0;
            double perArea = (along * across) / total;

            // columns: small rooms packed together until each is at least a good depth deep
            List<List<Item>> cols = new List<List<Item>>();
            List<Item> small = new List<Item>();
            Action flush = () => { if (small.Count > 0) { cols.Add(small); small = new List<Item>(); } };
            foreach (Item i in items)
            {
                // A room needing at least 2.2 of width, or any room in a strip shallower than 4.2,
                // gets its own column. Smaller rooms are stacked until their combined width
                // reaches 2.2 or the column holds 2 rooms (3 when the strip is deeper than 6.5).
                // Example: across 5 and perArea 1 give rooms of 4 and 5 widths of 0.8 and 1.8; the
                // second room reaches the limit of two and closes the column.
                bool big = (i.A * perArea / across) >= 2.2 || across < 4.2;
                if (big) { flush(); cols.Add(new List<Item> { i }); continue; }
                small.Add(i);
                double d = 0; foreach (Item x in small) d += x.A * perArea / across;
                if (d >= 2.2 || small.Count >= (across > 6.5 ? 3 : 2)) flush();
            }
            flush();
            // don't leave a thin tail sliver: fold a small last column into the one before
            for (int t = cols.Count - 1; t > 0; t--)
            {
                // Walking back from the end, a lone narrow column merges into its neighbour when
                // that neighbour is itself small and holds fewer than three rooms.
                bool thin = cols[t].Count == 1 && cols[t][0].A * perArea / across < 2.2;
                bool prevSmall = cols[t - 1].Count > 1 || cols[t - 1][0].A * perArea / across < 2.2;
                if (thin && prevSmall && cols[t - 1].Count < 3) { cols[t - 1].AddRange(cols[t]); cols.RemoveAt(t); }
            }

            foreach (List<Item> col in cols)
            {
                double csum = 0; foreach (Item i in col) csum += i.A;
                // Column width is its share of the total area times the strip length, so the
                // columns tile the strip exactly; rooms then stack across it from the near edge.
                double colAlong = along * csum / total;
                double a0 = alongU ? r.Y0 : r.X0;
                for (int k = 0; k < col.Count; k++)
                {
                    double rw = across * col[k].A / csum;
                    O.Add(new KeyValuePair<Item, Rect>(col[k],
                        alongU ? new Rect(s0, a0, s0 + colAlong, a0 + rw) : new Rect(a0, s0, a0 + rw, s0 + colAlong)));
                    a0 += rw;
                }
                s0 += colAlong;
            }
        }

        static void Squarify(List<Item> items, Rect r, List<KeyValuePair<Item, Rect>> O)
        {
            // Squarified treemap: item areas are scaled by k so they fill r exactly. Rooms are
            // added to the current row while Worst does not grow; the row is then laid against the
            // current rectangle and the remainder shrinks.
            if (items.Count == 0 || r.A < 1e-6) return;
            double total = Sum(items), k = r.A / total;
            List<double> vals = new List<double>();
            foreach (Item i in items) vals.Add(i.A * k);
            int s = 0; Rect cur = r;
            while (s < items.Count)
            {
                double side = Math.Min(cur.W, cur.H);
                int e = s + 1; double w = Worst(vals, s, e, side);
                while (e < items.Count)
                {
                    double w2 = Worst(vals, s, e + 1, side);
                    if (w2 > w) break;
                    w = w2; e++;
                }
                double sum = 0; for (int i = s; i < e; i++) sum += vals[i];
                // When the rectangle is wider than tall, the row becomes a column of width sum / H
                // at its left edge, with rooms stacked upward; otherwise it becomes a row along
                // the bottom.
                if (cur.W >= cur.H)
                {
                    double colW = sum / cur.H;
                    double a = cur.Y0;
                    for (int i = s; i < e; i++) { double rh = vals[i] / colW; O.Add(new KeyValuePair<Item, Rect>(items[i], new Rect(cur.X0, a, cur.X0 + colW, a + rh))); a += rh; }
                    cur = new Rect(cur.X0 + colW, cur.Y0, cur.X1, cur.Y1);
                }
                else
                {
                    double rowH = sum / cur.W;
                    double a = cur.X0;
                    for (int i = s; i < e; i++) { double rw = vals[i] / rowH; O.Add(new KeyValuePair<Item, Rect>(items[i], new Rect(a, cur.Y0, a + rw, cur.Y0 + rowH))); a += rw; }
                    cur = new Rect(cur.X0, cur.Y0 + rowH, cur.X1, cur.Y1);
                }
                s = e;
            }
        }

        /// <summary>
        /// Largest aspect ratio in a row of areas a[i..j) laid along a side of the given length:
        /// max(side²·max / s², s² / (side²·min)). Example: side 4 with areas 8 and 8 gives max(0.5,
        /// 2) = 2, that is two 4 × 2 rooms.
        /// </summary>
        static double Worst(List<double> a, int i, int j, double side)
        {
            double s = 0, mx = 0, mn = double.MaxValue;
            for (int k = i; k < j; k++) { s += a[k]; mx = Math.Max(mx, a[k]); mn = Math.Min(mn, a[k]); }
            double s2 = s * s, l2 = side * side;
            return Math.Max(l2 * mx / s2, s2 / (l2 * mn));
        }

        static PathD ToPath(List<Pt2> l)
        {
            // Converts a frame-space loop to a Clipper2 path, point by point.
            PathD p = new PathD(l.Count);
            foreach (Pt2 q in l) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        static void Merge(List<PlanCell> cells, string name)
        {
            // Unions all circulation cells into one with Clipper2; with fewer than two, there is
            // nothing to merge and the list is left untouched.
            List<PlanCell> circ = cells.FindAll(c => c.Zone == PlanZone.Circulation);
            if (circ.Count < 2) return;
            PathsD ps = new PathsD();
            foreach (PlanCell c in circ) foreach (List<Pt2> l in c.Loops) ps.Add(ToPath(l));
            PathsD u = Clipper.BooleanOp(ClipType.Union, ps, null, FillRule.NonZero, 4);
            List<List<Pt2>> loops = new List<List<Pt2>>();
            foreach (PathD pp in u)
            {
                List<Pt2> l = new List<Pt2>();
                foreach (PointD q in pp) l.Add(new Pt2(q.x, q.y));
                // Each result loop is reoriented so its signed area is non-negative, and the areas
                // are then summed into the merged cell.
                if (SketchModel.SignedArea(l) < 0) l.Reverse();
                loops.Add(l);
            }
            // The merged cell takes the first circulation cell's name, so Hall or Corridor follows
            // the scheme.
            PlanCell m = new PlanCell { Name = circ[0].Name, Zone = PlanZone.Circulation };
            foreach (List<Pt2> l in loops) { m.Loops.Add(l); m.Area += SketchModel.SignedArea(l); }
            m.Area = Math.Abs(m.Area);
            foreach (PlanCell c in circ) cells.Remove(c);
            // The merged cell goes to index 0, which shifts the indices of the remaining cells.
            cells.Insert(0, m);
        }

        // ---------------- shared-edge analysis ----------------
        class Seg { public bool AlongU; public double At; public double Lo; public double Hi; public HashSet<int> Cells = new HashSet<int>(); }

        /// <summary>All coincident boundary pieces, classified by which cells own them.</summary>
        static List<Seg> Edges(PlanLayout L)
        {
            // Only horizontal and vertical loop edges are collected, so a slanted footprint edge
            // yields no segment. Each segment records its one owning cell, and its coordinate is
            // rounded to 3 decimals so that touching cells land on the same line.
            List<Seg> segs = new List<Seg>();
            for (int ci = 0; ci < L.Cells.Count; ci++)
                foreach (List<Pt2> l in L.Cells[ci].Loops)
                    for (int i = 0; i < l.Count; i++)
                    {
                        Pt2 a = l[i], b = l[(i + 1) % l.Count];
                        if (Math.Abs(a.Y - b.Y) < 1e-4 && Math.Abs(a.X - b.X) > 1e-3)
                        { Seg s = new Seg { AlongU = true, At = Math.Round(a.Y, 3), Lo = Math.Min(a.X, b.X), Hi = Math.Max(a.X, b.X) }; s.Cells.Add(ci); segs.Add(s); }
                        else if (Math.Abs(a.X - b.X) < 1e-4 && Math.Abs(a.Y - b.Y) > 1e-3)
                        { Seg s = new Seg { AlongU = false, At = Math.Round(a.X, 3), Lo = Math.Min(a.Y, b.Y), Hi = Math.Max(a.Y, b.Y) }; s.Cells.Add(ci); segs.Add(s); }
                    }
            // merge colinear adjacents with identical cell sets
            Dictionary<string, List<Seg>> lines = new Dictionary<string, List<Seg>>();
            foreach (Seg s in segs)
            {
                // Segments are grouped per line by orientation and rounded coordinate.
                string key = (s.AlongU ? "u" : "v") + s.At.ToString("0.000");
                List<Seg> l; if (!lines.TryGetValue(key, out l)) lines[key] = l = new List<Seg>();
                l.Add(s);
            }
            List<Seg> outp = new List<Seg>();
            foreach (List<Seg> l in lines.Values)
            {
                // Every endpoint on the line is a breakpoint, and each elementary interval
                // collects every cell whose segment covers it. One owner marks an outside or
                // unmatched edge; two owners mark a wall shared by two cells.
                List<double> breaks = new List<double>();
                foreach (Seg s in l) { breaks.Add(s.Lo); breaks.Add(s.Hi); }
                breaks.Sort();
                for (int b = 0; b + 1 < breaks.Count; b++)
                {
                    double lo = breaks[b], hi = breaks[b + 1];
                    if (hi - lo < 1e-3) continue;
                    Seg p = new Seg { AlongU = l[0].AlongU, At = l[0].At, Lo = lo, Hi = hi };
                    foreach (Seg s in l)
                        if (s.Lo <= lo + 1e-4 && s.Hi >= hi - 1e-4)
                            foreach (int ci in s.Cells) p.Cells.Add(ci);
                    if (p.Cells.Count == 0) continue;
                    Seg last = outp.Count > 0 ? outp[outp.Count - 1] : null;
                    // Consecutive intervals with the same owners are joined; intervals shorter
                    // than 1 mm or with no owner were skipped above.
                    if (last != null && last.AlongU == p.AlongU && Math.Abs(last.At - p.At) < 1e-6 && Math.Abs(last.Hi - p.Lo) < 1e-4 && last.Cells.SetEquals(p.Cells))
                        last.Hi = p.Hi; else outp.Add(p);
                }
            }
            return outp;
        }

        /// <summary>Walls: the outline, plus every interior edge whose owners aren't all open.</summary>
        static void Walls(PlanLayout L, List<Pt2> outline, Func<int, bool> open)
        {
            // Outline edges become exterior walls in frame coordinates; ToModel maps them along
            // with the rest.
            for (int i = 0; i < outline.Count; i++)
                L.Walls.Add(new PlanWall { A = outline[i], B = outline[(i + 1) % outline.Count], Exterior = true });

            // Interior walls are edges owned by two or more cells, except where every owner is
            // open, so open living areas get no wall between them.
            List<Seg> edges = Edges(L).FindAll(s => s.Cells.Count >= 2 && !AllOpen(s, open));
            // Sorting by orientation, line and start lets colinear runs that touch or overlap be
            // joined into one wall, whichever cells own each piece.
            edges.Sort((a, b) => a.AlongU == b.AlongU ? (a.At == b.At ? a.Lo.CompareTo(b.Lo) : a.At.CompareTo(b.At)) : a.AlongU.CompareTo(b.AlongU));
            Seg cur = null;
            foreach (Seg s in edges)
            {
                if (cur != null && cur.AlongU == s.AlongU && Math.Abs(cur.At - s.At) < 1e-6 && s.Lo <= cur.Hi + 1e-4)
                      cur.Hi = Math.Max(cur.Hi, s.Hi);
                else
                {
                    if (cur != null) AddWall(L, cur);
                    cur = new Seg { AlongU = s.AlongU, At = s.At, Lo = s.Lo, Hi = s.Hi };
                }
            }
            if (cur != null) AddWall(L, cur);
        }

        static bool AllOpen(Seg s, Func<int, bool> open)
        {
            if (open == null) return false;
            foreach (int ci in s.Cells) if (!open(ci)) return false;
            return true;
        }

        static void AddWall(PlanLayout L, Seg s)
        {
            // Runs shorter than 0.2 are dropped.
            if (s.Hi - s.Lo < 0.2) return;
            // walls are recorded as centrelines
            if (s.AlongU) L.Walls.Add(new PlanWall { A = new Pt2(s.Lo, s.At), B = new Pt2(s.Hi, s.At) });
            else L.Walls.Add(new PlanWall { A = new Pt2(s.At, s.Lo), B = new Pt2(s.At, s.Hi) });
        }

        /// <summary>Doors on every shared edge that needs one; a spanning tree keeps everything reachable. Entrance door and windows on the outline.</summary>
        static void Openings(PlanLayout L, List<Pt2> outline, bool horiz, bool flip, Func<int, bool> open,
                             double spacing, double winW)
        {
            // Cell indices in the edges match L.Cells, so the A and B fields of doors and windows
            // refer to positions in L.Cells.
            List<Seg> edges = Edges(L);
            int s = L.Cells.Count;
            // shared edges between pairs of room cells
            Dictionary<long, Seg> shared = new Dictionary<long, Seg>(LongKey.Instance);
            foreach (Seg e in edges)
            {
                // For each pair of cells, only their longest shared edge of at least 0.95 is kept
                // as a door candidate. The pair key is min × 10000 + max and is decoded later with
                // / and %, which relies on indices below 10000.
                if (e.Cells.Count != 2 || e.Hi - e.Lo < 0.95) continue;
                int[] cc = new int[2]; e.Cells.CopyTo(cc);
                long key = Math.Min(cc[0], cc[1]) * 10000L + Math.Max(cc[0], cc[1]);
                Seg used;
                if (!shared.TryGetValue(key, out used) || used.Hi - used.Lo < e.Hi - e.Lo) shared[key] = e;
            }

            // connect the zones along the natural route: start at a corridor/hall, and grow
            // relaxing the wet/service restriction only when a zone has no other opening
            int hall = L.Cells.FindIndex(c => c.Zone == PlanZone.Circulation);
            // The door tree starts at the first circulation cell; without one, at the largest
            // public cell; failing that, at cell 0.
            if (hall < 0)
                for (int i = 0; i < s; i++)
                    if (L.Cells[i].Zone == PlanZone.Public && L.Cells[i].Area > (hall < 0 ? -1 : 0))
                      { double best = -1; for (int j = 0; j < s; j++) if (L.Cells[j].Zone == PlanZone.Public && L.Cells[j].Area > best) { best = L.Cells[j].Area; hall = j; } break; }
            if (hall < 0) hall = 0;

            bool[] done = new bool[s];
            done[hall] = true;
            // Preferred parent order is circulation, then public, service, private and other. A
            // pair of open cells scores -1, so it links without a door ahead of any other parent.
            Func<int, int> pref = z => L.Cells[z].Zone == PlanZone.Circulation ? 0
                : L.Cells[z].Zone == PlanZone.Public ? 1 : L.Cells[z].Zone == PlanZone.Service ? 2 : L.Cells[z].Zone == PlanZone.Private ? 3 : 4;
            int relax = 0;
            // Each round attaches every unreached cell that has an allowed reached neighbour. At
            // relax 0, a wet cell cannot open from a public or service cell, and no door leads out
            // of a wet cell; relax 1 lifts the first rule and relax 2 the second. A round with
            // growth resets relax to 0, a round without growth at relax 2 ends the search, and s ×
            // 3 rounds bound it.
            for (int safety = 0; safety < s * 3; safety++)
            {
                bool grew = false;
                for (int i = 0; i < s; i++)
                {
                    if (done[i]) continue;
                    // find a done neighbour
                    int pick = -1; Seg ee = null;
                    foreach (KeyValuePair<long, Seg> kv in shared)
                    {
                        int a = (int)(kv.Key / 10000), b = (int)(kv.Key % 10000);
                        int other = a == i ? b : (b == i ? a : -1);
                        if (other < 0 || !done[other]) continue;
                        if (relax < 1 && L.Cells[i].Zone == PlanZone.Wet && (L.Cells[other].Zone == PlanZone.Public || L.Cells[other].Zone == PlanZone.Service)) continue;
                        if (relax < 2 && L.Cells[other].Zone == PlanZone.Wet) continue;
                        Func<int, int> score = o => (open(i) && open(o)) ? -1 : pref(o);
                        if (pick < 0 || score(other) < score(pick)) { pick = other; ee = kv.Value; }
                    }
                    if (pick < 0) continue;
                    done[i] = true; grew = true;
                    // When both sides are open, the cell is reached without a door.
                    if (open(i) && open(pick)) continue;                    // open plan: no door needed
                    // The door sits 0.6 from the edge's low end; edges shorter than 1.6 get it at
                    // their midpoint. Example: an edge from 2 to 5 gives 2.6.
                    double at = Math.Min(ee.Hi - 0.55, ee.Lo + 0.6 + 0);
                    if (ee.Hi - ee.Lo < 1.6) at = (ee.Lo + ee.Hi) / 2;
                    L.Doors.Add(new PlanDoor { At = ee.AlongU ? new Pt2(at, ee.At) : new Pt2(ee.At, at), A = i, B = pick, AlongU = ee.AlongU });
                }
                if (!grew) { if (relax >= 2) break; relax++; continue; }
                relax = 0;
            }
            int unreached = 0; for (int i = 0; i < s; i++) if (!done[i]) unreached++;
            // Cells left unreached are reported through Notes, which Score also penalises.
            if (unreached > 0) L.Notes = unreached + " room(s) have no door (no shared wall long enough).";

            // exterior openings: a run of outline on a usable cell's edge
            double minU = double.MaxValue, maxV = double.MinValue;
            // Both values are read from Y: the lowest and highest Y of the outline, used to find
            // the entrance side.
            foreach (Pt2 q in outline) { minU = Math.Min(minU, q.Y); maxV = Math.Max(maxV, q.Y); }
            Seg entranceEdge = null;
            foreach (Seg e in edges)
            {
                if (e.Cells.Count != 1 || e.Hi - e.Lo < 1.2) continue;
                int c = 0; foreach (int x in e.Cells) c = x;
                if (OnOutline(outline, e))
                {
                    // Horizontal outline edges of the start cell on the bottom line (the top line
                    // with EntranceTop) are entrance candidates; the longest is kept, and none of
                    // them gets windows.
                    if (c == hall && e.AlongU && (flip ? Math.Abs(e.At - maxV) < 0.05 : Math.Abs(e.At - minU) < 0.05)) { if (entranceEdge == null || e.Hi - e.Lo > entranceEdge.Hi - entranceEdge.Lo) entranceEdge = e; continue; }
                    // Circulation cells get no windows, and neither do edges shorter than 1.8 or
                    // than the window width plus 0.6.
                    if (L.Cells[c].Zone == PlanZone.Circulation || e.Hi - e.Lo < Math.Max(1.8, winW + 0.6)) continue;
                    // daylight: windows spaced evenly along each exterior edge
                    int bays = spacing <= 0.5 ? 1 : Math.Max(1, (int)Math.Floor((e.Hi - e.Lo - 0.6) / Math.Max(spacing, winW + 0.4)));
                    // There is one bay when spacing is 0.5 or less. Otherwise the count is the
                    // edge length minus 0.6, divided by the larger of spacing and window width
                    // plus 0.4, floored and at least 1. Windows sit at the bay centres. Example:
                    // edge 6, spacing 2.5 and window 1.2 give 2 bays at Lo + 1.5 and Lo + 4.5.
                    for (int b = 0; b < bays; b++)
                    {
                        double at = e.Lo + (e.Hi - e.Lo) * (b + 0.5) / bays;
                        // Windows reuse PlanDoor, with B = -1 standing for the outside.
                        L.Windows.Add(new PlanDoor { At = e.AlongU ? new Pt2(at, e.At) : new Pt2(e.At, at), A = c, B = -1, AlongU = e.AlongU });
                    }
                }
            }
            // Without a candidate on the entrance side, the first outline edge of at least 1.2
            // owned only by the start cell is used, in any orientation.
            if (entranceEdge == null)
                foreach (Seg e in edges)
                    if (e.Cells.Count == 1 && e.Cells.Contains(hall) && e.Hi - e.Lo >= 1.2 && OnOutline(outline, e)) { entranceEdge = e; break; }
            if (entranceEdge != null)
            {
                // The entrance door is centred on the chosen edge with B = -1; with no such edge,
                // no entrance is added.
                double at = (entranceEdge.Lo + entranceEdge.Hi) / 2;
                L.Doors.Add(new PlanDoor { At = entranceEdge.AlongU ? new Pt2(at, entranceEdge.At) : new Pt2(entranceEdge.At, at), A = hall, B = -1, AlongU = entranceEdge.AlongU });
            }
        }

        static bool OnOutline(List<Pt2> outline, Seg s)
        {
            // A segment counts as exterior when its midpoint lies within 0.02 of some outline
            // edge, as measured by SketchModel.SegDist.
            Pt2 m = s.AlongU ? new Pt2((s.Lo + s.Hi) / 2, s.At) : new Pt2(s.At, (s.Lo + s.Hi) / 2);
            for (int i = 0; i < outline.Count; i++)
            {
                double t;
                if (SketchModel.SegDist(m, outline[i], outline[(i + 1) % outline.Count], out t) < 0.02) return true;
            }
            return false;
        }

        static void Score(PlanLayout L, List<Item> items)
        {
            // Starts at 100 and deducts per cell. A room aspect over 2.2 costs (aspect − 2.2) × 4,
            // at most 8, and a narrow side under 2.4 (1.5 for wet rooms) costs 6. Only the first
            // loop's bounding box is measured, and circulation is exempt. Example: a 6 × 2 room
            // costs 3.2 + 6.
            double s = 100;
            foreach (PlanCell c in L.Cells)
            {
                if (c.Loops.Count == 0) continue;
                double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
                foreach (Pt2 q in c.Loops[0]) { minU = Math.Min(minU, q.X); maxU = Math.Max(maxU, q.X); minV = Math.Min(minV, q.Y); maxV = Math.Max(maxV, q.Y); }
                double asp = Math.Max(maxU - minU, maxV - minV) / Math.Max(0.1, Math.Min(maxU - minU, maxV - minV));
                if (c.Zone != PlanZone.Circulation && asp > 2.2) s -= Math.Min(8, (asp - 2.2) * 4);
                if (c.Zone != PlanZone.Circulation && Math.Min(maxU - minU, maxV - minV) < (c.Zone == PlanZone.Wet ? 1.5 : 2.4)) s -= 6;
            }
            // Each public or private cell without a window costs 5, and a note from Openings costs
            // 10; the result is clamped to 0..100.
            int noWin = 0;
            foreach (PlanCell c in L.Cells)
                if (c.Zone == PlanZone.Private || c.Zone == PlanZone.Public)
                {
                    int ci = L.Cells.IndexOf(c);
                    if (!L.Windows.Exists(w => w.A == ci)) noWin++;
                }
            s -= noWin * 5;
            if (!string.IsNullOrEmpty(L.Notes)) s -= 10;
            L.Score = Math.Max(0, Math.Min(100, s));
        }

        /// <summary>Turns local coordinates back into the building's own grid.</summary>
        static void ToModel(PlanLayout L, double ang)
        {
            // Converts in place with DimModel.FromFrame using the angle from Layout. Cells, walls,
            // doors and windows are all mapped, so they stay consistent with one another.
            Func<Pt2, Pt2> f = q => DimModel.FromFrame(ang, q.X, q.Y);
            foreach (PlanCell c in L.Cells) foreach (List<Pt2> l in c.Loops) for (int i = 0; i < l.Count; i++) l[i] = f(l[i]);
            foreach (PlanWall w in L.Walls) { w.A = f(w.A); w.B = f(w.B); }
            foreach (PlanDoor d in L.Doors) d.At = f(d.At);
            foreach (PlanDoor w in L.Windows) w.At = f(w.At);
        }
    }
}
