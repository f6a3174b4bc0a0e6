/*
 * Removes the add-in for the current user and returns an exit code: 0 on success, and also when
 * another process already holds the named mutex; 1 on cancel or failure; 2 when a silent run finds
 * Revit open. Interactive runs confirm, wait for Revit to close and report through message boxes.
 * Silent runs open no window and only log. The removal itself is one call to Core.Uninstall.
 */
using System;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelvatraSetup
{
    /// <summary>
    /// The program Windows runs from Apps &gt; Installed apps. Interactive runs
    /// ask and report with message boxes; silent runs (/S, /VERYSILENT) never
    /// open a window - the same code, driven by switches.
    /// </summary>
    internal static class UninstallProgram
    {
        private const string Title = "Remove Pelvatra";

        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = false;
            foreach (string a in args)
            {
                // Case, surrounding spaces and leading slashes or dashes are ignored, so "/S",
                // "-s" and " /VERYSILENT" all select silent mode; any other argument is ignored.
                string k = a.Trim().ToLowerInvariant().TrimStart('/', '-');
                if (k == "s" || k == "silent" || k == "quiet" || k == "q" || k == "verysilent")
                    silent = true;
            }

            bool created;
            // If another process already holds this name, created is false and the run exits with
            // 0 without removing anything.
            using (new Mutex(true, @"Local\PelvatraSetup", out created))
            {
                if (!created) return 0;

                if (!silent)
                {
                    Application.EnableVisualStyles();
                    if (MessageBox.Show(
                        "Remove Pelvatra for Revit from this computer?\n\nYour Revit projects are not touched, and your Pelvatra sign-in is kept.",
                        Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                        return 1;
                }

                // The check repeats after each Retry, so removal starts only once no Revit process
                // is found. A silent run cannot ask, so it gives up with code 2.
                while (Core.RevitRunning())
                {
                    if (silent)
                    {
                        Log.Write("silent uninstall: Revit is running - nothing removed");
                        return 2;
                    }
                    if (MessageBox.Show("Please close Revit first, then select Retry.",
                        Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Information) != DialogResult.Retry)
                        return 1;
                }

                try
                {
                    // Progress is discarded because no window shows it. Any exception from the
                    // removal lands in the catch below.
                    Core.Uninstall((f, y, p) => { });
                    if (!silent)
                        MessageBox.Show("Pelvatra has been removed from Revit.",
                            Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                catch (Exception ex)
                {
                    Log.Write("uninstall failed: " + ex);
                    if (!silent)
                        MessageBox.Show(Core.Friendly(ex), Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
            }
        }
    }
}
