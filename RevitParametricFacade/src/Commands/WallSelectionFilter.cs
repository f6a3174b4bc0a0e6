/*
 * Limits an interactive Revit pick to wall elements; every other element is refused, and so is
 * every sub-element reference.
 */
namespace RevitParametricFacade.Commands;

public class WallSelectionFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
{
    /// <summary>Allows only walls to be selected.</summary>
    public bool AllowElement(Autodesk.Revit.DB.Element elem) { return elem is Autodesk.Revit.DB.Wall; }
    public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position) { return false; }
}
