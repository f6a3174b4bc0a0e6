/*
 * Builds a right-click menu of in-place edits for sketch shapes on a SketchCanvas: change of shape
 * kind, turns, mirrors, resizes, duplicate and delete. Each entry acts on the canvas's current
 * selection through EditSelected, DuplicateSelected or DeleteSelected. It then calls the optional
 * changed callback, so the caller can refresh. The shape at index k only decides which kinds the
 * Shape submenu offers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // Shared transforms so a figure can be tried out in place. Each one applies to the selection.
    public static class ShapeMenus
    {
        public static ContextMenuStrip Common(SketchCanvas canvas, int k, System.Action changed)
        {
            var m = new ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 9f) };
            // An index outside canvas.Shapes returns an empty menu rather than throwing.
            if (k < 0 || k >= canvas.Shapes.Count) return m;
            var sk = canvas.Shapes[k];

            var kind = new ToolStripMenuItem(Loc.T("Shape"));
            // Closed shapes offer four kinds and open ones only points or spline; labels and keys
            // pair up by position, so both arrays must keep the same length and order.
            string[] klabels = sk.Closed ? new[] { "Circle", "Rectangle", "Points (straight edges)", "Smooth (spline)" } : new[] { "Points (straight)", "Smooth (spline)" };
            string[] kkeys = sk.Closed ? new[] { "circle", "rect", "points", "smooth" } : new[] { "points", "smooth" };
            for (int i = 0; i < klabels.Length; i++)
            {
                // The key is copied before the lambda because the for-loop's i is shared by every
                // iteration; capturing i would leave each click reading klabels.Length.
                string key = kkeys[i];
                var item = new ToolStripMenuItem(Loc.T(klabels[i]));
                item.Click += (_, __) => { canvas.EditSelected(x => ZoningDialog.Reshape(x, key)); if (changed != null) changed(); };
                kind.DropDownItems.Add(item);
            }
            m.Items.Add(kind);

            var turn = new ToolStripMenuItem(Loc.T("Turn"));
            foreach (int d in new[] { 90, -90, 45, -45, 15, -15, 180 })
            {
                int dd = d;
                // Positive degrees are labelled ↺ and negative ones ↻; Rotate receives radians, so
                // −45 becomes about −0.785.
                var item = new ToolStripMenuItem((dd > 0 ? "↺ " : "↻ ") + Math.Abs(dd) + "°");
                item.Click += (_, __) => { canvas.EditSelected(x => x.Rotate(dd * Math.PI / 180)); if (changed != null) changed(); };
                turn.DropDownItems.Add(item);
            }
            m.Items.Add(turn);

            var mirror = new ToolStripMenuItem(Loc.T("Mirror"));
            var lr = new ToolStripMenuItem(Loc.T("Left - right"));
            // Mirror(true) is the left–right flip and Mirror(false) the up–down one.
            lr.Click += (_, __) => { canvas.EditSelected(x => x.Mirror(true)); if (changed != null) changed(); };
            var ud = new ToolStripMenuItem(Loc.T("Up - down"));
            ud.Click += (_, __) => { canvas.EditSelected(x => x.Mirror(false)); if (changed != null) changed(); };
            mirror.DropDownItems.Add(lr);
            mirror.DropDownItems.Add(ud);
            m.Items.Add(mirror);

            var size = new ToolStripMenuItem(Loc.T("Size"));
            foreach (double f in new[] { 0.5, 0.75, 0.9, 1.1, 1.25, 1.5, 2.0 })
            {
                double ff = f;
                // Factors show at most two decimals, giving "× 0.75" or "× 2".
                var item = new ToolStripMenuItem("× " + ff.ToString("0.##"));
                item.Click += (_, __) => { canvas.EditSelected(x => x.Scale(ff)); if (changed != null) changed(); };
                size.DropDownItems.Add(item);
            }
            m.Items.Add(size);

            m.Items.Add(new ToolStripSeparator());
            var dup = new ToolStripMenuItem(Loc.T("Duplicate"));
            dup.Click += (_, __) => { canvas.DuplicateSelected(); if (changed != null) changed(); };
            m.Items.Add(dup);
            var del = new ToolStripMenuItem(Loc.T("Delete"));
            del.Click += (_, __) => { canvas.DeleteSelected(); if (changed != null) changed(); };
            m.Items.Add(del);

            StudyToolbar.DisposeAfter(m);
            return m;
        }
    }
}
