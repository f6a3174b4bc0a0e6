// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The triangles of a face or mesh handed to an export context.</summary>
    public partial class PolymeshTopology
    {
        private readonly List<XYZ> points = new List<XYZ>();
        private readonly List<PolymeshFacet> facets = new List<PolymeshFacet>();

        /// <summary>Every three points one triangle.</summary>
        internal PolymeshTopology(IEnumerable<XYZ> corners)
        {
            foreach (XYZ p in corners) points.Add(p);
            for (int i = 0; i + 2 < points.Count; i += 3) facets.Add(new PolymeshFacet(i, i + 1, i + 2));
        }

        public IList<XYZ> GetPoints() => points;
        public IList<PolymeshFacet> GetFacets() => facets;
    }
}
