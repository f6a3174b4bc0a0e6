// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A free-form element of a family document, holding a copy of a solid.</summary>
    public partial class FreeFormElement : GenericForm
    {
        /// <summary>A solid form of the family's category, with a material, added to the family document.</summary>
        public static FreeFormElement Create(Document document, Solid solid)
        {
            if (document == null || !document.IsFamilyDocument) throw new System.ArgumentException("Free forms are made in family documents.", "document");
            if (solid == null || solid.Volume <= 0) throw new System.ArgumentException("The solid is empty.", "solid");
            var f = new FreeFormElement { Shape = SolidUtils.Clone(solid) };
            f.categoryId = document.OwnerFamily.familyCategoryId;
            f.DefineParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            f.DefineParameter(BuiltInParameter.ELEMENT_IS_CUTTING, StorageType.Integer, 0);
            return document.AddElement(f);
        }
    }
}
