using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core;

public static partial class SpaceFrameMotifs {
   /// <summary>
   /// Keyed by motif instance and filled while Build runs. A motif found here is thinned by
   /// GradKeep, and its random rule, if any, is ignored.
   /// </summary>
   static readonly Dictionary<SfMotif, int> gradRules = [];

   // ===================== shared =====================

   /// <summary>Builds the strut graph of the selected motif on an nu × nv bay grid. Custom motifs
   /// build their own graph.</summary>
   public static SpaceFrameGraph Graph(SpaceFrameParameters p, int nu, int nv) {
      var all = All;
      // Out-of-range indices clamp to the first or last motif; −1 selects the first.
      var m = all[Math.Max(0, Math.Min(all.Count - 1, p.Motif))];
      int seed = p.Seed;
      // The field has at least two bays along U and one along V, whatever the caller passes.
      nu = Math.Max(2, nu);
      nv = Math.Max(1, nv);
      // Custom motifs get the clamped grid size but skip tiling, outline and panel tracing.
      if(m.Custom != null) return m.Custom(p, nu, nv);
      var g = new SpaceFrameGraph { NU = nu, NV = nv };
      var seen = new HashSet<long>(LongKey.Instance);
      // One value per seed; each random rule starts a fresh Random from it.
      int h = new Random(seed * 7919 + 17).Next();
      Action<int, int, int, int> E1 = (i0, j0, i1, j1) => {
         // Ends outside 0..nu × 0..nv are dropped, which clips the tiles that overhang the far
         // edges.
         if(i0 < 0 || j0 < 0 || i1 < 0 || j1 < 0 || i0 > nu || i1 > nu || j0 > nv
            || j1 > nv) return;
         int a = g.Node(i0, j0), b = g.Node(i1, j1);
         if(a == b) return;
         // Undirected key, smaller id first, so a–b and b–a collapse. It is unique while ids stay
         // below 1000003. Tiles and the outline repeat sticks, and this drops the repeats.
         long k = Math.Min(a, b) * 1000003L + Math.Max(a, b);
         if(!seen.Add(k)) return;
         g.Edges.Add([a, b]);
      };
      // A long segment passes through grid nodes on its way; cutting it at every node it passes
      // through makes the sticks abut in the joints, which is also how a real diagonal is
      // jointed.
      Action<int, int, int, int> Add = (i0, j0, i1, j1) => {
         int dx = i1 - i0, dy = j1 - j0;
         // (0,0)→(2,2) gives gcd 2 and two sticks via (1,1). (0,0)→(0,3) gives three unit sticks.
         // (0,0)→(2,1) gives gcd 1 and one stick, since it passes no node. A zero-length stick
         // gives gcd 0, and E1 discards it.
         int steps = Gcd(Math.Abs(dx), Math.Abs(dy));
         if(steps <= 1) {
            E1(i0, j0, i1, j1);
            return;
         }
         // Cutting before clipping keeps the in-field pieces of an overhanging stick. With nu = 5,
         // (4,4)→(6,6) becomes (4,4)-(5,5), which is kept, and (5,5)-(6,6), which is dropped.
         for(int s = 0; s < steps; s++)
            E1(i0 + dx * s / steps, j0 + dy * s / steps, i0 + dx * (s + 1) / steps,
               j0 + dy * (s + 1) / steps);
      };
      int ruleId;
      bool graded = gradRules.TryGetValue(m, out ruleId);
      // Tile origins run up to and including nu and nv, so the last tile may reach past the field
      // and is clipped. nu = 5 with PW = 2 gives origins 0, 2 and 4.
      for(int i = 0; i * m.PW <= nu; i++)
      for(int j = 0; j * m.PH <= nv; j++)
      foreach(var e in m.E) {
         int i0 = i * m.PW + e[0], j0 = j * m.PH + e[1];
         int i1 = i * m.PW + e[2], j1 = j * m.PH + e[3];
         if(graded && !GradKeep(ruleId, i0, j0, i1, j1, nu, nv)) continue;
         if(m.Random && m.Rule != null && !graded) {
            // A fresh Random from the same h for every stick gives the same first value each time.
            // The verdict then depends only on the stick's coordinates and the seed, not on loop
            // order.
            var r = new Random(h);
            if(!m.Rule(i0, j0, i1, j1, r)) continue;
         }
         Add(i0, j0, i1, j1);
      }
      // Motifs with Outline off, such as the ribs, get no frame.
      if(m.Outline) {
         for(int i = 0; i < nu; i++) {
            Add(i, 0, i + 1, 0);
            Add(i, nv, i + 1, nv);
         }
         for(int j = 0; j < nv; j++) {
            Add(0, j, 0, j + 1);
            Add(nu, j, nu, j + 1);
         }
      }
      // The panels are read off the pattern - faces of the planar subdivision - so that they
      // actually are what the sticks bound; otherwise each bay is one panel.
      if(m.Planar && !Crosses(g))
         g.Panels.AddRange(FacesOf(g, m.Jitter > 0));
      else
         for(int i = 0; i < nu; i++)
         for(int j = 0; j < nv; j++)
            g.Panels.Add([g.Node(i, j), g.Node(i + 1, j), g.Node(i + 1, j + 1), g.Node(i, j + 1)]);
      // Nodes move after the panels are built. Panels hold node ids, and FacesOf traced on grid
      // indices, so faces keep their topology. Since the corners will move, jittered motifs keep
      // collinear corners in their faces.
      if(m.Jitter > 0) JitterNodes(g, m.Jitter, seed);
      return g;
   }

