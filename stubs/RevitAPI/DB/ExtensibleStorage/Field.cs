// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>One named, typed field of a schema.</summary>
    public partial class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }

        internal string FieldName { get; }
        internal Type ValueType { get; }
        internal Schema Schema { get; set; }
    }
}
