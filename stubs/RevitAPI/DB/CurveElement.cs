// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>An element that is a curve (a model or detail line), drawn in its line style.</summary>
    public partial class CurveElement : Element
    {
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal CurveElement() { categoryId = new ElementId(BuiltInCategory.OST_Lines); }

        public Curve GeometryCurve { get { return locationCurve; } }

        public Element LineStyle
        {
            get { return document == null ? null : document.GetElement(lineStyleId); }
            set { lineStyleId = value == null ? ElementId.InvalidElementId : value.Id; }
        }

        internal override System.Collections.Generic.List<GeometryObject> Build(Options options)
        {
            System.Collections.Generic.List<GeometryObject> list = base.Build(options);
            if (locationCurve != null) list.Add(locationCurve);
            return list;
        }
    }
}
