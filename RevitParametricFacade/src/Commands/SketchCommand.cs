/*
 * Opens a sketch dialog with a live preview and builds the drawn shapes into Revit elements, or
 * replaces an existing element when one is passed in. Settings are copied by a serialize and
 * deserialize round trip, so edits made in the dialog never change the stored copy. A sample pair
 * of shapes fills the dialog when there are none yet.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// "Sketch to 3D": drawn 2D shapes (metres) become Revit elements, previewed live and built at a
    /// picked insertion point.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SketchCommand : IExternalCommand
    {
        /// <summary>
        /// The parameters of the last new build. A later run starts from a copy of them.
        /// </summary>
        static SketchParameters last;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            try
            {
                // The stored parameters are copied through serialization, so the dialog works on
                // its own instance.
                SketchParameters init = last != null ? SettingsStore.Deserialize<SketchParameters>(SettingsStore.Serialize(last)) : new SketchParameters();
                // With no shapes, an L-shaped polygon 10.5 high and a circle of radius 6 and
                // height 28 are added.
                if (init.Shapes.Count == 0)
                {
                    // a first try, so the dialog opens with something to see and change (metres)
                    SketchShape relief = SketchShape.FromPoints(SketchKind.Polygon, new List<Pt2>
                    {
                        new Pt2(-15, -8), new Pt2(10, -8), new Pt2(10, 2), new Pt2(-2, 2), new Pt2(-2, 10), new Pt2(-15, 10)
                    }, true);
                    relief.Height = 10.5;
                    SketchShape dome = SketchShape.FromPoints(SketchKind.Circle, new List<Pt2> { new Pt2(16, 8) }, true);
                    dome.R = 6; dome.Height = 28;
                    init.Shapes.Add(relief);
                    init.Shapes.Add(dome);
                }
                return Run(uidoc, init, null, null, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        // `old`, when given, is replaced by the new build
        public static Result Run(UIDocument uidoc, SketchParameters init, Element old, string title, ref string message)
        {
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            string info = null;
            // The id is taken once, so each build looks up the old element again and deletes it
            // only if it still exists.
            ElementId oldId = old != null ? old.Id : ElementId.InvalidElementId;
            using (var d = new SketchDialog(init, mats, SketchService.WallTypes(doc), SketchService.FloorTypes(doc), title))
            {
                Action pickBase = () =>
                {
                    XYZ p = FacadeRunner.PickBase(uidoc, "Pelvatra: pick the insertion point of the drawing (plan view)");
                    d.SetBase(p.X, p.Y, p.Z);
                    // OK has read the window before this pick: the point goes into that result too.
                    if (d.Result != null) { d.Result.BaseX = p.X; d.Result.BaseY = p.Y; d.Result.BaseZ = p.Z; }
                };
                Result res = LivePreview.Run(uidoc, d, "Pelvatra - sketch to 3D",
                    () => SettingsStore.Serialize(d.Result),
                    () => { Element oe = doc.GetElement(oldId); info = SketchService.Build(doc, d.Result, mats, out _); if (oe != null) SketchService.Delete(doc, oe); },
                    old == null ? pickBase : (Action)null, pickBase, null);
                if (res != Result.Succeeded) return res;
                // Only new builds become the next run's defaults, so editing an element leaves
                // them unchanged.
                if (old == null) last = d.Result;
            }
            if (!string.IsNullOrEmpty(info)) System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, info, "Pelvatra");
            return Result.Succeeded;
        }
    }
}
