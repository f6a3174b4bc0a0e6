// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Which change of an element fires an updater's trigger.</summary>
    public partial class ChangeType
    {
        internal enum Kinds { Any, Addition, Deletion, Geometry }

        internal static readonly ChangeType Any = new ChangeType(Kinds.Any);
        internal static readonly ChangeType Addition = new ChangeType(Kinds.Addition);
        internal static readonly ChangeType Deletion = new ChangeType(Kinds.Deletion);
        internal static readonly ChangeType Geometry = new ChangeType(Kinds.Geometry);

        internal readonly Kinds Kind;
        ChangeType(Kinds kind) { Kind = kind; }
    }
}
