using System.Windows.Forms;

namespace RevitParametricFacade.Core
{
    /// <summary>Tells the user that a tool is not available yet and arrives with
    /// the next Pelvatra update. A signed-in owner is let through.</summary>
    public static class ComingSoon
    {
        public static bool Blocked(IWin32Window owner, string tool)
        {
            // If the owner check throws, the user is treated as not an owner and sees the message.
            try { if (PelvatraCloud.OwnerNow()) return false; } catch { }
            MessageBox.Show(owner, tool + " is coming soon.\n\n" +
                "It will be unlocked in the next Pelvatra update - keep Pelvatra " +
                "installed and it updates by itself.",
                "Pelvatra - " + tool, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // True tells the caller to stop.
            return true;
        }
    }
}
