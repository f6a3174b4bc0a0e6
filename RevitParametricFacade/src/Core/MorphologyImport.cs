/*
 * Collects solids from the picked elements, finds storey heights from horizontal planar faces, and
 * turns each storey into stacked slab pieces built from horizontal sections. A storey whose
 * sections at three heights match becomes one slab. Any other storey is split into several thinner
 * slabs, each sectioned at its own middle. Touching slabs with matching outlines are then merged,
 * outlines are centred on their bounding-box centre and rounded, and at most 400 pieces are
 * returned. Section coordinates are converted to metres at once, while heights stay in model feet
 * until AddSlab converts them.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Reads a building from the model by slicing its solid geometry at every storey.
    public static class MorphologyImport
    {
        private const double Ft = 0.3048;

        public static List<MassPiece> FromElements(IList<Element> els)
        {
            List<Solid> solids = new List<Solid>();
            foreach (Element e in els) Collect(e, solids);
            if (solids.Count == 0) throw new InvalidOperationException("No solid geometry was found in the picked element.");

            // region of the solids
            double zmin = double.MaxValue, zmax = double.MinValue;
            // Candidate levels are heights of faces whose normal is almost vertical, rounded to
            // four decimals so that faces at the same height fall into one entry of the sorted
            // set.
            SortedSet<double> cand = new SortedSet<double>();
            foreach (Solid s in solids)
                foreach (Face f in s.Faces)
                    if (f is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) > 0.999)
                        cand.Add(Math.Round(pf.Origin.Z, 4));
            foreach (Solid s in solids)
            {
                // A solid whose bounding box cannot be read is skipped, and the candidate heights
                // below still widen the extent.
                try
                {
                    BoundingBoxXYZ bb = s.GetBoundingBox();
                    Transform t = bb.Transform;
                    foreach (XYZ p in new[] { t.OfPoint(bb.Min), t.OfPoint(bb.Max) })
                    { zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z); }
                }
                catch { }
            }
            // Candidate heights are folded into the extent too, so it is defined even when every
            // bounding box failed.
            foreach (double z in cand) { zmin = Math.Min(zmin, z); zmax = Math.Max(zmax, z); }
            // Heights here are still in model feet, so both limits are in feet.
            if (zmax - zmin < 0.05) throw new InvalidOperationException("The picked element is too flat.");

            // levels
            List<double> levels = new List<double> { zmin, zmax };
            // Candidates within 0.03 of either end are dropped, because zmin and zmax are already
            // in the list.
            foreach (double z in cand) if (z > zmin + 0.03 && z < zmax - 0.03) levels.Add(z);
            levels.Sort();
            // The loop runs backwards from the second-to-last index down to 1, so zmin and zmax
            // are never removed and removals do not shift unvisited indexes. For example, 0, 10,
            // 10.05, 20 becomes 0, 10.05, 20.
            for (int i = levels.Count - 2; i > 0; i--) if (levels[i + 1] - levels[i] < 0.1) levels.RemoveAt(i);
            double total = zmax - zmin;

            List<MassPiece> pieces = new List<MassPiece>();
            for (int i = 0; i + 1 < levels.Count; i++)
            {
                double a = levels[i], b = levels[i + 1];
                double h = b - a;
                if (h < 0.03) continue;
                // Sampling at 8%, 50% and 92% of the storey keeps the sections off the level
                // planes, where faces coincide.
                List<List<Pt2>> s1 = Section(solids, a + h * 0.08);
                List<List<Pt2>> s2 = Section(solids, a + h * 0.50);
                List<List<Pt2>> s3 = Section(solids, a + h * 0.92);
                if (Same(s1, s2) && Same(s2, s3)) { AddSlab(pieces, s2, a, b, zmin); continue; }
                // The slice count follows the storey's share of the total height, 24·h/total,
                // clamped to 3..14. For example, h=10 and total=40 gives 6 slices.
                int parts = Math.Max(3, Math.Min(14, (int)Math.Round(h / total * 24)));
                for (int k = 0; k < parts; k++)
                {
                    double p0 = a + h * k / parts, p1 = a + h * (k + 1) / parts;
                    AddSlab(pieces, Section(solids, (p0 + p1) / 2), p0, p1, zmin);
                }
            }
            Merge(pieces);
            if (pieces.Count == 0) throw new InvalidOperationException("The picked element could not be read as a mass.");

            // centre the footprint on the model origin and round
            double mnx = double.MaxValue, mxx = double.MinValue, mny = double.MaxValue, mxy = double.MinValue;
            foreach (MassPiece p in pieces)
                foreach (List<Pt2> lp in p.Loops)
                    foreach (Pt2 v in lp)
                    { mnx = Math.Min(mnx, v.X); mxx = Math.Max(mxx, v.X); mny = Math.Min(mny, v.Y); mxy = Math.Max(mxy, v.Y); }
            // This is the centre of the bounding box of every loop vertex, in metres, and it is
            // subtracted from each vertex below.
            double cx = (mnx + mxx) / 2, cy = (mny + mxy) / 2;
            foreach (MassPiece p in pieces)
                for (int k = 0; k < p.Loops.Count; k++)
                {
                    List<Pt2> nl = new List<Pt2>(p.Loops[k].Count);
                    foreach (Pt2 v in p.Loops[k]) nl.Add(new Pt2(Math.Round(v.X - cx, 3), Math.Round(v.Y - cy, 3)));
                    p.Loops[k] = nl;
                }
            // Merge has sorted the pieces by Z, so truncation keeps the lowest 400.
            if (pieces.Count > 400) pieces = pieces.GetRange(0, 400);
            return pieces;
        }

        /// <summary>
        /// Geometry is read with default Options, and an element whose geometry throws contributes
        /// nothing.
        /// </summary>
        public static void Collect(Element e, List<Solid> into)
        {
            Options opt = new Options();
            GeometryElement ge = null;
            try { ge = e.get_Geometry(opt); } catch { }
            if (ge != null) Walk(ge, into);
        }

        private static void Walk(GeometryElement ge, List<Solid> into)
        {
            foreach (GeometryObject go in ge)
            {
                if (go is Solid sol)
                {
                    // Solids with volume of 1e-6 or less are left out, and so are those whose
                    // volume throws.
                    try { if (sol.Volume > 1e-6) into.Add(sol); } catch { }
                }
                else if (go is GeometryInstance gi)
                {
                    // Instance geometry is walked recursively, so nested instances are reached.
                    try { GeometryElement inner = gi.GetInstanceGeometry(); if (inner != null) Walk(inner, into); } catch { }
                }
            }
        }

        private static List<List<Pt2>> Section(List<Solid> solids, double z)
        {
            List<List<Pt2>> loops = new List<List<Pt2>>();
            // With a downward normal, CutWithHalfSpace keeps the part of the solid below z. The
            // cut then leaves an upward-facing cap at height z, which the filters below select.
            Plane keep = Plane.CreateByNormalAndOrigin(XYZ.BasisZ.Negate(), new XYZ(0, 0, z));
            foreach (Solid s in solids)
            {
                Solid cut = null;
                try { cut = BooleanOperationsUtils.CutWithHalfSpace(s, keep); }
                catch { cut = null; }
                if (cut == null) continue;
                foreach (Face f in cut.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    if (pf.FaceNormal.Z < 0.999) continue;
                    if (Math.Abs(pf.Origin.Z - z) > 0.001) continue;
                    IList<CurveLoop> cls = null;
                    try { cls = f.GetEdgesAsCurveLoops(); } catch { }
                    if (cls == null) continue;
                    foreach (CurveLoop cl in cls)
                    {
                        List<Pt2> pts = new List<Pt2>();
                        foreach (Curve cv in cl)
                        {
                            IList<XYZ> tess = cv.Tessellate();
                            // The last tessellated point of each curve is skipped because it
                            // repeats the first point of the next curve. X and Y are converted
                            // from feet to metres.
                            for (int k = 0; k < tess.Count - 1; k++) pts.Add(new Pt2(tess[k].X * Ft, tess[k].Y * Ft));
                        }
                        pts = Clean(pts);
                        if (pts.Count >= 3) loops.Add(pts);
                    }
                }
            }
            return loops;
        }

        public static List<Pt2> Clean(List<Pt2> l)
        {
            List<Pt2> r = new List<Pt2>();
            // Consecutive points within 0.005 are merged, and a closing point that repeats the
            // first is dropped.
            foreach (Pt2 p in l) if (r.Count == 0 || Dist(r[r.Count - 1], p) > 0.005) r.Add(p);
            if (r.Count > 1 && Dist(r[0], r[r.Count - 1]) < 0.005) r.RemoveAt(r.Count - 1);
            bool changed = true;
            while (changed && r.Count > 3)
            {
                changed = false;
                for (int i = 0; i < r.Count; i++)
                {
                    if (r.Count <= 3) break;
                    Pt2 prev = r[(i - 1 + r.Count) % r.Count], cur = r[i], next = r[(i + 1) % r.Count];
                    double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                    double dlen = Dist(prev, cur), blen = Dist(cur, next);
                    // Dividing the cross product by both edge lengths gives the sine of the turn.
                    // Vertices with a sine below 0.0015 are removed, which covers near-collinear
                    // points and spikes, and so are zero-length edges. Then i-- rechecks the new
                    // neighbour. Passes repeat until nothing changes, and a loop never drops below
                    // three points.
                    if (dlen < 1e-9 || blen < 1e-9 || Math.Abs(cross) / (dlen * blen) < 0.0015) { r.RemoveAt(i); changed = true; i--; }
                }
            }
            return r;
        }

        private static double Dist(Pt2 a, Pt2 b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

        /// <summary>
        /// Two sections count as the same when they have equal loop counts, total absolute areas
        /// within max(0.05, 0.4%), and each of the four bounds values within 0.03.
        /// </summary>
        private static bool Same(List<List<Pt2>> a, List<List<Pt2>> b)
        {
            if (a.Count != b.Count) return false;
            double aa = 0, ba = 0;
            foreach (List<Pt2> l in a) aa += Math.Abs(MorphologyModel.Area(l));
            foreach (List<Pt2> l in b) ba += Math.Abs(MorphologyModel.Area(l));
            if (Math.Abs(aa - ba) > Math.Max(0.05, aa * 0.004)) return false;
            MorphologyModel.Bounds(a, out double ax, out double ay, out double bx1, out double by1);
            MorphologyModel.Bounds(b, out double cx, out double cy, out double dx, out double dy);
            return Math.Abs(ax - cx) < 0.03 && Math.Abs(ay - cy) < 0.03 && Math.Abs(bx1 - dx) < 0.03 && Math.Abs(by1 - dy) < 0.03;
        }

        private static void AddSlab(List<MassPiece> pieces, List<List<Pt2>> loops, double z0, double z1, double zmin)
        {
            List<List<Pt2>> outers = new List<List<Pt2>>(), inners = new List<List<Pt2>>();
            foreach (List<Pt2> l in loops)
            {
                double a = MorphologyModel.Area(l);
                // Loops under 0.05 in area are ignored. Positive area marks an outer loop and
                // negative area a hole.
                if (Math.Abs(a) < 0.05) continue;
                if (a > 0) outers.Add(l); else inners.Add(l);
            }
            // When no loop came out negative, outer loops are sorted by descending area. Any
            // smaller loop whose first vertex lies inside a larger one is reversed and becomes a
            // hole. Scanning k downward keeps RemoveAt(k) from disturbing the unvisited indexes.
            if (inners.Count == 0 && outers.Count > 1)
            {
                outers.Sort(delegate (List<Pt2> p, List<Pt2> q) { return Math.Abs(MorphologyModel.Area(q)).CompareTo(Math.Abs(MorphologyModel.Area(p))); });
                for (int k = outers.Count - 1; k > 0; k--)
                    for (int j = 0; j < k; j++)
                        if (MorphArrows.PointIn(outers[j], outers[k][0].X, outers[k][0].Y))
                        {
                            List<Pt2> r = new List<Pt2>(outers[k]); r.Reverse();
                            inners.Add(r); outers.RemoveAt(k); break;
                        }
            }
            foreach (List<Pt2> o in outers)
            {
                // Z is measured from zmin, and both Z and H are converted to metres and rounded.
                MassPiece mp = new MassPiece { Z = Math.Round((z0 - zmin) * Ft, 3), H = Math.Round((z1 - z0) * Ft, 3) };
                mp.Loops.Add(o);
                foreach (List<Pt2> h in inners)
                    if (MorphArrows.PointIn(o, h[0].X, h[0].Y)) mp.Loops.Add(h);
                pieces.Add(mp);
            }
        }

        private static void Merge(List<MassPiece> pieces)
        {
            pieces.Sort(delegate (MassPiece a, MassPiece b) { return a.Z.CompareTo(b.Z); });
            for (int i = 0; i < pieces.Count; i++)
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    MassPiece a = pieces[i], b = pieces[j];
                    // Pieces are joined when the top of a meets the bottom of b within 0.02 and
                    // their outlines match.
                    if (Math.Abs(a.Z + a.H - b.Z) > 0.02) continue;
                    if (!Same(a.Loops, b.Loops)) continue;
                    a.H = Math.Round(b.Z + b.H - a.Z, 3);
                    // Setting j = i restarts the scan at i+1 against the taller piece, so a whole
                    // stack of matching slabs collapses into one.
                    pieces.RemoveAt(j); j = i;
                }
        }
    }
}
