using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using WinForms = System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        // ---------------- lines: add / pick / duplicate / remove, stacked on the picture ----------------
        // refill the list of lines (only when its labels changed) and select the current one
        private void RefreshLineList()
        {
            // cLine is null until the controls are built.
            if (cLine == null)
                return;
            // syncing is raised so that rebuilding Items and setting SelectedIndex cannot re-enter
            // SyncLines, which returns while it is set. The old value is put back rather than
            // false, so a caller that already holds the guard keeps it.
            bool syncWas = syncing;
            syncing = true;
            try
            {
                var labels = new List<string>();
                for (int i = 0; i < lines.Count; i++)
                    labels.Add(ClosingLines.Label(lines[i], i));
                // The combo is refilled only when a label differs, so a plain refresh does not
                // clear and reload it. Reloading would reset its selection and flicker.
                bool same = cLine.Items.Count == labels.Count;
                for (int i = 0; same && i < labels.Count; i++)
                    if ((string)cLine.Items[i] != labels[i])
                        same = false;
                if (!same)
                {
                    cLine.BeginUpdate();
                    cLine.Items.Clear();
                    cLine.Items.AddRange(labels.ToArray());
                    cLine.EndUpdate();
                }
                if (cLine.SelectedIndex != curLine)
                    cLine.SelectedIndex = curLine;
            }
            finally
            {
                syncing = syncWas;
            }
        }

        // the "Lines" list changed: store the current line and show the chosen one
        private void SyncLines()
        {
            if (cLine == null || syncing)
                return;
            // A real pick of another line stores the old line's edits before curLine moves.
            // Without that they would be lost or written into the newly chosen line.
            if (cLine.SelectedIndex >= 0 && cLine.SelectedIndex != curLine && cLine.SelectedIndex < lines.Count)
            {
                StoreLine();
                curLine = cLine.SelectedIndex;
                drawingCurve = false;
                SetAdding(false);
                ShowLine();
            }
            else
            {
                // The same line was chosen, or the index is out of range: the edits are stored and
                // the list and node boxes redrawn, with no switch.
                StoreLine();
                RefreshLineList();
                UpdateNodeBoxes();
            }
        }

        // a new line: one more to draw (same kind, width and floor as the current one),
        // then draw it on the preview like the first
        private void AddLine()
        {
            // The current edits are stored first, so the new line copies the kind, width and floor
            // as they are now. Its points start empty and StartCurve takes the next clicks.
            StoreLine();
            var prev = lines[curLine];
            lines.Add(
                new ClosingLine
                {
                    Kind = prev.Kind,
                    Width = prev.Width,
                    Floor = prev.Floor,
                }
            );
            curLine = lines.Count - 1;
            ShowLine();
            StartCurve();
        }

        // duplicate the current line
        private void DuplicateLine()
        {
            StoreLine();
            var copy = lines[curLine].Copy();
            // For example, wallL 20 shifts the copy by 1.2, while wallL 5 would give 0.3, which is
            // raised to 0.5.
            copy.MoveX += Math.Max(0.5, wallL * 0.06); // a small shift so the copy is seen
            // The copy goes right after its original and becomes the line being edited.
            lines.Insert(curLine + 1, copy);
            curLine++;
            ShowLine();
            Changed();
        }

        // point the editor at another line on the picture, as a click on the preview does
        private void PickLine(int i)
        {
            // Picking the current line again does nothing, so its drawing state is not stored and
            // reshown.
            if (i < 0 || i >= lines.Count || i == curLine)
                return;
            StoreLine();
            curLine = i;
            drawingCurve = false;
            freehandDown = false;
            SetAdding(false);
            ShowLine();
            Preview.Invalidate();
            RefreshBar();
        }

        // the other line under the cursor - a click there edits that one
        private int OtherLineAt(Point m, double px)
        {
            // pvSc <= 0 means the preview has no scale yet. The first other line in list order
            // wins, and the current line is skipped so a click on it stays with it.
            if (!CurveActive || pvSc <= 0)
                return -1;
            for (int i = 0; i < lines.Count; i++)
                if (i != curLine && NearLine(m, px, i))
                    return i;
            return -1;
        }

        // delete the current line. The last one is not gone: it is reset to an empty line of
        // the same kind, width and floor, so the picture is never left without its closing line.
        private void RemoveLine()
        {
            StoreLine();
            if (lines.Count <= 1)
            {
                var prev = lines[0];
                lines[0] = new ClosingLine
                {
                    Kind = prev.Kind,
                    Width = prev.Width,
                    Floor = prev.Floor,
                };
            }
            else
            {
                lines.RemoveAt(curLine);
                curLine = Math.Min(curLine, lines.Count - 1);
            }
            drawingCurve = false;
            SetAdding(false);
            ShowLine();
            Changed();
        }

        // the placement of the current line over the surface picture (its own shape/size,
        // and its position when moved), or null when it sits where it was drawn or is being
        // drawn now - then drawn points are used as they are
        private ClosingLines.Placement PlacementNow()
        {
            if (lines.Count == 0)
                return null;
            // curLine is clamped so an out-of-range index still picks a line.
            var l = lines[Math.Max(0, Math.Min(lines.Count - 1, curLine))];
            // While a line is being drawn there is no placement, so clicked points map straight to
            // surface fractions.
            if (!ClosingLines.Moved(l) || drawingCurve)
                return null;
            var pts = new List<Pt2>(curvePts.Count);
            foreach (var f in curvePts)
                pts.Add(new Pt2(f.X * wallL, f.Y * wallH));
            return ClosingLines.PlacementOf(l, pts);
        }

        // a fraction of the surface as the user sees it (the placement applied)
        private Pt2 Shown(Pt2 frac, Core.ClosingLines.Placement pl)
        {
            // For example, the fraction (0.5, 0.25) on a 10 × 4 wall gives (5, 1), and the
            // placement is then applied.
            var mm = new Pt2(frac.X * wallL, frac.Y * wallH);
            return pl?.Apply(mm) ?? mm;
        }

        // a mouse position back to where it clicks on the curve (a fraction in 0..1), the
        // placement undone
        private Pt2 FromMouse(Point m, Core.ClosingLines.Placement pl)
        {
            // Preview y grows downward, so it is flipped. For example, with pvOx 10, pvOy 300 and
            // pvSc 20, the mouse at (110,100) gives (5,10) in wall units. The result is then
            // divided by the wall size and clamped to 0..1, and 1e-9 keeps a zero wall size from
            // dividing by zero.
            var p = new Pt2((m.X - pvOx) / pvSc, (pvOy - m.Y) / pvSc);
            if (pl != null)
                p = pl.Back(p);
            return new Pt2(
                Math.Max(0, Math.Min(1, p.X / Math.Max(1e-9, wallL))),
                Math.Max(0, Math.Min(1, p.Y / Math.Max(1e-9, wallH)))
            );
        }

        // show the selected node's place in its boxes, and move it by the numbers
        private void UpdateNodeBoxes()
        {
            if (nNodeX == null)
                return;
            bool has = selNode >= 0 && selNode < curvePts.Count;
            bool syncWas = syncing;
            syncing = true;
            bool loadWas = Loading; // type, store and redraw, but do not remember
            Loading = true;
            try
            {
                if (has)
                {
                    var f = Shown(curvePts[selNode], PlacementNow());
                    Set(nNodeX, f.X);
                    Set(nNodeY, f.Y);
                }
                // The node boxes are hidden when no node is selected or the curve is off.
                Vis(nNodeX, has && chkCurve.Checked);
                Vis(nNodeY, has && chkCurve.Checked);
            }
            finally
            {
                Loading = loadWas;
                syncing = syncWas;
            }
        }

        private void NodeTyped()
        {
            // The guards stop the boxes writing back while UpdateNodeBoxes fills them, since it
            // raises syncing and Loading. The typed values are in shown wall units.
            if (syncing || Loading || selNode < 0 || selNode >= curvePts.Count)
                return;
            var pl = PlacementNow(); // a moved line: the typed place is where is shown
            var f = new Pt2((double)nNodeX.Value, (double)nNodeY.Value);
            if (pl != null)
                f = pl.Back(f);
            curvePts[selNode] = new Pt2(
                Math.Max(0, Math.Min(1, f.X / Math.Max(1e-9, wallL))),
                Math.Max(0, Math.Min(1, f.Y / Math.Max(1e-9, wallH)))
            );
            Changed();
        }

        // the curve's nodes as plain text ("x,y;x,y;...")
        private string CurveText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in curvePts)
            {
                if (sb.Length > 0)
                    sb.Append(';');
                // Invariant culture keeps '.' as the decimal mark, which cannot collide with the
                // ',' and ';' separators. "0.####" keeps up to four decimals: 0.123456 gives
                // "0.1235" and 0.5 gives "0.5".
                sb.Append(
                        p.X.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                    )
                    .Append(',')
                    .Append(
                        p.Y.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                    );
            }
            return sb.ToString();
        }

        private void StartCurve()
        {
            if (!chkCurve.Checked)
                chkCurve.Checked = true; // a starting point with the line off would be invisible
            SetAdding(false);
            // a new line begins straight - shifted, turned and sized to zero, reaching its
            // ends, with nothing trimmed
            bool syncWas = syncing;
            syncing = true;
            bool loadWas = Loading; // type, store and redraw, but do not remember
            Loading = true;
            try
            {
                Set(nLineX, 0);
                Set(nLineY, 0);
                Set(nLineTurn, 0);
                Set(nLineLen, 100);
                Set(nLineStart, 0);
                Set(nLineEnd, 100);
                chkLineOn.Checked = true; // a drawn line is there to be seen
            }
            finally
            {
                Loading = loadWas;
                syncing = syncWas;
            }
            // Points are cleared after the boxes are reset under the guards, so the reset itself
            // does not store or remember anything.
            curvePts.Clear();
            drawingCurve = true;
            freehandDown = false;
            UpdateCurveHint();
            Changed();
        }

        private void UpdateCurveHint()
        {
            if (curveHint == null)
                return;
            // Kind indices follow the bar's draw buttons: 0 line, 1 polyline, 2 spline, 3 arcs, 4
            // freehand.
            int k = cCurveKind != null ? cCurveKind.SelectedIndex : 2; // spline
            if (drawingCurve)
            {
                curveHint.Text =
                    k == 4
                        ? Loc.T("Press and drag on the preview to draw")
                        : k == 3
                            ? Loc.T(
                                "Click 3 points on the preview: start, a point on the arc, end"
                            )
                            : k == 0
                                ? Loc.T(
                                    "Click the start and the end of the line on the preview"
                                )
                                : Loc.T(
                                    "Click points on the preview · double-click or right-click to finish"
                                );
            }
            else if (addingNodes)
            {
                curveHint.Text = Loc.T(
                    "Adding nodes: click on the line to add a node (drag it right away) · click away from the line to extend it · right-click or Done to finish"
                );
            }
            else
            {
                curveHint.Text =
                    curvePts.Count >= 2
                        ? "✓  "
                            + curvePts.Count.ToString()
                            + " "
                            + Loc.T("nodes")
                            + " · "
                            + Loc.T(
                                "drag a node to move it · drag the line to move it all, Ctrl + drag to turn it · Add nodes (or double-click the line) adds one · Delete removes the selected node (or the line) · Ctrl+Z / Ctrl+Y"
                            )
                        : Loc.T("No line yet: press Draw on the preview");
            }
        }

        private void AddCurvePoint(Point m, double minStep)
        {
            if (pvSc <= 0)
                return;
            var p = FromMouse(m, PlacementNow());
            double nx = p.X,
                ny = p.Y;
            if (curvePts.Count > 0)
            {
                var last = curvePts[curvePts.Count - 1];
                // minStep is in surface fractions. A point is skipped only when it is within
                // minStep of the last one on both axes.
                if (Math.Abs(last.X - nx) < minStep && Math.Abs(last.Y - ny) < minStep)
                    return;
            }
            curvePts.Add(new Pt2(nx, ny));
            // Thinning keeps the first point, the last point and every even index. For example,
            // 401 points become indices 0, 2, ..., 400, which is 201 points, so a long freehand
            // stroke stays about 200 to 400 points.
            if (curvePts.Count > 400) // keep the point count bounded while drawing
            {
                var thin = new List<Pt2>(curvePts.Count / 2 + 2);
                for (int i = 0; i < curvePts.Count; i++)
                    if (i == 0 || i == curvePts.Count - 1 || i % 2 == 0)
                        thin.Add(curvePts[i]);
                curvePts.Clear();
                curvePts.AddRange(thin);
            }
            UpdateCurveHint();
            Changed();
        }

        private int NodeAt(Point m)
        {
            if (!CurveActive || curvePts.Count == 0 || pvSc <= 0)
                return -1;
            int best = -1;
            // 81 is 9 pixels squared, so a node is hit only within 9 px of the cursor. The nearest
            // node wins, and on a tie the lower index stays.
            double bd = 81d;
            var pl = PlacementNow();
            for (int i = 0; i < curvePts.Count; i++)
            {
                var f = Shown(curvePts[i], pl);
                double cx = pvOx + f.X * pvSc,
                    cy = pvOy - f.Y * pvSc;
                double dd = (cx - m.X) * (cx - m.X) + (cy - m.Y) * (cy - m.Y);
                if (dd < bd)
                {
                    bd = dd;
                    best = i;
                }
            }
            return best;
        }

        // put a new node into the curve where the click is: between the two ends of
        // the bit that was clicked, on the curve itself
        private int InsertNode(Point m, bool anywhere = false)
        {
            if (!CurveActive || curvePts.Count < 2 || pvSc <= 0)
                return -1;
            var pl = PlacementNow();
            var pmm = FromMouse(m, pl);
            double x = pmm.X,
                y = pmm.Y;
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 1; i < curvePts.Count; i++)
            {
                var p = curvePts[i - 1];
                double ax = p.X * wallL,
                    ay = p.Y * wallH;
                var q = curvePts[i];
                double bx = q.X * wallL,
                    by = q.Y * wallH;
                // Distances are measured in wall units, not fractions, so on a wall that is not
                // square a click is judged by its real distance.
                double x0 = x * wallL,
                    y0 = y * wallH;
                double dx = bx - ax,
                    dy = by - ay,
                    len2 = dx * dx + dy * dy;
                // t is the click projected onto this segment and clamped to its ends. A
                // zero-length segment uses its start point.
                double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x0 - ax) * dx + (y0 - ay) * dy) / len2));
                double ex = ax + dx * t - x0,
                    ey = ay + dy * t - y0,
                    dd = ex * ex + ey * ey;
                if (dd < bd)
                {
                    bd = dd;
                    // Inserting at i puts the new node between i-1 and i. The node goes where the
                    // click is.
                    best = i;
                }
            }
            if (best < 0)
                return -1;
            // Math.Sqrt(bd) is in wall units, and times pvSc it becomes pixels. A click more than
            // 30 px from every segment is not on the curve.
            if (Math.Sqrt(bd) * pvSc > 30) // not near the curve: must pick one of its ends
            {
                if (!anywhere)
                    return -1;
                var first = curvePts[0];
                var last = curvePts[curvePts.Count - 1];
                double sd =
                        Math.Pow((first.X - x) * wallL, 2) + Math.Pow((first.Y - y) * wallH, 2),
                    ed =
                        Math.Pow((last.X - x) * wallL, 2) + Math.Pow((last.Y - y) * wallH, 2);
                // Index 0 puts the node before the first point, and curvePts.Count appends it
                // after the last.
                best = sd < ed ? 0 : curvePts.Count; // extend at the nearer end
            }
            // a straight line becomes a polyline, arcs become a spline, to take the new node
            int wasKind = cCurveKind.SelectedIndex;
            if (wasKind == 0 || wasKind == 3)
            {
                syncing = true;
                try
                {
                    cCurveKind.SelectedIndex = wasKind == 0 ? 1 : 2;
                }
                finally
                {
                    syncing = false;
                }
            }
            curvePts.Insert(best, new Pt2(x, y));
            UpdateCurveHint();
            Changed();
            return best;
        }

        // the line tools on the view bar: select, the five kinds of line to draw, a new line,
        // add / delete nodes, delete the line, and which line is being edited
        protected override void AddBarTools(ViewBar bar)
        {
            // Every line tool is shown only while the curve section is visible.
            Func<bool> shown = () => secCurve != null && secCurve.Visible;
            bar.Add(
                "select",
                "Select: click a node to pick it (drag it, type its place, Delete removes it), drag a line to move it, Ctrl + drag to turn it",
                () =>
                {
                    if (drawingCurve)
                    {
                        drawingCurve = false;
                        freehandDown = false;
                        ShowLine();
                    }
                    SetAdding(false);
                    UpdateCurveHint();
                    Preview.Invalidate();
                    RefreshBar();
                },
                () => !drawingCurve && !addingNodes,
                shown
            );
            // Line, Polyline, Spline, Arcs, Freehand: each button draws its kind of line,
            // in the same order as the kind combo lists them
            string[] draws =
            {
                "line",
                "polyline",
                "spline",
                "arcs",
                "freehand",
            };
            string[] drawTips =
            {
                "Draw a straight line: click its two ends (the lines drawn already stay)",
                "Draw a polyline: click points, double-click or right-click to finish (the lines drawn already stay)",
                "Draw a smooth curve (spline): click points, double-click or right-click to finish (the lines drawn already stay)",
                "Draw an arc: its start, a point on it, its end (the lines drawn already stay)",
                "Draw freehand: hold the button and draw (the lines drawn already stay)",
            };
            for (int i = 0; i < draws.Length; i++)
            {
                // k is copied so each button's handler keeps its own kind index.
                int k = i;
                bar.Add(
                    draws[i],
                    drawTips[i],
                    () =>
                    { // adding a line keeps the drawn ones; editing the first draws over
                        // With a finished curve a draw button adds a new line. Otherwise it
                        // restarts the current one.
                        if (curvePts.Count >= 2 && !drawingCurve)
                            AddLine();
                        else
                            StartCurve();
                        bool syncWas = syncing;
                        syncing = true;
                        try
                        {
                            // The kind is set under syncing so the combo's change handling does
                            // not run. StoreLine then records the new kind.
                            cCurveKind.SelectedIndex = k;
                        }
                        finally
                        {
                            syncing = syncWas;
                        }
                        StoreLine();
                        RefreshLineList();
                        UpdateCurveHint();
                        Preview.Invalidate();
                        Changed();
                    },
                    () => drawingCurve && cCurveKind.SelectedIndex == k,
                    shown
                );
            }
            bar.Add(
                "newline",
                "New line: one more line beside the ones drawn, of any shape (pick it with the shape buttons) · click a line to edit it",
                () =>
                {
                    if (curvePts.Count >= 2 && !drawingCurve)
                        AddLine();
                    else
                        StartCurve();
                    Preview.Invalidate();
                },
                null,
                shown
            );
            bar.AddSeparator(shown);
            bar.Add(
                "addnode",
                "Add nodes: click on the line to add one (drag it at once), away from the line to extend it · right-click to stop",
                ToggleAddNodes,
                () => addingNodes,
                shown
            );
            bar.Add(
                "delnode",
                "Delete the selected node (or press Delete)",
                () =>
                {
                    if (selNode >= 0)
                    {
                        if (DeleteSelected())
                            Changed();
                    }
                },
                null,
                shown
            );
            bar.Add(
                "clear",
                "Delete this line (the other lines stay)",
                () =>
                {
                    RemoveLine();
                    Preview.Invalidate();
                },
                null,
                shown
            );
            // which line is being edited - several can be drawn, one at a time
            bar.AddText(
                "linecount",
                "The line being edited: click for the next one (or click a line on the picture)",
                () => Loc.T("Line") + " " + (curLine + 1) + "/" + lines.Count,
                () => PickLine((curLine + 1) % Math.Max(1, lines.Count)),
                null,
                () => shown() && lines.Count > 1
            );
        }

        // Add nodes: without a curve first draw one, then click on it to put nodes along it
        private void ToggleAddNodes()
        {
            if (curvePts.Count < 2)
            {
                if (curveHint != null)
                    curveHint.Text = Loc.T(
                        "Draw a line first (Draw on the preview), then add nodes to it"
                    );
                return;
            }
            if (!chkCurve.Checked)
                chkCurve.Checked = true;
            drawingCurve = false; // nodes are being added, not drawn
            freehandDown = false;
            SetAdding(!addingNodes);
        }

        private void SetAdding(bool on)
        {
            addingNodes = on;
            // The button and preview may not exist yet, so both are checked for null.
            if (bAddNodes != null)
            {
                bAddNodes.Text = Loc.T(on ? "Done adding nodes" : "Add nodes");
                bAddNodes.Fill = on ? DialogBase.Accent : Color.White;
                bAddNodes.TextColor = on ? Color.White : DialogBase.Ink;
                bAddNodes.Invalidate();
            }
            UpdateCurveHint();
            if (Preview != null)
                Preview.Invalidate();
            RefreshBar();
        }

        private void CurveMouseDown(MouseEventArgs e)
        {
            int kind = cCurveKind.SelectedIndex;
            if (e.Button == MouseButtons.Right)
            {
                FinishCurve(); // right-click stops drawing = double-click's job
                return;
            }
            if (e.Button != MouseButtons.Left)
                return;
            if (kind == 4) // freehand
            {
                curvePts.Clear(); // start from scratch: dragging is the whole drawing
                freehandDown = true;
                AddCurvePoint(e.Location, 0);
                return;
            }
            // The 0.001 step lets two presses on the same spot, as in a double-click, add only one
            // point.
            AddCurvePoint(e.Location, 0.001);
            // A straight line finishes by itself at 2 points and arcs at 3. The other kinds wait
            // for a double-click or right-click.
            if ((kind == 0 && curvePts.Count >= 2)
                || (kind == 3 && curvePts.Count >= 3))
                FinishCurve();
        }

        private void FinishCurve()
        {
            drawingCurve = false;
            freehandDown = false;
            // Only curves of more than 2 points are trimmed, so a two-point line keeps both ends
            // however close they are. Near means within 0.002 of the surface on both axes.
            if (curvePts.Count > 2) // drop a stray duplicate of the last point
            {
                var a = curvePts[curvePts.Count - 1];
                var b = curvePts[curvePts.Count - 2];
                if (Math.Abs(a.X - b.X) < 0.002 && Math.Abs(a.Y - b.Y) < 0.002)
                    curvePts.RemoveAt(curvePts.Count - 1);
            }
            UpdateCurveHint();
            Changed();
        }

        // pick a pattern picture, then make it the surface
        private void LoadPatternImage()
        {
            var p = AskPicture(
                "Pick your image",
                CurType == FacadeType.Picture ? 640 : 220
            );
            if (p == null)
                return;
            patImg = p;
            // For a Picture surface in Pattern mode the motif size is fitted from the picture.
            // Otherwise the pattern switches to the picture entry.
            if (CurType == FacadeType.Picture && ImgMode() == 0)
                FitPictureRepeat();
            else if (cPattern.SelectedIndex != 24) // the picture pattern
                cPattern.SelectedIndex = 24;
            ShowImageInfo();
            OnChanged();
            Changed();
        }

        // pick the motif's own picture (a star, a leaf, a logo): its outline becomes the shape of every piece
        private void LoadShapeImage()
        {
            var mp = AskPicture(
                "Choose the picture of the motif",
                160
            );
            if (mp == null)
                return;
            shpImg = mp;
            Retrace();
        }

        private void Retrace()
        {
            // The limit box is a percent, so 50 becomes 0.5. With no motif picture the traced
            // points are empty.
            shpPts =
                shpImg.Length > 0
                    ? ImagePattern.Trace(
                        shpImg,
                        (double)nShapeThr.Value / 100d,
                        chkShapeLight.Checked
                    )
                    : "";
            int it = Math.Max(0, cShape.SelectedIndex);
            if (it != 134) // the motif picture shape
                cShape.SelectedIndex = 134; // the motif itself; shown even when nothing traced
            ShowImageInfo();
            OnChanged();
            Changed();
        }

        // what the whole-picture tile recognition took
        private string PatternReading()
        {
            var tile = Core.LayoutEngine.PictureTileOf(patImg, chkImgSwap != null && chkImgSwap.Checked);
            if (tile == null)
                return Loc.T(
                    "No clear pattern found in this picture - try one with clearer light and dark parts."
                );
            // Three wordings cover repeats both ways, one way or none. A nonzero Bx is reported as
            // staggered rows.
            string rep =
                tile.RepeatsAcross && tile.RepeatsUp
                    ? Loc.T("Pattern recognised")
                        + ": "
                        + tile.CopiesAcross.ToString()
                        + " × "
                        + tile.CopiesUp.ToString()
                        + " "
                        + Loc.T("repeats in the picture")
                        + (Math.Abs(tile.Bx) > 1e-6 ? " (" + Loc.T("staggered rows") + ")" : "")
                    : tile.RepeatsAcross || tile.RepeatsUp
                        ? Loc.T("Pattern recognised")
                            + ": "
                            + Math.Max(tile.CopiesAcross, tile.CopiesUp).ToString()
                            + " "
                            + Loc.T("repeats in one direction")
                        : Loc.T("One motif recognised: it is repeated as a pattern");
            return rep
                + ", "
                + tile.Openings.Count.ToString()
                + " "
                + Loc.T("openings in each")
                + ". "
                + Loc.T((tile.DarkPlate ? "Dark" : "Light") + " = the plate, the rest is cut out.");
        }

        // size the motif from the picture's own repeat - a pattern drawing then looks
        // almost like the picture it was taken from
        private void FitPictureRepeat()
        {
            var tile = Core.LayoutEngine.PictureTileOf(
                patImg,
                chkImgSwap.Checked
            );
            if (tile != null)
            {
                double envW = chkOneScreen.Checked ? wallL : (double)nCellW.Value,
                    envH = chkOneScreen.Checked ? wallH : (double)nCellH.Value;
                // With two or more copies across, one motif spans its share of the width: for
                // example, a 6-wide screen with 4 copies gives 1.5. Otherwise it is 0.9 ×
                // min(envW, envH / By), with By floored at 0.05: envW 2, envH 3 and By 1.5 give
                // 1.8.
                double w =
                    tile.CopiesAcross >= 2
                        ? envW / tile.CopiesAcross
                        : 0.9 * Math.Min(envW, envH / Math.Max(0.05, tile.By));
                // The size is rounded to 3 decimals and kept within 0.05..3.
                Set(nMotifSize, Math.Max(0.05, Math.Min(3.0, Math.Round(w, 3))));
            }
        }

        // the picture's mode, as its editor's "Your picture:" combo wears it:
        // 0 "Pattern" (repeated), 1 "Exact" (reproduced as it is), 2 "As it is" (3D relief)
        private int ImgMode() => cImgMode != null ? Math.Max(0, cImgMode.SelectedIndex) : 1;

        // the editor's "Your picture:" combo chose a mode: pick the matching style, and
        // fit the motif size from the picture for Pattern
        private void ImgModeChosen()
        {
            string want = ImgMode() == 0 ? "Your picture · Pattern (recognised and repeated)"
                : ImgMode() == 1 ? "Your picture · Exact (traced as it is)"
                                 : "Your picture · As it is (3D relief)";
            // IndexOf gives -1 when the style is not listed, and then the style is left as it is.
            int s = cStyle.Items.IndexOf(want);
            if (s > 0)
                cStyle.SelectedIndex = s;
            if (ImgMode() == 0 && patImg.Length > 0)
                FitPictureRepeat(); // fit size from the picture itself
            ShowImageInfo();
            Changed();
        }

        private void ShowImageInfo()
        {
            if (lblImg == null)
                return;
            var r = ImagePattern.Decode(patImg);
            lblImg.Text =
                r == null
                    ? Loc.T(
                        "Load any picture (a photo, a drawing, a logo): its dark parts become the big pieces / openings."
                    )
                    : Loc.T("Picture loaded")
                        + " ("
                        + r.W.ToString()
                        + " × "
                        + r.H.ToString()
                        + "). "
                        + Loc.T("Dark = big pieces; 'Invert' swaps it.");
            // the second line: what was read from the picture and what it looks like now
            if (lblPic != null)
                lblPic.Text =
                    r == null
                        ? Loc.T(
                            ImgMode() == 0
                                ? "Pick a picture of a pattern (PNG, JPG, BMP): Pelvatra recognises its repeat and its openings and cuts it as a screen - every screen setting works on it."
                                : "Pick a pattern drawing, a logo or a photo (PNG, JPG, BMP). It goes on the surface exactly as it is - you shape it below."
                        )
                        : ImgMode() == 0
                            ? "✓  " + PatternReading()
                            : "✓  "
                                + Loc.T("Your picture")
                                + " ("
                                + r.W.ToString()
                                + " × "
                                + r.H.ToString()
                                + " px) "
                                + Loc.T(
                                    "is on the surface. Shape it below: piece size, depth, contrast, how it fits."
                                );
            // the button changes its own face: pick, or change once a picture is there
            if (bPic != null)
            {
                bPic.Text = Loc.T(r == null ? "Pick your image..." : "Change the image...");
                bPic.Invalidate();
            }
            // An outline needs at least 3 traced points.
            int n = ImagePattern.Points(shpPts).Count;
            lblShp.Text =
                shpImg.Length == 0
                    ? Loc.T(
                        "Load a picture of one motif (a star, a leaf, a logo): its outline becomes the shape of every piece."
                    )
                    : n >= 3
                        ? Loc.T("Motif traced")
                            + " ("
                            + n.ToString()
                            + " "
                            + Loc.T("points")
                            + "). "
                            + Loc.T("Move the limit if the outline is not the one you want.")
                        : Loc.T("No clear shape found: move the dark / light limit.");
        }

        private bool UsesPoint()
        {
            var pt = (PatternType)Math.Max(0, cPattern.SelectedIndex);
            // For BrickWave the answer depends on the brick mode alone.
            if (CurType == FacadeType.BrickWave)
                return cBrickMode.SelectedIndex == 3;
            return pt != 0 && pt != PatternType.Random;
        }

        private void DragTo(Point m)
        {
            if (pvSc <= 0)
                return;
            double px = (m.X - pvOx) / pvSc / wallL,
                py = (pvOy - m.Y) / pvSc / wallH;
            // The attractor is kept as a percent of the wall, clamped to 0..100. For example, a
            // point a quarter of the way along gives 25.
            Set(nAttX, Math.Max(0, Math.Min(1, px)) * 100);
            Set(nAttY, Math.Max(0, Math.Min(1, py)) * 100);
        }

        // ---------- last used settings (remembered between uses of the panel) ----------
        // the style and the drawn lines, in one delimited text (read back by RestoreExtra)
        protected override string ExtraState()
        {
            // The current line is stored first so its unsaved edits are saved too.
            StoreLine();
            // The layout is the style index, then the separator, then the serialized lines.
            // RestoreExtra reads only what follows the first separator.
            return cStyle.SelectedIndex.ToString()
                + "\x1F"
                + SettingsStore.Serialize(new LinesBox { L = lines, Cur = curLine });
        }

        protected override void RestoreExtra(string state)
        {
            // A null state gives sep -1 and an empty points text.
            int sep = state?.IndexOf('\x1F') ?? -1;
            string arcs = sep >= 0 ? state.Substring(sep + 1) : "";
            drawingCurve = false;
            selNode = -1;
            lines.Clear();
            LinesBox box =
                arcs.StartsWith("pelvatra") ? SettingsStore.Deserialize<LinesBox>(arcs) : null;
            if (box != null && box.L != null && box.L.Count > 0)
            {
                lines.AddRange(box.L);
                // The saved Cur is clamped in case it is out of range for the saved list.
                curLine = Math.Max(0, Math.Min(lines.Count - 1, box.Cur));
            }
            else
            {
                lines.Add(
                    new ClosingLine
                    {
                        Kind = Math.Max(0, cCurveKind.SelectedIndex),
                        Pts = arcs,
                        Width = (double)nCurveW.Value,
                        Floor = (double)nCurveF.Value / 100d,
                    }
                );
                curLine = 0;
            }
            ShowLine(); // the line controls show the selected line's stored values
        }

        // Delete key while a curve is being edited: remove the selected node (min 2 points - keeps a
        // shape), or clear the curve entirely. The type combo is untouched.
        protected override bool DeleteSelected()
        {
            // While drawing, Delete throws away the unfinished curve.
            if (drawingCurve)
            {
                drawingCurve = false;
                freehandDown = false;
                curvePts.Clear();
                UpdateCurveHint();
                return true;
            }
            // false is returned only when there is nothing to delete.
            if (curvePts.Count == 0)
                return false;
            // A node is removed only when at least 2 points remain afterwards. With 2 points, or
            // no node selected, the whole curve is cleared.
            if (selNode >= 0 && selNode < curvePts.Count && curvePts.Count > 2)
            {
                curvePts.RemoveAt(selNode);
                selNode = -1;
                UpdateCurveHint();
                return true;
            }
            curvePts.Clear();
            selNode = -1;
            UpdateCurveHint();
            return true;
        }

        // a motif icon already in the cache, or null
        private static Bitmap ReadyMotifIcon(int i)
        {
            // The cache lookup is made under a lock on the cache.
            lock (motifIcons)
                return motifIcons.TryGetValue(i, out var f) ? f : null;
        }
    }
}