   /// <summary>Moves the interior nodes. The outline stays put on the grid.</summary>
   static void JitterNodes(SpaceFrameGraph g, double amp, int seed) {
      // Interior nodes only, with i in 1..NU−1 and j in 1..NV−1; border nodes stay on the grid.
      int s = new Random(seed * 131 + 7).Next();
      for(int i = 1; i < g.NU; i++)
      for(int j = 1; j < g.NV; j++) {
         double dx = Jit(i, j, s, 0), dy = Jit(i, j, s, 1);
         // Move takes coordinates normalised to 0..1. The offset is at most amp bays each way, so
         // 0.33 moves a node at most a third of a bay.
         g.Move(g.Node(i, j), (i + dx * amp) / g.NU, (j + dy * amp) / g.NV);
      }
   }

   static double Jit(int i, int j, int salt, int k) {
      unchecked {
         int h = ((salt * 31 + i) * 31 + j) * 31 + k;
         h = (h ^ h >> 13) * 0x5bd1e995;
         // The mask keeps h non-negative. % 20001 / 10000 − 1 then maps it to −1.0..1.0 in steps
         // of 0.0001.
         return ((h ^ h >> 15) & 0x7fffffff) % 20001 / 10000.0 - 1.0;
      }
   }

   /// <summary>The driving field when one is bound; otherwise a constant 1.</summary>
   static double FieldAt(SpaceFrameParameters p, double u, double v)
      => p.Drive > 0 ? SpaceFrameModel.Field(p, u, v) : 1.0;

   // ===================== organic: relaxed triangulation =====================

