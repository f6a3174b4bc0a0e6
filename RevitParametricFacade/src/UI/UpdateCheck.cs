using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Looks for a newer Pelvatra once per Revit start. SelfUpdate downloads and verifies it in
    /// the background; at the next idle moment the person is asked, and Update points the
    /// manifest at the new file, which Revit loads from its next start.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>The build of this copy (the number App writes into the log).</summary>
        public const int Build = 275;

        static UIControlledApplication app;
        static volatile SelfUpdate.Ready ready;

        public static void Register(UIControlledApplication application)
        {
            try
            {
                // A build already set for the next start needs nothing more this session.
                int staged = SelfUpdate.Prepared(Build);
                if (staged > 0)
                {
                    Log.Write("update: build " + staged + " is set - Revit uses it from its next start");
                    return;
                }
                app = application;
                app.Idling += OnIdling;
                SafeThreads.Make(delegate { ready = SelfUpdate.Prepare(Build); }).Start();
            }
            catch (Exception ex) { Log.Write("update check: " + ex.Message); }
        }

        static void OnIdling(object sender, IdlingEventArgs e)
        {
            SelfUpdate.Ready r = ready;
            if (r == null) return;
            // Asked once: the handler leaves before the question is shown.
            ready = null;
            try { app.Idling -= OnIdling; } catch { }
            if (MessageBox.Show(RevitOwner.Instance,
                    "A new Pelvatra (build " + r.Build + ") is ready.\n\nUpdate now? Revit uses it from its next start; " +
                    "this session keeps working as it is.",
                    "Pelvatra - Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            string why;
            if (SelfUpdate.Finish(r, out why))
                MessageBox.Show(RevitOwner.Instance, "Pelvatra build " + r.Build + " opens with the next Revit start.",
                    "Pelvatra - Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(RevitOwner.Instance, "The update could not be set: " + why +
                    "\n\nPelvatra tries again at the next Revit start.",
                    "Pelvatra - Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
