// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The grid of a curtain wall; the stand-in lays out no grid lines, panels or mullions.</summary>
    public partial class CurtainGrid
    {
        internal CurtainGrid() { }

        public ICollection<ElementId> GetMullionIds() { return new List<ElementId>(); }
        public ICollection<ElementId> GetPanelIds() { return new List<ElementId>(); }
        public ICollection<ElementId> GetVGridLineIds() { return new List<ElementId>(); }
    }
}
