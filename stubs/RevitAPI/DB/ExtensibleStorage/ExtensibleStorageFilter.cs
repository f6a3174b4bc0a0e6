// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Elements that carry an entity of the schema.</summary>
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) { this.schemaGuid = schemaGuid; }

        internal override bool Passes(Element element) { return element != null && element.HasEntity(schemaGuid); }
    }
}
