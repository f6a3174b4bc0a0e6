// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An updater's id: its add-in and its own GUID.</summary>
    public partial class UpdaterId
    {
        readonly AddInId addInId;
        readonly Guid guid;

        public UpdaterId(AddInId addInId, Guid updaterGuid)
        {
            this.addInId = addInId;
            guid = updaterGuid;
        }

        public override bool Equals(object obj)
        {
            UpdaterId o = obj as UpdaterId;
            return o != null && o.guid == guid && (o.addInId == null ? addInId == null : addInId != null && o.addInId.GetGUID() == addInId.GetGUID());
        }

        public override int GetHashCode() { return guid.GetHashCode(); }
    }
}
