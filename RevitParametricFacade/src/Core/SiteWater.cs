using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    // Site-model water from OSM polygons. Any shoreline that OSM does not close off by itself is
    // closed on the site edge by walking along it (CCW) from where it left the site to where it came back.
    public static class SiteWater
    {
        /// <summary>
        /// Endpoints this close are treated as one node when chaining ways and when testing whether
        /// a chain is closed.
        /// </summary>
        const double Join = 1.0; // endpoints closer than this (sketch metres) are the same node

        // All results as a pile of simple closed rings, clipped to the site rectangle.
        public static PathsD Build(List<OsmWay> ways, Func<Pt2, Pt2> map,
                                   double x0, double y0, double x1, double y1)
        {
            var fillRings = new PathsD();   // water areas
            var holeRings = new PathsD();   // land inside water: an island, or a waterhole
            var outside = new List<List<Pt2>>();                          // "coastline" — land is left of travel
            var bodies = new Dictionary<string, List<List<Pt2>>>();       // "waterpart" — river or lake

            foreach (var w in ways)
            {
                // Ways of any other kind are ignored; only these four kinds feed the water result.
                if (w.Kind != "coast" && w.Kind != "water" && w.Kind != "waterpart" && w.Kind != "waterhole") continue;
                var l = new List<Pt2>();
                foreach (var p in w.Pts) l.Add(map(p));
                // A single mapped point can be neither a shoreline nor a ring.
                if (l.Count < 2) continue;

                if (w.Kind == "coast") { outside.Add(l); continue; }                 // open line, no direction guaranteed
                if (w.Kind == "waterpart")
                {
                    // Parts are filed by Group, so a chain never joins parts of two different
                    // bodies even when their ends touch.
                    if (!bodies.TryGetValue(w.Group, out var g)) g = bodies[w.Group] = new List<List<Pt2>>();
                    g.Add(l); continue;                                              // see below
                }
                // A closed ring repeats its first point, so 4 points is the smallest triangle;
                // open or shorter waterholes are dropped.
                if (w.Kind == "waterhole") { if (w.Closed && l.Count >= 4) holeRings.Add(Path(l)); continue; }
                // Unlike a waterpart, an open water way is not chained and is dropped.
                if (!w.Closed || l.Count < 4) continue;
                fillRings.Add(Path(l));                                             // water area as drawn
            }

            // A lake or a river drawn in parts: chains are joined WITHIN a body only.
            foreach (var g in bodies.Values)
                foreach (var c in Chains(g, false))
                    if (Closed(c) && c.Count >= 4) fillRings.Add(Path(c));

            // Directed: a coastline is only joined end to start, since reversing one would put the
            // land on the wrong side.
            var closed = Chains(outside, true);
            var fragments = new List<Piece>();
            foreach (var c in closed)
            {
                if (Closed(c))                                  // a ring mistyped as coastline still is one
                {
                    // Land left of travel: a CCW ring is an island, a clockwise one encloses water.
                    if (SketchModel.SignedArea(c) > 0) holeRings.Add(Path(c)); else fillRings.Add(Path(c));
                    continue;
                }
                fragments.AddRange(Clip(c, x0, y0, x1, y1));    // open line that crosses into the site
            }

            var site = new PathsD { new PathD { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) } };

            var sea = new PathsD();
            if (fragments.Count > 0)
                sea = Close(fragments, x0, y0, x1, y1);
            else if (closed.Count > 0 && holeRings.Count == 0)
            {
                // A shoreline that does not cross the site: sea on one side, land on the
                // other. The leg of the shoreline nearest to the site centre settles which.
                var c = new Pt2((x0 + x1) / 2, (y0 + y1) / 2);
                // If every leg is too short, or the centre lies on the nearest leg, cross stays 0
                // and no sea is added.
                double dBest = double.MaxValue, cross = 0;
                foreach (var chain in closed)
                    for (int i = 1; i < chain.Count; i++)
                    {
                        var a = chain[i - 1]; var b = chain[i];
                        double vx = b.X - a.X, vy = b.Y - a.Y, ln2 = vx * vx + vy * vy;
                        if (ln2 < 1e-9) continue;
                        double t = Clamp(((c.X - a.X) * vx + (c.Y - a.Y) * vy) / ln2, 0, 1);
                        double d = SketchModel.Dist(c, new Pt2(a.X + vx * t, a.Y + vy * t));
                        // Positive cross means the centre lies left of the leg. Example: leg
                        // (0,0)->(1,0) and centre (0.5,-1) give cross = 1*(-1) - 0*0.5 = -1, so
                        // the centre is right of travel.
                        if (d < dBest) { dBest = d; cross = vx * (c.Y - a.Y) - vy * (c.X - a.X); }
                    }
                if (cross < 0) sea = site;                      // site right of travel = the sea
            }
            else if (holeRings.Count > 0)
            {
                // With no shoreline crossing the site, an island vertex strictly inside it means
                // the site sits in the water around that island.
                bool anyInside = false;
                foreach (var h in holeRings)
                    foreach (var p in h)
                        if (p.x > x0 && p.x < x1 && p.y > y0 && p.y < y1) { anyInside = true; break; }
                if (anyInside) sea = site;
            }

            // The last argument is Clipper2's decimal precision, here 3 places. Sea may be empty,
            // leaving only the drawn water.
            var sol = Clipper.BooleanOp(ClipType.Union, fillRings, sea, FillRule.NonZero, 3);
            // Holes come off after the union, so an island cuts into drawn water and sea alike.
            if (holeRings.Count > 0) sol = Clipper.Difference(sol, holeRings, FillRule.NonZero, 3);
            return Clipper.Intersect(sol, site, FillRule.NonZero, 3);                           // site frame
        }

        static PathD Path(List<Pt2> l)
        {
            var p = new PathD();
            foreach (var q in l) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        static bool Closed(List<Pt2> l) => l.Count >= 4 && SketchModel.Dist(l[0], l[l.Count - 1]) < Join;

        // Join open ways end to start into chains until no more ends meet.
        static List<List<Pt2>> Chains(List<List<Pt2>> parts, bool directed)
        {
            var poly = new List<List<Pt2>>();
            // Each part is copied because joining appends to a chain in place, which must not
            // change the caller's lists.
            foreach (var part in parts) poly.Add(new List<Pt2>(part));

            bool joined = true;
            while (joined)
            {
                joined = false;
                // After every join the scan restarts from the first chain, since RemoveAt shifts
                // the indices; it ends when a full pass joins nothing.
                for (int i = 0; i < poly.Count && !joined; i++)
                {
                    var a = poly[i]; if (Closed(a)) continue;
                    for (int j = 0; j < poly.Count; j++)
                    {
                        if (i == j) continue;
                        var b = poly[j]; if (Closed(b)) continue;
                        if (SketchModel.Dist(a[a.Count - 1], b[0]) < Join)
                        {
                            // b's first point duplicates a's last one, so it is skipped.
                            a.AddRange(b.GetRange(1, b.Count - 1));
                            poly.RemoveAt(j);
                            joined = true; break;
                        }
                        // Undirected (OSM ways have no trusted travel direction): this end meets
                        // that one's end too - append it reversed.
                        if (!directed && SketchModel.Dist(a[a.Count - 1], b[b.Count - 1]) < Join)
                        {
                            var r = new List<Pt2>(b); r.Reverse();
                            a.AddRange(r.GetRange(1, r.Count - 1));
                            poly.RemoveAt(j);
                            joined = true; break;
                        }
                    }
                }
            }
            return poly;
        }

        // Parameter around the P1 -- P2 -- P3 -- P4 -- P1 rectangle
        static double T(Pt2 p, double x0, double y0, double x1, double y1)
        {
            // t runs from (x0,y1) along y1 to (x1,y1), along x1 to (x1,y0), along y0 to (x0,y0)
            // and along x0 back, so one lap is 2(w+h). Example: w=10, h=6, a point on x1 at y1-2
            // gives t=12.
            double w = x1 - x0, h = y1 - y0;
            double l = Math.Abs(p.Y - y1), r = Math.Abs(p.X - x1), b = Math.Abs(p.Y - y0), le = Math.Abs(p.X - x0);
            // The nearest edge decides. At a corner the first matching test wins, which gives the
            // same t except at (x0,y1), where 0 and a full lap meet.
            double m = Math.Min(Math.Min(l, r), Math.Min(b, le));
            if (m == l) return Clamp(p.X - x0, 0, w);
            if (m == r) return w + Clamp(y1 - p.Y, 0, h);
            if (m == b) return w + h + Clamp(x1 - p.X, 0, w);
            return 2 * w + h + Clamp(p.Y - y0, 0, h);
        }

        static double Clamp(double v, double a, double b) => Math.Max(a, Math.Min(b, v));

        // Project a point onto the nearest edge of the site rectangle.
        static Pt2 Snap(Pt2 p, double x0, double y0, double x1, double y1)
        {
            // Distances are signed; callers pass only points strictly inside the site, so all four
            // are positive.
            double l = y1 - p.Y, r = x1 - p.X, b = p.Y - y0, le = p.X - x0;
            double m = Math.Min(Math.Min(l, r), Math.Min(b, le));
            if (m == l) return new Pt2(p.X, y1);
            if (m == r) return new Pt2(x1, p.Y);
            if (m == b) return new Pt2(p.X, y0);
            return new Pt2(x0, p.Y);
        }

        // Split one chain at the site rectangle; a chain end inside the site is snapped to the nearest edge.
        static List<Piece> Clip(List<Pt2> ch, double x0, double y0, double x1, double y1)
        {
            var outP = new List<Piece>();
            // The tests are strict, so a point lying on the site edge counts as outside.
            Func<Pt2, bool> inside = q => q.X > x0 && q.X < x1 && q.Y > y0 && q.Y < y1;
            Piece cur = null;
            for (int k = 0; k < ch.Count; k++)
            {
                var p = ch[k];
                // A chain that starts inside gets a start snapped onto the nearest edge, so every
                // piece begins and ends on the rectangle.
                if (k == 0) { if (inside(p)) { cur = new Piece(); cur.Pts.Add(Snap(p, x0, y0, x1, y1)); cur.Pts.Add(p); } continue; }
                var a = ch[k - 1]; bool wasIn = inside(a), isIn = inside(p);
                if (wasIn && isIn) { cur.Pts.Add(p); continue; }
                // This segment misses the site entirely.
                if (!Seg(a, p, x0, y0, x1, y1, out double t0, out double t1)) continue;
                // Leaving from inside, t0 is 0, so only the exit point is new; entering, t1 is 1,
                // so the new piece starts at the entry.
                var enter = new Pt2(a.X + (p.X - a.X) * t0, a.Y + (p.Y - a.Y) * t0);
                var leave = new Pt2(a.X + (p.X - a.X) * t1, a.Y + (p.Y - a.Y) * t1);
                if (wasIn)
                {
                    cur.Pts.Add(leave);
                    outP.Add(cur); cur = null;                    // leaves the site
                }
                else if (isIn) { cur = new Piece(); cur.Pts.Add(enter); cur.Pts.Add(p); }
                else if (t1 - t0 > 1e-9)                          // a span of the chain that only crosses the site
                { var f = new Piece(); f.Pts.Add(enter); f.Pts.Add(leave); outP.Add(f); }
            }
            // A chain that ends inside is likewise closed off at the nearest edge.
            if (cur != null) { cur.Pts.Add(Snap(cur.Pts[cur.Pts.Count - 1], x0, y0, x1, y1)); outP.Add(cur); }

            foreach (var f in outP)
            {
                f.TIn = T(f.Pts[0], x0, y0, x1, y1);
                f.TOut = T(f.Pts[f.Pts.Count - 1], x0, y0, x1, y1);
            }
            return outP;
        }

        /// <summary>
        /// Liang–Barsky clipping of a-&gt;b against the rectangle; on true, t0 and t1 are the entry
        /// and exit parameters within 0..1.
        /// </summary>
        static bool Seg(Pt2 a, Pt2 b, double x0, double y0, double x1, double y1, out double t0, out double t1)
        {
            t0 = 0; t1 = 1;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double[] pp = { -dx, dx, -dy, dy };
            double[] qq = { a.X - x0, x1 - a.X, a.Y - y0, y1 - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // The segment is parallel to this edge: lying outside its band means no hit at
                // all.
                if (Math.Abs(pp[i]) < 1e-12) { if (qq[i] < 0) return false; continue; }
                double t = qq[i] / pp[i];
                // A negative pp enters across this edge and can only raise t0; a positive one
                // leaves and can only lower t1.
                if (pp[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
                else           { if (t < t0) return false; if (t < t1) t1 = t; }
            }
            // A segment touching the site at a single point counts as a miss.
            return t1 > t0;
        }

        // Join pieces whose ends meet on the SITE RECTANGLE, walking CCW: each piece is followed by
        // the piece whose entry comes next after its exit, and the rectangle corners passed on the
        // way are added to the ring. A ring stops when it reaches a piece that is already used.
        static PathsD Close(List<Piece> pieces, double x0, double y0, double x1, double y1)
        {
            double w = x1 - x0, h = y1 - y0;
            double per = 2 * (w + h);
            // Example: w=10, h=6 puts the corners at 0, 10, 16 and 26, with per = 32.
            var cs = new double[] { 0, w, w + h, 2 * w + h };      // t at P1,P2,P3,P4 along CCW
            var cp = new Pt2[] { new Pt2(x0, y1), new Pt2(x1, y1), new Pt2(x1, y0), new Pt2(x0, y0) };  // P1,P2,P3,P4
            var outR = new PathsD();

            foreach (var s in pieces)
            {
                if (s.Used) continue;
                var ring = new List<Pt2>();
                // The cap stops a walk after pieces.Count + 2 steps, whatever the order of the
                // entries.
                var cur = s; int cap = pieces.Count + 2;
                while (cur != null && cap-- > 0)
                {
                    cur.Used = true;
                    ring.AddRange(cur.Pts);
                    Piece nxt = null; double best = double.MaxValue;
                    foreach (var o in pieces)
                    {
                        // The gap runs along the rectangle from this exit to that entry, wrapped
                        // into 0..per. Example: per=32, TOut=30, TIn=2 gives d=4.
                        double d = o.TIn - cur.TOut; if (d < 0) d += per;
                        // A piece that re-enters where it left is only reached again after a full
                        // lap.
                        if (o == cur && d < 1e-6) d = per;
                        if (d < best) { best = d; nxt = o; }
                    }
                    if (nxt == null) break;
                    // Corners are tested at t and at t+per, so a gap that wraps past the lap end
                    // still collects them. With TOut=30 and a gap of 4, the corner at 32 (P1) is
                    // added.
                    for (int k = 0; k < 8; k++)
                    {
                        double t = cs[k % 4] + (k >= 4 ? per : 0);
                        // The bounds are strict, so a corner lying exactly at the exit or entry is
                        // not added twice.
                        if (t > cur.TOut + 1e-9 && t < cur.TOut + best - 1e-9) ring.Add(cp[k % 4]);
                    }
                    // Reaching a used piece ends the ring without adding its points again; Clipper
                    // treats the ring as closed.
                    if (nxt.Used) break;
                    cur = nxt;
                }
                // Fewer than 3 points enclose no area.
                if (ring.Count >= 3) outR.Add(Path(ring));
            }
            // The union merges overlapping rings into one area.
            return Clipper2Lib.Clipper.BooleanOp(ClipType.Union, outR, null, FillRule.NonZero, 3);
        }

        class Piece
        {
            public List<Pt2> Pts = new List<Pt2>();
            public double TIn, TOut;   // entry / exit along P1 -- P2 -- P3 -- P4 -- P1
            /// <summary>
            /// Set once a walk includes the piece, so its points go into at most one ring.
            /// </summary>
            public bool Used;
        }
    }
}
