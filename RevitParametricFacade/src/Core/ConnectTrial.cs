/*
 * Decides whether a feature may run by checking owner status, then the ticket (refreshing quietly
 * if invalid), then trial dates.
 */
namespace RevitParametricFacade.Core;

using System;
using System.Windows.Forms;

public static class ConnectTrial
{
    public static bool Allowed
    {
        get
        {
            if (PelvatraCloud.IsOwner) return true;
            if (!Ticket.Valid)
            {
                PelvatraCloud.RefreshQuietly();
                // An invalid ticket still passes if it has a real expiry, the clock looks right
                // and the quiet grace holds.
                return Ticket.Expiry > DateTime.MinValue && !Ticket.ClockWrong
                    && PelvatraCloud.QuietGrace;
            }
            if (!Ticket.Enforce || Ticket.Tools) return true;
            return FreeTrial.Active || Ticket.ConnectFree > DateTime.UtcNow;
        }
    }

    public static bool Ensure(IWin32Window owner) =>
        PelvatraCloud.EnsureTrial(owner);
}
