// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A wall, floor, roof or ceiling: a body built from its type's layers, which instances can host and voids can cut.</summary>
    public partial class HostObject : Element
    {
        // Instances whose voids cut this host.
        internal List<ElementId> voidCuts = new List<ElementId>();

        internal HostObject() { }

        internal HostObjAttributes HostType { get { return document == null ? null : document.GetElement(typeId) as HostObjAttributes; } }

        internal double TypeThickness
        {
            get { HostObjAttributes t = HostType; return t == null ? 0 : t.Thickness; }
        }

        internal double LevelElevation
        {
            get { Level l = document == null ? null : document.GetElement(levelId) as Level; return l == null ? 0 : l.Elevation; }
        }

        /// <summary>A horizontal slab: the loops at the given height, pushed down by the thickness.</summary>
        internal static Solid Slab(IList<CurveLoop> loops, double top, double thickness)
        {
            if (loops == null || loops.Count == 0 || thickness <= 0) return null;
            List<CurveLoop> at = new List<CurveLoop>();
            foreach (CurveLoop l in loops)
            {
                double z = 0;
                foreach (Curve c in l) { z = c.GetEndPoint(0).Z; break; }
                at.Add(CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(new XYZ(0, 0, top - z))));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(at, XYZ.BasisZ.Negate(), thickness);
        }

        internal void DefineHostParameters()
        {
            DefineParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            DefineParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            DefineParameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, 0.0, true);
            DefineParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, 0.0, true);
        }

        /// <summary>Volume is the body's; area is the volume over the thickness (one side of a wall, the top of a slab).</summary>
        internal override object Computed(BuiltInParameter parameterId)
        {
            if (parameterId != BuiltInParameter.HOST_AREA_COMPUTED && parameterId != BuiltInParameter.HOST_VOLUME_COMPUTED) return null;
            double v = 0;
            foreach (Solid s in Solids()) v += s.Volume;
            if (parameterId == BuiltInParameter.HOST_VOLUME_COMPUTED) return v;
            double t = this is Wall ? ((Wall)this).Width : TypeThickness;
            return t > 0 ? v / t : 0.0;
        }

        internal override void CopiedFrom(Element original) { voidCuts = new List<ElementId>(voidCuts); }
    }
}
