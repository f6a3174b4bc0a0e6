using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Places an "Pelvatra Kinetic" <see cref="FamilyInstance"/> of fins on the
    /// wall, with a <b>solid</b> material and, optionally, <b>real grooves (voids)</b>
    /// carved through the hosting wall/floor/roof. It opens its own transaction to place
    /// the instance.</summary>
    public static class KineticFinService
    {
        /// <summary>The facade kind this service makes (the selection handler's routing switch).</summary>
        public const string Kind = "KineticFins";

        /// <summary>The instance-mark prefix.</summary>
        public const string Prefix = "Pelvatra Kinetic - ";

        private const double Ft = 1.0 / 0.3048;

        /// <summary>Builds a kinetic facade against the wall / face named by <paramref name="spec"/>
        /// (see <see cref="HostRef"/>) — along any curved or faceted wall.</summary>
        public static FamilyInstance Build(Document doc, string spec, KineticFinParameters p,
                                                    List<MaterialInfo> mats, out string info)
        {
            info = null;
            // Suppression is a counter, so nested builds stack; the matching decrement in the
            // finally block runs even when the build throws.
            AutoUpdate.Suppress++;
            try
            {
                Element host;
                List<Rect2> openings;
                // Ft converts metres to Revit's internal feet (1 m ≈ 3.2808 ft); dividing by it
                // turns the wall's feet back into metres, so L and Hm are in metres.
                WallPath w = HostRef.Resolve(doc, spec, out host, out openings);
                // The null check comes after unwrapping because Planar may itself yield null.
                if (w != null) w = w.Planar;          // <- unwrap a curved wall
                if (w == null) throw new InvalidOperationException("The wall / face could not be read.");
                double L = w.Length / Ft, Hm = w.Height / Ft;

                // openings AND text boxes are both avoided
                List<Rect2> avoid = p.AvoidOpenings ? new List<Rect2>(openings) : new List<Rect2>();
                if (p.AvoidText)
                {
                    // If reading the text zones fails, text is simply not avoided and the build
                    // goes on.
                    try { foreach (Rect2 z in TextZones.For(doc, spec, w)) avoid.Add(z); }
                    catch { /* no occupancy, no exclusion */ }
                }
                // mirrored along the length on a mirrored wall
                List<Rect2> drawn = w.Mirrored ? LayoutEngine.MirrorRects(avoid, L) : avoid;

                // the band on a stepped / arched / gabled wall
                List<List<Pt2>> drawnRegion = w.Region;
                if (drawnRegion != null && w.Mirrored)
                    drawnRegion = LayoutEngine.MirrorRegion(drawnRegion, L);

                Busy.Show("Pelvatra is building the kinetic facade...");
                // The layout always works in unmirrored coordinates, which is why the avoid boxes
                // and the region were mirrored first.
                List<KineticFin> fins = KineticFinsModel.Fins(p, L, Hm, drawn, drawnRegion, true);
                var solids = new List<Solid>();
                var voids = new List<FamilyKit.VoidLoop>();
                int failed = 0;
                // Output 0 gives fins only, 1 gives grooves only, and 2 or more gives both.
                bool wantFins = p.Output != 1;
                // grooves only where the host is a wall, floor or roof
                bool wantVoids = p.Output >= 1 && host is HostObject;

                foreach (KineticFin f in fins)
                {
                    if (wantFins) try
                    {
                        foreach (Solid s in p.Style == 1
                            ? RibSolids(w, p, f, L, Hm) : FinSolids(w, p, f, L))
                            if (s != null) solids.Add(s);
                    }
                    catch { failed++; }
                    // Fin and groove failures are counted separately, so one fin can add up to 2
                    // to the skipped total.
                    if (wantVoids) try { voids.AddRange(FinVoids(w, p, f, L)); }
                    catch { failed++; }
                }
                if (p.Output >= 1 && !(host is HostObject))
                    info = "Voids need a wall, floor or roof: only the fins were made.";
                // With Output 1 on a host that is not a wall, floor or roof, both lists are empty
                // and this throws.
                if (solids.Count == 0 && voids.Count == 0)
                    throw new InvalidOperationException("No fins could be built - check the Height curve and the panel sizes.");

                // solid (or by category)
                MaterialInfo mat = null;
                // The material is looked up in the caller's list first, then the catalog, and
                // finally falls back to a plain grey (200, 200, 200). An empty name or "By
                // Category (default)" leaves it null.
                if (!string.IsNullOrEmpty(p.Material) && p.Material != "By Category (default)") {
                    if (mats != null) foreach (MaterialInfo m in mats) if (m.Name == p.Material) { mat = m; break; }
                    if (mat == null) mat = MaterialCatalog.FindPelvatra(p.Material)
                                       ?? new MaterialInfo(p.Material, 200, 200, 200, false);
                }
                var slot = new FamilyKit.Slot("Fin Material", mat);
                slot.Solids.AddRange(solids);

                int dropped;
                // When no fins were built, the family gets no material slot. When there are no
                // grooves, null is passed for the voids.
                Family family = FamilyKit.Build(doc, false,
                    Prefix + FacadeGenerator.HostKey(spec) + " - " + FamilyKit.Stamp(),
                    solids.Count > 0 ? new List<FamilyKit.Slot> { slot } : new List<FamilyKit.Slot>(),
                    voids.Count > 0 ? voids : null, out dropped);

                using (var t = new Transaction(doc, "Pelvatra - place kinetic facade")) {
                    Quiet.Apply(t);
                    t.Start();
                    FamilyInstance inst = FamilyKit.PlaceAtOrigin(doc, family);

                    // the grooves CUT the hosting wall/floor/roof (real void cuts, not geometry)
                    try { doc.Regenerate(); } catch { }
                    if (voids.Count > 0 && !Quiet.CanCut(host))
                        info = "The grooves were not cut: this host (mass / DirectShape) cannot be cut by voids.";
                    else if (voids.Count > 0)
                        try { InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, inst); }
                        catch (Exception e2) { info = "The grooves could not cut the wall: " + e2.Message;
                            Log.Write("kinetic voids: " + e2.Message); }

                    // The settings are saved inside the same transaction as the placement, so a
                    // rollback discards both together.
                    SettingsStore.Save(inst, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p),
                        WallId = spec, Sig = HostRef.SignatureWithText(doc, spec) });
                    t.Commit();

                    // This reads, for example, "12 fins · 12 carved · 2 skipped", with any earlier
                    // notice on the next line.
                    info = fins.Count + " fins" + (voids.Count > 0 ? " · " + voids.Count + " carved" : "")
                        + (failed + dropped > 0 ? " · " + (failed + dropped) + " skipped" : "")
                        + (info != null ? "\n" + info : "");
                    return inst;
                }
            }
            finally { AutoUpdate.Suppress--; Busy.Hide(); }
        }

        /// <summary>Rebuilds a kinetic facade in place: deletes the old instance, then builds anew.</summary>
        public static FamilyInstance Rebuild(Document doc, string spec, KineticFinParameters p,
                                             FamilyInstance old, List<MaterialInfo> mats)
        {
            // The old instance is deleted before the new one is built.
            CorniceService.Delete(doc, old);
            string info;
            return Build(doc, spec, p, mats, out info);
        }

        // =================================================================
        //  Fins along the wall
        // =================================================================
        /// <summary>One fin's solid(s). Vertical fins run up the height at a fixed distance
        /// <b>along the wall</b>; horizontal fins run the length at a fixed height up it.
        /// On a mirror-transformed wall the fin's cross-section is flipped.</summary>
        private static List<Solid> FinSolids(WallPath w, KineticFinParameters p, KineticFin f, double L)
        {
            var solids = new List<Solid>();
            bool vert = p.Direction == FinDirection.Vertical;
            // Width is in centimetres and becomes metres, with a floor of 2 mm.
            List<Pt2> sec = KineticFinsModel.Section(p.Shape, Math.Max(0.002, p.Width / 100.0), f.DepthM);

            if (vert)
            {
                // a fixed DISTANCE ALONG THE WALL; it extends UP/DOWN with its A0/A1 span
                double t = w.Mirrored ? L - f.Pos : f.Pos;   // along, in real coordinates
                XYZ o, T, N;
                w.Frame(t * Ft, f.Off * Ft, out o, out T, out N);
                XYZ axis = w.Up;
                // a left-handed mirror flips the fin's cross-section about the wall plane
                double sx = w.Mirrored ? -1.0 : 1.0;

                // the cross-section's own centre, so a twist turns it about itself
                Func<double, double, List<XYZ>> loop = delegate (double z, double ang)
                {
                    var pts = new List<XYZ>();
                    double ca = Math.Cos(ang), sa = Math.Sin(ang);
                    double cy = f.DepthM / 2;
                    foreach (Pt2 s in sec)
                    {
                        double sxv = s.X, sy = s.Y - cy;
                        double a = sxv * ca - sy * sa;
                        double b = sxv * sa + sy * ca + cy;
                        // sx negates the along-wall component, which flips the section on a
                        // mirrored wall.
                        pts.Add(o.Add(T.Multiply(sx * a * Ft)).Add(N.Multiply(b * Ft)).Add(axis.Multiply(z * Ft)));
                    }
                    return pts;
                };

                Build(solids, loop, f, axis);
            }
            else
            {
                // A SEGMENT OF THE WALL'S OWN PATH. A straight wall takes one piece over the
                // full span; a bending wall is built in 0.5 m pieces, each on its own segment.
                double h = f.Pos;                            // along the height
                double bot = w.Mirrored ? L - f.A1 : f.A0;
                double top = w.Mirrored ? L - f.A0 : f.A1;
                // For example, bot = 0 and top = 1.2 on a bending wall gives pieces 0–0.5, 0.5–1.0
                // and 1.0–1.2. The 1e-6 margin keeps floating-point drift from adding a
                // zero-length piece.
                double step = w.Straight ? (top - bot) : 0.5;
                for (double a = bot; a < top - 1e-6; a += step)
                {
                    double b = Math.Min(top, a + step), pm = (a + b) / 2;
                    XYZ o, along, N;
                    w.Frame(pm * Ft, f.Off * Ft, out o, out along, out N);
                    // The frame is taken at the piece's midpoint, then moved back to its start a,
                    // so the extrusion along the tangent covers a to b.
                    XYZ O = o.Add(w.Up.Multiply(h * Ft)).Subtract(along.Multiply((pm - a) * Ft));
                    double ca = Math.Cos(f.Rot), sa = Math.Sin(f.Rot);
                    double cy = f.DepthM / 2;
                    var pts = new List<XYZ>();
                    foreach (Pt2 s in sec)
                    {
                        double sx = s.X, sy = s.Y - cy;
                        double da = sx * ca - sy * sa;
                        double db = sx * sa + sy * ca + cy;
                        // In horizontal fins the section's X runs up the wall instead of along it.
                        pts.Add(O.Add(w.Up.Multiply(da * Ft)).Add(N.Multiply(db * Ft)));
                    }
                    // On bending walls each piece is 0.01 m longer, so neighbouring pieces overlap
                    // rather than leave a gap.
                    double t = (b - a + (w.Straight ? 0 : 0.01)) * Ft;   // a whisker of overlap
                    solids.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, along, true) }, along, t));
                }
            }
            return solids;
        }

        /// <summary>One <see cref="KineticRibs"/> panel as a real solid - the same outline
        /// the profile drew, so the drawing and the 3D agree.</summary>
        private static List<Solid> RibSolids(WallPath w, KineticFinParameters p, KineticFin f,
                                             double L, double Hm)
        {
            var solids = new List<Solid>();
            double t = Math.Max(0.002, p.Width / 100.0);

            List<double[]> bead = KineticRibs.Outline(p, f, L, Hm, KineticRibs.Samples(f));

            var pts = new List<XYZ>();
            if ((int)p.Direction == (int)FinDirection.Vertical)
            {
                double pos = w.Mirrored ? L - f.Pos : f.Pos;
                XYZ o, along, N;
                w.Frame(pos * Ft, f.Off * Ft, out o, out along, out N);
                // Starting half a thickness back centres the rib's extrusion on its position.
                XYZ O = o.Add(along.Multiply(-t / 2 * Ft));
                foreach (double[] q in bead)
                    pts.Add(O.Add(w.Up.Multiply(q[0] * Ft)).Add(N.Multiply(q[1] * Ft)));
                solids.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, along, true) },
                                             along, t * Ft));
            }
            else
            {
                // Starting half a thickness below Pos centres the rib's upward extrusion on that
                // height.
                XYZ O = w.Up.Multiply((f.Pos - t / 2) * Ft);
                foreach (double[] q in bead)
                {
                    double a = w.Mirrored ? L - q[0] : q[0];
                    XYZ o, alongU, N;
                    w.Frame(a * Ft, f.Off * Ft, out o, out alongU, out N);
                    pts.Add(o.Add(O).Add(N.Multiply(q[1] * Ft)));
                }
                solids.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, w.Up, true) },
                                             w.Up, t * Ft));
            }
            return solids;
        }

        /// <summary>One fin's <b>void</b> — a rectangle of the fin's width along the same path
        /// the fin is built from, a touch deeper than the fin. A vertical fin is cut by <b>one</b>
        /// loop; a horizontal fin on a wall that BENDS along its length is cut piece by piece,
        /// each profile on ITS OWN segment's plane.</summary>
        private static List<FamilyKit.VoidLoop> FinVoids(WallPath w, KineticFinParameters p, KineticFin f, double L)
        {
            var loops = new List<FamilyKit.VoidLoop>();
            double t = Math.Max(0.002, p.Width / 100.0) / 2;         // half the groove's width
            // The groove is cut 20 mm deeper than the fin, with the fin depth taken as at least 10
            // mm. For example, DepthM = 0.15 gives 0.17 m ≈ 0.558 ft.
            double depth = (Math.Max(0.010, f.DepthM) + 0.02) * Ft;

            if ((int)p.Direction == (int)FinDirection.Vertical)
            {
                double s = w.Mirrored ? L - f.Pos : f.Pos;
                // The groove's frame is 0.02 m off the wall line, and the loop is extruded along
                // -N from there.
                XYZ o, along, N; w.Frame(s * Ft, 0.02 * Ft, out o, out along, out N);
                XYZ up = w.Up;
                var pts = new List<XYZ> {
                    o.Add(along.Multiply(-t * Ft)).Add(up.Multiply(f.A0 * Ft)),
                    o.Add(along.Multiply(t * Ft)).Add(up.Multiply(f.A0 * Ft)),
                    o.Add(along.Multiply(t * Ft)).Add(up.Multiply(f.A1 * Ft)),
                    o.Add(along.Multiply(-t * Ft)).Add(up.Multiply(f.A1 * Ft)) };
                loops.Add(new FamilyKit.VoidLoop { Points = pts, Normal = N.Multiply(-1), Depth = depth });
            }
            else
            {
                double h = f.Pos;                            // along the height
                double bot = w.Mirrored ? L - f.A1 : f.A0;
                double top = w.Mirrored ? L - f.A0 : f.A1;
                double step = w.Straight ? (top - bot) : 0.5;
                for (double a = bot; a < top - 1e-6; a += step)
                {
                    double b = Math.Min(top, a + step), pm = (a + b) / 2;
                    XYZ o, along, N;
                    w.Frame(pm * Ft, 0.02 * Ft, out o, out along, out N);
                    XYZ O = o.Add(w.Up.Multiply(h * Ft));
                    // Unlike the fin pieces, groove pieces are not lengthened; each spans exactly
                    // a to b.
                    double half = (b - a) / 2 * Ft;
                    var pts = new List<XYZ> {
                        O.Add(along.Multiply(-half)).Add(w.Up.Multiply(-t * Ft)),
                        O.Add(along.Multiply(half)).Add(w.Up.Multiply(-t * Ft)),
                        O.Add(along.Multiply(half)).Add(w.Up.Multiply(t * Ft)),
                        O.Add(along.Multiply(-half)).Add(w.Up.Multiply(t * Ft)) };
                    loops.Add(new FamilyKit.VoidLoop { Points = pts, Normal = N.Multiply(-1), Depth = depth });
                }
            }
            return loops;
        }

        /// <summary>An untwisted section builds with Revit's own extrude; a TWIST
        /// needs a loft across 8 slices, lofted along the fin's axis.</summary>
        private static void Build(List<Solid> list, Func<double, double, List<XYZ>> loop, KineticFin f,
                                  XYZ axis)
        {
            double span = f.A1 - f.A0;
            // A twist below 1e-4 rad is treated as none.
            if (Math.Abs(f.Twist) < 1e-4)
            {
                list.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(loop(f.A0, f.Rot), axis, true) },
                                           axis, span * Ft));
                return;
            }
            int n = 8;
            var loops = new List<CurveLoop>();
            // Using i <= n gives n + 1 = 9 sections, from A0 to A1 inclusive.
            for (int i = 0; i <= n; i++)
            {
                double u = (double)i / n;
                double z = f.A0 + span * u;
                // The sine makes the twist 0 at both ends and full at mid-span. For example, u = 0
                // and u = 1 give Rot, while u = 0.5 gives Rot + Twist.
                double ang = f.Rot + f.Twist * Math.Sin(Math.PI * u);
                loops.Add(FamilyKit.Loop(loop(z, ang), axis, true));
            }
            list.Add(GeometryCreationUtilities.CreateLoftGeometry(loops,
                new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId)));
        }

    }
}
