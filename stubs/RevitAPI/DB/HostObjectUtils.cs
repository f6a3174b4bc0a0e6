// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The faces of a host's body: its sides (by the wall's orientation), its top and its bottom.</summary>
    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType)
        {
            Wall w = hostObject as Wall;
            if (w == null) throw new ArgumentException("Only a wall has side faces.", "hostObject");
            XYZ o = w.Orientation;
            if (shellLayerType == ShellLayerType.Interior) o = o.Negate();
            return Faces(hostObject, n => n.DotProduct(o) > 0.5);
        }

        public static IList<Reference> GetTopFaces(HostObject hostObject) { return Faces(hostObject, n => n.Z > 0.5); }
        public static IList<Reference> GetBottomFaces(HostObject hostObject) { return Faces(hostObject, n => n.Z < -0.5); }

        static IList<Reference> Faces(HostObject host, Func<XYZ, bool> facing)
        {
            List<Reference> refs = new List<Reference>();
            foreach (Solid s in host.Solids())
                foreach (Face f in s.Faces)
                {
                    PlanarFace pf = f as PlanarFace;
                    if (pf != null && facing(pf.FaceNormal)) refs.Add(f.Reference);
                }
            return refs;
        }
    }
}
