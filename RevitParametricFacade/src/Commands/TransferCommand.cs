/*
 * Lets the user move a project to another Revit version through a .arcx transfer file, either by
 * writing the open document out or by rebuilding such a file into the current document. Execute
 * runs two gate checks and requires an active document. It then shows a two-button chooser whose
 * "export" or "import" string routes to Export or Import; a null answer cancels. Both paths show a
 * busy indicator around the long work and pass a callback that localizes each progress step, then
 * report a summary in a message box.
 */
namespace RevitParametricFacade.Commands;

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class TransferCommand : Autodesk.Revit.UI.IExternalCommand
{
    /// <summary>
    /// Palette for the chooser dialog: Bg is the form and panel background, Ink and Cream fill the
    /// export button, Muted colours the explanatory labels, and Gold outlines the import button.
    /// </summary>
    static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(250, 249, 245);
    static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(24, 24, 22);
    static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(122, 118, 108);
    static readonly System.Drawing.Color Gold = System.Drawing.Color.FromArgb(184, 151, 95);
    static readonly System.Drawing.Color Cream = System.Drawing.Color.FromArgb(244, 239, 230);

    public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData,
        ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        // If either gate stops the command, it cancels before any document access or dialog.
        if (RevitParametricFacade.Core.ComingSoon.Blocked(RevitOwner.Instance, "Older Revit")) return RevitEnums.Cancelled;
        if (!RevitParametricFacade.Core.PelvatraCloud.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;

        var uidoc = commandData.Application.ActiveUIDocument;
        // ActiveUIDocument is null when no document is open. Checking it before the chooser means
        // neither path ever receives a null document.
        if (uidoc == null)
        {
            System.Windows.Forms.MessageBox.Show(RevitOwner.Instance,
                UI.Loc.T("Open a project first (a new empty project to rebuild a transfer file into)."),
                "Pelvatra");
            return RevitEnums.Cancelled;
        }
        var doc = uidoc.Document;
        // The running version number is passed to the chooser to label the export button.
        string action = Ask(doc.Application.VersionNumber);
        if (action == null) return RevitEnums.Cancelled;
        try
        {
            return action == "export" ? Export(doc) : Import(uidoc);
        }
        catch (System.Exception ex)
        {
            Core.Busy.Hide();
            // The log receives the full exception text, while the user sees only its message; any
            // failure in either path ends as Failed rather than propagating to Revit.
            Core.Log.Write("transfer: " + ex);
            System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, ex.Message, "Pelvatra");
            return RevitEnums.Failed;
        }
    }

    static Autodesk.Revit.UI.Result Export(Autodesk.Revit.DB.Document doc)
    {
        // The suggested name joins the sanitized title with the source version, e.g. title
        // "Tower:A" in 2025 gives "Tower_A - Revit 2025.arcx", because ':' is not allowed in
        // Windows file names.
        using var dlg = new System.Windows.Forms.SaveFileDialog
        {
            Filter = UI.Loc.T("Pelvatra transfer file") + " (*.arcx)|*.arcx",
            FileName = Safe(doc.Title) + " - Revit " + doc.Application.VersionNumber + ".arcx",
        };
        if (dlg.ShowDialog(RevitOwner.Instance) != System.Windows.Forms.DialogResult.OK)
            return RevitEnums.Cancelled;

        RevitParametricFacade.Core.Busy.Show(UI.Loc.T("Pelvatra is writing the project for an older Revit..."));
        string summary;
        try
        {
            // Run writes the whole file and returns summary text that is shown to the user once
            // the busy indicator is gone.
            summary = Core.TransferExport.Run(doc, dlg.FileName,
                s => RevitParametricFacade.Core.Busy.Step(UI.Loc.T(s)));
        }
        finally { RevitParametricFacade.Core.Busy.Hide(); }

        long kb = 0;
        // The size is only informational, so a failed lookup shows 0 KB instead of failing an
        // export that already finished. Integer division truncates: 2,560,000 bytes gives 2,500
        // KB.
        try { kb = new System.IO.FileInfo(dlg.FileName).Length / 1024; } catch { }

        System.Windows.Forms.MessageBox.Show(RevitOwner.Instance,
            UI.Loc.T("Saved for an older Revit") + ":\n" + dlg.FileName + "  (" + kb.ToString("#,0") + " KB)\n\n" + summary +
            "\n\n" + UI.Loc.T("Next: open the older Revit (with Pelvatra installed), start a new project from your template, then Pelvatra > Older Revit > Open a transfer file."),
            "Pelvatra");
        return RevitEnums.Succeeded;
    }

    static Autodesk.Revit.UI.Result Import(Autodesk.Revit.UI.UIDocument uidoc)
    {
        var doc = uidoc.Document;
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = UI.Loc.T("Pelvatra transfer file") + " (*.arcx)|*.arcx",
        };
        if (dlg.ShowDialog(RevitOwner.Instance) != System.Windows.Forms.DialogResult.OK)
            return RevitEnums.Cancelled;

        // Walls stand in for "the project is not empty"; a project holding other elements but no
        // walls is rebuilt into without asking.
        int existing = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Wall)).ToElements().Count;
        if (existing > 0)
        {
            if (System.Windows.Forms.MessageBox.Show(RevitOwner.Instance,
                    UI.Loc.T("This project already has walls. The transfer file is best rebuilt in a NEW empty project (from your template). Rebuild it here anyway?"),
                    "Pelvatra", System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes)
                return RevitEnums.Cancelled;
        }

        RevitParametricFacade.Core.Busy.Show(UI.Loc.T("Pelvatra is rebuilding the project..."));
        string revit = "";
        Core.TransferImport.Report rep;
        try
        {
            // The file is parsed before the group starts, so a malformed file fails without
            // opening any transaction. A missing "revit" key yields "" for the group name and the
            // summary.
            var tr = Core.TransferImport.Read(dlg.FileName);
            revit = Core.MiniJson.Str(tr, "revit", "");
            // The group gathers the transactions Run commits, and Assimilate merges them into one
            // undo entry. If Run throws, the group is disposed without Assimilate and its work is
            // rolled back.
            using (var tg = new Autodesk.Revit.DB.TransactionGroup(doc, "Pelvatra - rebuild the project from Revit " + revit))
            {
                tg.Start();
                rep = Core.TransferImport.Run(doc, tr, s => RevitParametricFacade.Core.Busy.Step(UI.Loc.T(s)));
                tg.Assimilate();
            }
        }
        finally { RevitParametricFacade.Core.Busy.Hide(); }

        // Only the native count is always listed. The library, shape and failure lines appear only
        // when their count is above zero, and failures get a bullet instead of a check mark.
        string note = UI.Loc.T("Rebuilt from Revit") + " " + revit + " " + UI.Loc.T("in Revit") + " " + doc.Application.VersionNumber + ":\n\n"
            + "✓  " + rep.Native + " " + UI.Loc.T("native Revit elements (levels, grids, types, walls, floors, roofs, doors, windows, rooms, views, sheets)") + "\n"
            + (rep.Library > 0 ? "✓  " + rep.Library + " " + UI.Loc.T("families placed again from this Revit's library") + "\n" : "")
            + (rep.Shapes > 0 ? "✓  " + rep.Shapes + " " + UI.Loc.T("elements with their exact shape and materials (not editable as families)") + "\n" : "")
            + (rep.Failed > 0 ? "•  " + rep.Failed + " " + UI.Loc.T("items could not be rebuilt (see the Pelvatra log)") + "\n" : "");
        // Free-text notes from the import follow after a blank line, one per line.
        if (rep.Notes.Count > 0) note += "\n" + string.Join("\n", rep.Notes.ToArray());
        System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, note, "Pelvatra");
        return RevitEnums.Succeeded;
    }

    static string Safe(string s)
    {
        // The null fallback is applied inside the loop, so a null title becomes "Project" on the
        // first pass. After that, each invalid file-name character is replaced with '_'.
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = (s ?? "Project").Replace(c, '_');
        // An empty title also falls back to "Project".
        return string.IsNullOrEmpty(s) ? "Project" : s;
    }

    /// <summary>
    /// Builds and shows a modal chooser. It returns "export" or "import" for the clicked button,
    /// and null when the dialog is closed with Escape or the close box.
    /// </summary>
    static string Ask(string version)
    {
        string result = null;
        using (var f = new System.Windows.Forms.Form())
        {
            RevitParametricFacade.UI.Theme.Hook(f);
            f.Text = "Pelvatra - " + RevitParametricFacade.UI.Loc.T("Save for an older Revit");
            f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            f.MinimizeBox = f.MaximizeBox = f.ShowIcon = false;
            f.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            f.BackColor = Bg; f.Font = new System.Drawing.Font("Segoe UI", 9.5f); f.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None; f.KeyPreview = true;

            // All sizes go through HiDpi.P, and AutoScaleMode is None, so WinForms does not scale
            // them a second time.
            int W = RevitParametricFacade.UI.HiDpi.P(470);
            var col = new System.Windows.Forms.TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly,
                Location = new System.Drawing.Point(RevitParametricFacade.UI.HiDpi.P(26), RevitParametricFacade.UI.HiDpi.P(22)),
                BackColor = Bg,
            };
            var btnFont = new System.Drawing.Font("Segoe UI Semibold", 10f);
            System.Func<string, RevitParametricFacade.UI.PillButton> button = txt =>
            {
                // Height is measured with word wrap at the button width minus 32 scaled pixels,
                // plus 26 for padding, with a floor of 56. Long translated labels therefore grow
                // the button instead of being clipped.
                var sz = System.Windows.Forms.TextRenderer.MeasureText(txt, btnFont, new System.Drawing.Size(W - RevitParametricFacade.UI.HiDpi.P(32), int.MaxValue),
                    System.Windows.Forms.TextFormatFlags.WordBreak);
                return new RevitParametricFacade.UI.PillButton
                {
                    Text = txt, Font = btnFont,
                    Size = new System.Drawing.Size(W, System.Math.Max(RevitParametricFacade.UI.HiDpi.P(56), sz.Height + RevitParametricFacade.UI.HiDpi.P(26))),
                    Margin = new System.Windows.Forms.Padding(0),
                };
            };
            System.Func<string, System.Windows.Forms.Label> sub = txt => new System.Windows.Forms.Label
            {
                Text = txt, ForeColor = Muted, AutoSize = true, MaximumSize = new System.Drawing.Size(W, 0),
                Margin = new System.Windows.Forms.Padding(RevitParametricFacade.UI.HiDpi.P(4), RevitParametricFacade.UI.HiDpi.P(6), 0, RevitParametricFacade.UI.HiDpi.P(16)),UseMnemonic = false,
            };
            col.Controls.Add(new System.Windows.Forms.Label
            {
                Text = RevitParametricFacade.UI.Loc.T("Save for an older Revit"), Font = new System.Drawing.Font("Georgia", 15f), ForeColor = Ink,
                AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 0, 0, RevitParametricFacade.UI.HiDpi.P(6)),UseMnemonic = false,
            });
            col.Controls.Add(sub(UI.Loc.T("Revit cannot save to an older version. Pelvatra carries the project as data and rebuilds it in the older Revit: walls, floors, roofs, ceilings, doors, windows, rooms, levels, grids, types with their layers, materials, views and sheets as native elements; families from the older Revit's library; everything else with its exact shape and materials.")));
            var b1 = button(UI.Loc.T("1.  Export this project (Revit") + " " + version + ")"); b1.Fill = Ink; b1.TextColor = Cream;
            col.Controls.Add(b1);
            col.Controls.Add(sub(UI.Loc.T("Writes an Pelvatra transfer file (.arcx).")));
            var b2 = button(UI.Loc.T("2.  Open a transfer file here (rebuild it in this Revit)")); b2.Fill = Bg; b2.TextColor = Ink; b2.Border = Gold;
            col.Controls.Add(b2);
            col.Controls.Add(sub(UI.Loc.T("In the older Revit: start a new project from your template, then open the .arcx file. Pelvatra must be installed in that Revit too.")));

            f.Controls.Add(col);
            // Width adds 52 for the panel's 26-pixel left offset mirrored on the right. Height
            // adds 40 to the panel's preferred height: the 22-pixel top offset plus 18 below.
            f.ClientSize = new System.Drawing.Size(W + RevitParametricFacade.UI.HiDpi.P(52), col.PreferredSize.Height + RevitParametricFacade.UI.HiDpi.P(40));
            // result is set before Close so that ShowDialog returns with the chosen action; any
            // other way of closing leaves it null.
            b1.Click += (a, b) => { result = "export"; f.Close(); };
            b2.Click += (a, b) => { result = "import"; f.Close(); };
            // KeyPreview, set above, lets the form see Escape even while a button has focus.
            f.KeyDown += (s, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Escape) f.Close(); };
            f.ShowDialog(RevitOwner.Instance);
        }
        return result;
    }
}
