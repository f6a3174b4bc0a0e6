/*
 * Builds the palace massings and registers the icon building specs for the World model. Each
 * palace generator reads its eight options by index through Opt, scales plan sizes by c.Sz and
 * heights by c.Hz, and appends solids to c.M.Lofts and c.M.Revolves and line members to
 * c.M.Members. The stage argument on each piece indexes the three StageNames that the generator
 * assigns as its last step. The generators share no state except the context they are given. The
 * helpers at the end, RectPts, Block and Post, build the rectangles and vertical members the
 * generators use.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Geometry generators for the World buildings.
    /// </summary>
    public static partial class WorldMassModel
    {
        // ------------------------------------------------------------------ Palaces

        // French chateau: a tall masonry body under a hip roof with dormers on both long faces, four
        // corner cone towers with lanterns, a mansard-roofed forecourt pavilion crowned by an urn,
        // staggered chimneys, low wings framing a rear court, and a sunken moat plate.
        private static void PalaceChateau(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            // Plan sizes are scaled by c.Sz and the storey-like height hs by c.Hz. The ratio
            // options (roof, tower, lantern, forecourt) stay unscaled, so changing c.Sz does not
            // resize the towers or the central pavilion.
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, hs = Opt(p, s, 2) * c.Hz;
            double roof = Opt(p, s, 3), tower = Opt(p, s, 4), lan = Opt(p, s, 5);
            double forecourt = Opt(p, s, 6), court = Opt(p, s, 7) * c.Sz;
            int dormers = CountOpt(p, s);
            // The body eave is two storeys plus one metre; for example, hs = 4 gives base1 = 9.
            // The hip roof, dormers, towers, pavilion and chimneys all measure from this height.
            double base1 = 2 * hs + 1.0;
            // main body
            c.M.Lofts.Add(Prism(RectPts(0, 0, w, d, 0), 0, base1, 0, 1));
            // main block, hip roof
            double blockTop = Hip(c, 0, 0, w, d, base1, roof, 0.5, 2);
            // dormers on both long faces, leaving the forecourt pavilion clear
            for (int i = 0; i < dormers; i++)
            {
                // Dormer slots divide the width into equal cells, and each dormer sits at a cell
                // centre. For example, w = 60 and dormers = 6 give x = -25, -15, -5, 5, 15 and 25.
                double x = -w / 2 + w * (i + 0.5) / dormers;
                // Slots that would hit the central pavilion are dropped, with a 1.5 m margin. With
                // forecourt = 12, any |x| < 7.5 is skipped, so the example above keeps four slots
                // and places eight dormers.
                if (Math.Abs(x) < forecourt / 2 + 1.5) { continue; }
                // The same x is used on the front (-d/2) and back (+d/2) faces, 1.2 m in from each
                // face. The boolean differs between the two calls so each dormer gets the matching
                // side.
                Dormer(c, x, -d / 2 + 1.2, base1 + 0.5, 2.2, 2.6, 2.6, 55, true, 2);
                Dormer(c, x, d / 2 - 1.2, base1 + 0.5, 2.2, 2.6, 2.6, 55, false, 2);
            }
            // four corner tower pavilions, each under its own cone and lantern
            int[] sy = { -1, 1 };
            // The two sign loops visit the four corners (-,-), (-,+), (+,-) and (+,+).
            foreach (int ax in sy)
            {
                foreach (int ay in sy)
                {
                    // Tower centres are pulled in from the corners by a quarter of the tower size.
                    // With a radius of tower/2, each tower therefore overhangs both faces by
                    // tower/4. The tower shaft rises half a storey above the main eave.
                    ConeTower(c, ax * (w / 2 - tower * 0.25), ay * (d / 2 - tower * 0.25), tower / 2,
                              0, base1 + hs * 0.5, lan, 2);
                }
            }
            // ------------------------------------------------------------------ CENTRAL FORECOURT BLOCK
            // The central pavilion stands proud of both long faces, under its own mansard,
            // topped by a pedestal and an urn.
            c.M.Lofts.Add(Prism(RectPts(0, 0, forecourt, d + 3, 0), 0, base1 + hs * 0.6, 0, 1));
            // The pavilion footprint is d + 3 deep, so it stands 1.5 m proud of each long face.
            // Mansard returns the top height, and the pedestal and urn stack on that value.
            double gateTop = Mansard(c, 0, 0, forecourt, d + 3, base1 + hs * 0.6, hs * 1.2, 2.2, 2);
            // The pedestal starts 0.3 below gateTop so it overlaps the roof top instead of
            // floating, then rises 3 m.
            c.M.Lofts.Add(Prism(RectPts(0, 0, 3, 3, 0), gateTop - 0.3, gateTop + 3, 0, 2));
            // The urn begins at the pedestal top, gateTop + 3, and is another 3 m tall.
            c.M.Revolves.Add(Frustum(0, 0, gateTop + 3, gateTop + 6, 2.0, 0.1, 2, 2));  // urn
            // four chimneys staggered across the roof
            for (int i = 0; i < 4; i++)
            {
                // The x positions run evenly from -0.3w to +0.3w in thirds. The y positions
                // alternate -0.15d, +0.15d, -0.15d, +0.15d, because odd i gives +1. Each chimney
                // is 2.5 m taller than the hip top that Hip returned.
                Chimney(c, -w * 0.3 + w * 0.6 * i / 3, (i % 2 != 0 ? 1 : -1) * d * 0.15,
                        1.6, base1, blockTop + 2.5, 2);
            }
            // ------------------------------------------------------------------ WINGS (lower arms)
            // Two low wings run back from the ends of the main block, one storey tall, each
            // under its own hip roof.
            if (court > 0.5)
            {
                foreach (int sx in new[] { -1, 1 })
                {
                    // Each wing is 8 wide and centred 4 in from a block end, so its outer face is
                    // flush with x = ±w/2.
                    double wx = sx * (w / 2 - 4);
                    // The wing is centred at y = -d/2 - court/2 with depth court, so it spans from
                    // the block's front face out to y = -d/2 - court. It is a single storey plus
                    // half a metre tall.
                    c.M.Lofts.Add(Prism(RectPts(wx, (0 - d) / 2 - court / 2, 8, court, 0), 0, hs + 0.5,
                        0, 1));
                    Hip(c, wx, (0 - d) / 2 - court / 2, 8, court, hs + 0.5, roof, 0.5, 2);
                }
                // the court plate between the wings, closed by a balustrade
                c.M.Lofts.Add(Prism(RectPts(0, (0 - d) / 2 - court / 2, w - 16, court, 0), -0.05, 0.08,
                    2, 0));
                // The court plate is w - 16 wide, which exactly fills the gap between the two 8 m
                // wings. When OSkin is set, the balustrade closes the court's open end at y = -d/2
                // - court, from one wing's inner face to the other.
                if (p.OSkin) { Balustrade(c, -w / 2 + 8, (0 - d) / 2 - court, w / 2 - 8, (0 - d) / 2 - court, 0, 1, 2.5); }
            }
            // ------------------------------------------------------------------ THE MOAT
            // A sunken moat plate all the way around the main block.
            c.M.Lofts.Add(Prism(RectPts(0, 0, w + 16, d + 16, 0), -0.6, -0.2, 3, 0));
            // ------------------------------------------------------------------ GROUND PLATE
            // The ground plate under the block, extended over the court when there is one.
            c.M.Lofts.Add(Prism(RectPts(0, court > 0.5 ? -court / 2 : 0, w + 4, d + 4 + (court > 0.5 ? court : 0), 0),
                -0.65, 0, 2, 0));
            // These three names label stages 0, 1 and 2, which are the last arguments given to the
            // pieces above. The moat and ground plates use stage 0, the bodies and towers stage 1,
            // and the roofs stage 2.
            c.M.StageNames = new[] { "MOAT & COURT", "BODY & TOWERS", "ROOFS" };
        }

        // Baroque palace: a long hip-roofed body with a taller central pavilion carrying a domed
        // drum and lantern, domed end towers, pilasters along the front, a forecourt framed by two
        // curved balustrades, and terraces stepping down behind the body.
        private static void PalaceBaroque(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, hs = Opt(p, s, 2) * c.Hz;
            double dome = Opt(p, s, 3), drum = Opt(p, s, 4), tower = Opt(p, s, 5);
            double court = Opt(p, s, 6) * c.Sz, roof = Opt(p, s, 7);
            int bays = CountOpt(p, s);
            // The body takes 45 % of the depth and is pushed to the back, so its rear face lies on
            // y = d/2. For example, d = 100 gives bd = 45, by = 27.5 and a front face at y = 5.
            // This leaves the front of the footprint for the forecourt.
            double bd = d * 0.45, eave = 2 * hs, by = d / 2 - bd / 2;
            // main body
            c.M.Lofts.Add(Prism(RectPts(0, by, w, bd, 0), 0, eave, 0, 1));
            Hip(c, 0, by, w, bd, eave, roof, 0.6, 2);
            // central pavilion
            double cw = Math.Max(dome + 8, w * 0.24);
            c.M.Lofts.Add(Prism(RectPts(0, by, cw, bd + 4, 0), 0, eave + hs * 0.5, 0, 1));
            Hip(c, 0, by, cw, bd + 4, eave + hs * 0.5, roof, 0.6, 2);
            // drum, cornice, dome and lantern
            double dz = eave + hs * 0.5 + 0.5;
            // The drum starts 0.5 below dz, at the pavilion's roof height, so the drum overlaps
            // the pavilion. It then rises by drum.
            c.M.Revolves.Add(Frustum(0, by, dz - 0.5, dz + drum, dome / 2, dome / 2, 0, 2));
            // A 1.2 m cornice ring caps the drum and is wider than it. The dome itself starts on
            // top of this ring, at domeZ.
            c.M.Revolves.Add(Frustum(0, by, dz + drum, dz + drum + 1.2, dome / 2 + 1.5, dome / 2 + 1, 0, 2));
            if (p.OSkin)
            {
                for (int i = 0; i < bays; i++)
                {
                    // Drum columns are spaced evenly around a circle 1.2 m outside the drum
                    // radius. With bays = 8 they sit 45° apart, and with bays = 0 none are placed.
                    double a = 2 * Math.PI * i / bays;
                    Post(c, Math.Cos(a) * (dome / 2 + 1.2), by + Math.Sin(a) * (dome / 2 + 1.2), dz, dz + drum);
                }
            }
            double domeZ = dz + drum + 1.2;
            Dome(c, 0, by, dome / 2, domeZ, dome * 0.55, 0, 2, 2);
            // The lantern starts 0.3 below the dome crown, which is at domeZ + 0.55·dome, so the
            // two overlap. The lantern rises 0.18·dome above the crown.
            c.M.Revolves.Add(Frustum(0, by, domeZ + dome * 0.55 - 0.3, domeZ + dome * 0.55 + dome * 0.18,
                dome * 0.08, dome * 0.06, 0, 2));
            // A small cap dome with radius 0.07·dome sits on the lantern top.
            Dome(c, 0, by, dome * 0.07, domeZ + dome * 0.55 + dome * 0.18, dome * 0.07, 0, 2, 2);
            // domed end towers
            if (tower > 1)
            {
                foreach (int sx in new[] { -1, 1 })
                {
                    // Each tower block is tower + 4 wide and centred tower/2 + 2 in from a body
                    // end, so its outer face lands on x = ±w/2.
                    double tx = sx * (w / 2 - tower / 2 - 2);
                    // The tower block rises 1 m above the eave. The 2.5 m drum above it ends at
                    // eave + 3.5, which is where the tower dome starts.
                    c.M.Lofts.Add(Prism(RectPts(tx, by, tower + 4, bd + 2, 0), 0, eave + 1, 0, 1));
                    c.M.Revolves.Add(Frustum(tx, by, eave + 1, eave + 1 + 2.5, tower / 2, tower / 2, 0, 2));
                    Dome(c, tx, by, tower / 2, eave + 3.5, tower * 0.5, 0, 2, 2);
                }
            }
            // pilasters along the front, skipping the central pavilion
            if (p.OSkin)
            {
                // There are at least four pilaster intervals, otherwise about one every 6 m. The
                // loop includes both ends, so n + 1 positions are tried. For example, w = 90 gives
                // n = 15, with 16 positions 6 m apart.
                int n = Math.Max(4, (int)(w / 6));
                for (int i = 0; i <= n; i++)
                {
                    double x = -w / 2 + w * i / n;
                    // Pilasters inside the central pavilion's width are skipped. The rest stand
                    // 0.4 m in front of the body face and run from 0.5 to 0.3 below the eave.
                    if (Math.Abs(x) < cw / 2) { continue; }
                    Post(c, x, by - bd / 2 - 0.4, 0.5, eave - 0.3);
                }
            }
            // forecourt with two curved balustrades
            if (court > 1)
            {
                // The forecourt plate starts at the body's front face and extends 1.1·court toward
                // -y. It covers 90 % of the body length.
                c.M.Lofts.Add(Prism(RectPts(0, by - bd / 2 - court * 0.55, w * 0.9, court * 1.1, 0), -0.05, 0.08, 2, 0));
                if (p.OSkin)
                {
                    // The balustrades start 2 m in front of the body face.
                    double fy = by - bd / 2 - 2;
                    foreach (int sx in new[] { -1, 1 })
                    {
                        const int steps = 14;
                        for (int k = 0; k <= steps; k++)
                        {
                            double a0 = Math.PI / 2 * k / steps;
                            // Each curve is a quarter ellipse. At a0 = 0 it starts at x = ±0.42w,
                            // y = fy. At a0 = π/2 it has moved court/2 toward the axis and court
                            // away from the body.
                            double x0 = sx * (w * 0.42 - court * 0.5 * (1 - Math.Cos(a0)));
                            double y0 = fy - court * Math.Sin(a0);
                            Post(c, x0, y0, 0, hs + 1);
                            // There are 15 posts per side (k = 0 to 14). A rail at height hs + 1
                            // joins each post to the next, so the last post, k = 14, has no rail
                            // of its own.
                            if (k < steps)
                            {
                                double a1 = Math.PI / 2 * (k + 1) / steps;
                                Rail(c, x0, y0, sx * (w * 0.42 - court * 0.5 * (1 - Math.Cos(a1))),
                                     fy - court * Math.Sin(a1), hs + 1);
                            }
                        }
                    }
                }
            }
            // garden terraces stepping down behind the body
            for (int i = 0; i < 4; i++)
            {
                // Each of the four terraces is 2.5 m deep and 2 m narrower than the one before,
                // and it starts 2.5 m further back and 0.6 m lower. Terrace 0 tops out at 0.3 and
                // terrace 3 tops out at -1.5.
                c.M.Lofts.Add(Prism(RectPts(0, by + bd / 2 + 2 + i * 2.5, w * 0.4 - i * 2, 2.5, 0),
                    -0.05 - i * 0.6, -i * 0.6 + 0.3, 2, 0));
            }
            // Stage 0 holds the plates and terraces, stage 1 the body and pavilion masses, and
            // stage 2 the roofs, domes and lanterns.
            c.M.StageNames = new[] { "FORECOURT", "BODY", "DOMES" };
        }

        // Arab courtyard palace: a long hall with a cornice and a central domed bay, rows of small
        // domes along its roof, arcaded galleries closing a court in front, a tall gate block,
        // corner minarets, and a court plate with a round fountain basin.
        private static void PalaceArab(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, hs = Opt(p, s, 2) * c.Hz;
            double dome = Opt(p, s, 3), drum = Opt(p, s, 4), minaret = Opt(p, s, 5);
            double gate = Opt(p, s, 6), arcade = Opt(p, s, 7);
            int small = CountOpt(p, s);
            // The hall takes 42 % of the depth and backs onto y = d/2. The remaining depth, cd = d
            // - hd, becomes the galleried court in front of it.
            double hd = d * 0.42, hy = d / 2 - hd / 2, eave = 2 * hs;
            // hall and its cornice
            c.M.Lofts.Add(Prism(RectPts(0, hy, w, hd, 0), 0, eave, 0, 1));
            // A cornice slab 0.4 m wider on every side sits on the eave and is 1.2 m tall. The
            // small domes' drums start on top of it.
            c.M.Lofts.Add(Prism(RectPts(0, hy, w + 0.8, hd + 0.8, 0), eave, eave + 1.2, 0, 2));
            // central domed bay
            double cw = dome + 6;
            c.M.Lofts.Add(Prism(RectPts(0, hy, cw, hd + 2, 0), 0, eave + hs * 0.6, 0, 1));
            // The drum sits on the central bay's top and is 0.6 m wider than the dome radius. The
            // dome starts at the drum top.
            c.M.Revolves.Add(Frustum(0, hy, eave + hs * 0.6, eave + hs * 0.6 + drum, dome / 2 + 0.6, dome / 2 + 0.6, 0, 2));
            Dome(c, 0, hy, dome / 2, eave + hs * 0.6 + drum, dome * 0.62, 0.22, 2, 2);
            // small domes along the hall roof on either side
            for (int i = 1; i <= small; i++)
            {
                foreach (int sx in new[] { -1, 1 })
                {
                    // Each half of the hall outside the central bay is divided into small + 1
                    // equal steps, so no dome lands on the bay edge or on the hall end. For
                    // example, w = 100, cw = 20 and small = 3 give x = ±20, ±30 and ±40.
                    double x = sx * (cw / 2 + (w / 2 - cw / 2) * i / (small + 1));
                    // These small drums start at eave + 1.2, the top of the cornice slab, and are
                    // 1.2 m tall.
                    c.M.Revolves.Add(Frustum(x, hy, eave + 1.2, eave + 2.4, dome * 0.22, dome * 0.22, 0, 2));
                    Dome(c, x, hy, dome * 0.2, eave + 2.4, dome * 0.26, 0.2, 2, 2);
                }
            }
            // galleries around the court
            double gd = 6, cd = d - hd;
            // The side galleries are 6 m deep and run from the front edge, y = -d/2, to the hall's
            // front face, y = d/2 - hd. The front gallery spans the full width.
            c.M.Lofts.Add(Prism(RectPts(-w / 2 + gd / 2, -d / 2 + cd / 2, gd, cd, 0), 0, hs, 0, 1));
            c.M.Lofts.Add(Prism(RectPts(w / 2 - gd / 2, -d / 2 + cd / 2, gd, cd, 0), 0, hs, 0, 1));
            c.M.Lofts.Add(Prism(RectPts(0, -d / 2 + gd / 2, w, gd, 0), 0, hs, 0, 1));
            // The gallery roof slab covers the whole area in front of the hall, 0.3 m beyond it on
            // each side, from hs to hs + 0.9.
            c.M.Lofts.Add(Prism(RectPts(0, -d / 2 + cd / 2, w + 0.6, cd + 0.6, 0), hs, hs + 0.9, 0, 2));
            // gate block and its arch panel
            c.M.Lofts.Add(Prism(RectPts(0, -d / 2 + gd / 2, gate * 0.7, gd + 2, 0), 0, gate, 0, 1));
            // The gate block is gd + 2 deep around the front gallery's centre line, so its front
            // face is at y = -d/2 - 1. The thin arch panel is placed on that face and reaches 70 %
            // of the gate height.
            c.M.Lofts.Add(Prism(RectPts(0, -d / 2 - 1.05, gate * 0.36, 0.2, 0), 0.3, gate * 0.7, 1, 2));
            // arcade columns along the court faces
            if (p.OSkin)
            {
                // The column count along each court side is the court depth divided by the arcade
                // spacing, with a minimum of three. The cross rows use w divided by the spacing in
                // the same way.
                int side = Math.Max(3, (int)(cd / arcade));
                Posts(c, -w / 2 + gd, -d / 2 + gd + 1, -w / 2 + gd, d / 2 - hd - 1, side, 0, hs);
                Posts(c, w / 2 - gd, -d / 2 + gd + 1, w / 2 - gd, d / 2 - hd - 1, side, 0, hs);
                Posts(c, -w / 2 + gd + 1, -d / 2 + gd, w / 2 - gd - 1, -d / 2 + gd, Math.Max(3, (int)(w / arcade)), 0, hs);
                // The row on the hall's front face rises to the hall eave. The other three rows
                // stop at the gallery height hs.
                Posts(c, -w / 2 + gd + 1, d / 2 - hd, w / 2 - gd - 1, d / 2 - hd, Math.Max(3, (int)(w / arcade)), 0, eave);
            }
            // corner minarets
            if (minaret > 1)
            {
                foreach (int sx in new[] { -1, 1 })
                {
                    foreach (int sy in new[] { -1, 1 })
                    {
                        double mx = sx * (w / 2 + 1.5);
                        // Each minaret stands 1.5 m outside a corner of the full footprint, so
                        // this is the same as sy·(d/2 + 1.5).
                        double my = sy > 0 ? d / 2 + 1.5 : -d / 2 - 1.5;
                        c.M.Revolves.Add(Frustum(mx, my, 0, minaret * 0.8, 1.6, 1.2, 0, 2));
                        c.M.Revolves.Add(Frustum(mx, my, minaret * 0.8, minaret * 0.8 + 0.6, 2, 2, 0, 2));
                        Dome(c, mx, my, 1.4, minaret * 0.8 + 0.6, minaret * 0.2, 0.25, 2, 2);
                    }
                }
            }
            // court plate and fountain basin
            double courtY = -d / 2 + gd + (cd - gd) / 2;
            // The court plate fills the space inside the galleries. It is w - 2gd wide and reaches
            // from the front gallery's inner face to the hall front, with courtY as the centre of
            // that span.
            c.M.Lofts.Add(Prism(RectPts(0, courtY, w - 2 * gd, cd - gd, 0), -0.05, 0.1, 2, 0));
            // The fountain basin sits at the court centre with a radius of 12 % of the court
            // depth, capped at 6 m.
            c.M.Revolves.Add(Frustum(0, courtY, 0.05, 0.5, Math.Min(6, cd * 0.12), Math.Min(6, cd * 0.12), 3, 0));
            // Stage 0 holds the court plate and basin, stage 1 the hall and gallery masses, and
            // stage 2 the domes, drums, cornices and minarets.
            c.M.StageNames = new[] { "COURT", "HALL & GALLERIES", "DOMES & MINARETS" };
        }

        // ----------------------------------------------------------------- Mughal -------
        // Marble tomb on a sandstone plinth: an octagonal platform with inlaid panels on its four
        // faces, a central dome on a drum with a finial, corner domed kiosks on columns, four
        // domed minarets on the plinth, and a garden plate with a long pool in front.
        private static void PalaceMughal(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double w = Opt(p, s, 0) * c.Sz;
            double dm = Opt(p, s, 1) * c.Sz;
            double hl = Opt(p, s, 2) * c.Hz;
            double oh = Opt(p, s, 3) * c.Hz;          // octagon height
            double dd = Opt(p, s, 4);                 // dome diameter
            double drum = Opt(p, s, 5);               // drum height
            double mh = Opt(p, s, 6);                 // minaret height
            double pl = Opt(p, s, 7);                 // pool length
            int kiosks = CountOpt(p, s);

            // Sandstone plinth, full footprint.
            c.M.Lofts.Add(Prism(RectPts(0, 0, dm, dm * 0.7, 0), 0, hl, 0, 1));

            // Octagonal block: a square with chamfered corners.
            double ch = w * 0.22;
            // The octagon is a w × w square with each corner cut back by ch = 0.22w. Its straight
            // faces are 0.56w long, and the diagonal faces are ch·√2, about 0.31w. The points run
            // counter-clockwise from the front edge.
            var oct = new List<Pt2>
            {
                new Pt2(-w / 2 + ch, -w / 2), new Pt2(w / 2 - ch, -w / 2),
                new Pt2(w / 2, -w / 2 + ch), new Pt2(w / 2, w / 2 - ch),
                new Pt2(w / 2 - ch, w / 2), new Pt2(-w / 2 + ch, w / 2),
                new Pt2(-w / 2, w / 2 - ch), new Pt2(-w / 2, -w / 2 + ch)
            };
            // The octagon stands on top of the plinth, from hl to hl + oh.
            c.M.Lofts.Add(Prism(oct, hl, hl + oh, 0, 1));

            // Inlaid panels on the four faces.
            double panelL = w * 0.36, panelH = oh * 0.9;
            // Each panel is 0.36w long, centred on one straight face, and 0.25 thick. It is set
            // 0.1 outward so it stands slightly proud of the octagon. It runs from 0.3 above the
            // plinth to 90 % of the octagon height.
            c.M.Lofts.Add(Prism(RectPts(0, -w / 2 - 0.1, panelL, 0.25, 0), hl + 0.3, hl + panelH, 1, 2));
            c.M.Lofts.Add(Prism(RectPts(0, w / 2 + 0.1, panelL, 0.25, 0), hl + 0.3, hl + panelH, 1, 2));
            c.M.Lofts.Add(Prism(RectPts(-w / 2 - 0.1, 0, 0.25, panelL, 0), hl + 0.3, hl + panelH, 1, 2));
            c.M.Lofts.Add(Prism(RectPts(w / 2 + 0.1, 0, 0.25, panelL, 0), hl + 0.3, hl + panelH, 1, 2));

            // The central dome: drum, dome and finial.
            double domeZ = hl + oh;
            // The drum starts on the octagon top and is 0.4 m wider than the dome radius.
            c.M.Revolves.Add(Frustum(0, 0, domeZ, domeZ + drum, dd / 2 + 0.4, dd / 2 + 0.4, 0, 2));
            Dome(c, 0, 0, dd / 2, domeZ + drum, dd * 0.7, 0.26, 2, 2);
            // The finial begins 0.2 below the dome crown, at domeZ + drum + 0.7·dd, so the two
            // overlap. It rises a further 0.15·dd above the crown.
            c.M.Revolves.Add(Frustum(0, 0, domeZ + drum + dd * 0.7 - 0.2, domeZ + drum + dd * 0.7 + dd * 0.15,
                dd * 0.03, 0.1, 2, 2));

            // Corner kiosks: base ring, column ring, canopy and dome.
            for (int i = 0; i < kiosks; i++)
            {
                // Kiosk indices 0 to 3 map to the corners (-,-), (+,-), (-,+) and (+,+). The sign
                // of x alternates with i, and y turns positive from i = 2.
                double sx = i % 2 != 0 ? 1 : -1;
                double sy = i >= 2 ? 1 : -1;
                // Each kiosk is inset 0.9·ch from both octagon edges. Its centre lies inside the
                // chamfer line, so the kiosk stands on the octagon roof near a diagonal face.
                double mx = sx * (w / 2 - ch * 0.9), my = sy * (w / 2 - ch * 0.9);
                double kr = dd * 0.16;
                // The kiosk stacks a 0.6 m base ring, a 3.2 m gap for the columns, a 0.6 m canopy
                // ring, and a dome starting at domeZ + 4.4.
                c.M.Revolves.Add(Frustum(mx, my, domeZ, domeZ + 0.6, kr + 0.4, kr + 0.4, 0, 2));
                c.M.Revolves.Add(Frustum(mx, my, domeZ + 0.6 + 3.2, domeZ + 0.6 + 3.8, kr + 0.3, kr + 0.3, 0, 2));
                Dome(c, mx, my, kr, domeZ + 0.6 + 3.8, kr * 1.1, 0.2, 2, 2);
                if (p.OSkin)
                {
                    // When OSkin is set, eight columns stand 45° apart on the kiosk radius. They
                    // fill the gap between the base ring and the canopy.
                    for (int k = 0; k < 8; k++) { double a = 2 * Math.PI * k / 8;
                        Post(c, mx + Math.Cos(a) * kr, my + Math.Sin(a) * kr, domeZ + 0.6,
                             domeZ + 0.6 + 3.2); }
                }
            }

            // Four minarets on the plinth corners.
            if (mh > 1)
            {
                foreach (int sx in new[] { -1, 1 })
                {
                    foreach (int sy in new[] { -1, 1 })
                    {
                        // The plinth is dm × 0.7·dm, so ±0.35·dm are its front and back edges.
                        // Each minaret is set 3 m in from the plinth edges on both axes.
                        double mx = sx * (dm / 2 - 3), my = sy * (dm * 0.35 - 3);
                        // The minarets start on the plinth top, hl, and taper up to hl + mh. A 0.5
                        // m balcony ring and a small dome follow above.
                        c.M.Revolves.Add(Frustum(mx, my, hl, hl + mh, 2, 1.4, 0, 2));
                        c.M.Revolves.Add(Frustum(mx, my, hl + mh, hl + mh + 0.5, 2.4, 2.4, 0, 2));
                        Dome(c, mx, my, 1.6, hl + mh + 0.5, 2.2, 0.15, 2, 2);
                    }
                }
            }

            // The garden plate in front of the plinth, with the long pool on its axis.
            double gy = -dm * 0.35 - pl / 2 - 4;
            // The garden plate is pl + 8 deep and centred at gy. Its back edge, gy + pl/2 + 4,
            // equals -0.35·dm, so the garden starts at the plinth's front edge.
            c.M.Lofts.Add(Prism(RectPts(0, gy, dm, pl + 8, 0), -0.05, 0.08, 2, 0));
            // The pool width is 8 % of the plinth size, capped at 6 m.
            Pool(c, 0, gy, Math.Min(6, dm * 0.08), pl, 0);
            c.M.StageNames = new[] { "GARDEN", "PLINTH & BLOCK", "DOMES" };
        }

        // ------------------------------------------------------------------ Gulf classicism

        // Gulf palace: a tall central cube with a cornice and an optional dome, a long hall with a
        // deep eave and colonnades, two rear wings around a court, a front portico, and a
        // forecourt plate with two long pools.
        private static void PalaceGulf(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double w = Opt(p, s, 0) * c.Sz, d = Opt(p, s, 1) * c.Sz, hs = Opt(p, s, 2) * c.Hz;
            double cube = Opt(p, s, 3), domeH = Opt(p, s, 4), eaveOut = Opt(p, s, 5);
            double portico = Opt(p, s, 6), wingD = Opt(p, s, 7) * c.Sz;
            // The bay spacing for the colonnades is the count option, with a minimum of 3 m. This
            // keeps the later divisions from using zero.
            double bay = Math.Max(3, CountOpt(p, s));
            double eave = 2 * hs;
            // central cube and its cornice
            c.M.Lofts.Add(Prism(RectPts(0, 0, cube, cube, 0), 0, eave + hs, 0, 1));
            // The central cube rises to three hs, eave + hs. A cornice 0.6 m wider on each side
            // sits on top of it, and the optional drum and dome start from the cornice top.
            c.M.Lofts.Add(Prism(RectPts(0, 0, cube + 1.2, cube + 1.2, 0), eave + hs, eave + hs + 1, 0, 2));
            // The dome is skipped when domeH is 0.3 or less.
            if (domeH > 0.3)
            {
                c.M.Revolves.Add(Frustum(0, 0, eave + hs + 1, eave + hs + 2.2, cube * 0.36, cube * 0.36, 0, 2));
                Dome(c, 0, 0, cube * 0.36, eave + hs + 2.2, domeH, 0, 2, 2);
            }
            // hall and its eave
            double hd = d * 0.4;
            c.M.Lofts.Add(Prism(RectPts(0, 0, w * 0.6, hd, 0), 0, eave, 0, 1));
            // The eave slab overhangs the hall by eaveOut on every side and is 0.8 m thick. The
            // colonnades below are placed 0.6 m inside its edge.
            c.M.Lofts.Add(Prism(RectPts(0, 0, w * 0.6 + 2 * eaveOut, hd + 2 * eaveOut, 0), eave, eave + 0.8, 0, 2));
            // rear wings and the court between them
            foreach (int sx in new[] { -1, 1 })
            {
                // Each wing is 24 wide and centred 12 in from the ends, so its outer face lies on
                // x = ±w/2.
                double wx = sx * (w / 2 - 12);
                // The wing starts 2 m inside the hall's rear face, hd/2 - 2, so the two masses
                // overlap. It then runs wingD toward +y.
                c.M.Lofts.Add(Prism(RectPts(wx, hd / 2 + wingD / 2 - 2, 24, wingD, 0), 0, hs + 0.3, 0, 1));
                // The wing eave is 2·eaveOut wider and eaveOut deeper than the wing. It shares the
                // wing's centre, so it overhangs front and back by eaveOut/2.
                c.M.Lofts.Add(Prism(RectPts(wx, hd / 2 + wingD / 2 - 2, 24 + 2 * eaveOut, wingD + eaveOut, 0),
                    hs + 0.3, hs + 1, 0, 2));
            }
            // The court plate is w - 48 - 2·eaveOut wide, which matches the gap between the two
            // wing eaves. It is 4 m shorter than the wings, 2 m at each end.
            c.M.Lofts.Add(Prism(RectPts(0, hd / 2 + wingD / 2, w - 48 - 2 * eaveOut, wingD - 4, 0), -0.05, 0.1, 2, 0));
            // front portico
            if (portico > 0.5)
            {
                // The portico is only a roof slab, cube·0.6 wide and portico deep, in front of the
                // hall's front face. It sits from hs + 0.8 to hs + 1.6.
                c.M.Lofts.Add(Prism(RectPts(0, -hd / 2 - portico / 2, cube * 0.6, portico, 0), hs + 0.8, hs + 1.6, 0, 2));
                if (p.OSkin)
                {
                    // The two rows of posts stand 1 m inside the slab's front and back edges. They
                    // rise from the ground to the slab underside at hs + 0.8.
                    Posts(c, -cube * 0.3 + 1, -hd / 2 - portico + 1, cube * 0.3 - 1, -hd / 2 - portico + 1, 4, 0, hs + 0.8);
                    Posts(c, -cube * 0.3 + 1, -hd / 2 - 1, cube * 0.3 - 1, -hd / 2 - 1, 4, 0, hs + 0.8);
                }
            }
            // colonnades under the hall eave
            if (p.OSkin)
            {
                // The column counts come from dividing the hall length (0.6w) and depth by the bay
                // spacing, with minimums of 4 and 3. For example, w = 100 and bay = 4 give nx =
                // 15.
                int nx = Math.Max(4, (int)(w * 0.6 / bay));
                int ny = Math.Max(3, (int)(hd / bay));
                // The long-face rows run at y = ±(hd/2 + eaveOut - 0.6), from -0.3w to +0.3w. The
                // end rows run at x = ±(0.3w + eaveOut - 0.6). All four rows rise to the eave
                // height.
                Posts(c, -w * 0.3, -hd / 2 - eaveOut + 0.6, w * 0.3, -hd / 2 - eaveOut + 0.6, nx, 0, eave);
                Posts(c, -w * 0.3, hd / 2 + eaveOut - 0.6, w * 0.3, hd / 2 + eaveOut - 0.6, nx, 0, eave);
                Posts(c, -w * 0.3 - eaveOut + 0.6, -hd / 2, -w * 0.3 - eaveOut + 0.6, hd / 2, ny, 0, eave);
                Posts(c, w * 0.3 + eaveOut - 0.6, -hd / 2, w * 0.3 + eaveOut - 0.6, hd / 2, ny, 0, eave);
            }
            // forecourt plate with two pools
            double fy = -hd / 2 - portico - d * 0.15;
            // The forecourt is 0.3·d deep and centred 0.15·d in front of -hd/2 - portico, so its
            // back edge meets that line. The offset uses portico even when the portico was not
            // built.
            c.M.Lofts.Add(Prism(RectPts(0, fy, w, d * 0.3, 0), -0.05, 0.08, 2, 0));
            // The two pools sit symmetrically at x = ±0.22w on the forecourt's centre line.
            Pool(c, -w * 0.22, fy, w * 0.3, 6, 0);
            Pool(c, w * 0.22, fy, w * 0.3, 6, 0);
            c.M.StageNames = new[] { "FORECOURT", "HALL & WINGS", "ROOFS & DOME" };
        }

        // -------------------------------------------------- icon buildings -----

        public static bool IsIcon(WorldOrganic k)
        {
            // The check depends on the declaration order of WorldOrganic: any value declared
            // between OperaRidges and TerracedCampus, inclusive, counts as an icon.
            return k >= WorldOrganic.OperaRidges && k <= WorldOrganic.TerracedCampus;
        }

        public static int IconFamily(WorldOrganic k)
        {
            // This returns 1 only for OperaRidges and 2 for every other value, including values
            // for which IsIcon is false.
            return k == WorldOrganic.OperaRidges ? 1 : 2;
        }

        /// <summary>
        /// Hands the caller five icon specs, one per add call, in the fixed order below. Each spec
        /// carries eight sliders in Opt and a separate Count slider.
        /// </summary>
        private static void IconSpecs(Action<OrgSpec> add)
        {
            add(new OrgSpec
            {
                Kind = WorldOrganic.OperaRidges,
                Name = "Sweeping opera shells",
                Width = 230, Depth = 130, Height = 56,
                About = "Two white shells rise from the plaza like wind-carved dunes: the grand hall's ridge sweeps up, turns and peaks over a triangulated glass crater; the smaller hall follows it. The skin runs to the ground as ramps and paths, and its bands are read as lines on the surface.",
                Opt = new OrgOption[]
                {
                    O("Grand hall length (m)", 90, 320, 170, 0, 1),
                    O("Grand hall width (m)", 40, 180, 95, 0, 1),
                    O("Peak height (m)", 20, 90, 56, 0, 1),
                    O("Small hall height (%)", 25, 80, 48, 0, 1),
                    O("Ridge turn (%)", 0, 100, 55, 0, 5),
                    O("Glass crater (%)", 0, 100, 60, 0, 5),
                    O("Plaza mound height (m)", 0, 10, 3, 1, 0.5),
                    O("Skin band spacing (m)", 1, 12, 4, 1, 0.5)
                },
                Count = new OrgOption("Ramps down to the plaza", 0, 4, 2, 0, 1),
                BaseLabel = "Plaza mound and ramps under the shells",
                SkinLabel = "Skin bands and the glass crater lattice",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Stainless Steel",
                BaseMaterial = "Pelvatra - Grey Granite",
                MemberW = 0.25, MemberD = 0.25,
                Grid = 2
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.FigureEightBlock,
                Name = "Figure-eight courtyard block",
                Width = 150, Depth = 110, Height = 33,
                About = "A housing block looped into a figure of eight around two courtyards, pinched in the middle where the two meet. The block climbs from two storeys at one corner to ten at the opposite one, so sun reaches both courtyards and a path can run along the roofs from the ground to the top. The low bar across the middle holds the shared rooms.",
                Opt = new OrgOption[]
                {
                    O("Length (m)", 60, 300, 150, 0, 1),
                    O("Depth (m)", 40, 220, 110, 0, 1),
                    O("Highest corner (storeys)", 3, 20, 10, 0, 1),
                    O("Lowest corner (storeys)", 1, 8, 2, 0, 1),
                    O("Pinch in the middle (%)", 0, 45, 32, 0, 1),
                    O("Block width (m)", 8, 20, 12, 1, 0.5),
                    O("Storey height (m)", 2.8, 4.5, 3.1, 1, 0.1),
                    O("Corner rounding (%)", 0, 60, 15, 0, 5)
                },
                Count = new OrgOption("Terrace steps around the loop", 8, 80, 44, 0, 1),
                BaseLabel = "Green courtyards (landscape plates)",
                SkinLabel = "Balcony edge lines on every storey",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.15, MemberD = 0.25,
                Grid = 2
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.InvertedZiggurat,
                Name = "Inverted ziggurat on pilotis",
                Width = 110, Depth = 70, Height = 40,
                About = "A civic block that grows as it rises: a stepped brick plinth, a ground open on concrete columns around a recessed lobby, three floors corbelling out one over the other, and a heavy top of three storeys hung with deep vertical fins. A few chamber boxes push out of the face.",
                Opt = new OrgOption[]
                {
                    O("Length (m)", 50, 220, 110, 0, 1),
                    O("Depth (m)", 30, 160, 70, 0, 1),
                    O("Height (m)", 20, 70, 40, 0, 1),
                    O("Plinth height (m)", 0, 10, 4, 1, 0.5),
                    O("Corbel per floor (m)", 0, 6, 2.2, 1, 0.1),
                    O("Fin depth (m)", 0, 4, 1.6, 1, 0.1),
                    O("Fin spacing (m)", 1.2, 6, 2.6, 1, 0.1),
                    O("Column grid (m)", 5, 14, 8.4, 1, 0.1)
                },
                Count = new OrgOption("Chamber boxes pushing out", 0, 6, 3, 0, 1),
                BaseLabel = "Stepped brick plinth",
                SkinLabel = "Vertical fins on the upper storeys and the ground columns",
                Material = "Pelvatra - GRC Stone",
                SkinMaterial = "Pelvatra - GRC Stone",
                BaseMaterial = "Pelvatra - Terracotta",
                MemberW = 0.5, MemberD = 1.6,
                Grid = 0
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.CutCourtyardBox,
                Name = "Cut courtyard boxes",
                Width = 72, Depth = 44, Height = 9,
                About = "Two clean white boxes side by side with a glazed slot between them; a cross-shaped courtyard is cut down through each, and the courtyards are roofed low in glass so they read as lanterns in the white mass. The ground floor steps in under the boxes along the slot.",
                Opt = new OrgOption[]
                {
                    O("Length (m)", 30, 200, 72, 0, 1),
                    O("Depth (m)", 20, 120, 44, 0, 1),
                    O("Height (m)", 4, 30, 9, 1, 0.5),
                    O("Slot between the boxes (m)", 0, 20, 6, 1, 0.5),
                    O("Courtyard arm width (m)", 3, 16, 5, 1, 0.5),
                    O("Courtyard arm length (%)", 30, 90, 56, 0, 1),
                    O("Glass lantern height (%)", 10, 100, 35, 0, 5),
                    O("Ground setback (m)", 0, 8, 0, 1, 0.5)
                },
                Count = new OrgOption("Boxes", 1, 4, 2, 0, 1),
                BaseLabel = "Paved ground plate",
                SkinLabel = "Courtyard glass mullions",
                Material = "Pelvatra - White Composite",
                SkinMaterial = "Pelvatra - Charcoal Metal",
                BaseMaterial = "Pelvatra - Grey Granite",
                MemberW = 0.1, MemberD = 0.1,
                Grid = 0
            });
            add(new OrgSpec
            {
                Kind = WorldOrganic.TerracedCampus,
                Name = "Terraced campus building",
                Width = 95, Depth = 70, Height = 13,
                About = "An L of brick bars around a court, three storeys, the top storey set back as planted terraces; wide thin white roof planes float past every facade on slender columns, and a low glazed link closes the court.",
                Opt = new OrgOption[]
                {
                    O("Long bar length (m)", 40, 200, 95, 0, 1),
                    O("Short bar length (m)", 20, 140, 70, 0, 1),
                    O("Bar depth (m)", 10, 30, 18, 1, 0.5),
                    O("Storeys", 2, 6, 3, 0, 1),
                    O("Storey height (m)", 3, 5, 4, 1, 0.1),
                    O("Roof overhang (m)", 0, 8, 3.5, 1, 0.5),
                    O("Top setback (m)", 0, 12, 6, 1, 0.5),
                    O("Link height (m)", 0, 8, 4.2, 1, 0.1)
                },
                Count = new OrgOption("Roof columns per bay", 0, 3, 1, 0, 1),
                BaseLabel = "Planted terraces on the setbacks",
                SkinLabel = "Roof-plane edge lines and slender columns",
                Material = "Pelvatra - Terracotta",
                SkinMaterial = "Pelvatra - White Composite",
                BaseMaterial = "Pelvatra - Grass",
                MemberW = 0.3, MemberD = 0.3,
                Grid = 0
            });
        }

        // ------------------------------------------------------------------ helpers

        // Corners of a w x d rectangle centred on (cx, cy), rotated by rot radians.
        private static List<Pt2> RectPts(double cx, double cy, double w, double d, double rot = 0)
        {
            var pts = new List<Pt2>();
            double cos = Math.Cos(rot), sin = Math.Sin(rot);
            // The corners are listed counter-clockwise for positive w and d: (-,-), (+,-), (+,+)
            // and (-,+).
            double[][] corners =
            {
                new[] { -w / 2, -d / 2 }, new[] { w / 2, -d / 2 },
                new[] { w / 2, d / 2 }, new[] { -w / 2, d / 2 }
            };
            foreach (double[] k in corners)
            {
                // Each corner offset is rotated by rot about the centre and then translated. For
                // example, with rot = π/2 the corner (w/2, -d/2) lands at (cx + d/2, cy + w/2).
                pts.Add(new Pt2(cx + k[0] * cos - k[1] * sin, cy + k[0] * sin + k[1] * cos));
            }
            return pts;
        }

        // A box, skipped when any of its sizes is degenerate.
        private static void Block(Ctx c, double cx, double cy, double w, double d, double z0, double z1,
                                  int mat, int stage, double rot = 0)
        {
            // Any width, depth or height under 0.05, including a negative one, adds nothing.
            // Zero-size options therefore leave no sliver solids.
            if (w < 0.05 || d < 0.05 || z1 - z0 < 0.05) { return; }
            c.M.Lofts.Add(Prism(RectPts(cx, cy, w, d, rot), z0, z1, mat, stage));
        }

        // A vertical member from z0 to z1.
        private static void Post(Ctx c, double x, double y, double z0, double z1)
        {
            // Posts go to c.M.Members as line segments, not to Lofts or Revolves. They get no
            // stage argument, unlike the solids.
            c.M.Members.Add(new Seg3(V(x, y, z0), V(x, y, z1), V(1, 0, 0)));
        }
    }
}
