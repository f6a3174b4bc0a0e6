/*
 * Draws the landscape pattern cells in plan, and builds a 3D scene of floor, graded pieces,
 * pattern cells and shape ribbons in which shapes can be grabbed, moved, copied and reshaped. It
 * also saves and restores the dialog's parameters as a serialized string, routes editing keys to
 * the canvas, refreshes the traced picture motif and wires the section toggle. The 3D editing runs
 * as a cycle. Draw stores the rendered scene in last3D and the pieces in pieces3, and Proj and
 * Unproj use that camera. Down3D records the shape's original points and a grab point on a
 * horizontal plane at ground height; Move3D rebuilds the points from those originals each frame;
 * Up3D ends the drag and triggers the rebuild. While drag3 is nonzero, Draw reuses pieces3 and the
 * cached cells instead of recomputing them.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class LandscapeDialog
    {
        /// <summary>
        /// Fills each pattern cell's outer polygon in plan, mapping model points to the screen
        /// through S. Material codes 6 to 11 index surf (6 pave, 7 pave2, 8 joint, 9 lamp, 10 the
        /// fixed glow colour, 11 rise). Codes 3, 4 and 5 give tree, soil and bench. Any other code
        /// uses the void colour for Kind 2 and the cell material otherwise.
        /// </summary>
        private void DrawPattern(Graphics g, Func<Pt2, PointF> S)
        {
            List<LandCell> cells = PatternCells();
            // An empty pattern returns before the parameters are read.
            if (cells.Count == 0) return;
            // The parameters are read only for their materials; each material's colour is paired
            // with a built-in fallback colour.
            LandscapeParameters vis = Read();
            Color mColor = MatColorOf(vis.CellMaterial, Color.FromArgb(200, 196, 188));
            Color vColor = MatColorOf(vis.VoidMaterial, Color.FromArgb(70, 130, 160));
            Color tColor = MatColorOf(vis.TreeMaterial, Color.FromArgb(176, 174, 168));
            Color sColor = MatColorOf(vis.SoilMaterial, Color.FromArgb(122, 96, 70));
            Color bColor = MatColorOf(vis.BenchMaterial, Color.FromArgb(172, 124, 80));
            // Indexed by Mat - 6; the fifth entry is a fixed warm colour tied to no material.
            Color[] surf = new Color[] { MatColorOf(vis.PaveMaterial, Color.FromArgb(222, 216, 204)), MatColorOf(vis.PaveMaterial2, Color.FromArgb(70, 70, 74)),
                MatColorOf(vis.PaveJointMaterial, Color.FromArgb(108, 150, 80)), MatColorOf(vis.LampMaterial, Color.FromArgb(58, 60, 62)), Color.FromArgb(255, 236, 170),
                MatColorOf(vis.RiseMaterial, Color.FromArgb(186, 182, 172)) };
            using (Pen edge = new Pen(Color.FromArgb(120, 20, 20, 20), 0.8f))
                foreach (LandCell c in cells)
                {
                    PointF[] p = new PointF[c.Outer.Count];
                    for (int i = 0; i < p.Length; i++) p[i] = S(c.Outer[i]);
                    // A cell with fewer than three points cannot be filled, so it is skipped after
                    // the conversion.
                    if (p.Length < 3) continue;
                    Color col = c.Mat >= 6 && c.Mat <= 11 ? surf[c.Mat - 6] : c.Mat == 3 ? tColor : c.Mat == 4 ? sColor : c.Mat == 5 ? bColor : c.Kind == 2 ? vColor : mColor;
                    // Material cells use 235. Plain Kind 0 cells use 110. Other cells scale with
                    // F: F = 0.5 gives 150 + 45 = 195. Math.Min below caps the value once F passes
                    // about 1.17.
                    int alpha = c.Mat != 0 ? 235 : (c.Kind == 0 ? 110 : 150 + (int)(90 * c.F));
                    if (c.Mat >= 6 && c.Mat <= 8)
                    {   // the surface family (pavement / route / plaza): one finish, its inner outline cut out as a hole
                        // A GraphicsPath fills in alternate mode by default, so the inner polygon
                        // added to the same path comes out as a hole.
                        using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            gp.AddPolygon(p);
                            if (c.Inner != null && c.Inner.Count >= 3) { PointF[] h = new PointF[c.Inner.Count]; for (int i = 0; i < h.Length; i++) h[i] = S(c.Inner[i]); gp.AddPolygon(h); }
                            using (SolidBrush a = new SolidBrush(Color.FromArgb(245, col))) g.FillPath(a, gp);
                            // Above 2500 cells, surface cells are filled without an outline.
                            if (cells.Count < 2500) using (Pen lower = new Pen(Color.FromArgb(70, 20, 20, 20), 0.6f)) g.DrawPath(lower, gp);
                        }
                        // Surface cells skip the shared fill and the edge pen below.
                        continue;
                    }
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(Math.Min(255, alpha), col))) g.FillPolygon(b, p);
                    if (c.Inner != null && c.Kind == 0)       // a bed: its inner outline tinted
                    {
                        PointF[] h = new PointF[c.Inner.Count]; for (int i = 0; i < h.Length; i++) h[i] = S(c.Inner[i]);
                        // The tint is a fixed translucent green; an inner outline with fewer than
                        // three points is converted but not filled.
                        using (SolidBrush s = new SolidBrush(Color.FromArgb(120, 108, 150, 80))) { if (h.Length >= 3) g.FillPolygon(s, h); }
                    }
                    // Every cell that is not a surface cell gets the same thin, translucent dark
                    // edge.
                    g.DrawPolygon(edge, p);
                }
        }
        /// <summary>
        /// Serializes the whole current parameter set; RestoreExtra reads the same format back.
        /// </summary>
        protected override string ExtraState()
        {
            return SettingsStore.Serialize(Read());
        }

        protected override void RestoreExtra(string state)
        {
            // A null result leaves the dialog exactly as it was.
            LandscapeParameters p = SettingsStore.Deserialize<LandscapeParameters>(state);
            if (p == null) return;
            // The previous Loading flag is kept and put back in finally, so an enclosing load
            // keeps its state and a failing step still clears the flag.
            bool l = Loading;
            Loading = true;
            try
            {
                canvas.Shapes.Clear();
                // Shapes are cloned so the canvas does not share objects with the deserialized
                // parameters.
                foreach (SketchShape s in p.Shapes) canvas.Shapes.Add(s.Clone());
                // knownShapes is kept equal to the shape count whenever shapes are replaced or
                // added, as Down3D does for a copy.
                knownShapes = canvas.Shapes.Count;
                basis.Zones.Clear();
                // Zones are rebuilt field by field into basis, which Draw passes to FloorLoops.
                foreach (LandZone z in p.Zones) basis.Zones.Add(new LandZone { Profile = z.Profile, Peak = z.Peak, Edge = z.Edge, Direction = z.Direction, Material = z.Material, Pattern = z.Pattern });
                Set(nGap, p.Gap);
                Set(nSmooth, p.Smooth);
                // Index 0 when AsMass compares equal to false, 1 otherwise.
                cCat.SelectedIndex = p.AsMass == false ? 0 : 1;
                LoadPattern(p);
                LoadExtras(p);
                closeLines.Load(p.CloseOn, p.CloseLines);
            }
            finally { Loading = l; }
            // The restored list may be shorter than the old selection index; -1 clears the
            // selection.
            if (canvas.Selected >= canvas.Shapes.Count) canvas.Selected = -1;
            // piecesKey is cleared here and in Up3D, each time the shapes change.
            piecesKey = null;
            SyncFields();
            canvas.Invalidate();
        }

        protected override bool DeleteSelected()
        {
            // Returns false when nothing is selected, so the caller knows nothing was removed.
            if (canvas.Selected < 0) return false;
            canvas.DeleteSelected();
            return true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only Escape, Enter, Delete and Backspace are intercepted, only while the canvas is
            // visible, and never while a text box or numeric field has focus, so those keys still
            // edit text there. The key is consumed only if canvas.HandleKey accepts it; otherwise
            // normal handling applies.
            if (canvas.Visible && (keyData == Keys.Escape || keyData == Keys.Enter || keyData == Keys.Delete || keyData == Keys.Back)
                && !(ActiveControl is TextBoxBase) && !(ActiveControl is NumericUpDown) && canvas.HandleKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 3D view: floor, graded pieces, pattern cells, the shapes as ribbons on the terrain, then the selection grips.
        protected override void Draw(System.Drawing.Graphics g, int w, int h)
        {
            // With the 3D box unchecked, nothing is drawn.
            if (!chk3D.Checked) return;
            Scene3D sc = new Scene3D();
            // A non-empty floor mesh is used as is. Otherwise each floor loop is turned
            // counter-clockwise (positive signed area) and extruded from -0.3 to 0.
            if (floorMesh != null && floorMesh.F.Count > 0)
                sc.Mesh(floorMesh, Color.FromArgb(150, 150, 146), true);
            else
                foreach (List<Pt2> pp in LandscapeModel.FloorLoops(basis))      // default: every floor closing line
                {
                    List<Pt2> fl = new List<Pt2>(pp); if (SketchModel.SignedArea(fl) < 0) fl.Reverse();
                    sc.Extrude(fl, -0.3, 0, Color.FromArgb(150, 150, 146));
                }
            sc.MarkUnderlay();
            double s3 = (double)nSmooth.Value;
            // During a shape drag the cells and pieces are kept as they were at grab (pieces3), so nothing is rebuilt until the drag ends.
            bool frozen = drag3 > 0 && pieces3 != null;
            // While frozen, a missing cell cache becomes an empty list so no cells are drawn.
            List<LandCell> rc = frozen ? (cellCache ?? new List<LandCell>()) : PatternCells();
            List<LandPiece> P = frozen ? pieces3 : Pieces();
            // Meshes are matched to pieces by index, so they are drawn only when the two counts
            // agree.
            if (meshes != null && meshes.Count == P.Count)
                for (int mi = 0; mi < P.Count; mi++)            // triangulated pieces
                    sc.Mesh(meshes[mi], MatColorOf(P[mi].Zone.Material, Color.FromArgb(108, 150, 80)), false);
            // Any exception while adding cells is swallowed; the faces already added are still
            // rendered.
            try {
                LandscapeParameters p = Read();
                Color mCol = MatColorOf(p.CellMaterial, Color.FromArgb(190, 186, 178)), vCol = MatColorOf(p.VoidMaterial, Color.FromArgb(70, 130, 160)),
                    tCol = MatColorOf(p.TreeMaterial, Color.FromArgb(176, 174, 168)), soCol = MatColorOf(p.SoilMaterial, Color.FromArgb(122, 96, 70)), bCol = MatColorOf(p.BenchMaterial, Color.FromArgb(172, 124, 80));
                Color[] surf = new Color[] { MatColorOf(p.PaveMaterial, Color.FromArgb(222, 216, 204)), MatColorOf(p.PaveMaterial2, Color.FromArgb(70, 70, 74)),
                    MatColorOf(p.PaveJointMaterial, Color.FromArgb(108, 150, 80)), MatColorOf(p.LampMaterial, Color.FromArgb(58, 60, 62)), Color.FromArgb(255, 236, 170),
                    MatColorOf(p.RiseMaterial, Color.FromArgb(186, 182, 172)) };   // pave, pave2, joint, lamp, glow, edge
                // At most 6000 cells are added; the rest are dropped.
                int shown = 0;
                int voidCount = 0; foreach (LandCell c in rc) if (c.Kind == 2) voidCount++;
                // More than 400 water cells counts as many, which switches graded water cells to a
                // single flat face.
                bool bigVoid = voidCount > 400;
                foreach (LandCell c in rc)
                {
                    if (++shown > 6000) break;
                    // Each outline is copied and turned counter-clockwise before faces are built,
                    // without changing the cell itself.
                    List<Pt2> o = new List<Pt2>(c.Outer); if (SketchModel.SignedArea(o) < 0) o.Reverse();
                    // whether the cell lies on a graded (touched) piece
                    bool sub = c.Piece >= 0 && c.Piece < P.Count && !LandscapeModel.Untouched(P[c.Piece]);
                    if (c.Kind == 2 && bigVoid && sub)
                    {   // many water cells on a graded piece: a single face just above the cell's top
                        List<P3> poo = new List<P3>(); foreach (Pt2 q in o) poo.Add(new P3(q.X, q.Y, c.Z1 + 0.03));
                        sc.Face(poo.ToArray(), vCol, true);
                    }
                    else if (c.Kind == 2)
                    {
                        // a water pit: walls from the cell's top down to the water level, the water face at the bottom
                        List<Pt2> topw = c.Inner ?? o; if (SketchModel.SignedArea(topw) < 0) { topw = new List<Pt2>(topw); topw.Reverse(); }
                        // Walls take the cell material when there is an inner outline and a fixed
                        // grey otherwise. Each edge of topw becomes a quad from PitZ up to Z1.
                        Color wallCol = c.Inner != null ? mCol : Color.FromArgb(132, 126, 116);
                        foreach (Pt2[] e in Edges(topw)) sc.Face(new[] { new P3(e[0].X, e[0].Y, c.PitZ), new P3(e[1].X, e[1].Y, c.PitZ), new P3(e[1].X, e[1].Y, c.Z1), new P3(e[0].X, e[0].Y, c.Z1) }, wallCol, true);
                        List<P3> top = new List<P3>(); foreach (Pt2 q in topw) top.Add(new P3(q.X, q.Y, c.PitZ));
                        sc.Face(top.ToArray(), vCol, true);
                    }
                    else
                    {
                        // The same material-to-colour mapping as the plan view, but water never
                        // reaches this branch.
                        Color cc = c.Mat >= 6 && c.Mat <= 11 ? surf[c.Mat - 6] : c.Mat == 3 ? tCol : c.Mat == 4 ? soCol : c.Mat == 5 ? bCol : mCol;
                        if (c.Mat >= 6 && c.Mat <= 8)
                        {   // pavement, route or plaza: one solid, the inner outline marked as a joint just above its top
                            sc.Extrude(o, c.Z0, c.Z1, cc);
                            if (c.Inner != null && c.Inner.Count >= 3)
                            {
                                List<Pt2> hh = new List<Pt2>(c.Inner); if (SketchModel.SignedArea(hh) < 0) hh.Reverse();
                                List<P3> joint = new List<P3>(); foreach (Pt2 q in hh) joint.Add(new P3(q.X, q.Y, c.Z1 + 0.003));
                                // The joint face uses surf[2] and sits 0.003 above the top so it
                                // is not hidden by the top face.
                                sc.Face(joint.ToArray(), surf[2], true);
                            }
                            continue;
                        }
                        // A ring needs the inner and outer outlines to have the same count,
                        // because vertex k of one is paired with vertex k of the other. Cells that
                        // fail this test, or have material 0, become a plain extrusion.
                        if (c.Kind == 0 && c.Inner != null && c.Inner.Count == c.Outer.Count && c.Mat != 0)
                        {
                            List<Pt2> inner = new List<Pt2>(c.Inner); if (SketchModel.SignedArea(inner) < 0) inner.Reverse();
                            List<Pt2> outer = new List<Pt2>(c.Outer); if (SketchModel.SignedArea(outer) < 0) outer.Reverse();
                            int nn = outer.Count;
                            for (int k = 0; k < nn; k++)   // bed: outer and inner walls and a ring on top
                            {
                                Pt2 oa = outer[k], ob = outer[(k + 1) % nn], ia = inner[k], ib = inner[(k + 1) % nn];
                                sc.Face(new[] { new P3(oa.X, oa.Y, c.Z0), new P3(ob.X, ob.Y, c.Z0), new P3(ob.X, ob.Y, c.Z1), new P3(oa.X, oa.Y, c.Z1) }, cc, true);
                                // The inner wall lists ib before ia, the reverse of the outer
                                // wall, so it faces into the hole.
                                sc.Face(new[] { new P3(ib.X, ib.Y, c.Z0), new P3(ia.X, ia.Y, c.Z0), new P3(ia.X, ia.Y, c.Z1), new P3(ib.X, ib.Y, c.Z1) }, cc, true);
                                sc.Face(new[] { new P3(oa.X, oa.Y, c.Z1), new P3(ob.X, ob.Y, c.Z1), new P3(ib.X, ib.Y, c.Z1), new P3(ia.X, ia.Y, c.Z1) }, cc, true);
                            }
                        }
                        else sc.Extrude(o, c.Z0, c.Z1, cc);
                    }
                }
            } catch { }
            // the non-ground shapes as lines just above the terrain; a peak (Use = 1) is drawn thinner and marked
            try { foreach (SketchShape s in canvas.Shapes)
                if (!LandscapeModel.IsGround(s)) { List<Pt2> o = SketchModel.Outline(s, 0.4); if (o.Count < 2) continue; List<P3> o3 = new List<P3>(); foreach (Pt2 q in o) o3.Add(new P3(q.X, q.Y, LandscapeModel.GroundAt(P, s3, q.X, q.Y) + 0.06)); sc.Polyline(o3, UseColor(s), s.Use == 1 ? 1.4f : 1.8f, s.Closed, s.Use == 1); } } catch { }
            // The scene is rendered with the orbit's current azimuth and elevation.
            sc.Render(g, w, h, orbit.Az, orbit.El, false, 36f);
            // The scene, pieces and smoothing are kept for Proj, Unproj, Ground3 and for freezing
            // Draw during a drag.
            last3D = sc; pieces3 = P; smooth3 = s3;
            // the selection and its grips, drawn over the rendered frame with its camera
            try { Overlay3D(g, h); } catch (Exception ex) { Log.Write("landscape 3D grips: " + ex.Message); }
        }

        // World -> screen at elevation z, and back, using the last rendered scene's camera.
        private PointF Proj(double x, double y, double z)
        {
            // Rotates the point by the azimuth about the vertical, then tilts by the elevation.
            // Screen y is -(z·cos el + ry·sin el), scaled by LastK and offset. Example: az 0, el
            // 30, point (0, 2, 1) gives rx 0 and sy -(0.866 + 1) = -1.866. Unlike Unproj, this
            // does not check last3D for null.
            Scene3D v = last3D;
            double az = v.LastAz * Math.PI / 180, el = v.LastEl * Math.PI / 180;
            double ca = Math.Cos(az), sa = Math.Sin(az), ce = Math.Cos(el), se = Math.Sin(el);
            double rx = x * ca - y * sa, ry = x * sa + y * ca;
            // Negated because screen Y grows downward.
            double sy = -(z * ce + ry * se);
            return new PointF((float)(rx * v.LastK + v.LastOX), (float)(sy * v.LastK + v.LastOY));
        }
        private bool Unproj(Point p, double z, out Pt2 w)
        {
            // Inverts Proj for a point known to lie on the horizontal plane at height z. It solves
            // ry from the screen y, then rotates (sx, ry) back by the azimuth.
            w = new Pt2(0, 0);
            Scene3D v = last3D;
            if (v == null || v.LastK <= 0) return false;
            double az = v.LastAz * Math.PI / 180, el = v.LastEl * Math.PI / 180;
            double ca = Math.Cos(az), sa = Math.Sin(az), ce = Math.Cos(el), se = Math.Sin(el);
            if (Math.Abs(se) < 0.05) return false;             // seen edge-on: the plane can't be inverted
            double sx = (p.X - v.LastOX) / v.LastK;
            double ry = -((p.Y - v.LastOY) / v.LastK + z * ce) / se;
            // The rotation by -az, the inverse of Proj's rotation.
            w = new Pt2(sx * ca + ry * sa, -sx * sa + ry * ca);
            return true;
        }
        /// <summary>
        /// Terrain height plus 0.05 under the frozen pieces; 0.05 when nothing has been rendered or
        /// the lookup throws.
        /// </summary>
        private double Ground3(double x, double y)
        { try { return pieces3 == null ? 0.05 : LandscapeModel.GroundAt(pieces3, smooth3, x, y) + 0.05; } catch { return 0.05; } }

        // the selected shape's movable points: a line's endpoints, a circle's centre + its handle on the rim
        private static List<Pt2> Grips(SketchShape s)
        {
            // A circle yields its centre and the point R along +X, and only when P holds at least
            // two values. Other shapes yield each x,y pair of P; a trailing odd value is ignored.
            List<Pt2> g = new List<Pt2>();
            if (s.Kind == SketchKind.Circle) { if (s.P.Length >= 2) { g.Add(new Pt2(s.P[0], s.P[1])); g.Add(new Pt2(s.P[0] + s.R, s.P[1])); } return g; }
            for (int i = 0; i + 1 < s.P.Length; i += 2) g.Add(new Pt2(s.P[i], s.P[i + 1]));
            return g;
        }
        private PointF[] Outline3(SketchShape s)
        {
            // the shape's outline, projected on the terrain
            List<Pt2> o = SketchModel.Outline(s, 0.6); PointF[] a = new PointF[o.Count];
            // Each outline point is lifted to the terrain through Ground3 before it is projected.
            for (int i = 0; i < o.Count; i++) a[i] = Proj(o[i].X, o[i].Y, Ground3(o[i].X, o[i].Y));
            return a;
        }
        private static double SegPx(PointF p, PointF a, PointF b)
        {
            // Pixel distance from p to segment ab, with the projection parameter t clamped to [0,
            // 1]. A zero-length segment measures to a. Example: a (0,0), b (10,0), p (15,3) gives
            // t = 1, so the distance is √(25 + 9) ≈ 5.83.
            double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy; double t = len < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
            double ex = a.X + dx * t - p.X, ey = a.Y + dy * t - p.Y; return Math.Sqrt(ex * ex + ey * ey);
        }
        private int HitShape3(Point p)
        {
            int hit = -1; double best = 7;       // px - the nearest outline within reach wins, later shapes checked first
            for (int k = canvas.Shapes.Count - 1; k >= 0; k--)
            {
                PointF[] a = Outline3(canvas.Shapes[k]); if (a.Length < 2) continue;
                PointF pp = new PointF(p.X, p.Y);
                // Open shapes skip the closing segment from the last point back to the first.
                int n = canvas.Shapes[k].Closed ? a.Length : a.Length - 1;
                for (int i = 0; i < n; i++) { double d = SegPx(pp, a[i], a[(i + 1) % a.Length]); if (d < best) { best = d; hit = k; } }
                // Checked only while no outline has been hit so far; uses the even-odd
                // ray-crossing test, and an inside hit returns at once.
                if (hit < 0 && canvas.Shapes[k].Closed && a.Length >= 3)
                {   // inside the footprint of a closed shape: also a hit
                    bool inside = false; for (int i = 0, j = a.Length - 1; i < a.Length; j = i++)
                        if ((a[i].Y > pp.Y) != (a[j].Y > pp.Y) && pp.X < (a[j].X - a[i].X) * (pp.Y - a[i].Y) / (a[j].Y - a[i].Y) + a[i].X) inside = !inside;
                    if (inside) return k;
                }
            }
            return hit;
        }
        private int HitGrip3(Point p)
        {
            int k = canvas.Selected; if (k < 0 || k >= canvas.Shapes.Count) return -1;
            List<Pt2> gs = Grips(canvas.Shapes[k]);
            // The first grip whose projection lies within a 7-pixel square of the cursor wins.
            for (int i = 0; i < gs.Count; i++) { PointF q = Proj(gs[i].X, gs[i].Y, Ground3(gs[i].X, gs[i].Y)); if (Math.Abs(q.X - p.X) <= 7 && Math.Abs(q.Y - p.Y) <= 7) return i; }
            return -1;
        }
        // editable right in the 3D view: a click grabs the shape under the cursor, dragging MOVES it in plan (the grab point keeps its offset); the handles at
        // its ends reshape it (a line's endpoint, a circle's rim). Ctrl + drag makes a copy. Everything else still orbits.
        private bool Over3D(Point p) { return last3D != null && last3D.LastK > 0 && (HitGrip3(p) >= 0 || HitShape3(p) >= 0); }
        /// <summary>
        /// Closed ground shapes also set selIsland through IslandIndex; every other selection sets
        /// it to -1.
        /// </summary>
        private void Select3D(int k) { canvas.Selected = k; selIsland = k >= 0 && k < canvas.Shapes.Count && canvas.Shapes[k].Closed && LandscapeModel.IsGround(canvas.Shapes[k]) ? IslandIndex(k) : -1; SyncFields(); }
        private bool Down3D(Point p)
        {
            // With no rendered camera, the press is not handled here.
            if (last3D == null || last3D.LastK <= 0) return false;
            int gi = HitGrip3(p);
            if (gi >= 0)
            {
                // drag3 = 1 drags a grip. The grip's ground height becomes the drag plane, and the
                // original points and radius are kept.
                SketchShape s = canvas.Shapes[canvas.Selected]; drag3 = 1; drag3Shape = canvas.Selected; drag3Node = gi;
                Pt2 g = Grips(s)[gi]; drag3Z = Ground3(g.X, g.Y); drag3P0 = (double[])s.P.Clone(); drag3R0 = s.R;
                Unproj(p, drag3Z, out drag3From);
                return true;
            }
            int k = HitShape3(p);
            if (k < 0) return false;                           // not on a shape: the orbit owns it
            if ((Control.ModifierKeys & Keys.Control) != 0)
            {
                // With Ctrl held, a clone is appended and becomes the shape that is dragged; the
                // original stays in place.
                SketchShape copy = canvas.Shapes[k].Clone(); canvas.Shapes.Add(copy); k = canvas.Shapes.Count - 1; knownShapes = canvas.Shapes.Count;
            }
            Select3D(k);
            // drag3 = 2 moves the whole shape, on the plane at the ground height under its first
            // point.
            SketchShape s2 = canvas.Shapes[k]; drag3 = 2; drag3Shape = k; drag3Node = -1;
            Pt2 o = s2.P.Length >= 2 ? new Pt2(s2.P[0], s2.P[1]) : new Pt2(0, 0);
            drag3Z = Ground3(o.X, o.Y);
            drag3P0 = (double[])s2.P.Clone(); drag3R0 = s2.R;
            Unproj(p, drag3Z, out drag3From);
            Redraw();
            return true;
        }
        private void Move3D(Point p)
        {
            // If the dragged shape no longer exists, the drag simply ends.
            if (drag3Shape < 0 || drag3Shape >= canvas.Shapes.Count) { drag3 = 0; return; }
            Pt2 w; if (!Unproj(p, drag3Z, out w)) return;       // off the horizon: hold still this frame
            SketchShape s = canvas.Shapes[drag3Shape];
            // The offset is measured between two points on the same drag plane. Example: a grab at
            // (5,5) and a cursor at (7,4) give dx 2 and dy -1.
            double dx = w.X - drag3From.X, dy = w.Y - drag3From.Y;
            // Each frame starts from the original points, so offsets never accumulate.
            double[] P0 = (double[])drag3P0.Clone();
            if (drag3 == 2)
                for (int i = 0; i + 1 < P0.Length; i += 2) { P0[i] += dx; P0[i + 1] += dy; }
            else if (s.Kind == SketchKind.Circle)
            {
                // Node 0 moves the centre. The rim handle sets R directly to the distance from the
                // original centre to the cursor, never below 0.2.
                if (drag3Node == 0) { P0[0] += dx; P0[1] += dy; }
                else { s.R = Math.Max(0.2, Math.Sqrt((w.X - P0[0]) * (w.X - P0[0]) + (w.Y - P0[1]) * (w.Y - P0[1]))); }
            }
            else { P0[2 * drag3Node] += dx; P0[2 * drag3Node + 1] += dy; }
            // Only the release in Up3D triggers the rebuild; here only the view is redrawn.
            s.P = P0;
            Redraw();
        }
        private void Up3D()
        {
            // Resetting drag3 ends the freeze, so the next Draw rebuilds cells and pieces.
            drag3 = 0;
            // only the release rebuilds and notifies
            NewShapeDefaults(); piecesKey = null; canvas.Invalidate(); Changed();
        }
        private void Overlay3D(Graphics g, int h)
        {
            // The outline gets a 4-pixel dark halo under a 2.2-pixel gold line; each grip is a
            // 9-pixel white square with a gold ring.
            int k = canvas.Selected;
            if (k >= 0 && k < canvas.Shapes.Count)
            {
                SketchShape s = canvas.Shapes[k]; PointF[] a = Outline3(s);
                if (a.Length >= 2)
                    using (Pen halo = new Pen(Color.FromArgb(160, 0, 0, 0), 4))
                    using (Pen gold = new Pen(Gold3, 2.2f))
                    {
                        if (s.Closed && a.Length >= 3) { g.DrawPolygon(halo, a); g.DrawPolygon(gold, a); }
                        else { g.DrawLines(halo, a); g.DrawLines(gold, a); }
                    }
                foreach (Pt2 q in Grips(s))
                {
                    PointF sp = Proj(q.X, q.Y, Ground3(q.X, q.Y));
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(240, 250, 250, 250))) g.FillRectangle(fill, sp.X - 4.5f, sp.Y - 4.5f, 9, 9);
                    using (Pen ring = new Pen(Gold3, 1.8f)) g.DrawRectangle(ring, sp.X - 4.5f, sp.Y - 4.5f, 9, 9);
                }
            }
            // A one-line hint drawn 22 pixels above the bottom edge.
            using (Font f = new Font("Segoe UI", 8.5f))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(190, 230, 226, 214)))
                g.DrawString(Loc.T("Click a shape · drag it to move · Ctrl + drag: a copy · drag its points to reshape · Delete removes it"), f, b, 10, h - 22);
        }
        private void Retrace()
        {
            // The threshold is a percentage divided by 100 (40 gives 0.4); with no picture, the
            // traced points become an empty string.
            shpPts = shpImg.Length > 0 ? ImagePattern.Trace(shpImg, (double)nShapeThr.Value / 100, false) : "";
            // The pattern is switched to Itinerary only when it is not already selected.
            if (cCells.SelectedIndex != (int)ConePattern.Itinerary) cCells.SelectedIndex = (int)ConePattern.Itinerary;
            ImgInfo(); Changed();
        }
        private void ImgInfo()
        {
            // The label may not exist yet, and then nothing is shown.
            if (lblImg == null) return;
            ImagePattern.Raster r = ImagePattern.Decode(patImg);
            // A motif counts as traced when it has at least three points.
            int n = ImagePattern.Points(shpPts).Count;
            lblImg.Text = (r == null ? Loc.T("Your picture: load any image - its dark parts drive the pattern (higher, bigger, deeper).") : Loc.T("Picture loaded") + " (" + r.W + " × " + r.H + ").") + "  " +
                (shpImg.Length == 0 ? Loc.T("Your motif: trace one shape from a picture.") : n >= 3 ? Loc.T("Motif traced") + " (" + n + ")." : Loc.T("No clear motif: move the limit."));
        }

        // The "Show the section (thicknesses)" toggle; the canvas reserves room at its bottom for the section, and toggling zooms to the plan again.
        private void SectionToggleSetup(Panel sec)
        {
            // The toggle starts checked, and ReserveBottom lets the canvas ask SectionReserve for
            // the height to keep free.
            chkSection = ViewCheck(sec, "Show the section (thicknesses)");
            chkSection.Checked = true;
            chkSection.CheckedChanged += new EventHandler(SectionToggled);
            canvas.ReserveBottom = new Func<int>(SectionReserve);
        }
        private void SectionToggled(object sender, EventArgs e)
        {
            // Toggling changes the reserved room, so the plan is zoomed to its extents again.
            canvas.ZoomExtents();
            canvas.Invalidate();
        }
    }
}
