/*
 * Builds classical corbel and bracket geometry from a fixed catalogue of recipes. Parts clamps the
 * catalogue index and the width, height and depth, then dispatches on the recipe's Kind to one
 * builder, which appends CorbelPart records to a shared list. Each part takes one of three forms:
 * Kind 0 is a closed 2D loop extruded between offsets A and B on a sketch plane ('S' side, 'F'
 * front, anything else plan); Kind 1 is a sweep stored as rings of 3D points; Kind 2 is a profile
 * revolved about an axis. Loops and profiles are stored as CRun runs that are split at corners and
 * marked smooth or straight. Build meshes the parts by Catmull-Rom smoothing and ear-clipped caps,
 * while Outline projects every part onto the side plane and unions the results with Clipper2.
 * World X runs across the width, Y runs out from the wall and Z runs up.
 */
namespace RevitParametricFacade.Core
{
    using System;
    using System.Collections.Generic;

    // Classical corbels and brackets: a catalogue of recipes. Each one is built from extruded,
    // swept and revolved parts for the caller, and as a single mesh for the preview.
    public static class CorbelModel
    {
        /// <summary>
        /// Entries are addressed by index: Label, Parts, Outline and Build all take that index, so
        /// inserting an entry renumbers every later one. Parts dispatches on each recipe's Kind and
        /// decorates by its Variant, and Label shows its Name.
        /// </summary>
        public static readonly CorbelRecipe[] Catalog =
        {
            new CorbelRecipe("Acanthus scroll console", 0, 1.45, 0.62, 0),
            new CorbelRecipe("Reverse scroll console", 1, 1.0, 0.75, 0),
            new CorbelRecipe("Tall S-scroll ancon with guttae", 0, 2.1, 0.50, 1),
            new CorbelRecipe("Reeded scroll console", 0, 1.50, 0.62, 2),
            new CorbelRecipe("Rosette scroll console", 0, 1.50, 0.66, 3),
            new CorbelRecipe("Double volute console", 2, 1.25, 0.66, 0),
            new CorbelRecipe("Block modillion with panel", 3, 0.75, 0.62, 0),
            new CorbelRecipe("Block modillion with leaf", 3, 0.80, 0.62, 1),
            new CorbelRecipe("Ogee corbel", 4, 1.0, 0.80, 0),
            new CorbelRecipe("Quarter-round corbel", 5, 1.0, 0.80, 0),
            new CorbelRecipe("Stepped corbel (three courses)", 6, 1.0, 0.80, 0),
            new CorbelRecipe("Gothic tiered corbel", 7, 1.3, 0.90, 0),
            new CorbelRecipe("Pendant corbel with turned drop", 8, 1.4, 0.80, 0),
            new CorbelRecipe("Triglyph corbel", 9, 1.3, 0.70, 0),
            new CorbelRecipe("Timber knee bracket", 10, 1.4, 0.35, 0),
            new CorbelRecipe("Art Deco stepped corbel", 11, 1.3, 0.75, 0),
        };

        public static string Label(int i)
        {
            // Numbering starts at one and uses two digits, so index 0 reads "Classic 01 · Acanthus
            // scroll console". Unlike Get, this does not clamp, so an index outside 0..15 throws
            // IndexOutOfRangeException.
            return "Classic " + (i + 1).ToString("00") + " · " + Catalog[i].Name;
        }

        static CorbelRecipe Get(int i)
        {
            // Clamps out-of-range indexes to the ends of the catalogue, so -3 gives entry 0 and 99
            // gives entry 15; Parts, Outline and Build therefore never fail on a bad index.
            return Catalog[Math.Max(0, Math.Min(Catalog.Length - 1, i))];
        }

        public static List<CorbelPart> Parts(int i, double W, double H, double D)
        {
            CorbelRecipe r = Get(i);
            // Floors the dimensions at 0.03 for width and depth and 0.05 for height, so zero or
            // negative sizes still give a small corbel instead of empty or inverted loops.
            W = Math.Max(0.03, W); H = Math.Max(0.05, H); D = Math.Max(0.03, D);
            var list = new List<CorbelPart>();
            // Kinds 4 to 6 share one builder and pass it a profile selector. Any Kind without a
            // case falls to the Art Deco builder.
            switch (r.Kind)
            {
                case 0: ScrollConsole(list, W, H, D, r.Variant, false); break;
                case 1: ScrollConsole(list, W, H, D, r.Variant, true); break;
                case 2: DoubleVolute(list, W, H, D); break;
                case 3: BlockModillion(list, W, H, D, r.Variant); break;
                case 4: ProfileCorbel(list, W, H, D, 0); break;
                case 5: ProfileCorbel(list, W, H, D, 1); break;
                case 6: ProfileCorbel(list, W, H, D, 2); break;
                case 7: Gothic(list, W, H, D); break;
                case 8: Pendant(list, W, H, D); break;
                case 9: Triglyph(list, W, H, D); break;
                case 10: Knee(list, W, H, D); break;
                default: Deco(list, W, H, D); break;
            }
            return list;
        }

        // Side silhouette (the D x H face): the largest piece of the union of all parts seen from
        // the side, with a simple wedge as fallback.
        public static List<Pt2> Outline(int i, double W, double H, double D)
        {
            // Each part becomes one closed polygon in side coordinates, with X the distance from
            // the wall and Y the height, whatever plane the part was built on.
            var subj = new Clipper2Lib.PathsD();
            foreach (CorbelPart p in Parts(i, W, H, D))
            {
                var path = new Clipper2Lib.PathD();
                // Side-plane extrusions already lie in side coordinates, so their flattened loop
                // is used as it is.
                if (p.Kind == 0 && p.Plane == 'S')
                {
                    foreach (Pt2 q in Flat(p.Loop))
                    {
                        path.Add(new Clipper2Lib.PointD(q.X, q.Y));
                    }
                }
                else if (p.Kind == 0 && p.Plane == 'F')
                {
                    // A front-plane loop's Y is height and its offsets A..B are depth, so it
                    // projects to a rectangle. Bounds gives the loop's height range with X set to
                    // 0 or 1, and that X is swapped for A or B.
                    foreach (Pt2 q in Bounds(Flat(p.Loop), true))
                    {
                        path.Add(new Clipper2Lib.PointD(q.X == 0 ? p.A : p.B, q.Y));
                    }
                }
                else if (p.Kind == 0 && p.Plane == 'P')
                {
                    // A plan loop's Y is depth and its offsets A..B are heights, so its projection
                    // is the rectangle spanning its depth range by A..B.
                    double lo = double.MaxValue, hi = double.MinValue;
                    foreach (Pt2 q in Flat(p.Loop))
                    {
                        lo = Math.Min(lo, q.Y); hi = Math.Max(hi, q.Y);
                    }
                    path.Add(new Clipper2Lib.PointD(lo, p.A)); path.Add(new Clipper2Lib.PointD(hi, p.A));
                    path.Add(new Clipper2Lib.PointD(hi, p.B)); path.Add(new Clipper2Lib.PointD(lo, p.B));
                }
                else if (p.Kind == 1)
                {
                    // For swept parts, every section point is projected to (Y, Z) and the set is
                    // replaced by its convex hull.
                    var pts = new List<Pt2>();
                    foreach (List<P3> sec in p.Secs)
                    {
                        foreach (P3 v in sec)
                        {
                            pts.Add(new Pt2(v.Y, v.Z));
                        }
                    }
                    foreach (Pt2 q in Hull(pts)) path.Add(new Clipper2Lib.PointD(q.X, q.Y));
                }
                else if (p.Kind == 2)
                {
                    // For revolved parts, each profile vertex is turned to four quarter-turn
                    // angles, and the hull of those side projections stands in for the solid's
                    // silhouette.
                    var pts = new List<Pt2>();
                    foreach (Pt2 arc in Flat(p.Prof))
                    {
                        foreach (double a in new[] { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 })
                        {
                            P3 w = Rev(p, arc, a);
                            pts.Add(new Pt2(w.Y, w.Z));
                        }
                    }
                    foreach (Pt2 q in Hull(pts)) path.Add(new Clipper2Lib.PointD(q.X, q.Y));
                }
                // Projections with fewer than three points enclose no area and are skipped.
                if (path.Count >= 3)
                {
                    // All paths are brought to one winding. Under the NonZero rule, two
                    // overlapping paths wound in opposite directions sum to zero winding and would
                    // leave a hole.
                    if (Clipper2Lib.Clipper.Area(path) < 0)
                    {
                        path.Reverse();
                    }
                    subj.Add(path);
                }
            }
            // Precision 6 rounds coordinates to six decimal places inside Clipper. The loop that
            // follows keeps only the largest-area result, so pieces detached from the main body
            // are dropped, along with any holes.
            var un = Clipper2Lib.Clipper.Union(subj, null, Clipper2Lib.FillRule.NonZero, 6);
            Clipper2Lib.PathD best = null;
            double bestA = 0;
            foreach (Clipper2Lib.PathD q in un)
            {
                double ar = Math.Abs(Clipper2Lib.Clipper.Area(q));
                if (ar > bestA)
                {
                    bestA = ar;
                    best = q;
                }
            }
            var o = new List<Pt2>();
            if (best != null)
            {
                foreach (Clipper2Lib.PointD q in best)
                {
                    // Points behind the wall plane, such as those from a hull around a revolved
                    // part, are pushed back onto it.
                    o.Add(new Pt2(Math.Max(0, q.x), q.y));
                }
            }
            if (o.Count < 3)
            {
                // This fallback is used when nothing usable was unioned: a wedge from the wall
                // foot to the front at 80% of the height. For example, D = 0.5 and H = 1 give
                // (0,0), (0.5,0.8), (0.5,1), (0,1).
                o = new List<Pt2> { new Pt2(0, 0), new Pt2(D, H * 0.8), new Pt2(D, H), new Pt2(0, H) };
            }
            // Whichever path was chosen, it is returned with non-negative SignedArea.
            if (SketchModel.SignedArea(o) < 0)
            {
                o.Reverse();
            }
            return o;
        }

