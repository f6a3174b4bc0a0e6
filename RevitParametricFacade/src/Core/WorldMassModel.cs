/*
 * Builds the stadium mass models. Each spec puts the four shared bowl options first (Opt indices
 * 0–3), then four roof options (4–7), plus a count option. Each builder here reads those options
 * by index and first calls Stands, which lofts the seating tiers into the context's model and
 * returns the Bowl outline. It then places its roof around b.Back using BowlPt and ShellPiece or
 * Plate, adds skin members when OSkin is set, and ends with Pitch, SeatsNote and the stage names.
 * All output goes into the shared c.M, so Stands has to run before any roof, because the roof
 * geometry is offset from the returned bowl.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Builds the stadium world family (Kinds 66-73): a seating bowl round a pitch
    /// under one of eight distinctive roofs.</summary>
    public static partial class WorldMassModel
    {
        static Dictionary<WorldOrganic, OrgSpec> specs;

        public const int MaxMembers = 4000;

        /// <summary>
        /// True for StadiumBowl, for StadiumArena, and for any kind whose integer value lies
        /// between StadiumPetals and StadiumLotus inclusive. The range test relies on those enum
        /// members staying contiguous, so a new kind declared between them would also count as a
        /// stadium.
        /// </summary>
        public static bool IsStadium(WorldOrganic k)
        {
            return k == WorldOrganic.StadiumBowl || k == WorldOrganic.StadiumArena
                   || ((int)k >= (int)WorldOrganic.StadiumPetals
                       && (int)k <= (int)WorldOrganic.StadiumLotus);
        }

        // The eight stadium forms, in case order: each a seating bowl under a distinctive roof.
        static void ArenaSpecs(System.Action<OrgSpec> add)
        {
            // the bowl dimensions every roof shares.
            var bowl = new[]
            {
                O("Pitch length (m)", 60, 140, 105, 0, 1), O("Pitch width (m)", 40, 100, 68, 0, 1),
                O("Rows of seats", 10, 60, 34, 0, 1), O("Envelope height (m)", 25, 80, 46, 0, 1)
            };
            // Puts the four bowl options ahead of each roof's own options. That order is why every
            // builder reads pitch, width, rows and height at indices 0–3 and its roof parameters
            // at 4–7, so reordering here silently changes what each builder reads.
            OrgOption[] withBowl(params OrgOption[] extra)
            {
                // A fresh list is built for each call, so the shared bowl array is never extended
                // by one roof's extras.
                var all = new List<OrgOption>(bowl);
                all.AddRange(extra);
                return all.ToArray();
            }

            // 0 - overlapping petals
            add(new OrgSpec { Kind = WorldOrganic.StadiumPetals, Name = "Stadium · Overlapping petal sails",
                Width = 240, Depth = 200, Height = 46,
                About = "The bowl wrapped by overlapping sail petals that sweep up from pointed tips to an oval roof opening, striped along their length.",
                Opt = withBowl(
                    O("Petals", 6, 24, 12, 0, 1), O("Overlap (%)", 0, 60, 30, 0, 5), O("Petal tip depth (%)", 0, 70, 38, 0, 5),
                    O("Roof opening (%)", 20, 80, 52, 0, 1)),
                Count = O("Stripes on each petal", 4, 40, 14, 0, 1),
                BaseLabel = "The pitch", SkinLabel = "Petal stripes",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Brushed Aluminium", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.35, MemberD = 0.5, Grid = 2 });

            // 1 - iris of blades
            add(new OrgSpec { Kind = WorldOrganic.StadiumIris, Name = "Stadium · Iris of curved blades",
                Width = 240, Depth = 200, Height = 44,
                About = "Curved white blades turn around the bowl like a camera iris, each one rising from the ground to the edge of the roof opening.",
                Opt = withBowl(
                    O("Blades", 6, 24, 9, 0, 1), O("Turn of each blade (°)", 0, 90, 58, 0, 1),
                    O("Blade overlap (%)", 0, 60, 18, 0, 5), O("Roof opening (%)", 20, 80, 50, 0, 1)),
                Count = O("Ribs on each blade", 3, 30, 8, 0, 1),
                BaseLabel = "The pitch", SkinLabel = "Blade ribs",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Galvanised Steel", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.3, MemberD = 0.45, Grid = 2 });

            // 2 - overlapping folded panels
            add(new OrgSpec { Kind = WorldOrganic.StadiumFacets, Name = "Stadium · Crown of folded facets",
                Width = 240, Depth = 200, Height = 42,
                About = "A ring of large folded panels leaning out from the bowl, each one creased into two triangles, with open slots of structure between them.",
                Opt = withBowl(
                    O("Folded panels", 8, 36, 12, 0, 1), O("Lean out (°)", 0, 30, 16, 0, 1),
                    O("Fold depth (m)", 0, 12, 7, 0, 0.5), O("Slot between panels (%)", 0, 40, 14, 0, 1)),
                Count = O("Columns in each slot", 1, 6, 2, 0, 1),
                BaseLabel = "The pitch", SkinLabel = "Slot columns",
                Material = "Pelvatra - Brass",
                SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.5, MemberD = 0.5, Grid = 2 });

            // 3 - pleated membrane drum
            add(new OrgSpec { Kind = WorldOrganic.StadiumScallop, Name = "Stadium · Scalloped membrane drum",
                Width = 240, Depth = 200, Height = 40,
                About = "A pleated membrane drum around the bowl whose top edge rises and falls in scallops, under a light roof ring with peaks.",
                Opt = withBowl(
                    O("Scallops", 8, 40, 20, 0, 1), O("Scallop rise (m)", 0, 15, 6, 0, 0.5),
                    O("Drum bulge (m)", 0, 15, 6, 0, 0.5), O("Roof ring depth (m)", 10, 60, 32, 0, 1)),
                Count = O("Pleats around", 24, 240, 120, 0, 4),
                BaseLabel = "The pitch", SkinLabel = "Membrane pleats",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.25, MemberD = 0.4, Grid = 2 });

            // 4 - two great wings
            add(new OrgSpec { Kind = WorldOrganic.StadiumWings, Name = "Stadium · Two sweeping wings",
                Width = 250, Depth = 210, Height = 58,
                About = "Two great ribbed wings wrap the bowl: high over the main stand, sweeping down to the ground at both ends, with a gap of sky between them.",
                Opt = withBowl(
                    O("Rise of the main wing (m)", 20, 90, 58, 0, 1), O("Rise of the far wing (m)", 10, 70, 34, 0, 1),
                    O("Gap at the ends (°)", 0, 60, 18, 0, 1), O("Wing reach over the stands (m)", 0, 60, 30, 0, 1)),
                Count = O("Ribs on the wings", 24, 240, 120, 0, 4),
                BaseLabel = "The pitch", SkinLabel = "Wing ribs",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Brushed Aluminium", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.3, MemberD = 0.5, Grid = 2 });

            // 5 - quilted pillow canopy
            add(new OrgSpec { Kind = WorldOrganic.StadiumPillows, Name = "Stadium · Pillow canopy over the main stand",
                Width = 240, Depth = 200, Height = 40,
                About = "A smooth white ring around the bowl and, over the main stand, a canopy of inflated pillows that lifts towards its free edge, held by a mast.",
                Opt = withBowl(
                    O("Canopy sweep (°)", 60, 240, 150, 0, 5), O("Pillows across", 3, 12, 6, 0, 1),
                    O("Pillow rise (m)", 0, 4, 1.6, 1, 0.1), O("Mast height (m)", 0, 90, 60, 0, 1)),
                Count = O("Pillows along", 8, 60, 26, 0, 1),
                BaseLabel = "The pitch", SkinLabel = "Pillow frames and the mast",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Galvanised Steel", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.3, MemberD = 0.4, Grid = 2 });

            // 6 - dome crossed by a ribbon
            add(new OrgSpec { Kind = WorldOrganic.StadiumRibbonLoop, Name = "Stadium · Dome crossed by a ribbon",
                Width = 230, Depth = 200, Height = 52,
                About = "A segmented dome over the bowl with an opening, and one broad ribbon that rises from the ground, arches over the dome and lands on the other side.",
                Opt = withBowl(
                    O("Dome rise (m)", 5, 40, 18, 0, 1), O("Opening (%)", 10, 70, 40, 0, 1),
                    O("Ribbon width (m)", 8, 50, 26, 0, 1), O("Ribbon lift over the dome (m)", 0, 30, 10, 0, 1)),
                Count = O("Dome segments", 12, 72, 36, 0, 2),
                BaseLabel = "The pitch", SkinLabel = "Dome joints",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Bronze", BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.3, MemberD = 0.4, Grid = 2 });

            // 7 - lotus
            add(new OrgSpec { Kind = WorldOrganic.StadiumLotus, Name = "Stadium · Layered lotus petals",
                Width = 230, Depth = 230, Height = 48,
                About = "Rings of soft petals in layers around a round opening, each layer turned against the one below, like a blooming flower.",
                Opt = withBowl(
                    O("Petals in a layer", 5, 16, 7, 0, 1), O("Layers", 2, 5, 3, 0, 1),
                    O("Petal lift (m)", 0, 20, 8, 0, 0.5), O("Opening (%)", 15, 70, 38, 0, 1)),
                Count = O("Panel lines on each petal", 0, 30, 5, 0, 1),
                BaseLabel = "The arena floor", SkinLabel = "Panel lines",
                Material = "Pelvatra - Copper",
                SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Grey Granite",
                MemberW = 0.25, MemberD = 0.35, Grid = 2 });
        }

        /// <summary>The bowl under every stadium roof: seating tiers round the pitch, lofted
        /// as one wrapped Stage 1 loft.</summary>
        static Bowl Stands(Ctx c, double pitchL, double pitchW, int rows, double roundness)
        {
            // sz scales plan distances and hz scales heights. Every offset below uses sz and every
            // level uses hz, so the two can stretch independently.
            double sz = c.Sz, hz = c.Hz;
            Bowl b = new Bowl();
            // Semi-axes of the bowl's inner edge are half the pitch plus an 8·sz margin. A 105 ×
            // 68 m pitch at sz = 1 gives A = 60.5 and B = 42.
            b.A = pitchL / 2 + 8 * sz;
            b.B = pitchW / 2 + 8 * sz;
            // E is the exponent handed to SuperR. Roundness is clamped to 0..1, so E runs from 2
            // at roundness 1 to 8 at roundness 0. The petals' 0.75 gives 3.5 and the scallop's
            // 0.55 gives 4.7.
            b.E = 2 + 6 * (1 - Cl(roundness, 0, 1));   // a lower roundness gives a squarer bowl
            b.Rows = rows;
            b.Tread = 0.8 * sz;
            // Each row rises by the tread times tan 30°, about 0.46 m for a 0.8 m tread at hz = 1,
            // which gives a 30° rake.
            double rise = b.Tread * System.Math.Tan(30 * System.Math.PI / 180) * hz;
            double gangway = 1.2 * hz;
            double backW = 4 * sz;
            // Integer division hands any odd row to the upper tier: 34 rows split 17/17, while 35
            // rows split 17/18.
            int lowerRows = rows / 2, upperRows = rows - lowerRows;

            // the back-stand profile (x, z): pitch edge, low rows, a gangway, high rows
            var prof = new List<double[]>();
            // The profile is in (offset from the inner edge, height) pairs and starts at the pitch
            // edge at gangway height, forming the front wall.
            prof.Add(new[] { 0.0, gangway });
            // Each tier is drawn with between 2 and 10 steps whatever its row count, so 17 rows
            // become 10 larger steps. The true row count still sets the tier's depth and height
            // and the seat count.
            int n1 = System.Math.Max(2, System.Math.Min(10, lowerRows));
            int n2 = System.Math.Max(2, System.Math.Min(10, upperRows));
            double x1 = lowerRows * b.Tread;
            double z1 = gangway + lowerRows * rise;
            // Every step adds two points at the same offset, one at the previous height and one at
            // the new height. This makes a staircase of treads and risers rather than a straight
            // slope.
            for (int i = 1; i <= n1; i++)
            {
                double x = x1 * i / n1;
                prof.Add(new[] { x, gangway + (z1 - gangway) * (i - 1) / n1 });
                prof.Add(new[] { x, gangway + (z1 - gangway) * i / n1 });
            }
            // A 3·hz wall at the back of the lower tier lifts the upper tier above the concourse.
            double zGang = z1 + 3 * hz;
            double x2 = upperRows * b.Tread;
            // The concourse is a flat run of backW (4·sz) at the lower tier's top height, followed
            // by the rise to zGang.
            prof.Add(new[] { x1 + backW, z1 });
            prof.Add(new[] { x1 + backW, zGang });
            for (int i = 1; i <= n2; i++)
            {
                double x = x1 + backW + x2 * i / n2;
                prof.Add(new[] { x, zGang + upperRows * rise * (i - 1) / n2 });
                prof.Add(new[] { x, zGang + upperRows * rise * i / n2 });
            }
            // Back is the stand's full depth: both tiers, the concourse and a 2·sz rear margin.
            // Every roof builder places its surfaces outward from this value.
            b.Back = x1 + backW + x2 + 2 * sz;
            b.Top = zGang + upperRows * rise;
            prof.Add(new[] { b.Back, b.Top });

            // The ring count is c.N(64) with a floor of 48 sections around the bowl.
            int t = System.Math.Max(c.N(64), 48);
            // Wrap lets the loft join its last section back to the first, so the stands close all
            // the way round.
            OrgLoft seats = new OrgLoft { Mat = 0, Stage = 1, Wrap = true };
            for (int i = 0; i < t; i++)
            {
                double ang = 2 * System.Math.PI * i / t;
                // ang is declared inside the loop, so each section's lambda captures its own
                // angle.
                System.Func<double, double, P3> pt = (double d, double z) => BowlPt(b, ang, d, z);
                // Each section starts at ground level at the pitch edge and ends at ground level
                // at the back, so the profile encloses the whole cross-section of the stand.
                List<P3> ring = new List<P3> { pt(0, 0) };
                foreach (double[] q in prof) ring.Add(pt(q[0], q[1]));
                ring.Add(pt(b.Back, 0));
                seats.Secs.Add(Poly(ring));
            }
            c.M.Lofts.Add(seats);
            return b;
        }

        /// <summary>
        /// Maps an angle t, an outward offset d and a height z to a point. It enlarges both
        /// semi-axes by d with the same exponent E, so every offset follows the bowl's own
        /// squareness.
        /// </summary>
        static P3 BowlPt(Bowl b, double t, double d, double z)
        {
            double r = SuperR(t, b.A + d, b.B + d, b.E);
            return V(r * System.Math.Cos(t), r * System.Math.Sin(t), z);
        }

        /// <summary>The playing pitch, green, at ground level.</summary>
        static void Pitch(Ctx c, Bowl b)
        {
            // With the base option off, no pitch geometry is added, and SeatsNote still runs
            // afterwards in every builder.
            if (!c.P.OBase) return;
            List<Pt2> g = new List<Pt2>();
            for (int i = 0; i < 72; i++)
            {
                double a = 2 * System.Math.PI * i / 72;
                // The outline is sampled at a fixed 72 angles and inset 0.3 m from the bowl's
                // inner edge, so the slab sits just inside the front wall.
                double r = SuperR(a, b.A - 0.3, b.B - 0.3, b.E);
                g.Add(new Pt2(r * System.Math.Cos(a), r * System.Math.Sin(a)));
            }
            // A shallow slab 0.15 high above ground level.
            c.M.Lofts.Add(Prism(g, 0, 0.15, 2, 3));
        }

        // ---- seat count, for the status note -----
        static void SeatsNote(Ctx c, Bowl b, string extra = null)
        {
            // The Seats estimate is rounded to the nearest 500 and printed with thousands
            // separators, so 41,260 becomes "About 41,500 seats". A null extra concatenates as
            // nothing.
            double area = Seats(b.A, b.B, b.E, 0, b.Tread, b.Rows);
            c.M.Note = "About " + (System.Math.Round(area / 500) * 500).ToString("#,0")
                + " seats (" + b.Rows + " rows, a seat every 0.5 m)." + extra;
        }

        // ---- one piece of an overlapping sail skin: an angular span from t0 to t1 rising
        // to the roof opening, bulging out by outw(u, v) and turned by turn(v).
        // ribsOut receives each rib so stripes can be drawn along it. --------
        static OrgLoft ShellPiece(Bowl b, double dOut, double hTop, double fTop, double t0, double t1,
            int nu, int nv, double th, System.Func<double, double> lower,
            System.Func<double, double, double> outw, System.Func<double, double> turn,
            System.Func<double, double, double> zOf, int mat, List<List<P3>> ribsOut)
        {
            // Stage 2 and Roof mark the piece as roof geometry, apart from the Stage 1 bowl.
            OrgLoft l = new OrgLoft { Mat = mat, Stage = 2, Roof = true };
            // There are nu + 1 ribs across the angular span, and each becomes one Band section of
            // the loft.
            for (int ui = 0; ui <= nu; ui++)
            {
                double u = (double)ui / nu;
                // lower(u) sets how far up each rib starts. It is clamped to at most 0.95 so every
                // rib keeps at least 5% of its height. For the petals, a tip depth of 0.38 starts
                // the edge ribs at v = 0.38, while the middle rib (u = 0.5) starts at v = 0.
                double low = Cl(lower(u), 0, 0.95);
                List<P3> outer = new List<P3>(), inner = new List<P3>();
                for (int vi = 0; vi <= nv; vi++)
                {
                    // The nv + 1 points cover only the remaining span from low up to the rib's top
                    // at v = 1.
                    double v = low + (1 - low) * vi / nv;
                    // The rail angle runs linearly across the span, and turn(v) twists it further
                    // with height, which gives the iris blades their turn.
                    double rail = t0 + (t1 - t0) * u + turn(v);
                    double rOut = SuperR(rail, b.A + dOut, b.B + dOut, b.E);
                    // The top radius is the outer footprint scaled by fTop, so fTop = 0.52 makes
                    // the opening ring 52% of the base axes.
                    double rOutTop = SuperR(rail, (b.A + dOut) * fTop, (b.B + dOut) * fTop, b.E);
                    double s = Smooth01(v);
                    // The radius is eased from the base footprint to the opening ring and then
                    // pushed out by outw, which gives the piece its bulge.
                    double r = rOut + (rOutTop - rOut) * s + outw(u, v);
                    double zv = zOf(u, v);
                    outer.Add(V(r * System.Math.Cos(rail), r * System.Math.Sin(rail), zv));
                    // The inner surface lies th inward and 0.3·th lower, which gives each rib a
                    // thickness.
                    double ri = r - th;
                    inner.Add(V(ri * System.Math.Cos(rail), ri * System.Math.Sin(rail), zv - th * 0.3));
                }
                l.Secs.Add(Band(outer, inner));
                // Each outer rib is handed back for stripes. A null list skips this step.
                ribsOut?.Add(outer);
            }
            return l;
        }

        // ==== overlapping petals ==================
        static void StadiumPetals(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec S = c.S;
            double sz = c.Sz, hz = c.Hz;
            // Option indices 0–3 are the shared bowl settings from withBowl. A roundness of 0.75
            // gives E = 3.5.
            Bowl b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz, (int)Opt(P, S, 2), 0.75);
            double top = Opt(P, S, 3) * hz;
            int petals = (int)Opt(P, S, 4);
            double over = Opt(P, S, 5) / 100;
            double tip = Opt(P, S, 6) / 100;
            double fTop = Opt(P, S, 7) / 100;
            double backStep = b.Back + 6 * sz;
            // Petals are widened past their share of the circle by the overlap. With 12 petals at
            // 30%, each spans 30° × 1.3 = 39°, so neighbours overlap by 9°.
            double stride = 2 * System.Math.PI / petals * (1 + over);
            int stripesWanted = System.Math.Max(4, CountOpt(P, S));

            for (int k = 0; k < petals; k++)
            {
                double pc = 2 * System.Math.PI * k / petals;
                double layer = (k % 2 == 0 ? 0 : 1.6 * sz);    // alternate petals step out
                List<List<P3>> ribs = new List<List<P3>>();
                // Alternate petals sit 1.6·sz further out, so overlapping neighbours do not
                // coincide. The U and V counts have floors of 8 and 10.
                OrgLoft petal = ShellPiece(b, backStep + layer, top, fTop,
                    pc - stride / 2, pc + stride / 2, System.Math.Max(8, c.N(10)), System.Math.Max(10, c.N(12)),
                    0.5 * sz,
                    u => tip * System.Math.Pow(System.Math.Abs(2 * u - 1), 1.6),     // pointed tips
                    (u, v) => 7 * sz * System.Math.Sin(System.Math.PI * v) * (1 - 0.5 * System.Math.Abs(2 * u - 1)),
                    u => 0,
                    (u, v) => top * System.Math.Pow(System.Math.Sin(System.Math.PI / 2 * v), 0.85) + layer * 0.4,
                    0, ribs);
                // Each petal becomes its own loft.
                c.M.Lofts.Add(petal);
                if (P.OSkin)
                {
                    for (int j = 0; j < stripesWanted; j++)
                    {
                        // Stripe j goes on the rib nearest the centre of the j-th of stripesWanted
                        // equal slices. With 11 ribs and 14 stripes, j = 0 maps to round(10 × 0.5
                        // / 14) = 0. When the stripes outnumber the ribs, some ribs receive more
                        // than one stripe.
                        int ri = (int)System.Math.Round((ribs.Count - 1) * (j + 0.5) / stripesWanted);
                        Stripe(c, ribs[ri], 0.25);
                    }
                }
            }
            // The pitch and the note follow the roof, and the four stage names pair with the Stage
            // values used above.
            Pitch(c, b);
            SeatsNote(c, b);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE PETALS", "THE PITCH" };
        }

        /// <summary>A stripe along a rib, pushed just proud of the surface.</summary>
        static void Stripe(Ctx c, List<P3> line, double proud)
        {
            // Each consecutive pair of rib points becomes one member, so a rib of n points yields
            // n − 1 members.
            for (int i = 0; i + 1 < line.Count; i++)
            {
                P3 a = line[i], b = line[i + 1];
                // push the line out along its own radial because the loft is thin.
                double rA = System.Math.Sqrt(a.X * a.X + a.Y * a.Y);
                double rB = System.Math.Sqrt(b.X * b.X + b.Y * b.Y);
                // The point is scaled outward so it moves by proud metres along its horizontal
                // radius. Points within 1e-6 of the vertical axis are left in place to avoid
                // dividing by zero.
                P3 aOut = rA > 1e-6 ? V(a.X * (1 + proud / rA), a.Y * (1 + proud / rA), a.Z) : a;
                P3 bOut = rB > 1e-6 ? V(b.X * (1 + proud / rB), b.Y * (1 + proud / rB), b.Z) : b;
                Seg(c.M, aOut, bOut, V(a.X, a.Y, 0));
            }
        }

        // ==== iris of blades =================
        static void StadiumIris(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec S = c.S;
            double sz = c.Sz, hz = c.Hz;
            // A roundness of 0.85 gives E = 2.9, a rounder bowl than under the petals.
            Bowl b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz, (int)Opt(P, S, 2), 0.85);
            double top = Opt(P, S, 3) * hz;
            int blades = (int)Opt(P, S, 4);
            double twist = Opt(P, S, 5) * System.Math.PI / 180;
            double over = Opt(P, S, 6) / 100;
            double fTop = Opt(P, S, 7) / 100;
            double backStep = b.Back + 5 * sz;
            // With 9 blades at 18% overlap, each blade spans 40° × 1.18 = 47.2°.
            double stride = 2 * System.Math.PI / blades * (1 + over);
            int ribsWanted = System.Math.Max(3, CountOpt(P, S));

            for (int k = 0; k < blades; k++)
            {
                double pc = 2 * System.Math.PI * k / blades;
                // Odd blades step out by 2.4·sz and even blades by none.
                double step = (k % 2) * 2.4 * sz;
                List<List<P3>> ribs = new List<List<P3>>();
                // The start height grows from 0.03 at the pivot edge to 0.45 at the far edge. The
                // turn swings each rib by the full twist angle at its top. The bulge is pulled in
                // by up to 2.5·sz towards the far upper corner, and stepped-out blades also rise
                // by up to half their step at the top.
                OrgLoft blade = ShellPiece(b, backStep + step, top, fTop,
                    pc - stride / 2, pc + stride / 2, System.Math.Max(8, c.N(10)), System.Math.Max(10, c.N(12)),
                    0.45 * sz,
                    u => 0.03 + 0.42 * u * u,     // the blade peels away from its pivot edge
                    (u, v) => 5 * sz * System.Math.Sin(System.Math.PI * v) - 2.5 * sz * u * v,
                    v => twist * v,
                    (u, v) => top * System.Math.Pow(System.Math.Sin(System.Math.PI / 2 * v), 0.9) + step * 0.5 * v,
                    0, ribs);
                c.M.Lofts.Add(blade);
                if (P.OSkin)
                {
                    for (int j = 0; j < ribsWanted; j++)
                    {
                        // The same slice-centre choice of ribs as the petals.
                        int ri = (int)System.Math.Round((ribs.Count - 1) * (j + 0.5) / ribsWanted);
                        Stripe(c, ribs[ri], 0.25);
                    }
                }
            }
            Pitch(c, b);
            SeatsNote(c, b);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE BLADES", "THE PITCH" };
        }

        // ==== overlapping folded panels ===================================
        static void StadiumFacets(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec S = c.S;
            double sz = c.Sz, hz = c.Hz;
            // A roundness of 0.8 gives E = 3.2.
            Bowl b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz, (int)Opt(P, S, 2), 0.8);
            double top = Opt(P, S, 3) * hz;
            int panels = (int)Opt(P, S, 4);
            double dihedral = Opt(P, S, 5) * System.Math.PI / 180;
            double fold = Opt(P, S, 6) * sz;
            double gap = Opt(P, S, 7) / 100;
            double backStep = b.Back + 4 * sz;
            // Panels are narrowed by the slot fraction. With 12 panels at 14%, each spans 30° ×
            // 0.86 = 25.8°, leaving a 4.2° slot.
            double stride = 2 * System.Math.PI / panels * (1 - gap);
            int columns = System.Math.Max(1, CountOpt(P, S));

            for (int k = 0; k < panels; k++)
            {
                double pc = 2 * System.Math.PI * k / panels;
                double a = pc - stride / 2, c2 = pc + stride / 2;
                // a low crease and a high edge, so each panel leans out from the bowl.
                double zA = 4 * hz + (k % 3) * 1.5 * hz, zB = top - (k % 2) * 3 * hz;
                // lift is how far the upper edge moves outward for the lean. With zA = 4, zB = 42
                // and 16°, it is 38 × tan 16° ≈ 10.9 m.
                double lift = (zB - zA) * System.Math.Tan(dihedral);
                P3 p1 = BowlPt(b, a, backStep, zA), p2 = BowlPt(b, c2, backStep, zA);
                P3 p3 = BowlPt(b, a, backStep + lift, zB), p4 = BowlPt(b, c2, backStep + lift, zB);
                // The fold apex sits at the panel's centre angle, halfway up and halfway out, and
                // is pushed a further fold metres outward.
                P3 pm = BowlPt(b, pc, backStep + lift / 2 + fold, (zA + zB) / 2);
                double th = 0.5 * sz;
                // Four triangles share the apex over the quad p1, p2, p4, p3, forming a shallow
                // pyramid, and each is thickened on its own by Plate.
                foreach (P3[] face in new[] { new[] { p1, p2, pm }, new[] { p2, p4, pm }, new[] { p4, p3, pm }, new[] { p3, p1, pm } })
                    c.M.Lofts.Add(Plate(face, th, 0));
                if (P.OSkin)
                {
                    // Adding half a panel pitch to the centre lands midway to the next panel,
                    // which is the centre of the slot.
                    double mid = pc + System.Math.PI / panels;     // the slot between panels
                    for (int s = 0; s < columns; s++)
                    {
                        // Columns are spread evenly across the slot's angular width. For 2 columns
                        // in a 4.2° slot, the offsets are ±0.5 × 4.2° / 2 = ±1.05°.
                        double ang = mid + (s - (columns - 1) / 2.0) * (2 * System.Math.PI / panels * gap) / System.Math.Max(1, columns);
                        // Each column runs from the ground 1·sz inside backStep up to 92% of the
                        // height, leaning out by 90% of this panel's lift so it stays behind the
                        // panel.
                        Seg(c.M, BowlPt(b, ang, backStep - 1 * sz, 0), BowlPt(b, ang, backStep + lift * 0.9 - 1 * sz, top * 0.92), V(System.Math.Cos(ang), System.Math.Sin(ang), 0));
                    }
                }
            }
            Pitch(c, b);
            SeatsNote(c, b);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE FOLDED CROWN", "THE PITCH" };
        }

        /// <summary>
        /// Thickens a flat polygon into a two-section loft, offset along its normal.
        /// </summary>
        static OrgLoft Plate(P3[] poly, double th, int mat)
        {
            // The centroid of the vertices is used only to decide which way the normal faces.
            P3 c = V(0, 0, 0);
            foreach (P3 p in poly) c = c + p;
            c = c * (1.0 / poly.Length);
            P3 u = poly[1] - poly[0], w = poly[2] - poly[0];
            // The normal comes from the cross product of the first two edges out of poly[0], so it
            // assumes the first three points are not collinear.
            P3 n = V(u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X).Unit;
            // A normal whose horizontal part points away from the vertical axis is reversed, so
            // the thickness always grows inward towards the bowl.
            if (n.X * c.X + n.Y * c.Y > 0) n = n * -1;
            List<P3> outer = new List<P3>(poly), inner = new List<P3>();
            foreach (P3 p in poly) inner.Add(p + n * th);
            // Two sections, the face and its offset copy, are enough to loft a solid plate.
            return new OrgLoft { Mat = mat, Stage = 2, Roof = true, Secs = { Poly(outer), Poly(inner) } };
        }

        // ==== scalloped membrane drum ==========================
        static void StadiumScallop(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec S = c.S;
            double sz = c.Sz, hz = c.Hz;
            // A roundness of 0.55 gives E = 4.7, the squarest bowl among these builders.
            Bowl b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz, (int)Opt(P, S, 2), 0.55);
            double top = Opt(P, S, 3) * hz;
            int scallops = (int)Opt(P, S, 4);
            double droop = Opt(P, S, 5) * hz;
            double bulge = Opt(P, S, 6) * sz;
            double overhang = Opt(P, S, 7) * sz;
            double backStep = b.Back + 3 * sz;
            double gap = 0.4 * sz;
            // At least six pleats per scallop, so 20 scallops never get fewer than 120 sections.
            int pleats = System.Math.Max(c.N(96), scallops * 6);
            OrgLoft membrane = new OrgLoft { Mat = 0, Stage = 2, Wrap = true, Roof = true };
            OrgLoft roofRing = new OrgLoft { Mat = 1, Stage = 2, Wrap = true, Roof = true };
            for (int i = 0; i < pleats; i++)
            {
                double ang = 2 * System.Math.PI * i / pleats;
                double sc = 0.5 - 0.5 * System.Math.Cos(scallops * ang);   // 0 at a dip, 1 at a rise.
                // The rim height varies from top − droop at a dip to the full top at a crest.
                double topZ = top - droop + droop * sc;
                List<P3> outer = new List<P3>(), inner = new List<P3>();
                for (int s = 0; s <= 8; s++)
                {
                    double t = s / 8.0;
                    double z = topZ * t;
                    // The bulge peaks halfway up the drum and is scaled from 0.6 at a dip to 1.0
                    // at a crest.
                    double r = backStep + bulge * System.Math.Sin(System.Math.PI * t) * (0.6 + 0.4 * sc);
                    outer.Add(BowlPt(b, ang, r, z));
                    // The inner face is 0.4·sz further in, which gives the membrane its thickness.
                    inner.Add(BowlPt(b, ang, r - gap, z));
                }
                membrane.Secs.Add(Band(outer, inner));
                // the light roof ring, rising highest over each scallop's crest.
                List<P3> rOut = new List<P3>(), rIn = new List<P3>();
                for (int s = 0; s <= 6; s++)
                {
                    double t = s / 6.0;
                    // The ring reaches inward from the drum line by up to overhang metres.
                    double r = backStep - overhang * t;
                    // Its rise eases in from the rim: 1.5·hz plus up to 0.4 of the droop, highest
                    // over the crests.
                    double z = topZ + (1.5 * hz + droop * 0.4 * sc) * System.Math.Sin(System.Math.PI / 2 * t);
                    rOut.Add(BowlPt(b, ang, r, z));
                    rIn.Add(BowlPt(b, ang, r, z - gap));
                }
                roofRing.Secs.Add(Band(rOut, rIn));
            }
            // The membrane and the ring are separate wrapped lofts with materials 0 and 1.
            c.M.Lofts.Add(membrane);
            c.M.Lofts.Add(roofRing);
            if (P.OSkin)
            {
                // pleat lines up the face of the membrane.
                int stripes = System.Math.Max(24, CountOpt(P, S));
                for (int i = 0; i < stripes; i++)
                {
                    double ang = 2 * System.Math.PI * i / stripes;
                    double sc = 0.5 - 0.5 * System.Math.Cos(scallops * ang);
                    double topZ = top - droop + droop * sc;
                    List<P3> line = new List<P3>();
                    for (int s = 0; s <= 8; s++)
                    {
                        double t = s / 8.0;
                        // Each line repeats the membrane's outer profile 0.2 m further out, so it
                        // stays visible on the face.
                        line.Add(BowlPt(b, ang, backStep + bulge * System.Math.Sin(System.Math.PI * t) * (0.6 + 0.4 * sc) + 0.2, topZ * t));
                    }
                    Polyline(c.M, line, V(0, 0, top / 2));
                }
            }
            Pitch(c, b);
            SeatsNote(c, b);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE MEMBRANE DRUM", "THE PITCH" };
        }

        // ==== two great wings ========================================
        static void StadiumWings(Ctx c)
        {
            MassFormParameters P = c.P; OrgSpec S = c.S;
            double sz = c.Sz, hz = c.Hz;
            // A roundness of 0.85 gives E = 2.9.
            Bowl b = Stands(c, Opt(P, S, 0) * sz, Opt(P, S, 1) * sz, (int)Opt(P, S, 2), 0.85);
            double high = Opt(P, S, 4) * hz, low = Opt(P, S, 5) * hz;
            double gap = Opt(P, S, 6) * System.Math.PI / 180, reach = Opt(P, S, 7) * sz;
            double backStep = b.Back + 6 * sz;
            double thick = 0.5 * sz;
            int ribs = System.Math.Max(24, CountOpt(P, S));
            // The first wing covers the half-turn from gap/2 to π − gap/2, and the second the
            // opposite half. A gap of 18° gives a first wing from 9° to 171°.
            for (int z = 0; z < 2; z++)
            {
                double a0 = (z == 0 ? 0 : System.Math.PI) + gap / 2;
                double a1 = a0 + System.Math.PI - gap;
                // The first wing rises to the main-wing height and the second to the far-wing
                // height.
                double zEnd = z == 0 ? high : low;
                int nRun = System.Math.Max(24, c.N(36)), nCross = System.Math.Max(10, c.N(12));
                OrgLoft wing = new OrgLoft { Mat = 0, Stage = 2, Roof = true };
                List<List<P3>> rows = new List<List<P3>>();
                for (int i = 0; i <= nRun; i++)
                {
                    double t = (double)i / nRun;
                    double ang = a0 + (a1 - a0) * t;
                    // lift is 0 at both ends of the run and 1 mid-span, which brings each wing
                    // down to 3·hz at its ends.
                    double lift = System.Math.Pow(System.Math.Sin(System.Math.PI * t), 0.75);   // highest mid-span.
                    double zTop = 3 * hz + (zEnd - 3 * hz) * lift;
                    double reachHere = reach * lift;
                    List<P3> top = new List<P3>(), bot = new List<P3>();
                    for (int j = 0; j <= nCross; j++)
                    {
                        double u = (double)j / nCross;
                        double crest = zTop * System.Math.Sin(System.Math.PI / 2 * u);
                        // Across the wing, the section bulges up to 8·sz outward at mid-height and
                        // is drawn inward by reach × u^2.2 near its crest, so the upper edge leans
                        // over the stands.
                        double r = backStep + 8 * sz * System.Math.Sin(System.Math.PI * u) * lift - reachHere * System.Math.Pow(u, 2.2);
                        top.Add(BowlPt(b, ang, r, crest));
                        // The underside is thick inward and 0.3·thick lower, which gives the wing
                        // its depth.
                        bot.Add(BowlPt(b, ang, r - thick, crest - thick * 0.3));
                    }
                    wing.Secs.Add(Band(top, bot));
                    // Each run station's top line is kept as a candidate for a rib stripe.
                    rows.Add(top);
                }
                c.M.Lofts.Add(wing);
                if (P.OSkin)
                {
                    // The rib count is split between the two wings, so 120 ribs give 60 per wing,
                    // chosen by slice centre from the run stations.
                    int howMany = ribs / 2;
                    for (int j = 0; j < howMany; j++)
                    {
                        int ri = (int)System.Math.Round((rows.Count - 1) * (j + 0.5) / howMany);
                        Stripe(c, rows[ri], 0.2);
                    }
                }
            }
            Pitch(c, b);
            SeatsNote(c, b);
            c.M.StageNames = new[] { "SITE", "THE BOWL", "THE WINGS", "THE PITCH" };
        }
    }
}
