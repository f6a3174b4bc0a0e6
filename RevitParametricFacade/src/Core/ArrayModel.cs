using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Kinds of repetition (for the UI).</summary>
    public enum ArrayMode
    {
        Linear = 0,      // along one direction
        Grid = 1,        // X × Y
        Grid3D = 2,      // X × Y × Z
        Radial = 3,      // a circle/arc round a centre
        Spiral = 4,      // round + rising
        Wave = 5,        // along a line, wavy off it (sinusoid)
        Amphitheater = 6,// curved tiers around a stage
        TieredHall = 7,  // rows to three sides of a stage
        Stadium = 8,     // seats all round in two curved ends
        RoundArena = 9,  // tiers all round, circle
        Colosseum = 10,  // tiers all round, ellipse
        PolygonArena = 11,// tiers all round, regular polygon flats (reads as hexagon, octagon...)
        Horseshoe = 12,  // curved end + two straight sides, opera house style
        CornerStand = 13,// two straight adjacent sides, seats face the corner
        Organic = 14,    // non-uniform rows of seats (wave lines)
        OnTiers = 15,    // elements resting on a surface, in rings
        AlongPath = 16,  // elements along a drawn path (profile row or user line)
    }

    /// <summary>Gradient / random scaling along the chain.</summary>
    public enum ScaleMode
    {
        Off = 0,
        Gradient = 1,    // from ScaleMin to ScaleMax
        Random = 2,      // random between Min and Max
        Wave = 3,        // modulated by a sine wave
    }

    /// <summary>How a FILL lays its copies out (fixed spacing for every layout except
    /// RANDOM, which always scatters as evenly as the copies allow).</summary>
    public enum FillLayout
    {
        Grid = 0,       // square matrix
        Staggered = 1,  // offset alternate rows (running bond)
        Hexagonal = 2,  // close packed hexagonal
        Random = 3,     // evenly scattered over the face
        Scatter = 4,    // a chosen NUMBER, scattered at random positions
        Rows = 5,       // straight parallel rows at the chosen angle
    }

    /// <summary>Plans where each copy goes: X/Y in the sub-element's own plane,
    /// relative to the chosen origin, Rot in radians.</summary>
    public static class ArrayModel
    {
        /// <summary>Upper limit on the copies of one arrangement.</summary>
        public const int MaxCopies = 2000;

        /// <summary>The tiered-seating modes.</summary>
        public static bool IsTiered(ArrayMode m) { return m >= ArrayMode.Amphitheater && m <= ArrayMode.Organic; }

        /// <summary>Modes that follow the stage PLAN OUTLINE.</summary>
        public static bool IsContour(ArrayMode m)
        {
            // Stadium falls outside this range and takes the last branch of TierLayoutOf. Both
            // this test and IsTiered rely on the enum numbering, so reordering the modes changes
            // them.
            return m >= ArrayMode.RoundArena && m <= ArrayMode.Organic;
        }

        static double Rad(double d) { return d * Math.PI / 180.0; }

        // ---------------------------------------------------------------- planning
        public static List<Placement> Array(ArrayParameters p) { return Array(p, null); }

        /// <summary>Copies are laid out around a ROTATED footprint (axes aligned, centre at
        /// the origin) so the gap between neighbours is the sub-element's footprint plus the
        /// gap - never the clicked element's axis-aligned bounding box.</summary>
        public static List<Placement> Array(ArrayParameters p, Footprint fp)
        {
            // On-tiers / along-path are planned elsewhere
            if (p.Mode == ArrayMode.OnTiers || p.Mode == ArrayMode.AlongPath) return new List<Placement>();
            // Tiered modes go through TierLayoutOf and ignore the counts and loops below.
            if (IsTiered(p.Mode)) return Tiers(p, fp);
            var placements = new List<Placement>();
            // One seeded Random serves the whole plan, so the same Seed gives the same layout.
            var random = new Random(p.Seed);
            // Counts below 1 are treated as 1, so every mode yields at least one copy.
            int cx = Math.Max(1, p.CountX), cy = Math.Max(1, p.CountY), cz = Math.Max(1, p.CountZ);
            // The gap option needs a footprint; without one the plain spacings are used.
            bool clear = p.ClearGap && fp != null;

            switch (p.Mode)
            {
                case ArrayMode.Linear:
                case ArrayMode.Wave:
                    for (int i = 0; i < cx; i++)
                    {
                        if (placements.Count >= MaxCopies) break;
                        placements.Add(new Placement { X = i * p.SpacingX });
                    }
                    break;

                case ArrayMode.Grid:
                    for (int j = 0; j < cy; j++)
                    {
                        if (placements.Count >= MaxCopies) break;
                        for (int i = 0; i < cx; i++)
                        {
                            if (placements.Count >= MaxCopies) break;
                            placements.Add(new Placement { X = i * p.SpacingX, Y = j * p.SpacingY });
                        }
                    }
                    break;

                case ArrayMode.Grid3D:
                    for (int k = 0; k < cz; k++)
                    {
                        if (placements.Count >= MaxCopies) break;
                        for (int j = 0; j < cy; j++)
                        {
                            if (placements.Count >= MaxCopies) break;
                            for (int i = 0; i < cx; i++)
                            {
                                if (placements.Count >= MaxCopies) break;
                                placements.Add(new Placement
                                {
                                    X = i * p.SpacingX,
                                    Y = j * p.SpacingY,
                                    Z = k * p.SpacingZ,
                                });
                            }
                        }
                    }
                    break;

                case ArrayMode.Radial:
                case ArrayMode.Spiral:
                    for (int i = 0; i < cx; i++)
                    {
                        if (placements.Count >= MaxCopies) break;
                        placements.Add(new Placement());
                    }
                    break;
            }
            if (placements.Count > MaxCopies) placements.RemoveRange(MaxCopies, placements.Count - MaxCopies);

            // Rotation step and random.
            int n = placements.Count;
            for (int i = 0; i < n; i++)
            {
                var e = placements[i];
                // Random numbers are drawn in a fixed order: each copy's turn, then its scale in
                // Random mode, with the offsets only in the later loop. A Seed reproduces a layout
                // only while this order holds. The turn draw happens even when RandomRotation is
                // 0.
                e.Rot = Rad(p.RotateStep) * i + Rad(p.RandomRotation) * (random.NextDouble() * 2 - 1);
                // t runs 0..1 from the first copy to the last. A single copy gets t = 0, which is
                // ScaleMin in Gradient mode.
                e.Scale = ScaleAt(p.Scale, p.ScaleMin, p.ScaleMax, n <= 1 ? 0 : (double)i / (n - 1), random);
            }
            // The LARGEST copy scale: levels are sized to it so nothing grows into the
            // one above.
            double maxScale = 1.0;
            // Starting at 1 means levels and spiral rises never shrink below the unscaled height,
            // even when every copy is scaled down.
            foreach (var e in placements) maxScale = Math.Max(maxScale, e.Scale);
            bool spinning = p.Mode == ArrayMode.Radial || p.Mode == ArrayMode.Spiral;

            if (spinning)
            {
                // ROUND - a circle, or any arc (TotalAngle); with the gap option the
                // radius grows until the copies clear each other.
                bool full = Math.Abs(p.TotalAngle) >= 359.9;
                // A full circle splits into n steps so the last copy doesn't land on the first. An
                // arc splits into n - 1 steps so both ends get a copy. Example: 4 copies over 360°
                // step 90°; over 180° they step 60°.
                double step = n <= 1 ? 0 : Rad(p.TotalAngle) / (full ? n : (n - 1));
                double r = UsedRadius(p, fp, n);
                double rise = p.SpacingZ;                        // rise per copy
                if (clear && p.Mode == ArrayMode.Spiral)
                    rise = (fp.MaxZ - fp.MinZ) * maxScale + p.SpacingZ;
                for (int i = 0; i < n; i++)
                {
                    double a = i * step;
                    Placement e = placements[i];
                    // The ring's centre sits at (-r, 0), so copy 0 (angle 0) lands exactly on the
                    // origin and the ring grows toward -X from there.
                    e.X = -r + r * Math.Cos(a);
                    e.Y = r * Math.Sin(a);
                    e.Z = p.Mode == ArrayMode.Spiral ? i * rise : 0;
                    if (p.FaceCentre) e.Rot += a;
                }
            }
            else if (clear)
            {
                if (p.Mode == ArrayMode.Linear || p.Mode == ArrayMode.Wave)
                {
                    // Linear: each copy starts one gap after the previous one ends
                    double cumM = 0, prevM = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double mn, mx, mnY, mxY;
                        fp.Extent(placements[i].Rot, placements[i].Scale, out mn, out mx, out mnY, out mxY);
                        // Each centre is placed so this copy's near edge (mn) sits one SpacingX
                        // after the previous copy's far edge, with every copy measured at its own
                        // turn and scale. Example: previous far edge +0.5, gap 0.2, this near edge
                        // -0.3: the centre moves on by 1.0.
                        if (i > 0) cumM = cumM + prevM + p.SpacingX - mn;
                        placements[i].X = cumM;
                        prevM = mx;
                    }
                }
                else
                {
                    // Grid modes: each copy measured at ITS OWN turn and scale, then
                    // one pitch that fits the largest of them since rows are parallel
                    double minX = 0, maxX = 0, minY = 0, maxY = 0;
                    bool first = true;
                    for (int i = 0; i < n; i++)
                    {
                        double mn, mx, mnY, mxY;
                        fp.Extent(placements[i].Rot, placements[i].Scale, out mn, out mx, out mnY, out mxY);
                        if (first) { minX = mn; maxX = mx; minY = mnY; maxY = mxY; first = false; }
                        else { minX = Math.Min(minX, mn); maxX = Math.Max(maxX, mx); minY = Math.Min(minY, mnY); maxY = Math.Max(maxY, mxY); }
                    }
                    double pitchX = maxX - minX + p.SpacingX;
                    double pitchY = maxY - minY + p.SpacingY;
                    double rowStep = (fp.MaxZ - fp.MinZ) * maxScale + p.SpacingZ;
                    for (int i = 0; i < n; i++)
                    {
                        // Splits the index back into column, row and level in the order the grid
                        // loops filled the list: X fastest, then Y, then Z.
                        int ci = i % cx, ri = (i / cx) % cy, li = i / (cx * cy);
                        placements[i].X = ci * pitchX;
                        placements[i].Y = p.Mode == ArrayMode.Linear ? 0.0 : ri * pitchY;
                        placements[i].Z = p.Mode == ArrayMode.Grid3D ? li * rowStep : 0;
                    }
                }
            }

            // Wavy - sinusoid
            if (p.Mode == ArrayMode.Wave)
            {
                // The wavelength is held at 0.5 or more so k stays finite.
                double k = 2 * Math.PI / Math.Max(0.5, p.WaveLength);
                foreach (var e in placements)
                {
                    // The wave replaces Y and uses the X already spaced above. With the gap option
                    // the copies stay spaced along X, not along the curve.
                    e.Y = p.WaveAmplitude * Math.Sin(k * e.X);
                    // Adds the slope angle of the sine at this X, atan(A·k·cos kx), so each copy
                    // follows the curve.
                    e.Rot += Math.Atan(p.WaveAmplitude * k * Math.Cos(k * e.X));
                }
            }

            // Random offset and block offset.
            for (int i = 0; i < n; i++)
            {
                var e = placements[i];
                // The first copy is never jittered, so apart from the block offset it stays on the
                // chosen origin.
                if (p.RandomOffset > 0 && i > 0)
                {
                    e.X += p.RandomOffset * (random.NextDouble() * 2 - 1);
                    e.Y += p.RandomOffset * (random.NextDouble() * 2 - 1);
                }
                e.X += p.OffsetX; e.Y += p.OffsetY; e.Z += p.OffsetZ;
            }
            return placements;
        }

        /// <summary>True if the distribution moves elements away from their origin.</summary>
        public static bool HasOffset(ArrayParameters p)
        {
            // Offsets smaller than 1e-6 count as none.
            return Math.Abs(p.OffsetX) > 1e-6 || Math.Abs(p.OffsetY) > 1e-6 || Math.Abs(p.OffsetZ) > 1e-6;
        }

        // ---------------------------------------------------------------- circle packing
        /// <summary>Radius a ROUND arrangement actually uses. Without the gap option it is
        /// the radius set; with it the ring is sized so that neighbouring copies stand
        /// one SpacingX apart on the circle.</summary>
        public static double UsedRadius(ArrayParameters p, Footprint fp, int count)
        {
            if (!p.ClearGap || fp == null || count < 2) return p.Radius;
            bool full = Math.Abs(p.TotalAngle) >= 359.9;
            double step = Math.Abs(Rad(p.TotalAngle) / (full ? count : (count - 1)));
            if (step < 1e-6) return p.Radius;
            // The ring is sized for the largest scale the settings allow, never below 1, whatever
            // the scale mode.
            double big = Math.Max(1.0, Math.Max(p.ScaleMin, p.ScaleMax));
            double right, left, down, up;
            fp.Extent(0, big, out right, out left, out down, out up);
            // chord between neighbours = the copy's facing width plus the gap
            double facing = (p.FaceCentre ? (up - down) : Math.Max(left - right, up - down));
            // Neighbours on a ring of radius r stand 2r·sin(step/2) apart; this solves that for r.
            // The half step is capped at 90° so wide arcs never use the falling part of the sine.
            // Example: facing 0.5 m, gap 0.1 m, 6 copies on a full circle: step 60°, r = 0.6 /
            // (2·0.5) = 0.6 m.
            double rNeed = (facing + p.SpacingX) / (2 * Math.Sin(Math.Min(Math.PI / 2, step / 2)));
            if (p.FaceCentre) rNeed += Math.Max(0, -right);      // keep the far side off the centre
            return Math.Max(0.1, rNeed);
        }

        // ---------------------------------------------------------------- collision check
        /// <summary>Number of copies whose FOOTPRINT crosses a later copy at their current
        /// placement (ROTATED, scaled). Broad phase on boxes, then the plan test; touching
        /// edges are allowed. Returns 0 for more than 600 copies.</summary>
        public static int Overlaps(List<Placement> pl, Footprint fp)
        {
            // Also returns 0 when there is no footprint or more than 600 copies, so 0 does not
            // prove there is no clash. The pair loop below grows with the square of the count.
            if (fp == null || pl.Count > 600) return 0;        // keep the check cheap
            int n = pl.Count;
            int hits = 0;
            var box = new double[n][];
            for (int i = 0; i < n; i++)
            {
                double mn, mx, mny, mxy;
                fp.Extent(pl[i].Rot, pl[i].Scale, out mn, out mx, out mny, out mxy);
                double mz = fp.MinZ * pl[i].Scale, mxz = fp.MaxZ * pl[i].Scale;
                // Box order is min X, max X, min Y, max Y, min Z, max Z. Height is scaled with the
                // copy but not turned, since turns act in plan.
                box[i] = new[] { pl[i].X + mn, pl[i].X + mx, pl[i].Y + mny, pl[i].Y + mxy, pl[i].Z + mz, pl[i].Z + mxz };
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    const double Eps = 1e-4;                    // 0.1mm - ignore meeting edges
                    // boxes apart on any axis are not a clash (a ring of seats above
                    // another must not count against the one below)
                    if (box[i][0] >= box[j][1] - Eps || box[j][0] >= box[i][1] - Eps) continue;
                    if (box[i][2] >= box[j][3] - Eps || box[j][2] >= box[i][3] - Eps) continue;
                    if (box[i][4] >= box[j][5] - Eps || box[j][4] >= box[i][5] - Eps) continue;
                    if (!fp.PlanOverlap(pl[i], pl[j])) continue;
                    hits++;
                    // Stops at the first clash for copy i, so each copy counts once. Example:
                    // three copies on one spot give 2, not 3 pairs.
                    break;
                }
            }
            return hits;
        }

        // ---------------------------------------------------------------- group arrange
        /// <summary>Places SEVERAL sub-elements as one box: left to right in the order
        /// given, a gap between them, each turned by its own amount, the first one
        /// centred on the origin. The combined footprint then arranges like any single
        /// sub-element, so every ring, grid and clash check works unchanged.</summary>
        public static void GroupArrange(List<Footprint> members, List<double> memberTurn,
                                         double gapM, out Footprint combined, out List<double[]> localOff)
        {
            combined = new Footprint { Real = true, Name = ((members?.Count) ?? 0) + " elements" };
            localOff = new List<double[]>();
            // No members gives a unit box and an empty offset list.
            if (members == null || members.Count == 0) { combined = Footprint.Box(1, 1, 1); return; }
            // Negative gaps clamp to 0 so members are not pushed into each other.
            double gap = Math.Max(0, gapM);
            double cursor = 0, minZ = double.MaxValue, maxZ = double.MinValue;
            for (int i = 0; i < members.Count; i++)
            {
                // A missing turn counts as 0.
                double t = memberTurn != null && i < memberTurn.Count ? memberTurn[i] : 0;
                var m = members[i].Rotated(t);                 // axes aligned, centre at 0,0
                double start;
                // The first member stays centred on 0, and each later one starts one gap after the
                // previous member's right edge. Example: first MaxX 0.5, gap 0.2, next MinX -0.4:
                // start = 1.1.
                if (i == 0) { start = 0; cursor = m.MaxX; }
                else { start = cursor + gap - m.MinX; cursor = start + m.MaxX; }
                localOff.Add(new[] { start, 0.0, 0.0 });
                foreach (var ring in m.Plan)
                {
                    var shifted = new List<Pt2>(ring.Count);
                    foreach (var q in ring) shifted.Add(new Pt2(q.X + start, q.Y));
                    combined.Plan.Add(shifted);
                }
                minZ = Math.Min(minZ, m.MinZ); maxZ = Math.Max(maxZ, m.MaxZ);
            }
            // If no member had plan rings the result falls back to a unit box, while localOff
            // still holds one offset per member.
            if (combined.Plan.Count == 0) { combined = Footprint.Box(1, 1, 1); return; }
            double mn, mx, mny, mxy;
            // The bounds come from the merged plan at no turn and scale 1.
            combined.Extent(0, 1, out mn, out mx, out mny, out mxy);
            combined.MinX = mn; combined.MaxX = mx; combined.MinY = mny; combined.MaxY = mxy;
            combined.MinZ = minZ; combined.MaxZ = maxZ;
        }

        // ---------------------------------------------------------------- along a path
        static double PtDist(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Total length of the path in metres.</summary>
        public static double PathLength(List<double[]> poly)
        {
            double total = 0;
            if (poly == null) return 0;
            // Distance is measured in 3D, so a sloped path counts its rise.
            for (int i = 1; i < poly.Count; i++) total += PtDist(poly[i - 1], poly[i]);
            return total;
        }

        /// <summary>Points along a polyline. By count the copies spread evenly from end to
        /// end (a single copy sits in the middle); otherwise they step SpacingX apart from
        /// the start until the path runs out. Each copy can carry its local TANGENT so it
        /// turns along the path.</summary>
        public static List<Placement> AlongPath(List<double[]> poly, ArrayParameters p, Footprint fp)
        {
            var placements = new List<Placement>();
            if (poly == null || poly.Count < 2) return placements;
            int pv = poly.Count;
            var cum = new double[pv];
            // cum[i] is the length from the start to vertex i, and cum[0] is 0.
            for (int i = 1; i < pv; i++) cum[i] = cum[i - 1] + PtDist(poly[i - 1], poly[i]);
            double total = cum[pv - 1];
            // A path with no length gives no copies.
            if (total < 1e-6) return placements;

            int n; double step;
            if (p.PathByCount)
            {
                n = Math.Max(1, Math.Min(MaxCopies, p.CountX));
                // n - 1 intervals put the first and last copy on the path ends. Example: 10 m with
                // 5 copies gives a step of 2.5 m.
                step = n > 1 ? total / (n - 1) : 0;              // spread across the path
            }
            else
            {
                // Spacing is held at 1 cm or more so the count stays bounded.
                step = Math.Max(0.01, p.SpacingX);               // the chosen spacing
                // The 1e-9 keeps the end copy when the length is an exact multiple of the spacing,
                // and +1 counts the copy at the start. Example: 10 m at 2.5 m gives 5 copies.
                n = Math.Min(MaxCopies, (int)Math.Floor(total / step + 1e-9) + 1);
            }

            var random = new Random(p.Seed);
            for (int i = 0; i < n; i++)
            {
                double s = !p.PathByCount ? i * step
                         : (n > 1 ? i * step : total / 2.0);
                if (s > total + 1e-6) break;
                double ang;
                var pt = PointOnPath(poly, cum, s, out ang);
                var e = new Placement { X = pt[0] + p.OffsetX, Y = pt[1] + p.OffsetY, Z = pt[2] + p.OffsetZ };
                // The tangent angle is taken in plan only; a rise in Z does not tilt the copy.
                e.Rot = (p.PathTangent ? ang : 0) + Rad(p.RotateStep) * i
                      + Rad(p.RandomRotation) * (random.NextDouble() * 2 - 1);
                e.Scale = ScaleAt(p.Scale, p.ScaleMin, p.ScaleMax, n <= 1 ? 0 : (double)i / (n - 1), random);
                // As in Array, the first copy is never jittered.
                if (p.RandomOffset > 0 && i > 0)
                { e.X += p.RandomOffset * (random.NextDouble() * 2 - 1); e.Y += p.RandomOffset * (random.NextDouble() * 2 - 1); }
                placements.Add(e);
            }
            return placements;
        }

        /// <summary>Point and tangent angle at arc length s along the polyline.</summary>
        static double[] PointOnPath(List<double[]> poly, double[] cum, double s, out double ang)
        {
            int pv = poly.Count;
            if (s <= 0) { ang = Ang(poly[0], poly[1]); return poly[0]; }
            if (s >= cum[pv - 1]) { ang = Ang(poly[pv - 2], poly[pv - 1]); return poly[pv - 1]; }
            int seg = 1;
            while (seg < pv - 1 && cum[seg] < s) seg++;
            double len = cum[seg] - cum[seg - 1];
            // A zero-length segment returns its start point.
            double w = len > 1e-9 ? (s - cum[seg - 1]) / len : 0;
            var a = poly[seg - 1]; var b = poly[seg];
            ang = Ang(a, b);
            return new[] { a[0] + (b[0] - a[0]) * w, a[1] + (b[1] - a[1]) * w, a[2] + (b[2] - a[2]) * w };
        }

        static double Ang(double[] a, double[] b) { return Math.Atan2(b[1] - a[1], b[0] - a[0]); }

        // ---------------------------------------------------------------- tiered rows
        /// <summary>Default level of row J: every RowsPerStep rows rise one SpacingZ.</summary>
        public static double AutoRowLevel(ArrayParameters p, int row)
        {
            int rps = Math.Max(1, p.RowsPerStep);
            // Integer division: with RowsPerStep 2 and SpacingZ 0.4, rows 0-1 sit at 0, rows 2-3
            // at 0.4, and row 5 at 0.8.
            return (row / rps) * p.SpacingZ;
        }

        /// <summary>Per-row overrides of the level profile: NaN = use AutoRowLevel. The
        /// stored form is "1.5;3;5" - no entry for a row is automatic.</summary>
        public static double[] RowOverrides(ArrayParameters p, int rows)
        {
            double[] ov = new double[Math.Max(0, rows)];
            for (int i = 0; i < ov.Length; i++) ov[i] = double.NaN;
            if (string.IsNullOrEmpty(p.RowHeights)) return ov;
            string[] parts = p.RowHeights.Split(';');
            // Entries past the row count are ignored, and empty or unreadable entries stay NaN
            // (automatic). The invariant culture keeps "." as the decimal point in every locale.
            // Example: "1.5;;5" sets rows 0 and 2 and leaves row 1 automatic.
            for (int i = 0; i < parts.Length && i < ov.Length; i++)
                if (double.TryParse(parts[i].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
                    ov[i] = v;
            return ov;
        }

        /// <summary>Serialises overrides back to the UI form ("" when all automatic).</summary>
        public static string JoinOverrides(double[] o)
        {
            int last = -1;
            // Trailing automatic rows are dropped. Inner automatic rows become empty entries so
            // their positions survive the round trip through RowOverrides.
            for (int i = 0; i < o.Length; i++) if (!double.IsNaN(o[i])) last = i;
            if (last < 0) return "";
            string[] parts = new string[last + 1];
            for (int i = 0; i <= last; i++)
                parts[i] = double.IsNaN(o[i]) ? ""
                    : Math.Round(o[i], 3).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Join(";", parts);
        }

        /// <summary>Level of each row: its override where one is given, else the
        /// automatic level.</summary>
        public static double[] RowLevels(ArrayParameters p)
        {
            int rows = Math.Max(1, p.CountY);
            double[] ov = RowOverrides(p, rows);
            var lv = new double[rows];
            for (int i = 0; i < rows; i++)
                lv[i] = double.IsNaN(ov[i]) ? AutoRowLevel(p, i) : ov[i];
            return lv;
        }

        static List<Placement> Tiers(ArrayParameters p, Footprint fp) { return TierLayoutOf(p, fp).Seats; }

        // ---------------------------------------------------------------- layout data
        /// <summary>Front angle for the plan's local orientation (radians).
        /// Auto = the footprint's own front angle; else the chosen side.</summary>
        public static double FrontLocal(ArrayParameters p, Footprint fp)
        {
            switch (p.Facing)
            {
                case 0: return -Math.PI / 2; // audience at -Y
                case 1: return Math.PI / 2;  // audience at +Y
                case 2: return 0.0;          // audience at +X
                case 3: return Math.PI;      // audience at -X
                // Any Facing other than 0-3 uses the footprint's own front, or -Y when it has
                // none.
                default: return (fp != null && !double.IsNaN(fp.FrontAngle)) ? fp.FrontAngle : -Math.PI / 2;
            }
        }

        /// <summary>Geometry: how many seats actually fit across the stage plan. Rows step
        /// toward the audience by a row depth that clears the sub-element; seats run along
        /// the row pitched by the chosen spacing X, split by the aisles.</summary>
        public static TierLayout TierLayoutOf(ArrayParameters p, Footprint fp)
        {
            var lay = new TierLayout();
            // Without a footprint a default box is planned.
            fp = fp ?? Footprint.Box(0.5, 0.5, 0.9);
            int rows = Math.Max(1, p.CountY);
            bool clear = p.ClearGap;
            double frontLocal = FrontLocal(p, fp);
            lay.FrontLocal = frontLocal;
            double fAlong, fOut;
            fp.Along(frontLocal, out fAlong, out fOut);
            // Seat depth is the sum of the two parts Along returns for the front direction; it is
            // held at 5 cm or more, as is the width.
            double seatDepth = Math.Max(0.05, fAlong + fOut);
            double seatWidth = Math.Max(0.05, fp.Across(frontLocal));
            lay.SeatFront = fAlong; lay.SeatBack = fOut;
            // With the gap option SpacingX is the clear gap between seats; without it, SpacingX is
            // the full seat-to-seat pitch. Depth below follows the same rule with SpacingY.
            double pitch = Math.Max(0.1, clear ? (seatWidth + Math.Max(0, p.SpacingX)) : p.SpacingX); // along the row
            double depth = Math.Max(0.2, clear ? (seatDepth + Math.Max(0, p.SpacingY)) : p.SpacingY); // front to front
            double backGap = Math.Max(0, Math.Min(0.3, p.TierBackGap));     // seat back to the next tread
            // The seat centre is placed so its back stops backGap short of the next row. Example:
            // depth 0.9, backGap 0.1, seat 0.5: the centre is at 0.55 and the seat spans 0.3 to
            // 0.8.
            double topLocal = depth - backGap - seatDepth / 2;             // seat centre within its row
            // When the seat would start before its own row, it is centred in the row instead and a
            // warning is set.
            if (topLocal - seatDepth / 2 < -1e-6)                          // no room left for a tread
            { topLocal = depth / 2; lay.Warning = "Row depth " + depth.ToString("0.00")
                + " m is less than the seat (" + (seatDepth + backGap).ToString("0.00") + " m): make the rows deeper"; }
            if (pitch < seatWidth - 1e-6) lay.Warning = (lay.Warning.Length > 0 ? lay.Warning + " · " : "")
                + "Seats overlap: spacing " + pitch.ToString("0.00") + " m < seat width " + seatWidth.ToString("0.00") + " m";
            lay.Depth = depth;                              // row to row
            lay.SeatPos = topLocal;                        // seat centre within its row
            lay.Pitch = pitch;                              // seat to seat along the row
            lay.SeatDepth = seatDepth; lay.SeatWidth = seatWidth;
            lay.Levels = RowLevels(p);
            double aisle = Math.Max(0, p.AisleWidth);
            int aisles = Math.Max(0, Math.Min(40, p.Aisles));   // 40 aisles = max working

            var raw = new List<double[]>();                 // x, y, facing, row
            // tread edges for the preview
            var treadRings = new List<List<Pt2>>();
            Func<double, double, List<double>> along = (len, shift) => SeatsAlong(len, pitch, aisles, aisle, shift);

            if (p.Mode == ArrayMode.Amphitheater)
            {
                // The span is held between 10° and 360°.
                double span = Rad(Math.Max(10, Math.Min(360, Math.Abs(p.TotalAngle))));
                double c0 = -Math.PI / 2;                  // curve centred opposite the stage
                double innerR = Math.Max(0.5, p.Radius);
                for (int j = 0; j < rows; j++)
                {
                    // Seats sit on the seat line inside row j; the tread edges below use the row
                    // fronts without topLocal.
                    double rad = innerR + j * depth + topLocal;
                    double len = rad * span;                // arc length of this row
                    // When staggering, odd rows shift half a pitch; every mode does the same.
                    double shift = p.StaggerRows && (j & 1) == 1 ? pitch / 2 : 0;
                    foreach (double s in along(len, shift))
                    {
                        // Arc length becomes an angle by dividing by the radius, and the seats are
                        // centred on c0.
                        double th = c0 - span / 2 + s / rad;
                        // A facing of th + π points back at the centre of the curve.
                        raw.Add(new[] { rad * Math.Cos(th), rad * Math.Sin(th), th + Math.PI, j });
                    }
                }
                // There are rows + 1 edges: the front of every row plus the back of the last.
                for (int k = 0; k <= rows; k++)
                {
                    double rr = innerR + k * depth;                 // riser k, upper tread k-1
                    var pl = new List<Pt2>();
                    // About one point per 0.06 rad, and at least 8.
                    int steps = Math.Max(8, (int)(span / 0.06));
                    for (int i2 = 0; i2 <= steps; i2++)
                    {
                        double th = c0 - span / 2 + span * i2 / steps;
                        pl.Add(new Pt2(rr * Math.Cos(th), rr * Math.Sin(th)));
                    }
                    treadRings.Add(pl);
                }
            }
            else if (p.Mode == ArrayMode.TieredHall)
            {
                double hl = Math.Max(0.5, p.StageLength) / 2;   // stage half length
                double hw = Math.Max(0.5, p.StageWidth) / 2;    // stage half width
                int sides = Math.Max(1, Math.Min(4, p.Sides));
                // 1 side = front only, 2 = front and back, 3 = front and both ends, 4 = all round.
                bool two = (sides == 2 || sides == 4), three = (sides >= 3);
                for (int j = 0; j < rows; j++)
                {
                    double du = j * depth + topLocal;           // seat line of this row
                    double outExt = j * depth;                  // how far this row has stepped out
                    double shift = p.StaggerRows && (j & 1) == 1 ? pitch / 2 : 0;
                    // With end rows, the long rows grow with each step out, so their ends stay
                    // flush with the end treads.
                    double longest = (hl + (three ? outExt : 0)) * 2;
                    foreach (double s in along(longest, shift))  // FRONT side (-Y), faces the stage
                    {
                        raw.Add(new[] { -longest / 2 + s, -(hw + du), Math.PI / 2, j });
                    }
                    if (two)                                    // BACK side (+Y), faces the stage
                    {
                        foreach (double s in along(longest, shift))
                        {
                            // The back row runs from +X to -X, so the seat order continues round
                            // the stage.
                            raw.Add(new[] { longest / 2 - s, hw + du, -Math.PI / 2, j });
                        }
                    }
                    if (three)                                  // both END sides
                    {
                        // End rows run across the full depth of this step's front row (and back
                        // row when there is one), so the end rows seat the corners.
                        double endFrom = -(hw + outExt + depth);
                        double endTo = two ? hw + outExt + depth : hw;
                        double endLen = endTo - endFrom;
                        foreach (double s in along(endLen, shift)) raw.Add(new[] { hl + du, endFrom + s, Math.PI, j });
                        foreach (double s in along(endLen, shift)) raw.Add(new[] { -(hl + du), endTo - s, 0.0, j });
                    }
                }
                // tread edges: a closed rectangle for four sides, a U for three,
                // otherwise one line per side
                for (int k = 0; k <= rows; k++)
                {
                    double outK = k * depth;
                    // The ends widen only when there are end rows.
                    double endX = three ? hl + outK : hl;
                    if (sides == 4)
                    {
                        treadRings.Add(new List<Pt2> { new Pt2(-endX, -(hw + outK)), new Pt2(endX, -(hw + outK)),
                            new Pt2(endX, hw + outK), new Pt2(-endX, hw + outK), new Pt2(-endX, -(hw + outK)) });
                    }
                    else if (sides == 3)
                    {
                        treadRings.Add(new List<Pt2> { new Pt2(-endX, hw), new Pt2(-endX, -(hw + outK)),
                            new Pt2(endX, -(hw + outK)), new Pt2(endX, hw) });
                    }
                    else
                    {
                        treadRings.Add(new List<Pt2> { new Pt2(-hl, -(hw + outK)), new Pt2(hl, -(hw + outK)) });
                        if (sides == 2) treadRings.Add(new List<Pt2> { new Pt2(-hl, hw + outK), new Pt2(hl, hw + outK) });
                    }
                }
            }
            else if (IsContour(p.Mode))
            {
                // CONTOUR SHAPES: parallel rings along the outline's outward normal,
                // one ring per row.
                bool closedC, miterC;
                // The depth passed in is the whole bowl plus 1 m. Only the wavy outline uses it,
                // to bound its amplitude.
                var shape = FrontOutline(p, rows * depth + 1.0, out closedC, out miterC);
                for (int j = 0; j < rows; j++)
                {                                              // ring j = j-th step toward the audience
                    // Stops adding rows once MaxCopies is reached; the last row may go past the
                    // limit and is trimmed when the seats are emitted.
                    if (raw.Count >= MaxCopies) break;
                    var ring = Offset(shape, j * depth + topLocal, closedC, miterC);
                    // Rings that collapse to fewer than 2 points are skipped.
                    if (ring.Count < 2) continue;
                    double len = Length(ring, closedC);
                    double shift = p.StaggerRows && (j & 1) == 1 ? pitch / 2 : 0;
                    foreach (double s in along(len, shift))
                    {
                        // On a closed ring the row is centred on the ring's start point, which
                        // Offset puts nearest X = 0 on the -Y side. Subtracting half the length
                        // puts the middle seat there, and the double modulo wraps negative values
                        // back into 0..len.
                        double sp = closedC ? ((s - len / 2) % len + len) % len : s;
                        Pt2 q, tg;
                        PointAt(ring, closedC, sp, out q, out tg);
                        // The facing is the tangent's left normal. Open rows step out along the
                        // right normal, and closed rings are turned to a common direction in
                        // Offset, so this points back toward the stage.
                        raw.Add(new[] { q.X, q.Y, System.Math.Atan2(tg.X, -tg.Y), j });
                    }
                }
                for (int k = 0; k <= rows; k++)
                {
                    var ring = Offset(shape, k * depth, closedC, miterC);
                    // Closed rings repeat their first point so the preview draws them closed.
                    if (ring.Count >= 2) { if (closedC) ring.Add(ring[0]); treadRings.Add(ring); }
                }
            }
            else
            {
                // STADIUM: two straight sides joined by half circles round the stage;
                // each row is the same racetrack grown by one row depth
                double hl = Math.Max(0.5, p.StageLength) / 2;
                double hw = Math.Max(0.5, p.StageWidth) / 2;
                // The round ends take the smaller half size, so straight is never negative and is
                // zero when the stage is wider than it is long.
                double r0 = Math.Min(hl, hw);                   // radius of the round ends
                double straight = hl - r0;                      // half length of the straight sides
                Func<double, double, double[]> track = (radius, u) =>
                {
                    double side = 2 * straight;
                    double perim = 2 * side + 2 * Math.PI * radius;
                    // u wraps into one lap, negative values too. The lap starts at the middle of
                    // the -Y side, runs along it to +X, round the +X end, back along +Y, round the
                    // -X end and back to the start.
                    u = (u % perim + perim) % perim;
                    if (u < straight) return new[] { u, -radius, Math.PI / 2 };
                    if (u < straight + Math.PI * radius)
                    {
                        double th = -Math.PI / 2 + (u - straight) / radius;
                        return new[] { straight + radius * Math.Cos(th), radius * Math.Sin(th), th + Math.PI };
                    }
                    if (u < straight + Math.PI * radius + side)
                        return new[] { straight - (u - straight - Math.PI * radius), radius, -Math.PI / 2 };
                    if (u < straight + 2 * Math.PI * radius + side)
                    {
                        double th = Math.PI / 2 + (u - straight - Math.PI * radius - side) / radius;
                        return new[] { -straight + radius * Math.Cos(th), radius * Math.Sin(th), th + Math.PI };
                    }
                    return new[] { -straight + (u - straight - 2 * Math.PI * radius - side), -radius, Math.PI / 2 };
                };
                for (int j = 0; j < rows; j++)
                {
                    double rad = r0 + j * depth + topLocal;
                    double len = 4 * straight + 2 * Math.PI * rad;   // length of this row
                    double shift = p.StaggerRows && (j & 1) == 1 ? pitch / 2 : 0;
                    foreach (double s in along(len, shift))
                    {
                        // Subtracting half the length centres the row's seats on the middle of the
                        // -Y side.
                        double[] at = track(rad, s - len / 2);
                        raw.Add(new[] { at[0], at[1], at[2], j });
                    }
                }
                for (int k = 0; k <= rows; k++)
                {
                    double rr = r0 + k * depth;
                    double len = 4 * straight + 2 * Math.PI * rr;
                    var pl = new List<Pt2>();
                    // About one point per 0.4 m, and at least 24.
                    int steps = Math.Max(24, (int)(len / 0.4));
                    for (int i2 = 0; i2 <= steps; i2++)
                    {
                        double[] at = track(rr, len * i2 / steps);
                        pl.Add(new Pt2(at[0], at[1]));
                    }
                    treadRings.Add(pl);
                }
            }

            lay.PerRow = new int[rows];
            // PerRow counts every planned seat, including any past MaxCopies that are not emitted
            // below.
            foreach (var rw in raw) lay.PerRow[(int)rw[3]]++;
            if (raw.Count == 0) { lay.Warning = "No seat fits: make the stage bigger or the spacing smaller"; return lay; }

            // Anchor: the seat closest to front-and-centre reads as the middle of the tier.
            int anchor = 0; double best = double.MaxValue;
            for (int i = 0; i < raw.Count; i++)
            {
                if (raw[i][3] > 0) continue;              // anchor is part of the front row
                // Only front-row seats compete. A 1e6 penalty puts any seat on the +Y side behind
                // every -Y seat, so the anchor is the -Y seat nearest X = 0; on a tie the first
                // one found is kept.
                double score = Math.Abs(raw[i][0]) + (raw[i][1] > 0 ? 1e6 : 0);
                if (score < best) { best = score; anchor = i; }
            }
            // Plan map: the anchor seat lands on the footprint centre and the plan turns
            // so the anchor faces the chosen front.
            double[] a = raw[anchor];
            // Turning the whole plan by this angle makes the anchor seat face the chosen front.
            // Every other seat keeps its facing relative to the anchor.
            double plEx = frontLocal - a[2];
            double cosE = Math.Cos(plEx), sinE = Math.Sin(plEx);
            double fpcx = fp.CX, fpcy = fp.CY;
            Func<double, double, Pt2> planMap = (x, y) =>
            {
                double dx = x - a[0], dy = y - a[1];           // anchor at the origin
                return new Pt2(fpcx + (dx * cosE - dy * sinE) + p.OffsetX,
                               fpcy + (dx * sinE + dy * cosE) + p.OffsetY);
            };

            // Emit the seats, anchor first.
            var rng = new Random(p.Seed);
            // The anchor goes first so Seats[0] is the anchor: it turns by zero, gets no random
            // turn and takes the first scale value.
            var ordered = new List<double[]> { a };
            for (int i = 0; i < raw.Count; i++) if (i != anchor) ordered.Add(raw[i]);
            int sc = Math.Min(MaxCopies, ordered.Count);
            double[] levels = lay.Levels;
            for (int i = 0; i < sc; i++)
            {
                double[] r = ordered[i];
                Pt2 pt = planMap(r[0], r[1]);
                double relRot = r[2] - a[2];                   // anchor turns by zero - lands axis-aligned
                if (i > 0) relRot += Rad(p.RandomRotation) * (rng.NextDouble() * 2 - 1);
                // the footprint-centre reference maps through the same turn about the origin
                double c2 = Math.Cos(relRot), s2 = Math.Sin(relRot);
                int rr = (int)r[3];
                lay.Seats.Add(new Placement
                {
                    X = pt.X - (fpcx * c2 - fpcy * s2),
                    Y = pt.Y - (fpcx * s2 + fpcy * c2),
                    Z = levels[Math.Max(0, Math.Min(levels.Length - 1, rr))] - levels[0] + p.OffsetZ,
                    Rot = relRot,
                    Row = rr,
                    Scale = ScaleAt(p.Scale, p.ScaleMin, p.ScaleMax,
                                    sc <= 1 ? 0 : (double)i / (sc - 1), rng),
                });
            }

            // Preview: tread rings along the same plan paths as the seats, so the
            // bowl's own geometry reads (rectangular too)
            foreach (var poly in treadRings)
            {
                var edgePl = new List<Pt2>();
                foreach (var q in poly) edgePl.Add(planMap(q.X, q.Y));
                lay.Edges.Add(edgePl);
            }
            return lay;
        }

        /// <summary>Front outline of the contour modes in stage-centred LOCAL coordinates;
        /// the rows step outward from it. CLOSED = a ring, MITER = sharp corners when
        /// the outline is offset.</summary>
        static List<Pt2> FrontOutline(ArrayParameters p, double depth, out bool closed, out bool miter)
        {
            var l = new List<Pt2>(); closed = true; miter = false;
            double hl = Math.Max(0.5, p.StageLength) / 2, hw = Math.Max(0.5, p.StageWidth) / 2;
            switch (p.Mode)
            {
                // Starting at -π/2 puts the first point on the -Y side, where Offset rebases every
                // ring.
                case ArrayMode.RoundArena: { double r = Math.Max(0.5, p.Radius);
                        for (int i = 0; i < 144; i++) { double t = -Math.PI / 2 + 2 * Math.PI * i / 144;
                            l.Add(new Pt2(r * Math.Cos(t), r * Math.Sin(t))); } } break;   // 144 segments
                case ArrayMode.Colosseum: for (int i = 0; i < 160; i++) {
                        double t = -Math.PI / 2 + 2 * Math.PI * i / 160;
                        l.Add(new Pt2(hl * Math.Cos(t), hw * Math.Sin(t))); } break;   // ellipse of the stage
                case ArrayMode.PolygonArena:
                    { int n = Math.Max(3, Math.Min(16, p.PolySides)); miter = true; double r = hl;
                      // The π/n offset centres a flat side on -Y instead of a corner. The polygon
                      // has 3-16 sides and a circumradius of half the stage length.
                      for (int i = 0; i < n; i++) { double t = -Math.PI / 2 + Math.PI / n + 2 * Math.PI * i / n;
                            l.Add(new Pt2(r * Math.Cos(t), r * Math.Sin(t))); } break; }
                case ArrayMode.Horseshoe:
                    { closed = false; double s = hw; double topY = Math.Max(0, 2 * hl - s);
                      l.Add(new Pt2(-s, topY)); l.Add(new Pt2(-s, 0));
                      // Points run from the top of the -X side, down and round through -Y, to the
                      // top of the +X side, so each segment's right normal points away from the
                      // stage. The corner stand follows the same rule.
                      for (int i = 1; i < 48; i++) { double t = Math.PI + Math.PI * i / 48;
                          l.Add(new Pt2(s * Math.Cos(t), s * Math.Sin(t))); }
                      l.Add(new Pt2(s, 0)); l.Add(new Pt2(s, topY)); break; }
                case ArrayMode.CornerStand:
                    { closed = false; miter = true; l.Add(new Pt2(-hl, hw)); l.Add(new Pt2(-hl, -hw)); l.Add(new Pt2(hl, -hw)); break; }
                case ArrayMode.Organic:
                default:
                    { closed = false; double wl = Math.Max(0.5, p.WaveLength);
                      // The cap keeps the wave's tightest bend from being sharper than the whole
                      // bowl depth. A·cos(2πx/L) bends with radius L²/(4π²A) at its peaks, so
                      // keeping A at or below L²/(4π²·depth) stops the offset rows folding over
                      // themselves at the bends. Example: L = 4 and depth 5 give a cap of 16 /
                      // 197.4 ≈ 0.08 m.
                      double amp = Math.Min(Math.Max(0, p.WaveAmplitude), wl * wl / (4 * Math.PI * Math.PI * Math.Max(0.5, depth)));
                      // About one point per 0.25 m, and at least 24.
                      int n = Math.Max(24, (int)(2 * hl / 0.25));
                      for (int i = 0; i <= n; i++) { double x = -hl + 2 * hl * i / n; l.Add(new Pt2(x, -hw - amp * Math.Cos(2 * Math.PI * x / wl))); } break; }
            }
            return l;
        }

        // ------------------------------------------------------- polyline geometry
        /// <summary>Offsets the outline by D. Closed shapes are inflated with Clipper (the
        /// largest result kept), resampled evenly and rebased to start at the point nearest
        /// X=0 on the lowest (-Y) side, so every ring starts at the same place. Open shapes
        /// move each vertex along its mitred normal.</summary>
        static List<Pt2> Offset(List<Pt2> l, double d, bool closed, bool miter)
        {
            var o = new List<Pt2>();
            if (closed)
            {
                var src = new Clipper2Lib.PathD();
                foreach (var q in l) src.Add(new Clipper2Lib.PointD(q.X, q.Y));
                // A zero offset skips Clipper and keeps the outline as it is. Otherwise it is
                // inflated with a miter limit of 4 and 4 decimal places of precision.
                Clipper2Lib.PathsD inf = Math.Abs(d) < 1e-9
                    ? new Clipper2Lib.PathsD { src }
                    : Clipper2Lib.Clipper.InflatePaths(new Clipper2Lib.PathsD { src }, d,
                        miter ? Clipper2Lib.JoinType.Miter : Clipper2Lib.JoinType.Round,
                        Clipper2Lib.EndType.Polygon, 4.0, 4, 0.0);
                Clipper2Lib.PathD best = null; double bestArea = 0;
                // Only the largest resulting path is kept, so any smaller piece the inflate
                // produces is dropped.
                foreach (var c in inf) { double a = Math.Abs(Clipper2Lib.Clipper.Area(c)); if (a > bestArea) { bestArea = a; best = c; } }
                if (best == null) return o;
                var ring = new List<Pt2>();
                foreach (var q in best) ring.Add(new Pt2(q.x, q.y));
                if (SketchModel.SignedArea(ring) < 0) ring.Reverse();      // uniform left-normal side
                // resample every 0.2 m so the seats follow the curve evenly
                double ripLen = Length(ring, true);
                // At least 16 points.
                int ripN = Math.Max(16, (int)(ripLen / 0.2));
                var rc = new List<Pt2>();
                for (int i = 0; i < ripN; i++)
                { Pt2 q, tg; PointAt(ring, true, ripLen * i / ripN, out q, out tg); rc.Add(q); }
                double miny = double.MaxValue;
                foreach (var q in rc) miny = Math.Min(miny, q.Y);
                int rebase = 0; double bx = double.MaxValue;
                for (int i = 0; i < rc.Count; i++)
                    if (rc[i].Y < miny + 0.05 && Math.Abs(rc[i].X) < bx) { bx = Math.Abs(rc[i].X); rebase = i; }
                for (int i = 0; i < rc.Count; i++) o.Add(rc[(rebase + i) % rc.Count]);
                return o;
            }
            {
                int n = l.Count;
                for (int i = 0; i < n; i++)
                {
                    // At the ends only the one adjacent segment counts, so both normals match
                    // there.
                    Pt2 n0 = RightN(i > 0 ? l[i - 1] : l[i], i > 0 ? l[i] : l[i + 1]);
                    Pt2 n1 = RightN(i < n - 1 ? l[i] : l[i - 1], i < n - 1 ? l[i + 1] : l[i]);
                    double mx = n0.X + n1.X, my = n0.Y + n1.Y, ml = Math.Sqrt(mx * mx + my * my);
                    // Opposite normals (a full reversal) fall back to the first normal.
                    if (ml < 1e-9) { mx = n0.X; my = n0.Y; ml = 1; }
                    mx /= ml; my /= ml;
                    // dev is the cosine of half the turn; dividing by it keeps each segment
                    // exactly d from the original. It is held at 0.35, so a sharp corner moves at
                    // most about 2.9·d. Example: a 90° corner gives dev 0.707 and moves the vertex
                    // 1.41·d.
                    double dev = Math.Max(0.35, mx * n0.X + my * n0.Y);
                    o.Add(new Pt2(l[i].X + mx * d / dev, l[i].Y + my * d / dev));
                }
            }
            return o;
        }

        /// <summary>Right-hand unit normal of segment a-b.</summary>
        static Pt2 RightN(Pt2 a, Pt2 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length segment gets the -Y normal.
            return l > 1e-12 ? new Pt2(dy / l, -dx / l) : new Pt2(0, -1);
        }

        static double Length(List<Pt2> l, bool closed)
        {
            double t = 0;
            for (int i = 1; i < l.Count; i++) t += SketchModel.Dist(l[i - 1], l[i]);
            // The closing segment is added only with more than two points.
            if (closed && l.Count > 2) t += SketchModel.Dist(l[l.Count - 1], l[0]);
            return t;
        }

        static void PointAt(List<Pt2> l, bool closed, double s, out Pt2 q, out Pt2 tg)
        {
            int segs = closed ? l.Count : l.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                Pt2 a = l[i], b = l[(i + 1) % l.Count];
                double sl = SketchModel.Dist(a, b);
                if (sl < 1e-12) continue;
                // Past the end, the last segment clamps to its end point; before the start, the
                // first point is used.
                if (s <= sl || i == segs - 1)
                {
                    double u = Math.Max(0, Math.Min(1, s / sl));
                    q = new Pt2(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
                    tg = new Pt2((b.X - a.X) / sl, (b.Y - a.Y) / sl);
                    return;
                }
                s -= sl;
            }
            // Reached only when every segment has zero length.
            q = l[0]; tg = new Pt2(1, 0);
        }

        /// <summary>Seat positions along a ROW of usable length: the aisles split the row
        /// into AISLES+1 equal sections and each section holds as many whole seats as fit,
        /// centred in it. With a SHIFT every section drops one seat and moves its seats
        /// along by the shift (staggered rows).</summary>
        public static List<double> SeatsAlong(double len, double pitch, int aisles, double aisleWidth, double shift)
        {
            return SeatsAlong(len, pitch, aisles, aisleWidth, shift, false);
        }

        /// <summary>As SeatsAlong, but FitAisles removes aisles this row cannot really
        /// afford - each section must fit at least three seats at the chosen pitch, so a
        /// short inner ring (few seats per row) never shows gaps wider than the row's own.</summary>
        public static List<double> SeatsAlong(double len, double pitch, int aisles, double aisleWidth,
                                               double shift, bool fitAisles)
        {
            var l = new List<double>();
            aisles = Math.Max(0, Math.Min(40, aisles));
            double aw = Math.Max(0, aisleWidth);
            if (fitAisles)
                while (aisles > 0 && (len - aisles * aw) / (aisles + 1) < pitch * 3.0) aisles--;
            // A row shorter than one pitch, less a 0.1% allowance, gets no seats.
            if (len < pitch * 0.999) return l;
            int sections = aisles + 1;
            double usable = len - aisles * aw;
            if (usable < pitch) return l;
            double section = usable / sections;
            // The 1e-6 keeps a seat when the section is an exact multiple of the pitch. Example: a
            // 10 m row, pitch 0.5, one 1 m aisle: 9 m usable, two 4.5 m sections of 9 seats each,
            // the first seat at 0.25 and the second section starting at 5.5.
            int per = Math.Max(0, (int)Math.Floor(section / pitch + 1e-6));
            if (per == 0) return l;
            for (int s = 0; s < sections; s++)
            {
                double start = s * (section + aw);           // section s, left to right
                double used = per * pitch;
                double baseS = start + (section - used) / 2 + pitch / 2;
                // EVERY section shifts together and gives up its end seat, so
                // every bay starts on the same shifted line
                int segPer = (Math.Abs(shift) > 1e-9 && per > 1) ? (per - 1) : per;
                double off = segPer < per ? shift : 0;
                for (int i = 0; i < segPer; i++) l.Add(baseS + i * pitch + off);
            }
            return l;
        }

        /// <summary>Scale for copy t of n (0..1). Wave runs two periods.</summary>
        public static double ScaleAt(ScaleMode m, double a, double b, double t, Random rnd)
        {
            switch (m)
            {
                case ScaleMode.Gradient: return a + (b - a) * t;
                // Only Random consumes a random number, so switching the scale mode changes the
                // later random turns and offsets for the same Seed.
                case ScaleMode.Random: return a + (b - a) * rnd.NextDouble();
                // sin(4πt) gives two periods over 0..1 and starts at the midpoint of a and b.
                case ScaleMode.Wave: return a + (b - a) * (0.5 + 0.5 * Math.Sin(t * 4 * Math.PI));
                // Off ignores a and b and gives 1.
                default: return 1.0;
            }
        }

        // ---------------------------------------------------------------- fills
        // Quantities are percentages of the chosen sub-element's BOUNDING footprint.

        /// <summary>Copies laid out to cover the region inside the loops.</summary>
        public static List<Placement> Fill(List<List<Pt2>> loops, FillParameters p)
        {
            var list = new List<Placement>();
            if (loops == null || loops.Count == 0) return list;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var l in loops) foreach (var q in l)
                { minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X); minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y); }
            // Needs a real, finite width and height; NaN fails the > tests.
            if (!(maxX > minX) || !(maxY > minY) || double.IsInfinity(maxX - minX) || double.IsInfinity(maxY - minY)) return list;

            // Spacing list is %: 100 = one bounding footprint, 50 = half, 200 = double.
            double sx = Math.Max(0.02, p.Spacing / 100.0), sy = Math.Max(0.02,
                (p.SpacingY > 0 ? p.SpacingY : p.Spacing) / 100.0);
            double edge = Math.Max(0, p.EdgeMargin / 100.0);
            // Allowing overlap switches the distance test off.
            double minD = p.AllowOverlap ? 0 : Math.Max(0, p.MinDistance / 100.0);
            int maxCount = Math.Max(1, Math.Min(MaxCopies, p.MaxCount));

            var rnd = new Random(p.Seed);

            // centre and direction of the pattern
            double cL = (minX + maxX) / 2, cM = (minY + maxY) / 2;
            double ang = Rad(p.Angle), cosA = Math.Cos(ang), sinA = Math.Sin(ang);
            // half the diagonal plus one step, so the pattern reaches every corner
            double rMax = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)) / 2
                        + Math.Max(sx, sy);
            // Wander 0..1 jitters each point by up to half a step.
            double wander = Math.Max(0, Math.Min(1, p.Wander));

            // ACCEPTED copies only feed the minimum-distance test
            var cand = new List<Pt2>();
            // GRID-HASH accept list (cell = minD, so only the 3x3 around a candidate
            // is ever compared)
            var grid = new System.Collections.Generic.Dictionary<long, List<Pt2>>(LongKey.Instance);
            // Cell index for the hash; the 1e-6 floor only guards the division.
            Func<double, long> ci = v => (long)Math.Floor(v / Math.Max(1e-6, minD));
            Func<Pt2, bool> farEnough = q =>
            {
                if (minD <= 0) return true;
                long gx = ci(q.X), gy = ci(q.Y);
                for (long x = gx - 1; x <= gx + 1; x++)
                    for (long y = gy - 1; y <= gy + 1; y++)
                        if (grid.TryGetValue((x << 32) ^ (y & 0xffffffffL), out var bucket))
                            foreach (var b in bucket)
                                if ((b.X - q.X) * (b.X - q.X) + (b.Y - q.Y) * (b.Y - q.Y) < minD * minD) return false;
                return true;
            };
            Action<Pt2> accept = q =>
            {
                cand.Add(q);
                if (minD <= 0) return;                          // no distance test, no grid needed
                long key = (ci(q.X) << 32) ^ (ci(q.Y) & 0xffffffffL);
                if (!grid.TryGetValue(key, out var b)) { b = new List<Pt2>(); grid[key] = b; }
                b.Add(q);
            };

            if (p.Layout == FillLayout.Scatter || p.Layout == FillLayout.Random)
            {
                // SCATTER = a CHOSEN number, RANDOM = as many as fit: either way the
                // copies go to RANDOM positions drawn uniformly over the face, kept
                // apart by a minimum distance (RANDOM keeps at least most of a step).
                int target = p.Layout == FillLayout.Scatter ? Math.Max(1, Math.Min(maxCount, p.Copies))
                           : (int)Math.Min(maxCount, Math.Max(1.0, Math.Abs(Area(loops)) / (sx * sy)));
                // RANDOM keeps copies at least 85% of the smaller step apart.
                double pd = p.Layout == FillLayout.Random ? Math.Max(minD, Math.Min(sx, sy) * 0.85) : minD;
                // 60 tries per wanted copy; when space runs out the fill ends with fewer than the
                // target.
                int tries = target * 60;
                // OWN accepted list with the cell size of this distance;
                // distance 0 = overlap allowed: no grid at all.
                var occ = new System.Collections.Generic.Dictionary<long, List<Pt2>>(LongKey.Instance);
                for (int t = 0; t < tries && cand.Count < target; t++)
                {
                    var q = new Pt2(minX + (maxX - minX) * rnd.NextDouble(), minY + (maxY - minY) * rnd.NextDouble());
                    if (!Inside(loops, q, edge)) continue;
                    bool free = true;
                    if (pd > 0)
                    {
                        long gx = (long)Math.Floor(q.X / pd), gy = (long)Math.Floor(q.Y / pd);
                        for (long a = gx - 1; a <= gx + 1 && free; a++)
                            for (long b = gy - 1; b <= gy + 1 && free; b++)
                                if (occ.TryGetValue((a << 32) ^ (b & 0xffffffffL), out var bucket))
                                    foreach (var o in bucket)
                                        if ((o.X - q.X) * (o.X - q.X) + (o.Y - q.Y) * (o.Y - q.Y) < pd * pd)
                                        { free = false; break; }
                    }
                    if (!free) continue;
                    cand.Add(q);
                    if (pd > 0)
                    {
                        long key = ((long)Math.Floor(q.X / pd) << 32) ^ ((long)Math.Floor(q.Y / pd) & 0xffffffffL);
                        if (!occ.TryGetValue(key, out var bucket)) { bucket = new List<Pt2>(); occ[key] = bucket; }
                        bucket.Add(q);
                    }
                }
            }
            else
            {
                double stepX = sx, stepY = sy;
                // Rows sx·√3/2 apart put neighbours in adjacent rows exactly sx apart. Example: sx
                // 1 gives 0.866.
                if (p.Layout == FillLayout.Hexagonal) stepY = sx * Math.Sqrt(3) / 2;   // close-packed rows
                // The lattice reaches rMax in every direction, so after turning by Angle it still
                // covers the box.
                int half = (int)Math.Ceiling(rMax / stepX) + 1;
                int halfY = (int)Math.Ceiling(rMax / stepY) + 1;
                double footCell = (p.Layout == FillLayout.Rows ? sy * 1.6 : stepY) * stepX;    // one copy's own theoretical cell
                double estimate = Math.Abs(Area(loops)) / Math.Max(1e-9, footCell);
                if (estimate > maxCount)
                {
                    // keep what fits: ONE softly enlarged pitch instead of clipping the set
                    double scale = Math.Sqrt(estimate / maxCount) * 1.02;
                    stepX *= scale; stepY *= scale; sy *= scale;
                    half = (int)Math.Ceiling(rMax / stepX) + 1;
                    halfY = (int)Math.Ceiling(rMax / stepY) + 1;
                }
                for (int rw = -halfY; rw <= halfY; rw++)
                    for (int i = -half; i <= half; i++)
                    {
                        // (rw & 1) is also 1 for negative odd rows, so the stagger stays regular
                        // below the centre.
                        double ox = i * stepX + ((p.Layout == FillLayout.Staggered || p.Layout == FillLayout.Hexagonal) && (rw & 1) != 0 ? stepX / 2 : 0);
                        double oy = rw * stepY;
                        if (p.Layout == FillLayout.Rows) oy = rw * sy * 1.6;      // straight lanes, SpacingY apart
                        // Both jitter draws happen for every lattice point, even outside the loops
                        // or with zero wander, so the random sequence depends on the lattice size.
                        double jx = wander * stepX * 0.5 * (rnd.NextDouble() * 2 - 1);
                        double jy = wander * stepY * 0.5 * (rnd.NextDouble() * 2 - 1);
                        ox += jx; oy += jy;
                        var q = new Pt2(cL + ox * cosA - oy * sinA, cM + ox * sinA + oy * cosA);
                        if (!Inside(loops, q, edge)) continue;
                        if (!farEnough(q)) continue;
                        accept(q);
                    }
            }

            if (cand.Count > maxCount)
            {
                var kept = new List<Pt2>(maxCount);
                // An even stride keeps the spread, and the long product avoids overflow. Example:
                // 3000 points with a limit of 2000 keep every 1.5th index.
                for (int i = 0; i < maxCount; i++) kept.Add(cand[(int)((long)i * cand.Count / maxCount)]);
                cand = kept;
            }
            foreach (var q in cand)
            {
                // The turn, in degrees, is uniform between RotFrom and RotTo; the scale is uniform
                // between ResizeMin and ResizeMax.
                double rot = p.Rotate ? Rad(p.RotFrom + (p.RotTo - p.RotFrom) * rnd.NextDouble()) : 0;
                double scl = p.Resize ? p.ResizeMin + (p.ResizeMax - p.ResizeMin) * rnd.NextDouble() : 1;
                list.Add(new Placement { X = q.X, Y = q.Y, Rot = rot, Scale = scl });
            }
            return list;
        }

        static double Gauss(Random r)
        {
            double u1 = 1 - r.NextDouble(), u2 = r.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        // Filled area: the largest loop is the outline, every other loop a hole.
        static double Area(List<List<Pt2>> loops)
        {
            double solid = 0, hole = 0;
            foreach (var l in loops) { double a = Math.Abs(LayoutEngine.SignedArea(l)); hole += a; solid = Math.Max(solid, a); }
            // Absolute areas make the winding irrelevant. Example: an outline of 100 with holes of
            // 10 and 5 gives 100 - 15 = 85.
            return solid - (hole - solid);
        }

        /// <summary>Even-odd rule over all loops; with a margin, points closer than it to
        /// any edge count as outside.</summary>
        public static bool Inside(List<List<Pt2>> loops, Pt2 q, double margin)
        {
            int crossings = 0;
            foreach (var l in loops)
                for (int i = 0, n = l.Count; i < n; i++)
                {
                    Pt2 p1 = l[i], p2 = l[(i + 1) % n];
                    // Casts a ray toward +X; the != test skips horizontal edges, so there is no
                    // division by zero.
                    if ((p1.Y > q.Y) != (p2.Y > q.Y)
                        && q.X < (p2.X - p1.X) * (q.Y - p1.Y) / (p2.Y - p1.Y) + p1.X) crossings++;
                    // Any single edge within the margin makes the point outside.
                    if (margin > 0 && SegDist(q, p1, p2) < margin) return false;
                }
            return (crossings & 1) == 1;
        }

        static double SegDist(Pt2 p, Pt2 a, Pt2 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double l2 = dx * dx + dy * dy;
            // The projection is clamped to the segment; a degenerate segment measures to a.
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        // ---------------------------------------------------------------- names (UI)
        public static readonly string[] ModeNames = { "Linear", "Grid (X × Y)", "3D grid (X × Y × Z)", "Radial (circle / arc)", "Spiral (radial + rise)", "Wave line",
            "Amphitheatre (curved tiers)", "Tiered hall (square / rectangular)", "Stadium (oval tiers all around)", "Round arena (circle all around)",
            "Colosseum (elliptical bowl)", "Polygon arena (hexagon, octagon...)", "Horseshoe (opera house)", "Corner stand (L-shaped)", "Wavy rows (organic)" };
        /// <summary>
        /// Entries follow the enum order, so the enum's int value indexes them.
        /// </summary>
        public static readonly string[] LayoutNames = { "Grid", "Staggered", "Hexagonal", "Random (even spread)", "Scatter (number of copies)", "Rows" };
        public static readonly string[] ScaleNames = { "Off", "Gradient (first → last)", "Random", "Wave" };
    }
}