        // Scroll console: a side profile running along an S-curve between an upper and a lower
        // volute eye, united with both eye discs. The core is narrower than the full width; the
        // eye discs fill out the sides, and each face carries a coiled band and a small boss per
        // eye. By variant the curve gets a leaf, reeds or a rosette, and guttae hang under the foot.
        static void ScrollConsole(List<CorbelPart> l, double W, double H, double D, int variant, bool reverse)
        {
            // The reverse console gets a deeper cap, 14% of H rather than 11%. Everything below
            // the cap is the body that the scrolls are fitted into.
            double cap = H * (reverse ? 0.14 : 0.11), body = H - cap;
            Cap(l, W, H, cap, D, true);
            double a1, a2, r2;
            Pt2 C1, C2;
            if (!reverse)
            {
                // In the normal scroll, the large eye sits at the top front and a smaller eye, 62%
                // of its radius, sits near the foot by the wall. For example, W = 0.3, H = 1, D =
                // 0.5 give cap 0.11, body 0.89, a1 = min(0.12, 0.178) = 0.12, a2 = 0.0744, C1 =
                // (0.38, 0.7676) and C2 = (0.1116, 0.0781).
                a1 = Math.Min(D * 0.24, body * 0.2); a2 = a1 * 0.62;
                C1 = new Pt2(D - a1, body - a1 * 1.02); C2 = new Pt2(a2 * 1.5, a2 * 1.05);
                r2 = a2;
            }
            else
            {
                // In the reverse scroll, a small eye sits at the top front and the larger eye sits
                // near the foot, also set toward the front.
                r2 = Math.Min(D * 0.17, body * 0.2);
                C2 = new Pt2(D - r2 * 1.05, body - r2 * 1.10);
                a1 = Math.Min(D * 0.30, body * 0.36);
                C1 = new Pt2(D - a1 * 1.25, a1 * 1.02);
            }
            // From here on, A1/r1 is always the upper eye and A2/rr2 the lower one, whichever
            // scroll type this is, so the curve and decoration below need no more branching.
            Pt2 A1 = reverse ? C2 : C1, A2 = reverse ? C1 : C2;
            double r1 = reverse ? r2 : a1, rr2 = reverse ? a1 : r2;
            var spiral = new List<Pt2>();
            const int m = 40;
            // The S-curve runs from just under the upper eye (P0) to the front-upper side of the
            // lower eye (P1).
            Pt2 P0 = new Pt2(A1.X - r1 * 0.15, A1.Y - r1 * 0.98), P1 = new Pt2(A2.X + rr2 * 0.95, A2.Y + rr2 * 0.30);
            for (int k = 0; k <= m; k++)
            {
                // X eases in and out with smoothstep while Y moves linearly. The sine term pulls
                // the middle of the curve toward the wall by 12% of the X span; with the example
                // above (P0.X ≈ 0.362, P1.X ≈ 0.182), t = 0.5 is pulled in by about 0.022.
                double t = (double)k / m, smooth = t * t * (3 - 2 * t);
                double x = P0.X + (P1.X - P0.X) * smooth - Math.Sin(Math.PI * t) * (P0.X - P1.X) * 0.12;
                double y = P0.Y + (P1.Y - P0.Y) * t;
                spiral.Add(new Pt2(x, y));
            }
            // This is the body polygon. It runs along the floor from the wall to below the lower
            // eye, then up the S-curve backwards (lower end first) to the upper eye. It then goes
            // up to the body top above that eye and back to the wall.
            var back = new List<Pt2> { new Pt2(0, 0), new Pt2(Math.Max(A2.X, rr2 * 0.5), 0) };
            for (int k = spiral.Count - 1; k >= 0; k--)
            {
                back.Add(spiral[k]);
            }
            back.Add(new Pt2(A1.X, body));
            back.Add(new Pt2(0, body));
            // The eye discs are unioned in so the volutes bulge past the curve. Clipping to x ≥ 0
            // and to heights 0..body keeps them from poking behind the wall, below the foot or
            // into the cap.
            var union = Union(new[] { back, Circle(A1, r1, 72), Circle(A2, rr2, 60) });
            union = Clip(union, 0, double.MaxValue, 0, body);
            // The core is 78% of the full width, and the strips left at each side hold only the
            // eye discs.
            double Dh = W * 0.78;
            l.Add(Extrude('S', union, -Dh / 2, Dh / 2));
            // Flanks at each side overlap the core by 0.0005, so the solids interpenetrate rather
            // than meet on a shared face.
            foreach (List<Pt2> piece in Pieces(Clip(Union(new[] { Circle(A1, r1, 72), Circle(A2, rr2, 60) }), 0, double.MaxValue, 0, body), A1, A2, r1, rr2))
            {
                l.Add(Extrude('S', piece, -W / 2, -Dh / 2 + 0.0005));
                l.Add(Extrude('S', piece, Dh / 2 - 0.0005, W / 2));
            }
            // Coil bands stand proud of each side face by band, which is the larger of 0.004 and
            // 3.5% of W.
            double band = Math.Max(0.004, W * 0.035);
            // Each entry packs an eye centre with a Pt2 that holds the eye's radius and a winding
            // sign. The two eyes wind in opposite directions, and the reverse scroll swaps them.
            var eyes = new[] { new[] { A1, new Pt2(r1, reverse ? 1 : -1) }, new[] { A2, new Pt2(rr2, reverse ? -1 : 1) } };
            foreach (Pt2[] eye in eyes)
            {
                // The coil starts at 94% of the eye radius and makes 1.75 turns inward.
                List<Pt2> loop = Coil(eye[0], eye[1].X * 0.94, eye[1].Y > 0, 1.75);
                l.Add(Extrude('S', loop, W / 2 - 0.0005, W / 2 + band));
                l.Add(Extrude('S', loop, -W / 2 - band, -W / 2 + 0.0005));
                // A small boss is turned about the X axis at each eye centre on the side face. On
                // the -W/2 face, flipping negates the axial height, so both bosses grow outward.
                l.Add(Revolve(new List<Pt2> { new Pt2(0, 0), new Pt2(eye[1].X * 0.2, 0), new Pt2(eye[1].X * 0.17, band * 0.8), new Pt2(eye[1].X * 0.10, band * 1.25), new Pt2(0, band * 1.35) }, new P3(W / 2, eye[0].X, eye[0].Y), 'x', true, false));
                l.Add(Revolve(new List<Pt2> { new Pt2(0, 0), new Pt2(eye[1].X * 0.2, 0), new Pt2(eye[1].X * 0.17, band * 0.8), new Pt2(eye[1].X * 0.10, band * 1.25), new Pt2(0, band * 1.35) }, new P3(-W / 2, eye[0].X, eye[0].Y), 'x', true, true));
            }
            // The leaf and reed path runs along the S-curve from its lower end up to the upper
            // eye.
            var leafPath = new List<Pt2>(spiral);
            leafPath.Reverse();
            if (variant == 2)
            {
                // The reed count follows the core width, with at least three. For W = 0.3: Dh =
                // 0.234, pitch = max(0.012, 0.039) = 0.039, n = 6, and the reed radius is 0.234/6
                // × 0.42 ≈ 0.0164; reeds are centred at equal spacing across the core.
                int n = Math.Max(3, (int)Math.Round(Dh / Math.Max(0.012, W * 0.13)));
                double rr = (Dh / n) * 0.42;
                for (int k = 0; k < n; k++)
                {
                    l.Add(Reed(leafPath, -Dh / 2 + Dh * (k + 0.5) / n, rr, 0.06, 0.94));
                }
            }
            else if (!reverse)
            {
                // Normal scrolls without reeds get a leaf spanning 94% of the core width. With a
                // rosette, the leaf stops at 72% of the path so the upper eye stays clear. Reverse
                // scrolls without reeds get no leaf.
                l.Add(Leaf(leafPath, Dh * 0.94, Math.Max(0.004, Math.Min(W, D) * 0.10), 0.04, variant == 3 ? 0.72 : 0.97));
            }
            if (variant == 3)
            {
                // The rosette faces forward (axis 'y') on the front of the upper eye, 98% of the
                // eye radius out from its centre.
                l.Add(Rosette(new P3(0, A1.X + r1 * 0.98, A1.Y), r1 * 0.55, Math.Max(0.004, r1 * 0.22), 'y'));
            }
            if (variant == 1)
            {
                // The guttae are three small cones at X = -0.28W, 0 and +0.28W under the lower
                // eye. They are flipped so they hang below the foot from just above z = 0.
                int n = 3;
                double rr = Math.Min(W / 10, D * 0.06);
                for (int k = 0; k < n; k++)
                {
                    l.Add(Revolve(new List<Pt2> { new Pt2(0, 0), new Pt2(rr, 0), new Pt2(rr * 0.75, rr * 2), new Pt2(0, rr * 2) }, new P3(-W * 0.28 + W * 0.28 * k, A2.X, 0.0005), 'z', false, true));
                }
            }
        }