   /// <summary>Diagonal through every bay of the grid; the grid is then distorted. byField: fewer
   /// joints where the field is low.</summary>
   static List<int[]> OrganicTriangles(SpaceFrameGraph g, SpaceFrameParameters p,
      int nu, int nv, double jitter, bool byField) {
      // The grid is distorted first, and the diagonal choice below uses the moved positions.
      JitterNodes(g, jitter, p.Seed);
      var tris = new List<int[]>();
      // the diagonal is chosen by the distance measured in bays, so the shorter one of the
      // distorted bay is taken
      Func<int, double[]> uv = id => g.UV(id);
      Func<int, int, double> dist = (a, b) => {
         var pa = uv(a);
         var pb = uv(b);
         // Scaled back to bays, so long thin bays compare like square ones.
         double dx = (pa[0] - pb[0]) * nu, dy = (pa[1] - pb[1]) * nv;
         return dx * dx + dy * dy;
      };
      // a level-2 bay is four triangles from the corners to its centre, and the centre is
      // turned into a point off-grid
      Action<int, int, int, int> Bay = (i, j, level, dummy) => {
         int a = g.Node(i, j), b = g.Node(i + 1, j), c = g.Node(i + 1, j + 1),
             d = g.Node(i, j + 1);
         if(level >= 2) {
            var pa = uv(a);
            var pb = uv(b);
            var pc = uv(c);
            var pd = uv(d);
            // The centre sits at the corner average plus up to 0.12 of a bay each way. It is an
            // extra node, not a grid node.
            int e = g.AddExtra((pa[0] + pb[0] + pc[0] + pd[0]) / 4 + Jit(i, j, 991, 2) * 0.12 / nu,
               (pa[1] + pb[1] + pc[1] + pd[1]) / 4 + Jit(i, j, 991, 3) * 0.12 / nv);
            tris.Add([a, b, e]);
            tris.Add([b, c, e]);
            tris.Add([c, d, e]);
            tris.Add([d, a, e]);
         } else if(dist(a, c) <= dist(b, d)) {
            tris.Add([a, b, c]);
            tris.Add([a, c, d]);
         } else {
            tris.Add([a, b, d]);
            tris.Add([b, c, d]);
         }
      };
      if(!byField) {
         for(int i = 0; i < nu; i++)
         for(int j = 0; j < nv; j++)
            Bay(i, j, 1, 0);
         return tris;
      }
      // the field is sampled on a coarse 2×2 block grid: low blocks become two large
      // triangles, the rest are filled bay by bay
      for(int i = 0; i < nu; i += 2)
      for(int j = 0; j < nv; j += 2) {
         // Blocks at the far edge of an odd nu or nv are cut short and never become large
         // triangles.
         bool full = i + 2 <= nu && j + 2 <= nv;
         double v = FieldAt(p, (i + 1.0) / nu, (j + 1.0) / nv);
         // A field below 0.38 gives one block of two large triangles, up to 0.72 ordinary bays,
         // and above that bays fanned to a centre.
         int level = v < 0.38 ? 0 : v < 0.72 ? 1 : 2;
         if(level == 0 && full) {
            // the nodes on the block's border go back onto the grid, so that the large
            // triangles' edges stay straight through them
            for(int u = 0; u <= 2; u++)
            foreach(var e in new[] { new[] { i + u, j }, new[] { i + u, j + 2 },
                       new[] { i, j + u }, new[] { i + 2, j + u } })
            if(e[0] > 0 && e[0] < nu && e[1] > 0 && e[1] < nv)
               g.Move(g.Node(e[0], e[1]), (double)e[0] / nu, (double)e[1] / nv);
            // The block centre (i+1, j+1) is in none of these triangles.
            int a = g.Node(i, j), b = g.Node(i + 2, j), c = g.Node(i + 2, j + 2),
                d = g.Node(i, j + 2);
            if(dist(a, c) <= dist(b, d)) {
               tris.Add([a, b, c]);
               tris.Add([a, c, d]);
            } else {
               tris.Add([a, b, d]);
               tris.Add([b, c, d]);
            }
         } else {
            for(int u = i; u < Math.Min(nu, i + 2); u++)
            for(int v2 = j; v2 < Math.Min(nv, j + 2); v2++)
               Bay(u, v2, Math.Max(1, level), 0);
         }
      }
      // the edges of the large triangles often pass through the middle node of neighbouring
      // segments; such triangles are split at that node
      var used = new HashSet<int>();
      // Lists the nodes used by any triangle. The centres of large-triangle blocks are absent, so
      // a block's own diagonal is never cut at its centre.
      foreach(var t in tris)
      foreach(var a in t)
         used.Add(a);
      var split = new List<int[]>();
      foreach(var t in tris) {
         var a = new List<int[]> { t };
         // Up to three passes, because each of the three edges may need a cut. A pass that cuts
         // nothing ends the loop early.
         for(int k = 0; k < 3; k++) {
            var b = new List<int[]>();
            bool any0 = false;
            foreach(var u in a) {
               bool done = false;
               for(int m2 = 0; m2 < 3 && !done; m2++) {
                  int x = u[m2], y = u[(m2 + 1) % 3], z = u[(m2 + 2) % 3];
                  // Extra nodes have no grid index and are never cut points.
                  if(x >= g.GridCount || y >= g.GridCount) continue;
                  g.I(x, out int i0, out int j0);
                  g.I(y, out int i1, out int j1);
                  if((i0 + i1) % 2 != 0 || (j0 + j1) % 2 != 0) continue; // no grid node in the middle
                  if(i0 == i1 && j0 == j1) continue;
                  // Only edges up to two bays long, the size of a block, qualify. (2,0)-(4,0) is
                  // cut at (3,0).
                  if(Math.Abs(i0 - i1) > 2 || Math.Abs(j0 - j1) > 2) continue;
                  int m = g.Node((i0 + i1) / 2, (j0 + j1) / 2);
                  if(m == x || m == y || !used.Contains(m)) continue;
                  b.Add([x, m, z]);
                  b.Add([m, y, z]);
                  done = true;
                  any0 = true;
               }
               if(!done) b.Add(u);
            }
            a = b;
            if(!any0) break;
         }
         split.AddRange(a);
      }
      return split;
   }

