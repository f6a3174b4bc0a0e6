/*
 * Lets the user choose surfaces, by preselection or by picking faces, and builds a space frame
 * over them through a live preview. Every surface is carried as a string spec. Preselected
 * elements become specs first, and picked faces replace them when the dialog asks for a pick. The
 * last successful parameters are kept in a static field and copied into the next run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// Selection filter that accepts host objects other than walls, plus mass-like elements. It
    /// rejects every reference.
    /// </summary>
    public class SlabFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => (elem is HostObject && !(elem is Wall)) || RevitParametricFacade.Core.HostRef.IsMassLike(elem);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Space frame over picked surfaces: preselected elements or picked faces, a live preview that follows
    /// the picked shape, then the build.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SpaceFrameCommand : IExternalCommand
    {
        private static RevitParametricFacade.Core.SpaceFrameParameters last = new RevitParametricFacade.Core.SpaceFrameParameters();

        // click faces; Finish or Escape ends the pick; each face is kept once, as a reference spec
        internal static List<string> PickSurfaces(UIDocument uidoc, Document doc)
        {
            var specs = new List<string>();
            IList<Reference> faces;
            try { faces = PickConfirm.Objects(uidoc, ObjectType.Face, new AnyFaceFilter(),
                "Pelvatra: click the surfaces for the space frame (any face of a mass, roof, floor or model), then Finish"); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return specs; }
            foreach (Reference r in faces)
            {
                var host = doc.GetElement(r);
                if (host == null) continue;
                try
                {
                    string spec = SpaceFrameService.RefSpec(doc, host, r);
                    if (!specs.Contains(spec)) specs.Add(spec);
                }
                catch (Exception ex) { Log.Write("space frame surface: " + ex.Message); }
            }
            return specs;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // preselected elements first
                var pre = new List<string>();
                // Element types are skipped. If reading any preselected element throws, the whole
                // preselection is dropped.
                try
                {
                    foreach (ElementId id in uidoc.Selection.GetElementIds())
                    {
                        Element e = doc.GetElement(id);
                        if (e == null || e is ElementType) continue;
                        pre.Add(SpaceFrameService.AutoSpec(e));
                    }
                }
                catch { pre.Clear(); }

                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                // The last parameters are copied through serialization, with a new default set
                // used if the copy comes back null.
                var init = SettingsStore.Deserialize<SpaceFrameParameters>(SettingsStore.Serialize(last)) ?? new SpaceFrameParameters();
                // The surfaces always come from this run's preselection, never from the last run's
                // parameters.
                init.Faces = pre;
                string info = null;
                // Preview samples are computed only when something was preselected.
                List<SurfaceSample> initialSamples = pre.Count > 0 ? SpaceFrameService.Samples(doc, pre, 24) : null;
                using (var d = new SpaceFrameDialog(init, pre.Count, mats, "Space frame", initialSamples))
                {
                    Action pick = () =>
                    {
                        List<string> specs = PickSurfaces(uidoc, doc);
                        // When the pick gives no surface, the dialog is told that no pick is
                        // pending.
                        if (specs.Count > 0) d.SetSurfaces(specs, SpaceFrameService.Samples(doc, specs, 24));
                        else d.PickRequested = false;
                    };
                    Result res = LivePreview.Run(uidoc, d, "Pelvatra - space frame",
                        () => SettingsStore.Serialize(d.Result),
                        () =>
                        {
                            // Building without surfaces throws, and the message asks for surfaces
                            // first.
                            if (d.Result == null || d.Result.Faces == null || d.Result.Faces.Count == 0)
                                throw new System.InvalidOperationException("Select one or more surfaces first.");
                            SpaceFrameService.Build(doc, d.Result, mats, out info);
                        }, null, pick, null);
                    if (res != Result.Succeeded) return res;
                    last = d.Result;
                }
                MessageBox.Show(RevitOwner.Instance,
                    "Space frame created: " + info + "\n\nEdit it any time with Edit (Pelvatra tab).", "Pelvatra");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
            finally { Busy.Hide(); }
        }
    }
}