        /// <summary>
        /// Union keeps only its largest piece. So when the eye discs do not touch (centre distance
        /// greater than r1 + r2), each disc is returned by itself to keep the smaller one;
        /// otherwise the clipped union is passed on as one piece.
        /// </summary>
        static List<List<Pt2>> Pieces(List<Pt2> union, Pt2 c1, Pt2 c2, double r1, double r2)
        {
            if (SketchModel.Dist(c1, c2) <= r1 + r2)
            {
                return new List<List<Pt2>> { union };
            }
            return new List<List<Pt2>> { Circle(c1, r1, 72), Circle(c2, r2, 60) };
        }

        // Double volute: two equal eyes, one near the top front and one near the foot, joined by a
        // straight web; the eye discs run full width, each face gets a coiled band per eye, and a
        // leaf lies along the web.
        static void DoubleVolute(List<CorbelPart> l, double W, double H, double D)
        {
            double cap = H * 0.12, body = H - cap;
            Cap(l, W, H, cap, D, true);
            // Both eyes share radius a. For example, D = 0.5 and body = 0.88 give a = min(0.13,
            // 0.211) = 0.13.
            double a = Math.Min(D * 0.26, body * 0.24);
            var C1 = new Pt2(D - a, body - a * 1.05);
            var C2 = new Pt2(D * 0.62 - a * 0.3, a * 1.02);
            // The web polygon runs from the wall along the floor and out past the lower eye. It
            // then goes diagonally up to just below-left of the upper eye, up to the body top and
            // back to the wall. The discs are unioned onto it and the result is clipped as in the
            // scroll console.
            var mid = new List<Pt2> { new Pt2(0, 0), new Pt2(C2.X, 0), new Pt2(C2.X + a, C2.Y), new Pt2(C1.X - a * 0.3, C1.Y - a * 0.9), new Pt2(C1.X, body), new Pt2(0, body) };
            var body8 = Clip(Union(new[] { mid, Circle(C1, a, 72), Circle(C2, a, 72) }), 0, double.MaxValue, 0, body);
            double Dh = W * 0.80;
            l.Add(Extrude('S', body8, -Dh / 2, Dh / 2));
            foreach (Pt2 c in new[] { C1, C2 })
            {
                l.Add(Extrude('S', Circle(c, a, 72), -W / 2, -Dh / 2 + 0.0005));
                l.Add(Extrude('S', Circle(c, a, 72), Dh / 2 - 0.0005, W / 2));
                double band = Math.Max(0.004, W * 0.035);
                // Eyes in the lower half wind counter-clockwise and eyes in the upper half wind
                // clockwise, so the pair curl opposite ways, with two turns each.
                List<Pt2> loop = Coil(c, a * 0.94, !(c.Y > body / 2), 2.0);
                l.Add(Extrude('S', loop, W / 2 - 0.0005, W / 2 + band));
                l.Add(Extrude('S', loop, -W / 2 - band, -W / 2 + 0.0005));
            }
            var lp = new List<Pt2>();
            // This samples 31 points on the straight line from the web's upper corner to its lower
            // one. The leaf follows this line downward and spans 70% of the core width.
            for (int k = 0; k <= 30; k++)
            {
                double t = k / 30.0;
                lp.Add(new Pt2(C1.X - a * 0.3 + (C2.X + a - (C1.X - a * 0.3)) * t, C1.Y - a * 0.9 + (C2.Y - (C1.Y - a * 0.9)) * t));
            }
            l.Add(Leaf(lp, Dh * 0.70, Math.Max(0.004, Math.Min(W, D) * 0.06), 0.05, 0.95));
        }

        // Block modillion: a full-width block with a rounded lower front edge; its front face
        // carries either a sunk-panel frame with a rosette, or a leaf running down the face.
        static void BlockModillion(List<CorbelPart> l, double W, double H, double D, int variant)
        {
            double cap = H * 0.2, body = H - cap;
            Cap(l, W, H, cap, D, false);
            var bf = new List<Pt2> { new Pt2(0, 0) };
            // The corner radius is 18% of the smaller of body height and depth. The arc points
            // trace the quarter circle centred at (D - r, r), from straight down toward straight
            // forward, leaving out both ends, which are added explicitly.
            double r = Math.Min(body, D) * 0.18;
            bf.Add(new Pt2(D - r, 0));
            for (int k = 1; k < 10; k++)
            {
                double ang = -Math.PI / 2 + (Math.PI / 2) * k / 10.0;
                bf.Add(new Pt2(D - r + r * Math.Cos(ang), r + r * Math.Sin(ang)));
            }
            bf.Add(new Pt2(D, r));
            bf.Add(new Pt2(D, body));
            bf.Add(new Pt2(0, body));
            l.Add(Extrude('S', bf, -W / 2, W / 2));
            // inset sets the panel margins, and band sets the relief height of the frame and
            // rosette.
            double inset = Math.Min(W, body) * 0.14, band = Math.Max(0.003, Math.Min(W, D) * 0.04);
            if (variant == 0)
            {
                // The outer rectangle covers nearly the whole face above the rounded edge, and the
                // inner one is inset further. Frame cuts the gap between them into four bars, so
                // each extrusion is a simple loop with no hole.
                var outer = Rect(-W / 2 + inset * 0.5, r + inset * 0.3, W / 2 - inset * 0.5, body - inset * 0.4);
                var inner = Rect(-W / 2 + inset * 1.4, r + inset * 1.2, W / 2 - inset * 1.4, body - inset * 1.3);
                foreach (var pc in Frame(outer, inner))
                {
                    // The bars sit on the front plane and stand from just inside the face (D -
                    // 0.0005) to band proud of it.
                    l.Add(Extrude('F', pc, D - 0.0005, D + band));
                }
                // The rosette is centred on the panel, midway between the rounded edge and the
                // body top.
                l.Add(Rosette(new P3(0, D + band * 0.5, (r + body) / 2), Math.Min(W, body) * 0.22, band * 1.6, 'y'));
            }
            else
            {
                var lp = new List<Pt2>();
                for (int k = 0; k <= 20; k++)
                {
                    // For variant 1, this builds a vertical line on the front face, top first,
                    // from just under the body top down to where the rounded edge starts; the leaf
                    // follows it.
                    lp.Add(new Pt2(D, body - inset * 0.5 - (body - inset * 0.5 - r) * k / 20.0));
                }
                l.Add(Leaf(lp, W * 0.72, band * 1.6, 0, 1));
            }
        }

        /// <summary>
        /// Builds an ogee (kind 0), quarter-round (1) or stepped (2) side profile and extrudes it
        /// to full width. The first two get an ovolo cap and the stepped one gets a bevelled cap.
        /// </summary>
        static void ProfileCorbel(List<CorbelPart> l, double W, double H, double D, int kind)
        {
            double cap = H * 0.14, body = H - cap;
            var prof = new List<Pt2> { new Pt2(0, 0) };
            switch (kind)
            {
                case 0:
                    prof.Add(new Pt2(D * 0.12, 0));
                    for (int i = 0; i <= 36; i++)
                    {
                        // Two half-sines meet at s = 0.5 with value 0.5, giving an S-shaped
                        // projection from 0.12D out to D over 92% of the body height. For example,
                        // s = 0.25 gives 0.12D + 0.88D × 0.354 ≈ 0.43D at 0.23 × body. The first
                        // sample repeats the previous point, and Extrude's Dedupe removes it.
                        double s = i / 36.0, f = D * 0.12 + D * 0.88 * (s < 0.5 ? 0.5 * Math.Sin(Math.PI * s) : 1 - 0.5 * Math.Sin(Math.PI * s));
                        prof.Add(new Pt2(f, body * 0.92 * s));
                    }
                    prof.Add(new Pt2(D, body));
                    break;
                case 1:
                    prof.Add(new Pt2(D * 0.08, 0));
                    for (int i = 0; i <= 30; i++)
                    {
                        double a = (Math.PI / 2) * i / 30.0;
                        // This is a quarter ellipse from (0.08D, 0) to (D, 0.92 × body). Here too
                        // the first sample repeats the point before it and is removed by Dedupe.
                        prof.Add(new Pt2(D * 0.08 + D * 0.92 * Math.Sin(a), body * 0.92 * (1 - Math.Cos(a))));
                    }
                    prof.Add(new Pt2(D, body));
                    break;
                default:
                    // There are three courses, each a third of the body high, with front faces at
                    // 0.45D, 0.725D and D, so the profile steps outward going up. t chamfers the
                    // front corner at the bottom of each course.
                    double t = Math.Min(D, body) * 0.04;
                    for (int i = 0; i < 3; i++)
                    {
                        double x = D * (0.45 + 0.275 * i), yTop = body * i / 3.0, yBot = body * (i + 1) / 3.0;
                        prof.Add(new Pt2(x - t, yTop)); prof.Add(new Pt2(x, yTop + t)); prof.Add(new Pt2(x, yBot));
                    }
                    break;
            }
            prof.Add(new Pt2(0, body));
            if (kind == 2)
            {
                prof = Dedupe(prof);
            }
            l.Add(Extrude('S', prof, -W / 2, W / 2));
            Cap(l, W, H, cap, D, kind != 2);
        }

