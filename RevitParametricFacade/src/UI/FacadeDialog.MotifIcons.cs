/*
 * Draws the motif, outline and shape previews in owner-drawn combo boxes, and draws a cut-section
 * inset of a facade layout. Motif pictures are rendered from a one-screen layout into 64-pixel
 * bitmaps and cached in the static motifIcons dictionary, whose lock also guards the index queue,
 * the waiter list and the worker flag. At most one background thread drains the queue and asks
 * each registered control to repaint as a picture lands. The motif combo's draw handler uses a
 * cached picture, or draws a dark placeholder and pushes its index to the front of the queue.
 * DrawSectionInset intersects pieces, voids, fins, sculpted fins and plates with one cut line,
 * turns the crossings into along/depth spans tagged with a kind code, and hands them to a
 * SectionInset with measured readings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    public partial class FacadeDialog : DialogBase
    {
        // Draws every motif icon on a background thread so the dialog stays
        // responsive; the boxes are drawn already and fill in as pictures
        // arrive.
        //
        // `first` is moved to the front of the queue, so the box the user is
        // looking at is not waiting on the others. `waiter` is repainted once
        // per finished picture.
        static void WarmMotifIcons(int first, Control waiter) {
            // The lock on motifIcons guards four things together: the cache, iconQueue,
            // iconWaiters and iconWorker, so each of them is read and written only under it.
            lock (motifIcons) {
                // Waiters are held through WeakReference so the static list does not keep a closed
                // dialog's box alive; targets are compared so that a control asking again on every
                // repaint is listed once.
                if (waiter != null) {
                    bool known = false;
                    foreach (WeakReference w in iconWaiters)
                        if (w.Target == waiter) { known = true; break; }
                    if (!known) iconWaiters.Add(new WeakReference(waiter));
                }
                // The full index list is queued on the first call only; later calls just reorder
                // it.
                if (!iconsQueued) {
                    iconsQueued = true;
                    for (int i = 0; i < Core.LayoutEngine.MotifNames.Length; i++)
                        iconQueue.Add(i);
                }
                // Example: a queue of 0,1,2,3 with first = 2 becomes 2,0,1,3. An index taken off
                // the queue but not yet cached is inserted again; the worker's cache check or the
                // dispose at store time handles the repeat.
                if (first >= 0 && !motifIcons.ContainsKey(first)) {
                    iconQueue.Remove(first);
                    iconQueue.Insert(0, first);
                }
                // If a worker is already running, the reordered queue is enough, since the worker
                // reads the head on every turn.
                if (iconWorker || iconQueue.Count == 0) return;
                iconWorker = true;
            }
            try {
                // The second constructor argument, 64 << 20, is the thread's maximum stack size in
                // bytes (64 MiB).
                new System.Threading.Thread(() => {
                    for (;;) {
                        int i;
                        lock (motifIcons) {
                            // The flag is cleared in the same lock that found the queue empty, so
                            // a caller that queues work right after sees iconWorker false and
                            // starts a new thread instead of the work being left behind.
                            if (iconQueue.Count == 0) { iconWorker = false; break; }
                            i = iconQueue[0];
                            iconQueue.RemoveAt(0);
                            // continue goes round the loop and takes the lock again; an index
                            // already cached, for example by MotifIcon on the UI thread, is
                            // skipped.
                            if (motifIcons.ContainsKey(i)) continue;
                        }
                        Bitmap bmp;
                        try {
                            // Drawing runs outside the lock so MotifIcon and WarmMotifIcons on the
                            // UI thread are not held up while a picture renders.
                            bmp = RenderMotifIcon(i, 64);
                        } catch (Exception ex) {
                            // A missing picture is a blank box. The drawing
                            // loop must not die with it.
                            Log.Write("motif picture " + i + ": " + ex.Message);
                            // If even a blank bitmap cannot be made, the worker clears its flag
                            // and stops; a later WarmMotifIcons call can start another.
                            try { bmp = new Bitmap(64, 64); }
                            catch { lock (motifIcons) iconWorker = false; break; }
                        }

                        // Take the waiters out of the lock before repainting
                        // them. BeginInvoke, because a control may only be
                        // touched on the thread that created its handle.
                        var waiters = new List<Control>();
                        lock (motifIcons) {
                            // The picture stored first wins: if MotifIcon stored one for this
                            // index meanwhile, this copy is disposed and the cached bitmap already
                            // handed out stays valid.
                            if (motifIcons.ContainsKey(i)) bmp.Dispose();
                            else motifIcons[i] = bmp;
                            // Collected or disposed targets are pruned on every turn, so entries
                            // from closed dialogs do not accumulate.
                            iconWaiters.RemoveAll(w =>
                                !(w.Target is Control) || ((Control)w.Target).IsDisposed);
                            foreach (WeakReference w in iconWaiters)
                                waiters.Add((Control)w.Target);
                        }
                        foreach (Control w in waiters) {
                            try {
                                // A control without a handle cannot take BeginInvoke and gets no
                                // repaint for this picture; the empty catch swallows an exception
                                // from a handle going away between the check and the call.
                                if (w.IsHandleCreated && !w.IsDisposed)
                                    w.BeginInvoke(new System.Action(() => {
                                        // The disposed check is repeated on the UI thread because
                                        // the control may close before the queued call runs.
                                        if (!w.IsDisposed) w.Invalidate();
                                    }));
                            } catch { }
                        }
                    }
                }, 64 << 20) {
                    // As a background thread it does not keep the process running after the dialog
                    // closes, and the lower priority lets the UI thread go first.
                    IsBackground = true,
                    Name = "Pelvatra motif pictures",
                    Priority = System.Threading.ThreadPriority.BelowNormal,
                }.Start();
            } catch (Exception ex) {
                // The boxes carry their own blanks; the pictures are an extra.
                lock (motifIcons) iconWorker = false;
                // With the flag cleared above, a later WarmMotifIcons call may try to start the
                // thread again.
                Log.Write("motif pictures: " + ex.Message);
            }
        }

        // A cached picture, or one drawn now. If another thread stored one
        // meanwhile, that one is kept and the new one is disposed.
        static Bitmap MotifIcon(int i, int size) {
            // The cache is keyed by index only, so a cached picture is returned whatever size is
            // asked for; pictures from the worker are 64 pixels.
            Bitmap cached;
            lock (motifIcons) if (motifIcons.TryGetValue(i, out cached)) return cached;
            // Rendered on the calling thread outside the lock, so from the dropdown the UI thread
            // waits for this one picture.
            Bitmap b = RenderMotifIcon(i, size);
            lock (motifIcons) {
                Bitmap again;
                // The second lookup makes the first stored bitmap win, as in the worker, and
                // disposes the one just drawn.
                if (motifIcons.TryGetValue(i, out again)) { b.Dispose(); return again; }
                motifIcons[i] = b;
                return b;
            }
        }

        // Draws one motif from a one-screen layout on a dark background.
        static Bitmap RenderMotifIcon(int i, int size) {
            // Created before the try so that a failure in layout or drawing still returns a
            // bitmap, blank or partly drawn.
            Bitmap bmp = new Bitmap(size, size);
            try {
                // The layout is built on a 1 by 1 area below, so piece coordinates in 0..1 are
                // scaled by the icon size.
                FacadeParameters lp = new FacadeParameters {
                    Type = FacadeType.LaserScreen,
                    Motif = (ScreenMotif)i,
                    OneScreen = true, MotifSize = 0.32, BarWidth = 0.035,
                    FrameWidth = 0.05, CornerRound = 0.006,
                    MinSize = 0.2, MaxSize = 1.0,
                    ContactAngle = 67.5,
                };
                // These tweaks match plain motif indices cast to ScreenMotif; if the motif list is
                // reordered, they apply to other motifs.
                if (i == 1 || i == 2 || i == 4) lp.ContactAngle = 60;
                if (i == 2 || i == 4) {
                    lp.MotifSize = 0.6;
                }
                // For these indices the pattern turns diagonal and the motif, bars and minimum
                // size are made smaller together.
                if (i == 29 || i == 30 || i == 27) {
                    lp.Pattern = PatternType.Diagonal;
                    lp.MotifSize = 0.16;
                    lp.BarWidth = 0.02;
                    lp.MinSize = 0.05;
                }
                if (i == 20 || i == 21 || i == 23 || i == 22) {
                    lp.MotifSize = 0.16;
                }
                FacadeLayout lay = Core.LayoutEngine.Build(lp, 1, 1);
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Same colour as the combo's placeholder box, so an arriving picture replaces
                    // it without a visible change of background.
                    g.Clear(Color.FromArgb(40, 44, 52));
                    float s = size;
                    using (SolidBrush cut = new SolidBrush(Color.FromArgb(236, 226, 205))) {
                        foreach (Piece pc in lay.Pieces) {
                            using (System.Drawing.Drawing2D.GraphicsPath path =
                                new System.Drawing.Drawing2D.GraphicsPath(
                                    System.Drawing.Drawing2D.FillMode.Alternate)) {
                                // Y is flipped because model y points up and bitmap y points down;
                                // with size 64, the point (0.25, 0.75) maps to (16, 16).
                                PointF[] outer = pc.Outer.ConvertAll(v =>
                                    new PointF((float)v.X * s, (float)(1 - v.Y) * s))
                                    .ToArray();
                                path.AddPolygon(outer);
                                // Holes are added to the same path; the
                                // alternate fill leaves them open.
                                if (pc.Holes != null) {
                                    foreach (List<Pt2> h in pc.Holes) {
                                        // A ring with fewer than three points cannot form an area
                                        // and is skipped.
                                        if (h.Count < 3) continue;
                                        path.AddPolygon(h.ConvertAll(v =>
                                            new PointF((float)v.X * s,
                                                (float)(1 - v.Y) * s)).ToArray());
                                    }
                                }
                                // Under the alternate (even-odd) rule, points inside the outer
                                // ring and one hole count twice and stay unfilled.
                                g.FillPath(cut, path);
                            }
                        }
                    }
                }
            } catch { /* a fallback blank is still an icon */ }
            return bmp;
        }

        ComboBox MotifCombo(Panel sec, string label = "Motif") {
            string[] names = Core.LayoutEngine.MotifNames;
            ComboBox c = Combo(sec, label, names, true);
            c.DrawMode = DrawMode.OwnerDrawFixed;
            // With an item height of 40, the picture square is 36 pixels (height minus 4) and the
            // text starts 48 pixels in.
            c.ItemHeight = 40;
            c.MaxDropDownItems = 12;
            c.DropDownWidth = 330;
            // Each item shows a picture of the motif before its name.
            c.DrawItem += delegate(object s, DrawItemEventArgs e) {
                e.DrawBackground();
                if (e.Index >= 0) {
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    // Example: bounds height 40 gives pad 36, a square at X+4, Y+2, and text at
                    // X+36+12.
                    int pad = e.Bounds.Height - 4;
                    Rectangle r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 2,
                                                pad, pad);
                    // Dropdown rows call MotifIcon, which draws a missing picture on the spot; the
                    // closed box's edit area uses ReadyMotifIcon, and a null from it leads to the
                    // placeholder below.
                    bool edit = (e.State & DrawItemState.ComboBoxEdit) != 0;
                    Bitmap bmp = edit ? ReadyMotifIcon(e.Index)
                        : MotifIcon(e.Index, 64);
                    // Not ready yet: a flat dark box holds the text in place
                    // and the picture fills in when it arrives.
                    if (bmp != null)
                        e.Graphics.DrawImage(bmp, r);
                    else {
                        using (SolidBrush dark = new SolidBrush(
                                Color.FromArgb(40, 44, 52)))
                            e.Graphics.FillRectangle(dark, r);
                        // Registers this combo as a waiter and moves its index to the front, so
                        // the worker's Invalidate on c repaints the box once the picture is
                        // stored.
                        WarmMotifIcons(e.Index, c);
                    }
                    ItemText(e, Loc.T(Core.LayoutEngine.MotifNames[e.Index]),
                             e.Bounds.X + pad + 12,
                             sel ? SystemColors.HighlightText : Ink);
                }
            };
            // Start drawing the pictures before the box is opened.
            WarmMotifIcons(-1, null);
            return c;
        }

        ComboBox OutlineCombo(Panel sec) {
            // Items are drawn by index, so the index must match the ScreenOutline order used by
            // Outline.
            ComboBox c = Combo(sec, "Panel outline", Core.LayoutEngine.OutlineNames, true);
            c.DrawMode = DrawMode.OwnerDrawFixed;
            c.ItemHeight = 30;
            c.MaxDropDownItems = 10;
            c.DrawItem += delegate(object s, DrawItemEventArgs e) {
                e.DrawBackground();
                if (e.Index >= 0) {
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    Rectangle r = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 3,
                                                e.Bounds.Height - 6,
                                                e.Bounds.Height - 6);
                    // Example: item height 30 gives a 24-pixel square, size 14, and width 14 for
                    // indices 6 to 8 or 24 for the rest; text starts at X+8+14+12.
                    int size = r.Height / 2 + 2;
                    int width = e.Index == 6 || e.Index == 7 || e.Index == 8
                        ? size : r.Height;
                    List<Pt2> o = Core.LayoutEngine.Outline(
                        (ScreenOutline)e.Index, size, width);
                    // Points are placed from the row's bottom-left corner with y subtracted, since
                    // the outline's y points up.
                    PointF[] pts = o.ConvertAll(v => new PointF(
                        e.Bounds.X + 8 + (float)v.X, e.Bounds.Bottom - 3 - (float)v.Y))
                        .ToArray();
                    e.Graphics.SmoothingMode =
                        System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (SolidBrush br = new SolidBrush(RowInk(e))) {
                        // Fewer than three points leaves only the name in the row.
                        if (pts.Length >= 3) e.Graphics.FillPolygon(br, pts);
                    }
                    ItemText(e, Loc.T(Core.LayoutEngine.OutlineNames[e.Index]),
                             e.Bounds.X + 8 + size + 12,
                             sel ? SystemColors.HighlightText : Ink);
                }
            };
            return c;
        }

        ComboBox ShapeCombo(Panel sec) {
            // Items are drawn by index, so ShapeNames must follow the ShapeType order.
            ComboBox c = Combo(sec, "Shape", ShapeNames, true);
            c.DrawMode = DrawMode.OwnerDrawFixed;
            c.ItemHeight = 24;
            c.MaxDropDownItems = 14;
            c.DrawItem += delegate(object s, DrawItemEventArgs e) {
                e.DrawBackground();
                if (e.Index >= 0) {
                    bool sel = (e.State & DrawItemState.Selected) != 0;
                    // The shape itself is drawn in front of its name, since
                    // the name alone is ambiguous between similar stars.
                    Rectangle r = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 3,
                                                e.Bounds.Height - 6,
                                                e.Bounds.Height - 6);
                    // With item height 24 the square is 18 by 18 and the polygon is centred on it.
                    List<Pt2> poly = Core.LayoutEngine.ShapePolygon(
                        (ShapeType)e.Index, r.Width, r.Height, false, 0.65);
                    PointF[] pts = new PointF[poly.Count];
                    for (int i = 0; i < poly.Count; i++)
                        // Model y is up, the dropdown's is down.
                        pts[i] = new PointF(r.X + r.Width / 2f + (float)poly[i].X,
                                            r.Y + r.Height / 2f - (float)poly[i].Y);
                    e.Graphics.SmoothingMode =
                        System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (SolidBrush br = new SolidBrush(RowInk(e))) {
                        if (pts.Length >= 3) e.Graphics.FillPolygon(br, pts);
                    }
                    string label = Loc.T(ShapeNames[e.Index]);
                    // Shapes the trial does not include are marked with a lock.
                    try {
                        // The lock mark is added only while TrialQuota.Limited holds and the shape
                        // is not open; a failure in the check leaves the plain name instead of
                        // breaking the row.
                        if (TrialQuota.Limited && !TrialQuota.ShapeOpen(
                                (ShapeType)e.Index))
                            label += "  🔒";
                    } catch { }
                    ItemText(e, label, r.Right + 10,
                             sel ? SystemColors.HighlightText : Ink);
                }
            };
            return c;
        }

        void DrawSectionInset(Graphics g, int w, int h, FacadeParameters p,
                              FacadeLayout lay) {
            // A floor context forces a vertical cut whatever the layout type.
            bool floor = Context == FacadeContext.Floor;
            // Louvers and ribbons, and everything on a floor, are cut
            // vertically; the rest in plan.
            bool verticalCut = (lay.Type == FacadeType.HorizontalLouvers ||
                                lay.Type == FacadeType.RibbonLouvers) || floor;
            // The thickness of the host drawn behind the unit.
            double host = floor ? 0.25 : 0.30;
            // The along axis is the wall height for a vertical cut and the wall length for a plan
            // cut.
            double along = verticalCut ? wallH : wallL;
            double cutAt = SectionCutAt(lay, p, verticalCut);
            // Each entry: along from, along to, depth from, depth to, kind
            // and, for fins, an angle.
            var lines = new List<double[]>();
            // maxO starts at no less than 0.02 so the depth range is never zero, even for a layout
            // of zero thickness.
            double maxO = Math.Max(0.02, lay.Thickness);
            double minO = 0;

            // The spans of a polygon that the cut line passes through.
            System.Func<List<Pt2>, List<double[]>> coverRuns = (poly) => {
                List<double> xs = new List<double>();
                for (int i = 0; i < poly.Count; i++) {
                    Pt2 a = poly[i], b = poly[(i + 1) % poly.Count];
                    double ca = verticalCut ? a.X : a.Y,
                           cb = verticalCut ? b.X : b.Y;
                    double oa = verticalCut ? a.Y : a.X,
                           ob = verticalCut ? b.Y : b.X;
                    // The test implies ca and cb differ, so the division is never by zero.
                    if ((ca <= cutAt && cb > cutAt) || (cb <= cutAt && ca > cutAt))
                        xs.Add(oa + (ob - oa) * (cutAt - ca) / (cb - ca));
                }
                xs.Sort();
                var runs = new List<double[]>();
                // Runs shorter than 1e-6 are dropped; with an odd number of crossings the last one
                // is left unpaired.
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    if (xs[k + 1] - xs[k] > 1e-6) runs.Add(new[] { xs[k], xs[k + 1] });
                return runs;
            };
            System.Func<List<double[]>, List<double[]>, List<double[]>>
            subtract = (outer, holes) => {
                var outs = new List<double[]>(outer);
                foreach (double[] H in holes) {
                    var nxt = new List<double[]>();
                    foreach (double[] R in outs) {
                        if (H[1] <= R[0] || H[0] >= R[1]) { nxt.Add(R); continue; }
                        if (H[0] > R[0]) nxt.Add(new[] { R[0], H[0] });
                        if (H[1] < R[1]) nxt.Add(new[] { H[1], R[1] });
                    }
                    outs = nxt;
                }
                return outs;
            };
            foreach (Piece pc in lay.Pieces) {
                if (pc.Outer == null || pc.Outer.Count < 3) continue;
                List<double[]> outer = coverRuns(pc.Outer);
                if (outer.Count == 0) continue;
                // A piece without its own depth uses the layout thickness.
                double drawDepth = pc.Depth > 0 ? pc.Depth : lay.Thickness;
                bool solid = Core.LayoutEngine.IsSolid(p, pc);
                List<Pt2> void2 = Core.LayoutEngine.VoidPolygon(p, pc);
                if (solid) {
                    // One hole (Hole), or several (Holes).
                    var holeRuns = new List<double[]>();
                    if (pc.Hole != null && pc.Hole.Count >= 3)
                        holeRuns.AddRange(coverRuns(pc.Hole));
                    if (pc.Holes != null)
                        foreach (List<Pt2> hl in pc.Holes)
                            if (hl.Count >= 3) holeRuns.AddRange(coverRuns(hl));
                    // Solid spans run in depth from the piece's W0 plus the offset, and carry the
                    // piece's material as their kind code.
                    foreach (double[] R in subtract(outer, holeRuns))
                        lines.Add(new[] { R[0], R[1], pc.W0 + p.Offset,
                                          pc.W0 + p.Offset + drawDepth,
                                          (double)pc.Mat });
                    maxO = Math.Max(maxO, pc.W0 + p.Offset + drawDepth);
                    minO = Math.Min(minO, pc.W0 + p.Offset);
                }
                // Voids span from -host to 0, behind the face; kind 4 when glass is set in voids,
                // else 3.
                if (void2 != null) {
                    // Voids are drawn through the host.
                    foreach (double[] R in coverRuns(void2))
                        lines.Add(new[] { R[0], R[1], -host, 0.0,
                                          (double)(p.GlassInVoids ? 4 : 3) });
                    minO = Math.Min(minO, -host);
                }
            }

            // Fins are drawn only where they cross the cut.
            foreach (Fin fin in lay.Fins) {
                // This reads (Type == VerticalFins) != verticalCut: vertical fins are drawn in a
                // plan cut, and any other fins in a vertical cut.
                bool across = lay.Type == FacadeType.VerticalFins != verticalCut;
                if (across) {
                    // A fin is drawn as a span of the layout thickness centred on its position,
                    // with kind 5 and its angle.
                    lines.Add(new[] { fin.Pos - lay.Thickness / 2, fin.Pos + lay.Thickness / 2,
                                      p.Offset, p.Offset + fin.Depth, 5.0, fin.Angle });
                    maxO = Math.Max(maxO, p.Offset + fin.Depth);
                }
            }

            // Sculpted fins reach out as far as their profile.
            foreach (SculptFin fin in lay.Sculpt) {
                if (fin.Profile == null || fin.Profile.Count < 2) continue;
                // Reach is the largest profile Y, never below zero; sculpted fins are always drawn
                // at 90 degrees.
                double reach = 0;
                foreach (Pt2 v in fin.Profile) reach = Math.Max(reach, v.Y);
                lines.Add(new[] { fin.Pos - lay.Thickness / 2, fin.Pos + lay.Thickness / 2,
                                  p.Offset, p.Offset + reach, 5.0, 90.0 });
                maxO = Math.Max(maxO, p.Offset + reach);
            }

            // Plates are drawn by their bounds where the cut passes through
            // them.
            foreach (Plate plate in lay.Plates) {
                if (plate.Pts.Count < 3) continue;
                // Only the bounding box of the plate's points is used: it must straddle the cut
                // along the run axis, and is then drawn across its other axis, from offset plus
                // lowest Z to offset plus highest Z plus thickness.
                double minRun = double.MaxValue, maxRun = double.MinValue,
                       minOut = double.MaxValue, maxOut = double.MinValue,
                       minZ = double.MaxValue, maxZ = double.MinValue;
                foreach (P3 v in plate.Pts) {
                    double run = verticalCut ? v.X : v.Y;
                    double oh = verticalCut ? v.Y : v.X;
                    minRun = Math.Min(minRun, run); maxRun = Math.Max(maxRun, run);
                    minOut = Math.Min(minOut, oh); maxOut = Math.Max(maxOut, oh);
                    minZ = Math.Min(minZ, v.Z); maxZ = Math.Max(maxZ, v.Z);
                }
                if (minRun > cutAt || maxRun < cutAt) continue;
                lines.Add(new[] { minOut, maxOut, p.Offset + minZ,
                                  p.Offset + maxZ + plate.T, 6.0 });
                maxO = Math.Max(maxO, p.Offset + maxZ + plate.T);
            }
            // Nothing in the cut: no inset.
            if (lines.Count == 0) return;
            bool onMass3D = OnMass3D;
            var inset = new SectionInset {
                Title = Loc.T(onMass3D
                    ? "SECTION through the pattern on the mass (mid-height)" : floor
                    ? "SECTION through the floor"
                    : verticalCut
                        ? "SECTION (vertical) through the wall"
                        : "SECTION (plan) at mid-height"),
                Along = along,
                HostThickness = host,
                Accent = Gold,
            };
            // Kind codes other than 1, 2 and 4 are filled in the host colour; kind 3 is
            // additionally marked as a void.
            Color hostColor = MatColor(cMat, Color.FromArgb(232, 226, 214));
            foreach (double[] R in lines) {
                int kind = (int)R[4];
                Color col = kind == 4 ? MatColor(cVoidMat, Color.FromArgb(120, 165, 185))
                    : kind == 2 ? MatColor(cJointMat, Color.FromArgb(108, 150, 80))
                    : kind == 1 ? MatColor(cMat2, Color.FromArgb(48, 48, 50))
                    : hostColor;
                var it = new SectionInset.Item {
                    A0 = R[0], A1 = R[1], D0 = R[2], D1 = R[3],
                    Color = col, Void = kind == 3,
                };
                // Only kind 5 entries with a sixth value carry an angle.
                if (kind == 5 && R.Length > 5) it.Angle = R[5];
                inset.Items.Add(it);
            }
            inset.Readings.Add(Loc.T("offset") + " " + SectionInset.Mm(p.Offset));
            inset.Readings.Add(Loc.T("piece depth") + " " + SectionInset.Mm(lay.Thickness));
            inset.Readings.Add(Loc.T("max projection") + " " + SectionInset.Mm(maxO));
            // minO drops below zero only where a void added a span at -host, so this line appears
            // only with voids in the cut.
            if (minO < -0.0001)
                inset.Readings.Add(Loc.T("voids cut through the host"));
            // How deep the openings are cut into the mass.
            if (onMass3D && p.MassCutDepth > 0
                && Core.LayoutEngine.HasVoids(p, lay))
                inset.Readings.Add(Loc.T(
                    "openings cut into the mass") + " "
                    + SectionInset.Mm(p.MassCutDepth));
            // The inset is drawn only after all items and readings are added.
            inset.Draw(g, w, h);
        }
    }
}
