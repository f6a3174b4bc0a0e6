// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Elements of a class or a class derived from it.</summary>
    public partial class ElementClassFilter : ElementFilter
    {
        readonly Type type;

        public ElementClassFilter(Type type) { this.type = type; }

        internal override bool Passes(Element element) { return element != null && type.IsInstanceOfType(element); }
    }
}
