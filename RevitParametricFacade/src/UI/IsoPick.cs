using System;
using System.Collections.Generic;
using System.Drawing;
using MCore = RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>Shared 3D view↔screen mapping + pick registry for the isometric viewer
    /// (one camera for every tool). Built per paint, then used to hit-test screen points and to
    /// map screen drag-deltas to 3D model-plan deltas.</summary>
    public class IsoPick
    {
        /// <summary>Freeze flag for the viewer's tools.</summary>
        public bool Freeze;
        public double PxPerM = 1;          // axonometric: 1 m → PxPerM px at scale 1
        public double Cy = 1, Sy = 0, Cp = 0.8, Sp = 0.5;  // yaw (about z) & pitch — match Paint
        public double FitSc, FitU0, FitV0;
        public float FitOx, FitOy;

        public PointF ToScreen(double x, double y, double z)
        {
            double x1 = x * Cy - y * Sy, y1 = (x * Sy + y * Cy);
            double u = x1, v = y1 * Sp + z * Cp;
            return new PointF(FitOx + (float)((u - FitU0) * FitSc),
                              FitOy - (float)((v - FitV0) * FitSc));
        }

        /// <summary>Screen-drag delta (px) → 3D model-plan rectangle delta, accounting for
        /// rotated pitch.</summary>
        public MCore.Pt2 PlanDelta(double dX, double dY)
        {
            double du = dX / Math.Max(1e-6, FitSc);
            // Screen Y grows downward, hence the minus. The pitch factor is floored at 0.05 so a
            // near edge-on view cannot turn a small drag into a huge plan move. Height is ignored.
            double dv = -dY / Math.Max(1e-6, FitSc * Math.Max(0.05, Sp));
            // This undoes the yaw rotation applied in ToScreen.
            double bx = du * Cy + dv * Sy, by = -du * Sy + dv * Cy;
            return new MCore.Pt2(bx, by);
        }

        public class Item { public MCore.ZoneDraw D; public PointF[] P; public bool Top; }
        public readonly List<Item> Items = new List<Item>();

        /// <summary>Item under screen point q (last registered wins). Null = none.</summary>
        public Item At(PointF q)
        {
            // Walking backwards makes the last registered outline win.
            for (int k = Items.Count - 1; k >= 0; k--)
            {
                var P = Items[k].P; bool inside = false;
                // Even-odd ray cast. j trails i, so the closing edge is tested too. The division
                // only runs when the two Y tests differ, so it never divides by zero.
                for (int i = 0, j = P.Length - 1; i < P.Length; j = i++)
                    if ((P[i].Y > q.Y) != (P[j].Y > q.Y) &&
                        q.X < (P[j].X - P[i].X) * (q.Y - P[i].Y) / (P[j].Y - P[i].Y) + P[i].X) inside = !inside;
                if (inside) return Items[k];
            }
            return null;
        }
    }
}
