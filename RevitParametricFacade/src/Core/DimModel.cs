using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Reads an unrotated copy of a scene and turns it into dimension rows.
    ///
    /// Dimensioning must work on the building's own axes, and the building is
    /// not always drawn on them, so the scene is rotated clear before anything
    /// measures it.
    /// </summary>
    public static class DimModel
    {
        /// <summary>
        /// The angle to rotate back by. The angle comes from the total of every
        /// wall, not from any one of them: the direction vectors are summed
        /// weighted by length, so a long straight wall beats a short one.
        /// </summary>
        public static double MainAngle(List<double[]> segs)
        {
            double sx = 0, sy = 0;
            foreach (double[] s in segs)
            {
                double dx = s[2] - s[0], dy = s[3] - s[1];
                double l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1e-6) continue;
                // Fourfold, not twice — a wall running up reads as 270 and a
                // square plan scatters to nothing. 4x handles all four.
                double a = Math.Atan2(dy, dx) * 4.0;
                sx += l * Math.Cos(a);
                sy += l * Math.Sin(a);
            }
            // Atan2 returns a value in (-180°, 180°], so after the division the angle lies in
            // (-45°, 45°], the smallest turn that squares the plan. Walls at 10° and at 100° both
            // map to 40°, which gives 10°. If no wall is longer than 1e-6, both sums stay 0 and
            // the angle is 0.
            double dir = Math.Atan2(sy, sx) / 4.0;

            // Under 0.3 degrees the plan counts as already square.
            if (Math.Abs(dir) < 0.3 * Math.PI / 180) dir = 0;
            return dir;
        }

        /// <summary>Into the scene's own frame.</summary>
        public static Pt2 ToFrame(double angle, double x, double y)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            // ToFrame turns by -angle and FromFrame by +angle, so each undoes the other. With an
            // angle of 90°, (0, 1) maps to (1, 0) and back.
            return new Pt2(x * c + y * s, -x * s + y * c);
        }

        public static Pt2 FromFrame(double angle, double u, double v)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Pt2(u * c - v * s, u * s + v * c);
        }

        /// <summary>
        /// Whether a wall lies on the outer boundary towards the given side: it
        /// is when at most half of it has a parallel wall further out.
        ///
        /// The probe is taken at several points along the wall, because one at
        /// the midpoint misses an opening, a gate, or a wall that starts where
        /// another stops.
        /// </summary>
        static bool Outer(DimScene sc, int wi, int side)
        {
            DimWall w = sc.Walls[wi];
            // Items are never part of the boundary, and a wall of zero span is never outer.
            if (w.Item) return false;
            // Sides are 0 bottom, 1 top, 2 left, 3 right. Bottom and top are bounded by walls
            // running along u (Along 0).
            int along = (side == 0 || side == 1) ? 0 : 1;
            if (w.Along != along) return false;

            double span = w.Hi - w.Lo;
            if (span < 1e-6) return false;

            const int probes = 12;
            int beyond = 0;
            for (int k = 0; k < probes; k++)
            {
                // Probes sit at the centres of twelve equal slices; a wall of length 6 is probed
                // at 0.25, 0.75, ... 5.75 from Lo. A probe counts once however many walls cover
                // it.
                double s = w.Lo + span * (k + 0.5) / probes;
                foreach (DimWall o in sc.Walls)
                {
                    if (ReferenceEquals(o, w) || o.Item || o.Along != along) continue;
                    if (s < o.Lo - 0.01 || s > o.Hi + 0.01) continue;

                    // Beyond the face, towards the dimensioned edge.
                    bool out_ = side == 0 || side == 2 ? o.At < w.At - 0.05
                                                       : o.At > w.At + 0.05;
                    if (out_) { beyond++; break; }
                }
            }

            // At most half the wall covered from outside: it is the exterior.
            // A single probe in a doorway or behind another wall would
            // otherwise flip the answer.
            return beyond <= probes / 2;
        }

        /// <summary>
        /// The wall's footprint as a rectangle in the frame: Lo to Hi along its axis, At ± half the
        /// thickness across it.
        /// </summary>
        static void Box(DimWall w, out double u0, out double u1, out double v0, out double v1)
        {
            if (w.Along == 0)
            {
                u0 = w.Lo; u1 = w.Hi;
                v0 = w.At - w.Thick / 2; v1 = w.At + w.Thick / 2;
            }
            else
            {
                v0 = w.Lo; v1 = w.Hi;
                u0 = w.At - w.Thick / 2; u1 = w.At + w.Thick / 2;
            }
        }

        static List<DimRef> Dedupe(List<DimRef> l)
        {
            // This sorts the caller's list in place. Each ref is compared with the last one kept,
            // not with the one just before it, so refs at 0, 0.010, 0.020 and 0.030 keep 0 and
            // 0.020.
            l.Sort((a, b) => a.C.CompareTo(b.C));
            var o = new List<DimRef>();
            // 15 mm and not tighter: otherwise the joint between two walls
            // reads as a separate station with a 1 mm segment on it.
            foreach (DimRef f in l)
                if (o.Count == 0 || f.C - o[o.Count - 1].C > 0.015) o.Add(f);
            return o;
        }

        /// <summary>
        /// The dimension rows for a scene: outer strings on the chosen sides,
        /// inside spans, openings per wall, rooms and items.
        /// </summary>
        public static List<DimRow> Rows(DimScene sc, DimParameters p)
        {
            // Items are left out unless generic elements are dimensioned.
            if (!p.Generic && sc.Walls.Exists(w => w.Item))
                sc = WithoutItems(sc);

            var rows = new List<DimRow>();
            // With no walls nothing is returned, rooms and items included.
            if (sc.Walls.Count == 0) return rows;

            // Offsets in the parameters are multiplied by Scale/1000. With Scale 100, FirstOffset
            // 10 and RowGap 7, the rows stand 1.0, 1.7 and 2.4 out from the edge.
            double paper = sc.Scale / 1000.0;
            double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
            // The box runs over wall end points widened by half the thickness, so for walls square
            // to the frame it reaches their outer faces.
            foreach (DimWall w in sc.Walls)
            {
                double h = w.Thick / 2;
                minU = Math.Min(minU, Math.Min(w.Ax, w.Bx) - h);
                maxU = Math.Max(maxU, Math.Max(w.Ax, w.Bx) + h);
                minV = Math.Min(minV, Math.Min(w.Ay, w.By) - h);
                maxV = Math.Max(maxV, Math.Max(w.Ay, w.By) + h);
            }

            if (p.Mode != DimMode.Rooms)            // outer strings in every mode but Rooms
            {
            bool[] sides = { p.Bottom, p.Top, p.Left, p.Right };
            for (int side = 0; side < 4; side++)
            {
                if (!sides[side]) continue;

                int axis = side < 2 ? 0 : 1;   // strings along u sit on a horizontal line

                // The edge is the bounding-box side being dimensioned. dir points away from the
                // building, down for bottom and left for left, so rows step outward.
                double edge = side == 2 ? minU : side == 1 ? maxV : side == 0 ? minV : maxU;
                double dir = side == 0 || side == 2 ? -1 : +1;

                // Only Face refs set the ends. With fewer than two on the axis, the side gets no
                // rows.
                var refs = sc.Refs.FindAll(r => r.Axis == axis && r.Kind == "Face");
                if (refs.Count < 2) continue;

                // Wall faces share an exact float for a corner, but walls drawn
                // by rotation do not always end on the same bit. 15 mm is far
                // below anything a builder measures and well above float noise.
                refs = Dedupe(refs);

                // The outermost faces are the string's two ends.
                DimRef first0 = refs[0];
                DimRef last0 = refs[refs.Count - 1];

                var outer = new List<int>();
                for (int wi = 0; wi < sc.Walls.Count; wi++)
                    if (Outer(sc, wi, side)) outer.Add(wi);
                // A wall along the line counts only when it is outer on this side. A wall across
                // the line counts when its end on this side lies within both half thicknesses plus
                // 0.3 of an outer wall's centre line, and its own line falls within that wall's
                // span. With walls 0.3 and 0.2 thick, the end may be up to 0.55 off.
                Func<int, bool> includeWall = (int wi) =>
                {
                    DimWall ww = sc.Walls[wi];
                    if (ww.Along == (axis != 0 ? 1 : 0)) return outer.Contains(wi);
                    double end = dir < 0 ? ww.Lo : ww.Hi;
                    foreach (int oi in outer)
                    {
                        DimWall o = sc.Walls[oi];
                        if (ww.At < o.Lo - 0.05 || ww.At > o.Hi + 0.05) continue;
                        if (Math.Abs(end - o.At) < o.Thick / 2 + ww.Thick / 2 + 0.3) return true;
                    }
                    return false;
                };

                // Items covering part of the outer boundary are opened to it:
                // a roof over the building, a ramp against the side.
                var itemsOn = new List<int>();
                for (int wi = 0; wi < sc.Walls.Count; wi++)
                {
                    DimWall w = sc.Walls[wi];
                    if (!w.Item) continue;
                    Box(w, out double ilo, out double ihi, out double iv0, out double iv1);
                    double ilo2 = axis == 0 ? ilo : iv0, ihi2 = axis == 0 ? ihi : iv1;
                    foreach (int oi in outer)
                    {
                        DimWall o = sc.Walls[oi];
                        if (ihi2 < o.Lo - 0.05 || ilo2 > o.Hi + 0.05) continue;
                        double faceAt = o.At + dir * o.Thick / 2;

                        // The item has to reach the wall's outer face and lie
                        // no more than 0.6 clear of it.
                        double outerEdge = dir < 0 ? (axis == 0 ? iv1 : ihi) : (axis == 0 ? iv0 : ilo);
                        double innerEdge = dir < 0 ? (axis == 0 ? iv0 : ilo) : (axis == 0 ? iv1 : ihi);
                        bool beyond = dir < 0 ? innerEdge <= faceAt + 0.05 : innerEdge >= faceAt - 0.05;
                        // With the bottom face at v = 0, an item spanning v from -2 to -0.4 joins.
                        // One spanning -2 to -0.8 does not, because its near edge lies more than
                        // 0.6 clear.
                        bool onTop = dir < 0 ? outerEdge >= faceAt - 0.6 : outerEdge <= faceAt + 0.6;

                        if (beyond && onTop) { itemsOn.Add(wi); break; }
                    }
                }

                // Walls across the line that lie on a boundary, and on which side.
                int along2 = axis == 0 ? 1 : 0;
                int room2 = axis == 0 ? 2 : 0;
                int roomV2 = axis != 0 ? 1 : 3;
                // -1 marks a cross wall on the low boundary (left for strings along u, bottom
                // otherwise), and +1 one on the high boundary. The low test wins when both hold.
                var extSide = new Dictionary<int, int>();
                for (int wi = 0; wi < sc.Walls.Count; wi++)
                {
                    if (sc.Walls[wi].Along != along2) continue;
                    if (Outer(sc, wi, room2)) extSide[wi] = -1;
                    else if (Outer(sc, wi, roomV2)) extSide[wi] = +1;
                }

                // This drops the face of a boundary cross wall that lies on the building side of
                // its centre line: the face above At on a low-side wall, the face below At on a
                // high-side one. Only the outer face of such a wall stays on the string.
                Func<DimRef, bool> halfPartition = (DimRef f) =>
                {
                    if (f.Wall < 0 || f.Kind != "Face") return false;
                    if (!extSide.TryGetValue(f.Wall, out int s)) return false;
                    DimWall w = sc.Walls[f.Wall];
                    if (Math.Abs(f.C - w.At) > w.Thick / 2 + 0.01) return false;
                    return s < 0 ? f.C > w.At + 0.0001 : f.C < w.At - 0.0001;
                };

                // The row counter restarts for each side and advances only when a row is added. A
                // row dropped for having fewer than two stations leaves no gap.
                int i = 0;
                // Each further row steps out by the row gap.
                Action<List<DimRef>, string> row = (List<DimRef> list, string name) =>
                {
                    list = Dedupe(list);
                    if (list.Count < 2) return;
                    double off = (p.FirstOffset + i * p.RowGap) * paper;
                    rows.Add(new DimRow
                    {
                        Axis = axis,
                        Line = edge + dir * off,
                        A = list[0].C,
                        B = list[list.Count - 1].C,
                        Refs = list,
                        Name = name,
                    });
                    i++;
                };

                if (p.OneString)
                {
                    // One datum, the overall ends and every station — openings
                    // included.
                    var oneD = new List<DimRef> { first0, last0 };
                    if (p.Openings != DimOpenings.None)
                    {
                        // With Centres only OpenC refs are taken; otherwise every Open kind except
                        // OpenC. Only openings on walls that are outer on this side count.
                        string want = p.Openings == DimOpenings.Centres ? "OpenC" : null;
                        foreach (DimRef f in sc.Refs)
                        {
                            if (f.Axis != axis || !f.Kind.StartsWith("Open")) continue;
                            if (f.Wall < 0 || !outer.Contains(f.Wall)) continue;
                            if (want != null ? f.Kind != want : f.Kind == "OpenC") continue;
                            oneD.Add(f);
                        }
                    }
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0 || halfPartition(f)) continue;
                        DimWall w = sc.Walls[f.Wall];
                        bool inner = w.Item ? itemsOn.Contains(f.Wall)
                                            : w.Along == (axis != 0 ? 1 : 0)
                                                ? outer.Contains(f.Wall)
                                                : includeWall(f.Wall);
                        if (inner) oneD.Add(f);
                    }
                    oneD = Dedupe(oneD);

                    // Top and bottom, or left and right, often yield the same stations. An Outside
                    // row on the same axis, with the same count and every station within 5 mm of
                    // one here, suppresses the second.
                    if (!rows.Exists(r => r.Name == "Outside" && r.Axis == axis && r.Refs.Count == oneD.Count
                                          && r.Refs.TrueForAll(x => oneD.Exists(y =>
                                              Math.Abs(y.C - x.C) < 0.005))))
                        row(oneD, "Outside");
                    // In single-string mode, no separate openings, walls, grids or overall rows
                    // are made for this side.
                    continue;
                }

                // Otherwise separate rows for openings, walls, grids and the
                // overall length.
                if (p.Openings != DimOpenings.None)
                {
                    // The two ends seed the string; with nothing added to them
                    // it is not a row.
                    var openRefs = new List<DimRef> { first0, last0 };
                    string want = p.Openings == DimOpenings.Centres ? "OpenC" : null;
                    foreach (DimRef f in sc.Refs)
                    {
                        if (f.Axis != axis || !f.Kind.StartsWith("Open")) continue;
                        if (f.Wall < 0 || !outer.Contains(f.Wall)) continue;
                        if (want != null ? f.Kind != want : f.Kind == "OpenC") continue;
                        openRefs.Add(f);
                    }
                    // Faces of the walls meeting the line, halves of boundary
                    // partitions left out.
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0) continue;
                        DimWall w = sc.Walls[f.Wall];
                        if (w.Along == (axis != 0 ? 1 : 0)) continue;
                        if (!includeWall(f.Wall) || halfPartition(f)) continue;
                        openRefs.Add(f);
                    }
                    // Faces of the outer walls running along the line.
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0) continue;
                        DimWall w = sc.Walls[f.Wall];
                        if (w.Along != (axis != 0 ? 1 : 0)) continue;
                        if (!outer.Contains(f.Wall)) continue;
                        openRefs.Add(f);
                    }
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0 || !itemsOn.Contains(f.Wall)) continue;
                        openRefs.Add(f);
                    }
                    if (openRefs.Count > 2) row(openRefs, "Openings");
                }

                if (p.RowWalls)
                {
                    var wallRefs = new List<DimRef>();
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0) continue;
                        DimWall w = sc.Walls[f.Wall];
                        if (w.Item) continue;
                        // With InteriorWalls, every non-item wall face on the axis joins;
                        // otherwise only walls that pass includeWall.
                        if (!p.InteriorWalls && !includeWall(f.Wall)) continue;
                        if (halfPartition(f)) continue;
                        wallRefs.Add(f);
                    }
                    foreach (DimRef f in refs)
                    {
                        if (f.Wall < 0 || !itemsOn.Contains(f.Wall)) continue;
                        wallRefs.Add(f);
                    }
                    wallRefs.Add(first0);
                    wallRefs.Add(last0);
                    // The row needs three stations more than 15 mm apart after Dedupe. Wall faces
                    // lying on the two ends alone do not make one.
                    if (Dedupe(wallRefs).Count > 2) row(wallRefs, "Walls");
                }

                if (p.RowGrids)
                {
                    var gridRefs = sc.Refs.FindAll(r => r.Axis == axis && r.Kind == "Grid");
                    if (gridRefs.Count >= 2) row(gridRefs, "Grids");
                }

                if (p.RowOverall) row(new List<DimRef> { first0, last0 }, "Overall");
            }
            }

            // ------- inside dimensions (Anwendungsfall #7 "Innenbemaßung") ---
            // Clear spans between walls, wherever a station line through them
            // is enclosed.
            if (p.Inside && p.Mode != DimMode.Rooms) Inside(sc, rows);

            // ------- wall openings (Anwendungsfall #6 "Öffnungsmaße") ---
            // A per-wall breakdown at the jambs of its openings.
            if (p.WallOpenings && p.Mode != DimMode.Rooms) WallOpenings(sc, p, rows);

            // ------- room boundaries as rows ---
            // Per room and per axis, one row across the room. RoomChain keeps
            // every face on it; without it two ticks span the room.
            if (p.Mode == DimMode.Rooms || p.Mode == DimMode.Both)
                foreach (DimRoom rm in sc.Rooms)
                {
                    // Fewer than three points form no ring and give no rows.
                    if (rm.Loop.Count < 3) continue;

                    // The ring's bounding box.
                    double loV = double.MaxValue, loW = double.MaxValue;
                    double hiV = double.MinValue, hiW = double.MinValue;
                    foreach (Pt2 v in rm.Loop)
                    {
                        loV = Math.Min(loV, v.X); hiV = Math.Max(hiV, v.X);
                        loW = Math.Min(loW, v.Y); hiW = Math.Max(hiW, v.Y);
                    }

                    for (int axis = 0; axis < 2; axis++)
                    {
                        // For a room spanning u 0..4 and v 0..5, the horizontal row runs at v =
                        // 1.5 and the vertical one at u = 2.8. The inside test uses that line's
                        // crossing with the middle of the box.
                        double at = axis == 0 ? loW + (hiW - loW) * 0.3
                                              : loV + (hiV - loV) * 0.7;
                        // A line that misses the ring falls back to the ring's
                        // centroid.
                        if (!SketchModel.Inside(rm.Loop, axis == 0
                            ? new Pt2((loV + hiV) / 2, at) : new Pt2(at, (loW + hiW) / 2)))
                        {
                            Pt2 c = SketchModel.Centroid(rm.Loop);
                            at = axis == 0 ? c.Y : c.X;
                        }

                        int axis2 = axis;
                        // Faces the line crosses, with 20 mm slack; every face
                        // on the axis when fewer than two are crossed.
                        var refs = rm.Faces.FindAll(r => r.Axis == axis2
                            && at >= r.Lo - 0.02 && at <= r.Hi + 0.02);
                        if (refs.Count < 2)
                            refs = rm.Faces.FindAll(r => r.Axis == axis2);
                        refs = Dedupe(refs);
                        if (refs.Count < 2) continue;

                        if (!p.RoomChain) refs = new List<DimRef> { refs[0], refs[refs.Count - 1] };
                        // Room rows sit on the station line itself, with no paper offset.
                        rows.Add(new DimRow
                        {
                            Axis = axis,
                            Line = at,
                            A = refs[0].C,
                            B = refs[refs.Count - 1].C,
                            Refs = refs,
                            Name = rm.Name,
                        });
                    }
                }

            Items(sc, p, rows, paper, minU, maxU, minV, maxV);
            return rows;
        }

        /// <summary>Horizontal and vertical component strings for the envelope's interior.</summary>
        static void Inside(DimScene sc, List<DimRow> rows)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                int along = axis == 0 ? 1 : 0;
                int room = axis == 0 ? 2 : 0;
                int roomV = axis != 0 ? 1 : 3;

                // Extent of the walls across the station lines, and which of
                // them lie on a boundary.
                var extSide = new Dictionary<int, int>();
                double minC = double.MaxValue, maxC = double.MinValue;
                for (int wi = 0; wi < sc.Walls.Count; wi++)
                {
                    if (sc.Walls[wi].Item || sc.Walls[wi].Along != along) continue;
                    minC = Math.Min(minC, sc.Walls[wi].Lo);
                    maxC = Math.Max(maxC, sc.Walls[wi].Hi);
                    if (Outer(sc, wi, room)) extSide[wi] = -1;
                    else if (Outer(sc, wi, roomV)) extSide[wi] = +1;
                }
                if (minC > maxC) continue;

                var walls = sc.Walls.FindAll(w => !w.Item && w.Along == axis);
                var done = new HashSet<string>();
                var stations = new List<KeyValuePair<double, List<DimRef[]>>>();

                // Stations are 0.25 apart, from minC + 0.15 while below maxC - 0.1. With cross
                // walls spanning 0 to 10, they run 0.15, 0.40, ... 9.65, 39 in all.
                for (double at = minC + 0.15; at < maxC - 0.1; at += 0.25)
                {
                    // A station within half the thickness plus 0.12 of a wall's centre line
                    // running along it is skipped, so a row is not drawn along a wall.
                    if (walls.Exists(w => Math.Abs(w.At - at) < w.Thick / 2 + 0.12)) continue;

                    var faces = new List<DimRef>();
                    foreach (DimRef f in sc.Refs)
                    {
                        if (f.Kind != "Face" || f.Axis != axis || f.Wall < 0) continue;
                        DimWall w = sc.Walls[f.Wall];
                        if (w.Item || w.Along != along) continue;
                        if (at < w.Lo - 0.01 || at > w.Hi + 0.01) continue;
                        faces.Add(f);
                    }
                    faces = Dedupe(faces);

                    var pairs = new List<DimRef[]>();
                    for (int k = 1; k < faces.Count; k++)
                    {
                        DimRef a = faces[k - 1], b = faces[k];
                        // Neighbouring faces of the same wall, or faces closer than 0.3, form no
                        // clear span.
                        if (a.Wall == b.Wall || b.C - a.C < 0.3) continue;

                        DimWall wa = sc.Walls[a.Wall], wb = sc.Walls[b.Wall];
                        // Only the clear span from the far face of one wall to
                        // the near face of the next.
                        if (a.C < wa.At - 0.0001 || b.C > wb.At + 0.0001) continue;

                        double pu = axis == 0 ? (a.C + b.C) / 2 : at;
                        double pv = axis == 0 ? at : (a.C + b.C) / 2;
                        if (!Enclosed(sc, pu, pv)) continue;

                        pairs.Add(new DimRef[] { a, b });
                    }
                    if (pairs.Count > 0) stations.Add(new KeyValuePair<double, List<DimRef[]>>(at, pairs));
                }

                // Greedy cover. Each pass takes the station with the most pairs not yet drawn,
                // draws those pairs and removes the station. It stops when no station has anything
                // new, or after 200 passes. A pair is keyed by its two refs' Key values, so it is
                // drawn once however many stations see it.
                for (int iter = 0; iter++ < 200;)
                {
                    int best = -1, bestCount = 0;
                    for (int k = 0; k < stations.Count; k++)
                    {
                        int count = stations[k].Value.FindAll(p =>
                            !done.Contains(p[0].Key + "|" + p[1].Key)).Count;
                        if (count > bestCount) { bestCount = count; best = k; }
                    }
                    if (bestCount == 0) break;

                    KeyValuePair<double, List<DimRef[]>> s = stations[best];
                    foreach (DimRef[] prospect in s.Value)
                    {
                        string key = prospect[0].Key + "|" + prospect[1].Key;
                        if (done.Contains(key)) continue;
                        done.Add(key);

                        // The row sits within the range of stations that see
                        // the same pair.
                        double lo = double.MaxValue, hi = double.MinValue;
                        foreach (KeyValuePair<double, List<DimRef[]>> t in stations)
                            if (t.Value.Exists(p => p[0].Key == prospect[0].Key && p[1].Key == prospect[1].Key))
                            {
                                lo = Math.Min(lo, t.Key);
                                hi = Math.Max(hi, t.Key);
                            }
                        if (lo > hi) { lo = hi = s.Key; }
                        // For a pair seen from 2.15 to 4.65, a horizontal row goes at 3.025 and a
                        // vertical one at 3.775.
                        double at2 = lo + (hi - lo) * (axis == 0 ? 0.35 : 0.65);
                        rows.Add(new DimRow
                        {
                            Axis = axis,
                            Line = at2,
                            A = prospect[0].C,
                            B = prospect[1].C,
                            Refs = new List<DimRef> { prospect[0], prospect[1] },
                            Name = "Inside",
                        });
                    }
                    stations.RemoveAt(best);
                }
            }
        }

        /// <summary>
        /// True when rays from this point in all four axis directions run into
        /// a wall or an arc, which is what separates a floor bay from a stretch
        /// of open footprint.
        /// </summary>
        static bool Enclosed(DimScene sc, double u, double v)
        {
            // The four directions as (dx, dy) pairs.
            int[] dirs = { 1, 0, -1, 0, 0, 1, 0, -1 };
            // A single open direction makes the point open. Walls are padded by half their
            // thickness, and items are ignored.
            for (int ray = 0; ray < 4; ray++)
            {
                double dx = dirs[ray * 2], dy = dirs[ray * 2 + 1];
                bool blocked = false;
                foreach (DimWall w in sc.Walls)
                {
                    if (w.Item) continue;
                    if (Cross(u, v, dx, dy, w.Ax, w.Ay, w.Bx, w.By, w.Thick / 2))
                    {
                        blocked = true;
                        break;
                    }
                }
                if (!blocked)
                {
                    // Each arc is read as centre u, centre v, radius, start angle and sweep. It is
                    // tested as 24 chords with 0.05 padding.
                    foreach (double[] arc in sc.Arcs)
                    {
                        const int steps = 24;
                        for (int k = 0; k < steps && !blocked; k++)
                        {
                            double a0 = arc[3] + arc[4] * k / steps;
                            double a1 = arc[3] + arc[4] * (k + 1) / steps;
                            blocked = Cross(u, v, dx, dy,
                                arc[0] + arc[2] * Math.Cos(a0), arc[1] + arc[2] * Math.Sin(a0),
                                arc[0] + arc[2] * Math.Cos(a1), arc[1] + arc[2] * Math.Sin(a1), 0.05);
                        }
                        if (blocked) break;
                    }
                }
                if (!blocked) return false;
            }
            return true;
        }

        // Whether an axis ray from (u, v) along (dx, dy) meets the segment,
        // widened by pad across the ray.
        static bool Cross(double u, double v, double dx, double dy, double ax, double ay, double bx, double by, double pad)
        {
            if (dx != 0)
            {
                double lo = Math.Min(ay, by) - pad, hi = Math.Max(ay, by) + pad;
                if (v < lo || v > hi) return false;
                // A segment running along the ray counts by its far end in the ray's direction. So
                // a point within a parallel wall's span and padding is blocked both ways along it.
                // Otherwise the crossing is clamped to the segment's ends, and it must lie
                // strictly ahead of the point.
                double t = Math.Abs(by - ay) < 1e-9 ? (dx > 0 ? Math.Max(ax, bx) : Math.Min(ax, bx))
                    : ax + (bx - ax) * Math.Max(0, Math.Min(1, (v - ay) / (by - ay)));
                return dx > 0 ? t > u : t < u;
            }
            double lo2 = Math.Min(ax, bx) - pad, hi2 = Math.Max(ax, bx) + pad;
            if (u < lo2 || u > hi2) return false;
            double s = Math.Abs(bx - ax) < 1e-9 ? (dy > 0 ? Math.Max(ay, by) : Math.Min(ay, by))
                : ay + (by - ay) * Math.Max(0, Math.Min(1, (u - ax) / (bx - ax)));
            return dy > 0 ? s > v : s < v;
        }

        /// <summary>
        /// One small string per wall, broken out at its jambs. A wall with no
        /// openings gets nothing: two outer ticks with nothing between them is
        /// the same reading the general rows already give.
        /// </summary>
        static void WallOpenings(DimScene sc, DimParameters p, List<DimRow> rows)
        {
            double paper = sc.Scale / 1000.0;

            // The rows go to the side of each wall facing the building's centroid.
            double cu = 0, cv = 0; int n = 0;
            // The centroid is the plain mean of wall midpoints, not weighted by length, with items
            // left out. With no plain walls, no rows are made.
            foreach (DimWall w in sc.Walls) if (!w.Item) { cu += (w.Ax + w.Bx) / 2; cv += (w.Ay + w.By) / 2; n++; }
            if (n == 0) return;
            cu /= n; cv /= n;

            for (int wi = 0; wi < sc.Walls.Count; wi++)
            {
                DimWall w = sc.Walls[wi];
                if (w.Item || w.Along < 0) continue;
                int axis = w.Along;

                var openRefs = sc.Refs.FindAll(r => r.Wall == wi && r.Axis == axis
                    && (r.Kind == "OpenJ" || r.Kind == "OpenL" || r.Kind == "OpenR"));
                if (openRefs.Count == 0) continue;

                // Only a wall enclosed on both sides, unless everything goes
                // on one string.
                double mid = (w.Lo + w.Hi) / 2, perp = w.Thick / 2 + 0.3;
                bool inL = axis == 0 ? Enclosed(sc, mid, w.At - perp) : Enclosed(sc, w.At - perp, mid);
                bool inR = axis == 0 ? Enclosed(sc, mid, w.At + perp) : Enclosed(sc, w.At + perp, mid);
                if (!(inL && inR) && !p.OneString) continue;

                var chain = new List<DimRef>(openRefs);
                // +1 puts the row on the side of the centroid. A centroid exactly on the wall's
                // line counts as +1.
                double outboard = axis == 0 ? (cv >= w.At ? +1 : -1) : (cu >= w.At ? +1 : -1);
                int along2 = axis == 0 ? 2 : 0;
                int downV = axis != 0 ? 1 : 3;
                foreach (DimRef f in sc.Refs)
                {
                    if (f.Kind != "Face" || f.Axis != axis || f.Wall < 0) continue;
                    // Faces count within the wall's span widened by its thickness at each end, so
                    // the faces of walls meeting its ends are reached.
                    if (f.C < w.Lo - w.Thick - 0.01 || f.C > w.Hi + w.Thick + 0.01) continue;
                    DimWall o = sc.Walls[f.Wall];
                    if (f.Wall == wi) { chain.Add(f); continue; }
                    if (o.Item || o.Along == axis) continue;
                    // A cross wall must pass over this wall's line and run on past it towards the
                    // row's side by more than half the thickness plus 0.05.
                    if (w.At < o.Lo - w.Thick / 2 - 0.05 || w.At > o.Hi + w.Thick / 2 + 0.05) continue;

                    bool beyond = outboard > 0 ? o.Hi > w.At + w.Thick / 2 + 0.05
                                               : o.Lo < w.At - w.Thick / 2 - 0.05;
                    if (!beyond) continue;

                    // The wall's own ends are outer corners: their faces belong
                    // to the envelope strings, not this wall's.
                    if (Outer(sc, f.Wall, along2) && f.C < o.At - 0.0001) continue;
                    if (Outer(sc, f.Wall, downV) && f.C > o.At + 0.0001) continue;

                    chain.Add(f);
                }
                chain = Dedupe(chain);
                if (chain.Count < 3) continue;

                // With Scale 100 and FirstOffset 10, the row stands 0.5 plus half the thickness
                // from the wall's centre line. Below FirstOffset 6 the floor of 3 holds, which
                // gives 0.3.
                double off = w.At + outboard * (w.Thick / 2 + Math.Max(3, p.FirstOffset * 0.5) * paper);

                rows.Add(new DimRow
                {
                    Axis = axis,
                    Line = off,
                    A = chain[0].C,
                    B = chain[chain.Count - 1].C,
                    Refs = chain,
                    Name = "Wall openings",
                });
            }
        }

        /// <summary>Same building without the items dimensioned around it. Indices move, so every ref is
        /// remapped rather than the records filtered.</summary>
        static DimScene WithoutItems(DimScene sc)
        {
            var o = new DimScene { Angle = sc.Angle, Scale = sc.Scale, Rooms = sc.Rooms, Items = sc.Items, Arcs = sc.Arcs };
            var map = new Dictionary<int, int>();
            for (int i = 0; i < sc.Walls.Count; i++)
            {
                if (sc.Walls[i].Item) continue;
                map[i] = o.Walls.Count;
                o.Walls.Add(sc.Walls[i]);
            }
            foreach (DimRef r in sc.Refs)
            {
                // Refs tied to no wall pass unchanged. Refs of item walls are dropped, and the
                // rest get their wall's new index.
                if (r.Wall < 0) { o.Refs.Add(r); continue; }
                if (!map.TryGetValue(r.Wall, out int w)) continue;
                o.Refs.Add(new DimRef { Key = r.Key, Axis = r.Axis, C = r.C, Lo = r.Lo, Hi = r.Hi, Kind = r.Kind, Wall = w });
            }
            return o;
        }

        /// <summary>
        /// Stairs, curtain walls, generic elements and furniture, each on rows
        /// of their own.
        /// </summary>
        static void Items(DimScene sc, DimParameters p, List<DimRow> rows, double paper, double minU, double maxU, double minV, double maxV)
        {
            // With Scale 100 and FirstOffset 10, off = max(4, 6) × 0.1 = 0.6. Generic and
            // furniture rows use half of it.
            double off = Math.Max(4, p.FirstOffset * 0.6) * paper;
            double cu = (minU + maxU) / 2, cv = (minV + maxV) / 2;    // building centre, to offset away from it

            foreach (DimItem it in sc.Items)
            {
                if (it.Kind == "Stair" && p.Stairs)
                {
                    // One row per axis, beside the stair on the side away from
                    // the building's centre; treads only when asked for.
                    for (int axis = 0; axis < 2; axis++)
                    {
                        List<DimRef> refs = it.Faces.FindAll(r => r.Axis == axis
                            && (p.Treads || r.Kind != "Tread"));
                        refs = Dedupe(refs);
                        if (refs.Count < 2) continue;

                        // Axis 1 rows are vertical lines, so they take u beside the stair (X0 or
                        // X1); axis 0 rows take v. A stair centred exactly on the building's
                        // centre goes to the high side.
                        double line = axis != 0
                            ? ((it.X0 + it.X1) / 2 < cu ? it.X0 - off : it.X1 + off)
                            : ((it.Y0 + it.Y1) / 2 < cv ? it.Y0 - off : it.Y1 + off);

                        rows.Add(new DimRow
                        {
                            Axis = axis,
                            Line = line,
                            A = refs[0].C,
                            B = refs[refs.Count - 1].C,
                            Refs = refs,
                            Name = "Stair",
                        });
                    }
                }
                else if (it.Kind == "Curtain" && p.Curtain && it.Along >= 0)
                {
                    int axis = it.Along;
                    var refs = Dedupe(it.Faces.FindAll(r => r.Axis == axis));
                    if (refs.Count < 2) continue;

                    // The row goes off At, away from the building centre. An Along below zero
                    // gives no axis and so no row.
                    double dir = axis == 0 ? (it.At < cv ? -1 : +1) : (it.At < cu ? -1 : +1);

                    rows.Add(new DimRow
                    {
                        Axis = axis,
                        Line = it.At + dir * off,
                        A = refs[0].C,
                        B = refs[refs.Count - 1].C,
                        Refs = refs,
                        Name = "Curtain wall",
                    });
                }
                // Generic equipment and furniture — Anwendungsfall #8. The row
                // sits off the element's own low side, so it is read from its
                // own footprint rather than from the wall beyond it.
                //
                // The nearest building face beyond either end, within 6 m and
                // more than 5 mm off, joins as an extra station so the two can
                // be checked against each other.
                else if (((it.Kind == "Generic" && p.Generic) || (it.Kind == "Furniture" && p.Furniture)))
                {
                    for (int axis = 0; axis < 2; axis++)
                    {
                        List<DimRef> refs = Dedupe(it.Faces.FindAll(r => r.Axis == axis));
                        if (refs.Count < 2) continue;

                        DimRef first = refs[0];
                        DimRef last = refs[refs.Count - 1];

                        double ctr = axis == 0 ? (it.Y0 + it.Y1) / 2 : (it.X0 + it.X1) / 2;
                        DimRef near = null;
                        double nearD = 6;
                        foreach (DimRef f in sc.Refs)
                        {
                            if (f.Kind != "Face" || f.Axis != axis) continue;
                            if (ctr < f.Lo - 0.05 || ctr > f.Hi + 0.05) continue;
                            // Faces lying between the two ends get -1 and are skipped. Only faces
                            // whose span covers the item's centre, within 0.05, are tried, and the
                            // bound of 6 is strict.
                            double d = f.C <= first.C + 0.001 ? first.C - f.C
                                : f.C >= last.C - 0.001 ? f.C - last.C : -1;
                            if (d < 0 || d >= nearD) continue;
                            nearD = d;
                            near = f;
                        }

                        var stations = new List<DimRef> { first, last };
                        // A face flush with an end, within 1 mm, scores about 0 and wins the
                        // search. It then fails the 5 mm test, so no farther face is added.
                        if (near != null && nearD > 0.005) stations.Add(near);
                        stations = Dedupe(stations);

                        double line = axis == 0 ? it.Y0 - off * 0.5 : it.X0 - off * 0.5;
                        rows.Add(new DimRow
                        {
                            Axis = axis,
                            Line = line,
                            A = stations[0].C,
                            B = stations[stations.Count - 1].C,
                            Refs = stations,
                            Name = it.Name,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Segment lengths along a row, first station to last.
        /// </summary>
        public static List<double> Segments(DimRow r)
        {
            var o = new List<double>();
            // Refs in the rows built here are sorted ascending, so each length is positive. n refs
            // give n - 1 lengths, and fewer than two give none.
            for (int i = 1; i < r.Refs.Count; i++) o.Add(r.Refs[i].C - r.Refs[i - 1].C);
            return o;
        }
    }
}
