using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>
    /// START CONNECT: choose SketchUp and/or 3ds Max, put the receiver into them, start the live
    /// link and send the model. The exchange files go to LiveLink.Folder.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ConnectStartCommand : IExternalCommand
    {
        static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(250, 249, 245);
        static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(24, 24, 22);
        static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(122, 118, 108);
        static readonly System.Drawing.Color Cream = System.Drawing.Color.FromArgb(244, 239, 230);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!ConnectTrial.Ensure(RevitOwner.Instance)) return RevitEnums.Cancelled;
            if (!TrialQuota.MayCreate(RevitOwner.Instance, "connect")) return RevitEnums.Cancelled;
            Document doc = commandData.Application.ActiveUIDocument.Document;
            try
            {
                LiveLink.AppInfo su = Find(true), max = Find(false);
                ConnectChoice c = Ask(su, max);
                if (c == null) return RevitEnums.Cancelled;
                // The first session of the trial is spent when it starts; later starts run
                // within its time.
                bool spend = TrialQuota.Left("connect") > 0;
                int sent = Run(doc, c);
                if (!LiveLink.Active) return RevitEnums.Cancelled;
                if (spend) TrialQuota.Used1(RevitOwner.Instance, "connect");
                var lines = new List<string>();
                foreach (LiveLink.AppInfo a in new[] { c.SketchUp ? su : null, c.Max ? max : null })
                {
                    if (a == null) continue;
                    bool launched = c.Open && LiveLink.Launch(a);
                    if (a.Version == null)
                        lines.Add(a.Name + ": " + Loc.T("not found on this computer. The model waits in the exchange folder until it is installed."));
                    else if (LiveLink.Listening(a))
                        lines.Add(a.Name + ": " + Loc.T("receiving."));
                    else
                        lines.Add(a.Name + ": " + (launched ? Loc.T("starting. ") : "")
                            + Loc.T("the model comes in once Pelvatra Connect runs there. To load it by hand:") + "\n    " + LiveLink.LoadLine(a));
                }
                MessageBox.Show(RevitOwner.Instance, Loc.T("Pelvatra Connect is on") + ": " + sent + " "
                    + Loc.T("elements sent") + (c.Live ? " " + Loc.T("and every change follows.") : ".")
                    + "\n\n" + string.Join("\n", lines), "Pelvatra");
                return RevitEnums.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return RevitEnums.Failed; }
        }

        /// <summary>
        /// The link as chosen: which programs, live or on demand, the whole project; then the
        /// first full push. Returns how many elements were sent.
        /// </summary>
        public static int Run(Document doc, ConnectChoice c)
        {
            LiveLink.ToSketchUp = c.SketchUp;
            LiveLink.ToMax = c.Max;
            LiveLink.Live = c.Live;
            LiveLink.WholeProject = c.Whole;
            LiveLink.Start(doc);
            LiveLink.Push(doc, true, true);
            return LiveLink.LastSent;
        }

        /// <summary>
        /// SketchUp or 3ds Max with the receiver written into every installed version. A missing
        /// receiver is logged and the program is still found.
        /// </summary>
        static LiveLink.AppInfo Find(bool sketchUp)
        {
            try { return sketchUp ? LiveLink.FindSketchUp(true) : LiveLink.FindMax(true); }
            catch (Exception e)
            {
                Log.Write("connect install " + (sketchUp ? "SketchUp" : "3ds Max") + ": " + e.Message);
                return sketchUp ? LiveLink.FindSketchUp(false) : LiveLink.FindMax(false);
            }
        }

        static string Found(LiveLink.AppInfo a)
        {
            if (a.Version != null) return a.Name + " " + a.Version + (a.Running ? " (" + Loc.T("open") + ")" : "");
            return a.Name + " (" + Loc.T("not found") + ")";
        }

        /// <summary>The choice, or null when the window is closed without starting.</summary>
        static ConnectChoice Ask(LiveLink.AppInfo su, LiveLink.AppInfo max)
        {
            ConnectChoice result = null;
            int W = HiDpi.P(420);
            TableLayoutPanel col;
            using (var f = Window(Loc.T("Live link to SketchUp and 3ds Max"), W, out col))
            {
                var cSu = Box(Found(su), LiveLink.ToSketchUp, W);
                var cMax = Box(Found(max), LiveLink.ToMax, W);
                var cLive = Box(Loc.T("Live: every change in Revit follows a moment later"), LiveLink.Live, W);
                var cOpen = Box(Loc.T("Open the program if it is not running"), true, W);
                var cWhole = Box(Loc.T("The whole project (not only the 3D view)"), LiveLink.WholeProject, W);
                foreach (var c in new[] { cSu, cMax, cLive, cOpen, cWhole }) col.Controls.Add(c);
                col.Controls.Add(Note(Loc.T("The model is placed exactly where it is in Revit; categories become tags / layers."), W));
                var go = Go(Loc.T("Start Connect"), W);
                col.Controls.Add(go);
                // Start needs at least one program.
                EventHandler some = (a, b) => go.Enabled = cSu.Checked || cMax.Checked;
                cSu.CheckedChanged += some; cMax.CheckedChanged += some;
                some(null, null);
                go.Click += (a, b) =>
                {
                    result = new ConnectChoice
                    {
                        SketchUp = cSu.Checked, Max = cMax.Checked,
                        Live = cLive.Checked, Open = cOpen.Checked, Whole = cWhole.Checked
                    };
                    f.Close();
                };
                Show(f, col, W);
            }
            return result;
        }

        // ---- the small Connect windows (Start, Receive): a title, rows and one button ----

        internal static System.Windows.Forms.Form Window(string title, int W, out TableLayoutPanel col)
        {
            var f = new System.Windows.Forms.Form();
            Theme.Hook(f);
            f.Text = "Pelvatra - Connect";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MinimizeBox = f.MaximizeBox = f.ShowIcon = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.BackColor = Bg; f.Font = new Font("Segoe UI", 9.5f); f.AutoScaleMode = AutoScaleMode.None; f.KeyPreview = true;
            col = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                Location = new System.Drawing.Point(HiDpi.P(26), HiDpi.P(22)), BackColor = Bg,
            };
            col.Controls.Add(new System.Windows.Forms.Label
            {
                Text = title, Font = new Font("Georgia", 14f), ForeColor = Ink,
                AutoSize = true, MaximumSize = new Size(W, 0), Margin = new Padding(0, 0, 0, HiDpi.P(10)), UseMnemonic = false,
            });
            return f;
        }

        internal static System.Windows.Forms.CheckBox Box(string txt, bool on, int W)
        {
            return new System.Windows.Forms.CheckBox
            {
                Text = txt, Checked = on, ForeColor = Ink, AutoSize = true, MaximumSize = new Size(W, 0),
                Margin = new Padding(0, HiDpi.P(4), 0, HiDpi.P(4)), UseMnemonic = false,
            };
        }

        internal static System.Windows.Forms.Label Note(string txt, int W)
        {
            return new System.Windows.Forms.Label
            {
                Text = txt, ForeColor = Muted, AutoSize = true, MaximumSize = new Size(W, 0),
                Margin = new Padding(0, HiDpi.P(8), 0, HiDpi.P(14)), UseMnemonic = false,
            };
        }

        internal static PillButton Go(string txt, int W)
        {
            var go = new PillButton
            {
                Text = txt, Font = new Font("Segoe UI Semibold", 10f),
                Size = new Size(W, HiDpi.P(46)), Margin = new Padding(0),
            };
            go.Fill = Ink; go.TextColor = Cream;
            return go;
        }

        /// <summary>Shown modal over Revit; Escape closes it without a choice.</summary>
        internal static void Show(System.Windows.Forms.Form f, TableLayoutPanel col, int W)
        {
            f.Controls.Add(col);
            f.ClientSize = new Size(W + HiDpi.P(52), col.PreferredSize.Height + HiDpi.P(40));
            f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
            f.ShowDialog(RevitOwner.Instance);
        }
    }
}