   /// <summary>
   /// Every triangle becomes a panel, and a side shared by two triangles becomes one stick.
   /// </summary>
   static void AddTriangles(SpaceFrameGraph g, List<int[]> tris) {
      var seen = new HashSet<long>(LongKey.Instance);
      foreach(var t in tris) {
         for(int k = 0; k < 3; k++) {
            int a = t[k], b = t[(k + 1) % 3];
            long n = Math.Min(a, b) * 1000003L + Math.Max(a, b);
            if(seen.Add(n)) g.Edges.Add([a, b]);
         }
         g.Panels.Add(t);
      }
   }

   /// <summary>Dual cells of the triangles: centroids joined across shared edges.</summary>
   static void Dual(SpaceFrameGraph g, List<int[]> tris) {
      var centre = new int[tris.Count];
      var shared = new Dictionary<long, List<int>>(LongKey.Instance);
      var atNode = new Dictionary<int, List<int>>();
      for(int k = 0; k < tris.Count; k++) {
         double cu = 0, cv = 0;
         foreach(var id in tris[k]) {
            var uv = g.UV(id);
            cu += uv[0];
            cv += uv[1];
         }
         centre[k] = g.AddExtra(cu / 3, cv / 3);
         for(int m = 0; m < 3; m++) {
            int a = tris[k][m], b = tris[k][(m + 1) % 3];
            long key = Math.Min(a, b) * 1000003L + Math.Max(a, b);
            if(!shared.TryGetValue(key, out var l)) shared[key] = l = [];
            l.Add(k);
            // Each corner starts exactly one side, so each triangle is listed once per corner.
            if(!atNode.TryGetValue(a, out var l2)) atNode[a] = l2 = [];
            l2.Add(k);
         }
      }
      // an edge on the border belongs to one triangle only; its midpoint becomes a joint
      var half = new Dictionary<long, int>(LongKey.Instance); // edge -> corresponding joint
      foreach(var e in shared) {
         // A side shared by two triangles becomes a stick between their centroids.
         if(e.Value.Count == 2)
            g.Edges.Add([centre[e.Value[0]], centre[e.Value[1]]]);
         else {
            // Decodes min·1000003 + max, which holds while ids stay below 1000003.
            int a = (int)(e.Key / 1000003L), b = (int)(e.Key % 1000003L);
            var pa = g.UV(a);
            var pb = g.UV(b);
            int m = g.AddExtra((pa[0] + pb[0]) / 2, (pa[1] + pb[1]) / 2);
            half[e.Key] = m;
            // the centre is joined to the midpoint, and the midpoint to both ends of the edge
            g.Edges.Add([centre[e.Value[0]], m]);
            g.Edges.Add([a, m]);
            g.Edges.Add([m, b]);
         }
      }
      // One cell per original node: the centroids around it, plus, on the border, the midpoints of
      // its border sides and the node itself, so the cell closes against the field edge.
      foreach(var e in atNode) {
         var o = g.UV(e.Key);
         var poly = new List<int>();
         foreach(var k in e.Value) poly.Add(centre[k]);
         bool border = false;
         foreach(var k in e.Value)
         for(int m = 0; m < 3; m++) {
            int a = tris[k][m], b = tris[k][(m + 1) % 3];
            if(a != e.Key && b != e.Key) continue;
            long key = Math.Min(a, b) * 1000003L + Math.Max(a, b);
            if(half.TryGetValue(key, out int h)) {
               if(!poly.Contains(h)) poly.Add(h);
               border = true;
            }
         }
         if(border) poly.Add(e.Key);
         // Fewer than three corners make no cell.
         if(poly.Count < 3) continue;
         // Orders the cell corners by angle around the node.
         poly.Sort((x, y) => {
            var a = g.UV(x);
            var b = g.UV(y);
            return Math.Atan2(a[1] - o[1], a[0] - o[0])
               .CompareTo(Math.Atan2(b[1] - o[1], b[0] - o[0]));
         });
         g.Panels.Add(poly.ToArray());
      }
   }

