// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A pointer to an element or to a piece of its geometry. Its stable form is the element's
    /// UniqueId, followed for a piece of geometry by ":" and the piece's place among the element's
    /// geometry objects, faces and edges; an instance's form of a symbol reference is the
    /// instance's UniqueId, ":0:INSTANCE:" and the symbol reference's form.
    /// </summary>
    public partial class Reference
    {
        /// <summary>The element referred to, where known.</summary>
        private readonly Element element;

        /// <summary>The face, edge or curve referred to (null for a whole element).</summary>
        internal readonly GeometryObject Target;

        public Reference(Element element) { this.element = element; }

        internal Reference(GeometryObject target) { Target = target; }

        internal Reference(Element element, GeometryObject target) { this.element = element; Target = target; }

        private Element Element => element ?? Target?.Owner;

        public ElementId ElementId => Element?.Id ?? ElementId.InvalidElementId;

        /// <summary>The point picked on the element, where the reference came from a pick.</summary>
        public XYZ GlobalPoint { get; internal set; }

        public string ConvertToStableRepresentation(Document document)
        {
            Element e = Element;
            if (e == null) throw new System.InvalidOperationException("The reference does not belong to an element.");
            if (Target == null) return e.UniqueId;
            List<GeometryObject> pieces = Pieces(e);
            int k = pieces.IndexOf(Target);
            // geometry an element builds afresh each time is found by its shape
            if (k < 0) k = pieces.FindIndex(p => Same(p, Target));
            if (k < 0) throw new System.InvalidOperationException("The geometry is no longer part of its element.");
            return e.UniqueId + ":" + k;
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            if (string.IsNullOrEmpty(representation)) throw new System.ArgumentException("The representation is empty.");
            string[] parts = representation.Split(':');
            // an instance's form: the instance, then its symbol's reference
            if (parts.Length > 3 && parts[2] == "INSTANCE")
            {
                Element inst = document.GetElement(parts[0]);
                Reference inner = ParseFromStableRepresentation(document, string.Join(":", parts, 3, parts.Length - 3));
                if (inst == null || inner == null) return null;
                return new Reference(inst, inner.Target);
            }
            Element e = document.GetElement(parts[0]);
            if (e == null) return null;
            if (parts.Length == 1) return new Reference(e);
            if (!int.TryParse(parts[1], out int k)) return null;
            List<GeometryObject> pieces = Pieces(e);
            return k >= 0 && k < pieces.Count ? new Reference(e, pieces[k]) : null;
        }

        private static bool Same(GeometryObject a, GeometryObject b)
        {
            if (a.GetType() != b.GetType()) return false;
            if (a is Face fa && b is Face fb)
                return fa.Tris.Count == fb.Tris.Count && fa.Tris.Count > 0 && fa.Tris[0].A.DistanceTo(fb.Tris[0].A) < 1e-9 && fa.Tris[0].C.DistanceTo(fb.Tris[0].C) < 1e-9;
            Curve ca = a is Edge ea ? ea.AsCurve() : a as Curve, cb = b is Edge eb ? eb.AsCurve() : b as Curve;
            return ca != null && cb != null && ca.GetEndPoint(0).DistanceTo(cb.GetEndPoint(0)) < 1e-9 && ca.GetEndPoint(1).DistanceTo(cb.GetEndPoint(1)) < 1e-9
                && ca.Evaluate(0.5, true).DistanceTo(cb.Evaluate(0.5, true)) < 1e-9;
        }

        /// <summary>The element's geometry objects in a fixed order, each solid followed by its faces and their edges.</summary>
        private static List<GeometryObject> Pieces(Element e)
        {
            var list = new List<GeometryObject>();
            GeometryElement ge = e.get_Geometry(new Options());
            if (ge != null) Walk(ge, list);
            return list;
        }

        private static void Walk(GeometryElement ge, List<GeometryObject> list)
        {
            foreach (GeometryObject o in ge)
            {
                list.Add(o);
                if (o is Solid s)
                    foreach (Face f in s.FaceList)
                    {
                        list.Add(f);
                        foreach (List<Edge> l in f.Loops) foreach (Edge x in l) list.Add(x);
                    }
                else if (o is GeometryInstance gi) Walk(gi.GetSymbolGeometry(), list);
            }
        }
    }
}
