/*
 * Collects the selected walls, opens the fin dialog sized to the first one, and runs it through
 * LivePreview.Run with callbacks that pick hosts, require a host before building, and rebuild fins
 * for each wall. Every callback shares the specs list, so a pick made from the dialog changes what
 * the key and the build use.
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
	/// <summary>Kinetic facade: fins built on the selected walls.</summary>
	[Transaction(TransactionMode.Manual)]
	public class KineticCommand : IExternalCommand {
		/// <summary>The last confirmed fin settings, offered again the next time the dialog opens.</summary>
		private static KineticFinParameters last = KineticFinsModel.DefaultShape();

		/// <summary>Load the host's openings, signage areas and freed outline, so what the dialog draws is the final panel.</summary>
		internal static void KineticPreviewContext(Document doc, string spec, WallPath wp,
		                                           List<Rect2> op, KineticDialog d) {
			if (wp == null) return;
			try {
				// Revit lengths are in feet, and 0.3048 converts them to metres, so a 40 ft wall
				// gives 12.192 as the mirror width.
				double hl = wp.Length * 0.3048;
				List<Rect2> oA = op ?? new List<Rect2>();
				List<Rect2> tA = new List<Rect2>();
				// If the text-zone lookup fails, the preview shows no signage areas instead of
				// stopping.
				try { tA = TextZones.For(doc, spec, wp); } catch {}
				List<List<Pt2>> rA = wp.Region;
				// Same finished-facade parameters as the real build:
				// coordinates mirrored with the elevation.
				if (wp.Mirrored) {
					oA = LayoutEngine.MirrorRects(oA, hl);
					tA = LayoutEngine.MirrorRects(tA, hl);
					if (rA != null) rA = LayoutEngine.MirrorRegion(rA, hl);
				}
				d.Openings = oA;
				d.TextAreas = tA;
				d.RegionLoops = rA;
			} catch {}
		}

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
			UIDocument uidoc = commandData.Application.ActiveUIDocument; Document doc = uidoc.Document;
			try {
				List<string> specs = new List<string>();
				// Only walls are collected, and their UniqueId strings become the specs. Any
				// selection error empties the list rather than keeping a partial one.
				try { foreach (ElementId id in uidoc.Selection.GetElementIds()) { if (doc.GetElement(id) is Wall) specs.Add(doc.GetElement(id).UniqueId); } } catch { specs.Clear(); }
				Element refHost = null; List<Rect2> refOp = null;
				// Only the first wall sizes the dialog and the preview. With no walls, the dialog
				// gets default sizes of 12.0 by 4.8.
				WallPath refWall = specs.Count > 0
				                   ? HostRef.Resolve(doc, specs[0], out refHost, out refOp) : null;
				if (refWall != null) refWall = refWall.Planar;
				List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
				using (KineticDialog d = new KineticDialog(last,
				         refWall != null ? refWall.Length * 0.3048 : 12.0,
				         refWall != null ? refWall.Height * 0.3048 : 4.8,
				         specs.Count, mats, "Kinetic facade")) {
					if (specs.Count > 0) {
						KineticPreviewContext(doc, specs[0], refWall, refOp, d);
						d.SetHost(refWall != null ? refWall.Length * 0.3048 : 0,
						          refWall != null ? refWall.Height * 0.3048 : 0,
						          specs.Count, FacadeRunner.HostLabel(specs, 0));
					}
					// pick is declared first so that the walls closure can call it once it is
					// assigned below.
					Action pick = null;
					// This is the prepare step. With no host it forces a pick, and if there is
					// still none, the cancel exception sends LivePreview back to the dialog.
					Action walls = () => { if (specs.Count == 0) { d.PickKind = 0; pick(); if (specs.Count == 0) throw new OperationCanceledException(); } };
					pick = () => {
						int k = d.PickKind >= 0 ? d.PickKind : 0;
						List<string> picked = FacadeRunner.PickHosts(uidoc, k);
						if (picked.Count > 0) {
							specs.Clear(); specs.AddRange(picked);
							Element h0; List<Rect2> op0; WallPath wp0 = HostRef.Resolve(doc, specs[0], out h0, out op0);
							if (wp0 != null) wp0 = wp0.Planar;
							// Overlays are cleared first, so a host that resolves to nothing does
							// not keep the previous wall's openings.
							d.Openings = new List<Rect2>(); d.TextAreas = new List<Rect2>(); d.RegionLoops = null;
							// Show the host's openings and freed outline under
							// the blades right away.
							KineticPreviewContext(doc, specs[0], wp0, op0, d);
							d.SetHost(wp0 != null ? wp0.Length * 0.3048 : 0, wp0 != null ? wp0.Height * 0.3048 : 0,
							          specs.Count, FacadeRunner.HostLabel(specs, k));
						}
					};
					// The key joins the settings and the host ids, so switching hosts counts as a
					// change and forces a rebuild.
					Result r = LivePreview.Run(uidoc, d, "Pelvatra - kinetic facade",
					                           () => SettingsStore.Serialize(d.Result) + "|" + string.Join(";", specs.ToArray()),
					                           () => {
						if (specs.Count == 0) throw new InvalidOperationException("Nothing is selected yet.");
						foreach (string ws in specs) {
							// Kinetic fins already on this wall are deleted before building, so a
							// rerun replaces them instead of stacking new ones.
							foreach (System.Collections.Generic.KeyValuePair<FamilyInstance, PelvatraRecord> old in FacadeService.Items(doc))
								if (old.Value.Kind == "KineticFins" && old.Value.WallId == ws) CorniceService.Delete(doc, old.Key);
							KineticFinService.Build(doc, ws, d.Result, mats, out string _);
						}
					}, walls, pick, null);
					if (r == Result.Succeeded) last = d.Result;
					return r;
				}
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
			catch (Exception ex) { message = ex.Message; return Result.Failed; }
		}
	}
}
