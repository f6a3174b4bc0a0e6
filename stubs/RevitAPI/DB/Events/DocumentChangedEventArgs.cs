// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>What a committed transaction added, changed and deleted.</summary>
    public partial class DocumentChangedEventArgs : EventArgs
    {
        readonly Document document;
        readonly List<ElementId> added, modified, deleted;

        internal DocumentChangedEventArgs(Document document, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
        {
            this.document = document; this.added = added; this.modified = modified; this.deleted = deleted;
        }

        public Document GetDocument() { return document; }
        public ICollection<ElementId> GetAddedElementIds() { return new List<ElementId>(added); }
        public ICollection<ElementId> GetModifiedElementIds() { return new List<ElementId>(modified); }
        public ICollection<ElementId> GetDeletedElementIds() { return new List<ElementId>(deleted); }
    }
}
