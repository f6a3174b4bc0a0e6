// Modes:
//   (none)                wizard
//   /silent [/u|/uninstall] [/versions=2025,2026]   unattended
//   /uninstall            wizard, uninstall page
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PelvatraSetup
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool uninstall = false;
            bool silent = false;
            string renderScreens = null, renderVideo = null;
            List<int> yearArg = new List<int>();
            foreach (string raw in args)
            {
                // Trims, lowercases and strips leading slashes or dashes, so "/Silent", "-s" and
                // "silent" all match the same switch.
                string a = raw.Trim().ToLowerInvariant().TrimStart('/', '-');
                if (a == "uninstall" || a == "u") uninstall = true;
                else if (a == "s" || a == "silent" || a == "quiet" || a == "q" || a == "verysilent") silent = true;
                else if (a.StartsWith("versions="))
                {
                    // Substring(9) skips "versions="; each comma- or semicolon-separated part is
                    // kept only if it parses as an integer that Core.Years contains.
                    foreach (string y in a.Substring(9).Split(',', ';'))
                    {
                        int v;
                        if (int.TryParse(y.Trim(), out v) && Core.Years.Contains(v)) yearArg.Add(v);
                    }
                }
                else if (a.StartsWith("render-screens=")) renderScreens = raw.Trim().Substring(raw.Trim().IndexOf('=') + 1);
                else if (a.StartsWith("render-video=")) { renderVideo = raw.Trim().Substring(raw.Trim().IndexOf('=') + 1); renderScreens = renderVideo; }
            }

            // only one instance at a time
            bool created;
            // created is true only when this process got the named mutex; it stays held until the
            // using block ends.
            using (Mutex mutex = new Mutex(true, "Local\\PelvatraSetup", out created))
            {
                // A second instance quits with 0 unless a render switch was given.
                if (!created && renderScreens == null) return 0;

                if (silent) return uninstall ? SilentUninstall() : SilentInstall(yearArg);

                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Video is tested before screens because a video argument also fills
                // renderScreens.
                if (renderVideo != null) { SetupForm.RenderVideo(renderVideo); return 0; }
                if (renderScreens != null) { SetupForm.RenderScreens(renderScreens); return 0; }
                System.Windows.Forms.Application.Run(new SetupForm(uninstall));
                return 0;
            }
        }

        static int SilentInstall(List<int> years)
        {
            // With no valid /versions years, every year in Core.Years is installed.
            if (years.Count == 0) years.AddRange(Core.Years);
            // Exit codes are 0 on success, 1 on an exception, and 2 when Revit is running.
            if (Core.RevitRunning()) { Log.Write("silent install: Revit is running - nothing installed"); return 2; }
            try
            {
                // The progress callback does nothing, since silent mode has no UI.
                Core.Install(years, delegate(double f, int y, string p) { });
                return 0;
            }
            catch (Exception e) { Log.Write("silent install failed: " + e); return 1; }
        }

        static int SilentUninstall()
        {
            if (Core.RevitRunning()) { Log.Write("silent uninstall: Revit is running - nothing removed"); return 2; }
            try
            {
                Core.Uninstall(delegate(double f, int y, string p) { });
                return 0;
            }
            catch (Exception e) { Log.Write("silent uninstall failed: " + e); return 1; }
        }
    }
}
