// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>The open document as the add-in sees it; what it asks of the window goes to the host's events.</summary>
    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public View ActiveView { get { return Document.ActiveView; } set { Document.ActiveView = value; } }
        /// <summary>The views open in the host's window; the host adds them.</summary>
        public List<UIView> OpenViews { get; } = new List<UIView>();

        /// <summary>Raised for RefreshActiveView and RequestViewChange: the host shows the document again.</summary>
        public event EventHandler ViewRefreshed;
        /// <summary>Raised for ShowElements: the host brings those elements into sight.</summary>
        public event Action<ICollection<ElementId>> ElementsShown;

        public void RefreshActiveView() { ViewRefreshed?.Invoke(this, EventArgs.Empty); }

        public void ShowElements(ICollection<ElementId> elementIds) { ElementsShown?.Invoke(elementIds); }

        public void RequestViewChange(View view)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            ActiveView = view;
            RefreshActiveView();
        }

        public IList<UIView> GetOpenUIViews() { return new List<UIView>(OpenViews); }
    }
}
