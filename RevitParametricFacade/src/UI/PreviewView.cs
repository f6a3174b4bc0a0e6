using System;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Read-only preview camera: zoom about the canvas center plus a pan offset. The state is
    /// thread-static, so each rendering thread carries its own camera. <see cref="Used"/> is set
    /// whenever the camera is applied.
    /// </summary>
    public static class PreviewView
    {
        [ThreadStatic] public static double Zoom;
        [ThreadStatic] public static float PanX, PanY;
        /// <summary>Set whenever the double overload of <see cref="Apply(int, int, ref double, ref double, ref double)"/>
        /// runs on this thread.</summary>
        [ThreadStatic] public static bool Used;

        /// <summary>True when the camera differs from identity (something to reset/undo).</summary>
        public static bool Active =>
            (Zoom > 0 && Math.Abs(Zoom - 1.0) > 1e-9) || PanX != 0f || PanY != 0f;

        /// <summary>Zoom anchored at the viewport center (content grows away from the middle),
        /// then translated by the pan.</summary>
        public static void Apply(int w, int h, ref double k, ref double ox, ref double oy)
        {
            // Set before the Active check, so an identity camera still marks this thread as used.
            Used = true;
            if (!Active) return;
            // Zoom of zero or below, including the default on a new thread, counts as no zoom.
            double z = Zoom > 0 ? Zoom : 1.0;
            double hw = w * 0.5, hh = h * 0.5;
            // Example: w=800, ox=500, z=2, PanX=10 gives 400 + 100*2 + 10 = 610.
            ox = hw + (ox - hw) * z + PanX;
            oy = hh + (oy - hh) * z + PanY;
            k *= z;
        }

        /// <summary>Float overload (canvas cursor/marquee positions are float X/Y).</summary>
        public static void Apply(int w, int h, ref float k, ref float ox, ref float oy)
        {
            // Returning here skips the double overload, so Used stays unchanged while inactive.
            if (!Active) return;
            double dk = k, dox = ox, doy = oy;
            Apply(w, h, ref dk, ref dox, ref doy);
            k = (float)dk; ox = (float)dox; oy = (float)doy;
        }
    }
}
