/*
 * Builds a single family instance that carries cornice solids along one side of a wall. Build
 * resolves the wall spec into a flat path and its opening rectangles, then picks the cornice's
 * height band and splits the wall length into runs that avoid openings. Each run is extruded or
 * lofted from the cross-section profile, and support blocks or cached carved corbels are added
 * under it. The solids are grouped into material slots of a new family, which is placed at the
 * origin with its settings recorded. Lengths in the parameters are metres and are converted to
 * Revit feet through Ft, and AutoUpdate.Suppress stays raised for the whole of Build and Delete.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Builds cornice bodies along a wall, reusing WallPath, the basic-solid
    /// extrusion and the Family Kit. Place at profile origin = the wall
    /// reference curve: axis along the path, the profile's horizontal coord
    /// = offset from the curve, its vertical coord = height above the
    /// wall's base.
    /// </summary>
    public static class CorniceService
    {
        /// <summary>
        /// Written as the record's Kind when the instance is placed, so saved cornices can be told
        /// apart from other generated elements.
        /// </summary>
        public const string KindCornice = "Cornice";
        public const string Prefix = "Pelvatra Cornice - ";
        /// <summary>
        /// Multiplying by Ft turns metres into Revit's internal feet, and dividing by it turns feet
        /// back into metres, as with path.Length below.
        /// </summary>
        private const double Ft = 1.0 / 0.3048; // 3.28084

        /// <summary>Wall (and its mate) the spec applies to.</summary>
        public static List<string> Specs(Wall wall, CorniceSide side)
        {
            // Exterior yields only the wall's own id and Interior only the other-side id. Any
            // other side value yields both, with the exterior first.
            List<string> specs = new List<string>();
            if (side != CorniceSide.Interior) specs.Add(wall.UniqueId);
            if (side != CorniceSide.Exterior) specs.Add(HostRef.OtherSide(wall.UniqueId));
            return specs;
        }

        public static FamilyInstance Build(Document doc, string spec,
            CorniceParameters cp, List<MaterialInfo> mats, out string error)
        {
            error = null;
            // The counter is raised before any work, and the finally block lowers it again on
            // every exit, including the early error returns.
            AutoUpdate.Suppress++;
            try
            {
                WallPath path = HostRef.Resolve(doc, spec, out _, out var openings);
                // Only the planar form of the path is used, so a null from either Resolve or
                // Planar ends with the same error.
                if (path != null) path = path.Planar;
                if (path == null) { error = "The wall could not be read."; return null; }

                double wallLen = path.Length / Ft;
                double wallH = path.Height / Ft;
                // Thickness is at least 0.02 m. The base height then follows the placement: Base
                // gives 0, AtHeight gives the elevation, and otherwise the band hangs from the
                // top, e.g. wallH 3.0, T 0.2, drop 0.1 gives baseV 2.7.
                double T = Math.Max(0.02, cp.Height);
                // profile coord v is measured up from the wall bottom in metres
                double baseV = cp.Placement == CornicePlacement.Base ? 0.0
                    : cp.Placement == CornicePlacement.AtHeight ? cp.Elevation
                    : wallH - T - Math.Max(0.0, cp.DropBelowTop);
                // The run is extended past both wall ends by projection plus offset (at least 0.02
                // m), but only when ExtendEnds is set.
                double margin = cp.ExtendEnds ? Math.Max(0.02, cp.Projection + cp.Offset) : 0.0;

                // segments [u0,u1] along the wall
                var segs = new List<double[]> { new double[] { -margin, wallLen + margin } };
                // An opening cuts the run only if it overlaps the band [baseV, baseV+T]. With a
                // band of 2.7–2.9 m, a window spanning 0.9–2.1 m leaves the run whole.
                if (cp.CutAtOpenings)
                    foreach (Rect2 r in openings)
                        if (r.V0 < baseV + T && r.V1 > baseV) segs = Cut(segs, r.U0, r.U1);

                List<Solid> solids = new List<Solid>();
                int failed = 0;
                var blocks = CorniceModel.Blocks(cp);
                List<Solid> corbels = new List<Solid>();
                // This cache is shared across all runs, so a corbel of a given catalog entry and
                // size is made once per Build.
                var corbelCache = new Dictionary<string, List<Solid>>();
                bool smooth = cp.Profile == CorniceProfile.ParametricWave;

                foreach (double[] seg in segs)
                {
                    // Runs shorter than 0.05 m are dropped without counting as failures.
                    if (seg[1] - seg[0] < 0.05) continue;
                    // For a straight path without the wave, one extrusion of the unscaled profile
                    // (factor 1.0) covers the whole run.
                    if (path.Straight && !smooth)
                    {
                        Solid s = Extrude(path, CorniceModel.Profile(cp, 1.0), seg[0], seg[1], baseV);
                        if (s != null) solids.Add(s); else failed++;
                    }
                    else
                    {
                        // sample the path into short pieces
                        double step = smooth ? 0.30 : 0.4;
                        // For example, a 2.0 m run gives ceil(2.0/0.4) = 5 pieces, or
                        // ceil(2.0/0.30) = 7 pieces when the wave is on.
                        int n = Math.Max(1, (int)Math.Ceiling((seg[1] - seg[0]) / step));
                        for (int i = 0; i < n; i++)
                        {
                            double a = seg[0] + (seg[1] - seg[0]) * i / n;
                            double b = seg[0] + (seg[1] - seg[0]) * (i + 1) / n;
                            // On a straight wave run, each piece is lofted between the profiles
                            // scaled at its two ends. Otherwise the piece is extruded with the
                            // profile taken at its midpoint, and every piece but the last is made
                            // 0.01 m longer so that neighbours overlap.
                            Solid s = smooth && path.Straight
                                ? Loft(path, CorniceModel.Profile(cp, CorniceModel.WaveFactor(cp, a, wallLen)),
                                       CorniceModel.Profile(cp, CorniceModel.WaveFactor(cp, b, wallLen)), a, b, baseV)
                                : Extrude(path, CorniceModel.Profile(cp, CorniceModel.WaveFactor(cp, (a + b) / 2, wallLen)),
                                          a, b + (i < n - 1 ? 0.01 : 0.0), baseV);
                            if (s != null) solids.Add(s); else failed++;
                        }
                    }

                    // evenly-spaced support blocks standing under this run
                    foreach (CorniceBlock bl in blocks)
                    {
                        // A positive CatalogPlus1 selects a carved catalog corbel (index = value −
                        // 1), which is placed instead of a plain block.
                        if (bl.CatalogPlus1 > 0)
                        {
                            CarvedCorbels(path, cp, bl, seg[0], seg[1], baseV, corbels, corbelCache, ref failed);
                            continue;
                        }
                        // For example, BlockSize 0.3 and BlockSpacing 0.5 give max(0.36, 0.5) =
                        // 0.5. The next line keeps the pitch at no less than run/400, which caps a
                        // run at about 400 blocks.
                        double pitch = bl.Spacing > 0 ? bl.Spacing : Math.Max(cp.BlockSize * 1.2, cp.BlockSpacing);
                        pitch = Math.Max(pitch, (seg[1] - seg[0]) / 400.0);
                        int n = Math.Max(1, (int)Math.Floor((seg[1] - seg[0]) / pitch));
                        // With an explicit spacing the row is centred: a 0–3 m run with pitch 1
                        // gives n = 3 and origin 0.5, so blocks sit at 0.5, 1.5 and 2.5.
                        double origin = bl.Spacing > 0
                            ? seg[0] + ((seg[1] - seg[0]) - (n - 1) * pitch) / 2   // centred on the run
                            : seg[0] + pitch / 2;
                        // The loop stops once a block would come within half its width (explicit
                        // spacing) or a quarter pitch of the run end, so the final count can
                        // differ from n.
                        while (origin < seg[1] - (bl.Spacing > 0 ? bl.Width / 2 : pitch / 4))
                        {
                            try
                            {
                                // The frame is taken at the block's left edge, so extruding Width
                                // along tan centres the block on origin.
                                path.Frame((origin - bl.Width / 2) * Ft, 0, out XYZ o, out XYZ tan, out XYZ N);
                                XYZ U = path.Up;
                                // With no Shape, the block is a rectangle from depth D0 to D1 and
                                // height H0 to H1 above baseV. Otherwise each shape point's X is
                                // used as depth and its Y as height.
                                List<XYZ> profC = bl.Shape == null ? new List<XYZ>
                                {
                                    o.Add(N.Multiply(bl.D0 * Ft)).Add(U.Multiply((baseV + bl.H0) * Ft)),
                                    o.Add(N.Multiply(bl.D1 * Ft)).Add(U.Multiply((baseV + bl.H0) * Ft)),
                                    o.Add(N.Multiply(bl.D1 * Ft)).Add(U.Multiply((baseV + bl.H1) * Ft)),
                                    o.Add(N.Multiply(bl.D0 * Ft)).Add(U.Multiply((baseV + bl.H1) * Ft)),
                                } : bl.Shape.ConvertAll(q => o.Add(N.Multiply(q.X * Ft)).Add(U.Multiply((baseV + q.Y) * Ft)));
                                solids.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(profC, tan, true) }, tan, bl.Width * Ft));
                            }
                            catch { failed++; }
                            origin += pitch;
                        }
                    }
                }
                // Corbels alone are enough to build; only when both lists are empty does Build
                // stop here.
                if (solids.Count == 0 && corbels.Count == 0)
                { error = "Nothing to build (check the height / placement)."; return null; }

                MaterialInfo mat = null;
                // An empty material name leaves mat null. Otherwise the first match by name in
                // mats wins, then the catalog, then a new light grey entry (200, 200, 200).
                if (!string.IsNullOrEmpty(cp.Material))
                {
                    if (mats != null) foreach (MaterialInfo m in mats) if (m.Name == cp.Material) { mat = m; break; }
                    if (mat == null) mat = MaterialCatalog.FindPelvatra(cp.Material) ?? new MaterialInfo(cp.Material, 200, 200, 200, false);
                }
                var slots = new List<FamilyKit.Slot> { new FamilyKit.Slot("Cornice Material", mat) };
                slots[0].Solids.AddRange(solids);
                if (corbels.Count > 0)
                {
                    // Corbels get their own slot with Merge off, while all cornice and block
                    // solids share the first slot.
                    var corbelSlot = new FamilyKit.Slot("Corbel Material", mat) { Merge = false };
                    corbelSlot.Solids.AddRange(corbels);
                    slots.Add(corbelSlot);
                }
                Family fam = FamilyKit.Build(doc, false,
                    Prefix + FacadeGenerator.HostKey(spec) + " - " + FamilyKit.Stamp(), slots, null, out int errs);

                using (Transaction t = new Transaction(doc, "Pelvatra - place cornice"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    FamilyInstance fi = FamilyKit.PlaceAtOrigin(doc, fam);
                    SettingsStore.Save(fi, new PelvatraRecord
                    {
                        Kind = KindCornice, Settings = SettingsStore.Serialize(cp),
                        WallId = spec, Sig = HostRef.Signature(doc, spec),
                    });
                    t.Commit();
                    // The instance is still returned here, with error set as a warning that counts
                    // the skipped pieces and the family build errors.
                    if (failed + errs > 0) error = (failed + errs) + " small pieces were skipped.";
                    return fi;
                }
            }
            catch (Exception ex) { error = ex.Message; return null; }
            finally { AutoUpdate.Suppress--; }
        }

        /// <summary>
        /// The old family is deleted before building. If the build then fails, null is returned,
        /// the old cornice is already gone, and the error text is discarded.
        /// </summary>
        public static FamilyInstance Rebuild(Document doc, string spec, CorniceParameters cp,
            FamilyInstance old, List<MaterialInfo> mats)
        {
            Delete(doc, old);
            return Build(doc, spec, cp, mats, out _);
        }

        public static void Delete(Document doc, FamilyInstance old)
        {
            // A null or already-deleted instance is ignored.
            if (old == null || !old.IsValidObject) return;
            AutoUpdate.Suppress++;
            try
            {
                using (Transaction t = new Transaction(doc, "Pelvatra - remove cornice"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    // The whole family is deleted, which also removes its instances. A failed
                    // delete is swallowed, and the transaction still commits.
                    try { doc.Delete(old.Symbol.Family.Id); } catch { }
                    t.Commit();
                }
            } finally { AutoUpdate.Suppress--; }
        }

        /// <summary>Carved corbels: one catalog block, made once per size and
        /// placed evenly along the run.</summary>
        private static void CarvedCorbels(WallPath path, CorniceParameters cp, CorniceBlock bl,
            double a, double b, double baseV, List<Solid> into,
            Dictionary<string, List<Solid>> cache, ref int failed)
        {
            // The pitch is at least 0.05 m and at least run/300, and the row is centred: a 0–2 m
            // run at pitch 0.6 gives n = 3 and origin 0.4.
            double pitch = Math.Max(Math.Max(0.05, bl.Spacing), (b - a) / 300.0);
            int n = Math.Max(1, (int)Math.Floor((b - a) / pitch));
            double origin = a + ((b - a) - (n - 1) * pitch) / 2;
            // Reach is a fraction of the projection, e.g. 0.8 × 0.5 = 0.4 m, with a floor of 0.05
            // m.
            double reach = Math.Max(0.05, cp.CorbelReach * Math.Max(0.01, cp.Projection));
            int idx = bl.CatalogPlus1 - 1;
            // The "R" round-trip format makes equal doubles produce equal keys, so identical
            // corbel sizes reuse a single Make result.
            string key = idx + "|" + bl.Width.ToString("R") + "|" + bl.CH.ToString("R") + "|" + reach.ToString("R");
            if (!cache.TryGetValue(key, out List<Solid> one))
                one = cache[key] = CorbelService.Make(idx, bl.Width, bl.CH, reach, ref failed);
            if (one.Count == 0) return;
            for (int i = 0; i < n; i++)
            {
                double u = origin + i * pitch;
                // A corbel that would stick out past either end of the run by more than 1e-6 m is
                // skipped.
                if (u - bl.Width / 2 < a - 1e-6 || u + bl.Width / 2 > b + 1e-6) continue;
                path.Frame(u * Ft, 0, out XYZ o, out XYZ N, out XYZ P);
                XYZ U = path.Up;
                // Unlike the plain blocks, corbels are framed at their centre u. They are shifted
                // out by Offset along P and lowered by CH below baseV.
                XYZ org = o.Add(P.Multiply(cp.Offset * Ft)).Add(U.Multiply((baseV - bl.CH) * Ft));
                CorbelService.Place(one, org, N, P, U, into);
            }
        }

        /// <summary>
        /// Removes [c0, c1] from each range: [0, 10] cut by [3, 4] becomes [0, 3] and [4, 10]. A
        /// cut covering a whole range drops it, and a cut that only touches a range leaves it as
        /// is.
        /// </summary>
        private static List<double[]> Cut(List<double[]> ranges, double c0, double c1)
        {
            var outr = new List<double[]>();
            foreach (double[] r in ranges)
            {
                if (c1 <= r[0] || c0 >= r[1]) { outr.Add(r); continue; }
                if (c0 > r[0]) outr.Add(new double[] { r[0], c0 });
                if (c1 < r[1]) outr.Add(new double[] { c1, r[1] });
            }
            return outr;
        }

        /// <summary>Profile points for one cross-section, offset along the path.</summary>
        private static List<XYZ> Section(WallPath path, List<Core.Pt2> prof,
            double u, double baseV, out XYZ T)
        {
            // Each profile point's X is placed along P from the path point, and its Y is placed up
            // from baseV, both converted to feet. T returns the frame's second output, which is
            // used as the extrusion direction.
            path.Frame(u * Ft, 0, out XYZ o, out T, out XYZ P);
            var pts = new List<XYZ>(prof.Count);
            foreach (Core.Pt2 p in prof)
                pts.Add(o.Add(P.Multiply(p.X * Ft)).Add(path.Up.Multiply((baseV + p.Y) * Ft)));
            return pts;
        }

        /// <summary>
        /// The section at u0 is swept along T for (u1 − u0) metres in feet. Any exception yields
        /// null, which callers count as a failed piece.
        /// </summary>
        private static Solid Extrude(WallPath path, List<Core.Pt2> prof, double u0, double u1, double baseV)
        {
            try
            {
                List<XYZ> p = Section(path, prof, u0, baseV, out XYZ T);
                return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(p, T, true) },
                    T, (u1 - u0) * Ft);
            }
            catch { return null; }
        }

        /// <summary>
        /// Lofts between the sections at u0 and u1, so a wave profile can change smoothly along one
        /// piece. Any exception yields null.
        /// </summary>
        private static Solid Loft(WallPath path, List<Core.Pt2> p0, List<Core.Pt2> p1,
            double u0, double u1, double baseV)
        {
            try
            {
                List<XYZ> a = Section(path, p0, u0, baseV, out XYZ T0);
                List<XYZ> b = Section(path, p1, u1, baseV, out XYZ T1);
                return GeometryCreationUtilities.CreateLoftGeometry(
                    new List<CurveLoop> { FamilyKit.Loop(a, T0, true), FamilyKit.Loop(b, T0, true) },
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
            }
            catch { return null; }
        }
    }
}
