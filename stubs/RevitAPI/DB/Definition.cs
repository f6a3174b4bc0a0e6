// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>What a parameter is called.</summary>
    public partial class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }
    }
}
