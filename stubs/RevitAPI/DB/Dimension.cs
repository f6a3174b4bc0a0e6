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
        // Where each value's text was moved to (the whole string's first when it has no segments); null where it was not.
        internal List<XYZ> textPositions = new List<XYZ>();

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
                d.textPositions.Add(null);
            }
            return document.AddElement(d);
        }

        // A point of what the reference points to: a face, an edge or curve, or a whole element
        // (a level at its height, a grid on its line, anything else at its location).
        internal static XYZ PointOf(Document document, Reference r)
        {
            GeometryObject g = r == null ? null : r.Target;
            if (g is PlanarFace) return ((PlanarFace)g).Origin;
            if (g is Curve) return ((Curve)g).GetEndPoint(0);
            if (g is Edge) return ((Edge)g).AsCurve().GetEndPoint(0);
            if (g is Face) return ((Face)g).Evaluate(new UV(0, 0));
            Element e = r == null || g != null ? null : document.GetElement(r.ElementId);
            if (e is Level) return new XYZ(0, 0, ((Level)e).Elevation);
            if (e != null && e.locationCurve != null) return e.locationCurve.GetEndPoint(0);
            if (e != null && e.locationPoint != null) return e.locationPoint;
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
                    for (int i = 0; i + 1 < stations.Count; i++) a.Append(new DimensionSegment(this, i));
                return a;
            }
        }

        public DimensionType DimensionType { get { return document == null ? null : document.GetElement(typeId) as DimensionType; } }

        // The whole string, measured from its first station to its last.
        DimensionSegment Whole { get { return stations.Count < 2 ? null : new DimensionSegment(this, -1); } }

        public virtual double? Value { get { DimensionSegment w = Whole; return w == null ? null : w.Value; } }
        public virtual XYZ Origin { get { DimensionSegment w = Whole; return w == null ? null : w.Origin; } }
        public virtual string ValueString { get { DimensionSegment w = Whole; return w == null ? null : w.ValueString; } }

        public XYZ TextPosition
        {
            get { return Whole == null ? Origin : Whole.TextPosition; }
            set { if (Whole != null) Whole.TextPosition = value; }
        }

        public bool IsTextPositionAdjustable() { return Whole != null; }

        internal override void CopiedFrom(Element original)
        {
            stations = new List<double>(stations);
            textPositions = new List<XYZ>(textPositions);
        }
    }
}
