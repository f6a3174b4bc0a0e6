// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A grid line (straight or arc), named 1, 2, 3, ... as it is made.</summary>
    public partial class Grid : Element
    {
        internal Grid() { categoryId = new ElementId(BuiltInCategory.OST_Grids); }

        public static Grid Create(Document document, Line line) { return Make(document, line); }
        public static Grid Create(Document document, Arc arc) { return Make(document, arc); }

        static Grid Make(Document document, Curve curve)
        {
            if (curve == null) throw new ArgumentNullException("curve");
            Grid g = document.AddElement(new Grid { locationCurve = curve });
            int n = 1;
            while (document.First<Grid>(x => x != g && x.name == n.ToString()) != null) n++;
            g.name = n.ToString();
            return g;
        }

        public Curve Curve { get { return locationCurve; } }

        internal override System.Collections.Generic.List<GeometryObject> Build(Options options)
        {
            System.Collections.Generic.List<GeometryObject> list = base.Build(options);
            list.Add(locationCurve);
            return list;
        }
    }
}