   // ====================== folded panels =====================

   /// <summary>Each panel is lifted by its own lift, a pyramid or a dent; the edges are radial
   /// and the panels lie flat.</summary>
   static SpaceFrameGraph Folded(SpaceFrameParameters p, int nu, int nv,
      SpaceFrameGraph baseGraph, bool dent) {
      // Copied before clearing, because each panel is rebuilt as a fan around its own apex.
      var panels = new List<int[]>(baseGraph.Panels);
      baseGraph.Panels.Clear();
      foreach(var f in panels) {
         double cu = 0, cv = 0;
         foreach(var id in f) {
            var uv = baseGraph.UV(id);
            cu += uv[0];
            cv += uv[1];
         }
         cu /= f.Length;
         cv /= f.Length;
         double s = FieldAt(p, cu, cv);
         // The base depth is LayerDepth, but never below 50. With a bound field and VaryDepth it
         // is scaled by the field at the centroid, and dent makes it negative.
         double lift = Math.Max(50.0, p.LayerDepth) * (p.VaryDepth && p.Drive > 0
             ? SpaceFrameModel.Scale(p, s)
             : 1) * (dent ? -1 : 1);
         int apex = baseGraph.AddExtra(cu, cv);
         baseGraph.SetLift(apex, lift);
         for(int i = 0; i < f.Length; i++) {
            // The original sticks remain, and each corner gets a stick to the apex. A quad becomes
            // four triangles, each flat.
            baseGraph.Edges.Add([f[i], apex]);
            baseGraph.Panels.Add([f[i], f[(i + 1) % f.Length], apex]);
         }
      }
      return baseGraph;
   }

   /// <summary>
   /// If motifName is not found, FindIndex gives −1 and Graph falls back to the first motif. This
   /// reads All, so it must not run while Build is still running.
   /// </summary>
   static SpaceFrameGraph Base(SpaceFrameParameters p, int nu, int nv, string motifName) {
      // the same grid and the same seed; only the motif is fixed
      return Graph(new SpaceFrameParameters {
         Pattern = SpaceFramePattern.Library,
         Motif = All.FindIndex(m => m.Name == motifName),
         Seed = p.Seed,
         Drive = p.Drive,
         AttU = p.AttU,
         AttV = p.AttV,
         AttR = p.AttR,
         DriveAngle = p.DriveAngle,
         Freq = p.Freq,
         Invert = p.Invert
      }, nu, nv);
   }

   /// <summary>
   /// Runs inside Build after the library motifs, because the relaxed variants look them up by name
   /// in L. The Custom lambdas run later through Graph, once All is complete.
   /// </summary>
   static void OrganicMotifs(List<SfMotif> L) {
      var tri = M("Organic", "Organic triangulation (relaxed)", 1, 1);
      tri.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         // 0.42 and the like are jitter amplitudes in bays.
         AddTriangles(g, OrganicTriangles(g, p, nu, nv, 0.42, false));
         return g;
      };
      L.Add(tri);

