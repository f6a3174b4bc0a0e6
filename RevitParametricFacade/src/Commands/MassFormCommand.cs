using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// "Mass": towers, organic forms, boxes or your own shape, previewed live and built at a
    /// picked base point. Edit reopens a built mass through <see cref="Run"/>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MassFormCommand : IExternalCommand
    {
        /// <summary>
        /// Kept across runs of the command; it is only set by a fresh build, never by an edit.
        /// </summary>
        static MassFormParameters last;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            try
            {
                // A serializer round trip gives a copy, so dialog edits never touch `last` unless
                // a build succeeds.
                MassFormParameters init = last != null ? SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Serialize(last)) : new MassFormParameters();
                return Run(uidoc, init, null, null, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        // `old`, when given, is replaced by the new build
        public static Result Run(UIDocument uidoc, MassFormParameters init, FamilyInstance old, string title, ref string message)
        {
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            string info = null;
            // Only the id is kept; GetElement returns null once the element is gone, and then
            // nothing is deleted.
            ElementId oldId = old != null ? old.Id : ElementId.InvalidElementId;
            using (var d = new MassFormDialog(init, mats, title))
            {
                Action pickBase = () =>
                {
                    XYZ p = FacadeRunner.PickBase(uidoc, "Pelvatra: pick the base point of the mass (plan view)");
                    d.SetBase(p.X, p.Y, p.Z);
                    // OK has read the window before this pick: the point goes into that result too.
                    if (d.Result != null) { d.Result.BaseX = p.X; d.Result.BaseY = p.Y; d.Result.BaseZ = p.Z; }
                };
                // Yes with PickShape asks for your own shape; any other Yes picks the base point.
                Action pick = () =>
                {
                    if (!d.PickShape) { pickBase(); return; }
                    d.PickShape = false;
                    Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Pelvatra: pick your shape (a Generic Model or a mass)");
                    Element e = doc.GetElement(r);
                    XYZ at;
                    CustomMesh m = CustomShapeService.Read(e, out at);
                    d.SetCustom(CustomShapes.Add(m), m, RevitCompat.Value(e.Id), at.X, at.Y, at.Z);
                };
                // The new build runs before the old element is deleted, so a Build that throws
                // leaves the old element in place.
                Result res = LivePreview.Run(uidoc, d, old == null ? "Pelvatra - mass" : "Pelvatra - edit mass",
                    () => SettingsStore.Serialize(d.Result),
                    () => { FamilyInstance oe = doc.GetElement(oldId) as FamilyInstance; MassFormService.BuildAll(doc, d.Result, mats, out info); if (oe != null) MassFormService.Delete(doc, oe); },
                    old == null ? () => { if (!d.HasBase) pickBase(); } : (Action)null, pick, null);
                if (res != Result.Succeeded) return res;
                // Editing an existing element does not change the parameters a fresh run starts
                // from.
                if (old == null) last = d.Result;
            }
            if (!string.IsNullOrEmpty(info)) MessageBox.Show(RevitOwner.Instance, info, "Pelvatra");
            return Result.Succeeded;
        }
    }
}
