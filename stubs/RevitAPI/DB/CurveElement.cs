// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>An element that is a curve (a model or detail line), drawn in its line style.</summary>
    public partial class CurveElement : Element
    {
        internal ElementId lineStyleId = ElementId.InvalidElementId;

        internal CurveElement()
        {
            categoryId = new ElementId(BuiltInCategory.OST_Lines);
            DefineParameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, 0.0, true);
        }

        public Curve GeometryCurve { get { return locationCurve; } }

        public Element LineStyle
        {
            get { return document == null ? null : document.GetElement(lineStyleId); }
            set { lineStyleId = value == null ? ElementId.InvalidElementId : value.Id; }
        }

        internal override object Computed(BuiltInParameter parameterId)
        {
            return parameterId == BuiltInParameter.CURVE_ELEM_LENGTH && locationCurve != null ? (object)locationCurve.Length : null;
        }

        internal override System.Collections.Generic.List<GeometryObject> Build(Options options)
        {
            System.Collections.Generic.List<GeometryObject> list = base.Build(options);
            if (locationCurve != null) list.Add(locationCurve);
            return list;
        }
    }
}
