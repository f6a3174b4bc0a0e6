// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB.Analysis
{
    /// <summary>The add-in imports this namespace and uses none of its types; this keeps the namespace in the assembly.</summary>
    internal static partial class AnalysisNamespace
    {
    }
}
