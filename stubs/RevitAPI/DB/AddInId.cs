// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>The id of a loaded add-in (its manifest's AddInId).</summary>
    public partial class AddInId
    {
        readonly Guid guid;

        public AddInId(Guid val) { guid = val; }

        public Guid GetGUID() { return guid; }
    }
}