        static void Gothic(List<CorbelPart> l, double W, double H, double D)
        {
            double cap = H * 0.12, body = H - cap;
            Cap(l, W, H, cap, D, true);
            const int n = 4;
            double baseTop = body;
            for (int k = 0; k < n; k++)
            {
                // The tiers shrink to 100%, 80%, 60% and 40% of W and D. Their heights, 26%, 26%,
                // 26% and 22% of the body, add up to the full body, so baseTop ends at about zero.
                double f = 1.0 - 0.2 * k, h = body * (k == n - 1 ? 0.22 : 0.26);
                double w = W * f, dep = D * f, top = baseTop - h;
                // ch chamfers the two front corners of each plan, at 18% of the plan's smaller
                // dimension.
                double ch = Math.Min(w, dep) * 0.18;
                var front = new List<Pt2>
                {
                    new Pt2(-w / 2, 0), new Pt2(w / 2, 0), new Pt2(w / 2, dep - ch), new Pt2(w / 2 - ch, dep),
                    new Pt2(-w / 2 + ch, dep), new Pt2(-w / 2, dep - ch)
                };
                // Plan extrusions run vertically between two heights. Every tier except the first
                // reaches 0.0005 up into the tier above it.
                l.Add(Extrude('P', front, top, baseTop + (k == 0 ? 0 : 0.0005)));
                baseTop = top;
            }
            // With Parts' floors, rb is at least 0.006, so 1.45 × rb always exceeds 0.001. Since
            // baseTop ends near zero, the boss base is therefore clamped to z = 0 and the boss
            // rises 1.45 × rb into the lowest tier.
            double rb = Math.Min(W, D) * 0.20;
            l.Add(Revolve(new List<Pt2> { new Pt2(0, 0), new Pt2(rb * 0.5, 0), new Pt2(rb, rb * 0.5), new Pt2(rb * 0.75, rb * 1.1), new Pt2(rb * 0.3, rb * 1.4), new Pt2(0, rb * 1.45) }, new P3(0, D * 0.4 * 0.6 + 0.0005, Math.Max(0, baseTop - rb * 1.45 + 0.001)), 'z', false, false));
        }

        // Pendant corbel: an upper block with a rounded lower front edge, a curved fillet from the
        // block down to the wall foot, and a turned drop revolved below the block.
        static void Pendant(List<CorbelPart> l, double W, double H, double D)
        {
            // The block occupies the top 48% of the body. Below it, the fillet and the drop fill
            // the remaining height down to z = 0.
            double cap = H * 0.14, body = H - cap, dropLen = body * 0.48;
            Cap(l, W, H, cap, D, true);
            // The block's side profile runs from the wall along the block's underside to where a
            // rounded front edge of radius 0.12D begins, then up the front to the body top.
            var bf = new List<Pt2> { new Pt2(0, body - dropLen), new Pt2(D * 0.88, body - dropLen) };
            for (int k = 1; k < 12; k++)
            {
                double a = -Math.PI / 2 + (Math.PI / 2) * k / 12.0;
                bf.Add(new Pt2(D * 0.88 + D * 0.12 * Math.Cos(a), body - dropLen + D * 0.12 + D * 0.12 * Math.Sin(a)));
            }
            bf.Add(new Pt2(D, body - dropLen + D * 0.12));
            bf.Add(new Pt2(D, body));
            bf.Add(new Pt2(0, body));
            l.Add(Extrude('S', bf, -W / 2, W / 2));
            // The fillet starts at the wall foot and follows a quarter-ellipse curve up to meet
            // the block's underside at 0.54D. It closes back to the wall 0.0005 inside the block
            // and is 64% of W wide.
            var fill = new List<Pt2> { new Pt2(0, 0), new Pt2(D * 0.12, 0) };
            for (int k = 0; k <= 20; k++)
            {
                double t = k / 20.0;
                fill.Add(new Pt2(D * 0.12 + D * 0.42 * (1 - Math.Cos(Math.PI / 2 * t)), (body - dropLen) * Math.Sin(Math.PI / 2 * t)));
            }
            fill.Add(new Pt2(0, body - dropLen + 0.0005));
            l.Add(Extrude('S', Dedupe(fill), -W * 0.32, W * 0.32));
            // The drop profile's radii are fractions of rb and its heights are fractions of
            // shaftTop. The drop therefore spans from z = 0.0005 up to the block's underside at
            // depth 0.6D, and it is widest (radius rb) from 92% to 100% of that height.
            double rb = Math.Min(W, D) * 0.3, shaftTop = body - dropLen;
            var drop = new List<Pt2> { new Pt2(0, 0), new Pt2(rb * 0.18, 0) };
            foreach (double[] p in new[] { new double[] { 0.20, 0.02 }, new double[] { 0.55, 0.12 }, new double[] { 0.62, 0.22 }, new double[] { 0.36, 0.34 }, new double[] { 0.70, 0.50 }, new double[] { 0.95, 0.66 }, new double[] { 0.78, 0.82 }, new double[] { 1.00, 0.92 }, new double[] { 1.00, 1.00 } })
            {
                drop.Add(new Pt2(rb * p[0], shaftTop * p[1]));
            }
            drop.Add(new Pt2(0, shaftTop));
            l.Add(Revolve(drop, new P3(0, D * 0.6, 0.0005), 'z', true, false));
        }

        // Triglyph corbel: a block with a chamfered foot, three raised glyph bars on its front
        // face, and a small tapered drop hanging under each bar.
        static void Triglyph(List<CorbelPart> l, double W, double H, double D)
        {
            double cap = H * 0.14, body = H - cap;
            Cap(l, W, H, cap, D, false);
            // The side profile has a chamfered foot running from 0.55D on the floor up to the
            // front face at 35% of the body height.
            var bf = new List<Pt2> { new Pt2(0, 0), new Pt2(D * 0.55, 0), new Pt2(D, body * 0.35), new Pt2(D, body), new Pt2(0, body) };
            l.Add(Extrude('S', bf, -W / 2, W / 2));
            // W is divided into six slots, and the bars are centred in slots 1, 3 and 5, at -W/3,
            // 0 and W/3. Each bar is one slot wide and stands q proud of the face, between the
            // chamfer top and the body top, falling 0.002 short at both ends.
            double q = Math.Max(0.003, D * 0.05), slot = W / 6;
            for (int k = 0; k < 3; k++)
            {
                double x = -W / 2 + slot * (1 + 2 * k);
                l.Add(Extrude('F', Rect(x - slot / 2, body * 0.35 + 0.002, x + slot / 2, body - 0.002), D - 0.0005, D + q));
                // Each drop is a cone flipped to hang down, 0.6 slot long, with its wide end (0.36
                // slot radius) at the top. It sits on the same X as its bar, at depth 0.85D.
                l.Add(Revolve(new List<Pt2> { new Pt2(0, 0), new Pt2(slot * 0.36, 0), new Pt2(slot * 0.28, slot * 0.6), new Pt2(0, slot * 0.6) }, new P3(x, D * 0.85, body * 0.35 - slot * 0.6 + 0.0005), 'z', false, true));
            }
        }

