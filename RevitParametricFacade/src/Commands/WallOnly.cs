namespace RevitParametricFacade.Commands;

/// <summary>
/// Selection filter that allows only walls.
/// </summary>
public class WallOnly : Autodesk.Revit.UI.Selection.ISelectionFilter
{
    /// <summary>
    /// Only elements that are walls can be picked.
    /// </summary>
    public bool AllowElement(Autodesk.Revit.DB.Element elem) { return elem is Autodesk.Revit.DB.Wall; }
    /// <summary>
    /// Returning false rejects every reference, so faces and edges can never be picked.
    /// </summary>
    public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position) { return false; }
}
