// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>What a parameter is (its key, name, built-in id, kind of value); its value lives on the element.</summary>
    internal sealed partial class ParameterDefinition
    {
        internal readonly string Key;
        internal readonly string Name;
        internal readonly BuiltInParameter BuiltIn;
        internal readonly StorageType Storage;
        internal readonly bool ReadOnly;

        internal ParameterDefinition(string key, string name, BuiltInParameter builtIn, StorageType storage, bool readOnly)
        {
            Key = key; Name = name; BuiltIn = builtIn; Storage = storage; ReadOnly = readOnly;
        }
    }
}
