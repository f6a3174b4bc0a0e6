/*
 * Builds, once and lazily, the catalogue of library space-frame motifs that Graph tiles over the
 * bay grid. Each motif is a tile of PW × PH bays whose sticks are given in tile-local bay
 * coordinates; Graph offsets them by every tile position, cuts long sticks at the grid nodes they
 * pass through and drops repeated node pairs. The Planar flag set here decides whether Graph
 * traces panels from the stick faces or uses one panel per bay. Building the list also fills
 * gradRules, and the Random motifs carry a Rule that Graph calls per stick with a seeded Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core {
   /// <summary>Typologies of space frames: orthogonal bay fields and hexagonal
   /// tessellations.</summary>
   public static partial class SpaceFrameMotifs {
      /// <summary>
      /// Cache for All; it stays null until the first read of All.
      /// </summary>
      static List<SfMotif> _all;

      #region Properties
      /// <summary>
      /// Build runs on the first read and the list is kept in _all. Graph reads All before it looks
      /// in gradRules, so the gradient rules are always filled by the time they are needed.
      /// </summary>
      public static List<SfMotif> All => _all ?? (_all = Build());
      /// <summary>
      /// One display string per motif, in the same order as All, so an index into Names is a valid
      /// index for All and for SpaceFrameParameters.Motif.
      /// </summary>
      public static string[] Names => All.Select(m => m.ToString()).ToArray();
      public static int Count => All.Count;
      #endregion

      #region Static Methods
      /// <summary>
      /// Factory for an empty motif with a group, a name and a tile size in bays; the callers then
      /// add sticks and set the flags.
      /// </summary>
      static SfMotif M(string group, string name, int pw, int ph, string note = null) {
         return new() { Group = group, Name = name, PW = pw, PH = ph, Note = note };
      }

      // ===================== orthogonal bays =====================

      static SfMotif Rect(int a, int b) {
         // The tile is a×b bays but only its bottom and left sides are drawn. The next tile's
         // bottom and left sides close it, and Graph's outline closes the last row and column.
         // Example: Rect(2,1) gives (0,0)-(1,0), (1,0)-(2,0) and (0,0)-(0,1), which makes bays 2
         // wide and 1 high.
         var m = M("Orthogonal", a == 1 && b == 1 ? "Square grid" : "Rectangles " + a + "×" + b, a, b);
         for(int i = 0; i < a; i++) m.Add(i, 0, i + 1, 0);
         for(int j = 0; j < b; j++) m.Add(0, j, 0, j + 1);
         return m;
      }

      static SfMotif Bond(int a, int b) {
         // Two brick courses, each b bays high, in a tile 2a wide. Each course has a full
         // horizontal line and verticals a apart, and the upper course is shifted by off.
         var m = M("Orthogonal", "Running bond " + a + "×" + b, 2 * a, 2 * b);
         for(int row = 0; row < 2; row++) {
            for(int i = 0; i < 2 * a; i++) m.Add(i, row * b, i + 1, row * b);
            // off is a rounded up to a whole number of bays and then halved (ceil(a/2)). Example:
            // a=3 gives 1+1=2, so the upper verticals sit at 2 and 5 while the lower ones sit at 0
            // and 3.
            int off = row == 0 ? 0 : a / 2 + (a % 2 == 1 ? 1 : 0);
            for(int j = 0; j < b; j++) {
               m.Add(off, row * b + j, off, row * b + j + 1);
               m.Add(off + a, row * b + j, off + a, row * b + j + 1);
            }
         }
         return m;
      }

      static SfMotif Basket(int n) {
         // Four n×n cells: cells with (ci+cj) even get horizontal lines, the others vertical ones.
         // The cell borders drawn afterwards repeat some of those lines, but Graph ignores a node
         // pair it has already added, so the repeats make no extra sticks.
         var m = M("Orthogonal", "Basketweave " + n, 2 * n, 2 * n);
         for(int ci = 0; ci < 2; ci++)
         for(int cj = 0; cj < 2; cj++) {
            int x = ci * n, y = cj * n;
            bool horiz = (ci + cj) % 2 == 0;
            for(int k = 0; k <= n; k++) {
               if(horiz)
                  for(int t = 0; t < n; t++) m.Add(x + t, y + k, x + t + 1, y + k);
               else
                  for(int t = 0; t < n; t++) m.Add(x + k, y + t, x + k, y + t + 1);
            }
            for(int t = 0; t < n; t++) {
               m.Add(x + t, y, x + t + 1, y);
               m.Add(x + t, y + n, x + t + 1, y + n);
            }
            for(int t = 0; t < n; t++) {
               m.Add(x, y + t, x, y + t + 1);
               m.Add(x + n, y + t, x + n, y + t + 1);
            }
         }
         return m;
      }

      static SfMotif Pinwheel(int n) {
         // Tile of w = 2n+1 bays with a full border and a unit centre square at (n,n)-(n+1,n+1).
         // One arm of length n runs from each side of the tile to one corner of that square.
         // Example n=1: the arms are (1,0)-(1,1), (2,1)-(3,1), (2,2)-(2,3) and (0,2)-(1,2), each
         // touching a different corner of the centre square.
         var m = M("Orthogonal", "Pinwheel " + (2 * n + 1), 2 * n + 1, 2 * n + 1);
         int w = 2 * n + 1;
         for(int t = 0; t < w; t++) {
            m.Add(t, 0, t + 1, 0);
            m.Add(t, w, t + 1, w);
         }
         for(int t = 0; t < w; t++) {
            m.Add(0, t, 0, t + 1);
            m.Add(w, t, w, t + 1);
         }
         for(int f = 0; f < n; f++) {
            m.Add(n, f, n, f + 1);
            m.Add(n + 1 + f, n, n + 2 + f, n);
            m.Add(n + 1, n + 1 + f, n + 1, n + 2 + f);
            m.Add(f, n + 1, f + 1, n + 1);
         }
         // closing the centre ring
         m.Add(n, n, n + 1, n);
         m.Add(n + 1, n, n + 1, n + 1);
         m.Add(n + 1, n + 1, n, n + 1);
         m.Add(n, n + 1, n, n);
         return m;
      }

      /// <summary>Diagrid: legs from the upper nodes to the lower ones. p:q = run:rise of one
      /// bay.</summary>
      static SfMotif Diagrid(int p, int q, bool rings, bool verts, string group = "Diagrid") {
         // The node (p,q) in the middle of the 2p×2q tile gets four legs, one to each tile corner.
         // Graph splits a leg at gcd(p,q) grid nodes. Example: p=q=2 cuts (2,2)-(0,0) at (1,1).
         string name = (p == 1 && q == 1) ? "Diamonds" : "Diagrid " + p + ":" + q;
         if(rings) name += " + rings";
         if(verts) name += " + verticals";
         var m = M(group, name, 2 * p, 2 * q);
         m.Add(p, q, 0, 0);
         m.Add(p, q, 2 * p, 0);
         m.Add(p, q, 0, 2 * q);
         m.Add(p, q, 2 * p, 2 * q);
         // The second ring runs from (p,q) to (3p,q) and so reaches into the next tile, putting a
         // ring through the centre row as well as the tile edge. The vertical at (p,q) below does
         // the same upwards.
         if(rings) {
            m.Add(0, 0, 2 * p, 0);
            m.Add(p, q, 3 * p, q);
         }
         if(verts) {
            m.Add(0, 0, 0, 2 * q);
            m.Add(p, q, p, 3 * q);
         }
         // The bottom node (p,q) does not descend into its own plane, so if the rings or
         // verticals are present while p>1 and q>1, two ridges of the helper plane (x=p)
         // cross inside one bay.
         if(p > 1 && q > 1 && (rings || verts)) m.Planar = false;
         // For these cases panels are not traced from faces, so Graph uses one quadrilateral per
         // bay.
         if(rings && p > 1 || verts && q > 1) m.Planar = false;
         return m;
      }

      // ===================== hexagonal =====================

      /// <summary>Diagonals of the triangular grid in one bay. dir: 0 ‘/’, 1 ‘\’, 2 rows, 3
      /// columns, 4 checkerboard.</summary>
      static SfMotif Tri(int a, int b, int dir, string name) {
         // The tile holds 2×2 blocks of a×b bays. Each block gets its bottom and left sides and
         // one diagonal across the whole block.
         var m = M("Triangulated", name, 2 * a, 2 * b);
         for(int bi = 0; bi < 2; bi++)
         for(int bj = 0; bj < 2; bj++) {
            int x = bi * a, y = bj * b;
            for(int t = 0; t < a; t++) m.Add(x + t, y, x + t + 1, y);
            for(int t = 0; t < b; t++) m.Add(x, y + t, x, y + t + 1);
            // fwd picks '/' over '\'. dir 0 is always '/', dir 1 never (all '\'), dir 2 uses '/'
            // in the lower block row, dir 3 uses '/' in the left block column, and dir 4 uses '/'
            // where bi+bj is even.
            bool fwd = dir == 0 || dir == 2 && bj == 0 || dir == 3 && bi == 0
                       || dir == 4 && (bi + bj) % 2 == 0;
            if(fwd)
               m.Add(x, y, x + a, y + b);
            else
               m.Add(x + a, y, x, y + b);
         }
         return m;
      }

      /// <summary>
      /// Two half-sticks across each short bay, so joints sit exactly between them and
      /// the lines run through them.
      /// </summary>
      static SfMotif Chevron(int k, bool rows) {
         // Rows use a tile 1 wide and 2k high; columns use one 2k wide and 1 high.
         var m = M("Triangulated", (rows ? "Chevron rows " : "Chevron columns ") + k,
                    rows ? 1 : 2 * k, rows ? 2 * k : 1);
         int span = rows ? 2 * k : 2 * k;
         for(int t = 0; t < span; t++) {
            // The diagonal direction flips every k bays. Example k=2: t=0,1 give '/', t=2,3 give
            // '\', and then the tile repeats.
            bool colA = t / k % 2 == 0;
            if(rows) {
               m.Add(0, t, 1, t);
               m.Add(0, t, 0, t + 1);
               if(colA)
                  m.Add(0, t, 1, t + 1);
               else
                  m.Add(1, t, 0, t + 1);
            } else {
               m.Add(t, 0, t + 1, 0);
               m.Add(t, 0, t, 1);
               if(colA)
                  m.Add(t, 0, t + 1, 1);
               else
                  m.Add(t + 1, 0, t, 1);
            }
         }
         return m;
      }

      /// <summary>
      /// Horizontal lines of hexagons. spokes=true adds centre-to-node ribs (geodesic).
      /// </summary>
      static SfMotif Hex(int w, int h, string name, bool spokes = false) {
         // Two brick-like courses of height h in a w-wide tile, the upper one shifted by mid.
         // Every joint then meets three sticks, which is what gives the hexagon pattern.
         var m = M("Hexagonal", name, w, 2 * h);
         int mid = w / 2; // mid-cell node of the upper grid
                          // lower grid: ordinary square grid of the size w × h
         for(int row = 0; row < 2; row++) {
            int y0 = row * h;
            int xo = row == 0 ? 0 : mid;
            for(int i = 0; i < w; i++) m.Add(i, y0, i + 1, y0);
            for(int j = 0; j < h; j++) m.Add(xo, y0 + j, xo, y0 + j + 1);
            // Spokes need an integer centre row y0+h/2, so they are only drawn when h is even.
            // Example Hex(4,2,..,true): mid=2, and the lower centre (2,1) is joined to (0,0),
            // (4,0), (0,2), (4,2), (2,0) and (2,2).
            if(spokes && h % 2 == 0) {
               int cx = xo + mid, cy = y0 + h / 2;
               m.Add(cx, cy, xo, y0);
               m.Add(cx, cy, xo + w, y0);
               m.Add(cx, cy, xo, y0 + h);
               m.Add(cx, cy, xo + w, y0 + h);
               m.Add(cx, cy, cx, y0);
               m.Add(cx, cy, cx, y0 + h);
            }
         }
         return m;
      }

      /// <summary>
      /// Motif order here is the index order of All, which is what SpaceFrameParameters.Motif
      /// selects. Adding or moving a motif shifts the indices of every motif after it.
      /// </summary>
      static List<SfMotif> Build() {
         var L = new List<SfMotif>();

         // ===== orthogonal =====
         L.Add(Rect(1, 1)); L.Add(Rect(2, 1)); L.Add(Rect(1, 2)); L.Add(Rect(3, 1)); L.Add(Rect(1, 3));
         L.Add(Rect(2, 2)); L.Add(Rect(3, 2)); L.Add(Rect(2, 3)); L.Add(Rect(4, 2)); L.Add(Rect(3, 3));
         L.Add(Bond(2, 1)); L.Add(Bond(3, 1)); L.Add(Bond(2, 2)); L.Add(Bond(4, 2)); L.Add(Bond(4, 1));

         L.Add(Basket(2));
         L.Add(Basket(3));
         L.Add(Pinwheel(1)); L.Add(Pinwheel(2));

         // coffers
         var coff = M("Orthogonal", "Coffers with crossed centres", 3, 3);
         // Bottom and left sides of the three bays, plus an X in the middle bay.
         for(int i = 0; i < 3; i++) {
            coff.Add(i, 0, i + 1, 0);
            coff.Add(0, i, 0, i + 1);
         }
         coff.Add(1, 1, 2, 2);
         coff.Add(2, 1, 1, 2);
         // The X crosses mid-bay without a node, so face tracing is switched off and Graph uses
         // bay panels.
         coff.Planar = false;
         L.Add(coff);

         var chk2 = M("Orthogonal", "Squares & crossed squares (checker)", 2, 2);
         for(int i = 0; i < 2; i++) {
            chk2.Add(i, 0, i + 1, 0);
            chk2.Add(i, 1, i + 1, 1);
            chk2.Add(0, i, 0, i + 1);
            chk2.Add(1, i, 1, i + 1);
         }
         // Crossed diagonals in bays (0,0) and (1,1) only. The other two bays of the checker stay
         // plain squares.
         chk2.Add(0, 0, 1, 1);
         chk2.Add(1, 0, 0, 1);
         chk2.Add(1, 1, 2, 2);
         chk2.Add(2, 1, 1, 2);
         chk2.Planar = false;
         L.Add(chk2);

         var waffle = M("Orthogonal", "Waffle 2 with sub-grid", 4, 4);
         // Grid lines every two bays, plus the extra lines at 1 added below. The spacing therefore
         // runs 1, 1, 2 within each 4-bay tile.
         for(int i = 0; i < 4; i++) for(int j = 0; j <= 4; j += 2) waffle.Add(i, j, i + 1, j);
         for(int j = 0; j < 4; j++) for(int i = 0; i <= 4; i += 2) waffle.Add(i, j, i, j + 1);
         for(int i = 0; i < 4; i++) waffle.Add(i, 1, i + 1, 1);
         for(int j = 0; j < 4; j++) waffle.Add(1, j, 1, j + 1);
         L.Add(waffle);

         // ribs (parallel lines)
         for(int k = 1; k <= 3; k++) {
            // Outline is off, so Graph adds no border and only the parallel lines remain.
            var r = M("Ribs", "Ribs along U every " + k, 1, k); r.Add(0, 0, 1, 0); r.Outline = false; L.Add(r);
         }
         for(int k = 1; k <= 3; k++) {
            var r = M("Ribs", "Ribs along V every " + k, k, 1); r.Add(0, 0, 0, 1); r.Outline = false; L.Add(r);
         }

         foreach(var pq in new[] { new[] { 1, 1 }, new[] { 2, 1 }, new[] { 1, 2 } })
         foreach(var sign in new[] { 0, 1 }) {
            var r = M("Ribs", "Diagonal ribs " + pq[0] + ":" + pq[1] + (sign == 0 ? " /" : " \\"),
                       pq[0], pq[1]);
            // One rib per tile along the tile's diagonal. These ratios all have gcd 1, so Graph
            // keeps each rib as one stick.
            if(sign == 0)
               r.Add(0, 0, pq[0], pq[1]);
            else
               r.Add(pq[0], 0, 0, pq[1]);
            r.Outline = false;
            L.Add(r);
         }

         // diagrids: 1:1, 1:2, 2:1, 1:3, 3:1, 2:2, 2:3, 3:2, 1:4
         int[][] ratios = { new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 1 }, new[] { 1, 3 }, new[] { 3, 1 },
                            new[] { 2, 2 }, new[] { 2, 3 }, new[] { 3, 2 }, new[] { 1, 4 } };
         // Plain diagrids, then with rings, with verticals, and with both. Each list holds only
         // the ratios built for that variant.
         foreach(var r in ratios) L.Add(Diagrid(r[0], r[1], false, false));
         int[][] rr = { new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 1 }, new[] { 1, 3 }, new[] { 2, 2 }, new[] { 1, 4 } };
         foreach(var r in rr) L.Add(Diagrid(r[0], r[1], true, false));
         int[][] rv = { new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 1 }, new[] { 2, 2 } };
         foreach(var r in rv) L.Add(Diagrid(r[0], r[1], false, true));
         int[][] rvr = { new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 2 } };
         foreach(var r in rvr) L.Add(Diagrid(r[0], r[1], true, true));

         // diagonals of two spans - von Mises
         var vm = M("Diagrid", "Large diamonds over a fine square grid", 2, 2);
         // A fine 2×2 square grid. The four sticks after it form a diamond through the midpoints
         // of the tile's sides, and each of them is a diagonal of one bay.
         for(int i = 0; i < 2; i++) for(int j = 0; j <= 2; j++) vm.Add(i, j, i + 1, j);
         for(int i = 0; i < 2; i++) for(int j = 0; j <= 2; j++) vm.Add(j, i, j, i + 1);
         vm.Add(1, 0, 2, 1);
         vm.Add(2, 1, 1, 2);
         vm.Add(1, 2, 0, 1);
         vm.Add(0, 1, 1, 0);
         L.Add(vm);

         // diagonals in every other bay (0/1 on the lattice) - a classic parquet
         var par = M("Diagrid", "Diamonds in every other bay", 2, 1);
         // An X in the first bay only; the second bay stays open. The X has no node at its
         // crossing, hence Planar is off.
         par.Add(0, 0, 1, 0);
         par.Add(1, 0, 2, 0);
         par.Add(0, 0, 0, 1);
         par.Add(1, 0, 1, 1);
         par.Add(0, 0, 1, 1);
         par.Add(1, 0, 0, 1);
         par.Planar = false;
         L.Add(par);

         // ===== triangulated =====
         L.Add(Tri(1, 1, 0, "Triangles /"));
         L.Add(Tri(1, 1, 1, "Triangles \\"));
         L.Add(Tri(1, 1, 2, "Triangles, alternating rows"));
         L.Add(Tri(1, 1, 4, "Triangles, checkerboard"));
         L.Add(Tri(2, 1, 0, "Triangles 2×1"));
         L.Add(Tri(1, 2, 0, "Triangles 1×2"));
         L.Add(Tri(2, 2, 0, "Triangles 2×2"));
         L.Add(Tri(2, 2, 4, "Triangles 2×2 checkerboard"));
         for(int k = 1; k <= 4; k++) L.Add(Chevron(k, true));
         for(int k = 2; k <= 4; k++) L.Add(Chevron(k, false));

         // ===== bracing =====
         var warren = M("Bracing", "Warren truss (no verticals)", 2, 1);
         // Top and bottom chords with one diagonal up and one down per 2-bay tile and no
         // verticals. Verticals only appear at the grid ends when the outline is on.
         warren.Add(0, 0, 1, 0);
         warren.Add(1, 0, 2, 0);
         warren.Add(0, 1, 1, 1);
         warren.Add(1, 1, 2, 1);
         warren.Add(0, 0, 1, 1);
         warren.Add(1, 1, 2, 0);
         L.Add(warren);

         // Per bay: bottom, left and a '/' diagonal. Howe below uses '\' instead.
         var pratt = M("Bracing", "Pratt truss", 1, 1);
         pratt.Add(0, 0, 1, 0);
         pratt.Add(0, 0, 0, 1);
         pratt.Add(0, 0, 1, 1);
         L.Add(pratt);

         var howe = M("Bracing", "Howe truss", 1, 1);
         howe.Add(0, 0, 1, 0);
         howe.Add(0, 0, 0, 1);
         howe.Add(1, 0, 0, 1);
         L.Add(howe);

         // Both diagonals start on the left side at (0,0) and (0,2) and meet at (1,1) on the right
         // side, forming a K over the 1×2 tile.
         var kbr = M("Bracing", "K-bracing", 1, 2);
         kbr.Add(0, 0, 1, 0);
         kbr.Add(0, 0, 0, 1);
         kbr.Add(0, 1, 0, 2);
         kbr.Add(0, 0, 1, 1);
         kbr.Add(0, 2, 1, 1);
         L.Add(kbr);

         // Both diagonals rise from the bottom chord at (0,0) and (2,0) to the apex (1,1). The top
         // chord comes from the next tile's bottom row. V bracing below mirrors this, from (0,1)
         // and (2,1) down to (1,0).
         var chev = M("Bracing", "Chevron bracing (inverted V)", 2, 1);
         chev.Add(0, 0, 1, 0);
         chev.Add(1, 0, 2, 0);
         chev.Add(0, 0, 0, 1);
         chev.Add(0, 0, 1, 1);
         chev.Add(2, 0, 1, 1);
         L.Add(chev);

         var vb = M("Bracing", "V bracing", 2, 1);
         vb.Add(0, 0, 1, 0);
         vb.Add(1, 0, 2, 0);
         vb.Add(0, 0, 0, 1);
         vb.Add(0, 1, 1, 0);
         vb.Add(2, 1, 1, 0);
         L.Add(vb);

         var xb = M("Bracing", "X-bracing", 1, 1);
         xb.Add(0, 0, 1, 0);
         xb.Add(0, 0, 0, 1);
         xb.Add(0, 0, 1, 1);
         xb.Add(1, 0, 0, 1);
         xb.Planar = false;
         L.Add(xb);

         var xa = M("Bracing", "X-bracing every other bay", 2, 1);
         xa.Add(0, 0, 1, 0);
         xa.Add(1, 0, 2, 0);
         xa.Add(0, 0, 0, 1);
         xa.Add(1, 0, 1, 1);
         xa.Add(0, 0, 1, 1);
         xa.Add(1, 0, 0, 1);
         xa.Planar = false;
         L.Add(xa);

         var xc = M("Bracing", "X-bracing checkerboard", 2, 2);
         // Crossed diagonals only in bays (0,0) and (1,1) of each 2×2 tile.
         for(int i = 0; i < 2; i++)
         for(int j = 0; j < 2; j++) {
            xc.Add(i, j, i + 1, j);
            xc.Add(i, j, i, j + 1);
            if((i + j) % 2 == 0) {
               xc.Add(i, j, i + 1, j + 1);
               xc.Add(i + 1, j, i, j + 1);
            }
         }
         xc.Planar = false;
         L.Add(xc);

         var big = M("Bracing", "X-bracing 2×2 bays", 2, 2);
         for(int i = 0; i < 2; i++) {
            big.Add(i, 0, i + 1, 0);
            big.Add(0, i, 0, i + 1);
         }
         // Graph cuts each long diagonal at (1,1), so the two sticks meet in a joint there. Planar
         // is still switched off for this motif.
         big.Add(0, 0, 2, 2);
         big.Add(2, 0, 0, 2);
         big.Planar = false;
         L.Add(big);

         var vier = M("Bracing", "Vierendeel 2×1 (no diagonals)", 2, 1);
         // Bottom chord and one vertical every two bays, with no diagonals at all.
         vier.Add(0, 0, 1, 0);
         vier.Add(1, 0, 2, 0);
         vier.Add(0, 0, 0, 1);
         L.Add(vier);

         var saw = M("Bracing", "Sawtooth", 2, 1);
         saw.Add(0, 0, 1, 0);
         saw.Add(1, 0, 2, 0);
         saw.Add(0, 0, 0, 1);
         // Two parallel '/' diagonals per tile and one vertical every two bays, which gives a
         // sawtooth profile.
         saw.Add(0, 0, 1, 1);
         saw.Add(1, 0, 2, 1);
         L.Add(saw);

         // ===== hexagonal =====
         L.Add(Hex(2, 1, "Honeycomb"));
         L.Add(Hex(2, 2, "Honeycomb tall"));
         L.Add(Hex(4, 2, "Honeycomb large"));
         L.Add(Hex(4, 1, "Honeycomb flat"));
         L.Add(Hex(6, 3, "Honeycomb 6×3"));
         L.Add(Hex(4, 2, "Honeycomb with spokes (geodesic)", true));
         L.Add(Hex(6, 2, "Honeycomb 6×2 with spokes", true));

         var turned = M("Hexagonal", "Honeycomb turned", 2, 2); // side edges instead of mid-edges
         // Verticals at x=0 and x=1 and one short horizontal per row, alternating sides. Every
         // joint meets three sticks, like Hex but turned a quarter.
         for(int j = 0; j < 2; j++) {
            turned.Add(0, j, 0, j + 1);
            turned.Add(1, j, 1, j + 1);
         }
         turned.Add(0, 0, 1, 0);
         turned.Add(1, 1, 2, 1);
         L.Add(turned);

         var turned2 = M("Hexagonal", "Honeycomb turned, tall", 4, 2);
         for(int j = 0; j < 2; j++) {
            turned2.Add(0, j, 0, j + 1);
            turned2.Add(2, j, 2, j + 1);
         }
         turned2.Add(0, 0, 2, 0);
         turned2.Add(2, 1, 4, 1);
         L.Add(turned2);

         // elongated / flat-headed
         var ort = M("Hexagonal", "Elongated hexagons", 3, 2);
         // Horizontals across the full 3-bay width at y=0 and y=1. Verticals at x=0 in the lower
         // row and x=2 in the upper row offset the courses to give long hexagons.
         for(int i = 0; i < 3; i++) {
            ort.Add(i, 0, i + 1, 0);
            ort.Add(i, 1, i + 1, 1);
         }
         ort.Add(0, 0, 0, 1);
         ort.Add(2, 1, 2, 2);
         L.Add(ort);

         // ===== mixed tilings =====

         var kagome = M("Mixed tilings", "Kagome (triangles & hexagons)", 2, 2);
         // Chords along the bottom and left, the top and right edges between (1,2) and (2,2) and
         // between (2,1) and (2,2), and two corner-cutting diagonals. Together they leave the
         // triangles and hexagons of the kagome pattern.
         kagome.Add(0, 0, 1, 0);
         kagome.Add(1, 0, 2, 0);
         kagome.Add(0, 0, 0, 1);
         kagome.Add(0, 1, 0, 2);
         kagome.Add(1, 0, 2, 1);
         kagome.Add(0, 1, 1, 2);
         kagome.Add(1, 2, 2, 2);
         kagome.Add(2, 1, 2, 2);
         L.Add(kagome);

         var kagomeBig = M("Mixed tilings", "Kagome large", 4, 4);
         for(int i = 0; i < 4; i++) {
            kagomeBig.Add(i, 0, i + 1, 0);
            kagomeBig.Add(i, 4, i + 1, 4);
         }
         for(int j = 0; j < 4; j++) {
            kagomeBig.Add(0, j, 0, j + 1);
            kagomeBig.Add(4, j, 4, j + 1);
         }
         kagomeBig.Add(2, 0, 4, 2);
         kagomeBig.Add(0, 2, 2, 4);
         kagomeBig.Add(0, 2, 2, 0);
         kagomeBig.Add(2, 4, 4, 2);
         L.Add(kagomeBig);

         var oct = M("Mixed tilings", "Octagons & diamonds (4.8.8)", 3, 3);
         // The octagon cuts each tile corner with a bay diagonal. At a shared corner, four tiles'
         // cuts close a diamond. Example: around (3,0) the cuts run through (2,0), (3,1), (4,0)
         // and (3,-1).
         oct.Add(1, 0, 2, 0);
         oct.Add(2, 0, 3, 1);
         oct.Add(3, 1, 3, 2);
         oct.Add(3, 2, 2, 3);
         oct.Add(2, 3, 1, 3);
         oct.Add(1, 3, 0, 2);
         oct.Add(0, 2, 0, 1);
         oct.Add(0, 1, 1, 0);
         L.Add(oct);

         var octBig = M("Mixed tilings", "Octagons & squares, large", 4, 4);
         octBig.Add(1, 0, 3, 0);
         octBig.Add(3, 0, 4, 1);
         octBig.Add(4, 1, 4, 3);
         octBig.Add(4, 3, 3, 4);
         octBig.Add(3, 4, 1, 4);
         octBig.Add(1, 4, 0, 3);
         octBig.Add(0, 3, 0, 1);
         octBig.Add(0, 1, 1, 0);
         L.Add(octBig);

         var snub = M("Mixed tilings", "Squares & triangles (snub-like)", 2, 2);
         for(int i = 0; i < 2; i++)
         for(int j = 0; j < 2; j++) {
            // Square grid plus a '/' diagonal in the bays where i+j is odd, namely (1,0) and
            // (0,1).
            snub.Add(i, j, i + 1, j);
            snub.Add(i, j, i, j + 1);
            if((i + j) % 2 == 1) snub.Add(i, j, i + 1, j + 1);
         }
         L.Add(snub);

         var trihex = M("Mixed tilings", "Triangles & hexagons (trihex, large)", 4, 2);
         for(int i = 0; i < 4; i++) {
            trihex.Add(i, 0, i + 1, 0);
            trihex.Add(i, 2, i + 1, 2);
         }
         trihex.Add(0, 0, 1, 1);
         trihex.Add(1, 1, 2, 0);
         trihex.Add(2, 0, 3, 1);
         trihex.Add(3, 1, 4, 0);
         trihex.Add(1, 1, 3, 1);
         trihex.Add(0, 2, 1, 1);
         trihex.Add(3, 1, 4, 2);
         L.Add(trihex);

         // Cairo-like pentagons
         var cairo = M("Mixed tilings", "Cairo-like pentagons", 4, 4);
         // The long sticks here have gcd 1, so Graph keeps each as one stick.
         cairo.Add(0, 0, 2, 1);
         cairo.Add(2, 1, 4, 0);         // peaks
         cairo.Add(2, 1, 2, 3);         // holds the N and S corners
         cairo.Add(0, 4, 2, 3);
         cairo.Add(2, 3, 4, 4);
         cairo.Add(0, 0, 1, 2);
         cairo.Add(1, 2, 0, 4);         // bite
         cairo.Add(1, 2, 3, 2);
         cairo.Add(4, 0, 3, 2);
         cairo.Add(3, 2, 4, 4);
         L.Add(cairo);

         // rhombille (isometric cubes); a single tile is 2 wide, 2 high
         var rhomb = M("Mixed tilings", "Rhombille (cubes)", 2, 2);
         // Three sticks meet at (1,1) and three meet at (1,2), the two ends of the shared
         // vertical. The sides at x=0 and x=2 close the rhombi against the next tile.
         rhomb.Add(0, 0, 1, 1);
         rhomb.Add(1, 1, 2, 0);
         rhomb.Add(1, 1, 1, 2);
         rhomb.Add(0, 2, 1, 2);
         rhomb.Add(1, 2, 2, 2);
         rhomb.Add(0, 0, 0, 2);
         rhomb.Add(2, 0, 2, 2);
         L.Add(rhomb);

         // ===== Islamic =====
         var kh8 = M("Islamic", "Eight-point stars (khatam)", 4, 4);
         // a square and a tilted square - split into lines
         kh8.Add(1, 1, 3, 1);
         // The square and the tilted square cross each other in eight places that are not grid
         // nodes, so face tracing is off.
         kh8.Add(3, 1, 3, 3);
         kh8.Add(3, 3, 1, 3);
         kh8.Add(1, 3, 1, 1);
         kh8.Add(2, 0, 4, 2);
         kh8.Add(4, 2, 2, 4);
         kh8.Add(2, 4, 0, 2);
         kh8.Add(0, 2, 2, 0);
         kh8.Planar = false;
         L.Add(kh8);

         var zellige = M("Islamic", "Stars & crosses (zellige)", 4, 4);
         // a connected octagon-side path around the whole tile - no loose line remains
         zellige.Add(1, 0, 3, 0);
         // Short axis-aligned steps trace a cross-shaped outline.
         zellige.Add(3, 0, 3, 1);
         zellige.Add(3, 1, 4, 1);
         zellige.Add(4, 1, 4, 3);
         zellige.Add(4, 3, 3, 3);
         zellige.Add(3, 3, 3, 4);
         zellige.Add(3, 4, 1, 4);
         zellige.Add(1, 4, 1, 3);
         zellige.Add(1, 3, 0, 3);
         zellige.Add(0, 3, 0, 1);
         zellige.Add(0, 1, 1, 1);
         zellige.Add(1, 1, 1, 0);
         zellige.Add(1, 1, 3, 3);
         zellige.Add(3, 1, 1, 3);   // the crossing in the middle
         zellige.Planar = false;
         L.Add(zellige);

         // mashrabiya: a square grid with diamonds
         var masr = M("Islamic", "Mashrabiya lattice", 2, 2);
         // Squares two bays wide, because only lines at 0 are drawn per 2-bay tile. A diamond runs
         // through their side midpoints.
         for(int i = 0; i < 2; i++) {
            masr.Add(i, 0, i + 1, 0);
            masr.Add(0, i, 0, i + 1);
         }
         masr.Add(1, 0, 2, 1);
         masr.Add(2, 1, 1, 2);
         masr.Add(1, 2, 0, 1);
         masr.Add(0, 1, 1, 0);
         L.Add(masr);

         var sq45 = M("Islamic", "Square in square", 3, 3);
         for(int i = 0; i < 3; i++) {
            sq45.Add(i, 0, i + 1, 0);
            sq45.Add(0, i, 0, i + 1);
         }
         // An inner unit square in the middle bay with each corner tied to the nearest tile
         // corner.
         sq45.Add(1, 1, 2, 1);
         sq45.Add(2, 1, 2, 2);
         sq45.Add(2, 2, 1, 2);
         sq45.Add(1, 2, 1, 1);
         sq45.Add(0, 0, 1, 1);
         sq45.Add(3, 0, 2, 1);
         sq45.Add(3, 3, 2, 2);
         sq45.Add(0, 3, 1, 2);
         L.Add(sq45);

         // six-point star; the tile is 4 wide and 4 high
         var hexStar = M("Islamic", "Hexagram lattice (six-point stars)", 4, 4);
         // Each triangle side such as (0,1)-(2,4) has gcd 1 and stays one stick. It crosses the
         // horizontal lines between grid nodes, which is why Planar is off.
         hexStar.Add(0, 1, 4, 1);
         hexStar.Add(0, 3, 4, 3);
         hexStar.Add(0, 1, 2, 4);
         hexStar.Add(2, 4, 4, 1);    // triangle up
         hexStar.Add(0, 3, 2, 0);
         hexStar.Add(2, 0, 4, 3);    // triangle down
         hexStar.Planar = false;
         L.Add(hexStar);

         // interlaced octagons (Arabesque) - a 4×4 tile
         var arab = M("Islamic", "Interlaced octagons", 4, 4);
         // The octagon comes first, then lines that extend its straight sides across the whole
         // tile. These lines cross the corner cuts off-node.
         arab.Add(1, 0, 3, 0);
         arab.Add(3, 0, 4, 1);
         arab.Add(4, 1, 4, 3);
         arab.Add(4, 3, 3, 4);
         arab.Add(3, 4, 1, 4);
         arab.Add(1, 4, 0, 3);
         arab.Add(0, 3, 0, 1);
         arab.Add(0, 1, 1, 0);
         arab.Add(1, 0, 1, 4);
         arab.Add(3, 0, 3, 4);        // vertical cross-lines
         arab.Add(0, 1, 4, 1);
         arab.Add(0, 3, 4, 3);        // horizontal cross-lines
         arab.Planar = false;
         L.Add(arab);

         // crosses and squares
         var crosses = M("Islamic", "Crosses & squares", 4, 4);
         // Only axis-aligned sticks trace the outline of a cross. The corner squares are what is
         // left between neighbouring crosses.
         crosses.Add(1, 0, 3, 0);
         crosses.Add(1, 0, 1, 1);
         crosses.Add(3, 0, 3, 1);
         crosses.Add(0, 1, 1, 1);
         crosses.Add(3, 1, 4, 1);
         crosses.Add(0, 1, 0, 3);
         crosses.Add(4, 1, 4, 3);
         crosses.Add(0, 3, 1, 3);
         crosses.Add(3, 3, 4, 3);
         crosses.Add(1, 3, 1, 4);
         crosses.Add(3, 3, 3, 4);
         crosses.Add(1, 4, 3, 4);
         L.Add(crosses);

         // eight-point stars on a 6×6 tile
         var kh8b = M("Islamic", "Eight-point stars, large (khatam 6)", 6, 6);
         // Same construction as the 4×4 khatam on a 6×6 tile. The square sides are 4 bays long and
         // are cut at every node by Graph.
         kh8b.Add(1, 1, 5, 1);
         kh8b.Add(5, 1, 5, 5);
         kh8b.Add(5, 5, 1, 5);
         kh8b.Add(1, 5, 1, 1);
         kh8b.Add(3, 0, 6, 3);
         kh8b.Add(6, 3, 3, 6);
         kh8b.Add(3, 6, 0, 3);
         kh8b.Add(0, 3, 3, 0);
         kh8b.Planar = false;
         L.Add(kh8b);

         var bands = M("Islamic", "Zigzag bands (chevron weave)", 2, 2);
         // A horizontal zigzag through (1,1) in each row. Verticals at x=0 and x=1 span two bays,
         // and the one at x=1 reaches into the next tile.
         bands.Add(0, 0, 1, 1);
         bands.Add(1, 1, 2, 0);     // horizontal zigzag
         bands.Add(0, 2, 1, 1);
         bands.Add(1, 1, 2, 2);
         bands.Add(0, 0, 0, 2);
         bands.Add(1, 1, 1, 3);     // verticals
         bands.Planar = false;
         L.Add(bands);

         // ===== gradient across the bay field =====
         var grad = M("Gradient", "Dense below, sparse above (verticals)", 1, 1);
         // The motif is a plain square grid; all of its thinning comes from rule 0 in GradKeep.
         // Example: a vertical with cv=0.5 is kept only when i0 is even.
         grad.Add(0, 0, 1, 0);
         grad.Add(0, 0, 0, 1);
         L.Add(grad);
         // Keyed by the motif object itself. Graph looks up the selected motif here, and when it
         // finds it, GradKeep replaces any random Rule.
         gradRules[grad] = 0;

         var grad2 = M("Gradient", "Dense at the edges, sparse in the middle (bays)", 1, 1);
         grad2.Add(0, 0, 1, 0);
         grad2.Add(0, 0, 0, 1);
         L.Add(grad2);
         gradRules[grad2] = 1;

         var grad3 = M("Gradient", "Diagonals fading out along U", 1, 1);
         grad3.Add(0, 0, 1, 0);
         grad3.Add(0, 0, 0, 1);
         grad3.Add(0, 0, 1, 1);
         L.Add(grad3);
         gradRules[grad3] = 2;

         var grad4 = M("Gradient", "Triangles at the supports, quads at mid-span", 1, 1);
         grad4.Add(0, 0, 1, 0);
         grad4.Add(0, 0, 0, 1);
         grad4.Add(0, 0, 1, 1);
         L.Add(grad4);
         gradRules[grad4] = 3;

         // ===== random =====
         var rnd = M("Random", "Random triangulation", 1, 1);
         // Both diagonals are listed, and the Rule keeps exactly one of them per bay.
         rnd.Add(0, 0, 1, 0);
         rnd.Add(0, 0, 0, 1);
         rnd.Add(0, 0, 1, 1);
         rnd.Add(1, 0, 0, 1);
         rnd.Random = true;
         // Axis sticks are always kept. For a diagonal, RandBit uses only the bay's lower-left
         // corner, so both diagonals get the same bit. The '/' one has (i1-i0)*(j1-j0)=1>0 and the
         // '\' one has -1, so exactly one of them matches.
         rnd.Rule = (i0, j0, i1, j1, r) => i0 == i1 || j0 == j1 ||
             RandBit(i0, j0, i1, j1, r) == ((i1 - i0) * (j1 - j0) > 0);
         L.Add(rnd);

         var rnd2 = M("Random", "Sparse diamonds (a quarter missing)", 2, 2);
         rnd2.Add(1, 1, 0, 0);
         rnd2.Add(1, 1, 2, 0);
         rnd2.Add(1, 1, 0, 2);
         rnd2.Add(1, 1, 2, 2);
         rnd2.Random = true;
         // Each leg is dropped when its hash is divisible by 4.
         rnd2.Rule = (i0, j0, i1, j1, r) => Hash(i0, j0, i1, j1, r) % 4 != 0;
         rnd2.Planar = false;
         L.Add(rnd2);

         var rnd3 = M("Random", "Random quads & triangles", 1, 1);
         rnd3.Add(0, 0, 1, 0);
         rnd3.Add(0, 0, 0, 1);
         rnd3.Add(0, 0, 1, 1);
         rnd3.Random = true;
         // Axis sticks are kept; the '/' diagonal stays only when its hash is divisible by 3, so
         // some bays stay quads.
         rnd3.Rule = (i0, j0, i1, j1, r) => i0 == i1 || j0 == j1 || Hash(i0, j0, i1, j1, r) % 3 == 0;
         L.Add(rnd3);

         var rndb = M("Random", "Random brick (dropped joints)", 1, 1);
         rndb.Add(0, 0, 1, 0);
         rndb.Add(0, 0, 0, 1);
         rndb.Random = true;
         // Horizontals are always kept; each vertical stays when its hash is even.
         rndb.Rule = (i0, j0, i1, j1, r) => j0 == j1 || Hash(i0, j0, i1, j1, r) % 2 == 0;
         L.Add(rndb);

         var rndd = M("Random", "Voronoi-like (random diagonals, dropped quads)", 1, 1);
         rndd.Add(0, 0, 1, 0);
         rndd.Add(0, 0, 0, 1);
         rndd.Add(0, 0, 1, 1);
         rndd.Add(1, 0, 0, 1);
         rndd.Random = true;
         // Diagonals use the same one-per-bay choice as the random triangulation. Axis sticks are
         // dropped when their hash is divisible by 3.
         rndd.Rule = (i0, j0, i1, j1, r) => i0 != i1 && j0 != j1
             ? RandBit(i0, j0, i1, j1, r) == ((i1 - i0) * (j1 - j0) > 0)
             : Hash(i0, j0, i1, j1, r) % 3 != 0;
         L.Add(rndd);

         var rndx = M("Random", "Random X-bracing (a third of the bays)", 1, 1);
         rndx.Add(0, 0, 1, 0);
         rndx.Add(0, 0, 0, 1);
         rndx.Add(0, 0, 1, 1);
         rndx.Add(1, 0, 0, 1);
         rndx.Random = true;
         rndx.Planar = false;
         // The hash is keyed by the bay's lower-left corner with c=d=0, so both diagonals of a bay
         // are kept or dropped together.
         rndx.Rule = (i0, j0, i1, j1, r) => i0 == i1 || j0 == j1
             || Hash(Math.Min(i0, i1), Math.Min(j0, j1), 0, 0, r) % 3 == 0;
         L.Add(rndx);

         var rndh = M("Random", "Honeycomb with random struts", 2, 2);
         rndh.Add(0, 0, 1, 0);
         rndh.Add(1, 0, 2, 0);
         rndh.Add(0, 1, 1, 1);
         rndh.Add(1, 1, 2, 1);
         rndh.Add(0, 0, 0, 1);
         rndh.Add(1, 1, 1, 2);
         rndh.Add(1, 0, 1, 1);
         rndh.Add(0, 1, 0, 2);
         rndh.Random = true;
         // Horizontals are kept, as are verticals whose lower node has i0+j0 even. Every other
         // vertical stays only when its hash is divisible by 4.
         rndh.Rule = (i0, j0, i1, j1, r) =>
             i0 == i1 && (i0 + j0) % 2 == 0 || j0 == j1 || Hash(i0, j0, i1, j1, r) % 4 == 0;
         L.Add(rndh);

         // ===== shells =====
         // fish scales: U ribs + humps over two bays; pattern period 2:1
         var fish = M("Shells", "Fish scales (imbricated)", 2, 1);
         // Bottom chord over two bays, a hump rising to (1,1) and a central post. Successive rows
         // stack the humps.
         fish.Add(0, 0, 1, 0);
         fish.Add(1, 0, 2, 0);
         fish.Add(0, 0, 1, 1);
         fish.Add(1, 1, 2, 0);
         fish.Add(1, 0, 1, 1);
         L.Add(fish);

         var fish2 = M("Shells", "Fish scales large", 4, 2);
         fish2.Add(0, 0, 1, 0);
         fish2.Add(1, 0, 2, 0);
         fish2.Add(2, 0, 3, 0);
         fish2.Add(3, 0, 4, 0);
         fish2.Add(0, 0, 2, 2);
         fish2.Add(2, 2, 4, 0);
         fish2.Add(2, 0, 2, 2);
         fish2.Add(0, 2, 1, 2);
         fish2.Add(1, 2, 2, 2);
         fish2.Add(2, 2, 3, 2);
         fish2.Add(3, 2, 4, 2);
         L.Add(fish2);

         // Lamella (Zollinger): U ribs + diagonal lamellae
         var lam = M("Shells", "Lamella (diagonal ribs + rings)", 2, 2);
         // Rings at every row. Diagonals of both directions cross in the middle of each bay, hence
         // Planar off.
         for(int i = 0; i < 2; i++) for(int j = 0; j <= 2; j++) lam.Add(i, j, i + 1, j);
         lam.Add(0, 0, 1, 1);
         lam.Add(1, 1, 2, 2);
         lam.Add(1, 0, 0, 1);
         lam.Add(2, 1, 1, 2);
         lam.Add(1, 1, 2, 0);
         lam.Add(0, 1, 1, 2);
         lam.Add(1, 0, 2, 1);
         lam.Add(1, 1, 0, 2);
         lam.Planar = false;
         L.Add(lam);

         var zoll = M("Shells", "Zollinger (staggered lamella)", 2, 2);
         // Two diagonals meet at the centre node (1,1), with a horizontal through it. Tile corners
         // join neighbouring tiles' centres.
         zoll.Add(0, 0, 1, 1);
         zoll.Add(1, 1, 2, 2);
         zoll.Add(2, 0, 1, 1);
         zoll.Add(1, 1, 0, 2);
         zoll.Add(0, 1, 1, 1);
         zoll.Add(1, 1, 2, 1);
         L.Add(zoll);

         var schwedler = M("Shells", "Schwedler (rings + diagonals + meridians)", 1, 1);
         schwedler.Add(0, 0, 1, 0);
         schwedler.Add(0, 0, 0, 1);
         schwedler.Add(0, 0, 1, 1);
         L.Add(schwedler);

         var kiewitt = M("Shells", "Kiewitt-like (triangles 2:1 rings)", 2, 1);
         kiewitt.Add(0, 0, 1, 0);
         kiewitt.Add(1, 0, 2, 0);
         kiewitt.Add(0, 0, 1, 1);
         kiewitt.Add(1, 1, 2, 0);
         kiewitt.Add(1, 0, 1, 1);
         L.Add(kiewitt);

         var geo = M("Shells", "Geodesic (triangles, alternating)", 2, 2);
         for(int i = 0; i < 2; i++)
         for(int j = 0; j < 2; j++) {
            // Square grid with '/' diagonals in row j=0 and '\' in row j=1.
            geo.Add(i, j, i + 1, j);
            geo.Add(i, j, i, j + 1);
            if(j % 2 == 0)
               geo.Add(i, j, i + 1, j + 1);
            else
               geo.Add(i + 1, j, i, j + 1);
         }
         L.Add(geo);

         var geo3 = M("Shells", "Three-way grid (triangles, double spacing)", 2, 2);
         for(int i = 0; i < 2; i++) {
            geo3.Add(i, 0, i + 1, 0);
            geo3.Add(0, i, 0, i + 1);
         }
         // Graph cuts the diagonal at (1,1) and the edge lines at their middle nodes. Diagonals
         // are only drawn every second bay.
         geo3.Add(0, 0, 2, 2);
         geo3.Add(0, 2, 2, 2);
         geo3.Add(2, 0, 2, 2);
         L.Add(geo3);

         // ===== nets & knots =====
         var knot = M("Nets", "Diamond net with knots (double diagonals)", 2, 2);
         // An outer diamond from the centre legs and an inner diamond through the side midpoints.
         // The two cross between nodes, hence Planar off.
         knot.Add(1, 1, 0, 0);
         knot.Add(1, 1, 2, 0);
         knot.Add(1, 1, 0, 2);
         knot.Add(1, 1, 2, 2);
         knot.Add(1, 0, 0, 1);
         knot.Add(1, 0, 2, 1);
         knot.Add(0, 1, 1, 2);
         knot.Add(2, 1, 1, 2);
         knot.Planar = false;
         L.Add(knot);

         var star = M("Nets", "Star net (squares with crossed diagonals)", 2, 2);
         for(int i = 0; i < 2; i++) for(int j = 0; j <= 2; j++) star.Add(i, j, i + 1, j);
         for(int i = 0; i < 2; i++) for(int j = 0; j <= 2; j++) star.Add(j, i, j, i + 1);
         // Square grid with one long X per 2×2 tile. Graph cuts it at (1,1), but it still crosses
         // nothing.
         star.Add(0, 0, 2, 2);
         star.Add(2, 0, 0, 2);
         star.Planar = false;
         L.Add(star);

         // diamonds with ties through the centre node
         var tie1 = M("Nets", "Wide diamonds with ties", 4, 2);
         // Four legs from (2,1) to the corners of the 4×2 tile, plus a vertical tie through (2,1).
         // Tall diamonds below do the same transposed.
         tie1.Add(2, 1, 0, 0);
         tie1.Add(2, 1, 4, 0);
         tie1.Add(2, 1, 0, 2);
         tie1.Add(2, 1, 4, 2);
         tie1.Add(2, 0, 2, 1);
         tie1.Add(2, 1, 2, 2);
         L.Add(tie1);

         var tie2 = M("Nets", "Tall diamonds with ties", 2, 4);
         tie2.Add(1, 2, 0, 0);
         tie2.Add(1, 2, 2, 0);
         tie2.Add(1, 2, 0, 4);
         tie2.Add(1, 2, 2, 4);
         tie2.Add(0, 2, 1, 2);
         tie2.Add(1, 2, 2, 2);
         L.Add(tie2);

         // Octagonal net - a 4×4 tile
         var oct2 = M("Nets", "Octagonal net (squares turned 45° between squares)", 4, 4);
         // Octagon sides with the straight sides extended across the tile as row and column
         // connections.
         oct2.Add(0, 1, 1, 0);
         oct2.Add(1, 0, 3, 0);
         oct2.Add(3, 0, 4, 1);
         oct2.Add(4, 1, 4, 3);
         oct2.Add(4, 3, 3, 4);
         oct2.Add(3, 4, 1, 4);
         oct2.Add(1, 4, 0, 3);
         oct2.Add(0, 3, 0, 1);
         oct2.Add(1, 0, 1, 4);
         oct2.Add(3, 0, 3, 4);  // column connections
         oct2.Add(0, 1, 4, 1);
         oct2.Add(0, 3, 4, 3);  // row connections
         oct2.Planar = false;
         L.Add(oct2);

         // ===== stripes =====
         var h2 = M("Stripes", "Horizontal bands, every second row doubled", 1, 2);
         // Horizontals at every row and a vertical every bay on the left. The pattern repeats
         // every two rows.
         h2.Add(0, 0, 1, 0);
         h2.Add(0, 1, 1, 1);
         h2.Add(0, 0, 0, 1);
         L.Add(h2);

         var lozs = M("Stripes", "Lozenge bands (diamonds every third bay)", 3, 2);
         // A diamond from the centre legs. Its bottom chord spans three bays, with verticals at
         // x=2 and x=3.
         lozs.Add(1, 1, 0, 0);
         lozs.Add(1, 1, 2, 0);
         lozs.Add(1, 1, 0, 2);
         lozs.Add(1, 1, 2, 2);
         lozs.Add(0, 0, 3, 0);
         lozs.Add(2, 0, 2, 2);
         lozs.Add(3, 0, 3, 2);
         L.Add(lozs);

         var meander = M("Stripes", "Meander (Greek key)", 4, 4);
         // One continuous path winding inward from the tile border to (2,2), plus the bottom and
         // left edges that close it against the next tile.
         meander.Add(0, 0, 4, 0);
         meander.Add(0, 0, 0, 4);
         meander.Add(0, 4, 3, 4);
         meander.Add(3, 4, 3, 1);
         meander.Add(3, 1, 1, 1);
         meander.Add(1, 1, 1, 3);
         meander.Add(1, 3, 2, 3);
         meander.Add(2, 3, 2, 2);
         L.Add(meander);

         var lattice4 = M("Stripes", "Large X lattice 4", 4, 4);
         // A full-tile X with gcd 4, so Graph cuts each diagonal at every bay corner it passes.
         lattice4.Add(0, 0, 4, 4);
         lattice4.Add(4, 0, 0, 4);
         lattice4.Add(0, 0, 4, 0);
         lattice4.Add(0, 0, 0, 4);
         L.Add(lattice4);

         // ===== organic and folded =====
         OrganicMotifs(L);

         // OrganicMotifs is called last on purpose. Its relaxed variants copy library motifs found
         // by name in L, so those motifs must already be in the list; a missing name is skipped.
         return L;
      }

      /// <summary>
      /// Mixes r.Next() with four integers. unchecked lets the products wrap, and the final mask
      /// keeps the result non-negative, so a remainder by n lies in 0..n-1. Graph creates a new
      /// Random(h) for every stick, so r.Next() returns the same value for every stick in one
      /// graph. The outcome therefore changes with the seed and the coordinates only.
      /// </summary>
      static int Hash(int a, int b, int c, int d, Random r) {
         unchecked {
            int h = (((r.Next() * 31 + a) * 31 + b) * 31 + c) * 31 + d;
            h = (h ^ h >> 13) * 0x5bd1e995;
            return (h ^ h >> 15) & 0x7fffffff;
         }
      }

      /// <summary>
      /// Uses the smaller corner of the stick plus fixed constants, so both diagonals of one bay
      /// always get the same bit. The random triangulation relies on this to keep exactly one
      /// diagonal per bay.
      /// </summary>
      static bool RandBit(int a, int b, int c, int d, Random r) {
         return Hash(Math.Min(a, c), Math.Min(b, d), 7, 11, r) % 2 == 0;
      }
      #endregion
   }
}
