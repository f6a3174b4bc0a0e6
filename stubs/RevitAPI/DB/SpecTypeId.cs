// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>Kinds of parameter data (the add-in asks for a material reference, through reflection).</summary>
    public static partial class SpecTypeId
    {
        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0");
        }
    }
}
