// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A type of a family document: a name and a value for each family parameter.</summary>
    public partial class FamilyType
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal FamilyType(string name) { Name = name; }

        public string Name { get; }

        internal object Value(FamilyParameter p)
        {
            object v;
            if (values.TryGetValue(p.Name, out v)) return v;
            return p.StorageType == StorageType.ElementId ? ElementId.InvalidElementId : p.StorageType == StorageType.String ? (object)"" : p.StorageType == StorageType.Integer ? (object)0 : 0.0;
        }
    }
}
