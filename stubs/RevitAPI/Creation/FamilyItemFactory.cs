// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>What a family document can make (doc.FamilyCreate): extrusions, forms, reference points, curves through them.</summary>
    public partial class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document) { }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            if (profile == null || profile.Size == 0) throw new ArgumentException("The profile is empty.", "profile");
            if (sketchPlane == null) throw new ArgumentNullException("sketchPlane");
            return Made(new Extrusion(isSolid, profile, sketchPlane.plane.Normal, end), isSolid);
        }

        public Form NewExtrusionForm(bool isSolid, ReferenceArray profile, XYZ direction)
        {
            return Made(DB.Form.Extrude(profile, direction), isSolid);
        }

        public Form NewLoftForm(bool isSolid, ReferenceArrayArray profiles)
        {
            return Made(DB.Form.Loft(profiles), isSolid);
        }

        // A form is of the family's category, with a material and a solid/void switch.
        T Made<T>(T form, bool isSolid) where T : GenericForm
        {
            form.categoryId = document.OwnerFamily.familyCategoryId;
            form.IsSolid = isSolid;
            form.DefineParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            form.DefineParameter(BuiltInParameter.ELEMENT_IS_CUTTING, StorageType.Integer, isSolid ? 0 : 1);
            return document.AddElement(form);
        }

        public ReferencePoint NewReferencePoint(XYZ worldPosition)
        {
            return document.AddElement(new ReferencePoint(worldPosition));
        }

        public CurveByPoints NewCurveByPoints(ReferencePointArray points)
        {
            return document.AddElement(new CurveByPoints(points));
        }
    }
}
