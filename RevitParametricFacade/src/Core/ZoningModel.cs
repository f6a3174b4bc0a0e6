/*
 * Turns a parameter set of sketched shapes into render-ready zoning graphics, and can also
 * generate a bubble diagram from a room list. Draw gives each shape a role from its profile and
 * gets its outline from SketchModel. It then builds fills and lines from the role's numbered
 * style, optionally clips them to the site loops read by SiteLoops, and emits a ZoneDraw plus
 * extra Layer copies for glows, gradients and soft backings. Polygon operations go through
 * Clipper2 via the P and L converters. Bubbles runs a force-directed layout and returns shapes
 * that Draw can render.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// All members are static and keep no state between calls; the tables below are only read by
    /// index from Draw, RgbOf and ColorName.
    /// </summary>
    public static class ZoningModel
    {
        /// <summary>
        /// Display names indexed the same way as Palette, with fourteen entries in each, so a
        /// palette index picks the matching name.
        /// </summary>
        public static readonly string[] ColorNames = { "Red", "Orange", "Amber", "Yellow",
            "Lime", "Green", "Teal", "Cyan", "Blue", "Indigo", "Purple", "Pink", "Brown", "Grey" };

        /// <summary>
        /// RGB triples, one per palette index; RgbOf returns these inner arrays themselves, so a
        /// caller that writes into its result changes the table for every later call.
        /// </summary>
        public static readonly int[][] Palette = {
            new[]{222, 76, 64}, new[]{238,132,52}, new[]{240,176,48}, new[]{236,214,70},
            new[]{156,200,70},  new[]{82,168,92},  new[]{40,156,144}, new[]{64,178,214},
            new[]{58,120,204},  new[]{92,92,184},  new[]{146,92,182}, new[]{226,112,162},
            new[]{150,104,70},  new[]{128,128,128} };

        /// <summary>
        /// Six names, one for each value RoleOf can produce from a clamped profile of 0 to 5.
        /// </summary>
        public static readonly string[] RoleNames = { "Zone", "Bubble", "Arrow", "Line", "Label", "Icon" };
        /// <summary>
        /// Colour values at or above 2^24 (16,777,216) carry an explicit RGB in their low 24 bits;
        /// anything smaller is read as a palette index.
        /// </summary>
        public const int CustomFlag = 0x1000000;

        /// <summary>True when a colour value is a custom RGB rather than a palette index.</summary>
        public static bool IsCustom(int c) { return c >= CustomFlag; }
        /// <summary>Pack an explicit RGB into a colour value.</summary>
        public static int Custom(int r, int g, int b)
        {
            // Each channel is clamped to 0..255 before packing, so Custom(300, 10, -5) gives
            // 16,777,216 + 255×65,536 + 10×256 + 0, that is red 255, green 10, blue 0.
            return CustomFlag + Math.Max(0, Math.Min(255, r)) * 65536
                + Math.Max(0, Math.Min(255, g)) * 256 + Math.Max(0, Math.Min(255, b));
        }
        /// <summary>RGB of a colour value, palette index or custom.</summary>
        public static int[] RgbOf(int c)
        {
            if (IsCustom(c))
            {
                // Removing the flag leaves the packed 24-bit value.
                int v = c - CustomFlag;
                // Unpacks in the same order Custom packs: red from the top byte, green from the
                // middle byte, blue from the lowest byte.
                return new[] { v / 65536 % 256, v / 256 % 256, v % 256 };
            }
            // Palette indices outside 0..13 are clamped, so a negative value reads as the first
            // entry and a large one as the last.
            return Palette[Math.Max(0, Math.Min(Palette.Length - 1, c))];
        }
        /// <summary>Display name of a colour value.</summary>
        public static string ColorName(int c)
        {
            // Custom colours have no name, so they are shown by their channels, for example "RGB
            // 255-10-0".
            if (IsCustom(c)) { int[] rgb = RgbOf(c); return "RGB " + rgb[0] + "-" + rgb[1] + "-" + rgb[2]; }
            return ColorNames[Math.Max(0, Math.Min(ColorNames.Length - 1, c))];
        }
        /// <summary>
        /// The outer index follows the role order of RoleNames, and the inner index is the style
        /// number that Draw and IconDraw switch on. For example, zone style 12 is the stepped
        /// gradient and arrow style 9 is the circulation line. The row lengths (15, 11, 12, 9, 1,
        /// 6) give each role's range of styles.
        /// </summary>
        public static readonly string[][] StyleNames = {
            new[] { "Soft fill + outline", "Strong fill", "Diagonal hatch", "Cross hatch", "Dots",
                "Dashed outline only", "Thick outline only", "Soft fill, no outline", "Grid hatch",
                "Horizontal lines", "Rounded corners", "Watercolour wash", "Gradient (deep edge)",
                "Glow (soft halo)", "Dashed fill + outline" },
            new[] { "Soft bubble", "Outlined bubble", "Dashed bubble", "Double ring", "Strong bubble",
                "Cloud", "Glow bubble", "Dotted ring", "Watercolour bubble", "Ring with centre dot",
                "Hatched bubble" },
            new[] { "Simple arrow", "Bold flow arrow", "Double-headed", "Dashed arrow",
                "Tapered arrow", "Dotted path with dots", "Open chevron head", "Hollow outline arrow",
                "Flow chevrons", "Circulation (dashed, heads along)", "Fading tail (gradient)",
                "Dotted arrow" },
            new[] { "Thin line", "Thick line", "Dashed line", "Dotted line", "Axis (dash-dot)",
                "Double line", "Leader (dot + label)", "Wavy line", "Boundary (thick dashed)" },
            new[] { "Label" },
            new[] { "Icon", "Icon in a circle", "Icon in a ring", "Icon on a square",
                "Icon on a soft circle", "Icon on a soft square" },
        };

        /// <summary>
        /// Profile is clamped to 0..5 before the cast, so an out-of-range profile becomes the first
        /// or last role rather than an enum value with no name.
        /// </summary>
        public static ZoneRole RoleOf(SketchShape s) { return (ZoneRole)Math.Max(0, Math.Min(5, s.Profile)); }

        /// <summary>Site boundary as polyline(s).</summary>
        public static List<List<Pt2>> SiteLoops(ZoningParameters p)
        {
            var loops = new List<List<Pt2>>();
            // Each Site entry is a flat coordinate array read as x, y pairs.
            foreach (var loop in p.Site)
            {
                var pts = new List<Pt2>();
                // The i + 1 bound drops a trailing odd coordinate instead of reading past the end.
                for (int i = 0; i + 1 < loop.Length; i += 2) pts.Add(new Pt2(loop[i], loop[i + 1]));
                // Loops with fewer than three points enclose no area and are skipped, so a site
                // made only of degenerate loops yields an empty list, which Clip treats as no
                // site.
                if (pts.Count >= 3) loops.Add(pts);
            }
            return loops;
        }

        /// <summary>Total site area in m².</summary>
        public static double Area(List<List<Pt2>> loops)
        {
            double a = 0;
            // Signed areas are summed before taking the absolute value, so loops wound opposite to
            // the outer boundary subtract: an outer loop of +100 with a reversed hole of -20 gives
            // 80. Loops wound the same way add, even when one lies inside another.
            foreach (var l in loops) a += SketchModel.SignedArea(l);
            return Math.Abs(a);
        }

        /// <summary>
        /// Converts point loops to Clipper's double-precision path type, one path per loop and one
        /// point per vertex; L converts back.
        /// </summary>
        internal static PathsD P(List<List<Pt2>> loops)
        {
            var ps = new PathsD();
            foreach (var l in loops)
            {
                var pth = new PathD(l.Count);
                foreach (var p in l) pth.Add(new PointD(p.X, p.Y));
                ps.Add(pth);
            }
            return ps;
        }

        internal static List<List<Pt2>> L(PathsD ps)
        {
            var loops = new List<List<Pt2>>();
            foreach (var l in ps)
            {
                var pts = new List<Pt2>(l.Count);
                foreach (var p in l) pts.Add(new Pt2(p.x, p.y));
                // Clipper can return slivers reduced to one or two points; those are dropped, so
                // every returned loop can be filled.
                if (pts.Count >= 3) loops.Add(pts);
            }
            return loops;
        }

        /// <summary>Keep only the part of a zone that lies on the site.</summary>
        public static List<List<Pt2>> Clip(List<List<Pt2>> loops, List<List<Pt2>> site)
        {
            // With no site, the input list itself is returned, not a copy.
            if (site == null || site.Count == 0) return loops;
            // The even-odd rule makes nested loops in either input act as holes whatever their
            // winding; the final 4 is Clipper's decimal precision for the double-based operation.
            return L(Clipper.BooleanOp(ClipType.Intersection, P(loops), P(site), FillRule.EvenOdd, 4));
        }

        /// <summary>A boundary drawn as clouds: a wiggly arc along each edge, bulging out.</summary>
        static List<Pt2> Cloud(List<Pt2> o, double arc)
        {
            // Works in two passes: the perimeter is first resampled into evenly spaced points,
            // then each gap between neighbouring samples is replaced by a six-point half-ellipse.
            var c = new List<Pt2>();
            double total = 0; for (int i = 0; i < o.Count; i++) total += SketchModel.Dist(o[i], o[(i + 1) % o.Count]);
            // Degenerate input, with fewer than three points or zero perimeter, is returned as a
            // plain copy.
            if (o.Count < 3 || total <= 1e-6) return new List<Pt2>(o);
            // The sample count is about perimeter / arc, clamped to 8..4000: a 40 m perimeter with
            // arc 2 gives 20 samples 2 m apart.
            int n = Math.Max(8, Math.Min(4000, (int)(total / Math.Max(1e-6, arc))));
            var pts = new List<Pt2>();
            // ei walks the outline's edges and acc holds the perimeter length before edge ei; both
            // only move forward because t grows with k.
            double step = total / n, acc = 0, to = 0; int ei = 0; double h = 0;
            for (int k = 0; k < n; k++)
            {
                double t = k * step;
                // Advances to the edge that contains arc position t, including the closing edge
                // back to the first point.
                while (ei < o.Count && acc + SketchModel.Dist(o[ei], o[(ei + 1) % o.Count]) < t) { acc += SketchModel.Dist(o[ei], o[(ei + 1) % o.Count]); ei++; }
                // Stops if rounding pushes t past the final edge.
                if (ei >= o.Count) break;
                var a = o[ei]; var b = o[(ei + 1) % o.Count];
                double L = SketchModel.Dist(a, b);
                h = L > 0 ? (t - acc) / L : 0;
                pts.Add(new Pt2(a.X + (b.X - a.X) * h, a.Y + (b.Y - a.Y) * h));
            }
            // Winding decides which side is outside: for a positive-area loop the right-hand
            // normal of each chord points away from the shape, so the bulges face outward.
            bool ccw = SketchModel.SignedArea(o) > 0;
            for (int k = 0; k < pts.Count; k++)
            {
                var p = pts[k]; var q = pts[(k + 1) % pts.Count];
                double mx = (p.X + q.X) / 2, my = (p.Y + q.Y) / 2;
                double vx = q.X - p.X, vy = q.Y - p.Y; double len = Math.Sqrt(vx * vx + vy * vy);
                // Coincident samples give no direction and add no points, so the neighbouring
                // scallops join across them.
                if (len < 1e-9) continue;
                double nx = (ccw ? vy : -vy) / len, ny = (ccw ? -vx : vx) / len;
                // j covers angles 0 to 150 degrees. The cosine term moves from p toward q along
                // the chord, and the sine term lifts the point outward by up to 35% of the chord
                // length. The 180-degree point is left out because it equals the next chord's
                // first point.
                for (int j = 0; j < 6; j++)
                {
                    double ang = Math.PI * j / 6.0;
                    double cx = mx - Math.Cos(ang) * vx / 2 + nx * Math.Sin(ang) * len * 0.35;
                    double cy = my - Math.Cos(ang) * vy / 2 + ny * Math.Sin(ang) * len * 0.35;
                    c.Add(new Pt2(cx, cy));
                }
            }
            return c;
        }

        /// <summary>A parallel copy of an open path, shifted sideways by d.</summary>
        static List<Pt2> Offset(List<Pt2> path, double d)
        {
            var o = new List<Pt2>();
            for (int i = 0; i < path.Count; i++)
            {
                // The direction at each point comes from its neighbours on both sides, or one side
                // at the ends, so corners are smoothed rather than breaking the copy at each
                // vertex.
                var a = path[Math.Max(0, i - 1)]; var b = path[Math.Min(path.Count - 1, i + 1)];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                // Where both neighbours coincide there is no direction, and the point stays in
                // place.
                if (len < 1e-9) { o.Add(path[i]); continue; }
                // Shifts along the left-hand normal: positive d moves to the left of the travel
                // direction and negative d to the right, which is how the double line gets its two
                // sides.
                o.Add(new Pt2(path[i].X - dy / len * d, path[i].Y + dx / len * d));
            }
            return o;
        }

        /// <summary>
        /// Open-path length: unlike the perimeter sum in Cloud, the edge back to the first point is
        /// not counted.
        /// </summary>
        static double Length(List<Pt2> l)
        {
            double t = 0;
            for (int i = 1; i < l.Count; i++) t += SketchModel.Dist(l[i - 1], l[i]);
            return t;
        }

        /// <summary>Shorten a path by removing length from its ends.</summary>
        static List<Pt2> Trim(List<Pt2> l, double atStart, double atEnd)
        {
            double total = Length(l);
            // When the cuts would consume the whole path, only the two original endpoints are
            // kept, so callers always get at least two points.
            if (total <= atStart + atEnd + 1e-6) return new List<Pt2> { l[0], l[l.Count - 1] };
            var o = new List<Pt2>();
            double run = 0;
            for (int i = 0; i < l.Count; i++)
            {
                if (i > 0) run += SketchModel.Dist(l[i - 1], l[i]);
                // Vertices before the start cut are dropped.
                if (run < atStart) continue;
                // On reaching the first kept vertex, the exact cut point is inserted ahead of it;
                // when atStart is 0, the first vertex itself starts the result at i == 0.
                if (o.Count == 0 && i > 0) o.Add(At(l, atStart));
                // Stops before any vertex that lies inside the end cut.
                if (run > total - atEnd) break;
                o.Add(l[i]);
            }
            // If both cuts fall inside one edge, no vertex was kept, so the start cut point is
            // added here.
            if (o.Count == 0) o.Add(At(l, atStart));
            // The end cut point is always appended. Example: a straight 10 m path trimmed by 0 and
            // 1.26 yields its first vertex and the point 8.74 m along.
            o.Add(At(l, total - atEnd));
            return o;
        }

        /// <summary>
        /// Walks the edges, summing lengths until it reaches the edge that holds arc length s, then
        /// interpolates linearly inside that edge.
        /// </summary>
        static Pt2 At(List<Pt2> l, double s)
        {
            double run = 0;
            for (int i = 1; i < l.Count; i++)
            {
                double d = SketchModel.Dist(l[i - 1], l[i]);
                // Because the test is >=, a value that lands exactly on a vertex returns the end
                // of the edge that reaches it.
                if (run + d >= s)
                {
                    // A zero-length edge gives f = 0 and returns its start instead of dividing by
                    // zero.
                    double f = d > 0 ? (s - run) / d : 0;
                    return new Pt2(l[i - 1].X + (l[i].X - l[i - 1].X) * f,
                        l[i - 1].Y + (l[i].Y - l[i - 1].Y) * f);
                }
                run += d;
            }
            // An s beyond the total length, or a one-point path, falls through to the last point;
            // callers rely on this to clamp at the end.
            return l[l.Count - 1];
        }

        /// <summary>An arrowhead at a tip, pointing along from -> tip.</summary>
        static List<Pt2> Head(Pt2 tip, Pt2 from, double len, double width)
        {
            // The direction runs from 'from' to 'tip'; when the two coincide, an empty point list
            // is returned.
            double dx = tip.X - from.X, dy = tip.Y - from.Y, l = Math.Sqrt(dx * dx + dy * dy);
            if (l < 1e-9) return new List<Pt2>();
            double ux = dx / l, uy = dy / l;
            // The base centre sits len behind the tip, and the two base corners lie ±width/2 along
            // the perpendicular, giving the triangle tip, left corner, right corner.
            var back = new Pt2(tip.X - ux * len, tip.Y - uy * len);
            return new List<Pt2> { tip,
                new Pt2(back.X - uy * width / 2, back.Y + ux * width / 2),
                new Pt2(back.X + uy * width / 2, back.Y - ux * width / 2) };
        }

        /// <summary>Close an open path into a filled ribbon, tapering width w0 -> w1.</summary>
        static List<Pt2> Band(List<Pt2> path, double w0, double w1)
        {
            var left = new List<Pt2>(); var right = new List<Pt2>();
            // Width changes linearly with distance along the path: with w0 0.2 and w1 1.4, the
            // point halfway along gets 0.8. The Max keeps a zero-length path from dividing by
            // zero.
            double total = Math.Max(1e-9, Length(path)), run = 0;
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0) run += SketchModel.Dist(path[i - 1], path[i]);
                double w = w0 + (w1 - w0) * run / total;
                // As in Offset, the normal at each point comes from its neighbours.
                var a = path[Math.Max(0, i - 1)]; var b = path[Math.Min(path.Count - 1, i + 1)];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                // Points with no direction are skipped on both sides, so the two sides keep the
                // same count.
                if (len < 1e-9) continue;
                left.Add(new Pt2(path[i].X - dy / len * w / 2, path[i].Y + dx / len * w / 2));
                right.Add(new Pt2(path[i].X + dy / len * w / 2, path[i].Y - dx / len * w / 2));
            }
            // The right side is reversed and appended, so the outline runs out along one edge and
            // back along the other as a single closed loop.
            right.Reverse();
            left.AddRange(right);
            return left;
        }

        /// <summary>Turn shapes into render-ready geometry.</summary>
        public static List<ZoneDraw> Draw(ZoningParameters p)
        {
            // List order: glows, icon backings and gradient-arrow segments go in before their
            // shape's main ZoneDraw, and zone gradient steps go in after it.
            var draws = new List<ZoneDraw>();
            // A null site means no clipping anywhere below; each role checks it on its own.
            var site = p.ClipToSite ? SiteLoops(p) : null;
            // Arrow heads, ribbons, dots, line gaps and waves are all sized from this value, which
            // is floored at 0.2.
            double hw = Math.Max(0.2, p.ArrowWidth);

            for (int i = 0; i < p.Shapes.Count; i++)
            {
                var s = p.Shapes[i];
                var role = RoleOf(s);
                // Shared display fields are copied once per shape with defaults: level and lift
                // not below 0, floors at least 1, a null font as empty, and a non-positive font
                // scale as 1. Shape keeps the index into p.Shapes, so each output can be traced
                // back.
                var d = new ZoneDraw
                {
                    Shape = i, Role = role, Color = s.Color, Style = s.Style, Theme = p.Theme,
                    Level = Math.Max(0, s.Level), Floors = Math.Max(1, s.Floors),
                    Lift = Math.Max(0, s.Lift), Tall = Math.Max(0, s.Tall),
                    Font = s.Font ?? "", FontStyle = s.FontStyle, FontScale = s.FontScale > 0 ? s.FontScale : 1
                };
                var o = SketchModel.Outline(s, 0.08);
                // Shapes with no outline point produce nothing.
                if (o.Count < 1) continue;

                switch (role)
                {
                    case ZoneRole.Zone:
                    case ZoneRole.Bubble:
                        {
                            // Areas need at least three points.
                            if (o.Count < 3) continue;
                            // After this, every later step can assume positive winding, including
                            // Cloud's outward bulges.
                            if (SketchModel.SignedArea(o) < 0) o.Reverse();
                            var fills = new List<List<Pt2>> { o };
                            // A size scale from the area: a 400 m² zone gives r = 20, so rounded
                            // corners use radius 2.4, gradient steps inset by 1.4 each, and the
                            // glow spreads 1.6.
                            double r = Math.Sqrt(Math.Abs(SketchModel.SignedArea(o)));
                            // more holds gradient steps that are listed after the main shape; glow
                            // holds at most one layer that is listed before it.
                            var more = new List<ZoneDraw>();
                            ZoneDraw glow = null;
                            if (role == ZoneRole.Zone)
                            {
                                // Style numbers follow the zone row of StyleNames; style 0 and any
                                // unknown number fall to the default soft fill with outline.
                                switch (s.Style)
                                {
                                    case 1: d.Pattern = "Solid"; d.Thick = true; d.Outline = true; break;
                                    case 2: d.Pattern = "Diagonal"; d.Outline = true; break;
                                    case 3: d.Pattern = "Cross"; d.Outline = true; break;
                                    case 4: d.Pattern = "Dots"; d.Outline = true; break;
                                    case 5: d.Pattern = "None"; d.Dashed = true; d.Outline = true; break;
                                    case 6: d.Pattern = "None"; d.Thick = true; d.Outline = true; break;
                                    case 7: d.Pattern = "Solid"; d.Outline = false; break;
                                    case 8: d.Pattern = "Grid"; d.Outline = true; break;
                                    case 9: d.Pattern = "Horizontal"; d.Outline = true; break;
                                    // Rounding replaces the fill before site clipping, so the clip
                                    // cuts the already-rounded shape.
                                    case 10: fills = Round(fills, Math.Max(0.4, r * 0.12)); d.Pattern = "Solid"; d.Outline = true; break;
                                    case 11: d.Pattern = "Solid"; d.Wash = true; d.Outline = false; break;
                                    case 12:     // Gradient: stepped layers inset from the edge
                                        // Each step is inset further and is weaker: with Fill 50,
                                        // the three steps get strengths 39, 28 and 17, while the
                                        // base gets min(100, 80) = 80.
                                        for (int k = 1; k <= 3; k++)
                                            more.Add(Layer(d, HeightField.Offset(fills, -r * 0.07 * k),
                                                p.Fill * (1 - 0.22 * k)));
                                        d.Pattern = "Solid"; d.Strength = Math.Min(100, p.Fill * 1.6); d.Outline = false;
                                        break;
                                    case 13:     // Glow: a soft halo around the edge
                                        d.Pattern = "Solid"; d.Outline = false;
                                        // The halo is a separate layer grown outward by r × 0.08
                                        // (at least 0.4), at 35% of the fill strength.
                                        glow = Layer(d, HeightField.Offset(fills, Math.Max(0.4, r * 0.08)), p.Fill * 0.35);
                                        break;
                                    case 14: d.Pattern = "Diagonal"; d.Dashed = true; d.Outline = true; break;
                                    default: d.Pattern = "Solid"; d.Outline = true; break;
                                }
                            }
                            else  // a bubble is a soft, labelled zone
                            {
                                int style = s.Style;
                                // rr is the radius of a circle with the same area and sets ring
                                // and dot sizes; r, the square root of the area, sets the cloud
                                // scallop length.
                                double rr = Math.Sqrt(Math.Abs(SketchModel.SignedArea(o)) / Math.PI);
                                // The cloud style replaces the fill with scallops about r/5 long,
                                // never shorter than 0.6.
                                if (style == 5) fills = new List<List<Pt2>> { Cloud(o, Math.Max(0.6, r / 5)) };
                                // Flags follow the bubble row of StyleNames: no fill for the
                                // dashed (2) and dotted (7) rings, hatching only for style 10, and
                                // no outline for the soft, glow and watercolour styles (0, 6, 8).
                                d.Pattern = style == 10 ? "Diagonal" : (style == 2 || style == 7) ? "None" : "Solid";
                                d.Outline = !(style == 0 || style == 6 || style == 8);
                                d.Dashed = style == 2; d.Dotted = style == 7;
                                d.Thick = style == 4 || style == 7;
                                if (style == 8) d.Wash = true;
                                if (style == 6) glow = Layer(d, HeightField.Offset(fills, Math.Max(0.3, rr * 0.25)), p.Fill * 0.35);
                                // Each inner ring is closed by repeating its first point, so it
                                // draws as a full loop among the open Lines.
                                if (style == 3)       // a second, tighter ring drawn inside
                                    foreach (var l in HeightField.Offset(new List<List<Pt2>>{o}, -Math.Max(0.3, rr*0.12)))
                                    {
                                        var ring = new List<Pt2>(l); ring.Add(l[0]);
                                        d.Lines.Add(ring);
                                    }
                                // The ring-with-dot style has no fill of its own. The dot is a
                                // full-strength layer at the centroid, placed in the glow slot, so
                                // it is clipped like a glow and listed just before the main draw.
                                if (style == 9) { d.Pattern = "None";
                                    var dot = Layer(d, new List<List<Pt2>>{ Circle(SketchModel.Centroid(o), Math.Max(0.2, rr*0.16)) }, 100);
                                    dot.Outline = false; glow = dot; }
                            }
                            // Clipping comes after styling, so scallops, rounding and insets are
                            // computed on the whole shape.
                            if (site != null) fills = Clip(fills, site);
                            // A shape lying entirely off the site emits nothing, including its
                            // glow and gradient steps.
                            if (fills.Count == 0) continue;
                            d.Fill = fills;
                            var c = SketchModel.Centroid(fills[0]);
                            // The centroid of a concave loop, such as a C shape, can fall outside
                            // it; the loop's first vertex is then used for the label.
                            if (!SketchModel.Inside(fills[0], c)) c = fills[0][0];
                            d.TextAt = c;
                            string main = s.Name ?? "";
                            d.Name = main;
                            // Unnamed bubbles get no area text; unnamed zones do. The #,0 format
                            // rounds to whole square metres with the current culture's group
                            // separator, so 1234.6 becomes "1,235 m²" in an English culture.
                            if (p.ShowAreas && (main.Length > 0 || role == ZoneRole.Zone))
                                main = (main.Length > 0 ? main + "\n" : "") + Area(fills).ToString("#,0") + " m²";
                            d.Text = main;
                            if (glow != null)
                            {
                                // The glow is clipped to the site on its own and dropped if
                                // nothing is left.
                                if (site != null) glow.Fill = Clip(glow.Fill, site);
                                if (glow.Fill.Count > 0) draws.Add(glow);
                            }
                            // A stepped gradient shows its label once, on the innermost step
                            // that still has something to draw
                            if (site != null) foreach (var m in more) m.Fill = Clip(m.Fill, site);
                            // Steps that vanish when clipped are removed first, so the label moves
                            // only to a step that still draws.
                            more.RemoveAll(m => m.Fill.Count == 0);
                            if (more.Count > 0)
                            {
                                var last = more[more.Count - 1];
                                // Clearing the main text keeps the label from being drawn twice.
                                last.Text = d.Text; last.TextAt = d.TextAt; d.Text = null;
                            }
                            draws.Add(d);
                            foreach (var t in more)
                            {
                                if (site != null) t.Fill = Clip(t.Fill, site);
                                if (t.Fill.Count > 0) draws.Add(t);
                            }
                            // continue skips the shared draws.Add at the end of the loop, because
                            // d has already been added between the glow and the steps.
                            continue;
                        }
                    case ZoneRole.Arrow:
                        {
                            // Arrows need a start and an end.
                            if (o.Count < 2) continue;
                            // The head is 1.4 × the width but at most 45% of the path, so short
                            // arrows keep a visible shaft: width 1 on a 2 m path gives 0.9 instead
                            // of 1.4.
                            double head = hw * 1.4;
                            double len = Length(o);
                            head = Math.Min(head, len * 0.45);
                            var tip = o[o.Count - 1];
                            // The head's direction comes from the point one head length back along
                            // the path rather than from the last vertex pair, so a densely sampled
                            // curve still gets a steady head.
                            var from = At(o, Math.Max(0, len - head));
                            switch (s.Style)
                            {
                                case 1: // a thick ribbon with a head
                                    {
                                        // The shaft stops 90% of a head length before the tip, so
                                        // it ends under the head rather than reaching the point.
                                        var body = Band(Trim(o, 0, head * 0.9), hw * 0.55, hw * 0.55);
                                        d.Fill.Add(body);
                                        d.Fill.Add(Head(tip, from, head, hw * 1.25));
                                        d.Outline = false;
                                        break;
                                    }
                                case 4:
                                    {
                                        var mid = Trim(o, 0, head * 0.9);
                                        // The ribbon widens from 0.15 to 0.7 of the width toward
                                        // the head.
                                        d.Fill.Add(Band(mid, hw * 0.15, hw * 0.7));
                                        d.Fill.Add(Head(tip, from, head, hw * 1.3));
                                        d.Outline = false;
                                        break;
                                    }
                                case 2: // arrowheads at both ends
                                    {
                                        // The start head points back at the first vertex, aimed
                                        // from the point one head length in from the start.
                                        var end2 = o[0]; var from2 = At(o, Math.Min(len, head));
                                        // The shaft is trimmed at both ends, so it stops under
                                        // each head.
                                        d.Lines.Add(Trim(o, head * 0.8, head * 0.8));
                                        d.Fill.Add(Head(tip, from, head, head * 0.7));
                                        d.Fill.Add(Head(end2, from2, head, head * 0.7));
                                        d.Outline = false;
                                        break;
                                    }
                                case 5: // dotted path with a dot at each end
                                    {
                                        d.Lines.Add(o);
                                        d.Dotted = true;
                                        // Dots of radius 0.25 × the width mark both ends.
                                        foreach (var tipP in new[] { o[0], tip })
                                            d.Fill.Add(Circle(tipP, hw * 0.25));
                                        d.Outline = false;
                                        break;
                                    }
                                case 6: // open chevron, no shaft
                                    {
                                        d.Lines.Add(o);
                                        // Unit direction over the last head length; a zero length
                                        // is replaced by 1 to avoid dividing by zero.
                                        double ux = tip.X - from.X, uy = tip.Y - from.Y, ul = Math.Sqrt(ux*ux+uy*uy);
                                        if (ul < 1e-9) ul = 1; ux /= ul; uy /= ul;
                                        double arm = head * 0.6;
                                        // The arm ends sit one head length back and 0.6 head
                                        // lengths to either side, and are drawn as an open
                                        // polyline through the tip.
                                        var p1 = new Pt2(tip.X - ux*head - uy*arm, tip.Y - uy*head + ux*arm);
                                        var p2 = new Pt2(tip.X - ux*head + uy*arm, tip.Y - uy*head - ux*arm);
                                        d.Lines.Add(new List<Pt2> { p1, tip, p2 });
                                        d.Thick = true; d.Outline = false;
                                        break;
                                    }
                                case 7: // hollow arrow: the outline of shaft and head together
                                    {
                                        var body = Trim(o, 0, head * 0.9);
                                        var arr = new List<List<Pt2>>();
                                        arr.Add(Band(body, hw * 0.55, hw * 0.55));
                                        arr.Add(Head(tip, from, head, hw * 1.3));
                                        // A union with an empty clip set merges ribbon and head
                                        // into one outline, and NonZero lets their overlap join
                                        // instead of cancelling out. Each resulting loop is closed
                                        // and drawn as a line.
                                        foreach (var l in L(Clipper.BooleanOp(ClipType.Union, P(arr),
                                            new PathsD(), FillRule.NonZero, 4)))
                                        {
                                            var ring = new List<Pt2>(l); ring.Add(l[0]);
                                            d.Lines.Add(ring);
                                        }
                                        d.Thick = true; d.Outline = false;
                                        break;
                                    }
                                case 8: // a flow of chevrons
                                    {
                                        double span = hw * 1.3;
                                        // Chevrons start 0.6 spacings in and stop 0.2 spacings
                                        // short of the end: with width 1 on a 10 m path, the
                                        // spacing is 1.3 and chevrons sit at 0.78, 2.08 and so on
                                        // up to 8.58, seven in all.
                                        for (double x = span * 0.6; x < len - span * 0.2; x += span)
                                        {
                                            var c = At(o, x);
                                            // Each chevron points along the path toward a point
                                            // 0.05 further on.
                                            var cn = At(o, Math.Min(len, x + 0.05));
                                            d.Fill.Add(Chevron(c, cn, hw * 0.9, hw * 0.5));
                                        }
                                        d.Outline = false;
                                        break;
                                    }
                                case 9: // circulation: a dashed line with a flow arrowhead every so often
                                    {
                                        d.Lines.Add(o);
                                        d.Dashed = true;
                                        // Heads repeat every four widths or every quarter of the
                                        // path, whichever is longer: width 1 gives heads at 4 and
                                        // 8 on a 10 m path, and at 10, 20, 30 and 40 on a 40 m
                                        // path. The small tolerance lets the last head land
                                        // exactly on the end.
                                        double every = Math.Max(hw * 4, len / 4);
                                        for (double x = every; x <= len + 1e-6; x += every)
                                        {
                                            var tipP = At(o, Math.Min(len, x));
                                            var headP = At(o, Math.Max(0, Math.Min(len, x) - head * 0.6));
                                            d.Fill.Add(Head(tipP, headP, head * 0.6, head * 0.5));
                                        }
                                        d.Outline = false;
                                        break;
                                    }
                                case 10: // gradient arrow: a ribbon fading away from the head
                                    {
                                        // The shaft is cut into five pieces, each stretched by 1%
                                        // of the shaft length so neighbours overlap. They widen
                                        // from 0.25 to 0.65 of the width and strengthen toward the
                                        // head: 32, 49, 66, 83 and 100. These layers go into the
                                        // list before the main draw, which carries only the head.
                                        var body2 = Trim(o, 0, head * 0.9);
                                        double tot = Length(body2);
                                        int steps = 5;
                                        for (int k = 0; k < steps; k++)
                                        {
                                            var part = Piece(body2, tot * k / steps, tot * (k + 1) / steps + tot * 0.01);
                                            if (part.Count < 2) continue;
                                            var band = Band(part, hw * (0.25 + 0.4 * k / steps), hw * (0.25 + 0.4 * (k + 1) / steps));
                                            var l = Layer(d, new List<List<Pt2>> { band }, 15 + 85.0 * (k + 1) / steps);
                                            l.Outline = false;
                                            draws.Add(l);
                                        }
                                        d.Fill.Add(Head(tip, from, head, hw * 1.3));
                                        d.Strength = 100; d.Outline = false;
                                        break;
                                    }
                                case 11: // a dotted path ending in an arrowhead
                                    // A thick dotted shaft that ends under a narrow head.
                                    d.Lines.Add(Trim(o, 0, head * 0.8));
                                    d.Dotted = true; d.Thick = true;
                                    d.Fill.Add(Head(tip, from, head, head * 0.7));
                                    d.Outline = false;
                                    break;
                                default:
                                    // Reached by style 0, by style 3 (the same arrow dashed), and
                                    // by any style number not listed above.
                                    d.Lines.Add(Trim(o, 0, head * 0.8));
                                    d.Dashed = s.Style == 3;
                                    d.Fill.Add(Head(tip, from, head, head * 0.7));
                                    d.Outline = false;
                                    break;
                            }
                            // Arrow labels sit at the midpoint by length.
                            if (!string.IsNullOrEmpty(s.Name)) { d.Text = s.Name; d.TextAt = At(o, len / 2); }
                            break;
                        }
                    case ZoneRole.Line:
                        {
                            // Copied, so that closing the line leaves the outline list unchanged.
                            var line = new List<Pt2>(o);
                            // Closed lines repeat their first point; two-point lines stay open
                            // even when flagged closed.
                            if (s.Closed && line.Count > 2) line.Add(line[0]);
                            // Style 5 draws two offset copies and style 7 a wavy copy (wave 0.6 ×
                            // width, at least 0.4; amplitude 0.2 × width, at least 0.15); every
                            // other style keeps the line itself.
                            if (s.Style == 5)   // a double line
                            {
                                // The centre line is not drawn, only the copies on each side;
                                // width 1 gives a gap of 0.15.
                                double gap = Math.Max(0.15, hw * 0.15);
                                d.Lines.Add(Offset(line, gap));
                                d.Lines.Add(Offset(line, -gap));
                            }
                            else if (s.Style == 7) d.Lines.Add(Wavy(line, Math.Max(0.4, hw * 0.6), Math.Max(0.15, hw * 0.2)));
                            else d.Lines.Add(line);
                            // Flags follow the line row of StyleNames: the style 8 boundary is
                            // both thick and dashed, and the style 4 axis is dashed with a
                            // dash-dot pattern.
                            d.Thick = s.Style == 1 || s.Style == 8;
                            d.Dashed = s.Style == 2 || s.Style == 4 || s.Style == 8;
                            d.Dotted = s.Style == 3;
                            d.Pattern = s.Style == 4 ? "DashDot" : "Solid";
                            // The leader style puts a dot on the first point and the label on the
                            // last, away from the dot.
                            if (s.Style == 6) { d.Fill.Add(Circle(line[0], Math.Max(0.12, hw * 0.18))); d.Outline = false; }
                            if (!string.IsNullOrEmpty(s.Name))
                            {
                                d.Text = s.Name;
                                d.TextAt = s.Style == 6 ? line[line.Count - 1] : At(line, Length(line) / 2);
                            }
                            break;
                        }
                    case ZoneRole.Icon:
                        {
                            // IconDraw fills d in place and may return a soft backing layer, which
                            // goes into the list ahead of d.
                            var g = IconDraw(s, d, o, p.Fill);
                            if (g != null) draws.Add(g);
                            break;
                        }
                    default:
                        // Labels, and any role not handled above, draw only text at the shape's
                        // first point, with "Label" when the name is empty.
                        d.Text = string.IsNullOrEmpty(s.Name) ? "Label" : s.Name;
                        d.TextAt = s.At(0);
                        break;
                }
                // Arrow, line, icon and label shapes are added here; zones and bubbles were added
                // earlier and skipped this line.
                draws.Add(d);
            }
            return draws;
        }

        /// <summary>The icon's size and centre: from an icon circle, or an icon's bounding box.</summary>
        public static void IconBox(SketchShape s, List<Pt2> ol, out Pt2 c, out double r)
        {
            // A circle shape gives its own centre and radius directly, with the radius floored at
            // 0.05.
            if (s.Kind == SketchKind.Circle && s.Count > 0)
            {
                c = s.At(0); r = Math.Max(0.05, s.R); return;
            }
            // Otherwise the outline's bounding box is used, and r is half its larger side, so a 2
            // × 4 box gives r = 2.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in ol) { x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X); y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y); }
            // An empty outline leaves the box inverted; the shape's first point, or the origin, is
            // then used with radius 0.5.
            if (x0 > x1) { c = s.Count > 0 ? s.At(0) : new Pt2(0, 0); r = 0.5; return; }
            c = new Pt2((x0 + x1) / 2, (y0 + y1) / 2);
            r = Math.Max(0.05, Math.Max(x1 - x0, y1 - y0) / 2);
        }

        static ZoneDraw IconDraw(SketchShape s, ZoneDraw d, List<Pt2> ol, double fill)
        {
            Pt2 c; double r;
            IconBox(s, ol, out c, out r);
            // Style is clamped to the six icon styles.
            int style = Math.Max(0, Math.Min(5, s.Style));
            // Plain icons fill the whole box; styles with a backing shrink the art to 66% so it
            // sits inside the ring or square.
            double sz = style == 0 ? 2 * r : 2 * r * 0.66;
            var art = new List<List<Pt2>>();
            foreach (var loop in ZoningIcons.Outline(s.Icon))
            {
                var o = new List<Pt2>(loop.Count);
                // Icon outlines are centred on (0.5, 0.5) in their own coordinates: that point
                // lands on c, and a span of 1 becomes sz.
                foreach (var p in loop)
                    o.Add(new Pt2(c.X + (p.X - 0.5) * sz, c.Y + (p.Y - 0.5) * sz));
                art.Add(o);
            }
            // Art and backings are drawn solid at full strength with no outline.
            d.Pattern = "Solid"; d.Outline = false; d.Strength = 100;
            ZoneDraw glow = null;
            // Both backings are built for every style, though each style uses at most one.
            var ring = Ring(c, r);
            // A rounded square of half-size 0.92 r with corner radius 0.28 r.
            var sq = RoundSquare(c, r * 0.92, r * 0.28);
            switch (style)
            {
                case 1:   // icon in a filled circle
                    d.Fill.Add(ring);
                    d.Fill.AddRange(art);
                    break;
                case 2:   // icon inside a ring
                    d.Fill.AddRange(art);
                    var outer = Ring(c, r * 0.96); outer.Add(outer[0]);
                    d.Lines.Add(outer);
                    d.Thick = true;
                    break;
                case 3:   // icon on a rounded square
                    d.Fill.Add(sq);
                    d.Fill.AddRange(art);
                    break;
                case 4:   // icon in a soft circle
                    // Soft backings are separate layers at 55% of the fill strength, never below
                    // 18.
                    glow = Layer(d, new List<List<Pt2>> { ring }, Math.Max(18, fill * 0.55));
                    d.Fill.AddRange(art);
                    break;
                case 5:   // icon in a soft square
                    glow = Layer(d, new List<List<Pt2>> { sq }, Math.Max(18, fill * 0.55));
                    d.Fill.AddRange(art);
                    break;
                default:
                    d.Fill.AddRange(art);
                    break;
            }
            // When the icon has no outline loops and there is no filled backing, a dashed ring at
            // 0.8 r marks where it sits.
            if (art.Count == 0 && style != 1 && style != 3)
            {
                var ring2 = Ring(c, r * 0.8); ring2.Add(ring2[0]);
                d.Lines.Add(ring2); d.Dashed = true;
            }
            if (!string.IsNullOrEmpty(s.Name))
            {
                // The label sits 1.3 r below the centre, clear of the icon.
                d.Text = s.Name; d.TextAt = new Pt2(c.X, c.Y - r * 1.3);
            }
            d.Name = s.Name ?? "";
            // Null for every style except the two soft backings.
            return glow;
        }

        /// <summary>
        /// A fixed 64-point circle for icon backings; Circle instead scales its point count with
        /// the radius.
        /// </summary>
        static List<Pt2> Ring(Pt2 c, double r)
        {
            var o = new List<Pt2>(64);
            for (int i = 0; i < 64; i++)
            {
                double a = 2 * Math.PI * i / 64;
                o.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return o;
        }

        /// <summary>A square with rounded corners, counter-clockwise.</summary>
        static List<Pt2> RoundSquare(Pt2 c, double h, double rr)
        {
            var o = new List<Pt2>();
            // Each corner arc starts at its angle and turns 90 degrees in seven points, so the
            // corners follow one another counter-clockwise: 28 points in all, with the straight
            // sides running between arcs.
            var corners = new[] { (1, 1, 0.0), (-1, 1, 90.0), (-1, -1, 180.0), (1, -1, 270.0) };
            foreach (var cc in corners)
            {
                // Arc centres sit rr inside each corner of a square of half-size h.
                double cx = c.X + cc.Item1 * (h - rr), cy = c.Y + cc.Item2 * (h - rr);
                for (int i = 0; i <= 6; i++)
                {
                    double a = (cc.Item3 + 90.0 * i / 6) * Math.PI / 180;
                    o.Add(new Pt2(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a)));
                }
            }
            return o;
        }

        /// <summary>
        /// Split loops (with holes) into separately fillable islands. Each island is an outer loop
        /// followed by the holes that lie directly inside it.
        /// </summary>
        public static List<List<List<Pt2>>> Islands(List<List<Pt2>> loops)
        {
            int n = loops.Count;
            var depth = new int[n];
            var parent = new int[n];
            var area = new double[n];
            // Absolute areas let nesting be decided by size whatever the winding.
            for (int i = 0; i < n; i++) area[i] = Math.Abs(SketchModel.SignedArea(loops[i]));
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                if (loops[i].Count < 3) continue;
                // Containment is tested with each loop's first vertex only, which assumes loops do
                // not cross one another.
                var p = loops[i][0];
                for (int j = 0; j < n; j++)
                {
                    // Only strictly larger loops can contain this one, so two loops of equal area
                    // never count each other.
                    if (i == j || loops[j].Count < 3 || area[j] <= area[i]) continue;
                    if (!SketchModel.Inside(loops[j], p)) continue;
                    // depth counts the containing loops, and parent keeps the smallest of them,
                    // the immediate container.
                    depth[i]++;
                    if (parent[i] < 0 || area[j] < area[parent[i]]) parent[i] = j;
                }
            }
            var islands = new List<List<List<Pt2>>>();
            var where = new Dictionary<int, int>();   // loop index -> island index
            for (int i = 0; i < n; i++)
            {
                // Even depth marks an outer boundary, either at depth 0 or an island inside a
                // hole. Example: A (100) holds hole B (20), which holds C (5); the depths are 0, 1
                // and 2, giving islands [A, B] and [C].
                if (loops[i].Count < 3 || depth[i] % 2 != 0) continue;
                where[i] = islands.Count;
                islands.Add(new List<List<Pt2>> { loops[i] });
            }
            for (int i = 0; i < n; i++)
            {
                if (loops[i].Count < 3 || depth[i] % 2 != 1) continue;
                // Odd-depth loops become holes of their immediate container; a hole whose
                // container is not an island is dropped.
                if (parent[i] < 0 || !where.ContainsKey(parent[i])) continue;
                islands[where[parent[i]]].Add(loops[i]);
            }
            return islands;
        }

        /// <summary>
        /// Copies the identity and display fields of a shape's main draw but none of its lines or
        /// style flags, so a layer adds only a plain solid fill. Strength is clamped to 3..100.
        /// </summary>
        static ZoneDraw Layer(ZoneDraw d, List<List<Pt2>> loops, double strength)
        {
            return new ZoneDraw
            {
                Shape = d.Shape, Role = d.Role, Color = d.Color, Style = d.Style, Theme = d.Theme,
                Level = d.Level, Floors = d.Floors, Lift = d.Lift, Tall = d.Tall,
                Font = d.Font, FontStyle = d.FontStyle, FontScale = d.FontScale,
                Layer = true, Fill = loops, Pattern = "Solid", Outline = false,
                Strength = Math.Max(3, Math.Min(100, strength))
            };
        }

        /// <summary>Softened polygon: deflate then inflate rounds the corners.</summary>
        static List<List<Pt2>> Round(List<List<Pt2>> loops, double r)
        {
            // Shrinking by r removes parts narrower than 2r, and growing back by r rounds the
            // convex corners with that radius; miter limit 2 and precision 4 are passed to
            // Clipper.
            var a = Clipper.InflatePaths(P(loops), -r, JoinType.Round, EndType.Polygon, 2.0, 4);
            var res = L(Clipper.InflatePaths(a, r, JoinType.Round, EndType.Polygon, 2.0, 4));
            // Result loops are turned to positive area to match Draw's winding.
            foreach (var l in res) if (SketchModel.SignedArea(l) < 0) l.Reverse();
            // If shrinking removed everything, the unrounded loops are kept so a thin zone does
            // not vanish.
            return res.Count > 0 ? res : loops;
        }

        /// <summary>A wedge pointing from -> tip, with width w along and th thick along the flow.</summary>
        static List<Pt2> Chevron(Pt2 at, Pt2 toward, double w, double th)
        {
            // Builds a six-point V in the flow frame, with ux, uy along the flow and nx, ny to its
            // left. With ww = w / 2, the outer tip lies ww/2 ahead of 'at', the arms reach ww to
            // each side at ww/2 behind, and the inner notch lies th behind the tip.
            double dx = toward.X - at.X, dy = toward.Y - at.Y;
            double l = Math.Sqrt(dx * dx + dy * dy);
            // A zero direction falls back to +X.
            if (l < 1e-9) { dx = 1; dy = 0; l = 1; }
            double ux = dx / l, uy = dy / l, nx = -uy, ny = ux;
            double ww = w * 0.5;
            // Inside this method, this local P hides the static P converter.
            Func<double, double, Pt2> P = (a, b) => new Pt2(at.X + ux * a + nx * b, at.Y + uy * a + ny * b);
            return new List<Pt2> { P(ww * 0.5, 0), P(-ww * 0.5, ww), P(-ww * 0.5 - th, ww), P(ww * 0.5 - th, 0),
                P(-ww * 0.5 - th, -ww), P(-ww * 0.5, -ww) };
        }

        /// <summary>Part of a path between two lengths.</summary>
        static List<Pt2> Piece(List<Pt2> l, double s0, double s1)
        {
            // Starts at the exact point s0 along the path, keeps the vertices strictly between s0
            // and s1, and ends at s1 clamped to the path length.
            var o = new List<Pt2> { At(l, s0) };
            double run = 0;
            for (int i = 1; i < l.Count; i++)
            {
                run += SketchModel.Dist(l[i - 1], l[i]);
                if (run > s0 && run < s1) o.Add(l[i]);
            }
            o.Add(At(l, Math.Min(Length(l), s1)));
            return o;
        }

        /// <summary>A wavy version of a path: wave = length per cycle, amp = side-to-side size.</summary>
        static List<Pt2> Wavy(List<Pt2> l, double wave, double amp)
        {
            double L = Length(l);
            var o = new List<Pt2>();
            // Eight samples per wave, with at least eight in all: a 4 m path with wave 0.4 gets 80
            // segments.
            int n = Math.Max(8, (int)(L / wave * 8));
            for (int k = 0; k <= n; k++)
            {
                double s = L * k / n;
                // The tangent is estimated from points 0.01 to either side, clamped at the ends.
                var a = At(l, Math.Max(0, s - 0.01));
                var b = At(l, Math.Min(L, s + 0.01));
                var c = At(l, s);
                double dx = b.X - a.X, dy = b.Y - a.Y, dd = Math.Sqrt(dx * dx + dy * dy);
                if (dd < 1e-9) { o.Add(c); continue; }
                // The sideways offset is a sine of the distance along the path, applied along the
                // left-hand normal, so the wave starts on the line.
                double off = Math.Sin(s / wave * 2 * Math.PI) * amp;
                o.Add(new Pt2(c.X - dy / dd * off, c.Y + dx / dd * off));
            }
            return o;
        }

        public static List<Pt2> Circle(Pt2 c, double r)
        {
            var o = new List<Pt2>();
            // The point count grows with the radius at 12 per unit, clamped to 16..96: r 0.5 gives
            // 16, r 5 gives 60 and r 10 gives 96.
            int n = Math.Max(16, (int)(r * 12));
            n = Math.Min(n, 96);
            for (int k = 0; k < n; k++)
            {
                double a = 2 * Math.PI * k / n;
                o.Add(new Pt2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return o;
        }

        /// <summary>
        /// Bubble diagram: each room becomes a circle (area proportional to its area) and connections
        /// are drawn between rooms that relate - privates near privates, wet spaces near private ones, etc.
        /// </summary>
        public static List<SketchShape> Bubbles(List<PlanRoom> rooms, List<List<Pt2>> site, double scale, int seed)
        {
            var outp = new List<SketchShape>();
            int n = rooms.Count;
            // No rooms means no shapes.
            if (n == 0) return outp;

            double cx = 0, cy = 0;
            // Without a site, a 40 × 30 box centred on the origin is used; with one, only the
            // bounding box of the first site loop counts.
            double minx = -20, miny = -15, maxx = 20, maxy = 15;
            if (site != null && site.Count > 0)
            {
                minx = miny = double.MaxValue; maxx = maxy = double.MinValue;
                foreach (var p in site[0]) { minx = Math.Min(minx, p.X); maxx = Math.Max(maxx, p.X); miny = Math.Min(miny, p.Y); maxy = Math.Max(maxy, p.Y); }
            }
            cx = (minx + maxx) / 2; cy = (miny + maxy) / 2;

            double total = 0;
            foreach (var r in rooms) total += r.Area;
            double site_area = (maxx - minx) * (maxy - miny) * 0.55;
            // With no scale given, radii shrink so that room area fills at most 55% of the box: a
            // 40 × 30 box (660 usable) holding 1,000 m² of rooms gives k ≈ 0.81, and k never
            // exceeds 1.
            double k = scale > 0 ? scale : Math.Min(1.0, Math.Sqrt(site_area / Math.Max(1, total)));

            var rad = new double[n];
            var px = new double[n]; var py = new double[n];
            // Seeded, so the same seed and rooms repeat the same layout.
            var rnd = new Random(seed * 101 + 7);
            for (int i = 0; i < n; i++)
            {
                // Bubble area equals the room area times k².
                rad[i] = Math.Sqrt(rooms[i].Area / Math.PI) * k;
                // Rooms start evenly around an ellipse a quarter of the box size, with up to 0.3
                // radians of random jitter.
                double ang = 2 * Math.PI * i / n + rnd.NextDouble() * 0.3;
                px[i] = cx + Math.Cos(ang) * (maxx - minx) * 0.25;
                py[i] = cy + Math.Sin(ang) * (maxy - miny) * 0.25;
            }

            // How much two rooms want to be near each other
            Func<int, int, double> rel = (a, b) =>
            {
                // Symmetric affinity from the two zones. Circulation scores 0.8 with anything.
                // Like zones score 1.0, except wet with wet at 0.3. Wet–private scores 0.9,
                // service–public 0.7, public–private 0.15, and every other pair 0.05.
                var A = rooms[a].Zone; var B = rooms[b].Zone;
                if (A == PlanZone.Circulation || B == PlanZone.Circulation) return 0.8;
                if (A == B) return A == PlanZone.Wet ? 0.3 : 1.0;
                if ((A == PlanZone.Wet && B == PlanZone.Private) || (B == PlanZone.Wet && A == PlanZone.Private)) return 0.9;
                if ((A == PlanZone.Service && B == PlanZone.Public) || (B == PlanZone.Service && A == PlanZone.Public)) return 0.7;
                if ((A == PlanZone.Public && B == PlanZone.Private) || (B == PlanZone.Public && A == PlanZone.Private)) return 0.15;
                return 0.05;
            };

            // Force-directed layout: overlap pushes apart, relationship pulls together
            for (int iter = 0; iter < 600; iter++)
            {
                // Damping falls from 1 to about 0.08 over the 600 passes.
                double damp = 1.0 - iter / 650.0;
                // Positions change in place, so later rooms in a pass respond to the earlier
                // rooms' new positions, and room order affects the result.
                for (int a = 0; a < n; a++)
                {
                    double fx = 0, fy = 0;
                    for (int b = 0; b < n; b++)
                    {
                        if (a == b) continue;
                        double dx = px[b] - px[a], dy = py[b] - py[a];
                        double d = Math.Sqrt(dx * dx + dy * dy) + 1e-6;
                        // The target distance is touching circles plus 0.6 of clearance.
                        double want = rad[a] + rad[b] + 0.6;
                        if (d < want)
                        {
                            // Overlapping pairs push apart by half the shortfall.
                            double f = (want - d) * 0.5;
                            fx -= dx / d * f; fy -= dy / d * f;
                        }
                        else
                        {
                            // Beyond the target, the pull grows with affinity and distance: two
                            // rooms at affinity 1.0 that are 10 units past the target pull by 0.3
                            // per pass.
                            double t = rel(a, b) * (d - want) * 0.03;
                            fx += dx / d * t; fy += dy / d * t;
                        }
                    }
                    // Any part of a bubble outside the box is pushed back by half the overshoot on
                    // that axis.
                    if (px[a] - rad[a] < minx) fx += (minx - (px[a] - rad[a])) * 0.5;
                    if (px[a] + rad[a] > maxx) fx -= (px[a] + rad[a] - maxx) * 0.5;
                    if (py[a] - rad[a] < miny) fy += (miny - (py[a] - rad[a])) * 0.5;
                    if (py[a] + rad[a] > maxy) fy -= (py[a] + rad[a] - maxy) * 0.5;
                    px[a] += fx * damp; py[a] += fy * damp;
                }
            }

            // Zone to palette index: wet 7, service 5, private 8, public 1, and circulation or
            // anything else 13.
            Func<PlanZone, int> palette = z =>
            {
                switch (z) { case PlanZone.Wet: return 7; case PlanZone.Service: return 5;
                    case PlanZone.Private: return 8; case PlanZone.Public: return 1; default: return 13; }
            };

            for (int i = 0; i < n; i++)
            {
                var s = SketchShape.FromPoints(SketchKind.Circle, new List<Pt2> { new Pt2(px[i], py[i]) }, true);
                s.R = rad[i];
                s.Profile = (int)ZoneRole.Bubble;
                s.Color = palette(rooms[i].Zone);
                // Style 1 is the outlined bubble.
                s.Style = 1;
                s.Name = rooms[i].Name;
                outp.Add(s);
            }
            // Connections between rooms that want to be near each other
            var done = new HashSet<long>(LongKey.Instance);
            for (int i = 0; i < n; i++)
            {
                // strongest three connections only, so it stays readable
                var order = new List<int>();
                for (int j = 0; j < n; j++) if (j != i) order.Add(j);
                int a0 = i;
                // Sorted by affinity with the strongest first; ties may come in any order, since
                // List.Sort is not stable.
                order.Sort((p, q) => rel(a0, q).CompareTo(rel(a0, p)));
                for (int t = 0; t < Math.Min(3, order.Count); t++)
                {
                    int j = order[t];
                    double want = rel(i, j);
                    // Affinity below 0.5 ends the loop, because every later entry is weaker.
                    if (want < 0.5) break;
                    // Packs the unordered pair into one number, distinct for indices below 1000.
                    long key = (long)Math.Min(i, j) * 1000 + Math.Max(i, j);
                    if (!done.Add(key)) continue;
                    double dx = px[j] - px[i], dy = py[j] - py[i];
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < 1e-6) continue;
                    // The connector runs from the edge of one circle to the edge of the other
                    // along the line between their centres.
                    var a = new Pt2(px[i] + dx / d * rad[i], py[i] + dy / d * rad[i]);
                    var b = new Pt2(px[j] - dx / d * rad[j], py[j] - dy / d * rad[j]);
                    // Near-touching bubbles get no connector when it would be shorter than 0.3.
                    if (SketchModel.Dist(a, b) < 0.3) continue;
                    // An open two-point shape that Draw renders through the line role; its palette
                    // index 13 matches the circulation bubbles.
                    var c = SketchShape.FromPoints(SketchKind.Polygon, new List<Pt2> { a, b }, false);
                    c.Profile = (int)ZoneRole.Line;
                    c.Style = want >= 0.85 ? 1 : 2;   // strong ties in bold, weaker ones dashed
                    c.Color = 13;
                    outp.Add(c);
                }
            }
            return outp;
        }
    }
}
