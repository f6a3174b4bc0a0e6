/*
 * Turns organic masses made of lofts and revolves into quad meshes, cuts those meshes at a height
 * into plan loops, and from those plans derives a mass's footprint, gross floor area and floor
 * count. Meshing runs LoftQuads/RevolveQuads → SolidQuads or Solids → Slice (Cut, then Chain) →
 * Orient → PlanAt (a Clipper union) → Measures. It also holds the catalogue of reference mass
 * specs. Catmull-Rom helpers (CR, ClosedCurve, OpenCurve, Resample) build point lists, while
 * SideOf, Across, RoundSection, Lens, FitLens and SnugLens place sections and lenses against a
 * path or a roof. All methods are static and share no state.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Geometry for organic sculptural masses: quad slicing to a plan (for measuring)
    /// and option-driven variations.</summary>
    public static partial class WorldMassModel
    {
        /// <summary>Quads of a loft between adjacent sections, plus flat cap quads at the ends.</summary>
        public static void LoftQuads(OrgLoft l, System.Collections.Generic.List<P3[]> q, bool caps)
        {
            // An empty loft adds nothing, including no caps.
            int n = l.Secs.Count; if (n == 0) return;
            // Joins each section to the next, and also the last back to the first when Wrap is
            // set: with 4 sections that is pairs 0-1, 1-2, 2-3, plus 3-0 when wrapped.
            for (int s = 0; s < n - 1 + (l.Wrap ? 1 : 0); s++)
            {
                OrgSection a = l.Secs[s], b = l.Secs[(s + 1) % n];
                System.Collections.Generic.List<P3> pa = a.Points(), pb = b.Points();
                // Sections with different point counts can't be paired vertex by vertex, so that
                // band of quads is left out.
                if (pa.Count != pb.Count) continue;
                int m = pa.Count; for (int i = 0; i < m; i++)
                {
                    // The modulo joins the last point back to the first, so each band closes
                    // around the section.
                    int j = (i + 1) % m;
                    // Vertex order is a, a-next, b-next, b, so each quad runs around its edge loop
                    // in a consistent direction.
                    q.Add(new P3[] { pa[i], pa[j], pb[j], pb[i] });
                }
            }
            // Caps only make sense on an open loft; a wrapped loft has no ends. A cap is one
            // polygon with as many vertices as the section, not a true quad; Slice
            // fan-triangulates it.
            if (caps && !l.Wrap)
            {
                q.Add(l.Secs[0].Points().ToArray());
                // The end cap's vertex order is reversed, so it runs opposite to the start cap's.
                System.Collections.Generic.List<P3> last = l.Secs[n - 1].Points(); last.Reverse();
                q.Add(last.ToArray());
            }
        }

        /// <summary>Quads of a revolve body (profile spun around its axis).</summary>
        public static void RevolveQuads(OrgRevolve r, System.Collections.Generic.List<P3[]> q, int around)
        {
            // Flattens all profile curves into one ring of points, treated as closed at the
            // wrap-around.
            System.Collections.Generic.List<P3> prof = new System.Collections.Generic.List<P3>();
            // Drops the last point of each curve, so shared end points between consecutive curves
            // are not listed twice.
            foreach (OrgCurve c in r.Profile) for (int i = 0; i < c.Pts.Count - 1; i++) prof.Add(c.Pts[i]);
            // Uses at least 8 angular steps whatever the caller passes; SolidQuads and Solids use
            // 32.
            int k = System.Math.Max(8, around);
            for (int a = 0; a < k; a++)
            {
                // Each step covers the angle range [a0, a1]; with k = 8 the first step runs from 0
                // to π/4.
                double a0 = 2 * System.Math.PI * a / k, a1 = 2 * System.Math.PI * (a + 1) / k;
                for (int i = 0; i < prof.Count; i++)
                {
                    P3 p0 = prof[i], p1 = prof[(i + 1) % prof.Count];
                    // A profile edge with both ends on the axis (X at or below 1e-6) would sweep
                    // into a zero-area quad, so it is skipped.
                    if (p0.X < 1e-6 && p1.X < 1e-6) continue;
                    q.Add(new P3[] { Rev(r, p0, a0), Rev(r, p1, a0), Rev(r, p1, a1), Rev(r, p0, a1) });
                }
            }
        }

        /// <summary>Point of a revolved profile point at angle <paramref name="a"/>.</summary>
        public static P3 Rev(OrgRevolve r, P3 pr, double a)
        {
            // A profile point's X acts as the radius and its Z as the height, spun around the
            // vertical axis through (Cx, Cy). For example, at a = π/2 the point lands at (Cx, Cy +
            // X, Z).
            return WorldMassModel.V(r.Cx + System.Math.Cos(a) * pr.X, r.Cy + System.Math.Sin(a) * pr.X, pr.Z);
        }

        /// <summary>Topmost model height of a mass.</summary>
        public static double Top(OrgMass m)
        {
            // Starts at 0, so an empty mass, or one lying wholly below zero, reports 0.
            double z = 0;
            foreach (OrgLoft l in m.Lofts) foreach (OrgSection s in l.Secs) foreach (P3 p in s.Points()) z = System.Math.Max(z, p.Z);
            foreach (OrgRevolve r in m.Revolves) foreach (OrgCurve c in r.Profile) foreach (P3 p in c.Pts) z = System.Math.Max(z, p.Z);
            return z;
        }

        /// <summary>Cross-section of triangles at height <paramref name="z"/>: closed loops (x,y).</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> Slice(System.Collections.Generic.List<P3[]> quads, double z)
        {
            // Collects unordered two-point cut segments, which Chain later joins into loops.
            System.Collections.Generic.List<Pt2[]> segs = new System.Collections.Generic.List<Pt2[]>();
            foreach (P3[] q in quads)
            {
                // Skips null entries and faces with fewer than 3 vertices, which can't be
                // triangulated.
                if (q == null || q.Length < 3) continue;
                // fan triangulation just for the cut
                for (int k = 1; k + 1 < q.Length; k++) Cut(q[0], q[k], q[k + 1], z, segs);
            }
            // Per-face segments share end points only up to rounding, so Chain joins them on a
            // snapped grid.
            return Chain(segs);
        }

        /// <summary>
        /// Intersects one triangle with the plane at height z and appends at most one segment.
        /// </summary>
        private static void Cut(P3 a, P3 b, P3 c, double z, System.Collections.Generic.List<Pt2[]> segs)
        {
            System.Collections.Generic.List<Pt2> hits = new System.Collections.Generic.List<Pt2>(2);
            P3[] v = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                P3 p0 = v[i], p1 = v[(i + 1) % 3];
                double d0 = p0.Z - z, d1 = p1.Z - z;
                // A vertex exactly at z counts as above (d >= 0). This half-open rule lets the
                // plane cross a triangle on either zero or two edges, never one or three.
                if (d0 < 0 && d1 >= 0 || d0 >= 0 && d1 < 0)
                {
                    // f is where along the edge the plane is reached. For example, d0 = -1 and d1
                    // = 3 gives f = 0.25, a quarter of the way from p0.
                    double f = d0 / (d0 - d1);
                    hits.Add(new Pt2(p0.X + (p1.X - p0.X) * f, p0.Y + (p1.Y - p0.Y) * f));
                }
            }
            // Drops segments whose two hits coincide to within 1e-7 in summed X and Y difference,
            // as happens when the plane just touches a vertex.
            if (hits.Count == 2 && (System.Math.Abs(hits[0].X - hits[1].X) + System.Math.Abs(hits[0].Y - hits[1].Y)) > 1e-7) segs.Add(new Pt2[] { hits[0], hits[1] });
        }

        private static System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> Chain(System.Collections.Generic.List<Pt2[]> segs)
        {
            // End points are matched on a 1 mm-style grid of 1e-3 model units.
            double tol = 1e-3;
            // Snaps a point to grid cells. For example, (1.23456, 2.0) becomes the key
            // "1235,2000", so nearby end points from neighbouring faces share a key.
            System.Func<Pt2, string> key = p => (System.Math.Round(p.X / tol)) + "," + (System.Math.Round(p.Y / tol));
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>> ix = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>();
            for (int i = 0; i < segs.Count; i++) for (int e = 0; e < 2; e++)
                {
                    // Maps each grid key to every segment with an end there. A segment whose two
                    // ends snap to the same key appears twice in that list.
                    string k = key(segs[i][e]); System.Collections.Generic.List<int> l; if (!ix.TryGetValue(k, out l)) ix[k] = l = new System.Collections.Generic.List<int>(); l.Add(i);
                }
            bool[] used = new bool[segs.Count];
            System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> loops = new System.Collections.Generic.List<System.Collections.Generic.List<Pt2>>();
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                // Each unused segment starts a new loop, seeded with both of its end points.
                used[i] = true; System.Collections.Generic.List<Pt2> loop = new System.Collections.Generic.List<Pt2> { segs[i][0], segs[i][1] };
                Pt2 cur = segs[i][1];
                // The guard caps a walk at one step per segment, so the walk ends even if the keys
                // never lead back to the start.
                for (int guard = 0; guard < segs.Count; guard++)
                {
                    int next = -1; System.Collections.Generic.List<int> nb;
                    // Takes the first unused segment touching the current end. Where more than two
                    // segments meet, the choice depends on insertion order.
                    if (ix.TryGetValue(key(cur), out nb)) foreach (int j in nb) if (!used[j]) { next = j; break; }
                    if (next < 0) break;
                    used[next] = true;
                    Pt2 p0 = segs[next][0], p1 = segs[next][1];
                    // Moves to whichever end of the found segment is not the current point.
                    cur = key(p0) == key(cur) ? p1 : p0;
                    // Reaching the start key closes the loop without repeating its first point.
                    if (key(cur) == key(loop[0])) break;
                    loop.Add(cur);
                }
                // Chains that stop early are still kept when they have at least 3 points. Only
                // loops whose absolute Area exceeds 0.5 square units are kept, which drops slivers
                // from grazing cuts.
                if (loop.Count >= 3 && System.Math.Abs(Area(loop)) > 0.5) loops.Add(loop);
            }
            return loops;
        }

        /// <summary>Whether a point is inside a polygon (ray casting).</summary>
        private static bool Inside(System.Collections.Generic.List<Pt2> poly, Pt2 q)
        {
            bool inside = false;
            // j trails i by one, starting at the last vertex, so every edge including the closing
            // one is tested.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                // Toggles on each edge that straddles the horizontal line through q and crosses it
                // to the right of q (even-odd rule). The straddle test guarantees the two Y values
                // differ, so the division never divides by zero.
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                    && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            }
            return inside;
        }

        /// <summary>Orients outer loops counter-clockwise and holes clockwise (for signed areas).</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> Orient(System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> loops)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> res = new System.Collections.Generic.List<System.Collections.Generic.List<Pt2>>();
            for (int i = 0; i < loops.Count; i++)
            {
                int depth = 0;
                // Nesting depth is the number of other loops containing this loop's first vertex;
                // only that one vertex is tested.
                for (int j = 0; j < loops.Count; j++) if (j != i && Inside(loops[j], loops[i][0])) depth++;
                // Works on a copy, so the caller's loops keep their order.
                System.Collections.Generic.List<Pt2> l = new System.Collections.Generic.List<Pt2>(loops[i]);
                // Even depth (0, 2, …) marks an outer boundary, which should have positive Area;
                // odd depth marks a hole. For example, a courtyard ring inside one outer loop has
                // depth 1 and is reversed to negative Area.
                bool ccw = Area(l) > 0, wantCcw = (depth % 2) == 0;
                if (ccw != wantCcw) l.Reverse();
                res.Add(l);
            }
            return res;
        }

        /// <summary>Net area of the loops (outer minus holes), >= 0.</summary>
        public static double NetArea(System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> loops)
        {
            // After Orient, hole areas are negative, so the sum is outer minus holes. A result
            // below zero is clamped to 0.
            double s = 0; foreach (System.Collections.Generic.List<Pt2> l in Orient(loops)) s += Area(l);
            return System.Math.Max(0, s);
        }

        /// <summary>Quads of every piece of a mass: one closed solid per loft and per revolve.</summary>
        private static System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> SolidQuads(OrgMass m)
        {
            // Returns one quad list per piece: lofts first, with caps, then revolves at 32 steps,
            // so each list is a closed solid on its own.
            System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> res = new System.Collections.Generic.List<System.Collections.Generic.List<P3[]>>();
            foreach (OrgLoft l in m.Lofts)
            {
                System.Collections.Generic.List<P3[]> q = new System.Collections.Generic.List<P3[]>();
                LoftQuads(l, q, true);
                res.Add(q);
            }
            foreach (OrgRevolve r in m.Revolves)
            {
                System.Collections.Generic.List<P3[]> q = new System.Collections.Generic.List<P3[]>();
                RevolveQuads(r, q, 32);
                res.Add(q);
            }
            return res;
        }

        /// <summary>Plan of all solids at height <paramref name="z"/>: the union of their cross-sections.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> PlanAt(System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> solids, double z)
        {
            // Each solid is sliced and oriented on its own before the union. This way nesting
            // depth is judged only against the same solid's loops.
            Clipper2Lib.PathsD paths = new Clipper2Lib.PathsD();
            foreach (System.Collections.Generic.List<P3[]> solid in solids)
                foreach (System.Collections.Generic.List<Pt2> loop in Orient(Slice(solid, z)))
                {
                    Clipper2Lib.PathD path = new Clipper2Lib.PathD(loop.Count);
                    foreach (Pt2 p in loop) path.Add(new Clipper2Lib.PointD(p.X, p.Y));
                    paths.Add(path);
                }
            System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> res = new System.Collections.Generic.List<System.Collections.Generic.List<Pt2>>();
            // With no cut at this height, the union is skipped and an empty plan is returned.
            if (paths.Count == 0) return res;
            // The NonZero fill rule lets oppositely wound holes cancel inside a solid, while
            // overlapping solids merge into one outline, so shared floor area counts once.
            foreach (Clipper2Lib.PathD path in Clipper2Lib.Clipper.Union(paths, Clipper2Lib.FillRule.NonZero))
            {
                System.Collections.Generic.List<Pt2> loop = new System.Collections.Generic.List<Pt2>(path.Count);
                foreach (Clipper2Lib.PointD p in path) loop.Add(new Pt2(p.x, p.y));
                // Union output paths with fewer than 3 points are dropped.
                if (loop.Count >= 3) res.Add(loop);
            }
            return res;
        }

        /// <summary>Footprint, gross floor area and floor count of a mass, one floor every
        /// <paramref name="floorHeight"/> m (at least 2.5 m).</summary>
        public static void Measures(OrgMass m, double floorHeight, out double footprint, out double gfa, out int floors)
        {
            // Meshes the mass once and reuses it for every height sampled below.
            System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> solids = SolidQuads(m);
            gfa = 0; floors = 0;
            // The footprint is the absolute summed area of the plan cut 0.6 above zero, with no
            // minimum size.
            footprint = System.Math.Abs(SignedArea(PlanAt(solids, 0.6)));
            // Floor spacing is held to at least 2.5, whatever floorHeight is passed.
            double top = Top(m), step = System.Math.Max(2.5, floorHeight);
            // Samples levels 0.6, 0.6 + step, … while below top − 2. For example, top = 20 and
            // floorHeight = 4 samples 0.6, 4.6, 8.6, 12.6 and 16.6, giving five levels.
            for (double z = 0.6; z < top - 2; z += step)
            {
                double a = System.Math.Abs(SignedArea(PlanAt(solids, z)));
                // Only levels whose plan exceeds 20 square units count as floors and add to the
                // gross floor area; thinner cuts such as spires are ignored.
                if (a > 20) { gfa += a; floors++; }
            }
        }

        private static double SignedArea(System.Collections.Generic.List<System.Collections.Generic.List<Pt2>> loops)
        {
            // A plain sum of Area over the loops as given, with no reorientation.
            double s = 0; foreach (System.Collections.Generic.List<Pt2> l in loops) s += Area(l);
            return s;
        }

        /// <summary>Quads of every solid of a mass.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> Solids(OrgMass m)
        {
            // Same result as SolidQuads: every loft and revolve, with no filtering.
            return SolidQuads(m);
        }

        /// <summary>Quads of the solids of a mass: 2 = all pieces, 1 = only main material (no roofs),
        /// otherwise main and secondary material (no roofs).</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> Solids(OrgMass m, int parts)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<P3[]>> res = new System.Collections.Generic.List<System.Collections.Generic.List<P3[]>>();
            foreach (OrgLoft l in m.Lofts)
            {
                // parts 2 takes every loft. Otherwise roof lofts are skipped and Mat must be below
                // 2; parts 1 further narrows this to Mat 0. For example, a non-roof loft with Mat
                // 1 is kept for parts 0 but not for parts 1.
                if (parts == 2 || !l.Roof && l.Mat < 2 && (parts != 1 || l.Mat == 0))
                {
                    System.Collections.Generic.List<P3[]> q = new System.Collections.Generic.List<P3[]>();
                    LoftQuads(l, q, true);
                    res.Add(q);
                }
            }
            foreach (OrgRevolve r in m.Revolves)
            {
                // Revolves follow the same Mat rule, but have no Roof check.
                if (parts == 2 || r.Mat < 2 && (parts != 1 || r.Mat == 0))
                {
                    System.Collections.Generic.List<P3[]> q = new System.Collections.Generic.List<P3[]>();
                    RevolveQuads(r, q, 32);
                    res.Add(q);
                }
            }
            return res;
        }

        /// <summary>
        /// Shorthand that passes its arguments unchanged, in order, to the OrgOption constructor.
        /// It keeps each line of the spec table short.
        /// </summary>
        private static OrgOption O(string label, double min, double max, double def, int dec, double inc)
        {
            return new OrgOption(label, min, max, def, dec, inc);
        }

        // --- reference specs of the masses, mapped onto our controls ---
        private static void ReferenceSpecs(Action<OrgSpec> add)
        {
            // horizontal lenses on a glass base, a long arm sweeping up
            add(new OrgSpec { Kind = WorldOrganic.RisingArmHall, Name = "Flowing ribbon · Rising arm hall",
                Width = 260, Depth = 70, Height = 100,
                About = "A lens-shaped hall on a glazed base; its roof runs on into a long arm that sweeps up like a ski jump onto a leaning pylon. Oval skylights in the roof.",
                Opt = new[] {
                    O("Hall length (m)", 80, 280, 150, 0, 1), O("Hall width (m)", 30, 130, 62, 0, 1), O("Hall height (m)", 12, 70, 30, 0, 1),
                    O("Arm reach beyond the hall (m)", 30, 240, 105, 0, 1), O("Arm tip height (m)", 30, 240, 100, 0, 1), O("Arm width (m)", 6, 36, 15, 0, 1),
                    O("Skylight size (%)", 0, 100, 60, 0, 5), O("Glazed base height (m)", 0, 14, 5, 1, 0.5) },
                Count = O("Roof skylights", 0, 3, 2, 0, 1),
                BaseLabel = "Glass bridge under the arm", SkinLabel = "Lattice on the skylights",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Glass",
                MemberW = 0.3, MemberD = 0.4 });

            // several ribbon shells that each loop away and back
            add(new OrgSpec { Kind = WorldOrganic.LoopingRibbons, Name = "Flowing ribbon · Looping ribbon halls",
                Width = 420, Depth = 160, Height = 34,
                About = "A fluted shell hall from which a bundle of ribbons sweeps out, lifts over a courtyard in a long loop and comes back into the shell.",
                Opt = new[] {
                    O("Loop length (m)", 120, 520, 320, 0, 5), O("Loop width (m)", 50, 260, 120, 0, 5), O("Ribbon height (m)", 6, 40, 13, 0, 1),
                    O("Lift over the court (m)", 0, 60, 20, 0, 1), O("Shell hall size (m)", 40, 200, 140, 0, 1), O("Shell hall height (m)", 15, 70, 36, 0, 1),
                    O("Fluting of the shell (%)", 0, 100, 55, 0, 5), O("Banking of the ribbons (°)", 0, 60, 34, 0, 1) },
                Count = O("Ribbons side by side", 1, 10, 6, 0, 1),
                BaseLabel = "Glass halls under the ribbons", SkinLabel = "Ribs on the shell flutes",
                Material = "Pelvatra - Stainless Steel", SkinMaterial = "Pelvatra - White Composite",
                MemberW = 0.35, MemberD = 0.5 });

            // several wings off one crown
            add(new OrgSpec { Kind = WorldOrganic.StarWingRoof, Name = "Parametric fluid · Three-wing star roof",
                Width = 260, Depth = 200, Height = 26,
                About = "One flowing roof that rises to a crown and runs out in long tapering wings to the ground, with large oval openings glazed into it.",
                Opt = new[] {
                    O("Crown height (m)", 8, 70, 26, 0, 1), O("Longest wing (m)", 40, 260, 150, 0, 1), O("Other wings (m)", 20, 180, 85, 0, 1),
                    O("Body width (m)", 20, 120, 54, 0, 1), O("Wing curve (°)", -45, 45, 18, 0, 1), O("Wing tips: sharp ↔ round (%)", 0, 100, 20, 0, 5),
                    O("Large opening (%)", 0, 100, 65, 0, 5), O("Wing slope: straight ↔ hollow (%)", 0, 100, 55, 0, 5) },
                Count = O("Wings", 2, 6, 3, 0, 1), BaseLabel = null, SkinLabel = "Triangle lattice on the openings",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal",
                MemberW = 0.25, MemberD = 0.35 });

            // curving petal shells radiating around a glass spine, each dipping into a round opening
            add(new OrgSpec { Kind = WorldOrganic.RadialPetalHall, Name = "Parametric fluid · Radial petal hall",
                Width = 220, Depth = 160, Height = 24,
                About = "Fluted petal shells on both sides of a glass spine, each curling up at its rim and dipping into a large oculus; a glass funnel at the front.",
                Opt = new[] {
                    O("Petal length (m)", 30, 160, 78, 0, 1), O("Petal width (m)", 20, 120, 60, 0, 1), O("Rim height (m)", 8, 60, 24, 0, 1),
                    O("Oculus size (%)", 0, 70, 45, 0, 1), O("Rim curl (%)", 0, 100, 65, 0, 5), O("Spine width (m)", 0, 40, 12, 0, 1),
                    O("Fan of the petals (°)", 20, 170, 120, 0, 5), O("Pinch towards the spine (%)", 0, 90, 55, 0, 5) },
                Count = O("Petals", 2, 10, 6, 0, 1),
                BaseLabel = "Glass spine and front funnel", SkinLabel = "Ribs along the petals",
                Material = "Pelvatra - Stainless Steel", SkinMaterial = "Pelvatra - Charcoal Metal",
                MemberW = 0.25, MemberD = 0.3 });

            // legs that zigzag, each a stack of rounded layers that step back as terraces on one side over a glass core
            add(new OrgSpec { Kind = WorldOrganic.ZigzagRibbon, Name = "Layered organic · Zigzag layered ribbon",
                Width = 300, Depth = 140, Height = 28,
                About = "A long building that zigzags with rounded bends; its body is a stack of rounded layers that step back as terraces on one side over a glass core.",
                Opt = new[] {
                    O("Leg length (m)", 30, 300, 150, 0, 5), O("Bend angle (°)", 30, 170, 58, 0, 2), O("Width (m)", 10, 60, 26, 0, 1), O("Height (m)", 6, 80, 28, 0, 1),
                    O("Layers", 2, 8, 5, 0, 1), O("Terrace step (m)", 0, 8, 3.4, 1, 0.1), O("Corner roundness (m)", 5, 150, 22, 0, 1), O("Rise towards the end (%)", 0, 150, 45, 0, 5) },
                Count = O("Legs", 2, 6, 3, 0, 1),
                BaseLabel = "Glass core between the layers", SkinLabel = "Fins along the smooth side",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Glass",
                MemberW = 0.25, MemberD = 0.9 });

            // blended volumes that meet and overlap, each a stack of white floor bands over set-back glass
            add(new OrgSpec { Kind = WorldOrganic.LayeredCluster, Name = "Layered organic · Soft layered cluster",
                Width = 160, Depth = 130, Height = 17,
                About = "Soft-cornered volumes that meet and overlap, each a stack of white floor bands over set-back glass, some around a courtyard.",
                Opt = new[] {
                    O("Floors (tallest)", 1, 12, 4, 0, 1), O("Floor height (m)", 2.8, 7, 4.2, 1, 0.1), O("Slab band (m)", 0.3, 2.5, 1, 1, 0.1),
                    O("Glass set back (m)", 0.3, 5, 1.6, 1, 0.1), O("Courtyard size (%)", 0, 60, 28, 0, 1), O("Volume size (m)", 20, 120, 46, 0, 1),
                    O("Spacing (m)", -20, 60, 6, 0, 1), O("Roundness (%)", 0, 100, 70, 0, 5) },
                Count = O("Volumes", 2, 6, 4, 0, 1), BaseLabel = "Ground floor set further back", SkinLabel = null, UsesSeed = true,
                Material = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - Glass" });

            // twisting curved petals swelling to the top, in rings around a glass core
            add(new OrgSpec { Kind = WorldOrganic.OnionPavilion, Name = "Petal · Onion petal pavilion",
                Width = 30, Depth = 30, Height = 20,
                About = "Pointed curved shells like the layers of an onion, standing in rings around a glass core: they swell, turn and close to their tips.",
                Opt = new[] {
                    O("Height (m)", 6, 60, 20, 0, 1), O("Diameter (m)", 8, 80, 28, 0, 1), O("Rings of petals", 1, 3, 2, 0, 1),
                    O("Twist (°)", -120, 120, 30, 0, 5), O("Petal width (°)", 10, 90, 44, 0, 1), O("Petal thickness (m)", 0.15, 2, 0.4, 2, 0.05),
                    O("Onion bulge (%)", 0, 100, 55, 0, 5), O("Tips flare out (%)", 0, 100, 25, 0, 5) },
                Count = O("Petals in each ring", 3, 16, 7, 0, 1), BaseLabel = "Glass core inside", SkinLabel = null,
                Material = "Pelvatra - White Composite", BaseMaterial = "Pelvatra - Glass" });

            // a low lobed shell stepped by rippled terraces down into a central funnel
            add(new OrgSpec { Kind = WorldOrganic.TrefoilShell, Name = "Sculptural pavilion · Rippled trefoil shell",
                Width = 120, Depth = 120, Height = 15,
                About = "A low shell of three lobes with thin upturned edges; its roof steps down in rippled terraces into a central funnel lit from inside.",
                Opt = new[] {
                    O("Diameter (m)", 40, 260, 120, 0, 1), O("Crest height (m)", 4, 40, 14, 0, 1), O("Lobe depth (%)", 0, 80, 58, 0, 5),
                    O("Terraces", 1, 8, 5, 0, 1), O("Funnel size (%)", 5, 50, 18, 0, 1), O("Edge thickness (m)", 0.3, 4, 0.9, 1, 0.1),
                    O("Upturned edges (m)", 0, 10, 2.5, 1, 0.5), O("Swirl of the lobes (°)", -60, 60, 20, 0, 5) },
                Count = O("Lobes", 2, 7, 3, 0, 1),
                BaseLabel = "Glass skirt, steps and core", SkinLabel = "Lines along the terraces",
                Material = "Pelvatra - White Composite", SkinMaterial = "Pelvatra - Charcoal Metal", BaseMaterial = "Pelvatra - Glass",
                MemberW = 0.12, MemberD = 0.12 });
        }

        // --- section curves: closed centripetal Catmull-Rom curves through the controls ---
        private static P3 CR(P3 p0, P3 p1, P3 p2, P3 p3, double t)
        {
            // Knot spacing is the square root of the Len of each span (centripetal
            // parameterisation). The 1e-6 floor keeps coincident points from causing a division by
            // zero below.
            Func<P3, P3, double> tj = (a, b) => Math.Max(1e-6, Math.Sqrt((b - a).Len));
            double t0 = 0, t1 = t0 + tj(p0, p1), t2 = t1 + tj(p1, p2), t3 = t2 + tj(p2, p3);
            // Maps t in [0, 1] onto the middle knot span, so the curve runs from p1 (t = 0) to p2
            // (t = 1).
            double tt = t1 + (t2 - t1) * t;
            // Evaluates the curve by three rounds of linear blends between knot-weighted points.
            P3 A1 = p0 * ((t1 - tt) / (t1 - t0)) + p1 * ((tt - t0) / (t1 - t0));
            P3 A2 = p1 * ((t2 - tt) / (t2 - t1)) + p2 * ((tt - t1) / (t2 - t1));
            P3 A3 = p2 * ((t3 - tt) / (t3 - t2)) + p3 * ((tt - t2) / (t3 - t2));
            P3 B1 = A1 * ((t2 - tt) / (t2 - t0)) + A2 * ((tt - t0) / (t2 - t0));
            P3 B2 = A2 * ((t3 - tt) / (t3 - t1)) + A3 * ((tt - t1) / (t3 - t1));
            return B1 * ((t2 - tt) / (t2 - t1)) + B2 * ((tt - t1) / (t2 - t1));
        }

        /// <summary>
        /// Produces n × perSeg points, one run of perSeg samples per control, each from that
        /// control towards the next. For example, 4 controls and perSeg = 10 give 40 points.
        /// </summary>
        private static List<P3> ClosedCurve(List<P3> ctrl, int perSeg)
        {
            int n = ctrl.Count;
            List<P3> o = new List<P3>(n * perSeg);
            for (int i = 0; i < n; i++)
            {
                P3 p0 = ctrl[(i - 1 + n) % n], p1 = ctrl[i], p2 = ctrl[(i + 1) % n], p3 = ctrl[(i + 2) % n];
                // t stops short of 1, so each segment's end point is not repeated as the next
                // segment's start.
                for (int k = 0; k < perSeg; k++) o.Add(CR(p0, p1, p2, p3, (double)k / perSeg));
            }
            return o; // implicit closing segment p_{n-1} -> p_0 comes from the wrapping indices
        }

        // --- open Catmull-Rom curve over the controls, resampled at arc-length steps ---
        private static List<P3> OpenCurve(List<P3> ctrl, int n)
        {
            List<P3> dense = new List<P3>();
            int m = ctrl.Count;
            for (int s = 0; s + 1 < m; s++)
            {
                // At the open ends, a neighbour is mirrored through the end control (2·c0 − c1),
                // so the first and last spans have a tangent to follow.
                P3 p0 = s == 0 ? ctrl[0] * 2 - ctrl[1] : ctrl[s - 1];
                P3 p3 = s + 2 >= m ? ctrl[m - 1] * 2 - ctrl[m - 2] : ctrl[s + 2];
                // Each span gets 40 dense samples before resampling.
                for (int k = 0; k < 40; k++) dense.Add(CR(p0, ctrl[s], ctrl[s + 1], p3, k / 40.0));
            }
            // Adds the final control point, since the dense samples never reach t = 1.
            dense.Add(ctrl[m - 1]);
            return Resample(dense, n);
        }

        private static List<P3> Resample(List<P3> l, int n)
        {
            // acc[i] is the length of the polyline from its start to point i.
            double[] acc = new double[l.Count];
            for (int i = 1; i < l.Count; i++) acc[i] = acc[i - 1] + (l[i] - l[i - 1]).Len;
            double total = acc[l.Count - 1];
            List<P3> r = new List<P3>(n);
            int si = 0;
            for (int i = 0; i < n; i++)
            {
                // Targets are evenly spaced from 0 to the total length inclusive. For example,
                // total 10 and n = 5 give 0, 2.5, 5, 7.5 and 10.
                double d = total * i / (n - 1);
                while (si < l.Count - 2 && acc[si + 1] < d) si++;
                // si only moves forward, because the targets increase. A zero-length span falls
                // back to t = 0, and the clamp keeps each result on its segment.
                double span = acc[si + 1] - acc[si];
                double t = span > 1e-12 ? (d - acc[si]) / span : 0;
                r.Add(l[si] + (l[si + 1] - l[si]) * Cl(t, 0, 1));
            }
            return r;
        }

        // --- frame: section centre on the path, side = horizontal normal of the path ---
        private static void SideOf(List<P3> path, int i, out double nx, out double ny)
        {
            // The tangent is a central difference, clamped to one-sided differences at the two
            // ends of the path.
            P3 a = path[Math.Max(0, i - 1)], b = path[Math.Min(path.Count - 1, i + 1)];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // With no horizontal movement, such as a vertical path step, the side falls back to
            // +Y.
            if (len < 1e-9) { nx = 0; ny = 1; return; }
            // Rotates the plan tangent 90° anticlockwise. For example, a path heading +X gets side
            // (0, 1).
            nx = -dy / len; ny = dx / len;
        }

        /// <summary>
        /// Moves u along the horizontal side direction and v straight up.
        /// </summary>
        private static P3 Across(P3 c, double nx, double ny, double u, double v) { return V(c.X + nx * u, c.Y + ny * u, c.Z + v); }

        // --- one polar section: ellipse (a×b) with n-squircle radial control, centre (uc,zc) ---
        private static List<P3> RoundSection(P3 c, double nx, double ny, double uc, double zc, double a, double b, double e, int n)
        {
            List<P3> r = new List<P3>(n);
            for (int k = 0; k < n; k++)
            {
                // Points start at θ = 0, on the outer side at height zc, and run around the
                // section.
                double th = 2 * Math.PI * k / n, co = Math.Cos(th), si = Math.Sin(th);
                // The section lies in the vertical plane through c spanned by the side direction
                // and Z. uc offsets the centre sideways, while zc is an absolute height not added
                // to c.Z. The exponent is 2/e, so e = 2 gives exponent 1.
                r.Add(V(c.X + nx * (uc + SPow(co, 2 / e) * a), c.Y + ny * (uc + SPow(co, 2 / e) * a), zc + SPow(si, 2 / e) * b));
            }
            return r;
        }

        // --- lens: elliptical rings that shrink towards a lifted tip ---
        private static OrgLoft Lens(P3 c, P3 u, P3 n, double a, double b, double rise, int pts, int rings, int stage)
        {
            // Builds an orthonormal frame: n is the axis, u is projected square to it, and w = n ×
            // u.
            n = n.Unit; u = (u - n * Dot(u, n)).Unit; P3 w = Cross(n, u).Unit;
            OrgLoft lo = new OrgLoft { Mat = 1, Stage = stage };
            // rd is how far below the centre the first ring sits. For example, rise = 5 gives rd =
            // 4.
            double rd = Math.Max(0.6, rise * 0.8);
            for (int r = 0; r <= rings; r++)
            {
                double t = (double)r / rings;
                // Ring scale follows a quarter ellipse √(1 − t²), but never drops below 0.04. The
                // last ring is fixed at 0.04, so the tip stays a small ring rather than a point.
                double k = r == rings ? 0.04 : Math.Sqrt(Math.Max(0.0016, 1 - t * t));
                // Lift climbs from −rd at the base to +rise at the tip along a sine ease. With
                // rise = 5 it runs from −4 to 5.
                double lift = -rd + (rd + rise) * Math.Sin(t * Math.PI / 2);
                if (r == 0) { k = 1; lift = -rd; }
                List<P3> rr = new List<P3>(pts);
                for (int j = 0; j < pts; j++) { double th = 2 * Math.PI * j / pts; rr.Add(c + u * (Math.Cos(th) * a * k) + w * (Math.Sin(th) * b * k) + n * lift); }
                lo.Secs.Add(Ring(rr));
            }
            return lo;
        }

        // --- make a lens fit below the roof: trim tilt and size so the rims stay a safe distance
        // below it (a lens whose rim pokes through the roof looks like a bug). Returns false if
        // there is no room at all (thin roof edge). ---
        private static bool FitLens(P3 c, P3 u, ref P3 n, ref double a, ref double b, double maxDeg, double minZ)
        {
            // Any change made here to n, a and b reaches the caller by ref, even when the method
            // returns false.
            n = n.Unit;
            double hz = Math.Sqrt(n.X * n.X + n.Y * n.Y), limit = Math.Tan(maxDeg * Math.PI / 180);
            // Clamps the tilt of n from vertical to maxDeg. A too-steep or downward n keeps its
            // plan direction, rescaled so the horizontal-to-vertical ratio equals tan(maxDeg). For
            // example, with maxDeg = 45, (2, 0, 1) becomes (1, 0, 1) normalised.
            if (n.Z <= 1e-6 || hz / n.Z > limit) { double s = hz > 1e-9 ? limit / hz : 0; n = V(n.X * s, n.Y * s, 1).Unit; }
            P3 uu = (u - n * Dot(u, n)).Unit, ww = Cross(n, uu).Unit;
            // Estimates the lens's sink depth with the same rule as Lens, using a rise of max(0.8,
            // 0.16 × the smaller axis).
            double rd = Math.Max(0.6, 0.8 * Math.Max(0.8, Math.Min(a, b) * 0.16));
            // avail is the height of the lens's lowest centre point above minZ.
            double avail = c.Z - rd * n.Z - minZ;
            // radial is how far the rim ellipse dips below its centre, from the Z parts of both
            // in-plane axes.
            double radial = Math.Sqrt(a * uu.Z * a * uu.Z + b * ww.Z * b * ww.Z);
            if (avail <= 0) return false;
            // Scales both axes together, keeping their ratio, until the rim's dip fits the
            // available height.
            if (radial > avail) { double s = avail / radial; a *= s; b *= s; }
            // Lenses with either semi-axis under 2 are rejected as too small.
            return a >= 2.0 && b >= 2.0;
        }

        // --- shrink a section until every rim point sits a safe distance BELOW the roof surface
        //     (where the roof rises steeply the circle must pull back instead of poking through) ---
        private static bool SnugLens(Func<double, double, double> roofZ, P3 c, P3 u, P3 n, ref double a, ref double b, double tol)
        {
            n = n.Unit;
            P3 uu = (u - n * Dot(u, n)).Unit, ww = Cross(n, uu).Unit;
            // Shrinks at most ten times, and stops once either axis falls below 2.
            for (int iter = 0; iter < 10 && a >= 2 && b >= 2; iter++)
            {
                // Sink depth is recomputed for the current size each pass, so it shrinks along
                // with the lens.
                double rd = Math.Max(0.6, 0.8 * Math.Max(0.6, Math.Min(a, b) * 0.1));
                double worst = 0;
                // Tests 20 rim points evenly spaced around the ellipse.
                for (int j = 0; j < 20; j++)
                {
                    double th = 2 * Math.PI * j / 20;
                    // Each rim point is lowered by rd along the axis, matching how deep the lens
                    // base sits.
                    P3 rim = c + uu * (Math.Cos(th) * a) + ww * (Math.Sin(th) * b) - n * rd;
                    // worst is the highest any rim point rises above the roof. It starts at 0, so
                    // a rim wholly below the roof scores 0.
                    worst = Math.Max(worst, rim.Z - roofZ(rim.X, rim.Y));
                }
                // The allowed overshoot grows with size: tol plus 6% of the smaller axis. For
                // example, a = b = 10 allows tol + 0.6.
                if (worst <= tol + 0.06 * Math.Min(a, b)) return true;
                // Each failed pass shrinks both axes by 14%, so 10 becomes 8.6.
                a *= 0.86; b *= 0.86;
            }
            // After the last pass, the result is true whenever both axes are still at least 2; the
            // final shrunk size is not re-tested against the roof.
            return a >= 2 && b >= 2;
        }
    }
}
