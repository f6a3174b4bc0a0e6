using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>Asks the window manager (Windows 11) for rounded window corners; elsewhere the window keeps its frame.</summary>
    internal static class RoundFrame
    {
        /// <summary>
        /// DWM attribute and value for the rounded-corner preference.
        /// </summary>
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Hook(Form f)
        {
            if (f == null) return;
            // A handle that already exists is rounded now. A recreated handle loses the attribute,
            // so every new handle is rounded again.
            if (f.IsHandleCreated) Round(f);
            f.HandleCreated += delegate { Round(f); };
        }

        static void Round(Form f)
        {
            // The result is ignored and any exception swallowed, so the window keeps its square
            // frame wherever the call fails.
            try { int v = DWMWCP_ROUND; DwmSetWindowAttribute(f.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref v, sizeof(int)); }
            catch { }
        }
    }
}
