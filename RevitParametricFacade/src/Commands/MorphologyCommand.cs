using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
    /// <summary>Concept morphology: a mass developed step by step (split, shift, twist, carve...), built as one family.</summary>
    [Transaction(TransactionMode.Manual)]
    public class MorphologyCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try {
                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                // The base point is run state: picked once, before the first build, and kept for
                // every pass after it.
                XYZ basePoint = null;
                string info = null;
                using (MorphologyDialog dialog = new MorphologyDialog(new MorphologyParameters(), mats, "Concept morphology")) {
                    Result res = LivePreview.Run(uidoc, dialog, "Pelvatra - morphology",
                        delegate { return SettingsStore.Serialize(dialog.Result); },
                        delegate {
                            MorphologyParameters mp = dialog.Result;
                            mp.BaseX = basePoint.X; mp.BaseY = basePoint.Y; mp.BaseZ = basePoint.Z;
                            MorphologyService.Build(doc, mp, mats, out info);
                        },
                        delegate { basePoint = FacadeRunner.PickBase(uidoc, "Pelvatra: pick where the morphology stands (plan view)"); },
                        delegate { MorphologyPick.Run(uidoc, dialog); },
                        null);
                    if (res != RevitEnums.Succeeded) return res;
                }
                if (info != null) MessageBox.Show(RevitOwner.Instance, "Morphology created. Note: " + info, "Pelvatra");
                return RevitEnums.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }
    }
}
