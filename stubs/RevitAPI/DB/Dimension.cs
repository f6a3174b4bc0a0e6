// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A dimension string in a view along a line, measuring between its references: each
    /// reference's geometry is taken at one point and projected onto the line.
    /// </summary>
    public partial class Dimension : Element
    {
        internal Line line;
        internal List<double> stations = new List<double>();

        internal Dimension() { categoryId = new ElementId(BuiltInCategory.OST_Dimensions); }

        internal static Dimension Create(Document document, View view, Line line, ReferenceArray references, DimensionType type)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (line == null) throw new ArgumentNullException("line");
            if (references == null || references.Size < 2) throw new ArgumentException("A dimension needs at least two references.", "references");
            Dimension d = new Dimension { line = line, ownerViewId = view.Id };
            if (type != null) { d.typeId = type.Id; d.name = type.Name; }
            XYZ o = line.GetEndPoint(0), dir = line.Direction;
            foreach (Reference r in references)
            {
                XYZ p = PointOf(document, r);
                if (p == null) throw new ArgumentException("A reference has no geometry to measure to.", "references");
                d.stations.Add(p.Subtract(o).DotProduct(dir));
            }
            return document.AddElement(d);
        }

        internal static XYZ PointOf(Document document, Reference r)
        {
            GeometryObject g = r == null ? null : r.Target;
            if (g is PlanarFace) return ((PlanarFace)g).Origin;
            if (g is Curve) return ((Curve)g).GetEndPoint(0);
            if (g is Edge) return ((Edge)g).AsCurve().GetEndPoint(0);
            if (g is Face) return ((Face)g).Evaluate(new UV(0, 0));
            return null;
        }

        public Curve Curve { get { return line; } }
        public int NumberOfSegments { get { return stations.Count > 2 ? stations.Count - 1 : 0; } }

        public DimensionSegmentArray Segments
        {
            get
            {
                DimensionSegmentArray a = new DimensionSegmentArray();
                if (stations.Count > 2)
                    for (int i = 0; i + 1 < stations.Count; i++) a.Append(new DimensionSegment(line, stations[i], stations[i + 1]));
                return a;
            }
        }

        DimensionSegment Whole { get { return stations.Count < 2 ? null : new DimensionSegment(line, stations[0], stations[stations.Count - 1]); } }

        public virtual double? Value { get { DimensionSegment w = Whole; return w == null ? null : w.Value; } }
        public virtual XYZ Origin { get { DimensionSegment w = Whole; return w == null ? null : w.Origin; } }
        public virtual string ValueString { get { DimensionSegment w = Whole; return w == null ? null : w.ValueString; } }
        public XYZ TextPosition { get { return Origin; } }
    }
}
