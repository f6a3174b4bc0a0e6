using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// The host program's main window, as the owner of every dialog and message box, so they
    /// open over Revit and stay in front of it. The handle is read from the running process on
    /// each use. Where the process reports no main window (Mono reports none), the first window
    /// the host opened on the calling thread is the owner, and with no such window there is no owner.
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
                if (h != IntPtr.Zero) return new RevitOwner(h);
                // Only a shown window of this thread can own this thread's dialogs.
                try { foreach (Form f in Application.OpenForms) if (!f.InvokeRequired && f.Visible) return f; } catch { }
                return null;
            }
        }
    }
}
