using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public class RoofField
    {
        /// <summary>
        /// Replaced by the mass-only list when that list is not empty.
        /// </summary>
        List<List<P3[]>> solids;
        public double X0, Y0, X1, Y1, Top;
        /// <summary>
        /// Empty when there is neither an upward face nor a level to test.
        /// </summary>
        public bool Empty { get { return up.Count == 0 && levels.Count == 0; } }
        readonly List<P3[]> up = new List<P3[]>();
        readonly List<double> levels = new List<double>();
        /// <summary>
        /// Keyed by index into levels, which no longer changes once the constructor ends.
        /// </summary>
        readonly Dictionary<int, List<List<Pt2>>> plans = new Dictionary<int, List<List<Pt2>>>();
        public RoofField(List<List<P3[]>> solids)
        {
            // Top starts at 0, so it never reports below 0.
            this.solids = solids; X0 = Y0 = double.MaxValue; X1 = Y1 = double.MinValue; Top = 0;
            var lv = new HashSet<int>();
            // Only solids reaching 2.5 up count as mass, so low stubs are left out
            // (unless there is nothing else).
            var massOnly = new List<List<P3[]>>();
            foreach (var s in solids)
            {
                double sz = double.MinValue;
                foreach (var f in s) if (f != null) foreach (P3 p in f) sz = Math.Max(sz, p.Z);
                // E.g. a solid whose highest point is 2.4 is dropped when any other solid reaches
                // 2.5.
                if (sz >= 2.5) massOnly.Add(s);
            }
            if (massOnly.Count > 0) { solids = massOnly; this.solids = massOnly; }
            foreach (var s in solids) foreach (var f in s)
            {
                // Faces under three points are skipped and do not widen the bounds either.
                if (f == null || f.Length < 3) continue;
                foreach (P3 p in f)
                {
                    X0 = Math.Min(X0, p.X); Y0 = Math.Min(Y0, p.Y);
                    X1 = Math.Max(X1, p.X); Y1 = Math.Max(Y1, p.Y);
                    // Rounded to 0.01, so 2.996 and 3.004 both become the level 3.0.
                    Top = Math.Max(Top, p.Z); lv.Add((int)Math.Round(p.Z * 100));
                }
                // Upward means a normal Z above 0.08, a tilt under about 85° from flat; the sign
                // follows the winding, so faces wound the other way are left out.
                if (Normal(f).Z > 0.08) up.Add(f);
            }
            foreach (int l in lv) levels.Add(l / 100.0);
            levels.Sort();
            // When there are more than 100 levels only the top 100 are tested.
            if (levels.Count > 100) levels.RemoveRange(0, levels.Count - 100);
        }
        static P3 Normal(P3[] q)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < q.Length; i++)
            {
                P3 p = q[i], n = q[(i + 1) % q.Length];
                // Newell's sums, which hold for concave and slightly non-planar faces.
                nx += (p.Y - n.Y) * (p.Z + n.Z); ny += (p.Z - n.Z) * (p.X + n.X); nz += (p.X - n.X) * (p.Y + n.Y);
            }
            double m = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A degenerate face gets a zero normal, so it never counts as upward.
            return m < 1e-12 ? new P3(0, 0, 0) : new P3(nx / m, ny / m, nz / m);
        }
        // Height of the mass at a point, or none. Only the upward faces and the
        // level plans count.
        public double? Z(double x, double y)
        {
            double best = double.MinValue; bool hit = false;
            foreach (P3[] f in up)
            {
                double z;
                if (Inside(f, x, y, out z) && z > best) { best = z; hit = true; }
            }
            // Levels are checked from the top down; the first one whose plan holds the
            // point ends the search.
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                double L = levels[i];
                // A level at or below the best face height cannot raise it.
                if (hit && L <= best) break;
                List<List<Pt2>> plan;
                if (!plans.TryGetValue(i, out plan))
                {
                    // Cut 0.02 under the level, so a solid whose top lies at that level is cut
                    // through rather than along its top.
                    plan = WorldMassModel.PlanAt(solids, L - 0.02);
                    plans[i] = plan;
                }
                // Ends the search even when the level does not beat the face height.
                if (InPlan(plan, x, y)) { if (L > best) { best = L; hit = true; } break; }
            }
            if (!hit) return null;
            return best;
        }
        static bool InPlan(List<List<Pt2>> plan, double x, double y)
        {
            int c = 0;
            foreach (List<Pt2> l in plan) if (PointIn(l, x, y)) c++;
            // An odd count means inside: a point in an outer ring and in a hole ring counts 2 and
            // is outside.
            return c % 2 == 1;
        }
        // Ray crossing test of a point against one ring.
        public static bool PointIn(List<Pt2> l, double x, double y)
        {
            bool r = false; int j = l.Count - 1;
            // j trails i, so the last vertex joins the first; horizontal edges fail the first test
            // and never divide by zero.
            for (int i = 0; i < l.Count; j = i++)
                if (((l[i].Y > y) != (l[j].Y > y)) &&
                    (x < (l[j].X - l[i].X) * (y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)) r = !r;
            return r;
        }
        // Height of a face at a point, found by fanning it into triangles; false when
        // the point lies outside it.
        static bool Inside(P3[] q, double x, double y, out double z)
        {
            z = 0;
            for (int i = 1; i + 1 < q.Length; i++)
            {
                P3 p1 = q[0], p2 = q[i], p3 = q[i + 1];
                double den = (p2.Y - p3.Y) * (p1.X - p3.X) + (p3.X - p2.X) * (p1.Y - p3.Y);
                // Triangles that are vertical in plan have no area and are skipped.
                if (Math.Abs(den) < 1e-12) continue;
                double w1 = ((p2.Y - p3.Y) * (x - p3.X) + (p3.X - p2.X) * (y - p3.Y)) / den;
                double w2 = ((p3.Y - p1.Y) * (x - p3.X) + (p1.X - p3.X) * (y - p3.Y)) / den;
                double w3 = 1 - w1 - w2;
                // The small tolerance lets points on an edge count as inside.
                if (w1 < -1e-6 || w2 < -1e-6 || w3 < -1e-6) continue;
                z = w1 * p1.Z + w2 * p2.Z + w3 * p3.Z;
                return true;
            }
            return false;
        }
        // Footprint of the whole mass: the plan of every level and every upward face,
        // united.
        public List<List<Pt2>> Outline()
        {
            PathsD all = new PathsD();
            foreach (int i in Enumerable(levels.Count))
            {
                List<List<Pt2>> plan;
                if (!plans.TryGetValue(i, out plan))
                {
                    plan = WorldMassModel.PlanAt(solids, levels[i] - 0.02);
                    plans[i] = plan;
                }
                foreach (List<Pt2> l in plan)
                {
                    PathD p = new PathD();
                    foreach (Pt2 pt in l) p.Add(new PointD(pt.X, pt.Y));
                    all.Add(p);
                }
            }
            // A sloped solid's footprint is its outer bound only, so its upward faces
            // are added too, which fills in a pitched roof.
            foreach (P3[] f in up)
            {
                PathD p = new PathD();
                foreach (P3 v in f) p.Add(new PointD(v.X, v.Y));
                if (p.Count >= 3) all.Add(p);
            }
            var res = new List<List<Pt2>>();
            if (all.Count == 0) return res;
            foreach (PathD p in Clipper.Union(all, FillRule.NonZero))
            {
                var l = new List<Pt2>();
                foreach (PointD v in p) l.Add(new Pt2(v.x, v.y));
                // Pieces under 0.5 square units are dropped; the sign is ignored, so holes of that
                // size stay.
                if (l.Count >= 3 && Math.Abs(Area(l)) > 0.5) res.Add(l);
            }
            return res;
        }
        static IEnumerable<int> Enumerable(int n)
        {
            for (int i = 0; i < n; i++) yield return i;
        }
        static double Area(List<Pt2> l)
        {
            double s = 0;
            for (int i = 0; i < l.Count; i++) { Pt2 a = l[i], b = l[(i + 1) % l.Count]; s += a.X * b.Y - b.X * a.Y; }
            return s / 2;
        }
    }
}
