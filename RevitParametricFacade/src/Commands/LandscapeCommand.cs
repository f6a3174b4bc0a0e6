using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
	/// <summary>Landscape sketching: freehand shapes on a floor, roof, or ceiling.</summary>
	[Transaction(TransactionMode.Manual)]
	public class LandscapeCommand : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
			UIDocument uidoc = commandData.Application.ActiveUIDocument;
			try {
				// A preselected floor is the comfortable route, and skips
				// the pick prompt too.
				LandscapeParameters init = new LandscapeParameters();
				try {
					foreach (ElementId id in uidoc.Selection.GetElementIds()) {
						Element el = uidoc.Document.GetElement(id);
						// Walls are skipped, and the first host whose outline is captured wins.
						if (!(el is HostObject) || el is Wall) continue;
						if (LandscapeService.Capture(uidoc.Document, el, init, out string _)) break;
					}
				} catch {}
				Starter(init);
				return Run(uidoc, init, null, null, ref message);
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
			catch (Exception ex) { message = ex.Message; return Result.Failed; }
		}

		/// <summary>Seed a shape where the host's outline is known:
		/// one spline across the footprint, rising from one side to the
		/// other and reaching a metre beyond each end.</summary>
		private static void Starter(LandscapeParameters p) {
			// Seeds a shape only when there are no shapes yet and the floor outline is known.
			if (p.Shapes.Count > 0 || p.Floor.Count == 0) return;
			double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
			// Each loop is a flat list of x,y pairs. A trailing odd value is ignored.
			foreach (double[] l in p.Floor)
				for (int i = 0; i + 1 < l.Length; i += 2) {
					x0 = Math.Min(x0, l[i]); x1 = Math.Max(x1, l[i]);
					y0 = Math.Min(y0, l[i + 1]); y1 = Math.Max(y1, l[i + 1]);
				}
			double W = x1 - x0, H = y1 - y0;
			// For a footprint of x 0..10 and y 0..20, the points are (-1,7), (4,10) and (11,14).
			p.Shapes.Add(SketchShape.FromPoints(SketchKind.Spline, new List<Pt2> {
			                                    new Pt2(x0 - 1.0, y0 + H * 0.35), new Pt2(x0 + W * 0.4, y0 + H * 0.5),
			                                    new Pt2(x1 + 1.0, y0 + H * 0.7) }, false));
			p.Gap = 1.5;
		}

		/// <summary>Shared entry: the toolbar button comes through Execute, the
		/// right-click edit comes here with the landscape it is editing.</summary>
		public static Result Run(UIDocument uidoc, LandscapeParameters init, Element old,
		                         string title, ref string message) {
			Document doc = uidoc.Document;
			List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
			string info = null;
			// Only the id is kept. The element is looked up again inside each build, because
			// preview rollbacks run in between.
			ElementId oldId = old != null ? old.Id : ElementId.InvalidElementId;
			using (LandscapeDialog d = new LandscapeDialog(init, mats, title)) {
				Result r = LivePreview.Run(uidoc, d, "Pelvatra - landscape",
				                           () => SettingsStore.Serialize(d.Result),
				                           () => {
					Element prior = doc.GetElement(oldId);
					// The new landscape is built before the old one is deleted, so a failed build
					// leaves the old one in place.
					info = LandscapeService.Build(doc, d.Result, mats);
					if (prior != null) LandscapeService.Delete(doc, prior);
				}, null, () => {
					// Pressing Esc here throws a cancel, and the preview loop treats that as a
					// return to the dialog.
					Reference hr = uidoc.Selection.PickObject(ObjectType.Element, new SlabFilter(), "Pelvatra: click the floor (or roof / ceiling) to shape");
					Element host = doc.GetElement(hr);
					LandscapeParameters got = new LandscapeParameters();
					// A refused host is reported in the dialog, and the floor already set stays
					// unchanged.
					if (!LandscapeService.Capture(doc, host, got, out string refused)) { d.PickRefused(refused); return; }
					d.SetFloor(got);
				});
				if (r != Result.Succeeded) return r;
			}
			// Shown only after a successful run, once the dialog has been disposed.
			if (!string.IsNullOrEmpty(info)) MessageBox.Show(RevitOwner.Instance, UI.Loc.T(info), "Pelvatra");
			return Result.Succeeded;
		}
	}
}
