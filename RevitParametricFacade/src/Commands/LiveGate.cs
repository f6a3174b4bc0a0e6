using System;
using System.Windows.Forms;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands {
	// ----------------------------------------------------------------------
	// Counted and operation limits for the gated tools.
	//
	// Text and cornice edits draw on a free-trial quota; canopy and
	// morphology runs hold an operation from their tool allowance, which is
	// committed when the build succeeds and released otherwise. The check
	// runs as LivePreview's allowCreate, after the dialog's own Allow.
	// ----------------------------------------------------------------------
	internal sealed class LiveGate {
		readonly System.Func<bool> inner;            // the dialog's own Allow, if any
		readonly string trial;                        // free trial: quota kind
		readonly ToolAllowance allowance;             // per-operation allowance
		readonly DialogBase dialog;
		string op, sub0, leftText;
		LiveGate(System.Func<bool> inner, string trial, ToolAllowance allowance, DialogBase dialog) {
			this.inner = inner; this.trial = trial; this.allowance = allowance; this.dialog = dialog;
		}

		/// <summary>Wrap this dialog's surface when its tool is one whose
		/// operations are counted or allowance-limited; other tools get null.</summary>
		public static LiveGate For(string name, System.Func<bool> allowCreate, Form dlg) {
			string trial = null; ToolAllowance allowance = null;
			switch (name) {
			case "Pelvatra - edit text":      trial = "text";     break;
			case "Pelvatra - edit cornice":   trial = "cornice";  break;
			case "Pelvatra - edit canopy":    allowance = ToolAllowance.Canopy; break;
			case "Pelvatra - morphology":
			case "Pelvatra - edit morphology":allowance = ToolAllowance.Concept; break;
			default: return null;
			}
			LiveGate g = new LiveGate(allowCreate, trial, allowance, dlg as DialogBase);
			try {
				if (g.dialog != null) {
					// Trial tools show their quota kind. Allowance tools read the remaining count
					// once the dialog is shown.
					if (trial != null) { g.dialog.QuotaKind = trial; }
					else g.dialog.Shown += g.OnShown;
				}
			} catch {}
			return g;
		}

		/// <summary>May this confirmed run build? Used as LivePreview's
		/// allowCreate, so it is only asked on OK. An operation already held
		/// from an earlier attempt is reused.</summary>
		public bool Allow() {
			if (inner != null && !inner.Invoke()) return false;
			if (trial != null) return TrialQuota.MayCreate(RevitOwner.Instance, trial);
			// An operation is held across repeated OK attempts, so a declined or retried OK never
			// begins a second one.
			if (op != null) { return true; }
			string why;
			if (!allowance.Begin(RevitOwner.Instance, out why)) return false;
			// Begin hands back the operation handle through why, and that handle is what Done
			// commits or releases.
			op = why; return true;
		}

		/// <summary>The run is done: count the build against the quota, or
		/// give back an operation whose run did not succeed.</summary>
		public void Done(bool ok) {
			try {
				// A trial build is counted only on success. Nothing is held, so nothing needs
				// releasing.
				if (trial != null) { if (ok) TrialQuota.Used1(RevitOwner.Instance, trial); return; }
				if (op != null) { if (ok) allowance.Commit(op); else allowance.Release(op); }
			} catch (Exception ex) { Log.Write("tool limit: " + ex.Message); }
			// Cleared even when commit or release throws, so a later Done cannot act on the same
			// operation twice.
			op = null;
		}

		void OnShown(object sender, EventArgs e) {
			// The original subtitle is saved so the remaining count is appended to it only once.
			try { sub0 = dialog.SubtitleText;
				System.Threading.ThreadPool.QueueUserWorkItem(ReadLeft); } catch {}
		}
		void ReadLeft(object state) { // off the UI thread: the server may be slow
			try {
				// A null result from Refresh is taken as a good read. Any other result leaves the
				// subtitle unchanged.
				if (allowance.Refresh(10000) == null) { leftText = allowance.LeftText;
					// BeginInvoke moves the update back to the UI thread, and it is skipped once
					// the dialog is disposed.
					if (leftText.Length > 0 && !dialog.IsDisposed) dialog.BeginInvoke((System.Windows.Forms.MethodInvoker)ShowLeft); }
			} catch {}
		}
		void ShowLeft() { try { dialog.SubtitleText = sub0 + "   ·   " + leftText; } catch {} }
	}
}
