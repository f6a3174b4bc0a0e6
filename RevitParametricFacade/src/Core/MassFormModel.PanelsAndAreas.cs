using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The solid mass — everything built here is one watertight, closed, outward-facing shell.
    /// </summary>
    public static partial class MassFormModel
    {
        public static Mesh3 Panels(MassFormParameters p, out int count)
        {
            var m = new Mesh3();
            count = 0;
            // Crown panels come before the early return, so a crown is clad whatever skin the body
            // has.
            CrownPanels(p, m, ref count);               // the crown is the same lattice — it must be clad too
            // Only a panel skin on a plain swept body gets the lattice.
            if (p.Skin != MassSkin.Panels || p.Sculpt != SculptKind.None || p.Base == MassBase.BundledTubes) return m;
            var ring = SkinRing(p);
            if (p.PanelCells == 1) { OrganicPanels(p, ring, m, ref count); return m; }
            int div = Math.Max(4, Math.Min(240, p.Divisions));
            int bands = BandCount(p);
            // Each pass trims both counts by about a tenth until the grid fits the budget;
            // divisions never drop below 4 and bands never below 2.
            while (div * bands > MaxPanels) { div = Math.Max(4, (int)(div * 0.9)); bands = Math.Max(2, (int)(bands * 0.9)); }
            const double gap = 0.04;                    // the fins stand clear of each other's joints
            double depth = Math.Max(0.01, p.MemberDepth * 0.4);
            CloseSurface(p, out var meanG, out var meanHk);
            var closeField = p.CloseOn ? ClosingLines.Prepare(p.CloseLines, meanG, meanHk) : null;
            for (int yi = 0; yi < bands; yi++)
            {
                for (int xi = 0; xi < div; xi++)
                {
                    double u0 = (double)xi / div, u1 = (double)(xi + 1) / div, y0 = (double)yi / bands, y1 = (double)(yi + 1) / bands;
                    double uc = (u0 + u1) / 2, yc = (y0 + y1) / 2;
                    if (InVoid(p, yc)) continue;        // a skin panel spanning a sky garden would hang undressed over the hole
                      var nrm = Normal(p, ring, uc, yc);
                    // each corner pulls back from the joints and lifts off the smooth skin a little, then the fin opens about its middle
                    var c = new[] { Surface(p, ring, u0, y0), Surface(p, ring, u1, y0), Surface(p, ring, u1, y1), Surface(p, ring, u0, y1) };
                    var midp = (c[0] + c[1] + c[2] + c[3]) * 0.25;
                    // A corner is pulled back by the gap only when it lies more than two gaps from
                    // the middle, so a very small panel keeps its corners instead of collapsing
                    // past the centre.
                    for (int i = 0; i < 4; i++) { var off = c[i] - midp; double ol = off.Len; if (ol > gap * 2) c[i] = midp + off * ((ol - gap) / ol); c[i] = c[i] + nrm * 0.05; }
                    double v = PanelValue(p, uc, yc);
                    double open = Math.Max(0, Math.Min(0.92, p.MinOpen + (p.MaxOpen - p.MinOpen) * v));
                    // Factor works in unrolled surface lengths, so the unit u and y are scaled by
                    // the mean girth and height; OrganicPanels passes lengths directly, so both
                    // cell types close alike.
                    if (closeField != null) open *= closeField.Factor(uc * meanG, yc * meanHk);   // the gap closes as the line comes through
                    // Below 0.04 the opening would be a sliver, so the cell becomes one solid
                    // plate.
                    if (open < 0.04) { Plate(m, c, nrm, depth); count++; continue; }             // closed panel
                    var inner = new P3[4];
                    // Inner corners scale toward the middle by the opening: 0.5 puts them halfway
                    // in.
                    for (int i = 0; i < 4; i++) inner[i] = midp + (c[i] - midp) * open + nrm * 0.05;   // the opening's rim is part of the panel
                    // Four trapezoid plates, one per edge, form the frame around the opening.
                    for (int i = 0; i < 4; i++) { int ii = (i + 1) % 4; Plate(m, new[] { c[i], c[ii], inner[ii], inner[i] }, nrm, depth); }
                    count++;
                }
            }
            return m;
        }

        // every panel an organic cell laid out over the unrolled surface
        static void OrganicPanels(MassFormParameters p, List<Pt2> ring, Mesh3 m, ref int count)
        {
            CloseSurface(p, out double perim, out double high);
            if (perim < 1 || high < 1) return;
            // the slot closes as the line comes through — the same gap code as the rectilinear fins uses, so every cell type tracks it
            var closeField = p.CloseOn ? ClosingLines.Prepare(p.CloseLines, perim, high) : null;
            double cell = perim / Math.Max(4, Math.Min(240, p.Divisions));
            // Keeps the cell count near 550 at most: perimeter 200 and height 300 give
            // √(60000/550) ≈ 10.4 m cells, larger than 200/240 ≈ 0.83.
            cell = Math.Max(cell, Math.Sqrt(perim * high / 550));   // stay inside the panel budget
            var lp = new FacadeParameters
            {
                Type = FacadeType.OrganicCells, CellStyle = 0, Pattern = PatternType.Uniform,
                CellWidth = cell, CellHeight = cell, Jitter = 0.9, MinSize = 1, MaxSize = 1,
                Roundness = 0.6, FrameWidth = Math.Max(0.06, cell * 0.1), GapX = 0, Seed = p.Seed
            };
            var lay = LayoutEngine.Build(lp, perim, high);
            double depth = Math.Max(0.01, p.MemberDepth * 0.4);
            Func<double, double, double, P3> sp = (x, y, r) =>
            {
                // Clamped so jittered cells that reach past the unrolled edges still land on the
                // surface.
                double u = Math.Max(0, Math.Min(1, x / perim)), v = Math.Max(0, Math.Min(1, y / high));
                return Surface(p, ring, u, v) + Normal(p, ring, u, v) * r;   // r>0 outward, <0 the relief sinks into the mass
            };
            double root = Math.Max(0.6, cell / 2);
            foreach (var pc in lay.Pieces)
            {
                if (pc.Outer == null || pc.Outer.Count < 3) continue;
                var c = LayoutEngine.Centroid(pc.Outer);
                double u = c.X / perim, v = c.Y / high;
                if (InVoid(p, v)) continue;                                       // no fin over the opening
                double val = PanelValue(p, u, v);
                double open = Math.Max(0, Math.Min(0.92, p.MinOpen + (p.MaxOpen - p.MinOpen) * val));
                if (closeField != null) open *= closeField.Factor(c.X, c.Y);
                List<List<Pt2>> holes = null;
                if (open >= 0.04 && pc.Hole != null && pc.Hole.Count >= 3)
                {
                    var hc = LayoutEngine.Centroid(pc.Hole);
                    // Area goes with k squared, so the hole's area follows the opening: at the
                    // 0.92 cap the hole is unchanged, and at 0.23 k is 0.5 and a quarter of the
                    // area is left.
                    double k = Math.Sqrt(open / 0.92);                            // the hole shrinks with the opening
                    var sh = new List<Pt2>(pc.Hole.Count);
                    foreach (var q in pc.Hole) sh.Add(new Pt2(hc.X + (q.X - hc.X) * k, hc.Y + (q.Y - hc.Y) * k));
                    holes = new List<List<Pt2>> { sh };
                }
                SurfaceMesh.Mesh pm = null;
                // A failed prism is swallowed and only that cell is lost. The relief runs from
                // 0.05 to 0.05 plus depth off the skin.
                try { pm = SurfaceMesh.Prism(pc.Outer, holes, 0.05, 0.05 + depth, root, 1e9, sp); }
                catch { pm = null; }
                // A prism with fewer than four triangles cannot enclose a volume; it is skipped
                // and not counted.
                if (pm == null || pm.T.Count < 4) continue;
                // The prism's triangles index its own vertex list, so they are shifted by the
                // vertex count already in the mesh.
                int bse = m.V.Count;
                foreach (var q in pm.V) m.V.Add(q);
                foreach (var t in pm.T) m.Tri(bse + t[0], bse + t[1], bse + t[2]);
                count++;
            }
        }

        static void Plate(Mesh3 m, P3[] q, P3 n, double th)
        {
            var a = new int[4]; var b = new int[4];
            for (int i = 0; i < 4; i++) { a[i] = m.Add(q[i]); b[i] = m.Add(q[i] + n * th); }
            // Wound the other way from the top face so the two faces point apart.
            m.Quad(a[0], a[3], a[2], a[1]);   // outward
            m.Quad(b[0], b[1], b[2], b[3]);
            for (int i = 0; i < 4; i++) { int ii = (i + 1) % 4; m.Quad(a[i], a[ii], b[ii], b[i]); }   // edge
        }

        /// <summary>Every face the preview draws for one mass, as arrays of world points.</summary>
        static List<P3[]> PreviewQuadsOne(MassFormParameters p)
        {
            var quads = new List<P3[]>();
            foreach (var e in Extras(p)) AddPrism(quads, e.Bottom, e.Top);
            if (p.Sculpt != SculptKind.None)
            {
                var g = SculptModel.Build(p);
                foreach (var t in g.F) quads.Add(new[] { g.V[t[0]], g.V[t[1]], g.V[t[2]] });
                return quads;
            }
            if (UsesBlocks(p))
            {
                foreach (var blk in BlocksOf(p, 48, out bool _)) AddPrism(quads, blk.Bottom, blk.Top);
                return quads;
            }
            int rings = Math.Max(12, SectionCount(p));
            foreach (var r in SolidRanges(p))
            {
                // Rings go with the share of height the range covers: 40 rings over 0.25–0.75 give
                // 20. At least 2, so every range has a bottom and a top section.
                int cnt = Math.Max(2, (int)Math.Ceiling(rings * (r[1] - r[0])));
                var secs = Sections(p, cnt, 48, out bool _, r[0], r[1]);
                for (int i = 0; i + 1 < secs.Count; i++)
                {
                    var b0 = secs[i]; var b1 = secs[i + 1];
                    for (int j = 0; j < b0.Count; j++) { int jj = (j + 1) % b0.Count; quads.Add(new[] { b0[j], b0[jj], b1[jj], b1[j] }); }
                }
                // Each solid range is capped at both ends, so the faces at a void read as closed.
                quads.Add(secs[0].ToArray());                  // base cap
                quads.Add(secs[secs.Count - 1].ToArray());     // top cap
            }
            return quads;
        }

        /// <summary>A prism's side faces plus its top cap.</summary>
        static void AddPrism(List<P3[]> quads, List<P3> a, List<P3> b)
        {
            for (int i = 0; i < a.Count; i++) { int j = (i + 1) % a.Count; quads.Add(new[] { a[i], a[j], b[j], b[i] }); }
            // Only the top is capped; the bottom outline is never added.
            quads.Add(b.ToArray());
        }

        /// <summary>The footprint of the built mass: the custom shape's extent, the organic body's footprint,
        /// a sculpted form's lowest slice, or the base outline.</summary>
        public static double FootprintArea(MassFormParameters p)
        {
            if (!string.IsNullOrEmpty(p.CustomKey)) { CustomShapes.Extent(p, out double ew, out double ed); return ew * ed; }
            if (p.Organic != WorldOrganic.None) { WorldMeasures(p, out double og, out double _, out int _); return og; }   // the big body the rest hangs off
            if (p.Sculpt != SculptKind.None) return SculptModel.SliceArea(SculptModel.Build(p), 0.05);   // one 5 cm slice
            return Math.Abs(LayoutEngine.SignedArea(BaseOutline(p, out _)));
        }

        /// <summary>Gross floor area: the body's floor plates plus each podium block's area outside the footprint
        /// (all of it for a courtyard podium) times its whole levels, multiplied by the copy count.</summary>
        public static double GrossArea(MassFormParameters p, out int floors)
        {
            // A custom shape counts 75 % of its extent per floor: a 30 × 20 extent, 120 m tall
            // with 4 m floors, gives 30 floors and 600 × 0.75 × 30 = 13,500.
            if (!string.IsNullOrEmpty(p.CustomKey)) { floors = Math.Max(1, (int)(p.Height / Math.Max(2, p.FloorHeight))); CustomShapes.Extent(p, out double cw, out double cd); return cw * cd * 0.75 * floors; }
            // Organic masses return the cached measure directly, with no podium area and no
            // copies.
            if (p.Organic != WorldOrganic.None) { WorldMeasures(p, out double oFoot, out double oGfa, out floors); return oGfa; }
            double body = BodyArea(p, out int bodyFloors); floors = bodyFloors;
            double fh = Math.Max(1.5, p.FloorHeight);
            double foot = FootprintArea(p);
            foreach (var blk in PodiumBlocks(p))
            {
                var o = new List<Pt2>(); foreach (var q in blk.Bottom) o.Add(new Pt2(q.X, q.Y));
                double blkArea = Math.Abs(LayoutEngine.SignedArea(o));
                // A block no bigger than the footprint adds nothing.
                if (p.Podium != MassPodium.Courtyard) blkArea = Math.Max(0, blkArea - foot);   // only the part outside the tower's footprint counts
                // The 0.01 makes a height that computes as 2.9999 floors count as 3. Every block
                // counts at least one level.
                body += blkArea * Math.Max(1, Math.Floor((blk.Top[0].Z - blk.Bottom[0].Z) / fh + 0.01));
            }
            // The copy count is held to 1–4.
            return body * Math.Max(1, Math.Min(4, p.Copies));
        }

        /// <summary>The floor plate area level by level, each floor sampled at its middle, with the podium blocks added
        /// to the levels they span and stacked on above the tower where they reach higher.</summary>
        public static List<double> FloorPlates(MassFormParameters p)
        {
            var plates = new List<double>();
            double fh = Math.Max(1.5, p.FloorHeight);
            if (p.Sculpt != SculptKind.None)
            {
                var g = SculptModel.Build(p);
                double top = SculptModel.Top(g);
                // A slice with less than 2.4 m left to the top is not a floor, and plates of 4 m²
                // or less are dropped as slivers. Each floor is sampled at mid-height.
                for (double z = 0.05; z + 2.4 < top; z += fh)
                {
                    double area = SculptModel.SliceArea(g, z + fh * 0.5);
                    if (area > 4) plates.Add(area);
                }
            }
            else
            {
                var sb = SectionBase(p, 48, out bool _);
                int levels = Math.Max(1, (int)Math.Floor(Math.Max(1, p.Height) / fh));
                for (int k = 0; k < levels; k++)
                {
                    double t = (k + 0.5) / levels;
                    // A void level still adds a zero plate, so list index k stays level k; the
                    // podium pass below finds a level's height as (k + 0.5) × floor height.
                    if (InVoid(p, t)) { plates.Add(0); continue; }
                    if (p.Base == MassBase.BundledTubes || p.Base == MassBase.BurjKhalifa)
                    {
                        double z = t * Math.Max(1, p.Height), sum = 0;
                        foreach (var blk in BlocksOf(p, 24, out bool _))
                        {
                            if (blk.Top[0].Z <= z || blk.Bottom[0].Z > z) continue;
                            var bo = new List<Pt2>(); foreach (var q in blk.Bottom) bo.Add(new Pt2(q.X, q.Y));
                            sum += Math.Abs(LayoutEngine.SignedArea(bo));
                        }
                        plates.Add(sum);
                        continue;
                    }
                    double s = t;
                    // Snaps t to the middle of its block: with 4 blocks, t = 0.6 falls in block 2
                    // and samples 0.625. The Min keeps t = 1 in the last block.
                    if (p.Blocks > 0) s = (Math.Min(p.Blocks - 1, (int)Math.Floor(t * p.Blocks)) + 0.5) / p.Blocks;   // each block is one flat section
                    var o = new List<Pt2>();
                    foreach (var q in sb) { var w = Place(p, q, s, 0); o.Add(new Pt2(w.X, w.Y)); }
                    plates.Add(Math.Abs(LayoutEngine.SignedArea(o)));
                }
            }
            double foot = FootprintArea(p);
            foreach (var blk in PodiumBlocks(p))
            {
                var o = new List<Pt2>(); foreach (var q in blk.Bottom) o.Add(new Pt2(q.X, q.Y));
                double blkArea = Math.Abs(LayoutEngine.SignedArea(o));
                if (p.Podium != MassPodium.Courtyard) blkArea = Math.Max(0, blkArea - foot);
                double z0 = blk.Bottom[0].Z, z1 = blk.Top[0].Z;
                for (int k = 0; k < plates.Count; k++) { double z = (k + 0.5) * fh; if (z > z0 && z < z1) plates[k] += blkArea; }
                // Adds a full block plate for each storey the podium reaches above the tower's
                // last level.
                for (double z = plates.Count * fh + fh * 0.5; z < z1; z += fh) plates.Add(blkArea);   // a podium reaching above the tower
            }
            return plates;
        }

        /// <summary>The summed floor plates of the body alone, with its floor count.</summary>
        static double BodyArea(MassFormParameters p, out int floors)
        {
            if (p.Sculpt != SculptKind.None)
            {
                var g = SculptModel.Build(p);
                double top = SculptModel.Top(g), fh = Math.Max(1.5, p.FloorHeight), sum = 0;
                floors = 0;
                for (double z = 0.05; z + 2.4 < top; z += fh)
                {
                    double area = SculptModel.SliceArea(g, z + fh * 0.5);
                    if (area > 4) { sum += area; floors++; }
                }
                floors = Math.Max(1, floors);
                return sum;
            }
            var sb = SectionBase(p, 48, out bool _);
            floors = Math.Max(1, (int)Math.Floor(Math.Max(1, p.Height) / Math.Max(1.5, p.FloorHeight)));
            double total = 0;
            for (int k = 0; k < floors; k++)
            {
                double t = (k + 0.5) / floors;
                if (InVoid(p, t)) continue;
                if (p.Base == MassBase.BundledTubes || p.Base == MassBase.BurjKhalifa)
                {
                    double z = t * Math.Max(1, p.Height);
                    foreach (var blk in BlocksOf(p, 24, out bool _))
                    {
                        if (blk.Top[0].Z <= z || blk.Bottom[0].Z > z) continue;
                        var bo = new List<Pt2>(); foreach (var q in blk.Bottom) bo.Add(new Pt2(q.X, q.Y));
                        total += Math.Abs(LayoutEngine.SignedArea(bo));
                    }
                    continue;
                }
                if (p.Blocks > 0) t = (Math.Min(p.Blocks - 1, (int)Math.Floor(t * p.Blocks)) + 0.5) / p.Blocks;
                var o = new List<Pt2>();
                foreach (var q in sb) { var w = Place(p, q, t, 0); o.Add(new Pt2(w.X, w.Y)); }
                total += Math.Abs(LayoutEngine.SignedArea(o));
            }
            return total;
        }

        /// <summary>The organic mass for these parameters, rebuilt only when the parameters change.</summary>
        public static OrgMass World(MassFormParameters p)
        {
            string key = SettingsStore.Serialize(p);
            // Any change in the serialized parameters rebuilds the mass; one mass is held at a
            // time.
            if (key != worldKey || worldMass == null) { worldMass = WorldMassModel.Build(p); worldKey = key; }
            return worldMass;
        }

        /// <summary>One <see cref="WorldMassModel.Measures"/> sampling of the organic mass, cached until the parameters change.</summary>
        public static void WorldMeasures(MassFormParameters p, out double footprint, out double gfa, out int floors)
        {
            string key = SettingsStore.Serialize(p);
            // The floor count is kept as a double in the array and cast back. Floor height is at
            // least 2.5 here.
            if (key != measKey || meas == null) { WorldMassModel.Measures(World(p), Math.Max(2.5, p.FloorHeight), out double fp, out double g, out int fl); meas = new[] { fp, g, (double)fl }; measKey = key; }
            footprint = meas[0]; gfa = meas[1]; floors = (int)meas[2];
        }

        // ------------------------------------------------------------------ library

        public static string CategoryOf(string name) { int k = name.IndexOf(" · "); return k > 0 ? name.Substring(0, k) : ""; }

        static void E(string cat, string name, Action<MassFormParameters> set)
        {
            var p = new MassFormParameters();
            set(p);
            Tidy(p);
            string full = cat + " · " + name;
            // rejected or repeated names, also those rejected under the organic landmark list, never enter the library
            if (Rejected.Contains(full) || Rejected.Contains("Organic — Landmark free-forms · " + name) || Repeats.Contains(full)) return;
            p.Example = full;
            examples[full] = p;
            if (!categories.Contains(cat)) categories.Add(cat);
        }

        static void Tidy(MassFormParameters p)   // tidy generated values
        {
            Func<double, int, double> r = (v, d) => Math.Round(v, d);
            // Math.Round defaults to rounding halves to even, so 2.5 becomes 2.
            p.Width = r(p.Width, 1); p.Depth = r(p.Depth, 1); p.Height = r(p.Height, 1);
            p.Rotation = r(p.Rotation, 0); p.Twist = r(p.Twist, 0);
            p.TopScale = r(p.TopScale, 2); p.MidScale = r(p.MidScale, 2); p.WaveAmp = r(p.WaveAmp, 2); p.Ripple = r(p.Ripple, 2);
            p.Roundness = r(p.Roundness, 2); p.StarDepth = r(p.StarDepth, 2); p.WaveCount = r(p.WaveCount, 1);
            p.Spiral = r(p.Spiral, 2); p.LeanX = r(p.LeanX, 1); p.LeanY = r(p.LeanY, 1);
            p.BlockGap = r(p.BlockGap, 1); p.BlockShift = r(p.BlockShift, 1); p.Notch = r(p.Notch, 2);
            p.SFlow = r(p.SFlow, 2); p.SLift = r(p.SLift, 2); p.SThick = r(p.SThick, 2);
            p.MemberWidth = r(p.MemberWidth, 2); p.MemberDepth = r(p.MemberDepth, 2); p.MinOpen = r(p.MinOpen, 2); p.MaxOpen = r(p.MaxOpen, 2);
            p.FloorHeight = r(p.FloorHeight, 2);
            p.SkirtX = r(p.SkirtX, 2); p.SkirtY = r(p.SkirtY, 2); p.SkirtH = r(p.SkirtH, 2); p.SkirtShift = r(p.SkirtShift, 0); p.CopyGap = r(p.CopyGap, 0);
            p.CrownHeight = r(p.CrownHeight, 0);
        }

        static void Init()
        {
            // Runs once; the order of the three library calls sets the order of the categories.
            if (examples != null) return;
            examples = new Dictionary<string, MassFormParameters>();
            categories = new List<string>();

            TowerLib();
            OrganicLib();
            BoxLib();
        }

        static double V(Random r, double a, double b) => a + (b - a) * r.NextDouble();
        static T Pick<T>(Random r, params T[] a) => a[r.Next(a.Length)];

        /// <summary>Seeds a category with generated towers; every second one without a podium gets one, most tall ones get a crown,
        /// and only those that pass <see cref="Sane"/> enter the library.</summary>
        static void Towers(string cat, string[] words, Action<MassFormParameters, int, Random> make, int count = 50)
        {
            if (Dropped.Contains(cat)) return;
            var seen = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                // The seed depends only on the category name's length and the index, so the
                // library comes out the same every run, and categories whose names are equally
                // long draw the same numbers.
                var r = new Random(cat.Length * 7919 + i * 104729 + 17);
                var p = new MassFormParameters { Seed = 3 + i * 7 };
                p.FloorHeight = Math.Round(V(r, 3.4, 4.2), 1);
                p.MassFloors = true; p.MassMaterial = Pick(r, Glassy); p.SkinMaterial = Pick(r, SkinMats);
                p.Podium = MassPodium.None; p.Crown = MassCrown.None;
                make(p, i, r);
                // Every odd index without a podium gets one, unless it is sculpted.
                if (p.Podium == MassPodium.None && p.Sculpt == SculptKind.None && i % 2 == 1)   // no podium? the facade never met the ground
                {
                    p.Podium = Pick(r, MassPodium.Rectangle, MassPodium.Rounded, MassPodium.SameShape);
                    // Three to six whole storeys.
                    p.PodiumHeight = Math.Round(V(r, 3, 6)) * p.FloorHeight;   // whole storeys
                    p.PodiumScale = V(r, 1.4, 2.2);
                }
                // Towers over 260 m get a crown two times out of three.
                if (p.Crown == MassCrown.None && p.Height > 260 && i % 3 != 0)
                {
                    p.Crown = Pick(r, MassCrown.Spire, MassCrown.LanternAndSpire, MassCrown.CrownRing);
                    p.CrownHeight = p.Height * V(r, 0.08, 0.18);
                }
                string word = words[i % words.Length];
                // The name shows the total height including any crown, rounded to the metre.
                string name = word + " · " + (p.Height + (p.Crown != MassCrown.None ? p.CrownHeight : 0)).ToString("0") + " m";
                // Repeats get numbered from 2, as "Word 2 · 300 m". A name is marked seen even
                // when Sane rejects the tower, so later numbering doesn't depend on which ones
                // pass.
                for (int k = 2; seen.Contains(name); k++) name = word + " " + k + " · " + (p.Height + (p.Crown != MassCrown.None ? p.CrownHeight : 0)).ToString("0") + " m";
                seen.Add(name);
                // Copy fills the fresh instance E makes from k before it is tidied.
                if (Sane(p)) { var k = p; E(cat, name, x => Copy(k, x)); }   // drop anything the geometry guards would have had to tame
            }
        }

        /// <summary>Whether a generated tower stays within the range the geometry handles cleanly.</summary>
        public static bool Sane(MassFormParameters p)
        {
            if (p.Sculpt != SculptKind.None) return false;      // sculpted forms are not generated here
            if (p.Base == MassBase.Blob || p.Base == MassBase.Kidney || p.Base == MassBase.Crescent || p.Base == MassBase.Leaf) return false;
            double minPlate = Math.Min(p.Width, p.Depth), hMax = Math.Max(1, p.Height);
            // Height over the narrower plan side must lie between 1.5 and 11: 300 m on 30 m gives
            // 10 and passes.
            if (minPlate <= 0 || hMax / minPlate > 11 || hMax / minPlate < 1.5) return false;   //  tall and lean, or the example isn't a tower
            if (Math.Max(p.Width, p.Depth) / Math.Max(1, minPlate) > 5) return false;            //  no plan longer than five times its width
            if (Math.Abs(p.Twist) > 120) return false;
            // A 300 m tower may lean at most 18 m.
            if (Math.Sqrt(p.LeanX * p.LeanX + p.LeanY * p.LeanY) > hMax * 0.06) return false;    //  6% of a tower's height
            if (p.Ripple > 0.06 || (p.Ripple > 0 && Math.Abs(p.Spiral) > 0.01)) return false;
            if (p.WaveAmp > 0.08) return false;
            if (p.Profile == MassProfile.Vase || p.Profile == MassProfile.Pebble || p.Profile == MassProfile.Waves) return false;
            if (p.TopScale > 1.10 || p.MidScale > 1.12 || p.MidScale < 0.82) return false;
            if (p.TopScale < 0.3 && p.Profile != MassProfile.SingleCell) return false;
            if (Math.Abs(p.BlockShift) > minPlate * 0.2 || p.BlockGap > p.FloorHeight * 2.5 || p.BlockFlare > 0.2) return false;
            if (p.SkyGardens > 3) return false;
            if (p.Skin == MassSkin.Mullions && OddPatterns.Contains(Mullions.FromName(p.Pattern))) return false;
            if (p.Skin == MassSkin.Panels) return false;
            return true;
        }

        static void Copy(MassFormParameters a, MassFormParameters b)
        {
            // Only public fields are copied; properties are left as constructed.
            foreach (var f in typeof(MassFormParameters).GetFields()) f.SetValue(b, f.GetValue(a));
        }

        static void Size(MassFormParameters p, Random r, double hMin, double hMax, double slMin, double slMax, double aspect = 1)
        {
            // tall and lean: the width follows from the height over a slenderness ratio
            p.Height = V(r, hMin, hMax);
            // Height 300 at a ratio of 8 gives 37.5 m, held within 22–75 m.
            double slenderness = p.Height / V(r, slMin, slMax);
            // The aspect is applied after the clamp, so the depth can fall outside 22–75 m.
            p.Depth = p.Width = Math.Max(22, Math.Min(75, slenderness)); p.Depth *= aspect;
            // Needs FloorHeight set beforehand. The rounding comes after the width is fixed, so
            // the slenderness ends up only close to the drawn ratio.
            p.Height = Math.Round(p.Height / p.FloorHeight) * p.FloorHeight;   // whole storeys
        }
    }
}
