// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>
    /// The document's selection (the host's element list shows and sets it) and the picks, which
    /// the host answers through Picker and PointPicker; a pick the user cancels throws
    /// Autodesk.Revit.Exceptions.OperationCanceledException, as in Revit.
    /// </summary>
    public partial class Selection
    {
        private List<ElementId> ids = new List<ElementId>();

        /// <summary>Set by the host: asks for one element or face (false) or several (true) passing the filter (null: any); null when cancelled.</summary>
        public Func<ObjectType, ISelectionFilter, string, bool, IList<Reference>> Picker { get; set; }
        /// <summary>Set by the host: asks for a point; null when cancelled.</summary>
        public Func<string, XYZ> PointPicker { get; set; }
        /// <summary>Raised when the selection is set.</summary>
        public event EventHandler Changed;

        public ICollection<ElementId> GetElementIds() { return new List<ElementId>(ids); }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            ids = new List<ElementId>(elementIds);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            return PickObject(objectType, null, statusPrompt);
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            IList<Reference> picked = Ask(objectType, selectionFilter, statusPrompt, false);
            if (picked.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return picked[0];
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            return Ask(objectType, selectionFilter, statusPrompt, true);
        }

        public XYZ PickPoint(string statusPrompt)
        {
            XYZ p = PointPicker == null ? null : PointPicker(statusPrompt);
            if (p == null) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return p;
        }

        private IList<Reference> Ask(ObjectType objectType, ISelectionFilter filter, string prompt, bool several)
        {
            IList<Reference> picked = Picker == null ? null : Picker(objectType, filter, prompt, several);
            if (picked == null) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return picked;
        }
    }
}