        // Timber knee bracket: a vertical post against the wall, a horizontal beam along the top,
        // and a curved brace in the corner between them.
        static void Knee(List<CorbelPart> l, double W, double H, double D)
        {
            // cap is the thickness of both the post and the beam: the lesser of 1.4W and 20% of
            // the smaller of D and H.
            double cap = Math.Min(W * 1.4, Math.Min(D, H) * 0.2);
            // The post stands against the wall up to the beam underside, with a chamfered lower
            // front corner. The beam spans the full depth at the top, with a chamfered lower front
            // end.
            l.Add(Extrude('S', new List<Pt2> { new Pt2(0, 0), new Pt2(cap * 0.7, 0), new Pt2(cap, cap * 0.3), new Pt2(cap, H - cap), new Pt2(0, H - cap) }, -W / 2, W / 2));
            l.Add(Extrude('S', new List<Pt2> { new Pt2(0, H - cap), new Pt2(D - cap * 0.35, H - cap), new Pt2(D, H - cap * 0.65), new Pt2(D, H), new Pt2(0, H) }, -W / 2, W / 2));
            // The brace: a quarter-ring band centred on the inner corner of post and beam.
            double R = Math.Min(D - cap * 1.2, H - cap * 1.5) * 0.92, band = cap * 0.85;
            Pt2 O = new Pt2(cap, H - cap);
            var ring = new List<Pt2>();
            // The outer arc runs from straight below the corner to straight in front of it, then
            // the inner arc runs back, so the ring is one closed loop. For example, W = 0.1, H =
            // 1, D = 0.6 give cap 0.12, R = 0.92 × min(0.456, 0.82) ≈ 0.4195 and a band 0.102
            // wide.
            int segs = 28;
            for (int k = 0; k <= segs; k++)
            {
                double a = -Math.PI / 2 + (Math.PI / 2) * k / segs;
                ring.Add(new Pt2(O.X + R * Math.Cos(a), O.Y + R * Math.Sin(a)));
            }
            for (int k = segs; k >= 0; k--)
            {
                double a = -Math.PI / 2 + (Math.PI / 2) * k / segs;
                ring.Add(new Pt2(O.X + (R - band) * Math.Cos(a), O.Y + (R - band) * Math.Sin(a)));
            }
            // The brace is 72% of W wide and centred.
            l.Add(Extrude('S', ring, -W * 0.36, W * 0.36));
        }

        // Art Deco stepped corbel: a back block carrying three stepped fins, the centre fin
        // projecting further than the outer two.
        static void Deco(List<CorbelPart> l, double W, double H, double D)
        {
            double cap = H * 0.10, body = H - cap;
            Cap(l, W, H, cap, D, false);
            // The back block reaches 0.35D from the wall and leaves the lowest 20% of the body
            // open, while the fins reach down to the floor.
            var back = new List<Pt2> { new Pt2(0, body * 0.2), new Pt2(D * 0.35, body * 0.2), new Pt2(D * 0.35, body), new Pt2(0, body) };
            l.Add(Extrude('S', back, -W / 2, W / 2));
            // The fins are centred at -W/3, 0 and W/3 and are each W/5 wide, leaving a gap of
            // 2W/15 between neighbours.
            double[] ycs = { -W / 3, 0, W / 3 };
            double half = W / 5;
            for (int k = 0; k < 3; k++)
            {
                double scale = k == 1 ? 1.0 : 0.78;
                // Each fin profile starts 0.0005 inside the back block. The outer fins are scaled
                // to 78% of the centre fin's projection.
                var prof = new List<Pt2> { new Pt2(D * 0.35 - 0.0005, 0), new Pt2(D * 0.5 * scale, 0) };
                int tiers = 4;
                for (int t = 0; t < tiers; t++)
                {
                    // There are four steps over the lowest 90% of the body, each further out; for
                    // the centre fin, xo is 0.625D, 0.75D, 0.875D and D. The first point added for
                    // each step repeats the previous point exactly, and Dedupe removes it.
                    double xo = D * (0.5 + 0.5 * (t + 1) / tiers) * scale, ya = body * t / tiers * 0.9, yb = body * (t + 1) / tiers * 0.9;
                    prof.Add(new Pt2(prof[prof.Count - 1].X, ya));
                    prof.Add(new Pt2(xo, ya));
                    prof.Add(new Pt2(xo, yb));
                }
                prof.Add(new Pt2(D * scale, body));
                prof.Add(new Pt2(D * 0.35 - 0.0005, body));
                l.Add(Extrude('S', Dedupe(prof), ycs[k] - half / 2, ycs[k] + half / 2));
            }
        }

        // The cap moulding: a slab over the body, a little wider than it and projecting past its
        // front, with either an ovolo (quarter-round) front or a plain bevel.
        static void Cap(List<CorbelPart> l, double W, double H, double hc, double D, bool ovolo)
        {
            // A zero or negative cap height adds nothing.
            if (hc <= 0)
            {
                return;
            }
            // The cap projects out to 1.07D and is 1.12W wide, centred. Its profile starts at
            // 0.995D, so it slightly overlaps the body's front.
            double z = H - hc, B = D * 1.07, Wb = W * 1.12;
            var prof = new List<Pt2> { new Pt2(0, z), new Pt2(D * 0.995, z) };
            if (ovolo)
            {
                // The ovolo is a short vertical fillet (12% of hc), then a quarter-ellipse bulging
                // out to B over 43% of hc, then straight up to the top. For example, hc = 0.1
                // reaches B at height z + 0.055.
                double c = hc * 0.12, e = hc * 0.43;
                prof.Add(new Pt2(D * 0.995, z + c));
                for (int k = 1; k <= 16; k++)
                {
                    double a = (Math.PI / 2) * k / 16.0;
                    prof.Add(new Pt2(D * 0.995 + (B - D * 0.995) * Math.Sin(a), z + c + e * (1 - Math.Cos(a))));
                }
                prof.Add(new Pt2(B, H));
            }
            else
            {
                // The bevel is a straight slope from 0.995D out to B over the lowest 15% of the
                // cap, followed by a vertical front.
                prof.Add(new Pt2(B, z + hc * 0.15));
                prof.Add(new Pt2(B, H));
            }
            prof.Add(new Pt2(0, H));
            l.Add(Extrude('S', Dedupe(prof), -Wb / 2, Wb / 2));
        }

        /// <summary>
        /// Builds a swept leaf along a 2D side-plane path, between fractions s0 and s1 of the
        /// path's length. width sets its full span across X, and t sets its relief thickness.
        /// </summary>
        static CorbelPart Leaf(List<Pt2> path, double width, double t, double s0, double s1)
        {
            // Resampling to 61 evenly spaced points makes the fraction s passed to At proportional
            // to arc length.
            var pp = Resample(path, 60);
            double L = 0;
            for (int k = 1; k < pp.Count; k++)
            {
                L += SketchModel.Dist(pp[k], pp[k - 1]);
            }

            // Each section: an arched lobe across the leaf's width, lifted off the path along its
            // normal, closed by two points just beneath the path.
            var secs = new List<List<P3>>();
            int nu = 22;
            for (int i = 0; i <= nu; i++)
            {
                double s = s0 + (s1 - s0) * i / nu;
                Pt2 c, nrm;
                At(pp, s, out c, out nrm);
                // prof rises from sin(0.08π) ≈ 0.25 at the base, peaks mid-leaf, and is clamped to
                // about zero from section 20 of 22 onward, which tapers the tip.
                double prof = Math.Sin(Math.PI * Math.Min(1, 0.08 + (double)i / nu * 1.02));
                // veins varies between 0.74 and 1 along the length, giving the leaf's edge its
                // lobes.
                double veins = 0.74 + 0.26 * Math.Abs(Math.Cos(4.5 * Math.PI * i / nu));
                // The half-width never drops below 6% of width, so the tip keeps some breadth. For
                // example, at i = 0, prof ≈ 0.249 and veins = 1 give w ≈ 0.124 × width.
                double w = Math.Max(width * 0.06, width / 2 * Math.Max(0.12, prof) * veins);
                // The base section is 1.6 times thicker, and the first three sections carry an
                // extra central ridge of 0.8t, 0.5t and 0.2t.
                double depth = t * (0.55 + 0.45 * prof) * (i == 0 ? 1.6 : 1);
                double rib = i <= 2 ? t * (0.8 - 0.3 * i) : 0;
                var sec = new List<P3>();
                int nx = 14;
                for (int j = 0; j <= nx; j++)
                {
                    double x = -1 + 2.0 * j / nx;
                    // This is an elliptical arch across the leaf. The exp(-40x²) factor keeps it
                    // at full height only near x = 0 and lowers it toward 75% away from the
                    // centre, with the factor's bump under 2% by x = 0.32.
                    double z = depth * Math.Sqrt(Math.Max(0, 1 - x * x)) * (0.75 + 0.25 * Math.Exp(-x * x * 40)) + rib * (1 - x * x);
                    // X runs across the leaf, while Y and Z are lifted off the path along its
                    // normal, staying 0.0005 clear of it.
                    sec.Add(new P3(x * w, c.X + nrm.X * (z + 0.0005), c.Y + nrm.Y * (z + 0.0005)));
                }
                // Two points 0.002 behind the path close each section into a ring, so the sweep is
                // a closed solid sunk slightly into the surface below.
                sec.Add(new P3(w * 0.7, c.X - nrm.X * 0.002, c.Y - nrm.Y * 0.002));
                sec.Add(new P3(-w * 0.7, c.X - nrm.X * 0.002, c.Y - nrm.Y * 0.002));
                secs.Add(sec);
            }
            return new CorbelPart { Kind = 1, Secs = secs };
        }

