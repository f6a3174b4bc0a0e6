/*
 * Collects the options for a dimensioning run into a DimParameters and previews the result. The
 * constructor builds six sections of controls and fills them from the initial parameters. Read
 * turns the controls back into a fresh DimParameters, and Result keeps the latest one. OnChanged
 * and Draw both run DimModel.Rows on the current scene and the current options: OnChanged uses it
 * for the control visibility and the summary counts, and Draw for a scaled plan of walls, arcs,
 * items and strings. SetPicked swaps in a scene of picked walls and switches to mode 3; the scene
 * property picks which scene every other method reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public class DimDialog : DialogBase
    {
        /// <summary>
        /// Latest options read from the controls. No control edits Group, so it is copied from the
        /// initial parameters and carried over by every later Read.
        /// </summary>
        public DimParameters Result;

        // The scene of the whole active view and, when there is a selection, of the picked
        // walls only.
        DimScene sceneAll;
        /// <summary>
        /// Stays null until SetPicked supplies a scene built from the picked walls.
        /// </summary>
        DimScene scenePicked;
        /// <summary>
        /// Uses the picked scene only when mode index 3 is selected and a picked scene exists.
        /// While cMode is still null during construction, it falls back to the whole view.
        /// </summary>
        DimScene scene { get { return cMode != null && cMode.SelectedIndex == 3 && scenePicked != null ? scenePicked : sceneAll; } }

        CheckBox chkAll;
        ComboBox cMode, cOpen, cType;
        CheckBox chkGridCol, chkSmart;
        CheckBox chkOne, chkInside, chkCurves, chkWallOp;
        CheckBox chkViews;
        /// <summary>
        /// Index 0 is always "Project default", so real dimension type names start at index 1.
        /// </summary>
        readonly List<string> types;
        CheckBox chkB, chkT, chkL, chkR, chkOverall, chkWalls, chkGrids, chkInterior;
        CheckBox chkChain;
        CheckBox chkCurtain, chkStairs, chkTreads, chkGeneric, chkFurniture;
        NumericUpDown nFirst, nGap;
        protected override bool WidePreview { get { return true; } }

        public DimDialog(DimParameters init, DimScene sc, List<string> dimTypes, string title)
            : base(title ?? "Dimensions", "One click: strings around the building and inside the rooms \u00B7 native Revit dimensions you can edit like any other", title == "Edit dimensions" ? "Update" : "Dimension", null)
        {
            // A null scene is replaced with an empty one, so later code always has a scene to
            // read.
            sceneAll = sc ?? new DimScene();
            // Select the walls first in the view, then come back to the dialog.
            SelectBar("Select walls", "", delegate { OnAccept(); DialogResult = System.Windows.Forms.DialogResult.Yes; Close(); });
            SelectStatus(Loc.T("Nothing picked: the whole plan is dimensioned. Pick walls to dimension only them."), false);
            types = new List<string>();
            types.Add("Project default");
            // Type names are appended after the default entry, which keeps index 0 reserved.
            if (dimTypes != null) types.AddRange(dimTypes);
            DimParameters d = init ?? new DimParameters();

            Panel s1 = Section("1 \u00B7 What to dimension");
            // Item order must match the DimMode values, because SelectedIndex is cast straight to
            // DimMode. Index 3, the selected walls, is the mode that scene and SetPicked depend
            // on.
            cMode = Combo(s1, "Dimension", new string[] { "The outside of the building", "The rooms (width and length)", "The outside and the rooms", "The selected walls only" }, true);
            cType = Combo(s1, "Dimension type (line, text, ticks...)", types.ToArray(), true);
            chkAll = Check(s1, "Every floor plan of the project (all levels)");

            Panel s2 = Section("2 \u00B7 Outside strings");
            chkOne = Check(s2, "Only one string per side (instead of openings, walls and overall)");
            chkB = Check(s2, "Bottom side");
            chkT = Check(s2, "Top side");
            chkL = Check(s2, "Left side");
            chkR = Check(s2, "Right side");
            // Item order must match the DimOpenings values, because the index is cast in Read.
            cOpen = Combo(s2, "Doors and windows", new string[] { "Opening edges (width of each one)", "Opening centres", "No openings string" }, true);
            chkWalls = Check(s2, "Walls string");
            chkInterior = Check(s2, "The walls string goes through the inner walls too");
            chkGrids = Check(s2, "Grids string");
            chkOverall = Check(s2, "Overall size");

            Panel s3 = Section("3 \u00B7 Inside, curves and angles");
            chkInside = Check(s3, "Clear sizes inside: every space between two walls, measured once");
            chkWallOp = Check(s3, "Along every inner wall with doors / windows: wall - opening - wall");
            chkCurves = Check(s3, "Curves and circles (radius) and walls at an angle (length)");
            chkViews = Check(s3, "The elevations and sections too (levels, openings, grids)");
            chkGridCol = Check(s3, "Columns and foundations: size and position from the nearest grids");
            chkSmart = Check(s3, "Smart text: values that do not fit are moved, none overlap");

            Panel s4 = Section("4 \u00B7 Rooms");
            chkChain = Check(s4, "Every wall face in the room (not only width and length)");

            Panel s5 = Section("5 \u00B7 Glass, stairs and objects");
            chkCurtain = Check(s5, "Curtain walls: their ends and every panel line");
            chkStairs = Check(s5, "Stairs: flights, landings and the well");
            chkTreads = Check(s5, "Every tread of the stairs");
            chkGeneric = Check(s5, "Generic models as projections (measured like walls)");
            chkFurniture = Check(s5, "Furniture, kitchens, bathrooms, equipment too");

            Panel s6 = Section("6 \u00B7 Spacing (on paper)");
            nFirst = Num(s6, "First string from the building (mm)", 2, 40, 1, 0.5m);
            nGap = Num(s6, "Between strings (mm)", 3, 30, 1, 0.5m);
            Note(s6, Loc.T("Every string is a normal Revit dimension: drag it, change its type, add or remove witness lines, override the text."), 40);

            // The controls are filled from the initial parameters while Loading is set.
            Loading = true;
            cMode.SelectedIndex = (int)d.Mode;
            cOpen.SelectedIndex = (int)d.Openings;
            int ti = types.IndexOf(d.DimType);
            // A missing name gives IndexOf -1, and "Project default" gives 0; both select index 0.
            // An empty DimType therefore maps back to the default.
            cType.SelectedIndex = ti > 0 ? ti : 0;
            chkOne.Checked = d.OneString;
            chkInside.Checked = d.Inside;
            chkCurves.Checked = d.Curves;
            chkWallOp.Checked = d.WallOpenings;
            chkViews.Checked = d.Views;
            chkGridCol.Checked = d.GridColumns;
            chkSmart.Checked = d.SmartText;
            chkB.Checked = d.Bottom;
            chkT.Checked = d.Top;
            chkL.Checked = d.Left;
            chkR.Checked = d.Right;
            chkWalls.Checked = d.RowWalls;
            chkInterior.Checked = d.InteriorWalls;
            chkGrids.Checked = d.RowGrids;
            chkOverall.Checked = d.RowOverall;
            chkChain.Checked = d.RoomChain;
            Set(nFirst, d.FirstOffset);
            Set(nGap, d.RowGap);
            chkAll.Checked = d.AllPlans;
            chkCurtain.Checked = d.Curtain;
            chkStairs.Checked = d.Stairs;
            chkTreads.Checked = d.Treads;
            chkGeneric.Checked = d.Generic;
            chkFurniture.Checked = d.Furniture;
            // Read takes Group from Result, which is still null here and so gives "". The next
            // line restores the initial group.
            Result = Read();
            Result.Group = d.Group;
        }

        /// <summary>
        /// Math.Max turns a SelectedIndex of -1 (nothing selected) into 0. The default type is
        /// stored as an empty DimType.
        /// </summary>
        DimParameters Read()
        {
            return new DimParameters
            {
                Mode = (DimMode)Math.Max(0, cMode.SelectedIndex),
                Openings = (DimOpenings)Math.Max(0, cOpen.SelectedIndex),
                DimType = cType.SelectedIndex > 0 ? (string)cType.SelectedItem : "",
                Bottom = chkB.Checked, Top = chkT.Checked, Left = chkL.Checked, Right = chkR.Checked,
                RowWalls = chkWalls.Checked, InteriorWalls = chkInterior.Checked,
                RowGrids = chkGrids.Checked, RowOverall = chkOverall.Checked,
                RoomChain = chkChain.Checked,
                FirstOffset = (double)nFirst.Value, RowGap = (double)nGap.Value,
                AllPlans = chkAll.Checked,
                Group = Result != null ? Result.Group : "",
                Curtain = chkCurtain.Checked, Stairs = chkStairs.Checked, Treads = chkTreads.Checked,
                Generic = chkGeneric.Checked, Furniture = chkFurniture.Checked,
                OneString = chkOne.Checked, Inside = chkInside.Checked,
                Curves = chkCurves.Checked, WallOpenings = chkWallOp.Checked, Views = chkViews.Checked,
                GridColumns = chkGridCol.Checked, SmartText = chkSmart.Checked
            };
        }

        /// <summary>
        /// Called with a scene made from picked walls and their count. It forces the selected-walls
        /// mode and turns off the all-plans option, since the pick applies to one view.
        /// </summary>
        public void SetPicked(DimScene sc, int walls)
        {
            scenePicked = sc;
            // The previous Loading value is restored rather than cleared, so a caller that already
            // set Loading keeps it. Changed then runs once after both control changes.
            bool old = Loading;
            Loading = true; cMode.SelectedIndex = 3; chkAll.Checked = false; Loading = old;
            SelectStatus("\u2713  " + walls + " " + Loc.T("walls picked"), true);
            Changed();
        }

        /// <summary>
        /// A live preview is only possible when the chosen scene has at least one wall or arc.
        /// </summary>
        protected override bool CanBuildLive() { return scene.Walls.Count > 0 || scene.Arcs.Count > 0; }
        protected override bool OnGo()
        {
            // Same test as CanBuildLive; on failure it shows a message and keeps the dialog open
            // by returning false.
            if (scene.Walls.Count > 0 || scene.Arcs.Count > 0) return true;
            MessageBox.Show(this, Loc.T("There are no walls in this view to dimension."), "Pelvatra");
            return false;
        }
        protected override void OnAccept()
        {
            // The group is saved before Read replaces Result, because Read would otherwise take it
            // from the object being replaced.
            string grp = Result != null ? Result.Group : "";
            Result = Read();
            Result.Group = grp;
        }

        protected override void OnChanged()
        {
            DimMode mode = (DimMode)Math.Max(0, cMode.SelectedIndex);
            // Every mode except Rooms counts as outside, including the selected-walls mode.
            bool outside = mode != DimMode.Rooms;
            bool rooms = mode == DimMode.Rooms || mode == DimMode.Both;
            foreach (Control c in new Control[] { chkOne, chkB, chkT, chkL, chkR, cOpen, chkInside, chkCurves, chkWallOp })
                Vis(c, outside);
            // The walls, grids and overall strings are hidden when a single string per side is
            // chosen. The inner-walls option below also needs the walls string.
            foreach (Control c in new Control[] { chkWalls, chkGrids, chkOverall })
                Vis(c, outside && !chkOne.Checked);
            Vis(chkInterior, outside && !chkOne.Checked && chkWalls.Checked);
            Vis(chkChain, rooms);
            Vis(chkTreads, chkStairs.Checked);
            List<DimRow> strings = DimModel.Rows(scene, Read());
            int dims = 0;
            // A string with n references gives n-1 dimensions, for example 5 references give 4.
            // Math.Max keeps strings with 0 or 1 references from subtracting.
            foreach (DimRow r in strings) dims += Math.Max(0, r.Refs.Count - 1);
            int nStair = scene.Items.FindAll(delegate(DimItem x) { return x.Kind == "Stair"; }).Count;
            int nCurtain = scene.Items.FindAll(delegate(DimItem x) { return x.Kind == "Curtain"; }).Count;
            int nObj = scene.Items.FindAll(delegate(DimItem x) { return x.Kind == "Generic" || x.Kind == "Furniture"; }).Count;
            // Walls flagged as Item are counted as objects too, not only Generic and Furniture
            // items.
            nObj += scene.Walls.FindAll(delegate(DimWall x) { return x.Item; }).Count;
            // Walls that are not items and have a negative Along are counted with the arcs as
            // curved or angled.
            int nCurved = scene.Walls.FindAll(delegate(DimWall x) { return !x.Item && x.Along < 0; }).Count;
            int nCircles = scene.Arcs.Count;
            // Optional counts appear only when non-zero. The curved count also requires the Curves
            // option to be on.
            Info.Text = strings.Count + " " + Loc.T("strings") + "  \u00B7  " + dims + " " + Loc.T("dimensions")
                      + "  \u00B7  " + scene.Walls.Count + " " + Loc.T("walls") + "  \u00B7  " + scene.Rooms.Count + " " + Loc.T("rooms")
                      + (nCurtain > 0 ? "  \u00B7  " + nCurtain + " " + Loc.T("curtain walls") : "")
                      + (nStair > 0 ? "  \u00B7  " + nStair + " " + Loc.T("stairs") : "")
                      + (nObj > 0 ? "  \u00B7  " + nObj + " " + Loc.T("objects") : "")
                      + (Read().Curves && (nCircles + nCurved) > 0 ? "  \u00B7  " + (nCircles + nCurved) + " " + Loc.T("curved / angled walls") : "");
        }

        protected override void Draw(Graphics g, int w, int h)
        {
            using (SolidBrush bak = new SolidBrush(Color.FromArgb(250, 250, 248))) g.FillRectangle(bak, 0, 0, w, h);
            // The background is always painted; with no walls and no arcs nothing else is drawn.
            if (scene.Walls.Count == 0 && scene.Arcs.Count == 0) return;
            DimParameters p = Read();
            List<DimRow> strings = DimModel.Rows(scene, p);

            // The box covers walls, sampled arc points and the string lines, so strings offset
            // away from the building still fit in the preview.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            Action<double, double> box = delegate(double x, double y)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            };
            foreach (DimWall q in scene.Walls) { box(q.Ax, q.Ay); box(q.Bx, q.By); }
            foreach (double[] a in scene.Arcs)
                for (int i = 0; i <= 8; i++)
                {
                    // From the cos/sin use, a[0] and a[1] are the centre, a[2] the radius, a[3]
                    // the start angle and a[4] the sweep. Nine points sample each arc for the box.
                    double t = a[3] + a[4] * i / 8.0;
                    box(a[0] + a[2] * Math.Cos(t), a[1] + a[2] * Math.Sin(t));
                }
            foreach (DimRow r in strings)
            {
                // Axis 0 strings run along x at y = Line, and axis 1 strings run along y at x =
                // Line.
                if (r.Axis == 0) { box(r.A, r.Line); box(r.B, r.Line); }
                else { box(r.Line, r.A); box(r.Line, r.B); }
            }
            double pad = 28;
            // One scale keeps proportions. For example, w=600, h=400 and an extent of 20×10 give
            // min(544/20, 344/10) = 27.2 px per unit. The 0.001 floor avoids dividing by zero for
            // a flat extent.
            double sc = Math.Min((w - 2 * pad) / Math.Max(0.001, maxX - minX), (h - 2 * pad) / Math.Max(0.001, maxY - minY));
            Func<double, double, PointF> P = delegate(double x, double y)
            {
                // The leftover space is split to centre the drawing, and y is flipped so that
                // model y grows upward on screen.
                return new PointF((float)(pad + (x - minX) * sc + (w - 2 * pad - (maxX - minX) * sc) / 2),
                                  (float)(h - pad - (y - minY) * sc - (h - 2 * pad - (maxY - minY) * sc) / 2));
            };

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush br = new SolidBrush(Color.FromArgb(236, 240, 233)))
                foreach (DimRoom rm in scene.Rooms)
                {
                    // Loops with fewer than 3 points cannot form a polygon.
                    if (rm.Loop.Count < 3) continue;
                    PointF[] pts = new PointF[rm.Loop.Count];
                    for (int i = 0; i < pts.Length; i++) pts[i] = P(rm.Loop[i].X, rm.Loop[i].Y);
                    g.FillPolygon(br, pts);
                }
            // Walls: filled bands.
            using (SolidBrush wb = new SolidBrush(Color.FromArgb(70, 70, 70)))
            using (SolidBrush ib = new SolidBrush(Color.FromArgb(150, 120, 90)))
                foreach (DimWall wl in scene.Walls)
                {
                    // Item walls are drawn only when generic models are enabled, in a brown fill;
                    // other walls are drawn dark.
                    if (wl.Item && !p.Generic) continue;
                    double dx = wl.Bx - wl.Ax, dy = wl.By - wl.Ay, len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-6) continue;
                    // The normal is scaled to half the thickness. A wall along x with Thick 0.3
                    // gives nx=0 and ny=0.15, a band 0.15 on each side.
                    double nx = -dy / len * wl.Thick / 2, ny = dx / len * wl.Thick / 2;
                    g.FillPolygon(wl.Item ? ib : wb,
                        new PointF[] { P(wl.Ax + nx, wl.Ay + ny), P(wl.Bx + nx, wl.By + ny), P(wl.Bx - nx, wl.By - ny), P(wl.Ax - nx, wl.Ay - ny) });
                }
            foreach (double[] a in scene.Arcs)
            {
                // The pen width follows a[5] at the preview scale, but never thinner than 2 px.
                using (Pen ap = new Pen(Color.FromArgb(70, 70, 70), (float)Math.Max(2, a[5] * sc)))
                {
                    int seg = 40; PointF[] pts = new PointF[seg + 1];
                    for (int i = 0; i <= seg; i++)
                    {
                        double t = a[3] + a[4] * i / seg;
                        pts[i] = P(a[0] + a[2] * Math.Cos(t), a[1] + a[2] * Math.Sin(t));
                    }
                    g.DrawLines(ap, pts);
                }
            }
            using (Pen fp = new Pen(Color.FromArgb(120, 110, 150), 1.2f), sp = new Pen(Color.FromArgb(60, 150, 210), 3f))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(60, 150, 140, 200)))
                foreach (DimItem it in scene.Items)
                {
                    // Curtain items are drawn as a blue line from (X0,Y0) to (X1,Y1), not as a
                    // box.
                    if (it.Kind == "Curtain")
                    {
                        PointF c0 = P(it.X0, it.Y0), c1 = P(it.X1, it.Y1);
                        g.DrawLine(sp, c0, c1);
                        continue;
                    }
                    // Boxes with zero or negative width or height are skipped.
                    if (it.X1 <= it.X0 || it.Y1 <= it.Y0) continue;
                    // Because y is flipped, the corners are normalised with min/max before
                    // building the rectangle.
                    PointF a = P(it.X0, it.Y1), b = P(it.X1, it.Y0);
                    RectangleF rect = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                    g.FillRectangle(tb, rect);
                    g.DrawRectangle(fp, rect.X, rect.Y, rect.Width, rect.Height);
                    if (it.Kind == "Stair")
                        foreach (DimRef u in it.Faces)
                            if (u.Kind == "Tread")
                            {
                                // An axis 0 tread is a vertical line at x = C from Lo to Hi;
                                // otherwise it is a horizontal line at y = C.
                                if (u.Axis == 0) g.DrawLine(fp, P(u.C, u.Lo), P(u.C, u.Hi));
                                else g.DrawLine(fp, P(u.Lo, u.C), P(u.Hi, u.C));
                            }
                }
            // Door and window openings, hollowing the walls they cut.
            using (Pen op = new Pen(Color.FromArgb(250, 250, 248), 3f))
                foreach (DimRef q in scene.Refs)
                    if (q.Kind == "OpenC" && q.Wall >= 0)
                    {
                        // The opening centre is drawn across the wall in the background colour, at
                        // the wall's At coordinate.
                        DimWall wl = scene.Walls[q.Wall];
                        // The half width defaults to 0.45. It is replaced by the distance to an
                        // OpenR reference on the same wall within 3 units; the last match wins.
                        double half = 0.45;
                        foreach (DimRef o in scene.Refs)
                            if (o.Wall == q.Wall && o.Kind == "OpenR" && Math.Abs(o.C - q.C) < 3)
                                half = Math.Abs(o.C - q.C);
                        if (q.Axis == 0) g.DrawLine(op, P(q.C - half, wl.At), P(q.C + half, wl.At));
                        else g.DrawLine(op, P(wl.At, q.C - half), P(wl.At, q.C + half));
                    }
            Color col = Color.FromArgb(196, 124, 92);
            using (Pen lp = new Pen(col, 1f), tp = new Pen(col, 1.6f))
            using (Font f = new Font("Segoe UI", 7f))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(90, 60, 40)))
                foreach (DimRow r in strings)
                {
                    // The string line spans A to B along its axis, at the Line offset.
                    PointF p1 = r.Axis == 0 ? P(r.A, r.Line) : P(r.Line, r.A);
                    PointF p2 = r.Axis == 0 ? P(r.B, r.Line) : P(r.Line, r.B);
                    g.DrawLine(lp, p1, p2);
                    for (int i = 0; i < r.Refs.Count; i++)
                    {
                        PointF tp0 = r.Axis == 0 ? P(r.Refs[i].C, r.Line) : P(r.Line, r.Refs[i].C);
                        // Each reference gets a short 45° tick, 3 px each way from its point.
                        g.DrawLine(tp, tp0.X - 3, tp0.Y + 3, tp0.X + 3, tp0.Y - 3);
                        if (i == 0) continue;
                        double v = r.Refs[i].C - r.Refs[i - 1].C;
                        PointF mid = r.Axis == 0 ? P((r.Refs[i].C + r.Refs[i - 1].C) / 2, r.Line) : P(r.Line, (r.Refs[i].C + r.Refs[i - 1].C) / 2);
                        // The label is the gap between neighbouring references times 1000, rounded
                        // to a whole number. For example, 1.2 gives "1200".
                        string m = (v * 1000).ToString("0");
                        SizeF sz = g.MeasureString(m, f);
                        // A label wider than its segment plus 4 px is skipped rather than allowed
                        // to overlap.
                        if (sz.Width > Math.Abs(v * sc) + 4) continue;
                        GraphicsState st = g.Save(); g.TranslateTransform(mid.X, mid.Y);
                        // Labels on vertical strings are rotated to read along the line.
                        // Save/Restore undoes the transform before the next label.
                        if (r.Axis == 1) g.RotateTransform(-90);
                        g.DrawString(m, f, tb, -sz.Width / 2, -sz.Height - 1);
                        g.Restore(st);
                    }
                }
        }
    }
}
