// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A form element of a family document; it keeps the solid it is made of.</summary>
    public partial class GenericForm : Element
    {
        internal Solid Shape;

        /// <summary>False makes the form a void.</summary>
        public bool IsSolid { get; set; } = true;

        /// <summary>A closed loop of the curves the references point to, in order.</summary>
        internal static CurveLoop LoopOf(ReferenceArray refs)
        {
            var loop = new CurveLoop();
            foreach (Reference r in refs) if (r.Target is Curve c) loop.Append(c);
            return loop;
        }
    }
}
