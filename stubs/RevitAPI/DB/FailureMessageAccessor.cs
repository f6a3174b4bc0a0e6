// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>One failure of a transaction: how bad, what it says, which elements.</summary>
    public partial class FailureMessageAccessor
    {
        readonly FailureSeverity severity;
        readonly string text;
        readonly List<ElementId> failing;

        internal FailureMessageAccessor(FailureSeverity severity, string text, List<ElementId> failing)
        {
            this.severity = severity; this.text = text; this.failing = failing;
        }

        public FailureSeverity GetSeverity() { return severity; }
        public string GetDescriptionText() { return text; }
        public ICollection<ElementId> GetFailingElementIds() { return new List<ElementId>(failing); }
        public bool HasResolutions() { return false; }
    }
}
