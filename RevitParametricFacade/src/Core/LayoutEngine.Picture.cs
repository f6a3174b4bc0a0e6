using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    public static partial class LayoutEngine
    {
        // ---- a picture read as a repeating pattern -----------------------
        // The picture is split into plate and openings at its mean grey, its repeat is found
        // by comparing it with itself shifted across and up, and the openings of one repeat
        // are kept as outlines in tile units: the tile is 1 wide and By high, y up.

        /// <summary>Shifts closer to the picture than this fraction keep it matching itself.</summary>
        const double RepeatMatch = 0.93;

        static PictureTile ReadPicturePattern(ImagePattern.Raster r, bool swap)
        {
            if (r == null || r.W < 8 || r.H < 8) return null;
            double mean = 0;
            foreach (byte g in r.V) mean += g;
            mean /= r.V.Length;
            // Dark is the plate unless swapped; the rest is cut out.
            bool[] open = new bool[r.W * r.H];
            int opened = 0;
            for (int i = 0; i < open.Length; i++)
            {
                bool light = r.V[i] > mean;
                open[i] = swap ? !light : light;
                if (open[i]) opened++;
            }
            // A flat picture has no pattern to read.
            if (opened == 0 || opened == open.Length) return null;

            int px = Period(open, r.W, r.H, true, 0), py = Period(open, r.W, r.H, false, 0);
            double bx = 0;
            if (px > 0 && py == 0)
            {
                // Rows that repeat only when shifted by half a tile: staggered rows.
                int sy = Period(open, r.W, r.H, false, px / 2);
                if (sy > 0) { py = sy; bx = 0.5; }
            }
            var tile = new PictureTile
            {
                RepeatsAcross = px > 0, RepeatsUp = py > 0, DarkPlate = !swap, Bx = bx
            };
            if (px <= 0) px = r.W;
            if (py <= 0) py = r.H;
            tile.CopiesAcross = Math.Max(1, (int)Math.Round((double)r.W / px));
            tile.CopiesUp = Math.Max(1, (int)Math.Round((double)r.H / py));
            tile.By = (double)py / px;
            tile.Pixels = 1.0 / px;
            tile.Box.Add(new[] { 0.0, 0.0 }); tile.Box.Add(new[] { 1.0, 0.0 });
            tile.Box.Add(new[] { 1.0, tile.By }); tile.Box.Add(new[] { 0.0, tile.By });

            // The openings of one repeat: each row's runs of open pixels as strips, joined.
            var strips = new PathsD();
            int inTile = 0;
            for (int y = 0; y < py; y++)
                for (int x = 0; x < px; )
                {
                    if (!open[y * r.W + x]) { x++; continue; }
                    int x0 = x;
                    while (x < px && open[y * r.W + x]) x++;
                    inTile += x - x0;
                    double u0 = (double)x0 / px, u1 = (double)x / px;
                    double v0 = (double)(py - y - 1) / px, v1 = (double)(py - y) / px;
                    strips.Add(new PathD { new PointD(u0, v0), new PointD(u1, v0), new PointD(u1, v1), new PointD(u0, v1) });
                }
            tile.OpenShare = (double)inTile / (px * py);
            if (strips.Count == 0) return null;
            PathsD joined = Clipper.BooleanOp(ClipType.Union, strips, null, FillRule.NonZero, 6);
            // Pixel steps smoothed to about a pixel; specks under two pixels square are dropped.
            foreach (PathD path in Clipper.SimplifyPaths(joined, tile.Pixels, true))
                if (path.Count >= 3 && Math.Abs(Clipper.Area(path)) > 2 * tile.Pixels * tile.Pixels)
                    tile.Openings.Add(path);
            return tile.Openings.Count == 0 ? null : tile;
        }

        /// <summary>The smallest shift (pixels, a sixteenth to half the picture) at which the
        /// picture matches itself across (or up, with the given sideways offset); 0 when none
        /// does.</summary>
        static int Period(bool[] b, int w, int h, bool across, int offset)
        {
            int n = across ? w : h;
            int lo = Math.Max(3, n / 16), hi = n / 2;
            var score = new double[hi + 1];
            double best = 0;
            for (int d = lo; d <= hi; d++)
            {
                int same = 0, all = 0;
                for (int y = 0; y + (across ? 0 : d) < h; y += 2)
                    for (int x = 0; x < w; x += 2)
                    {
                        int sx = across ? x + d : x + offset, sy = across ? y : y + d;
                        if (sx >= w) continue;
                        all++;
                        if (b[y * w + x] == b[sy * w + sx]) same++;
                    }
                score[d] = all > 0 ? (double)same / all : 0;
                best = Math.Max(best, score[d]);
            }
            if (best < RepeatMatch) return 0;
            // The first shift about as good as the best is the picture's own repeat (twice it
            // matches as well).
            for (int d = lo; d <= hi; d++) if (score[d] >= best - 0.01) return d;
            return 0;
        }

        /// <summary>The picture's openings repeated over the motif area [x0,x1] x [y0,y1], one
        /// tile every s across (staggered rows move by Bx tiles); each opening shrinks about its
        /// centre where the pattern's density is lower.</summary>
        static void PictureMotifHoles(FacadeParameters p, double x0, double y0, double x1, double y1, double s,
            Func<double, double, double> F, Func<double, double> dot, MotifOut o)
        {
            PictureTile tile = PictureTileOf(p.PatternImage, p.ImageSwap);
            if (tile == null || s <= 1e-6) return;
            double th = s * tile.By, full = dot(1.0);
            if (th <= 1e-6 || full <= 0) return;
            int j0 = (int)Math.Floor(y0 / th) - 1, j1 = (int)Math.Ceiling(y1 / th) + 1;
            for (int j = j0; j <= j1; j++)
            {
                double shift = (j * tile.Bx % 1.0) * s;
                int i0 = (int)Math.Floor((x0 - shift) / s) - 1, i1 = (int)Math.Ceiling((x1 - shift) / s) + 1;
                for (int i = i0; i <= i1; i++)
                {
                    double ox = i * s + shift, oy = j * th;
                    foreach (PathD hole in tile.Openings)
                    {
                        double cx = 0, cy = 0;
                        foreach (PointD q in hole) { cx += q.x; cy += q.y; }
                        cx /= hole.Count; cy /= hole.Count;
                        double k = Clamp(dot(F(ox + cx * s, oy + cy * s)) / full, 0, 1);
                        if (k < 0.05) continue;
                        var placed = new PathD(hole.Count);
                        foreach (PointD q in hole)
                            placed.Add(new PointD(ox + (cx + (q.x - cx) * k) * s, oy + (cy + (q.y - cy) * k) * s));
                        o.Holes.Add(placed);
                    }
                }
            }
        }

        // ---- kinetic helpers ---------------------------------------------

        /// <summary>Openness 0..1 of the slit edge at x, height y, between column col and the
        /// next: the field read on the edge itself, so both columns meet it alike.</summary>
        static double Openness(Func<double, double, double> open, double x, double y, int col)
        {
            return Clamp(open(x, y), 0, 1);
        }

        /// <summary>Height of a scooped tile at t (0 at the low corner, 1 at the raised one),
        /// for a tile of openness o: a concave scoop, full height o at the corner.</summary>
        static double Tile(double o, double t)
        {
            t = Clamp(t, 0, 1);
            return Clamp(o, 0, 1) * t * t;
        }
    }
}
