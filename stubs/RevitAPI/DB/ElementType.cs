// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A type that elements are made from (a wall type, a family symbol, a view type, ...).</summary>
    public partial class ElementType : Element
    {
        internal string familyName = "";

        internal ElementType() { }

        public virtual string FamilyName { get { return familyName; } }

        /// <summary>A copy of this type under a new name, in the same document.</summary>
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A name is needed.", "name");
            foreach (Element e in document.elements.Values)
                if (e is ElementType && e.GetType() == GetType() && e.name == name && ((ElementType)e).FamilyName == FamilyName)
                    throw new ArgumentException("The name is already in use: " + name, "name");
            ElementType t = (ElementType)CopyInto(document);
            t.name = name;
            return t;
        }
    }
}
