// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>The type of a host object: its compound structure (kept as a copy).</summary>
    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure structure;

        internal HostObjAttributes() { }

        internal double Thickness { get { return structure == null ? 0 : structure.GetWidth(); } }

        public CompoundStructure GetCompoundStructure() { return structure == null ? null : structure.Copy(); }

        public void SetCompoundStructure(CompoundStructure structure)
        {
            this.structure = structure == null ? null : structure.Copy();
            ThicknessChanged();
        }

        /// <summary>Lets a type keep its thickness parameter in step with its layers.</summary>
        internal virtual void ThicknessChanged() { }
    }
}
