/*
 * Creates a dome mass with a live preview. The form gathers DomeParameters, the pick delegate asks
 * for the dome's centre, and the build delegate copies that point into the parameters before
 * MassService.BuildDome builds it with the project's materials.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
    [Transaction(TransactionMode.Manual)]
    public class DomeCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try {
                List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
                // The base point and the info line are run state, not settings: declared out here so every
                // pass - preview, OK, Cancel rollback - sees the same values.
                XYZ basePoint = null;
                string info = null;
                using (DomeForm form = new DomeForm(new DomeParameters(), mats, "New dome")) {
                    Result res = LivePreview.Run(uidoc, form, "Pelvatra - dome",
                        delegate { return SettingsStore.Serialize(form.Result); },
                        delegate {
                            DomeParameters dp = form.Result;
                            // Relies on the pick delegate having set basePoint before any build.
                            // The point is copied into the parameters on every pass.
                            dp.BaseX = basePoint.X; dp.BaseY = basePoint.Y; dp.BaseZ = basePoint.Z;
                            MassService.BuildDome(doc, dp, mats, out info);
                        },
                        delegate { basePoint = FacadeRunner.PickBase(uidoc, "Pelvatra: pick the centre of the dome (plan view)"); },
                        null, null);
                    if (res != RevitEnums.Succeeded) return res;
                }
                // Shown only when BuildDome reported a note.
                if (info != null) MessageBox.Show(RevitOwner.Instance, "Dome created. Note: " + info, "Pelvatra");
                return RevitEnums.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return RevitEnums.Cancelled; }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }
    }
}
