using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Sends the mouse wheel to the control under the cursor instead of the one with the focus,
    /// so the wheel scrolls the panel it is over rather than turning the value of the last list
    /// or number box clicked. Added application-wide while its form is shown.
    /// </summary>
    public sealed class WheelFilter : IMessageFilter
    {
        const int WM_MOUSEWHEEL = 0x020A;
        readonly Form form;

        public WheelFilter(Form form) { this.form = form; }

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL || form.IsDisposed || !form.ContainsFocus) return false;
            Control target = At(form, Cursor.Position);
            if (target == null || target.Handle == m.HWnd) return false;
            // Where the system has no such call, the wheel stays with the focused control.
            try { SendMessage(target.Handle, m.Msg, m.WParam, m.LParam); return true; }
            catch { return false; }
        }

        // the deepest visible control of this form under a screen point
        static Control At(Control parent, Point screen)
        {
            if (!parent.Visible || !parent.RectangleToScreen(parent.ClientRectangle).Contains(screen)) return null;
            Control child = parent.GetChildAtPoint(parent.PointToClient(screen), GetChildAtPointSkip.Invisible);
            if (child == null) return parent;
            return At(child, screen) ?? parent;
        }
    }
}
