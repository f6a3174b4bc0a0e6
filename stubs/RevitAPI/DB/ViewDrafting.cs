// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A drafting view: a sheet of 2D detailing, not a view of the model.</summary>
    public partial class ViewDrafting : View
    {
        internal ViewDrafting() { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType t = ViewFamilyType.Of(document, viewFamilyTypeId, ViewFamily.Drafting);
            ViewDrafting v = new ViewDrafting { viewType = ViewType.DraftingView, typeId = t.Id };
            document.AddElement(v);
            v.NameFree("Drafting View");
            return v;
        }
    }
}
