/*
 * Edits one set of kinetic-fin or relief-rib parameters and draws a live 3D preview of them on the
 * host wall or face. The constructor deep-copies the incoming parameters into `cur`, builds the
 * numbered sections and wires their events, then calls LoadP to push `cur` into the controls with
 * `Loading` set. When not loading, OnChanged calls ReadInto to copy the controls back into `cur`,
 * then shows or hides the controls that apply to the current style and pattern. The five motion
 * curves are edited in place inside `cur` by the shared CurveEditor. Draw rebuilds the fins from
 * `cur` every time it paints. OnAccept and Pick publish a separate copy as `Result`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // Kinetic fins or parametric ribs for the whole facade: fins that turn around their own axis
    // along curves across the wall. Settings in ONE place (fin shape and direction, depth, pattern,
    // material), the height and rotation curves edited as points, and a live preview from any angle.
    public class KineticDialog : DialogBase
    {
        /// <summary>
        /// Stays null until OnAccept runs. It is then a fresh copy made from serialized `cur`, so
        /// later edits in the dialog do not reach it.
        /// </summary>
        public KineticFinParameters Result = null;
        /// <summary>
        /// Working copy that every control edits live. Presets, the style switch and RestoreExtra
        /// replace the whole object, so nothing should keep a reference to it, or to one of its
        /// curves, across those calls.
        /// </summary>
        private KineticFinParameters cur;
        /// <summary>
        /// Host size in metres, used for the preview, the section cut and height-unit conversion.
        /// The constructor falls back to 12 × 4.8 when the caller passes zero or less.
        /// </summary>
        private double wallL, wallH;
        /// <summary>
        /// Number of selected host faces. At zero, live building is refused and the select bar
        /// reports that nothing is selected.
        /// </summary>
        private int hosts = 0;
        /// <summary>
        /// Shown in the select status in place of the host count when it is not empty.
        /// </summary>
        private string hostLabel = "";
        // Named control sets: cleaning the section only hides/shows, nothing is moved.
        private ComboBox cPreset, cStyle, cShape, cDir, cMat;
        private ComboBox cOut, cPat, cPat2, cEdge;
        /// <summary>
        /// nView only steers the preview camera. It is not stored in the parameters, and LoadP
        /// resets it to 25° on every load.
        /// </summary>
        private NumericUpDown nW, nS, nD, nM, nMax, nView;
        private NumericUpDown nAmp, nSize, nAng, nCU, nCV, nCount, nSwirl, nExt, nSteps, nSeed, nMinD;
        private NumericUpDown nAmp2, nSize2, nAng2, nAlt, nRnd;
        private NumericUpDown nBH, nBD, nBB, nBU0, nBU1, nBW, nCD, nCB, nCW;
        private CheckBox chkFill, chkOpen, chkText, chkFade, chkBench, chkUnder, chkCan;
        private ComboBox cHUnit, cAnchor;   // how heights are read; anchor end of the fins
        // Sections of the dialog that are shown or hidden as a whole
        private Panel secRelief, secLayer2, secSizes, secBench, secCanopy, secVoid;

        /// <summary>
        /// Both flags are read by DialogBase. This dialog's own state travels through ExtraState
        /// and RestoreExtra below as one serialized parameter object.
        /// </summary>
        protected override bool SnapshotControls { get { return false; } }
        protected override bool ZoomBar { get { return true; } }

        /// <summary>
        /// chips, chipOn and CurveNames are parallel lists: index k in each refers to the same
        /// curve that Curve(k) returns.
        /// </summary>
        private readonly List<Button> chips = new List<Button>();
        private readonly List<CheckBox> chipOn = new List<CheckBox>();
        /// <summary>
        /// The order must match the switches in Curve and Select: 0 Height, 1 Rotation, 2 Twist, 3
        /// Depth (the Scale curve), 4 Offset.
        /// </summary>
        private static readonly string[] CurveNames = { "Height", "Rotation", "Twist", "Depth", "Offset" };
        /// <summary>
        /// Indexed like CurveNames. Entry 0 is never shown, because Select uses HeightHint for the
        /// height curve instead.
        /// </summary>
        private static readonly string[] Hints = {
            "Fin height across the facade.",
            "Turn of each fin about its own axis (°).",
            "Twist along the fin: largest at mid-height, zero at both ends (°).",
            "Depth multiplier across the facade (×).",
            "Push the fins out from the face (m)." };
        /// <summary>
        /// Index of the curve shown in the editor. LoadP keeps it, so loading a preset leaves the
        /// same chip selected.
        /// </summary>
        private int sel = 0;
        /// <summary>
        /// The style handler compares against this value, so choosing the style that is already
        /// laid out does not reload a preset over the user's settings.
        /// </summary>
        private int shownStyle = -1;   // the style the sections were last laid out for
        private CurveEditor editor;
        private Label hint;
        // Picking closes the dialog so the host can be picked in the model
        public int PickKind = -1;       // 0 walls, 1 single face
        /// <summary>
        /// Keep-out rectangles in facade metres, U along the wall and V up. Draw hides fins in them
        /// only when AvoidOpenings or AvoidText is on.
        /// </summary>
        public List<Rect2> Openings = new List<Rect2>();
        public List<Rect2> TextAreas = new List<Rect2>();
        // Outlines of the regions when the host is a large mass, so the drawing goes around holes
        public List<List<Pt2>> RegionLoops = null;
        /// <summary>
        /// Built once for all dialogs. Its keys fill the preset combo after "Custom", so combo
        /// index k &gt; 0 is key k-1.
        /// </summary>
        private static readonly Dictionary<string, KineticFinParameters> Presets = KineticFinsModel.Presets();

        /// <summary>
        /// `title` also selects the mode. "Edit kinetic facade" drops the select bar and relabels
        /// the accept button, and any other title shows host picking.
        /// </summary>
        public KineticDialog(KineticFinParameters init, double wallLengthM, double wallHeightM,
            int hostCount, List<MaterialInfo> mats, string title)
            : base(title ?? "Kinetic facade",
                "Kinetic fins or parametric ribs · waves, flow, bench and ceiling · walls or any face",
                title == "Edit kinetic facade" ? "Update kinetic facade" : "Generate kinetic facade", mats)
        {
            // Deep copy: the dialog edits `cur` live, and Cancel must not leave the host's
            // last settings changed.
            cur = SettingsStore.Deserialize<KineticFinParameters>(SettingsStore.Serialize(init ?? new KineticFinParameters())) ?? new KineticFinParameters();
            // Non-positive sizes, for example when no host is chosen yet, fall back to a default
            // wall so the preview still has something to draw on.
            wallL = wallLengthM > 0 ? wallLengthM : 12.0;
            wallH = wallHeightM > 0 ? wallHeightM : 4.8;
            hosts = hostCount;

            // In edit mode the host is fixed, so there is no select bar and no status line to
            // update.
            if (title != "Edit kinetic facade")
            {
                SelectBar("Select walls", "", () => Pick(0), "Select a face", () => Pick(1));
                UpdateSelectStatus();
            }

            // "Custom" sits at index 0 and stands for "no preset". The preset handler ignores that
            // index.
            var presetNames = new List<string> { "Custom" };
            presetNames.AddRange(Presets.Keys);

            // 1 · Where it starts: style, then the presets for fins
            Panel s1 = Section("1 · Start");
            cStyle = Combo(s1, "Style", KineticRibs.StyleNames);
            cPreset = Combo(s1, "Shape preset", presetNames.ToArray());
            cShape = Combo(s1, "Fin profile", KineticFinsModel.ShapeNames);
            cDir = Combo(s1, "Direction", KineticFinsModel.DirectionNames);

            // 2 · How thick and how far
            Panel s2 = Section("2 · Panel dimensions");
            nW = Num(s2, "Width / thickness (cm)", 0.5M, 200, 1, 0.5M);
            nS = Num(s2, "Spacing (cm)", 0M, 500, 1, 0.5M);
            nD = Num(s2, "Depth (cm)", 0.5M, 500, 1, 1M);
            nM = Num(s2, "Edge margin (cm)", 0M, 1000, 1, 1);
            nMax = Num(s2, "Height limit (cm, the curve never goes above)", 5, 10000, 0, 10);

            // 3 · The curves: click a fin
            Panel s3 = Section("3 · Motion curves");
            chkFill = Check(s3, "Fill height: every fin from bottom to top");
            cHUnit = Combo(s3, "Height curve in",
                new[] { "% of the wall height (fits any wall)", "Metres" });
            cAnchor = Combo(s3, "Fins grow from",
                new[] { "The bottom", "The top (hanging)", "The middle (both ways)" });
            // The five chips on ONE row with an on/off tick each
            var chipRow = new FlowLayoutPanel { Width = 300, Height = 58,
                Margin = new Padding(0, 0, 0, 2), BackColor = Side, WrapContents = false };
            // Each cell stacks a chip button on top of an "on" checkbox. Both carry the curve
            // index in Tag, which the handlers read back.
            for (int k = 0; k < CurveNames.Length; k++)
            {
                var cell = new Panel { Width = 57, Height = 54, Margin = new Padding(0, 0, 3, 0), BackColor = Color.White };
                var b = new Button { Text = CurveNames[k], Dock = DockStyle.Top, Height = 28,
                    FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 7.5f), Tag = k, BackColor = Color.White };
                b.FlatAppearance.BorderSize = 0; b.Padding = Padding.Empty;
                var on = new CheckBox { Dock = DockStyle.Bottom, Height = 22, Text = "on",
                    Font = new Font("Segoe UI", 7.5f), Padding = new Padding(10, 0, 0, 0), Tag = k };
                // Shows this curve in the editor and highlights its chip.
                b.Click += delegate { Select((int)((Button)b).Tag); };
                // Writes the tick straight into the curve object inside `cur` and repaints the
                // editor only if that curve is the one shown. LoadP sets these boxes too, which
                // fires this handler with the value the curve already holds.
                on.CheckedChanged += delegate { int j = (int)((CheckBox)on).Tag; Curve(j).On = ((CheckBox)on).Checked; if (j == sel) editor.Invalidate(); Changed(); };
                cell.Controls.Add(on);
                cell.Controls.Add(b);
                chips.Add(b); chipOn.Add(on);
                chipRow.Controls.Add(cell);
            }
            // The chip row, hint, editor and tips each span both columns of the section's layout
            // table.
            T(s3).Controls.Add(chipRow); T(s3).SetColumnSpan(chipRow, 2);
            // The hint under the chips describes the selected curve
            hint = new Label { AutoSize = false, Width = 292, Height = 18, ForeColor = Muted, Font = new Font("Segoe UI", 8F) };
            T(s3).Controls.Add(hint); T(s3).SetColumnSpan(hint, 2);
            // The editor, and its instructions written out below rather than as tooltips
            editor = new CurveEditor { Width = 292, Height = 128, Margin = new Padding(0, 2, 0, 2) };
            // The editor changes the MotionCurve object that lives inside `cur`, so the new points
            // are already stored. Changed only refreshes the dependent views.
            editor.CurveChanged += (a, b) => Changed();
            T(s3).Controls.Add(editor); T(s3).SetColumnSpan(editor, 2);
            // Instructions in writing below the editor
            var tips = new Label { AutoSize = false, Width = 292, Height = 30, ForeColor = Muted, Font = new Font("Segoe UI", 7.5F),
                Text = "Drag the points · click to add a point · right-click deletes · double-click types a value" };
            T(s3).Controls.Add(tips); T(s3).SetColumnSpan(tips, 2);

            // 4 · Solid, void, both
            Panel s4 = secVoid = Section("4 · Solid or void");
            // Three options: solid, void, or both
            cOut = Combo(s4, "Make the fins as",
                new[] { "Solid fins", "Void: carved into the wall (grooves / slits)", "Solid fins + carved grooves behind" });
            // The note is fixed text, and the section stays visible for both styles.
            Note(s4, Loc.T("Void cuts the fins' footprint into the wall, as deep as the fins are deep (deeper than the wall = slits right through)."), 40);

            // 5 · The relief pattern (fin style = ribs)
            Panel s5 = secRelief = Section("5 · Relief pattern (ribs)");
            cPat = Combo(s5, "Pattern", KineticRibs.PatternNames);
            nAmp = Num(s5, "Relief depth (cm, minus = dents)", -300, 300, 1, 1M);
            nSize = Num(s5, "Wave size / scale (m)", 0.05M, 50, 2, 0.05M);
            nAng = Num(s5, "Direction (°)", -180, 180, 0, 5);
            cEdge = Combo(s5, "Edge character", KineticRibs.EdgeNames);
            nSteps = Num(s5, "Terrace steps", 2, 40, 0, 1);
            nCU = Num(s5, "Centre across (%)", -50, 150, 0, 1);
            nCV = Num(s5, "Centre height (%)", -50, 150, 0, 1);
            nCount = Num(s5, "Petals / arms / bubbles", 1, 60, 0, 1);
            nSwirl = Num(s5, "Swirl (° per m)", -360, 360, 0, 5);
            nExt = Num(s5, "Fade out beyond (m, 0 = everywhere)", 0, 100, 2, 0.1M);
            chkFade = Check(s5, "Fade the relief at the left and right ends");
            nMinD = Num(s5, "Minimum rib depth (cm)", 0, 100, 1, 0.5M);
            nSeed = Num(s5, "Variation seed", 1, 999, 0, 1);

            // 6 · A second layer, combined over it
            Panel s6 = secLayer2 = Section("6 · Second relief layer (mix)");
            cPat2 = Combo(s6, "Pattern", KineticRibs.PatternNames);
            nAmp2 = Num(s6, "Relief depth (cm)", -300, 300, 1, 1M);
            nSize2 = Num(s6, "Wave size / scale (m)", 0.05M, 50, 2, 0.05M);
            nAng2 = Num(s6, "Direction (°)", -180, 180, 0, 5);

            // 7 · Ribs of different sizes
            Panel s7 = secSizes = Section("7 · Different sizes");
            nAlt = Num(s7, "Every other rib smaller by (%)", 0, 95, 0, 5);
            nRnd = Num(s7, "Random size change (± %)", 0, 90, 0, 5);
            Note(s7, Loc.T("Thickness and spacing are in Panel dimensions; the Depth curve scales the ribs across the facade and the Height curve shapes their outline."), 44);

            // 8 · Down to the floor: a seat that grows from the ribs
            Panel s8 = secBench = Section("8 · Attach to the floor (bench)");
            chkBench = Check(s8, "Ribs swell into a seat at the floor");
            nBH = Num(s8, "Seat height (cm)", 0, 200, 0, 1);
            nBD = Num(s8, "Seat depth from the wall (cm)", 5, 300, 0, 1);
            nBB = Num(s8, "Backrest curve height (cm)", 5, 400, 0, 5);
            chkUnder = Check(s8, "Undercut below the seat (toe space)");
            nBU0 = Num(s8, "Bench from (% across)", 0, 100, 0, 1);
            nBU1 = Num(s8, "Bench to (% across)", 0, 100, 0, 1);
            nBW = Num(s8, "Seat edge wave (± cm)", 0, 100, 0, 1);

            // 9 · Up to the ceiling: eyelids that grow from the top
            Panel s9 = secCanopy = Section("9 · Attach to the ceiling");
            chkCan = Check(s9, "Ribs flow out at the top into the ceiling");
            nCD = Num(s9, "Reach at the ceiling (cm)", 5, 500, 0, 5);
            nCB = Num(s9, "Curve height (cm)", 5, 500, 0, 5);
            nCW = Num(s9, "Edge wave (± cm)", 0, 100, 0, 1);
            // 10 · Openings
            Panel soff = Section("10 · Doors, windows & text");
            chkOpen = Check(soff, "Cut around doors and windows");
            chkText = Check(soff, "Leave room for Pelvatra text");
            // 11 · Material
            Panel sm = Section("11 · Material");
            cMat = MaterialCombo(sm, "Fin material (type parameter)");
            Panel sv = Section("12 · View");
            nView = Num(sv, "Preview angle (°)", -80, 80, 0, 5);

            // Index 1 is the ribs style, as in OnChanged, so switching style replaces every
            // setting with the matching ribs or fins preset.
            cStyle.SelectedIndexChanged += delegate {
                // Switching the style loads its matching preset
                if (!Loading && cStyle.SelectedIndex != shownStyle)
                {
                    string name = cStyle.SelectedIndex == 1 ? "Ribs · Flower relief (lotus)" : "Timber tube valley";
                    // Deep copy through serialization, so later edits never change the shared
                    // Presets entry.
                    cur = SettingsStore.Deserialize<KineticFinParameters>(SettingsStore.Serialize(Presets[name]));
                    LoadP();
                    // Loading is raised around this assignment so the preset combo's own handler
                    // does not load the same preset a second time.
                    Loading = true; cPreset.SelectedItem = name; Loading = false;
                }
            };
            // Switching between % and metres rescales the curve and its bound, so what you drew is kept
            cHUnit.SelectedIndexChanged += delegate {
                if (Loading) return;
                bool rel = cHUnit.SelectedIndex == 0;
                // Returns early when the unit already matches, so choosing the same item twice
                // never rescales the points again.
                if (rel == cur.HeightRelative) return;
                // Vertical fins are measured against the wall height and horizontal louvers
                // against the length. The 0.1 m floor keeps the division finite.
                double run = Math.Max(0.1, cur.Direction == FinDirection.Vertical ? wallH : wallL);
                foreach (var p in cur.Height.Points)
                    p[1] = rel ? Math.Max(0, Math.Min(100, p[1] / run * 100.0)) : p[1] * run / 100.0;
                cur.HeightRelative = rel;
                // MaxHeight is in cm, so `run * 100` is the full run. On the 4.8 m wall the limit
                // is raised to at least 480 cm, so the % curve is not capped below the top.
                if (rel) { cur.MaxHeight = Math.Max(cur.MaxHeight, run * 100.0); Set(nMax, cur.MaxHeight); }
                else Set(nMax, Math.Max((double)nMax.Value, run * 100.0));
                // Re-selecting refreshes the editor's range and unit for the new mode.
                Select(sel); Changed();
            };
            // The fill flag only changes the editor while the height curve is shown. Otherwise
            // Select applies it when that curve is chosen.
            chkFill.CheckedChanged += delegate {
                if (sel != 0) return;
                editor.Resting = chkFill.Checked;
                hint.Text = HeightHint();
                editor.Invalidate();
            };
            cPreset.SelectedIndexChanged += delegate {
                // A preset fills in every setting, including its height
                if (!Loading && cPreset.SelectedIndex > 0)
                {
                    cur = SettingsStore.Deserialize<KineticFinParameters>(SettingsStore.Serialize(Presets[(string)cPreset.SelectedItem]));
                    LoadP();
                }
            };
            // Runs only after every control exists, because LoadP, Select and OnChanged touch all
            // of them.
            LoadP();
        }

        /// <summary>
        /// Gives the editor's upper bound in metres, rounded up to a whole metre and at least 1.
        /// Example: wallH 4.8 and MaxHeight 600 cm give max(4.8, 6) = 6. MaxHeight 300 cm gives
        /// max(4.8, 3) = 4.8, which rounds up to 5.
        /// </summary>
        private double HeightMax()
        {
            // The height curve is bounded by the dimension it actually drives
            double run = cur.Direction == FinDirection.Vertical ? wallH : wallL;
            return Math.Max(1.0, Math.Ceiling(Math.Max(run, cur.MaxHeight / 100.0)));
        }

        private string HeightHint()
        {
            // The null test allows a call before the fill checkbox has been created.
            if (chkFill != null && chkFill.Checked) return Loc.T("Fill height is on: every fin reaches the top (the curve rests).");
            bool vert = cur.Direction == FinDirection.Vertical;
            if (!cur.HeightRelative) return Loc.T(vert ? "Fin height across the facade (m)." : "Louver length across the facade (m).");
            return Loc.T(vert ? "Fin height across the facade (% of the wall height)."
                              : "Louver length across the facade (% of the wall length).");
        }

        // ---------- The curves: which one is shown and edited ----------
        private MotionCurve Curve(int k)
        {
            // Index 3 returns the Scale curve, which the chips call Depth. Every index other than
            // 0–3 falls through to Offset.
            switch (k)
            {
                case 0: return cur.Height;
                case 1: return cur.Rotation;
                case 2: return cur.Twist;
                case 3: return cur.Scale;
                default: return cur.Offset;
            }
        }

        /// <summary>
        /// Points the shared editor at curve k, colours its chip and sets the range and unit the
        /// editor clamps and labels with.
        /// </summary>
        private void Select(int k)
        {
            sel = k;
            for (int i = 0; i < chips.Count; i++)
            {
                chips[i].BackColor = i == k ? Color.FromArgb(252, 236, 236) : Color.White;
                chips[i].ForeColor = i == k ? Color.FromArgb(150, 40, 60) : Ink;
                // The parent is the chip's cell panel, so the whole cell, tick included, takes the
                // chip's highlight.
                chips[i].Parent.BackColor = chips[i].BackColor;   // so the cell turns with its chip
            }
            editor.Curve = Curve(k);
            // Clears the point selection so a point index from the previous curve is not applied
            // to the new one.
            editor.Selected = -1;
            // With fill height on, the height curve is drawn as resting, because the fins reach
            // the top whatever it says.
            editor.Resting = k == 0 && chkFill != null && chkFill.Checked;
            // Each curve has its own range and its own unit
            switch (k)
            {
                // The height range is 0–100 in % mode, or 0 to HeightMax() in metres, so it
                // follows the wall and the height limit.
                case 0: editor.Min = 0; editor.Max = cur.HeightRelative ? 100 : HeightMax(); editor.Unit = cur.HeightRelative ? "%" : " m"; break;
                case 1: editor.Min = -180; editor.Max = 180; editor.Unit = "°"; break;
                case 2: editor.Min = -180; editor.Max = 180; editor.Unit = "°"; break;
                // The depth multiplier runs from 0× to 3×, and the offset from −1 m to 3 m.
                case 3: editor.Min = 0; editor.Max = 3; editor.Unit = "×"; break;
                default: editor.Min = -1.0; editor.Max = 3; editor.Unit = " m"; break;
            }
            hint.Text = k == 0 ? HeightHint() : Hints[k];
            editor.Invalidate();
        }

        // ---------- Loading and reading ----------
        private void LoadP()
        {
            // The previous Loading value is saved and restored so a call made inside another load
            // does not end that load early. While Loading is set, OnChanged skips ReadInto, which
            // would otherwise write half-loaded controls back over `cur`.
            bool was = Loading; Loading = true;
            cShape.SelectedIndex = (int)cur.Shape;
            cDir.SelectedIndex = (int)cur.Direction;
            Set(nW, cur.Width); Set(nS, cur.Spacing); Set(nD, cur.Depth); Set(nM, cur.Margin);
            // The preview angle is not part of the parameters, so each load resets the view to
            // 25°.
            Set(nMax, cur.MaxHeight); Set(nView, 25);
            chkFill.Checked = cur.FillHeight;
            cHUnit.SelectedIndex = cur.HeightRelative ? 0 : 1;
            // Invert wins over Anchor: an inverted set shows "top". Otherwise Anchor 2 shows
            // "middle", and any other anchor value shows "bottom".
            cAnchor.SelectedIndex = cur.Invert ? 1 : (cur.Anchor == 2 ? 2 : 0);
            chkOpen.Checked = cur.AvoidOpenings; chkText.Checked = cur.AvoidText;
            // Stored indices are clamped into the combos' ranges, so an out-of-range saved value
            // shows the nearest item instead of failing. Style is limited to 0 or 1.
            cOut.SelectedIndex = Math.Max(0, Math.Min(2, cur.Output));
            cStyle.SelectedIndex = Math.Max(0, Math.Min(1, cur.Style));
            // Recorded here so the style handler recognises this style as already laid out.
            shownStyle = cStyle.SelectedIndex;
            cPat.SelectedIndex = Clamp(cur.RibPattern, KineticRibs.PatternNames.Length);
            cPat2.SelectedIndex = Clamp(cur.RibPattern2, KineticRibs.PatternNames.Length);
            cEdge.SelectedIndex = Clamp(cur.RibEdge, KineticRibs.EdgeNames.Length);
            Set(nAmp, cur.RibAmp); Set(nSize, cur.RibSize); Set(nAng, cur.RibAngle);
            Set(nSteps, cur.RibSteps); Set(nCU, cur.RibCU); Set(nCV, cur.RibCV); Set(nCount, cur.RibCount);
            Set(nSwirl, cur.RibSwirl); Set(nExt, cur.RibExtent); chkFade.Checked = cur.RibFadeEdges; Set(nMinD, cur.RibMinDepth); Set(nSeed, cur.RibSeed);
            Set(nAmp2, cur.RibAmp2); Set(nSize2, cur.RibSize2); Set(nAng2, cur.RibAngle2);
            Set(nAlt, cur.RibAlternate); Set(nRnd, cur.RibRandom);
            chkBench.Checked = cur.Bench; Set(nBH, cur.BenchHeight); Set(nBD, cur.BenchDepth); Set(nBB, cur.BenchBlend);
            chkUnder.Checked = cur.BenchUndercut; Set(nBU0, cur.BenchU0); Set(nBU1, cur.BenchU1); Set(nBW, cur.BenchWave);
            chkCan.Checked = cur.Canopy; Set(nCD, cur.CanopyDepth); Set(nCB, cur.CanopyBlend); Set(nCW, cur.CanopyWave);
            // Puts the curves' on flags onto the ticks. Their handlers write the same values back.
            for (int k = 0; k < chipOn.Count; k++) chipOn[k].Checked = Curve(k).On;
            SelectMaterial(cMat, cur.Material);
            // Re-points the editor at the curve in the new `cur`. Without it, the editor would
            // keep changing the curve of a replaced object.
            Select(sel);
            // Changed runs after Loading is restored. When the outer state was not loading, this
            // reads the freshly set controls back into `cur` and refreshes visibility.
            Loading = was; Changed();
        }

        /// <summary>
        /// Copies the controls into `cur`, the reverse of LoadP. The curves are not read here
        /// because the editor already edits them in place. Math.Max(0, …) turns an unset combo (−1)
        /// into index 0.
        /// </summary>
        private void ReadInto()
        {
            cur.Shape = (FinShape)Math.Max(0, cShape.SelectedIndex);
            cur.Direction = (FinDirection)Math.Max(0, cDir.SelectedIndex);
            cur.Width = (double)nW.Value; cur.Spacing = (double)nS.Value;
            cur.Depth = (double)nD.Value; cur.Margin = (double)nM.Value;
            cur.MaxHeight = (double)nMax.Value;
            cur.FillHeight = chkFill.Checked;
            // The anchor combo maps to two fields: "top" sets Invert, "middle" sets Anchor 2, and
            // "bottom" clears both.
            cur.Invert = cAnchor.SelectedIndex == 1;
            cur.Anchor = cAnchor.SelectedIndex == 2 ? 2 : 0;
            cur.AvoidOpenings = chkOpen.Checked; cur.AvoidText = chkText.Checked;
            cur.Material = MatName(cMat);
            // 0 = solid fins, 1 = void: grooves cut into the wall, 2 = both
            cur.Output = Math.Max(0, cOut.SelectedIndex);
            // Both flags are cleared on every read, whatever the loaded parameters held.
            cur.Push1 = cur.Push2 = false;
            cur.Style = Math.Max(0, cStyle.SelectedIndex);
            cur.RibPattern = Math.Max(0, cPat.SelectedIndex);
            cur.RibPattern2 = Math.Max(0, cPat2.SelectedIndex);
            cur.RibEdge = Math.Max(0, cEdge.SelectedIndex);
            cur.RibAmp = (double)nAmp.Value; cur.RibSize = (double)nSize.Value; cur.RibAngle = (double)nAng.Value;
            cur.RibSteps = (int)nSteps.Value; cur.RibCU = (double)nCU.Value; cur.RibCV = (double)nCV.Value; cur.RibCount = (int)nCount.Value;
            cur.RibSwirl = (double)nSwirl.Value; cur.RibExtent = (double)nExt.Value; cur.RibFadeEdges = chkFade.Checked; cur.RibMinDepth = (double)nMinD.Value; cur.RibSeed = (int)nSeed.Value;
            cur.RibAmp2 = (double)nAmp2.Value; cur.RibSize2 = (double)nSize2.Value; cur.RibAngle2 = (double)nAng2.Value;
            cur.RibAlternate = (double)nAlt.Value; cur.RibRandom = (double)nRnd.Value;
            cur.Bench = chkBench.Checked; cur.BenchHeight = (double)nBH.Value; cur.BenchDepth = (double)nBD.Value; cur.BenchBlend = (double)nBB.Value;
            cur.BenchUndercut = chkUnder.Checked; cur.BenchU0 = (double)nBU0.Value; cur.BenchU1 = (double)nBU1.Value; cur.BenchWave = (double)nBW.Value;
            cur.Canopy = chkCan.Checked; cur.CanopyDepth = (double)nCD.Value; cur.CanopyBlend = (double)nCB.Value; cur.CanopyWave = (double)nCW.Value;
        }

        /// <summary>
        /// Keeps v inside 0..n-1. Example: n = 5 gives 4 for v = 7 and 0 for v = −2. When n is 0
        /// the result is 0.
        /// </summary>
        private static int Clamp(int v, int n) { return Math.Max(0, Math.Min(n - 1, v)); }

        // ---------- Conditions: only what applies is shown ----------
        protected override void OnChanged()
        {
            // While LoadP is running, the controls are still being filled, so reading them back
            // now would corrupt `cur`.
            if (!Loading) ReadInto();
            // The ribs style has its own sections; the fins keep the rest
            bool ribs = cStyle.SelectedIndex == 1;
            // These five sections apply only to ribs. The other sections stay visible for both
            // styles.
            foreach (var p in new[]{ secRelief, secLayer2, secSizes, secBench, secCanopy }) DialogBase.ShowCard(p, ribs);
            // The fin profile means nothing on a rib
            Vis(cShape, !ribs);
            // Rotation and twist don't apply to ribs
            for (int i = 1; i <= 2; i++) { chips[i].Enabled = !ribs; chipOn[i].Enabled = !ribs; }
            // Which pattern fields are shown depends on the first layer's pattern index. `petr`
            // marks the patterns that use a centre point.
            int pat = cPat.SelectedIndex;
            bool petr = pat == 3 || pat == 4 || pat == 5 || pat == 8 || pat == 10;
            Vis(nAng, pat == 1 || pat == 2 || pat == 9 || pat == 13);   // flow, lines, grain, rays
            Vis(nCU, petr); Vis(nCV, petr);
            Vis(nCount, pat == 4 || pat == 5 || pat == 7);   // petals, arms, bubbles
            Vis(nSwirl, pat == 4 || pat == 5);
            Vis(nSteps, cEdge.SelectedIndex == 3);
            // The seed is shown when either layer uses one of the listed patterns, or when a
            // random size change above 0 is set.
            Vis(nSeed, pat == 6 || pat == 7 || pat == 11 || pat == 13 || cPat2.SelectedIndex == 6 || cPat2.SelectedIndex == 7 || cPat2.SelectedIndex == 11 || nRnd.Value > 0);
            // The second layer's depth, size and direction only appear once a pattern other than
            // index 0 is chosen for it.
            foreach (Control c in new Control[] { nAmp2, nSize2, nAng2 }) Vis(c, cPat2.SelectedIndex > 0);
            foreach (Control c in new Control[] { nBH, nBD, nBB, chkUnder, nBU0, nBU1, nBW }) Vis(c, chkBench.Checked);
            foreach (Control c in new Control[] { nCD, nCB, nCW }) Vis(c, chkCan.Checked);
            // Keep the height limit and the hint in step with the current face
            if (editor != null && sel == 0)
            {
                double mh = cur.HeightRelative ? 100 : HeightMax();
                if (Math.Abs(editor.Max - mh) > 1e-9) { editor.Max = mh; editor.Invalidate(); }
                hint.Text = HeightHint();
            }
            // In fill-height mode the height curve is not read, so its unit choice is hidden.
            Vis(cHUnit, !chkFill.Checked);   // the unit only applies when the height is read from the curve
        }

        // ---------- Host selection ----------
        private void Pick(int kind)
        {
            // Stores the current settings in Result before closing, so the caller has them while
            // the user picks a host in the model. PickKind and DialogResult.Yes tell the caller
            // which kind of pick was asked for.
            OnAccept();
            PickKind = kind;
            DialogResult = DialogResult.Yes;
            Close();
        }

        public void SetHost(double L, double H, int count, string label)
        {
            // Sizes change only when something is selected and each value is positive. An empty
            // selection keeps the last dimensions for the preview.
            if (count > 0) { if (L > 0) wallL = L; if (H > 0) wallH = H; }
            hosts = count; hostLabel = label ?? "";
            UpdateSelectStatus();
            Changed();
        }

        private void UpdateSelectStatus()
        {
            if (hosts <= 0) { SelectMissing(Loc.T("Nothing selected yet: select walls, or one flat face")); return; }
            // Example status: "✓  3  ·  12.00 × 4.80 m" when no label is given for three hosts.
            SelectStatus("✓  " + (hostLabel.Length > 0 ? hostLabel : hosts.ToString())
                + "  ·  " + wallL.ToString("0.00") + " × " + wallH.ToString("0.00") + " m", true);
        }

        protected override bool CanBuildLive() { return hosts > 0; }

        /// <summary>
        /// Forwards a delete request to the editor. The result reports whether a curve point was
        /// actually removed.
        /// </summary>
        protected override bool DeleteSelected() { return editor != null && editor.DeleteSelectedPoint(); }

        protected override void OnAccept()
        {
            // ReadInto first, so values typed but not yet committed through Changed are included.
            ReadInto();
            Result = SettingsStore.Deserialize<KineticFinParameters>(SettingsStore.Serialize(cur));
        }

        protected override string ExtraState()
        {
            // Reads the controls first, so the saved string holds the latest values, curves
            // included.
            ReadInto();
            return SettingsStore.Serialize(cur);
        }

        protected override void RestoreExtra(string state)
        {
            KineticFinParameters p = SettingsStore.Deserialize<KineticFinParameters>(state);
            // A string that does not deserialize is ignored, and the current settings stay.
            if (p != null) { cur = p; LoadP(); }
        }

        // Drawing
        protected override void Draw(Graphics g, int w, int h)
        {
            // Every paint re-reads the controls and regenerates the fins, so the preview always
            // matches the controls.
            ReadInto();
            var p = cur;
            var hide = new List<Rect2>();
            if (p.AvoidOpenings && Openings != null) hide.AddRange(Openings);
            if (p.AvoidText && TextAreas != null) hide.AddRange(TextAreas);

            var fins = KineticFinsModel.Fins(p, wallL, wallH, hide, RegionLoops, true);

            // View: the wall lies in x (along), y is out from the face, z is up; the camera turns around the vertical
            double view = (double)nView.Value * Math.PI / 180.0;
            const double tilt = 0.38;
            double ca = Math.Cos(view), sa = Math.Sin(view), ce = Math.Cos(tilt), se = Math.Sin(tilt);
            Func<double, double, double, PointF> raw = delegate (double x, double y, double z)
            {
                double rx = x * ca + y * sa;
                double ry = -x * sa + y * ca;
                return new PointF((float)rx, (float)-(z * ce - ry * se));
            };
            // A larger value means farther from the viewer. Every sort below orders by descending
            // value, so far faces are painted first and near ones over them.
            Func<double, double, double, double> depth = delegate (double x, double y, double z)
            { double ry = -x * sa + y * ca; return -(ry * ce + z * se); };

            // The fit box spans the wall corners plus two points 1.2 m out from the face, so fins
            // that stand off the wall stay in frame.
            float bl = float.MaxValue, br = float.MinValue, bt = float.MaxValue, bb = float.MinValue;
            foreach (double[] c in new[] { new double[]{0,0,0}, new double[]{wallL,0,0}, new double[]{0,0,wallH}, new double[]{wallL,0,wallH},
                                             new double[]{0,1.2,0}, new double[]{wallL,1.2,wallH} })
            {
                var p2 = raw(c[0], c[1], c[2]); bl = Math.Min(bl, p2.X); br = Math.Max(br, p2.X); bt = Math.Min(bt, p2.Y); bb = Math.Max(bb, p2.Y);
            }
            // Leaves 30 px at each side and 35 px at top and bottom. Example: w 600 and h 400 give
            // min(540 / box width, 330 / box height). The 0.01 floor avoids a division by zero.
            float z2 = Math.Min((w - 60) / Math.Max(0.01f, br - bl), (h - 70) / Math.Max(0.01f, bb - bt));
            // The offsets centre the scaled box in the panel.
            float ox = (w - (br - bl) * z2) / 2f - bl * z2, oy = (h - (bb - bt) * z2) / 2f - bt * z2;
            // Passed by reference so the preview's zoom and pan can change the fitted scale and
            // offsets.
            PreviewView.Apply(w, h, ref z2, ref ox, ref oy);
            Func<double, double, double, PointF> P = delegate (double x, double y, double z)
            { var pt = raw(x, y, z); return new PointF(pt.X * z2 + ox, pt.Y * z2 + oy); };

            using (var wall = new SolidBrush(Color.FromArgb(70, 70, 68)))
            {
                // For a mass host, each region outline is added to one path. Alternate fill leaves
                // loops that lie inside another loop unfilled.
                if (RegionLoops != null && RegionLoops.Count > 0)
                {
                    // Each region's outline is a filled polygon, every opening inside it
                    // is a hole (alternating fill)
                    using (var gp = new GraphicsPath(FillMode.Alternate))
                    {
                        foreach (var lp in RegionLoops)
                        {
                            // Loops with fewer than three points cannot form a polygon and are
                            // skipped.
                            if (lp.Count < 3) continue;
                            var pts = new PointF[lp.Count];
                            for (int i = 0; i < lp.Count; i++) pts[i] = P(lp[i].X, 0, lp[i].Y);
                            gp.AddPolygon(pts);
                        }
                        g.FillPath(wall, gp);
                    }
                }
                else g.FillPolygon(wall, new[] { P(0, 0, 0), P(wallL, 0, 0), P(wallL, 0, wallH), P(0, 0, wallH) });
            }
            // No-fin areas: doors and windows in slate blue, text areas in gold
            using (var holes = new SolidBrush(Color.FromArgb(96, 140, 160)))
                if (Openings != null) foreach (var r in Openings)
                        g.FillPolygon(holes, new[] { P(Math.Max(0, r.U0 + 0.05), 0, Math.Max(0, r.V0 + 0.05)),
                            P(Math.Min(wallL, r.U1 - 0.05), 0, Math.Max(0, r.V0 + 0.05)),
                            P(Math.Min(wallL, r.U1 - 0.05), 0, Math.Min(wallH, r.V1 - 0.05)),
                            P(Math.Max(0, r.U0 + 0.05), 0, Math.Min(wallH, r.V1 - 0.05)) });
            using (var text = new SolidBrush(Color.FromArgb(200, 168, 100)))
            using (var tf = new Font("Segoe UI", 7.0F, FontStyle.Bold))
                if (TextAreas != null) foreach (var r in TextAreas)
                    {
                        // Text areas shrink by this band on every side. The "TEXT" label is then
                        // placed near the rectangle's upper-left corner as projected.
                        const double pad = 0.12;          // the keep-out band around the writing
                        var a = new[] { P(r.U0 + pad, 0, r.V0 + pad), P(r.U1 - pad, 0, r.V0 + pad),
                            P(r.U1 - pad, 0, r.V1 - pad), P(r.U0 + pad, 0, r.V1 - pad) };
                        g.FillPolygon(text, a);
                        g.DrawString("TEXT", tf, Brushes.Black,
                            Math.Min(a[0].X, a[3].X) + 2, Math.Min(a[2].Y, a[3].Y) + 1);
                    }

            // Preview colour of the chosen material, with a grey fallback.
            var mc = MatColor(cMat, Color.FromArgb(150, 150, 146));   // the fin's own colour while choosing
            bool vert = p.Direction == FinDirection.Vertical;
            // The ribs style is drawn by DrawRibs, which also sets the info line, so this method
            // stops here.
            if (p.Style == 1)
            {
                DrawRibs(g, p, fins, mc, P, depth, vert);
                DrawSectionInset(g, w, h, p, fins, mc, vert);
                return;
            }
            // Keep the picture light whatever the spacing: at most a few hundred fins drawn
            int skip = Math.Max(1, fins.Count / 260);

            // Each fin is solid: its outer faces shaded by direction, drawn far to near.
            var drawn = new List<KeyValuePair<double, KeyValuePair<PointF[], Color>>>();
            // A light direction for the face shading
            double lxv = 0.45, lyv = 0.55, lzv = 0.70;
            for (int fI = 0; fI < fins.Count; fI += skip)
            {
                var f = fins[fI];
                // Width is stored in cm and converted to metres here, with a 2 mm floor so a
                // profile always has thickness.
                var sect = KineticFinsModel.Section(p.Shape, Math.Max(0.002, p.Width / 100.0), f.DepthM);
                // Profiles with more than 10 points are thinned by stepping Count/8. Example: 32
                // points with step 4 keep 8 points.
                if (sect.Count > 10) { var few = new List<Pt2>(); for (int s = 0; s < sect.Count; s += sect.Count / 8) few.Add(sect[s]); sect = few; }
                // A twisted fin is split into 6 bands along its length so the twist shows. An
                // untwisted fin needs only one band.
                int rows = Math.Abs(f.Twist) > 1e-4 ? 6 : 1;
                var L = new List<double[]>[rows + 1];
                for (int r = 0; r <= rows; r++)
                {
                    double tp = (double)r / rows;
                    double a = f.A0 + (f.A1 - f.A0) * tp;
                    // Twist follows sin(π·tp): zero at both ends and full at mid-length. For
                    // example, tp 0.5 gives Rot + Twist.
                    double rot = f.Rot + f.Twist * Math.Sin(Math.PI * tp);
                    double ca2 = Math.Cos(rot), sa2 = Math.Sin(rot);
                    double dd = f.DepthM / 2.0;
                    L[r] = new List<double[]>();
                    foreach (var s in sect)
                    {
                        double u = s.X, v = s.Y - dd;
                        // The profile turns about its mid-depth point, is moved back out by half
                        // the depth, and is then pushed off the face by the fin's offset.
                        double ru = u * ca2 - v * sa2, rv = u * sa2 + v * ca2 + dd + f.Off;
                        // Vertical fins lie at x = Pos and run up in z. Horizontal fins swap
                        // these, running along x at height Pos.
                        L[r].Add(vert ? new[] { f.Pos + ru, rv, a } : new[] { a, rv, f.Pos + ru });
                    }
                }
                // The fin's outer faces, each in the shade of its direction
                for (int r = 0; r < rows; r++)
                    for (int s = 0; s < sect.Count; s++)
                    {
                        // The modulo joins the last profile point back to the first, which closes
                        // the fin's outline.
                        int s2 = (s + 1) % sect.Count;
                        var a = L[r][s]; var b = L[r][s2]; var c3 = L[r + 1][s2]; var d2 = L[r + 1][s];
                        double ex = b[0] - a[0], ey = b[1] - a[1], ez = b[2] - a[2];
                        double fx = d2[0] - a[0], fy = d2[1] - a[1], fz = d2[2] - a[2];
                        // The face normal is the cross product of two edges. Using the absolute
                        // value lights front and back faces alike, so the shade ranges from 0.35
                        // to 1.0.
                        double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
                        double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        if (nl < 1e-12) continue;
                        nx /= nl; ny /= nl; nz /= nl;
                        double sh = 0.35 + 0.65 * Math.Abs(nx * lxv + ny * lyv + nz * lzv);
                        var pg = new[] { P(a[0], a[1], a[2]), P(b[0], b[1], b[2]), P(c3[0], c3[1], c3[2]), P(d2[0], d2[1], d2[2]) };
                        // The face is sorted by the average depth of two opposite corners.
                        double dp = (depth(a[0], a[1], a[2]) + depth(c3[0], c3[1], c3[2])) / 2;
                        drawn.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(dp, new KeyValuePair<PointF[], Color>(pg,
                            Color.FromArgb((int)(mc.R * sh), (int)(mc.G * sh), (int)(mc.B * sh)))));
                    }
                // The top of the fin, lighter so the joints read apart
                var tops = new List<PointF>(); double dTop = 0;
                foreach (var s in L[rows]) { tops.Add(P(s[0], s[1], s[2])); dTop += depth(s[0], s[1], s[2]); }
                // The top cap sits 0.001 nearer than its average depth, so it is painted after
                // faces at the same depth and stays visible.
                drawn.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(dTop / L[rows].Count - 0.001,
                    new KeyValuePair<PointF[], Color>(tops.ToArray(), Color.FromArgb(Math.Min(255, mc.R + 30), Math.Min(255, mc.G + 30), Math.Min(255, mc.B + 30)))));
            }
            // Sorted by descending depth: far faces first, near ones last.
            drawn.Sort(delegate (KeyValuePair<double, KeyValuePair<PointF[], Color>> a, KeyValuePair<double, KeyValuePair<PointF[], Color>> b) { return b.Key.CompareTo(a.Key); });
            foreach (var fs in drawn)
            {
                using (var sb = new SolidBrush(fs.Value.Value))
                    g.FillPolygon(sb, fs.Value.Key);
            }

            DrawSectionInset(g, w, h, p, fins, mc, vert);
            // With the void output, the fins are counted as carved grooves. A note is added when
            // the preview skips fins.
            Info.Text = (p.Output == 1 ? fins.Count + " carved grooves on " : fins.Count + " fins on ")
                      + wallL.ToString("0.0") + " × " + wallH.ToString("0.0") + " m"
                      + (hosts > 1 ? " · " + hosts + " faces" : "")
                      + (skip > 1 ? " · preview shows every " + skip + "th fin" : "");
        }

        // A section cut across the facade at half height, fit into a corner: the fin silhouette (or void),
        // the plane of the wall face, with a few readings.
        private void DrawSectionInset(Graphics g, int w, int h, KineticFinParameters p, List<KineticFin> fins, Color mc, bool vert)
        {
            // Draws a corner diagram of a cut across the facade through every fin that spans it,
            // plus readings of thickness, depth, offset and maximum projection. The host is always
            // drawn 0.30 m thick.
            var si = new SectionInset { Title = Loc.T(vert ? "SECTION (plan) at mid-height" : "SECTION (vertical) at mid-length"),
                Along = vert ? wallL : wallH, HostThickness = 0.30, Accent = Gold };
            // Vertical fins are cut at half the wall height, and horizontal ones at half the wall
            // length.
            double cut = vert ? wallH / 2.0 : wallL / 2.0;   // the cut goes across the facade
            double strip = Math.Max(0.002, p.Width / 100.0);
            double maxProj = 0, minOff = double.MaxValue, maxOff = 0; int crossed = 0;
            foreach (var f in fins)
            {
                // Fins whose span does not reach the cut are skipped. The 1e-6 margin keeps fins
                // that end exactly at the cut.
                if (cut < f.A0 - 1e-6 || cut > f.A1 + 1e-6) continue;   // this fin isn't cut here
                crossed++;
                if (p.Style == 1)
                {
                    // Relief: the outline at the cut, straight up from the face
                    var ol = KineticRibs.Outline(p, f, wallL, wallH, 24);
                    double h2 = 0;
                    for (int i = 0; i + 1 < ol.Count; i++)
                        if (cut >= Math.Min(ol[i][0], ol[i + 1][0]) && cut <= Math.Max(ol[i][0], ol[i + 1][0]))
                        { double tf = (cut - ol[i][0]) / Math.Max(1e-9, ol[i + 1][0] - ol[i][0]); h2 = ol[i][1] + (ol[i + 1][1] - ol[i][1]) * tf; break; }
                    // If nothing usable is found at the cut, the rib's tallest point is used
                    // instead.
                    if (h2 < 1e-4) foreach (var o in ol) h2 = Math.Max(h2, o[1]);
                    si.Items.Add(new SectionInset.Item { A0 = f.Pos - strip / 2, A1 = f.Pos + strip / 2,   // along the facade
                        D0 = f.Off, D1 = f.Off + h2, Color = mc });
                    maxProj = Math.Max(maxProj, h2); minOff = Math.Min(minOff, f.Off); maxOff = Math.Max(maxOff, f.Off);
                    continue;
                }
                // Same rotation and twist as in Draw, so the inset matches the 3D preview at the
                // cut position.
                double tp = (cut - f.A0) / Math.Max(1e-9, f.A1 - f.A0);
                double rot = f.Rot + f.Twist * Math.Sin(Math.PI * tp);
                double cr = Math.Cos(rot), sr = Math.Sin(rot), dd0 = f.DepthM / 2.0;
                var sect = KineticFinsModel.Section(p.Shape, strip, f.DepthM);
                var it = new SectionInset.Item { Color = mc, Profile = new List<PointF>(),
                    A0 = f.Pos - strip / 2, A1 = f.Pos + strip / 2, D0 = f.Off, D1 = f.Off + f.DepthM };
                foreach (var s in sect)
                {
                    double u = s.X, v = s.Y - dd0;
                    double ru = u * cr - v * sr, rv = u * sr + v * cr + dd0 + f.Off;
                    it.Profile.Add(new PointF((float)(f.Pos + ru), (float)rv));
                }
                // With the void output, the profile is dropped and the item runs from −depth to
                // the face, drawn dark as a cut into the wall.
                if (p.Output == 1)   // void: carved down into the facade instead
                { it.Void = true; it.Profile = null; it.D0 = -f.DepthM; it.D1 = 0; it.Color = Color.FromArgb(22, 22, 22); }
                else if (p.Output == 2)   // solid + void: the grooves behind
                    si.Items.Add(new SectionInset.Item { A0 = f.Pos - strip / 2, A1 = f.Pos + strip / 2,
                        D0 = -Math.Min(0.30, f.DepthM * 0.5), D1 = 0, Void = true });
                si.Items.Add(it);
                maxProj = Math.Max(maxProj, f.DepthM); minOff = Math.Min(minOff, f.Off); maxOff = Math.Max(maxOff, f.Off);
            }
            // With no fin crossing the cut there is nothing to show, so the inset is not drawn at
            // all.
            if (crossed == 0) return;
            si.Readings.Add(Loc.T("fin thickness") + " " + SectionInset.Mm(strip));
            si.Readings.Add(Loc.T("depth up to") + " " + SectionInset.Mm(maxProj));
            si.Readings.Add(Loc.T("offset") + " " + (Math.Abs(maxOff - minOff) < 1e-4 ? SectionInset.Mm(minOff)
                : SectionInset.Mm(minOff) + " – " + SectionInset.Mm(maxOff)));
            // Adds the largest offset to the largest depth, even when these come from different
            // fins.
            si.Readings.Add(Loc.T("max projection") + " " + SectionInset.Mm(maxOff + maxProj));
            if (p.Output == 1) si.Readings.Add(Loc.T("carved into the wall"));
            si.Draw(g, w, h);
        }

        private void DrawRibs(Graphics g, KineticFinParameters p, List<KineticFin> fins, Color mc,
            Func<double, double, double, PointF> P, Func<double, double, double, double> depth, bool vert)
        {
            // Draws each rib as a flat flank plus a band of edge strips along its outline. Ribs
            // are sorted far to near, and each rib's strips far to near within it.
            double strip = Math.Max(0.002, p.Width / 100.0);
            // Ribs are thinned less than fins: a skip appears only from 640 ribs upward.
            int skip = Math.Max(1, fins.Count / 320);
            double lxv = 0.35, lyv = 0.75, lzv = 0.55;
            // The light direction is normalised so the dot products below stay within −1..1.
            double ll = Math.Sqrt(lxv * lxv + lyv * lyv + lzv * lzv);
            lxv /= ll; lyv /= ll; lzv /= ll;
            var drawn = new List<KeyValuePair<double, List<KeyValuePair<PointF[], Color>>>>();
            Func<double, double, double, double[]> to3 = delegate (double pos, double a, double d)
            { return vert ? new[] { pos, d, a } : new[] { a, d, pos }; };   // a = along the rib, d = out from the face
            Func<double, Color> shade = delegate (double k) { return Color.FromArgb(Math.Min(255, (int)(mc.R * k)), Math.Min(255, (int)(mc.G * k)), Math.Min(255, (int)(mc.B * k))); };
            double viewa = (double)nView.Value * Math.PI / 180.0;
            // Which flank is drawn as the rib's face: for vertical ribs it follows the sign of the view angle
            double side = vert && viewa >= 0 ? -1.0 : 1.0;
            for (int fI = 0; fI < fins.Count; fI += skip)
            {
                var f = fins[fI];
                // About one segment per 8 cm, clamped to 10–48. Example: a 2.4 m rib gets 30
                // segments.
                int segs = Math.Max(10, Math.Min(48, (int)((f.A1 - f.A0) / 0.08)));
                var pts = KineticRibs.Outline(p, f, wallL, wallH, segs);
                double bOff = f.Off;                                        // the ribs stand on the wall face
                double fOff = f.Pos + side * strip / 2;                     // the visible flank, at its own thickness
                var pf = new PointF[pts.Count]; double db = 0;
                for (int i = 0; i < pts.Count; i++) { var t3 = to3(fOff, pts[i][0], pts[i][1] + bOff); pf[i] = P(t3[0], t3[1], t3[2]); db += depth(t3[0], t3[1], t3[2]); }
                double vv = vert ? 0.42 + 0.25 * Math.Abs(Math.Sin(viewa)) : 0.50;   // frontal brightness
                var face = new List<KeyValuePair<PointF[], Color>> { new KeyValuePair<PointF[], Color>(pf, shade(vv)) };
                // The rib's edge, strip by strip along its outline, drawn far to near
                var edges = new List<KeyValuePair<double, KeyValuePair<PointF[], Color>>>();
                // The loop reads pts[k + 1] for every k below segs, so it relies on the outline
                // holding segs + 1 points.
                for (int k = 0; k < segs; k++)
                {
                    double y1 = pts[k][0], z1 = pts[k][1] + bOff, y2 = pts[k + 1][0], z2 = pts[k + 1][1] + bOff;
                    double dy = y2 - y1, dz = z2 - z1, len = Math.Sqrt(dy * dy + dz * dz);
                    if (len < 1e-9) continue;
                    double nw = -dz / len, nd = dy / len;       // normal to the outline
                    // The normal's outward component is kept positive, so the light sees it from
                    // the front.
                    if (nd < 0) { nw = -nw; nd = -nd; }          // flipped so it points out from the wall
                    double[] a = vert ? new[] { 0, nd, nw } : new[] { nw, nd, 0 };
                    // The shade ranges from 0.45 to 1.2. The shade function caps each channel at
                    // 255, so bright strips saturate instead of wrapping.
                    double sh2 = 0.45 + 0.75 * Math.Max(0, a[0] * lxv + a[1] * lyv + a[2] * lzv);
                    double[] p1 = to3(f.Pos - strip / 2, y1, z1), p2 = to3(f.Pos + strip / 2, y1, z1), p3 = to3(f.Pos + strip / 2, y2, z2), p4 = to3(f.Pos - strip / 2, y2, z2);
                    var pg = new[] { P(p1[0], p1[1], p1[2]), P(p2[0], p2[1], p2[2]), P(p3[0], p3[1], p3[2]), P(p4[0], p4[1], p4[2]) };
                    double dp = (depth(p1[0], p1[1], p1[2]) + depth(p3[0], p3[1], p3[2])) / 2;
                    edges.Add(new KeyValuePair<double, KeyValuePair<PointF[], Color>>(dp, new KeyValuePair<PointF[], Color>(pg, shade(sh2))));
                }
                edges.Sort(delegate (KeyValuePair<double, KeyValuePair<PointF[], Color>> a, KeyValuePair<double, KeyValuePair<PointF[], Color>> b) { return b.Key.CompareTo(a.Key); });
                foreach (var e in edges) face.Add(e.Value);
                // The whole rib is ordered by the depth of its mid-point on the wall face.
                var m3 = to3(f.Pos, (f.A0 + f.A1) / 2, 0);
                drawn.Add(new KeyValuePair<double, List<KeyValuePair<PointF[], Color>>>(depth(m3[0], m3[1], m3[2]), face));
            }
            // Ribs are painted far to near. Each one paints its flank first, then its sorted edge
            // strips over it.
            drawn.Sort(delegate (KeyValuePair<double, List<KeyValuePair<PointF[], Color>>> a, KeyValuePair<double, List<KeyValuePair<PointF[], Color>>> b) { return b.Key.CompareTo(a.Key); });
            foreach (var d2 in drawn)
                foreach (var face in d2.Value)
                    using (var sb = new SolidBrush(face.Value)) g.FillPolygon(sb, face.Key);
            Info.Text = fins.Count + " ribs on " + wallL.ToString("0.0") + " × " + wallH.ToString("0.0") + " m"
                + (hosts > 1 ? " · " + hosts + " faces" : "")
                + (skip > 1 ? " · preview shows every " + skip + "th rib" : "");
        }
    }
}
