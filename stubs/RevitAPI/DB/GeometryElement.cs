// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The geometry objects of an element (solids, meshes, curves, instances).</summary>
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = new List<GeometryObject>(objects); }

        /// <summary>A copy with every object moved by the transform (instances are resolved).</summary>
        internal GeometryElement Transformed(Transform t)
        {
            var r = new List<GeometryObject>();
            foreach (GeometryObject o in objects) r.Add(Geo.Transformed(o, t));
            return new GeometryElement(r);
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
