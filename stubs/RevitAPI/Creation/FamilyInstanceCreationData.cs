// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>One instance to make in a batch: where, which symbol, on which level.</summary>
    public partial class FamilyInstanceCreationData
    {
        public FamilyInstanceCreationData(DB.XYZ location, DB.FamilySymbol symbol, DB.Level level, StructuralType structuralType)
        {
            Location = location; Symbol = symbol; Level = level; StructuralType = structuralType;
        }

        internal DB.XYZ Location { get; }
        internal DB.FamilySymbol Symbol { get; }
        internal DB.Level Level { get; }
        internal StructuralType StructuralType { get; }
    }
}
