// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of a family document: per type, or per instance.</summary>
    public partial class FamilyParameter
    {
        internal FamilyParameter(string name, StorageType storageType, bool isInstance)
        {
            Name = name; StorageType = storageType; IsInstance = isInstance;
        }

        internal string Name { get; }
        public StorageType StorageType { get; }
        public bool IsInstance { get; }
    }
}
