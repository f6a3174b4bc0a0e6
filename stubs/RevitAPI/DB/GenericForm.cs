// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A form element of a family document; its geometry is the solid it is made of.</summary>
    public partial class GenericForm : Element
    {
        internal Solid Shape
        {
            get => shape.Count > 0 ? shape[0] as Solid : null;
            set { Geo.Own(value, this); shape = new List<GeometryObject> { value }; }
        }

        /// <summary>False makes the form a void (it cuts instead of adding).</summary>
        public bool IsSolid
        {
            get => IntOf(BuiltInParameter.ELEMENT_IS_CUTTING) == 0;
            set => SetValue(BuiltInParameter.ELEMENT_IS_CUTTING, value ? 0 : 1);
        }

        /// <summary>A closed loop of the curves the references point to, in order.</summary>
        internal static CurveLoop LoopOf(ReferenceArray refs)
        {
            var loop = new CurveLoop();
            foreach (Reference r in refs) if (r.Target is Curve c) loop.Append(c);
            return loop;
        }
    }
}
