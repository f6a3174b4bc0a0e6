// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
        /// <summary>Read by the host: set when a handler asked for the next Idling at once.</summary>
        public bool RaiseWithoutDelay { get; private set; }

        public void SetRaiseWithoutDelay() { RaiseWithoutDelay = true; }
    }
}
