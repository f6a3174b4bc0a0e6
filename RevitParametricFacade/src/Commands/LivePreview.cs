using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
	/// <summary>Runs one gated tool: wraps the surface's counted and allowance gates when its tool is one, then drives the live preview.</summary>
	public static class LivePreview {
		/// <summary>A dialog draft rebuild is running: any surface built inside this pass is the throwaway preview (IsPreview), never the operation's own contribution.</summary>
		public static bool Draft;
		/// <summary>A draft rebuild inside this pass found missing source and left without building: its cached appearance was shown instead, and the pass must not be measured as the surface's one true build.</summary>
		public static bool DraftUsed;

		/// <param name="key">Called after each build; when the value has not
		/// changed since the last build, the preview is assimilated without
		/// rebuilding - so closing with the unchanged dialog keeps the
		/// preview instead of building it again.</param>
		/// <param name="build">Called inside the open transaction group; may throw to report an error.</param>
		public static Result Run(UIDocument uidoc, System.Windows.Forms.Form dlg, string name, Func<string> key,
		                         Action build, Action prepare = null, Action placeBase = null,
		                         Func<bool> allowCreate = null) {
			// Done runs in finally on every path, and ok is true only for a successful result, so
			// a held operation is released on cancel or exception.
			LiveGate gate = LiveGate.For(name, allowCreate, dlg);
			if (gate == null) return RunCore(uidoc, dlg, name, key, build, prepare, placeBase, allowCreate);
			bool ok = false;
			try { Result r = RunCore(uidoc, dlg, name, key, build, prepare, placeBase, gate.Allow);
				ok = r == Result.Succeeded; return r; }
			finally { gate.Done(ok); }
		}

		/// <summary>Appearance key for the convergence check.
		/// It includes a per-dialog revision, so a changed dialog never
		/// matches the earlier build. A throwing key gives null, which never
		/// counts as converged.</summary>
		private static string SafeKey(Func<string> key, ILivePreview lp) {
			// For example, key "abc" at revision 3 gives "abc#3".
			try { return (key != null ? key() : "") + "#" + (lp != null ? lp.Revision : 0); }
			catch { return null; }
		}

		private static HashSet<long> Snapshot(Document doc) {
			// Ids of family instances and direct shapes, so a build's new elements can be found
			// for zooming.
			HashSet<long> ids = new HashSet<long>(LongKey.Instance);
			try { foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElementIds()) ids.Add(RevitCompat.Value(id)); } catch {}
			try { foreach (ElementId id in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElementIds()) ids.Add(RevitCompat.Value(id)); }
			catch { }
			return ids;
		}
		private static List<ElementId> Added(Document doc, HashSet<long> before) {
			List<ElementId> ids = new List<ElementId>();
			foreach (long v in Snapshot(doc)) if (!before.Contains(v)) ids.Add(RevitCompat.Id(v));
			return ids;
		}
		private static void Reveal(UIDocument uidoc, List<ElementId> ids) {
			try { if (ids.Count > 0) uidoc.ShowElements(ids); } catch {}
			Refresh(uidoc);
		}
		private static void Refresh(UIDocument uidoc) { try { uidoc.RefreshActiveView(); } catch {} }

		private static Result RunCore(UIDocument uidoc, System.Windows.Forms.Form dlg, string name, Func<string> key, Action build, Action prepare, Action pick, Func<bool> allowCreate) {
			Document doc = uidoc.Document;
			ILivePreview lp = dlg as ILivePreview;
			TransactionGroup tg = null;
			bool open = false, zoomed = false;
			string builtKey = null;
			bool draftShown = false;

			Action roll = () => {
				// Clearing the key means a rolled-back preview can never match as converged.
				if (open) { try { tg.RollBack(); } catch {} open = false; }
				builtKey = null;
			};
			Action start = () => { tg = new TransactionGroup(doc, name); tg.Start(); open = true; };

			Func<bool, string> buildNow = zoom => {
				// Each preview starts from a model with the previous preview removed.
				roll();
				try {
					HashSet<long> before = Snapshot(doc);
					start();
					Draft = true;
					DraftUsed = false;
					Stopwatch sw = Stopwatch.StartNew();
					// Draft is cleared even when the build throws, so the final build never runs
					// as a draft.
					try { build(); } finally { Draft = false; }
					Log.Write(name + " preview built in " + sw.ElapsedMilliseconds + " ms" + (DraftUsed ? " (draft)" : ""));
					draftShown = DraftUsed;
					builtKey = SafeKey(key, lp);
					List<ElementId> fresh = Added(doc, before);
					// The view zooms to new elements only on the first preview of a run. Later
					// previews just refresh.
					if (zoom && !zoomed && fresh.Count > 0) { zoomed = true; Reveal(uidoc, fresh); }
					else Refresh(uidoc);
					return null;
				}
				catch (Autodesk.Revit.Exceptions.OperationCanceledException) { roll(); return "Cancelled"; }
				catch (Exception ex) { roll(); Log.Write(name + " preview failed: " + ex); return ex.Message; }
				finally { Busy.Hide(); }
			};

			try {
				// With no prepare step, preparation counts as already done.
				bool prepared = prepare == null;
				Func<bool> ensurePrepared = () => {
					if (prepared) return true;
					try { prepare(); prepared = true; return true; }
					catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return false; }
					catch (System.OperationCanceledException) { return false; }
				};
				if (lp != null) {
					lp.EnableLivePreview();
					// Lets the dialog trigger a preview itself, in addition to the Retry result.
					lp.LiveBuilder = () => buildNow(true);
				}
				DialogResult result;
				while (true) {
					result = dlg.ShowDialog(RevitOwner.Instance);
					if (result == DialogResult.Retry) {
						// A cancelled or failed prepare returns to the dialog without building.
						if (!ensurePrepared()) continue;
						string err = buildNow(true);
						if (lp != null) lp.ShowPreviewNote(err == null ? "Preview is in the Revit model now" : "Preview failed: " + err);
						continue;
					}
					// The preview is removed before picking, because the pick changes the hosts it
					// was built on.
					if (result == DialogResult.Yes && pick != null) { roll(); try { pick(); } catch (Autodesk.Revit.Exceptions.OperationCanceledException) {} catch (Exception ex) { MessageBox.Show(RevitOwner.Instance, ex.Message, "Pelvatra"); } continue; }
					if (result == DialogResult.Ignore) {
						// PickObject only holds the dialog hidden while the user navigates; the
						// picked element is not used.
						try { uidoc.Selection.PickObject(ObjectType.Element, "Pelvatra: orbit, pan and zoom the view freely - press Esc to come back to the Pelvatra window"); }
						catch { /* Esc returns to the dialog */ }
						continue;
					}
					// Any other result, including X or Esc, removes the preview and cancels.
					if (result != DialogResult.OK) { roll(); Refresh(uidoc); return Result.Cancelled; }
					// Free trial quotas decline before the build starts,
					// while Cancel or a Retry preview remains silent.
					if (allowCreate != null) {
						bool allowed = true;
						try { allowed = allowCreate(); }
						catch (Exception ex) { Log.Write(name + " allow: " + ex.Message); }
						if (!allowed) continue;      // back into the unrolled dialog
					}
					// Converged preview: closing with the unchanged
					// dialog keeps the model as it is (no rollback, no build)
					// - but only when the preview shown is the recomposed
					// one, never a draft fallback.
					if (open && builtKey != null && builtKey == SafeKey(key, lp) && !draftShown) { tg.Assimilate(); open = false; return Result.Succeeded; }
					roll();   // normal OK path: remove the discarded preview
					// If prepare is cancelled here, the loop reopens the dialog.
					if (ensurePrepared()) break;
				}
				// The final build runs in a new group with Draft off. If it throws, the finally
				// block rolls it back and the exception reaches the command.
				start();
				Draft = false;
				Stopwatch sw = Stopwatch.StartNew();
				build();
				Log.Write(name + " built in " + sw.ElapsedMilliseconds + " ms");
				tg.Assimilate(); open = false;
				Refresh(uidoc);
				return Result.Succeeded;
			}
			finally {
				if (lp != null) lp.LiveBuilder = null;
				roll();          // also removes the preview when X, Esc or a failure closes the dialog
				Busy.Hide();
			}
		}
	}
}
