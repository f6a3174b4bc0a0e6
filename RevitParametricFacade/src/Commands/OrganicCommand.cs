using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
    /// <summary>
    /// Canopies: an organic or architectural canopy, previewed live and built at a picked point.
    /// Edit reopens it from the settings the build stores on it.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class OrganicCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try {
                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                // The base point and the info line are run state, shared by every pass.
                XYZ basePoint = null;
                string info = null;
                using (OrganicDialog dialog = new OrganicDialog(new OrganicParameters(), mats, "Canopies")) {
                    // The run is named as LiveGate knows the canopy tool, so OK holds a canopy
                    // operation from ToolAllowance.Canopy.
                    Result res = LivePreview.Run(uidoc, dialog, "Pelvatra - edit canopy",
                        delegate { return SettingsStore.Serialize(dialog.Result); },
                        delegate {
                            OrganicParameters op = dialog.Result;
                            // The picked point is copied in on every pass, so each rebuild sits there.
                            op.BaseX = basePoint.X; op.BaseY = basePoint.Y; op.BaseZ = basePoint.Z;
                            OrganicService.Build(doc, op, mats, out info);
                        },
                        delegate { basePoint = FacadeRunner.PickBase(uidoc, "Pelvatra: pick the centre of the canopy (plan view)"); },
                        null, null);
                    if (res != RevitEnums.Succeeded) return res;
                }
                if (info != null) MessageBox.Show(RevitOwner.Instance, "Canopy created. Note: " + info, "Pelvatra");
                return RevitEnums.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }
    }
}
