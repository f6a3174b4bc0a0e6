// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>What the add-in sees at start-up; it keeps the tabs and panels made, for the host to show.</summary>
    public partial class UIControlledApplication
    {
        /// <summary>The host hands in the session and the id of the add-in it loads.</summary>
        public UIControlledApplication(ControlledApplication controlledApplication, AddInId activeAddInId)
        {
            ControlledApplication = controlledApplication;
            ActiveAddInId = activeAddInId;
        }

        public ControlledApplication ControlledApplication { get; }
        public AddInId ActiveAddInId { get; }

        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("The tab " + tabName + " already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("There is no tab " + tabName + ".");
            if (Panels.Exists(p => p.TabName == tabName && p.Name == panelName))
                throw new ArgumentException("The panel " + panelName + " already exists on " + tabName + ".");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("There is no tab " + tabName + ".");
            return Panels.FindAll(p => p.TabName == tabName);
        }

        /// <summary>Raised by the host (RaiseIdling) on its timer; the sender is the UIApplication.</summary>
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>
        /// Runs every Idling handler once; one that throws does not stop the others. Returns
        /// whether a handler asked for the next Idling at once, and the errors.
        /// </summary>
        public bool RaiseIdling(UIApplication sender, List<Exception> errors)
        {
            var e = new IdlingEventArgs();
            EventHandler<IdlingEventArgs> all = Idling;
            if (all != null)
                foreach (EventHandler<IdlingEventArgs> h in all.GetInvocationList())
                {
                    try { h(sender, e); }
                    catch (Exception ex) { errors.Add(ex); }
                }
            return e.RaiseWithoutDelay;
        }
    }
}
