// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>A spot elevation: the height of a point on a reference, shown at the point.</summary>
    public partial class SpotDimension : Dimension
    {
        internal XYZ point;

        internal SpotDimension() { categoryId = new ElementId(BuiltInCategory.OST_SpotElevations); }

        internal static SpotDimension Create(Document document, View view, Reference reference, XYZ origin)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (reference == null) throw new ArgumentNullException("reference");
            if (origin == null) throw new ArgumentNullException("origin");
            return document.AddElement(new SpotDimension { point = origin, ownerViewId = view.Id });
        }

        public override double? Value { get { return point.Z; } }
        public override XYZ Origin { get { return point; } }
        /// <summary>The height in metres, as a metric project shows it.</summary>
        public override string ValueString { get { return (point.Z * 0.3048).ToString("0.000", CultureInfo.InvariantCulture); } }
    }
}
