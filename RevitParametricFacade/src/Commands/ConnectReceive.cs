using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// What SketchUp or 3ds Max sends to Revit ("Send to Revit"): a scene file written into
    /// LiveLink.Folder as Incoming (the program writes it under another name and renames it, so
    /// the file is whole once it is there). LiveLink polls for it while Revit is idle; the
    /// Receive button takes it too, or opens a scene file. The scene is read, what was found is
    /// shown, and it is built as Revit elements.
    /// </summary>
    public static class ConnectReceive
    {
        public static string Incoming { get { return Path.Combine(LiveLink.Folder, "to_revit.txt"); } }
        /// <summary>The last scene taken, kept so it can be opened again.</summary>
        public static string Received { get { return Path.Combine(LiveLink.Folder, "received.txt"); } }

        static bool busy;
        static DateTime lastLook = DateTime.MinValue;

        /// <summary>Called while Revit is idle: a scene that has arrived is taken and received,
        /// behind the same gates as the Receive button.</summary>
        public static void Poll(Document doc)
        {
            // One look a second is enough, and never while a receive is running.
            if (busy || doc == null || (DateTime.UtcNow - lastLook).TotalSeconds < 1) return;
            lastLook = DateTime.UtcNow;
            if (!File.Exists(Incoming)) return;
            busy = true;
            try
            {
                string path = Take();
                if (path == null) return;
                if (!ConnectTrial.Ensure(RevitOwner.Instance)) return;
                if (!TrialQuota.MayCreate(RevitOwner.Instance, "connect")) return;
                Receive(doc, path);
            }
            catch (Exception e) { Log.Write("connect receive: " + e.Message); }
            finally { busy = false; }
        }

        /// <summary>The scene that arrived, moved to Received so it is taken once; null when none
        /// is waiting.</summary>
        public static string Take()
        {
            try
            {
                if (!File.Exists(Incoming)) return null;
                if (File.Exists(Received)) File.Delete(Received);
                File.Move(Incoming, Received);
                return Received;
            }
            catch (Exception e) { Log.Write("connect take: " + e.Message); return null; }
        }

        /// <summary>The scene read and sorted into walls, slabs, openings, levels and pieces.</summary>
        public static CxScene Read(string path)
        {
            CxScene s = CxScene.Read(path);
            s.Classify();
            s.Analyse();
            return s;
        }

        /// <summary>Reads the scene, shows what was found and builds it. Called behind the
        /// gates.</summary>
        public static Result Receive(Document doc, string path)
        {
            busy = true;
            try
            {
                CxScene s;
                Busy.Show(Loc.T("Pelvatra Connect: reading the model..."));
                try { s = Read(path); }
                finally { Busy.Hide(); }
                if (s.Objects.Count == 0)
                {
                    MessageBox.Show(RevitOwner.Instance, Loc.T("Nothing to build was found in") + "\n" + path, "Pelvatra");
                    return RevitEnums.Cancelled;
                }
                ConnectImportOptions opt = Ask(s);
                if (opt == null) return RevitEnums.Cancelled;
                // The first session of the trial is spent on its first use.
                bool spend = TrialQuota.Left("connect") > 0;
                string done = ConnectImportService.Build(doc, s, opt);
                if (spend) TrialQuota.Used1(RevitOwner.Instance, "connect");
                MessageBox.Show(RevitOwner.Instance, Loc.T("Built in Revit") + ":\n\n" + done, "Pelvatra");
                return RevitEnums.Succeeded;
            }
            finally { busy = false; }
        }

        /// <summary>What was found, and how to build it; null when the window is closed without
        /// building.</summary>
        static ConnectImportOptions Ask(CxScene s)
        {
            ConnectImportOptions result = null;
            var opt = new ConnectImportOptions();
            int W = HiDpi.P(440);
            TableLayoutPanel col;
            string from = s.From == "max" ? "3ds Max" : "SketchUp";
            using (var f = ConnectStartCommand.Window(Loc.T("Found in") + " " + from + (s.Title != "" ? " - " + s.Title : ""), W, out col))
            {
                col.Controls.Add(ConnectStartCommand.Note(s.Summary(), W));
                var cDoors = ConnectStartCommand.Box(Loc.T("Doors and windows as families of this project"), opt.DoorFamilies, W);
                var cFurn = ConnectStartCommand.Box(Loc.T("Furniture as families"), opt.FurnitureFamilies, W);
                var cLevels = ConnectStartCommand.Box(Loc.T("New levels where the model has them"), opt.Levels, W);
                foreach (var c in new[] { cDoors, cFurn, cLevels }) col.Controls.Add(c);
                var go = ConnectStartCommand.Go(Loc.T("Build in Revit"), W);
                col.Controls.Add(go);
                go.Click += (a, b) =>
                {
                    opt.DoorFamilies = cDoors.Checked; opt.FurnitureFamilies = cFurn.Checked; opt.Levels = cLevels.Checked;
                    result = opt;
                    f.Close();
                };
                ConnectStartCommand.Show(f, col, W);
            }
            return result;
        }
    }
}
