/*
 * Supplies the style presets, type names, host state and 3D "on the mass" preview for the facade
 * dialog. Choosing a type calls FillStyles, then selects the first real style, and StyleChosen
 * loads a copy of that preset through LoadP, carrying over the side, text avoidance, drawn lines,
 * material and picture from the current settings. The syncing flag is raised whenever code moves
 * the style combo, so its change handlers don't apply a preset a second time. The mass preview
 * caches its host quads and its piece polygons in fields, and reuses them until the surface size
 * or the layout object changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        /// <summary>
        /// Starts from a copy of the floor presets, then adds the LaserScreen, Kinetic, BrickWave
        /// and OrganicCells presets that are not world maps and whose keys are not taken yet. It
        /// then sets the picture entries by key, so these replace any entry with the same name.
        /// </summary>
        private static Dictionary<string, FacadeParameters> FloorStyles()
        {
            var all = new Dictionary<string, FacadeParameters>(Core.LayoutEngine.FloorPresets);
            foreach (var kv in Core.LayoutEngine.Presets)
            {
                var ft = kv.Value.Type;
                if (ft == FacadeType.LaserScreen || ft == FacadeType.Kinetic || ft == FacadeType.BrickWave || ft == FacadeType.OrganicCells)
                {
                    if (kv.Value.Pattern != PatternType.WorldMap && !all.ContainsKey(kv.Key))
                    {
                        // Cloning keeps the shared preset unchanged while its offset and text
                        // avoidance are reset for floor use.
                        var q = kv.Value.Clone(); q.Offset = 0;
                        q.AvoidText = false;
                        all[kv.Key] = q;
                    }
                }
            }
            var ls = Core.LayoutEngine.PictureScreen();
            ls.Offset = 0;
            ls.AvoidText = false;
            ls.Material = "Pelvatra - Bronze";
            all["Your picture · Pattern (recognised and repeated)"] = ls;
            all["Your picture · Exact (traced as it is)"] = new FacadeParameters
            { Type = FacadeType.Picture, Shape = ShapeType.Rectangle, Pattern = PatternType.Image, ImageExact = true,
              ImageFit = 1, ImageThreshold = 0.5, ImageContrast = 1, PanelDepth = 0.02, Offset = 0, Material = "Pelvatra - Bronze" };
            all["Your picture · As it is (3D relief)"] = new FacadeParameters
            { Type = FacadeType.Picture, Shape = ShapeType.Rectangle, Pattern = PatternType.Image, ImageFit = 0,
              ImageContrast = 1.2, CellWidth = 0.3, CellHeight = 0.3, GapX = 0.008, GapY = 0.008, MinSize = 0.98, MaxSize = 0.98,
              PanelDepth = 0.02, RaiseVary = 0.08, Offset = 0, Material = "Pelvatra - Sandstone" };
            all["Perforated portrait inlay from your picture (load a picture)"] = new FacadeParameters
            { Type = FacadeType.PerforatedScreen, Shape = ShapeType.CircleEllipse, Pattern = PatternType.Image,
              ImageFit = 0, ImageContrast = 1.3, CellWidth = 0.1, CellHeight = 0.1, GapX = 0, GapY = 0,
              MinSize = 0.08, MaxSize = 0.95, PanelDepth = 0.02, Offset = 0, Material = "Pelvatra - Bronze" };
            all["Your picture · Pixel mosaic"] = new FacadeParameters
            { Type = FacadeType.Picture, Shape = ShapeType.Rectangle, Pattern = PatternType.Image, ImageFit = 0,
              ImageContrast = 1.3, CellWidth = 0.4, CellHeight = 0.4, GapX = 0.02, GapY = 0.02, MinSize = 0.1, MaxSize = 1,
              PanelDepth = 0.03, Offset = 0, Material = "Pelvatra - White Composite" };
            return all;
        }

        /// <summary>
        /// Index 0 is the Custom entry and is skipped, so only real presets can match. The first
        /// preset that SameDesign finds equal to the current settings is selected. If none matches,
        /// the selection stays as it is; init is only checked for null.
        /// </summary>
        private void MatchStyle(FacadeParameters init)
        {
            if (init == null) return;
            var cur = Read();
            for (int i = 1; i < cStyle.Items.Count; i++)
            {
                FacadeParameters p;
                if (presets.TryGetValue((string)cStyle.Items[i], out p) && SameDesign(p, cur))
                {
                    // Raising syncing keeps this programmatic selection from loading the preset
                    // over the user's settings.
                    syncing = true;
                    cStyle.SelectedIndex = i;
                    syncing = false;
                    return;
                }
            }
        }
        /// <summary>
        /// When the trial is limited and the type is not open, the localised name gets a lock mark.
        /// If the trial check throws, the plain name from TypeName0 is used.
        /// </summary>
        private string TypeName(FacadeType t)
        {
            string n = TypeName0(t);
            try
            {
                if (TrialQuota.Limited) n = TrialQuota.TypeOpen(t) ? n : Loc.T(n) + "  🔒";
            }
            catch { }
            return n;
        }
        private string TypeName0(FacadeType t)
        {
            // Picture is handled before the context split, so it gets a name in both contexts.
            if (t == FacadeType.Picture) return Context == FacadeContext.Floor
                ? "Your picture (your own image on the floor)" : "Your picture (your own image on the wall)";
            // Only the types listed here get floor names; any other type on a floor falls through
            // to the wall names below.
            if (Context == FacadeContext.Floor)
            {
                switch (t)
                {
                    case FacadeType.Panels:             return "Tiles and pavers";
                    case FacadeType.PerforatedScreen:   return "Perforated plate / grating";
                    case FacadeType.VoronoiCells:       return "Crazy paving (Voronoi)";
                    case FacadeType.VoronoiScreen:      return "Organic openings (Voronoi)";
                    case FacadeType.OrganicTriangles:   return "Organic triangles (Delaunay inlay / grating)";
                    case FacadeType.OrganicCells:       return "Organic cells (openings, honeycomb, halftone, pebbles, ripples) - new";
                    case FacadeType.Paving:             return "Landscape paving (cabochon, rings, grass grids, bloom, slabs, pixel edge, bones, planks) - new";
                    case FacadeType.Diagrid:            return "Diagonal grid inlay";
                    case FacadeType.Rhombille:          return "Rhombille (tumbling blocks)";
                    case FacadeType.IslamicLattice:     return "Islamic inlay";
                    case FacadeType.LaserScreen:        return "Laser-cut plates and gratings";
                    case FacadeType.Kinetic:            return "3D relief tiles (pyramids, folds)";
                    case FacadeType.BrickWave:          return "Relief pavers (wave)";
                }
            }
            string s;
            switch (t)
            {
                case FacadeType.Panels:           s = "Panels and shapes"; break;
                case FacadeType.PerforatedScreen: s = "Perforated screen"; break;
                case FacadeType.LaserScreen:      s = "Decorative screens (laser-cut, mashrabiya) - new"; break;
                case FacadeType.BrickWave:        s = "Brick wave wall (new)"; break;
                case FacadeType.VerticalFins:     s = "Vertical fins"; break;
                case FacadeType.HorizontalLouvers:s = "Horizontal louvers"; break;
                case FacadeType.VoronoiCells:     s = "Voronoi cells"; break;
                case FacadeType.VoronoiScreen:    s = "Voronoi screen (organic)"; break;
                case FacadeType.OrganicTriangles: s = "Organic triangles (Delaunay screen)"; break;
                case FacadeType.OrganicCells:     s = "Organic cells (bone, honeycomb, halftone, pebbles, ripples) - new"; break;
                case FacadeType.Diagrid:          s = "Diagrid"; break;
                case FacadeType.Rhombille:        s = "Rhombille (rhombi, 3D cubes)"; break;
                case FacadeType.SculptedFins:     s = "Sculpted wave fins"; break;
                case FacadeType.RibbonLouvers:    s = "Ribbon louvers (wave)"; break;
                case FacadeType.Kinetic:          s = "Kinetic 3D panels"; break;
                case FacadeType.IslamicLattice:   s = "Islamic lattice"; break;
                case FacadeType.Drape:            s = "Drape (flowing fabric)"; break;
                // Types with no name here show their enum name.
                default:                          s = t.ToString(); break;
            }
            return s;
        }

        /// <summary>
        /// Converts the placed line points to screen space (x = pvOx + X·pvSc, y = pvOy − Y·pvSc, Y
        /// flipped). It projects m onto each segment, with the projection clamped to the segment
        /// ends. Example: a segment from (0,0) to (10,0) and m = (5,3) give t = 0.5 and a distance
        /// of 3, so px = 4 returns true.
        /// </summary>
        private bool NearLine(Point m, double px, int index = -1)
        {
            if (!CurveActive || pvSc <= 0) return false;
            // With no index given, the line being drawn is stored first, so its latest points are
            // in lines[curLine] before the test.
            if (index < 0)
            {
                if (curvePts.Count < 2) return false;
                StoreLine();
                index = curLine;
            }
            if (index >= lines.Count) return false;
            List<Pt2> pts;
            // If the line cannot be placed on the wall, it counts as not near.
            try { pts = ClosingLines.Placed(lines[index], wallL, wallH); } catch { return false; }
            for (int i = 1; i < pts.Count; i++)
            {
                double x1 = pvOx + pts[i - 1].X * pvSc, y1 = pvOy - pts[i - 1].Y * pvSc;
                double x2 = pvOx + pts[i].X * pvSc, y2 = pvOy - pts[i].Y * pvSc;
                double dx = x2 - x1, dy = y2 - y1;
                double d2 = dx * dx + dy * dy;
                // A zero-length segment uses t = 0, so the distance is measured to its start
                // point.
                double t = d2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((m.X - x1) * dx + (m.Y - y1) * dy) / d2));
                double px2 = x1 + dx * t - m.X, py2 = y1 + dy * t - m.Y;
                if (px2 * px2 + py2 * py2 <= px * px) return true;
            }
            return false;
        }

        // =================================================== on the 3D mass, like Revit

        /// <summary>Asks the host for a face or a host again, while this dialog stays open, then carries on where it was.</summary>
        private void Pick(int kind)
        {
            // Settings are accepted before closing, so the caller can reopen the dialog with them
            // after picking.
            OnAccept();
            PickKind = kind;
            DialogResult = DialogResult.Yes;
            Close();
        }

        /// <summary>
        /// Builds a grid of quads over the host surface, with no offset. The cached list is reused
        /// while the surface's hash code, length and height are unchanged. Each cell is at least
        /// 0.2 m, or 1/90 of the longer side. Example: L = 12 and H = 3 give cell = 0.2, nx = 60
        /// and nz = 15, with each quad 0.2 × 0.2 m.
        /// </summary>
        private List<P3[]> FaceQuads()
        {
            SurfaceMap m = surface;
            string k = m.GetHashCode().ToString() + "|" + m.L.ToString() + "|" + m.H.ToString();
            if (faceKey == k && faceQuads != null) return faceQuads;
            var list = new List<P3[]>();
            // The counts are clamped to 8–90 across and 4–90 up, which bounds the quad count at
            // 8100.
            double cell = Math.Max(0.2, Math.Max(m.L, m.H) / 90.0);
            int nx = Math.Max(8, Math.Min(90, (int)Math.Ceiling(m.L / cell)));
            int nz = Math.Max(4, Math.Min(90, (int)Math.Ceiling(m.H / cell)));
            double w = m.L / nx, h = m.H / nz;
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    // A quad is kept when its centre lies inside the region loops. No region means
                    // the full rectangle is kept.
                    if (m.Region != null && m.Region.Count > 0 && !InRegion(m.Region, i * w + w / 2, j * h + h / 2)) continue;
                    list.Add(new[] { m.Map(i * w, j * h, 0), m.Map((i + 1) * w, j * h, 0), m.Map((i + 1) * w, (j + 1) * h, 0), m.Map(i * w, (j + 1) * h, 0) });
                }
            faceKey = k;
            faceQuads = list;
            return list;
        }

        /// <summary>
        /// Uses even-odd ray casting: each edge crossed to the right of the point flips the result.
        /// The flips carry across all loops, so a point inside an inner loop counts as outside,
        /// which lets inner loops act as holes.
        /// </summary>
        private static bool InRegion(List<List<Pt2>> loops, double x, double y)
        {
            bool inside = false;
            foreach (var lp in loops)
            {
                for (int i = 0, j = lp.Count - 1; i < lp.Count; j = i++)
                    if ((lp[i].Y > y) != (lp[j].Y > y) && x < (lp[j].X - lp[i].X) * (y - lp[i].Y) / (lp[j].Y - lp[i].Y) + lp[i].X)
                        inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The cache hits when it holds the same layout object (compared by reference through the
        /// object cast) at the same offset. In that case the drawn count from the earlier build is
        /// returned as well.
        /// </summary>
        private List<MassPoly> MassPolys(FacadeParameters p, FacadeLayout lay, out int drawn)
        {
            if (polys != null && polysOf == (object)lay && Math.Abs(polysOff - p.Offset) < 1e-9)
            {
                drawn = polysDrawn;
                return polys;
            }
            SurfaceMap m = surface;
            // This is the target edge length used to split outlines, so their points follow the
            // mapped surface.
            double step = Math.Max(0.15, Math.Max(m.L, m.H) / 160.0);
            Func<List<Pt2>, double, P3[]> map = (pts0, r) =>
            {
                List<Pt2> pts = pts0;
                // Outlines with more than 28 points are thinned by keeping every k-th point, where
                // k = ceil(count/28). For example, 100 points give k = 4 and 25 points kept.
                if (pts0.Count > 28)
                {
                    pts = new List<Pt2>();
                    int every = (int)Math.Ceiling(pts0.Count / 28.0);
                    for (int i = 0; i < pts0.Count; i += every) pts.Add(pts0[i]);
                }
                var v = new List<P3>();
                for (int i = 0; i < pts.Count; i++)
                {
                    Pt2 a = pts[i], b = pts[(i + 1) % pts.Count];
                    // Each edge is split into 1–12 pieces by its length over step. Example: a 1.0
                    // m edge with a step of 0.15 gives ceil(6.67) = 7 pieces.
                    int n = Math.Max(1, Math.Min(12, (int)Math.Ceiling(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)) / step)));
                    for (int k = 0; k < n; k++)
                        v.Add(m.Map(a.X + (b.X - a.X) * k / n, a.Y + (b.Y - a.Y) * k / n, r));
                }
                return v.ToArray();
            };
            var list = new List<MassPoly>();
            drawn = 0;
            foreach (Piece pc in lay.Pieces)
            {
                if (!Core.LayoutEngine.IsSolid(p, pc)) continue;      // a window or a crevice is air, like in Revit
                if (pc.Outer == null || pc.Outer.Count < 3) continue;
                // The loop stops once 9000 pieces are counted, leaving drawn at 9001. DrawOnMass
                // reads drawn > 9000 to show the "first 9000" note.
                if (++drawn > 9000) break;
                // The height above the surface is the offset plus the piece's W0 plus its own
                // depth, or the layout thickness when the piece has no depth.
                double s = p.Offset + pc.W0 + (pc.Depth > 0 ? pc.Depth : lay.Thickness);
                // Mat is clamped to 0–2 here, so only holes carry the Kind −1.
                list.Add(new MassPoly { P = map(pc.Outer, s), Kind = Math.Max(0, Math.Min(2, pc.Mat)) });
                // Holes are lifted 0.004 above their piece and painted in the host colour, so they
                // read as openings.
                if (pc.Hole != null && pc.Hole.Count >= 3) list.Add(new MassPoly { P = map(pc.Hole, s + 0.004), Kind = -1 });
                if (pc.Holes != null)
                    foreach (var hh in pc.Holes) if (hh != null && hh.Count >= 3) list.Add(new MassPoly { P = map(hh, s + 0.004), Kind = -1 });
            }
            polysOf = lay;
            polysOff = p.Offset;
            polys = list;
            polysDrawn = drawn;
            return list;
        }

        private void DrawOnMass(Graphics g, int w, int h, FacadeParameters p, FacadeLayout lay)
        {
            SurfaceMap m = surface;
            var sc = new Scene3D();
            var back = Color.FromArgb(150, 148, 142);
            foreach (P3[] q in FaceQuads()) sc.Face(q, back, true);    // the host the panels sit on, kept whole, always on
            sc.MarkUnderlay();
            Color c1 = MatColor(cMat, Color.FromArgb(232, 226, 214)), c2 = MatColor(cMat2, Color.FromArgb(48, 48, 50)), c3 = MatColor(cJointMat, Color.FromArgb(108, 150, 80));
            int drawn;
            var polys = MassPolys(p, lay, out drawn);
            // Kind picks the colour: −1 the host colour, 1 the second material, 2 the joint
            // material, and anything else the main material.
            foreach (MassPoly poly in polys) sc.Face(poly.P, poly.Kind < 0 ? back : (poly.Kind == 1 ? c2 : (poly.Kind == 2 ? c3 : c1)), true);
            sc.Render(g, w, h, orbit3.Az, orbit3.El, false, 36f);
            // If the section inset fails, the error is logged and the finished 3D view and its
            // caption are kept.
            try { DrawSectionInsetIfShown(g, w, h, p, lay); } catch (Exception ex) { Log.Write("facade section on the mass: " + ex.Message); }
            using (var f = new Font("Segoe UI", 8.5f))
            using (var b = new SolidBrush(Color.FromArgb(200, 230, 226, 214)))
                g.DrawString(Loc.T("On the mass, as in Revit") + "  ·  " + m.L.ToString("0.0") + " × " + m.H.ToString("0.0") + " m" + (drawn > 9000 ? "  ·  " + Loc.T("first 9000 pieces shown") : ""), f, b, 10, h - 22);
        }

        /// <summary>
        /// Size and region are only updated when at least one host is given, and a non-positive L
        /// or H keeps the previous value. A count of 0 clears the host count but leaves the old
        /// size and region.
        /// </summary>
        public void SetHosts(double L, double H, int count, List<List<Pt2>> loops, string label)
        {
            if (count > 0)
            {
                if (L > 0) wallL = L;
                if (H > 0) wallH = H;
                region = loops;
            }
            hostCount = count;
            hostLabel = label ?? "";
            UpdateSelectStatus();
            Changed();
        }

        private void UpdateSelectStatus()
        {
            // With no host, the floor context asks for floors, roofs or ceilings, and any other
            // context asks for walls or one flat face. Otherwise the status shows the label, or
            // the count when the label is empty.
            if (hostCount <= 0) { SelectMissing(Loc.T(Context == FacadeContext.Floor ? "Nothing selected yet: select the floors (or roofs / ceilings)" : "Nothing selected yet: select walls, or one flat face")); return; }
            SelectStatus("✓  " + (hostLabel.Length > 0 ? hostLabel : hostCount.ToString()) + "  ·  " + wallL.ToString("0.00") + " × " + wallH.ToString("0.00") + " m", true);
        }

        /// <summary>
        /// Live building waits until a host is selected.
        /// </summary>
        protected override bool CanBuildLive() { return hostCount > 0; }

        protected override bool OnGo()
        {
            // Going on without a host shows a message and returns false instead of building.
            if (hostCount > 0) return true;
            MessageBox.Show(this, Context == FacadeContext.Floor ? "Select the floors first (the dark button at the top)." : "Select the walls or a face first (the dark buttons at the top).", "Pelvatra");
            return false;
        }

        // ----------------------------------------------------------------- styles

        private void FillStyles(bool keepSelection)
        {
            // syncing stays raised for the whole refill and is reset in finally, so clearing and
            // refilling the combo never applies a preset.
            syncing = true;
            try
            {
                object prev = cStyle.SelectedItem;
                cStyle.BeginUpdate();
                cStyle.Items.Clear();
                cStyle.Items.Add("Custom (my settings)");
                var t = CurType;
                bool map = MapMode;
                foreach (var kv in presets)
                {
                    // In map mode, only world-map presets whose type is in mapBases are listed.
                    // Otherwise the list holds the current type's presets, without world maps.
                    if (map)
                    {
                        if (kv.Value.Pattern != PatternType.WorldMap || !mapBases.Contains(kv.Value.Type)) continue;
                    }
                    else
                    {
                        if (kv.Value.Type != t) continue;
                        if (kv.Value.Pattern == PatternType.WorldMap) continue;
                    }
                    cStyle.Items.Add(kv.Key);
                }
                cStyle.EndUpdate();
                // The previous item is restored only if it is still listed; otherwise IndexOf
                // gives −1 and the combo falls back to Custom.
                int ix = keepSelection && prev != null ? cStyle.Items.IndexOf(prev) : -1;
                cStyle.SelectedIndex = Math.Max(0, ix);
                // The count in the label leaves out the Custom entry.
                Labels[cStyle].Text = Loc.T("Style (made for this type)") + "  ·  " + (cStyle.Items.Count - 1);
            }
            finally { syncing = false; }
        }

        private void TypeChosen()
        {
            FillStyles(false);
            // When the type has any styles, the first one is selected silently and then applied
            // once through StyleChosen. When it has none, the settings are only refreshed.
            if (cStyle.Items.Count > 1)
            {
                syncing = true;
                cStyle.SelectedIndex = 1;
                syncing = false;
                StyleChosen();
            }
            else Changed();
        }

        private void StyleChosen()
        {
            // Custom, or no selection, keeps the user's settings and only refreshes.
            if (cStyle.SelectedIndex <= 0) { Changed(); return; }
            FacadeParameters sel;
            if (presets.TryGetValue((string)cStyle.SelectedItem, out sel))
            {
                var cur = Read();
                // The preset is cloned so that setting these fields never changes the shared entry
                // in presets.
                var p = sel.Clone();
                p.Offset = 0;
                p.Side = cur.Side;
                p.AvoidText = cur.AvoidText;
                // Drawn closing lines survive a style change: the lines are copied, and the curve
                // settings are taken from the current values.
                if (AnyLineDrawn())
                {
                    p.CurveOn = chkCurve.Checked;
                    p.Lines = ClosingLines.Copy(lines);
                    p.CurveKind = cur.CurveKind;
                    p.CurvePts = cur.CurvePts;
                    p.CurveWidth = cur.CurveWidth;
                    p.CurveFloor = cur.CurveFloor;
                }
                // A preset with no material keeps the current one.
                if (string.IsNullOrEmpty(p.Material)) p.Material = cur.Material;
                if ((p.Pattern == PatternType.Image || p.Type == FacadeType.Picture) && string.IsNullOrEmpty(p.PatternImage) && patImg.Length > 0)
                    p.PatternImage = patImg;                      // the picture keeps its place through every style
                LoadP(p);
            }
        }
    }
}
