// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>An area marked out on a terrain: a surface of its own over the loops' corners, at the terrain's heights.</summary>
    public partial class SiteSubRegion
    {
        public TopographySurface TopographySurface { get; private set; }

        public static SiteSubRegion Create(Document document, IList<CurveLoop> curveLoops, ElementId hostTopoSurfaceId)
        {
            TopographySurface host = document == null ? null : document.GetElement(hostTopoSurfaceId) as TopographySurface;
            if (host == null) throw new ArgumentException("The id is not a terrain of this document.", "hostTopoSurfaceId");
            List<XYZ> pts = new List<XYZ>();
            foreach (CurveLoop loop in curveLoops)
                foreach (Curve c in loop)
                {
                    XYZ p = c.GetEndPoint(0);
                    double z = host.HeightAt(p.X, p.Y);
                    pts.Add(new XYZ(p.X, p.Y, double.IsNaN(z) ? p.Z : z));
                }
            TopographySurface s = TopographySurface.Create(document, pts);
            s.DefineParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId);
            return new SiteSubRegion { TopographySurface = s };
        }
    }
}
