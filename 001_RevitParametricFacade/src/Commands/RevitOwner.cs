using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// The host program's main window, as the owner of every dialog and message box, so they
    /// open over Revit and stay in front of it. The handle is read from the running process on
    /// each use; a process without a main window gives no owner (null), as a zero handle owns nothing.
    /// </summary>
    internal sealed class RevitOwner : IWin32Window
    {
        private readonly IntPtr handle;
        private RevitOwner(IntPtr handle) { this.handle = handle; }

        public IntPtr Handle { get { return handle; } }

        public static IWin32Window Instance
        {
            get
            {
                IntPtr h = IntPtr.Zero;
                try { using (Process p = Process.GetCurrentProcess()) h = p.MainWindowHandle; } catch { }
                return h == IntPtr.Zero ? null : new RevitOwner(h);
            }
        }
    }
}