        /// <summary>
        /// Sweeps a round reed along the path at lateral offset x with radius r, between fractions
        /// s0 and s1. It uses 17 sections of 16 points each, narrowed to 60% of the radius at both
        /// ends.
        /// </summary>
        static CorbelPart Reed(List<Pt2> path, double x, double r, double s0, double s1)
        {
            var pp = Resample(path, 60);
            var secs = new List<List<P3>>();
            int nu = 16;
            for (int i = 0; i <= nu; i++)
            {
                double s = s0 + (s1 - s0) * i / nu;
                Pt2 c, nrm;
                At(pp, s, out c, out nrm);
                double rr = r * (i == 0 || i == nu ? 0.6 : 1);
                var sec = new List<P3>();
                int nth = 16;
                for (int k = 0; k < nth; k++)
                {
                    double th = 2 * Math.PI * k / nth;
                    // The ring is squashed to 90% along the normal and raised by half the radius,
                    // so it spans from 0.4 rr below the path to 1.4 rr above it.
                    double y = Math.Cos(th) * rr, z = Math.Sin(th) * rr * 0.9 + rr * 0.5;
                    sec.Add(new P3(x + y, c.X + nrm.X * z, c.Y + nrm.Y * z));
                }
                secs.Add(sec);
            }
            return new CorbelPart { Kind = 1, Secs = secs };
        }

        /// <summary>
        /// Builds a turned boss of radius R and height scale t that faces along axis.
        /// </summary>
        static CorbelPart Rosette(P3 c, double R, double t, char axis)
        {
            var raw = new List<Pt2> { new Pt2(0, 0) };
            // The profile is a quarter ellipse from the rim (0.98R, 0) up toward the axis at 0.6t.
            // Its last point is then moved to radius 0.32R, and a central button rises to 1.4t on
            // the axis.
            for (int i = 0; i <= 12; i++)
            {
                double a = (Math.PI / 2) * i / 12.0;
                raw.Add(new Pt2(R * 0.98 * Math.Cos(a), t * 0.6 * Math.Sin(a)));
            }
            raw[raw.Count - 1] = new Pt2(R * 0.32, t * 0.6);
            raw.Add(new Pt2(R * 0.30, t * 1.0));
            raw.Add(new Pt2(R * 0.12, t * 1.35));
            raw.Add(new Pt2(0, t * 1.4));
            raw = Dedupe(raw);
            // When facing Y, the boss is pushed 0.0008 back so its base sits inside the face it
            // decorates.
            return Revolve(raw, new P3(c.X, c.Y - (axis == 'y' ? 0.0008 : 0), c.Z), axis, true, false);
        }

        /// <summary>
        /// Stores a loop extruded between offsets a and b on a plane. The loop is deduplicated,
        /// given positive SignedArea and split into runs, and A ≤ B holds whichever order a and b
        /// arrive in.
        /// </summary>
        static CorbelPart Extrude(char plane, List<Pt2> loop, double a, double b)
        {
            var l = Dedupe(loop);
            if (SketchModel.SignedArea(l) < 0)
            {
                l.Reverse();
            }
            return new CorbelPart { Kind = 0, Plane = plane, Loop = Runs(l), A = Math.Min(a, b), B = Math.Max(a, b) };
        }

        /// <summary>
        /// Stores a profile to be revolved about an axis through axis0 in direction dir. Profile X
        /// is the radius and Y is the height along the axis.
        /// </summary>
        static CorbelPart Revolve(List<Pt2> prof, P3 axis0, char dir, bool smooth, bool flip)
        {
            var adj = new List<Pt2>();
            foreach (Pt2 q in prof)
            {
                // Negative radii are clamped onto the axis. flip negates heights, so the part
                // grows in the axis's negative direction, as the hanging guttae and drops do.
                adj.Add(new Pt2(Math.Max(0, q.X), flip ? -q.Y : q.Y));
            }
            var runs = new List<CRun>();
            var onAxisFirst = new List<Pt2>(adj);
            // The first run closes the profile down the axis, from its last height back to its
            // first, so together with the profile runs it forms a closed loop.
            runs.Add(new CRun { P = new List<Pt2> { new Pt2(0, onAxisFirst[onAxisFirst.Count - 1].Y), new Pt2(0, onAxisFirst[0].Y) }, Smooth = false });
            // A smooth profile stays as one run; otherwise each consecutive pair of points becomes
            // its own straight run.
            if (smooth && onAxisFirst.Count >= 3)
            {
                runs.Add(new CRun { P = onAxisFirst, Smooth = true });
            }
            else
            {
                for (int i = 0; i + 1 < onAxisFirst.Count; i++)
                {
                    runs.Add(new CRun { P = new List<Pt2> { onAxisFirst[i], onAxisFirst[i + 1] }, Smooth = false });
                }
            }
            // Zero-length runs are removed, such as the axis run when the profile starts and ends
            // at the same height.
            runs.RemoveAll(r => r.P.Count == 2 && SketchModel.Dist(r.P[0], r.P[1]) < 1e-7);
            return new CorbelPart { Kind = 2, Prof = runs, Axis0 = axis0, AxisDir = dir };
        }

        /// <summary>
        /// Splits a closed loop into runs at its corners, with each run sharing its end points with
        /// its neighbours.
        /// </summary>
        static List<CRun> Runs(List<Pt2> l)
        {
            int n = l.Count;
            var corner = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Pt2 a = l[(i - 1 + n) % n], b = l[i], c = l[(i + 1) % n];
                double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
                double la = Math.Sqrt(ux * ux + uy * uy), lb = Math.Sqrt(vx * vx + vy * vy);
                if (la < 1e-12 || lb < 1e-12)
                {
                    corner[i] = true;
                    continue;
                }
                double cos = (ux * vx + uy * vy) / (la * lb);
                // A turn sharper than about 20° (cosine under 0.94) counts as a corner, and so
                // does any vertex with a zero-length edge beside it.
                corner[i] = cos < 0.94;
            }
            int start = -1;
            for (int i = 0; i < n; i++)
            {
                if (corner[i])
                {
                    start = i;
                    break;
                }
            }
            var runs = new List<CRun>();
            // When there is no corner at all, as on a sampled circle, the loop becomes two smooth
            // halves sharing their ends. For example, n = 72 gives points 0..36 and points 36..71
            // plus 0.
            if (start < 0)
            {
                int half = n / 2;
                runs.Add(new CRun { P = l.GetRange(0, half + 1), Smooth = true });
                var rest = l.GetRange(half, n - half);
                rest.Add(l[0]);
                runs.Add(new CRun { P = rest, Smooth = true });
                return runs;
            }
            var cur = new List<Pt2> { l[start] };
            // Walking once round from the first corner, a run is cut at every corner, and the last
            // run ends back at the start, which closes the loop.
            for (int step = 1; step <= n; step++)
            {
                int i = (start + step) % n;
                cur.Add(l[i]);
                if (corner[i])
                {
                    if (cur.Count == 2)
                    {
                        runs.Add(new CRun { P = cur, Smooth = false });
                    }
                    else if (Straight(cur))
                    {
                        // A run whose points lie on their chord collapses to its two end points.
                        runs.Add(new CRun { P = new List<Pt2> { cur[0], cur[cur.Count - 1] }, Smooth = false });
                    }
                    else
                    {
                        runs.Add(new CRun { P = cur, Smooth = true });
                    }
                    cur = new List<Pt2> { l[i] };
                }
            }
            return runs;
        }

