// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The failures of a transaction being ended, for a preprocessor to look at.</summary>
    public partial class FailuresAccessor
    {
        readonly Document document;
        readonly List<FailureMessageAccessor> messages;

        internal FailuresAccessor(Document document, List<FailureMessageAccessor> messages)
        {
            this.document = document;
            this.messages = messages;
        }

        public Document GetDocument() { return document; }
        public IList<FailureMessageAccessor> GetFailureMessages() { return new List<FailureMessageAccessor>(messages); }
        public void DeleteWarning(FailureMessageAccessor failure) { messages.Remove(failure); }
        public void ResolveFailure(FailureMessageAccessor failure) { messages.Remove(failure); }
        public ICollection<ElementId> DeleteElements(IList<ElementId> idsToDelete) { return document.Delete(new List<ElementId>(idsToDelete)); }
    }
}