      var triF = M("Organic", "Organic triangulation, density by the field (attractor)", 1, 1);
      triF.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         AddTriangles(g, OrganicTriangles(g, p, nu, nv, 0.38, true));
         return g;
      };
      L.Add(triF);

      var vor = M("Organic", "Voronoi cells (organic struts)", 1, 1);
      vor.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         Dual(g, OrganicTriangles(g, p, nu, nv, 0.45, false));
         return g;
      };
      L.Add(vor);

      var vorF = M("Organic", "Voronoi cells, density by the field (attractor)", 1, 1);
      vorF.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         Dual(g, OrganicTriangles(g, p, nu, nv, 0.4, true));
         return g;
      };
      L.Add(vorF);

      var vorU = M("Organic", "Voronoi cells over a regular triangulation", 1, 1);
      vorU.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         // Jitter 0 leaves the triangulation regular.
         Dual(g, OrganicTriangles(g, p, nu, nv, 0, false));
         return g;
      };
      L.Add(vorU);

      var vorR = M("Organic", "Voronoi cells, slightly relaxed", 1, 1);
      vorR.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         Dual(g, OrganicTriangles(g, p, nu, nv, 0.2, false));
         return g;
      };
      L.Add(vorR);

      // relaxed: a library motif with its interior nodes perturbed
      foreach(string name in new[] {
                 "Honeycomb", "Kagome (triangles & hexagons)", "Diamonds", "Square grid",
                 "Triangles /", "Octagons & diamonds (4.8.8)", "Honeycomb large",
                 "Rhombille (cubes)"
              }) {
         var b = L.Find(m => m.Name == name);
         // A library name that does not match is skipped without error.
         if(b == null) continue;
         // Same tile and sticks as the library motif; only Jitter differs, which also makes Graph
         // keep collinear face corners.
         var o = new SfMotif {
            Group = "Organic", Name = "Relaxed " + name.ToLowerInvariant(), PW = b.PW,
            PH = b.PH, E = b.E, Planar = b.Planar, Outline = b.Outline, Jitter = 0.33
         };
         L.Add(o);
      }

      // folded: each panel lifted to its own apex
      var foldTri = M("Folded", "Folded triangles (Al Bahar mashrabiya)", 1, 1);
      foldTri.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Triangles /"), false);
      L.Add(foldTri);

      var foldTri2 = M("Folded", "Folded triangles, alternating", 1, 1);
      foldTri2.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Triangles, checkerboard"), false);
      L.Add(foldTri2);

      var foldSq = M("Folded", "Pyramids on squares", 1, 1);
      foldSq.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Square grid"), false);
      L.Add(foldSq);

      var foldD = M("Folded", "Pyramids on diamonds", 1, 1);
      foldD.Custom = (p, nu, nv) => Folded(p, nu, nv, Base(p, nu, nv, "Diamonds"), false);
      L.Add(foldD);

      var foldH = M("Folded", "Pyramids on hexagons", 1, 1);
      foldH.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Honeycomb"), false);
      L.Add(foldH);

      var foldH2 = M("Folded", "Pyramids on large hexagons", 1, 1);
      foldH2.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Honeycomb large"), false);
      L.Add(foldH2);

      var dent = M("Folded", "Dented triangles (inverted folds)", 1, 1);
      dent.Custom = (p, nu, nv) => Folded(p, nu, nv, Base(p, nu, nv, "Triangles /"), true);
      L.Add(dent);

      var dent2 = M("Folded", "Dented squares (coffers)", 1, 1);
      dent2.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Square grid"), true);
      L.Add(dent2);

      var foldOrg = M("Folded", "Folded organic triangulation", 1, 1);
      foldOrg.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         AddTriangles(g, OrganicTriangles(g, p, nu, nv, 0.4, false));
         return Folded(p, nu, nv, g, false);
      };
      L.Add(foldOrg);

      var foldV = M("Folded", "Folded Voronoi cells", 1, 1);
      foldV.Custom = (p, nu, nv) => {
         var g = new SpaceFrameGraph { NU = nu, NV = nv };
         Dual(g, OrganicTriangles(g, p, nu, nv, 0.3, false));
         return Folded(p, nu, nv, g, false);
      };
      L.Add(foldV);

      var foldOct = M("Folded", "Pyramids on octagons & diamonds", 1, 1);
      foldOct.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Octagons & diamonds (4.8.8)"), false);
      L.Add(foldOct);

      var foldK = M("Folded", "Folded kagome", 1, 1);
      foldK.Custom = (p, nu, nv) =>
         Folded(p, nu, nv, Base(p, nu, nv, "Kagome (triangles & hexagons)"), false);
      L.Add(foldK);
   }

   /// <summary>
   /// Gcd(0, 0) is 0 and Gcd(n, 0) is n; Graph relies on both.
   /// </summary>
   static int Gcd(int a, int b) {
      while(b != 0) {
         int t = a % b;
         a = b;
         b = t;
      }
      return a;
   }

   /// <summary>Whether a stick is kept by the gradient rule at its position in the bay
   /// field.</summary>
   static bool GradKeep(int rule, int i0, int j0, int i1, int j1, int nu, int nv) {
      // Midpoint of the stick, in normalised 0..1 coordinates.
      double cu = (i0 + i1) / 2.0 / nu, cv = (j0 + j1) / 2.0 / nv;
      bool vert = i0 == i1, horiz = j0 == j1, diag = !vert && !horiz;
      switch (rule) {
      case 0: // verticals: all at the bottom, thinning out upwards
         if(!vert) return true;
         // Below cv 0.34 every vertical stays; up to 0.67 every second column; above that every
         // fourth.
         return cv < 0.34 || (cv < 0.67 ? i0 % 2 == 0 : i0 % 4 == 0);
      case 1: { // denser at the edges
         // d is the distance to the nearest field edge, 0..0.5. Within 0.2 every stick stays;
         // further in, only every second row and column.
         double d = Math.Min(Math.Min(cu, 1 - cu), Math.Min(cv, 1 - cv));
         if(horiz) return d < 0.2 || j0 % 2 == 0;
         return vert ? d < 0.2 || i0 % 2 == 0 : true;
      }
      case 2: // diagonals thinning out along U
         if(!diag) return true;
         // The first third keeps all diagonals and the middle third half, in a checker. The last
         // third keeps one column in three and one row in two, about a sixth.
         return cu >= 0.33 && cu < 0.66
                    ? (Math.Min(i0, i1) + Math.Min(j0, j1)) % 2 == 0
                    : cu < 0.33
                        ? true
                        : Math.Min(i0, i1) % 3 == 0 && Math.Min(j0, j1) % 2 == 0;
      case 3: // triangles near both supports, quads nearer the middle
         if(!diag) return true;
         // The outer quarters keep all diagonals, and 0.4..0.6 keeps none. In between, bays where
         // (i + j) % 3 == 0 keep theirs.
         if(cu < 0.25 || cu > 0.75) return true;
         return (Math.Min(i0, i1) + Math.Min(j0, j1)) % 3 == 0 && cu > 0.15 && cu < 0.85
                && (cu < 0.4 || cu > 0.6);
      default:
         return true;
      }
   }

   // ===================== API motifs: panels from strut faces =====================

   /// <summary>Whether two sticks properly cross. Collinear overlaps and shared ends do not
   /// count.</summary>
   static bool Crosses(SpaceFrameGraph g) {
      int n = g.Edges.Count;
      // Above 20000 sticks the check is skipped and the graph treated as crossing, which sends
      // Graph to per-bay panels.
      if(n > 20000) return true; // too many to check; treated as crossing
      Func<int, int[]> xy = id => {
         g.I(id, out int i, out int j);
         return [i, j];
      };
      var cell = new Dictionary<long, List<int>>();
      const long big = 100003;
      var A = new int[n][];
      var B = new int[n][];
      for(int k = 0; k < n; k++) {
         A[k] = xy(g.Edges[k][0]);
         B[k] = xy(g.Edges[k][1]);
         // a segment may cross a bay; rasterise its bounding box coarsely
         int i0 = Math.Min(A[k][0], B[k][0]), i1 = Math.Max(A[k][0], B[k][0]);
         int j0 = Math.Min(A[k][1], B[k][1]), j1 = Math.Max(A[k][1], B[k][1]);
         // A stick is listed in every bay of its bounding box, and in at least one even when
         // straight. Only sticks sharing a bay are compared.
         for(int i = i0; i < Math.Max(i0 + 1, i1); i++)
         for(int j = j0; j < Math.Max(j0 + 1, j1); j++) {
            // Keys are distinct while j stays below 100003.
            long key = i * big + j;
            if(!cell.TryGetValue(key, out var l)) cell[key] = l = [];
            l.Add(k);
         }
      }
      foreach(var l in cell.Values)
      for(int x = 0; x < l.Count; x++)
      for(int y = x + 1; y < l.Count; y++)
         if(ProperCross(A[l[x]], B[l[x]], A[l[y]], B[l[y]])) return true;
      return false;
   }

   static bool ProperCross(int[] a, int[] b, int[] c, int[] d) {
      Func<int[], int[], int[], long> cross =
         (p, q, r) => ((long)(q[0] - p[0]) * (r[1] - p[1])) - ((long)(q[1] - p[1]) * (r[0] - p[0]));
      long d1 = cross(c, d, a), d2 = cross(c, d, b);
      long d3 = cross(a, b, c), d4 = cross(a, b, d);
      // Strict signs only: a touching end or a collinear overlap gives a zero and does not count.
      return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
             && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
   }

   /// <summary>The faces of the planar subdivision of the straight sticks, as polygons of node ids,
   /// counter-clockwise. The outer face is left out; a face with more than 24 sides is left out, so
   /// that it does not expand into dozens of triangles.</summary>
   public static List<int[]> FacesOf(SpaceFrameGraph g, bool keepCollinear = false) {
      // rotation system: at each node, the neighbours in counter-clockwise order
      var nbrs = new Dictionary<int, List<int>>();
      foreach(var e in g.Edges) {
         if(!nbrs.TryGetValue(e[0], out var l)) nbrs[e[0]] = l = [];
         l.Add(e[1]);
         if(!nbrs.TryGetValue(e[1], out l)) nbrs[e[1]] = l = [];
         l.Add(e[0]);
      }
      Func<int, double[]> xy = id => {
         g.I(id, out int i, out int j);
         return [i, j];
      };
      foreach(int id in new List<int>(nbrs.Keys)) {
         var o = xy(id);
         // Sorts the neighbours counter-clockwise by angle.
         nbrs[id].Sort((a, b) => {
            var pa = xy(a);
            var pb = xy(b);
            return Math.Atan2(pa[1] - o[1], pa[0] - o[0])
               .CompareTo(Math.Atan2(pb[1] - o[1], pb[0] - o[0]));
         });
      }
      // next edge around a face: leaving by x->y, take the previous edge at y - "turn to the
      // right" along the face when it is traversed counter-clockwise
      var seen = new HashSet<long>(LongKey.Instance);
      var faces = new List<int[]>();
      foreach(int x in nbrs.Keys)
      foreach(int y in nbrs[x]) {
         // Directed key: each direction of a stick belongs to exactly one face, so each is walked
         // once.
         long key = (long)x * 1000003 + y;
         if(seen.Contains(key)) continue;
         var f = new List<int>();
         int u = x, v = y;
         bool closed = true;
         const int max = 128;
         for(int it = 0; it < max; it++) {
            seen.Add((long)u * 1000003 + v);
            f.Add(u);
            var l = nbrs[v];
            int idx = l.IndexOf(u);
            // The neighbour just before u in the counter-clockwise order at v.
            int next = l[(idx - 1 + l.Count) % l.Count];
            u = v;
            v = next;
            if(u == x && v == y) break;
            // A loop longer than 128 steps counts as open and is dropped.
            if(it == max - 1) closed = false;
         }
         if(!closed || f.Count < 3) continue;
         // signed area: a clockwise loop is the infinite face
         double area = 0;
         for(int i = 0; i < f.Count; i++) {
            var p = xy(f[i]);
            var q = xy(f[(i + 1) % f.Count]);
            // This sums to twice the signed area, and only the sign matters; zero-area loops are
            // dropped too.
            area += (p[0] * q[1]) - (q[0] * p[1]);
         }
         if(area <= 0) continue;
         // The corners on one straight line carry nothing: they lie in the strokes on either
         // side anyway, and keeping them cuts the panel into a dozen slivers of sheet.
         var g2 = new List<int>();
         for(int i = 0; i < f.Count; i++) {
            var a = xy(f[(i + f.Count - 1) % f.Count]);
            var b = xy(f[i]);
            var c = xy(f[(i + 1) % f.Count]);
            // A zero cross product marks a straight corner. The midpoint (1,0) on the side of a
            // 2×2 face drops out, leaving four corners.
            double cross = (b[0] - a[0]) * (c[1] - b[1]) - ((b[1] - a[1]) * (c[0] - b[0]));
            if(keepCollinear || Math.Abs(cross) > 1e-9) g2.Add(f[i]);
         }
         // Dropping straight corners can leave fewer than three, and such faces are skipped.
         if(g2.Count >= 3 && g2.Count <= 24)
            faces.Add(g2.ToArray());
      }
      return faces;
   }
}