        /// <summary>
        /// Returns true when every point lies within 0.2% of the chord length (plus 1e-6) of the
        /// first-to-last chord, which is 0.002 for a chord of length 1. A run that returns to its
        /// start is never straight.
        /// </summary>
        static bool Straight(List<Pt2> p)
        {
            Pt2 a = p[0], b = p[p.Count - 1];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                return false;
            }
            foreach (Pt2 q in p)
            {
                if (Math.Abs((q.X - a.X) * dy - (q.Y - a.Y) * dx) / len > len * 0.002 + 1e-6)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the runs while dropping each run's last point, since it is the next run's first,
        /// so the loop appears once with no repeats.
        /// </summary>
        public static List<Pt2> Flat(List<CRun> runs)
        {
            var l = new List<Pt2>();
            foreach (CRun r in runs)
            {
                for (int i = 0; i < r.P.Count - 1; i++)
                {
                    l.Add(r.P[i]);
                }
            }
            return l;
        }

        /// <summary>
        /// Returns n points in increasing angle from angle 0, without repeating the first point.
        /// </summary>
        static List<Pt2> Circle(Pt2 c, double r, int n)
        {
            var l = new List<Pt2>();
            for (int k = 0; k < n; k++)
            {
                double a = 2 * Math.PI * k / n;
                l.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return l;
        }

        static List<Pt2> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<Pt2> { new Pt2(x0, y0), new Pt2(x1, y0), new Pt2(x1, y1), new Pt2(x0, y1) };
        }

        // The band between the outer rectangle o and the inner rectangle i, as four bars.
        static List<List<Pt2>> Frame(List<Pt2> o, List<Pt2> i)
        {
            double x0 = o[0].X, y0 = o[0].Y, x1 = o[2].X, y1 = o[2].Y;
            double a = i[0].X, b = i[0].Y, c = i[2].X, d = i[2].Y;
            return new List<List<Pt2>>
            {
                Rect(x0, y0, x1, b),
                Rect(x0, d, x1, y1),
                Rect(x0, b, a, d),
                Rect(c, b, x1, d)
            };
        }

        // A flat spiral band winding inward from radius R about c, narrowing as it goes.
        static List<Pt2> Coil(Pt2 c, double R, bool ccw, double turns)
        {
            int n = (int)(turns * 48);
            double band = R * 0.13, t0 = 0;
            var outer = new List<Pt2>();
            var inner = new List<Pt2>();
            for (int k = 0; k <= n; k++)
            {
                double t = (double)k / n;
                double a = t0 + 2 * Math.PI * turns * t * (ccw ? 1 : -1);
                double r = R * (1 - 0.78 * t);
                double w = band * (1 - 0.55 * t);
                outer.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                inner.Add(new Pt2(c.X + (r - w) * Math.Cos(a), c.Y + (r - w) * Math.Sin(a)));
            }
            inner.Reverse();
            var loop = new List<Pt2>(outer);
            loop.AddRange(inner);
            return loop;
        }

        /// <summary>
        /// Unions the loops under NonZero and keeps only the largest-area outer path, so holes and
        /// smaller pieces are lost. An empty result gives an empty list.
        /// </summary>
        static List<Pt2> Union(IEnumerable<List<Pt2>> parts)
        {
            var subj = new Clipper2Lib.PathsD();
            foreach (List<Pt2> part in parts)
            {
                var p = new Clipper2Lib.PathD();
                foreach (Pt2 q in part)
                {
                    p.Add(new Clipper2Lib.PointD(q.X, q.Y));
                }
                subj.Add(p);
            }
            var u = Clipper2Lib.Clipper.Union(subj, null, Clipper2Lib.FillRule.NonZero, 6);
            Clipper2Lib.PathD best = null;
            double bestA = 0;
            foreach (Clipper2Lib.PathD q in u)
            {
                double a = Math.Abs(Clipper2Lib.Clipper.Area(q));
                if (a > bestA)
                {
                    bestA = a;
                    best = q;
                }
            }
            var o = new List<Pt2>();
            if (best != null)
            {
                foreach (Clipper2Lib.PointD q in best)
                {
                    o.Add(new Pt2(q.x, q.y));
                }
            }
            if (SketchModel.SignedArea(o) < 0)
            {
                o.Reverse();
            }
            return o;
        }

        /// <summary>
        /// Intersects the loop with an axis-aligned rectangle and keeps the largest-area piece,
        /// oriented to positive SignedArea.
        /// </summary>
        static List<Pt2> Clip(List<Pt2> l, double x0, double x1, double y0, double y1)
        {
            var sub = new Clipper2Lib.PathD();
            foreach (Pt2 q in l)
            {
                sub.Add(new Clipper2Lib.PointD(q.X, q.Y));
            }
            var clip = new Clipper2Lib.PathD
            {
                new Clipper2Lib.PointD(x0, y0), new Clipper2Lib.PointD(Math.Min(x1, 1e6), y0),
                new Clipper2Lib.PointD(Math.Min(x1, 1e6), y1), new Clipper2Lib.PointD(x0, y1)
            };
            var r = Clipper2Lib.Clipper.Intersect(new Clipper2Lib.PathsD { sub }, new Clipper2Lib.PathsD { clip }, Clipper2Lib.FillRule.NonZero, 6);
            Clipper2Lib.PathD best = null;
            double bestA = 0;
            foreach (Clipper2Lib.PathD q in r)
            {
                double a = Math.Abs(Clipper2Lib.Clipper.Area(q));
                if (a > bestA)
                {
                    bestA = a;
                    best = q;
                }
            }
            var o = new List<Pt2>();
            if (best != null)
            {
                foreach (Clipper2Lib.PointD q in best)
                {
                    o.Add(new Pt2(q.x, q.y));
                }
            }
            if (SketchModel.SignedArea(o) < 0)
            {
                o.Reverse();
            }
            return o;
        }

        /// <summary>
        /// Drops points within 1e-6 of the last kept point, then drops trailing points that repeat
        /// the first, so a loop given closed comes back open. The second step always keeps at least
        /// two points.
        /// </summary>
        static List<Pt2> Dedupe(List<Pt2> l)
        {
            var o = new List<Pt2>();
            foreach (Pt2 q in l)
            {
                if (o.Count == 0 || SketchModel.Dist(o[o.Count - 1], q) > 1e-6)
                {
                    o.Add(q);
                }
            }
            while (o.Count > 2 && SketchModel.Dist(o[0], o[o.Count - 1]) <= 1e-6)
            {
                o.RemoveAt(o.Count - 1);
            }
            return o;
        }

        // A box over the loop's Y range whose X is 0 or 1, marking the low or the high side.
        static List<Pt2> Bounds(List<Pt2> l, bool unused)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Pt2 q in l)
            {
                lo = Math.Min(lo, q.Y);
                hi = Math.Max(hi, q.Y);
            }
            return new List<Pt2> { new Pt2(0, lo), new Pt2(1, lo), new Pt2(1, hi), new Pt2(0, hi) };
        }

        /// <summary>
        /// Uses Andrew's monotone chain: points are sorted by X then Y, the lower hull is built,
        /// then the upper. cross ≤ 0 also drops collinear points. The hull comes back
        /// counter-clockwise without repeating its start, and fewer than three points come back
        /// just sorted.
        /// </summary>
        static List<Pt2> Hull(List<Pt2> pts)
        {
            var p = new List<Pt2>(pts);
            p.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            if (p.Count < 3)
            {
                return p;
            }
            var h = new List<Pt2>();
            System.Func<Pt2, Pt2, Pt2, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            foreach (Pt2 q in p)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
                {
                    h.RemoveAt(h.Count - 1);
                }
                h.Add(q);
            }
            // t is the lower hull's size plus one, so the upper pass never pops into the lower
            // hull.
            int t = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                Pt2 q = p[i];
                while (h.Count >= t && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
                {
                    h.RemoveAt(h.Count - 1);
                }
                h.Add(q);
            }
            // The last point added is the first point again, so it is removed.
            h.RemoveAt(h.Count - 1);
            return h;
        }

        /// <summary>
        /// Returns n + 1 points evenly spaced by arc length from the path's first point to its
        /// last. The path needs at least two points, and a zero-length path gives n + 1 copies of
        /// its start.
        /// </summary>
        static List<Pt2> Resample(List<Pt2> path, int n)
        {
            var cum = new double[path.Count];
            for (int i = 1; i < path.Count; i++)
            {
                cum[i] = cum[i - 1] + SketchModel.Dist(path[i], path[i - 1]);
            }
            var o = new List<Pt2>();
            int seg = 0;
            for (int i = 0; i <= n; i++)
            {
                double t = cum[cum.Length - 1] * i / n;
                // seg only ever moves forward, because t grows with i.
                while (seg < path.Count - 2 && cum[seg + 1] < t)
                {
                    seg++;
                }
                // The 1e-12 floor on the divisor guards against zero-length segments.
                double f = (t - cum[seg]) / Math.Max(1e-12, cum[seg + 1] - cum[seg]);
                o.Add(new Pt2(path[seg].X + (path[seg + 1].X - path[seg].X) * f, path[seg].Y + (path[seg + 1].Y - path[seg].Y) * f));
            }
            return o;
        }

        /// <summary>
        /// Gives the point and unit normal at fraction s (clamped to 0..1) of a resampled path,
        /// found by index. For example, with 61 points, s = 0.5 lands exactly on point 30.
        /// </summary>
        static void At(List<Pt2> pp, double s, out Pt2 c, out Pt2 nr)
        {
            int n = pp.Count - 1;
            double t = Math.Max(0, Math.Min(1, s)) * n;
            int i = Math.Min(n - 1, (int)Math.Floor(t));
            double f = t - i;
            c = new Pt2(pp[i].X + (pp[i + 1].X - pp[i].X) * f, pp[i].Y + (pp[i + 1].Y - pp[i].Y) * f);
            // The tangent spans from the point before the segment to the point after it, a central
            // difference that smooths the normal. At the ends it falls back to the segment's own
            // points.
            Pt2 a = pp[Math.Max(0, i - 1)], b = pp[Math.Min(n, i + 2)];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // The normal is the tangent turned a quarter-turn, and a degenerate tangent gives (1,
            // 0).
            nr = len < 1e-12 ? new Pt2(1, 0) : new Pt2(-dy / len, dx / len);
            if (nr.X < 0) // keep the normal facing +X
            {
                nr = new Pt2(-nr.X, -nr.Y);
            }
        }

        // A profile point revolved by angle a: the profile X is the radius (0 on the axis), Y the
        // height along the axis.
        public static P3 Rev(CorbelPart p, Pt2 v, double a)
        {
            double r = v.X;
            double x = r * Math.Cos(a);
            double y = r * Math.Sin(a);
            P3 q;
            switch (p.AxisDir)
            {
                // For axis 'x', the profile height runs along X and the circle lies in the Y–Z
                // plane. Axis 'y' and the default 'z' (used for any other character) follow the
                // same pattern.
                case 'x': q = new P3(p.Axis0.X + v.Y, p.Axis0.Y + x, p.Axis0.Z + y); break;
                case 'y': q = new P3(p.Axis0.X + x, p.Axis0.Y + v.Y, p.Axis0.Z + y); break;
                default: q = new P3(p.Axis0.X + x, p.Axis0.Y + y, p.Axis0.Z + v.Y); break;
            }
            return q;
        }

        // A profile point placed on its sketch plane at offset w.
        public static P3 Map(char plane, Pt2 q, double w)
        {
            P3 r;
            switch (plane)
            {
                // 'F' is the front face: sketch X runs across the width, Y runs up, and w is the
                // depth. 'S' is the side face: sketch X is the depth, Y runs up, and w runs across
                // the width. Any other character is the plan: sketch X is the width, Y the depth,
                // and w the height.
                case 'F': r = new P3(q.X, w, q.Y); break;
                case 'S': r = new P3(w, q.X, q.Y); break;
                default: r = new P3(q.X, q.Y, w); break;
            }
            return r;
        }

        // The whole corbel as one mesh for the preview.
        public static Mesh3 Build(int i, double W, double H, double D, int detail = 1)
        {
            // A detail of 0 or less gives coarser meshes, with no Catmull-Rom midpoints and 16
            // rather than 28 segments around revolved parts.
            var m = new Mesh3();
            foreach (CorbelPart p in Parts(i, W, H, D))
            {
                AddMesh(m, p, detail);
            }
            return m;
        }

        static void AddMesh(Mesh3 m, CorbelPart p, int detail)
        {
            if (p.Kind == 0)
            {
                // For an extrusion, the smoothed loop is placed twice, at offsets A and B, and
                // joined by one quad per edge wrapping round. Both ends are capped by ear
                // clipping, and vertex indices are offset by the mesh's vertex count when this
                // part starts.
                List<Pt2> lp = Smooth(p.Loop, detail);
                int n = lp.Count;
                if (n < 3)
                {
                    return;
                }
                int i0 = m.V.Count;
                foreach (Pt2 q in lp)
                {
                    m.Add(Map(p.Plane, q, p.A));
                }
                foreach (Pt2 q in lp)
                {
                    m.Add(Map(p.Plane, q, p.B));
                }
                for (int i = 0; i < n; i++)
                {
                    m.Quad(i0 + i, i0 + (i + 1) % n, i0 + n + (i + 1) % n, i0 + n + i);
                }
                foreach (int[] t in Ear(lp))
                {
                    // The A cap takes each triangle in reverse order, so the two caps face
                    // opposite ways.
                    m.Tri(i0 + t[2], i0 + t[1], i0 + t[0]);
                    m.Tri(i0 + n + t[0], i0 + n + t[1], i0 + n + t[2]);
                }
            }
            else if (p.Kind == 1)
            {
                // For a sweep, the ring size comes from the first section. Quads join each ring to
                // the next and wrap around it.
                int ns = p.Secs.Count, nu = p.Secs[0].Count;
                var secs = new List<List<P3>>();
                foreach (List<P3> s in p.Secs)
                {
                    secs.Add(s.Count == nu ? s : s.GetRange(0, Math.Min(nu, s.Count)));
                }
                int i0 = m.V.Count;
                foreach (List<P3> s in secs)
                {
                    foreach (P3 q in s)
                    {
                        m.Add(q);
                    }
                }
                for (int i = 0; i + 1 < ns; i++)
                {
                    for (int j = 0; j < nu; j++)
                    {
                        m.Quad(i0 + i * nu + j, i0 + i * nu + (j + 1) % nu, i0 + (i + 1) * nu + (j + 1) % nu, i0 + (i + 1) * nu + j);
                    }
                }
                // Both end rings are closed by a triangle fan around their centroid.
                foreach (int end in new[] { 0, ns - 1 })
                {
                    P3 cen = new P3(0, 0, 0);
                    foreach (P3 q in secs[end])
                    {
                        cen += q;
                    }
                    cen *= 1.0 / nu;
                    int ci = m.Add(cen);
                    for (int j = 0; j < nu; j++)
                    {
                        m.Tri(ci, i0 + end * nu + j, i0 + end * nu + (j + 1) % nu);
                    }
                }
            }
            else
            {
                // For a revolve, the smoothed profile, including its axis run, is copied at turns
                // equal angles. Quads wrap both around the axis and around the profile.
                List<Pt2> flat = Smooth(p.Prof, detail);
                int turns = detail <= 0 ? 16 : 28, np = flat.Count;
                int j0 = m.V.Count;
                for (int k = 0; k < turns; k++)
                {
                    foreach (Pt2 q in flat)
                    {
                        m.Add(Rev(p, q, 2 * Math.PI * k / turns));
                    }
                }
                for (int k = 0; k < turns; k++)
                {
                    for (int i = 0; i < np; i++)
                    {
                        int a = (k + 1) % turns, c = (i + 1) % np;
                        m.Quad(j0 + k * np + i, j0 + k * np + c, j0 + a * np + c, j0 + a * np + i);
                    }
                }
            }
        }

        /// <summary>
        /// Applies Catmull-Rom smoothing to smooth runs: each segment from b to c is sampled at t =
        /// 0, plus t = 0.5 when detail &gt; 0, with the neighbours a and d clamped to the run's
        /// ends. Straight runs and short runs pass through as they are, and each run's last point
        /// is left to the next run, as in Flat.
        /// </summary>
        static List<Pt2> Smooth(List<CRun> runs, int detail)
        {
            var o = new List<Pt2>();
            int div = detail <= 0 ? 1 : 2;
            foreach (CRun r in runs)
            {
                if (!r.Smooth || r.P.Count < 3)
                {
                    for (int i = 0; i < r.P.Count - 1; i++)
                    {
                        o.Add(r.P[i]);
                    }
                    continue;
                }
                int n = r.P.Count;
                for (int i = 0; i < n - 1; i++)
                {
                    Pt2 a = r.P[Math.Max(0, i - 1)], b = r.P[i], c = r.P[i + 1], d = r.P[Math.Min(n - 1, i + 2)];
                    for (int k = 0; k < div; k++)
                    {
                        // At t = 0 the formula gives b exactly (0.5 × 2b), so control points are
                        // kept and only the midpoints are new.
                        double t = (double)k / div, t2 = t * t, t3 = t2 * t;
                        o.Add(new Pt2(
                            0.5 * (2 * b.X + (-a.X + c.X) * t + (2 * a.X - 5 * b.X + 4 * c.X - d.X) * t2 + (-a.X + 3 * b.X - 3 * c.X + d.X) * t3),
                            0.5 * (2 * b.Y + (-a.Y + c.Y) * t + (2 * a.Y - 5 * b.Y + 4 * c.Y - d.Y) * t2 + (-a.Y + 3 * b.Y - 3 * c.Y + d.Y) * t3)));
                    }
                }
            }
            return o;
        }

        // Ear-clipping triangulation of a simple polygon (both directions).
        public static List<int[]> Ear(List<Pt2> l)
        {
            var tris = new List<int[]>();
            int n = l.Count;
            if (n < 3)
            {
                return tris;
            }
            var idx = new List<int>();
            for (int i = 0; i < n; i++)
            {
                idx.Add(i);
            }
            // Indices are walked counter-clockwise, so the convexity and inside tests below need
            // only one sign.
            if (SketchModel.SignedArea(l) < 0)
            {
                idx.Reverse();
            }
            int guard = 0;
            // guard caps the passes at n². A pass that finds no ear ends the loop, and any
            // remaining vertices are left untriangulated.
            while (idx.Count > 3 && guard++ < n * n)
            {
                bool clipped = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    int ia = idx[(k - 1 + idx.Count) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                    Pt2 a = l[ia], b = l[ib], c = l[ic];
                    // Reflex or collinear corners, with cross ≤ 1e-14, cannot be ears.
                    if ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) <= 1e-14)
                    {
                        continue;
                    }
                    bool ear = true;
                    foreach (int j in idx)
                    {
                        if (j == ia || j == ib || j == ic)
                        {
                            continue;
                        }
                        Pt2 p = l[j];
                        double c1 = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                        double c2 = (c.X - b.X) * (p.Y - b.Y) - (c.Y - b.Y) * (p.X - b.X);
                        double c3 = (a.X - c.X) * (p.Y - c.Y) - (a.Y - c.Y) * (p.X - c.X);
                        // The test is inclusive, so a vertex lying on the candidate triangle's
                        // edge also blocks the ear.
                        if (c1 >= 0 && c2 >= 0 && c3 >= 0)
                        {
                            ear = false;
                            break;
                        }
                    }
                    if (!ear)
                    {
                        continue;
                    }
                    tris.Add(new[] { ia, ib, ic });
                    idx.RemoveAt(k);
                    clipped = true;
                    break;
                }
                if (!clipped)
                {
                    break;
                }
            }
            // The last three indices form the final triangle.
            if (idx.Count == 3)
            {
                tris.Add(new[] { idx[0], idx[1], idx[2] });
            }
            return tris;
        }
    }
}
