/*
 * Two parts work on a massing model. MassPiece holds one cross section: its loops, offset, height
 * and sections. It can give a rounded text key that compares sections and make a deep copy.
 * MassRoofPattern builds a RoofField from the solid quads of a shape and keeps the most recent one
 * in a lock-guarded, single-entry cache. It then lays a facade pattern out over the roof's local
 * extent and outline. The solid panels are mapped back to world coordinates, each with a height
 * and slopes sampled from the field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>One cross section: an outer loop plus holes (holes signed opposite).</summary>
    public class MassPiece
    {
        public List<List<Pt2>> Loops = new List<List<Pt2>>();
        public double Z;
        public double H;
        public List<MorphSec> Secs;
        public int Tag;

        /// <summary>identity of the piece from its offset, height, loops and sections:
        /// equal keys = the same cross section</summary>
        public string Key
        {
            get
            {
                var sb = new StringBuilder();
                // Values are rounded to 2 decimals and written with the invariant culture, so
                // values that differ by less than the rounding give the same key, whatever the
                // machine locale.
                Action<double> add = v => sb.Append(Math.Round(v, 2).ToString(CultureInfo.InvariantCulture)).Append(',');
                add(Z); add(H);
                foreach (var lp in Loops)
                {
                    // Per loop the key holds the point count, the sums of X and Y, the means of
                    // X²−Y², XY and X²+Y², and the first point. Math.Max(1, Count) keeps an empty
                    // loop from dividing by zero.
                    sb.Append('|').Append(lp.Count);
                    double sx = 0, sy = 0, qxx = 0, qxy = 0;
                    foreach (var p in lp) { sx += p.X; sy += p.Y; qxx += p.X * p.X - p.Y * p.Y; qxy += p.X * p.Y; }
                    double r2 = 0; foreach (var p in lp) r2 += p.X * p.X + p.Y * p.Y;
                    add(sx); add(sy); add(qxx / Math.Max(1, lp.Count)); add(qxy / Math.Max(1, lp.Count)); add(r2 / Math.Max(1, lp.Count));
                    if (lp.Count > 0) { add(lp[0].X); add(lp[0].Y); }
                }
                // A null Secs adds nothing, so it keys the same as an empty list.
                if (Secs != null)
                    foreach (var s in Secs) { add(s.Ar); add(s.Ai); add(s.Br); add(s.Bi); }
                return sb.ToString();
            }
        }

        public MassPiece Clone()
        {
            var p = new MassPiece { Z = Z, H = H, Tag = Tag };
            // Each loop gets a new list, so adding or removing points on the copy leaves the
            // original's loops as they were.
            foreach (var lp in Loops) p.Loops.Add(new List<Pt2>(lp));
            if (Secs != null)
            {
                p.Secs = new List<MorphSec>();
                foreach (var s in Secs) p.Secs.Add(s.Clone());
            }
            return p;
        }
    }

    /// <summary>tessellated roof pieces cut from the pattern panel set</summary>
    public static class MassRoofPattern
    {
        /// <summary>
        /// Guards fieldKey and fieldCache together, so a reader never sees a key paired with
        /// another shape's field.
        /// </summary>
        private static readonly object sync = new object();
        private static string fieldKey;
        private static RoofField fieldCache;

        public static FacadeParameters DefaultRoof()
        {
            return new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen,
                Shape = ShapeType.Hexagon,
                Pattern = PatternType.Attractor,
                CellWidth = 0.9,
                CellHeight = 0.9,
                GapX = 0.05,
                GapY = 0.05,
                MinSize = 0.2,
                MaxSize = 0.8,
                PanelDepth = 0.06,
                Offset = 0.05,
                AttractorX = 0.5,
                AttractorY = 0.5,
                AttractorRadius = 0.8,
                Material = "Pelvatra - White Composite"
            };
        }

        public static RoofField Field(MassFormParameters p)
        {
            // The key is built outside the lock. Only the cache check and replace are serialized.
            // A different shape evicts the single cached field.
            string key = ShapeKey(p);
            lock (sync)
            {
            if (fieldCache != null && fieldKey == key) return fieldCache;
            var f = new RoofField(MassFormModel.SolidQuads(p));
            fieldKey = key;
            fieldCache = f;
            return f;
            }
        }

        /// <summary>identity of the shape for the roof (the roof pattern settings do not count)</summary>
        public static string ShapeKey(MassFormParameters p)
        {
            // Copies every public field by reflection, then clears the roof settings on the copy
            // only. Changing roof pattern settings therefore reuses the cached field, while any
            // shape change rebuilds it.
            var shapeOnly = new MassFormParameters();
            foreach (var f in typeof(MassFormParameters).GetFields())
                f.SetValue(shapeOnly, f.GetValue(p));
            shapeOnly.Roof = null;
            shapeOnly.RoofPattern = false;
            return SettingsStore.Serialize(shapeOnly);
        }

        public static void Extent(RoofField f, out double x0, out double y0, out double L, out double H)
        {
            x0 = f.X0; y0 = f.Y0;
            // Width and height are floored at 1, so a flat or degenerate field still gives the
            // layout a positive size.
            L = Math.Max(1, f.X1 - f.X0);
            H = Math.Max(1, f.Y1 - f.Y0);
        }

        /// <summary>outline in roof-local coordinates (origin at the min corner), for the layout clipper</summary>
        public static List<List<Pt2>> OutlineLocal(RoofField f)
        {
            var ols = new List<List<Pt2>>();
            foreach (var loop in f.Outline())
            {
                var l = new List<Pt2>();
                foreach (var p in loop) l.Add(new Pt2(p.X - f.X0, p.Y - f.Y0));
                ols.Add(l);
            }
            return ols;
        }

        public static List<RoofPiece> Pieces(MassFormParameters p, int maxPieces)
        {
            var res = new List<RoofPiece>();
            if (!p.RoofPattern || p.Roof == null) return res;
            var field = Field(p);
            if (field.Empty) return res;
            double ox, oy, W, H;
            Extent(field, out ox, out oy, out W, out H);
            var pg = p.Roof;
            FacadeLayout L;
            // A layout failure is logged and gives an empty result rather than throwing to the
            // caller.
            try { L = LayoutEngine.Build(pg, W, H, new List<Rect2>(), OutlineLocal(field)); }
            catch (Exception ex) { Log.Write("roof pattern layout: " + ex.Message); return res; }

            int n = 0;
            foreach (var pc in L.Pieces)
            {
                // Panels with fewer than 3 outer points, or that the layout does not treat as
                // solid, are skipped before counting.
                if (pc.Outer == null || pc.Outer.Count < 3 || !LayoutEngine.IsSolid(pg, pc)) continue;
                // The counter rises before the height check below, so panels later dropped for
                // having no height still count toward maxPieces. Reaching the limit returns the
                // pieces gathered so far.
                if (++n > maxPieces) return res;
                var rp = new RoofPiece
                {
                    Outer = new List<Pt2>(pc.Outer.Count),
                    F = pc.F,
                    Mat = pc.Mat,
                    Thickness = pc.Depth > 0 ? pc.Depth : Math.Max(0.005, L.Thickness),
                    Lift = Math.Max(0, pg.Offset) + pc.W0
                };
                double sx = 0, sy = 0;
                foreach (var pt in pc.Outer)
                {
                    var q = new Pt2(pt.X + ox, pt.Y + oy);
                    rp.Outer.Add(q); sx += q.X; sy += q.Y;
                }
                // The centre is the plain mean of the outer vertices, not an area centroid.
                sx /= pc.Outer.Count; sy /= pc.Outer.Count;
                if (pc.Hole != null && pc.Hole.Count >= 3)
                {
                    rp.Holes = new List<List<Pt2>>();
                    var hole = new List<Pt2>();
                    foreach (var q in pc.Hole) hole.Add(new Pt2(q.X + ox, q.Y + oy));
                    rp.Holes.Add(hole);
                }
                if (pc.Holes != null)
                {
                    if (rp.Holes == null) rp.Holes = new List<List<Pt2>>();
                    foreach (var lp in pc.Holes)
                    {
                        var q = new List<Pt2>();
                        foreach (var t in lp) q.Add(new Pt2(t.X + ox, t.Y + oy));
                        rp.Holes.Add(q);
                    }
                }

                var z0 = field.Z(sx, sy);
                // A panel whose centre has no roof height is dropped.
                if (!z0.HasValue) continue;
                double ex = 0, ey = 0;
                foreach (var t in rp.Outer)
                {
                    ex = Math.Max(ex, Math.Abs(t.X - sx));
                    ey = Math.Max(ey, Math.Abs(t.Y - sy));
                }
                // Slopes are sampled at 60% of the panel's half-extent, at least 0.1. Example: a
                // panel spanning 2 m in X gives ex 0.6; heights 10.3 and 9.7 there give gx = 0.6 /
                // 1.2 = 0.5.
                ex = Math.Max(0.1, ex * 0.6); ey = Math.Max(0.1, ey * 0.6);
                var zx1 = field.Z(sx + ex, sy); var zx0 = field.Z(sx - ex, sy);
                var zy1 = field.Z(sx, sy + ey); var zy0 = field.Z(sx, sy - ey);
                // A central difference is used when both samples exist. If only one exists, a
                // one-sided difference against the centre height is used. With neither, the slope
                // is 0.
                double gx = zx1.HasValue && zx0.HasValue ? (zx1.Value - zx0.Value) / (2 * ex)
                    : (zx1.HasValue ? (zx1.Value - z0.Value) / ex : (zx0.HasValue ? (z0.Value - zx0.Value) / ex : 0));
                double gy = zy1.HasValue && zy0.HasValue ? (zy1.Value - zy0.Value) / (2 * ey)
                    : (zy1.HasValue ? (zy1.Value - z0.Value) / ey : (zy0.HasValue ? (z0.Value - zy0.Value) / ey : 0));
                // Slopes steeper than 2.5 are set to 0, so that panel lies flat at its centre
                // height.
                if (Math.Abs(gx) > 2.5) gx = 0;
                if (Math.Abs(gy) > 2.5) gy = 0;
                rp.Cx = sx; rp.Cy = sy; rp.Z0 = z0.Value; rp.Gx = gx; rp.Gy = gy;
                res.Add(rp);
            }
            return res;
        }

        public static string Summary(MassFormParameters p)
        {
            if (!p.RoofPattern || p.Roof == null) return "No roof pattern";
            // Pieces has already built or cached the field for this shape, so the next Field call
            // normally returns the cached one. The size shown is the field's raw extent, without
            // the floor of 1 that Extent applies.
            var pcs = Pieces(p, 20000);
            var field = Field(p);
            return pcs.Count + " pieces on the roof  ·  "
                + (field.X1 - field.X0).ToString("0.0") + " × " + (field.Y1 - field.Y0).ToString("0.0") + " m  ·  top "
                + field.Top.ToString("0.0") + " m";
        }
    }
}
