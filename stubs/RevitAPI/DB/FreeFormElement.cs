// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A free-form element of a family document, holding a copy of a solid.</summary>
    public partial class FreeFormElement : GenericForm
    {
        private FreeFormElement(Solid solid) { Shape = SolidUtils.Clone(solid); }

        public static FreeFormElement Create(Document document, Solid solid)
        {
            var f = new FreeFormElement(solid);
            // TODO document hook: add f to the document
            return f;
        }
    }
}
