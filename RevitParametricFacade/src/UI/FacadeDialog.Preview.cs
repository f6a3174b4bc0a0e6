using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        // Una casilla para mostrar u ocultar la sección con los grosores.
        private void SectionToggleSetup(Panel sec)
        {
            chkSectionInset = ViewCheck(sec, "Show the section (thicknesses)");
            chkSectionInset.Checked = true;
            // Subscribed after Checked is set, so the initial value does not trigger a redraw.
            chkSectionInset.CheckedChanged += SectionToggled;
        }
        private void SectionToggled(object sender, EventArgs e) { Redraw(); }

        private void DrawSectionInsetIfShown(Graphics g, int w, int h, FacadeParameters p, FacadeLayout lay)
        {
            // If the checkbox has not been created yet, the inset is still drawn.
            if (chkSectionInset == null || chkSectionInset.Checked) DrawSectionInset(g, w, h, p, lay);
        }

        // ----------------------------------------------------------------
        // La curva se encima con los mismos puntos que usa de verdad el cálculo
        // (ClosingLines.Placed). Así se ve exactamente el corte que saldrá, no una
        // imitación que pueda no coincidir. Las marcas blancas son los puntos que
        // se pueden mover.
        // ----------------------------------------------------------------

        // Mientras una curva se está dibujando, las demás se siguen mostrando y,
        // en la que está bajo el cursor, los puntos que se han colocado hasta ahora,
        // para no dibujarse a ciegas.
        protected override void Draw(Graphics g, int w, int h)
        {
            FacadeParameters p = Read();

            bool updating;
            FacadeLayout lay = PreviewLayout(p, out updating);

            // Si la vista mostrada aún es de otro tipo, se pinta como si no hubiera:
            // nunca como si se tratara de la fachada nueva.
            if (lay == null || lay.Type != p.Type)
                lay = new FacadeLayout { Type = p.Type, WallLength = wallL, WallHeight = wallH };

            // Drawing on the mass is used only when the surface matches the wall within 5 cm. If
            // it throws, the flat preview below is drawn instead.
            if (OnMass3D && Math.Abs(surface.L - wallL) < 0.05 && Math.Abs(surface.H - wallH) < 0.05)
            {
                try { DrawOnMass(g, w, h, p, lay); return; }
                catch (Exception ex) { Log.Write("facade preview on the mass: " + ex.Message); }
            }

            string info = "";
            Color wall = Color.FromArgb(62, 61, 58);
            Color bg = Color.FromArgb(232, 226, 214);

            // Cuánto ensancha lo que se ve, para que quepa en la vista.
            float pad = 22;
            // Fit the whole wall with a 22 px margin. Example: 600×400 px and a 10×5 m wall give
            // min(55.6, 71.2) = 55.6 px/m, ox = 22, oy = 339.
            float scale = (float)Math.Min((w - 2 * pad) / wallL, (h - 2 * pad) / wallH);
            float ox = (float)((w - wallL * scale) / 2);
            // oy is the pixel row of the wall's base, because model y grows upward.
            float oy = (float)((h + wallH * scale) / 2);   // y hacia arriba, como en Revit

            // El giro se aplica aquí, no dentro del cálculo: las piezas quedan quietas
            // en el modelo y solo cambia desde donde se las mira.
            PreviewView.Apply(w, h, ref scale, ref ox, ref oy);

            pvOx = ox; pvOy = oy; pvSc = scale;
            // Model-to-screen map. Screen y is flipped.
            System.Func<double, double, PointF> P = (x, y) =>
                new PointF(ox + (float)(x * scale), oy - (float)(y * scale));

            using (SolidBrush sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                g.FillRectangle(sh, ox + 5, oy - (float)(wallH * scale) + 6, (float)(wallL * scale), (float)(wallH * scale));
            // Con varias caras la que se ve es la unión de ellas.
            using (SolidBrush wb = new SolidBrush(wall))
            {
                if (region == null)
                    g.FillRectangle(wb, ox, oy - (float)(wallH * scale), (float)(wallL * scale), (float)(wallH * scale));
                else using (GraphicsPath gp = new GraphicsPath())
                {
                    foreach (List<Pt2> poly in region)
                        if (poly.Count >= 3) gp.AddPolygon(ToPts(poly, P));
                    g.FillPath(wb, gp);
                }
            }

            Color brick = MatColor(cMat, bg);
            int drawn = 0, holes = 0;
            bool fourColor = (p.Type == FacadeType.BrickWave);

            // Tonos distintos por cara cuando la fachada rómbica tiene relieve.
            bool twoTone = (p.Type == FacadeType.Rhombille && p.Projection > 0.001);

            using (SolidBrush vb = new SolidBrush(p.GlassInVoids ? MatColor(cVoidMat, Color.FromArgb(120, 165, 185)) : Color.FromArgb(10, 10, 10)))
            using (Pen rel = new Pen(Color.FromArgb(170, Gold), 1f))
            {
                // Las de más detrás se pintan antes, por el solape entre piezas.
                List<Piece> show = new List<Piece>(lay.Pieces);
                // Depth <= 0 means the piece uses the layout thickness. The key adds W0, so
                // deeper, further-out pieces paint last. List.Sort is not stable, so pieces with
                // equal keys may swap order.
                show.Sort((a, b) => ((a.Depth > 0 ? a.Depth : lay.Thickness) + a.W0).CompareTo(
                                    (b.Depth > 0 ? b.Depth : lay.Thickness) + b.W0));

                // Para repartir el tono se necesitan las profundidades que de verdad
                // corren dentro de la fachada: la de más atrás se oscurece y la de más
                // afuera vuelve al tono entero.
                double maxW = 0;
                foreach (Piece pc in show)
                    if (pc.W0 > maxW) maxW = pc.W0;

                // Con grosores o resaltes variables el tono se reparte según cuánto
                // sale cada pieza: la más metida se oscurece y la más saliente queda
                // con el tono entero.
                bool shapedTone = !fourColor && (p.ThickVary || p.RaiseVary > 0.0001);
                double shLow = double.MaxValue, shHigh = 0;
                if (shapedTone)
                    foreach (Piece pc in show)
                    {
                        // Negative tags are left out of the range, matching the Tag >= 0 check
                        // where the tone is applied.
                        if (pc.Tag < 0) continue;
                        double v = pc.W0 + (pc.Depth > 0 ? pc.Depth : lay.Thickness);
                        if (v < shLow) shLow = v;
                        if (v > shHigh) shHigh = v;
                    }
                // Also covers nothing having been measured: shLow stays at MaxValue and shHigh at
                // 0, so the difference is negative and shading is turned off.
                if (shHigh - shLow < 0.0001) shapedTone = false;

                foreach (Piece pc in show)
                {
                    if (Core.LayoutEngine.IsSolid(p, pc))
                    {
                        drawn++;
                        bool alt = (pc.Mat == 1);
                        Color fill = alt ? MatColor(cMat2, Color.FromArgb(48, 48, 50))
                                     : (pc.Mat == 2 ? MatColor(cJointMat, Color.FromArgb(108, 150, 80)) : brick);

                        if (twoTone && pc.Mat == 0 && pc.Tag >= 0)
                        {
                            // Tag 0 keeps full tone, tag 1 gets 0.78 and any other non-negative
                            // tag gets 0.60.
                            double tone = pc.Tag == 0 ? 1.0 : (pc.Tag == 1 ? 0.78 : 0.60);
                            fill = Color.FromArgb((int)(fill.R * tone), (int)(fill.G * tone), (int)(fill.B * tone));
                        }

                        // Cada capa de ladrillo se aclara cuanto más sale; así la vista
                        // muestra de veras que son capas de distinto vuelo.
                        if (fourColor && maxW > 1e-6)
                        {
                            // k runs from 0.55 when W0 = 0 to 1.0 when W0 = maxW. It starts from
                            // brick, not fill, so in this mode the Mat 1 and Mat 2 colours are
                            // replaced.
                            double k = 0.55 + 0.45 * (pc.W0 / maxW);
                            fill = Color.FromArgb((int)(brick.R * k), (int)(brick.G * k), (int)(brick.B * k));
                        }
                        else if (shapedTone && shHigh > 1e-6 && pc.Tag >= 0)
                        {
                            double v = pc.W0 + (pc.Depth > 0 ? pc.Depth : lay.Thickness);
                            // k runs from 0.5 to 1.0. Example: shLow 0.2, shHigh 0.4 and v 0.3
                            // give k = 0.75.
                            double k = 0.50 + 0.50 * ((v - shLow) / Math.Max(1e-6, shHigh - shLow));
                            fill = Color.FromArgb((int)(fill.R * k), (int)(fill.G * k), (int)(fill.B * k));
                        }

                        // Lo que sobresale mucho de la cara lleva una sombra desplazada
                        // y se aclara un poco.
                        double over = (pc.Tag == -1 || pc.Tag == -4) ? (pc.Depth > 0 ? pc.Depth : lay.Thickness) - lay.Thickness * 1.6 : 0;
                        if (over > 0.02)
                        {
                            // The offset stops growing past 1.5 of overshoot. The x and y factors
                            // set the shadow's slant.
                            float offX = (float)(Math.Min(1.5, over) * scale * 0.35);
                            float offY = (float)(Math.Min(1.5, over) * scale * 0.25);
                            PointF[] quad = ToPts(pc.Outer, P);
                            for (int q = 0; q < quad.Length; q++) quad[q] = new PointF(quad[q].X + offX, quad[q].Y + offY);
                            using (SolidBrush sb = new SolidBrush(Color.FromArgb(80, 0, 0, 0))) g.FillPolygon(sb, quad);
                            // Brightening is capped at 1.25, and each channel is clamped to 255 so
                            // FromArgb never receives more.
                            double lift = Math.Min(1.25, 1.0 + over * 0.25);
                            fill = Color.FromArgb(Math.Min(255, (int)(fill.R * lift)), Math.Min(255, (int)(fill.G * lift)), Math.Min(255, (int)(fill.B * lift)));
                        }

                        using (SolidBrush pb = new SolidBrush(fill))
                        using (GraphicsPath gp = new GraphicsPath())
                        {
                            gp.AddPolygon(ToPtsLean(pc.Outer, P));
                            // All outlines go into one path. GraphicsPath defaults to alternate
                            // filling, so holes nested in Outer come out unfilled.
                            if (pc.Hole != null) gp.AddPolygon(ToPtsLean(pc.Hole, P));
                            if (pc.Holes != null)
                                foreach (List<Pt2> hl in pc.Holes)
                                    if (hl.Count >= 3) gp.AddPolygon(ToPtsLean(hl, P));
                            g.FillPath(pb, gp);

                            // Los bordes solo se trazan sobre poca cuenta: con miles de
                            // unidades seguidas el contorno de cada una no se aprecia y lo
                            // que hace es trabar el dibujado a tirones.
                            if (show.Count < 5000)
                                using (Pen seam = new Pen(Color.FromArgb(45, 0, 0, 0), 0.6f))
                                    g.DrawPath(seam, gp);
                        }
                    }

                    List<Pt2> voidPoly = Core.LayoutEngine.VoidPolygon(p, pc);
                    if (voidPoly != null)
                    {
                        holes++;
                        PointF[] vq = ToPts(voidPoly, P);
                        g.FillPolygon(vb, vq);
                        g.DrawPolygon(rel, vq);
                    }
                }
            }
            // Later sections overwrite this text, so the last kind of element present decides what
            // is shown.
            info = (fourColor ? drawn + " " + Loc.T("bricks and planter parts") : drawn + " " + Loc.T("solid")) + (holes > 0 ? "  ·  " + holes + " " + Loc.T("void") : "");

            // Las facetas 3D se pintan en falso relieve: desplazadas según su
            // profundidad y sombreadas según hacia dónde mira cada una.
            if (lay.Plates.Count > 0)
            {
                // Las de más atrás primero.
                List<Plate> show = new List<Plate>(lay.Plates);
                Func<Plate, double> meanW = (pl) =>
                {
                    // Max(1, …) avoids dividing by zero for a plate with no points.
                    double sw = 0; foreach (P3 v in pl.Pts) sw += v.Z; return sw / Math.Max(1, pl.Pts.Count);
                };
                show.Sort((a, b) => meanW(a).CompareTo(meanW(b)));

                // Una luz fija, desde arriba a la izquierda y por delante de la cara.
                double lx = -0.45, ly = 0.55, lz = 0.70;

                foreach (Plate pl in show)
                {
                    if (pl.Pts.Count < 3) continue;

                    // La normal de la cara, apuntada hacia fuera, es decir hacia donde
                    // crece la profundidad.
                    P3 a = pl.Pts[0], b1 = pl.Pts[1], c = pl.Pts[2];
                    double ux = b1.X - a.X, uy = b1.Y - a.Y, uz = b1.Z - a.Z;
                    double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                    // Cross product of the first two edges. Only the first three points are used,
                    // so the plate is taken as planar.
                    double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                    double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Collinear first points give no normal, so the plate is skipped.
                    if (nl < 1e-12) continue;
                    nx /= nl; ny /= nl; nz /= nl;
                    if (nz < 0) { nx = -nx; ny = -ny; nz = -nz; }

                    // Shade runs from 0.38 facing away from the light to about 1.0 facing it. The
                    // light vector is close to unit length, about 0.998.
                    double shade = 0.38 + 0.62 * Math.Max(0, nx * lx + ny * ly + nz * lz);

                    PointF[] q = new PointF[pl.Pts.Count];
                    for (int i = 0; i < q.Length; i++)
                        // Lo que se adelanta se desplaza en pantalla, para dar relieve.
                        q[i] = P(pl.Pts[i].X - pl.Pts[i].Z * 0.18, pl.Pts[i].Y - pl.Pts[i].Z * 0.10);

                    using (SolidBrush sb = new SolidBrush(Mix(Shade(brick, 0.25), brick, shade)))
                        g.FillPolygon(sb, q);
                    using (Pen pn = new Pen(Color.FromArgb(60, 0, 0, 0), 0.6f))
                        g.DrawPolygon(pn, q);
                }

                info = lay.Plates.Count + " " + Loc.T("3D facets") + (lay.Pieces.Count > 0 ? "  ·  " + lay.Pieces.Count + " " + Loc.T("frames") : "");
            }

            bool vertical = (lay.Type == FacadeType.VerticalFins);
            foreach (Fin f in lay.Fins)
            {
                double rad = f.Angle * Math.PI / 180;
                // Width of the rotated blade as seen from the front. Angle 0 gives the thickness
                // and angle 90 gives the depth.
                double thick = Math.Abs(f.Depth * Math.Sin(rad)) + Math.Abs(lay.Thickness * Math.Cos(rad));
                // El tono depende del giro de cada aleta: cuanto más girada, más clara.
                double light = Math.Min(1.0, Math.Abs(Math.Sin(rad)));
                using (SolidBrush fb = new SolidBrush(Mix(Shade(brick, 0.55), brick, 0.35 + 0.65 * light)))
                {
                    if (vertical)
                    {
                        PointF org = P(f.Pos - thick / 2, wallH);
                        // At least one pixel wide, so very thin blades still show. The corner sits
                        // at wallH because the screen top is the wall's top.
                        g.FillRectangle(fb, org.X, org.Y, Math.Max(1, (float)(thick * scale)), (float)(wallH * scale));
                    }
                    else
                    {
                        PointF org = P(0, f.Pos + thick / 2);
                        g.FillRectangle(fb, org.X, org.Y, (float)(wallL * scale), Math.Max(1, (float)(thick * scale)));
                    }
                }
            }
            if (lay.Fins.Count > 0) info = lay.Fins.Count + " " + Loc.T("blades");

            if (lay.Sculpt.Count > 0)
            {
                bool horiz = (lay.Type == FacadeType.SculptedFins);
                double maxD = Math.Max(p.FinMaxDepth, 0.01);

                // El grosor con que se dibuja cada aleta, nunca menor de dos píxeles.
                float thick = Math.Max(2f, (float)(Math.Max(lay.Thickness, 0.02) * scale * 2.2));

                foreach (SculptFin f in lay.Sculpt)
                {
                    // The first and last profile segments are not drawn. A profile with fewer than
                    // four points draws nothing.
                    for (int i = 1; i < f.Profile.Count - 2; i++)
                    {
                        Pt2 a = f.Profile[i], b = f.Profile[i + 1];
                        // Cuanto más salga, más clara: el tono cambia con la forma mientras se la retoca.
                        double v = Math.Min(1.0, ((a.Y + b.Y) / 2) / maxD);
                        using (SolidBrush fb = new SolidBrush(Mix(Shade(brick, 0.35), brick, v)))
                        {
                            if (horiz)
                            {
                                                                PointF q1 = P(f.Pos, b.X);              // la cara del frente
                                PointF q2 = P(f.Pos, a.X);              // la de atrás
                                // The extra half pixel overlaps neighbouring segments so no gaps
                                // show between them.
                                float canto = q2.Y - q1.Y + 0.5f;        // redondeo para que no queden rendijas
                                g.FillRectangle(fb, q1.X - thick / 2, q1.Y, thick, canto);
                            }
                            else
                            {
                                PointF q1 = P(a.X, f.Pos);
                                PointF q2 = P(b.X, f.Pos);
                                float canto = q2.X - q1.X + 0.5f;
                                g.FillRectangle(fb, q1.X, q1.Y - thick / 2, canto, thick);
                            }
                        }
                    }
                }
                info = lay.Sculpt.Count + " " + Loc.T("sculpted blades");
            }

            // Las demás curvas de cierre se dibujan ya colocadas, a la misma escala que
            // el hueco. Las que están apagadas van atenuadas y a trazos, para ver de un
            // vistazo cuáles abrirán hueco.
            if (CurveActive || drawingCurve)
            {
                StoreLine();
                for (int li = 0; li < lines.Count; li++)
                {
                    // The line being edited is drawn by the next block, with its points.
                    if (li == curLine) continue;
                    List<Pt2> pl = ClosingLines.Placed(lines[li], wallL, wallH);
                    // Graphics.DrawLines needs at least two points.
                    if (pl.Count < 2) continue;

                    PointF[] q = new PointF[pl.Count];
                    for (int i = 0; i < pl.Count; i++) q[i] = P(pl[i].X, pl[i].Y);

                    using (Pen shadow = new Pen(Color.FromArgb(90, 0, 0, 0), 3f)) g.DrawLines(shadow, q);
                    using (Pen line = new Pen(lines[li].On ? Color.FromArgb(200, Gold) : Color.FromArgb(150, 160, 160, 160), 1.4f))
                    {
                        if (!lines[li].On) line.DashStyle = DashStyle.Dash;
                        g.DrawLines(line, q);
                    }
                }
            }

            // La curva en curso se dibuja con sus puntos, para seguir donde va sin
            // dibujar a ciegas.
            if (CurveActive || drawingCurve)
            {
                if (curvePts.Count >= 1)
                {
                    ClosingLine edited = lines[curLine];
                    // While drawing, a fresh line is built from Kind and Pts only, so any other
                    // field of the edited line keeps its default.
                    List<Pt2> within = curvePts.Count < 2 ? new List<Pt2>()
                        : (drawingCurve ? ClosingLines.Placed(new ClosingLine { Kind = edited.Kind, Pts = edited.Pts }, wallL, wallH)
                                        : ClosingLines.Placed(edited, wallL, wallH));

                    if (within.Count >= 2)
                    {
                        PointF[] l = new PointF[within.Count];
                        for (int i = 0; i < within.Count; i++) l[i] = P(within[i].X, within[i].Y);
                        using (Pen backl = new Pen(Color.FromArgb(120, 0, 0, 0), 4f)) g.DrawLines(backl, l);
                        using (Pen frontl = new Pen(edited.On || drawingCurve ? Gold : Color.FromArgb(170, 170, 170), 2f))
                        {
                            if (!edited.On && !drawingCurve) frontl.DashStyle = DashStyle.Dash;
                            g.DrawLines(frontl, l);
                        }
                    }

                    // Y los puntos se dibujan donde se van a mover, no en las posiciones
                    // que el ajuste del cálculo les dejó: así arrastrar nunca "salta" de
                    // sitio.
                    ClosingLines.Placement pl3 = PlacementNow();
                    // About 40 markers at most. Example: 100 points give stride 3, so 34 markers.
                    // The last point is always drawn.
                    int stride = curvePts.Count <= 40 ? 1 : (int)Math.Ceiling(curvePts.Count / 40.0);
                    for (int i = 0; i < curvePts.Count; i += (i == curvePts.Count - 1 ? 1 : 1))
                    {
                        if (i % stride != 0 && i != curvePts.Count - 1) continue;
                        Pt2 shown = Shown(curvePts[i], pl3);
                        PointF q = P(shown.X, shown.Y);
                        if (i == selNode)
                            using (Pen glow = new Pen(Color.White, 2f))
                                g.DrawEllipse(glow, q.X - 8, q.Y - 8, 16, 16);
                        using (SolidBrush bb = new SolidBrush(Color.White)) g.FillEllipse(bb, q.X - 3.5f, q.Y - 3.5f, 7, 7);
                        using (Pen rr = new Pen(Gold, 1.5f)) g.DrawEllipse(rr, q.X - 3.5f, q.Y - 3.5f, 7, 7);
                    }
                }
            }

            // El punto de atracción se marca sobre la vista.
            if (UsesPoint() && !drawingCurve)
            {
                // The attractor is stored as fractions of the wall length and height.
                PointF a = P(p.AttractorX * wallL, p.AttractorY * wallH);
                using (Pen gw = new Pen(Color.White, 2f)) g.DrawEllipse(gw, a.X - 9, a.Y - 9, 18, 18);
                using (Pen br = new Pen(Gold, 1.5f)) g.DrawEllipse(br, a.X - 6, a.Y - 6, 12, 12);
                using (SolidBrush bb = new SolidBrush(Gold)) g.FillEllipse(bb, a.X - 2.5f, a.Y - 2.5f, 5, 5);
            }

            // The inset is left out while a curve is being drawn or edited.
            if (!drawingCurve && !CurveActive) DrawSectionInsetIfShown(g, w, h, p, lay);

            string sz = wallL.ToString("0.0") + " × " + wallH.ToString("0.0") + " m";
            Info.Text = (updating ? Loc.T("Updating the preview...") + "  ·  " : "") +
                        info + "  ·  " + (hostCount > 0 ? sz : Loc.T("sample") + " " + sz) +
                        (lay.Count > 6000 ? "  ·  " + Loc.T("large count, it may take a while") : "");

            if (updating)
            {
                using (Font fn = new Font("Segoe UI", 9))
                using (SolidBrush fb = new SolidBrush(Color.FromArgb(220, Gold)))
                {
                    g.DrawString(Loc.T("Updating the preview..."), fn, fb, 10, 8);
                }
            }
        }

        // La vista a calcular. Si está al día, se usa la ya lista. Si no, se avisa y
        // se le deja el cálculo a un segundo hilo; de ese hilo ya no se puede tocar
        // nada del dibujo, así que él solo resuelve y guarda su resultado, y al
        // terminar es la misma ventana la que vuelve a leer y a dibujar.
        private FacadeLayout PreviewLayout(FacadeParameters p, out bool updating)
        {
            // The key is the serialized parameters, the exact wall size and the region list's
            // default hash. List<T> does not override GetHashCode, so a new region list forces a
            // rebuild, but editing the same list in place leaves the key unchanged.
            string key = SettingsStore.Serialize(p) + "|" + wallL.ToString("R") + "|" + wallH.ToString("R") + "|"
                       + (region != null ? region.GetHashCode() : 0);

            lock (layLock)
            {
                if (key == layKey && layShown != null) { updating = false; return layShown; }

                if (reqKey != key)
                {
                    // Only the latest request is kept. The parameters are cloned so edits made
                    // while the worker builds cannot reach it.
                    reqKey = key; reqP = p.Clone(); reqL = wallL; reqH = wallH; reqRegion = region;
                }
                // One worker per dialog, started on first use with a 64 MB stack. Disposing the
                // form sets layStop, which ends its loop.
                if (layThread == null)
                {
                    layThread = new Thread(LayoutWorker, 64 * 1024 * 1024) { IsBackground = true, Name = "Pelvatra facade preview" };
                    layThread.Start();
                    Disposed += delegate { lock (layLock) { layStop = true; Monitor.PulseAll(layLock); } };
                }
                Monitor.PulseAll(layLock);

                // Si el cálculo es breve se lo espera y la ventana sale ya puesta.
                DateTime until = DateTime.UtcNow.AddMilliseconds(90);
                while (layKey != key)
                {
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(layLock, left);
                }
                updating = (layKey != key);
                // Tells the worker that nobody is waiting for this result, so it must trigger the
                // redraw itself.
                if (updating) layGaveUp = true;
                // Si todavía no hay nada listo, la vista va vacía y el cálculo sigue
                // solo: no hay nada que mostrar hasta que llegue.
                return layShown;
            }
        }

        private void LayoutWorker()
        {
            while (true)
            {
                string key; FacadeParameters pp; double l, h; List<List<Pt2>> rg;
                lock (layLock)
                {
                    // The loop re-checks its condition after every wake-up, so a pulse sleeps
                    // again unless a request newer than the published layout is waiting or stop
                    // was asked.
                    while (!layStop && (reqKey == null || reqKey == layKey))
                        Monitor.Wait(layLock);
                    if (layStop) break;
                    // The request is copied under the lock and built outside it, so the UI thread
                    // can queue a newer key while Build runs without waiting for it.
                    key = reqKey; pp = reqP; l = reqL; h = reqH; rg = reqRegion;
                }
                FacadeLayout resolved;
                try
                {
                    // Solo lo geométrico: lo que se mide aparte es instantáneo y
                    // así su resultado siempre corresponde a la vista actual.
                    resolved = Core.LayoutEngine.Build(pp, l, h, null, rg);
                }
                catch (Exception ex)
                {
                    Log.Write("Facade preview: " + ex.Message);
                    // A failed build still publishes an empty layout under its key. Otherwise the
                    // worker would retry the same request forever and the view would keep showing
                    // that it is updating.
                    resolved = new FacadeLayout { Type = pp.Type, WallLength = l, WallHeight = h };
                }

                bool handback;
                lock (layLock)
                {
                    // The key published here may already be outdated if reqKey changed during the
                    // build. The next pass then sees reqKey != layKey and builds again, so only
                    // the latest request gets a second build.
                    layKey = key; layShown = resolved;
                    // layGaveUp is read and cleared in one locked step, so each abandoned wait
                    // asks for exactly one redraw.
                    handback = layGaveUp; if (handback) layGaveUp = false;
                    Monitor.PulseAll(layLock);
                }
                if (handback)
                {
                    // La ventana dejó de esperar este resultado, así que hay que pedirle
                    // que vuelva a dibujar o quedaría diciendo que está actualizándose.
                    try
                    {
                        if (IsDisposed || !IsHandleCreated) continue;
                        // The worker must not draw, so the redraw is marshalled to the UI thread.
                        // The catch covers the form being disposed between the check and the call.
                        BeginInvoke(new Action(delegate { if (!IsDisposed) Redraw(); }));
                    }
                    catch { }
                }
            }
        }

        private static PointF[] ToPts(List<Pt2> pts, Func<double, double, PointF> P)
        {
            PointF[] q = new PointF[pts.Count];
            for (int i = 0; i < pts.Count; i++) q[i] = P(pts[i].X, pts[i].Y);
            return q;
        }

        // Lo mismo, quitando los puntos demasiado juntos en pantalla. Con muchos
        // huecos, a esta escala varios puntos pasan por el mismo píxel: rellenarlos
        // igual sale exacto, pero tarda y al dibujar se nota como un tirón. Son puntos
        // de contorno, así que no cambia ningún corte: lo que cae dentro de un tercio
        // de píxel estaba tocándose.
        private static PointF[] ToPtsLean(List<Pt2> pts, Func<double, double, PointF> P)
        {
            int n = pts.Count;
            // Short outlines are returned unchanged.
            if (n <= 8) return ToPts(pts, P);
            List<PointF> q = new List<PointF>(n);
            PointF prev = P(pts[0].X, pts[0].Y);
            q.Add(prev);
            for (int i = 1; i < n; i++)
            {
                PointF cur = P(pts[i].X, pts[i].Y);
                float dx = cur.X - prev.X, dy = cur.Y - prev.Y;
                // 0.11 square pixels is about a third of a pixel. Distances are measured from the
                // last kept point, not the previous raw one.
                if (dx * dx + dy * dy < 0.11f) continue;
                q.Add(cur); prev = cur;
            }
            // If thinning leaves fewer than three points, the full outline is used so the polygon
            // still has an area.
            if (q.Count < 3) return ToPts(pts, P);
            return q.ToArray();
        }

        private static Color Mix(Color a, Color b, double t)
        {
            // t is clamped, so the result always lies between a and b.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Callers here pass k at or below 1, which keeps every channel within 0..255.
        /// </summary>
        private static Color Shade(Color c, double k) { return Color.FromArgb((int)(c.R * k), (int)(c.G * k), (int)(c.B * k)); }
    }
}
