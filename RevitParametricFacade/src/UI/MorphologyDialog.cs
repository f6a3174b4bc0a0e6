/*
 * Runs the morphology study editor. Its controls, its step list and its text script all describe
 * one MorphologyParameters held in cur, and a live isometric or plan sketch is drawn from that
 * object. Control handlers write into cur through ReadInto and StepEdited, and WriteScript then
 * regenerates the script. Typing in the script restarts a 350 ms timer whose tick parses the text
 * back into cur. The Loading, syncing, writingScript and loadingArrow flags mark changes made by
 * code, so handlers don't echo them back. Picking in Revit closes the dialog with Yes and a
 * PickRequest, and the caller reopens it and passes the pieces to SetPicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // The modelling workspace. You write it like geometry: one step per line, any shape at any height.
    public class MorphologyDialog : DialogBase
    {
        /// <summary>
        /// What the caller should pick in Revit after a Yes close: None when no pick is wanted,
        /// Mass for one mass, Stages for several pieces picked in order.
        /// </summary>
        public enum Pick { None, Mass, Stages }

        /// <summary>
        /// Set to a separate copy of cur at construction, on accept and before a pick close, so the
        /// caller never holds the object the controls keep editing.
        /// </summary>
        public MorphologyParameters Result;       // what the dialog wants to convert into Revit
        /// <summary>
        /// Read by the caller after a Yes close, to know whether to pick one mass or stages.
        /// </summary>
        public Pick PickRequest = Pick.None;

        /// <summary>
        /// The working study that every handler reads and writes. PresetChanged and RestoreExtra
        /// replace it outright, so nothing should keep a reference to it across those calls.
        /// </summary>
        MorphologyParameters cur;

        ComboBox cCat, cPreset, cShape, cOp, cAxis, cOn, cSmooth, cMass, cAccent, cStart, cIntent;
        Label srcInfo;
        Button btnPick;
        /// <summary>
        /// Seeded once with a random value from 0 to 3 and advanced after each call to
        /// MorphologyModel.Suggest, so successive suggestions pass different variant numbers.
        /// </summary>
        int suggestVariant;
        CheckBox chkArrows, chkDrivers, chkMetrics;
        ComboBox cDriver;
        NumericUpDown nDriverFrom;
        NumericUpDown nW, nD, nH, nAmount, nCount, nGap, nSeed, nView;
        CheckBox chkAll, chkLabels, chkBold, chkUpper, chkPlans;
        ComboBox cPrevMode, cPlansIn;
        ComboBox cFont, cNumStyle, cLabelPlace, cAlign, cMarker, cMarkerPlace, cArrowLine;
        NumericUpDown nLabelSize, nLabelGap, nMarkerSize, nArrowW;
        TextBox txtCaption;
        TextBox script;
        Label scriptErr;
        ListBox list;

        /// <summary>
        /// Set while code moves the step editors, the preset box, the start box or the list itself,
        /// so their change handlers skip writing back into cur.
        /// </summary>
        bool syncing;
        /// <summary>
        /// True only while WriteScript assigns script.Text, so ScriptTextChanged does not restart
        /// the parse timer and parse back text the model itself just produced.
        /// </summary>
        bool writingScript;
        /// <summary>
        /// Debounce for the script box. Each keystroke stops and restarts it, and only a pause of
        /// 350 ms lets ParseTimerTick run ApplyScript.
        /// </summary>
        readonly System.Windows.Forms.Timer parseTimer;

        // Turning the camera by dragging the diagram.
        int dragX = int.MinValue;         // "not dragging" until a button goes down
        /// <summary>
        /// nView's value when the drag began. The new angle is worked out from this and the total
        /// mouse travel, not added up move by move, so rounding never drifts.
        /// </summary>
        decimal dragView;

        /// <summary>
        /// Fixed preview height in the base layout, which leaves the sketch room for the preview
        /// and turn controls added to View.
        /// </summary>
        protected override int PreviewHeight { get { return 300; } }
        protected override bool SnapshotControls { get { return false; } }

        // ----- User arrows, drawn on the sketch -----
        CheckBox chkDraw, chkAHalo;
        ComboBox cAShape, cAColor, cAHead, cAHeadShape, cALine, cAList, cAReady;
        NumericUpDown nABend, nAWidth, nAOpacity;
        TextBox tAText;
        /// <summary>
        /// The style the next stroke will take. ArrowStyleChanged keeps it in line with the
        /// controls, and FinishArrow stores a copy of it, never the pen itself.
        /// </summary>
        readonly UserArrow pen = new UserArrow();

        // A live drag: press, follow the mouse, release.
        bool drawing;
        /// <summary>
        /// Filled from ViewPoint while the button is down. A point is added only after the mouse
        /// has moved at least 3 px, and the list is cleared on release.
        /// </summary>
        List<PointF> drawPts;            // screen points of the stroke so far

        // The view in force at the last paint, so a freehand stroke can be put back in model space.
        bool projOk;
        /// <summary>
        /// Cosine and sine of the turn and of the pitch, plus the scale and the screen offsets of
        /// the last live paint. FinishArrow inverts exactly these, and projOk stays false until a
        /// live paint has set them.
        /// </summary>
        double pCa, pSa, pCe, pSe;
        float pK, pOx, pOy;

        // Steps in their final, fully-grown place: where each state is, for snapping an arrow.
        readonly List<double[]> stepSpots = new List<double[]>();
        bool loadingArrow;                // the style controls say "this is a different arrow" rather than "change this one"
        /// <summary>
        /// Zero means no custom colour yet. ColorChanged always sets the alpha byte to full when it
        /// writes a colour, so a chosen colour is never zero.
        /// </summary>
        int arrowCustom = 0;              // a colour chosen with the rainbow, not one of the swatches
        int arrowPrev = 0;                // the colour the box was showing before anyone moved it

        // Fonts offered for the step labels.
        static readonly string[] Fonts = new string[] {
            "Segoe UI", "Arial", "Bahnschrift", "Calibri", "Century Gothic",
            "Georgia", "Times New Roman", "Consolas", "Montserrat", "Cinzel" };
        /// <summary>
        /// One name per row of ReadyArrows, in the same order. Row 0 is the prompt, and its style
        /// is null, so ApplyReady ignores it.
        /// </summary>
        static readonly string[] ReadyArrowNames = new string[] {
            "Choose a ready arrow...",
            "Move / push (bold block)", "Cut / remove (red)", "Add / extrude (green)",
            "Lift up (green block)", "Twist (curved)", "Rotate (loop)",
            "Flow / circulation (S-curve)", "Wind (wave)", "Sun path (arch, dashed)",
            "Views (open head)", "Access / entrance (tapered)", "Step up (stairs)",
            "Turn (elbow)", "Tension (zigzag)", "Both ways (two heads)", "Link (dotted, no head)" };
        // Shape, colour, width, head, head shape, line, bend, words to draw. null = custom style.
        static readonly object[][] ReadyArrows = new object[][] {
            null,
            new object[] { 0, 4, 1.6, 0, 0, 3, 35.0, "" },
            new object[] { 0, 0, 1.2, 0, 0, 0, 35.0, "Cut" },
            new object[] { 0, 1, 1.2, 0, 0, 0, 35.0, "Add" },
            new object[] { 0, 1, 1.4, 0, 0, 3, 35.0, "Lift" },
            new object[] { 1, 2, 1.2, 0, 0, 0, 45.0, "Twist" },
            new object[] { 8, 2, 1.1, 0, 0, 0, 35.0, "" },
            new object[] { 3, 5, 1.0, 0, 0, 1, 40.0, "Flow" },
            new object[] { 7, 8, 1.0, 0, 1, 0, 40.0, "Wind" },
            new object[] { 5, 6, 1.0, 0, 0, 1, 45.0, "Sun" },
            new object[] { 0, 7, 1.1, 0, 1, 0, 35.0, "View" },
            new object[] { 0, 1, 1.4, 0, 0, 4, 35.0, "Entrance" },
            new object[] { 9, 3, 1.1, 0, 0, 0, 35.0, "" },
            new object[] { 4, 9, 1.1, 0, 0, 0, 35.0, "" },
            new object[] { 6, 0, 1.0, 0, 0, 0, 30.0, "" },
            new object[] { 0, 4, 1.1, 1, 0, 0, 35.0, "" },
            new object[] { 0, 9, 0.9, 3, 0, 2, 35.0, "" }
        };

        /// <summary>
        /// Builds every control, attaches the handlers, then calls LoadP to push the study into
        /// them. The current study is copied first, so cancelling leaves the caller's object
        /// untouched; a null current starts from a new MorphologyParameters. Handlers that write
        /// back check Loading or syncing, and LoadP runs under Loading, so the first load does not
        /// feed itself back into cur.
        /// </summary>
        public MorphologyDialog(MorphologyParameters current, List<MaterialInfo> mats = null, string title = null)
            : base(title ?? "Concept morphology", "", "OK", mats)
        {
            Text = Loc.T("Pelvatra - morphology");
            Width = HiDpi.P(1160); Height = HiDpi.P(890);

            // Copied by a serialize-and-deserialize round trip, so later edits to cur cannot reach
            // the caller's object.
            cur = Copy(current ?? new MorphologyParameters());
            // Result starts as a copy too, so a caller reading it after any close gets a value
            // that does not change under later edits.
            Result = Copy(cur);
            suggestVariant = new Random().Next(4);

            // With pauses shorter than 350 ms between keystrokes, each keystroke keeps postponing
            // the parse.
            parseTimer = new System.Windows.Forms.Timer { Interval = 350 };
            parseTimer.Tick += new EventHandler(ParseTimerTick);

            // ----- the sketch on the right: what these words mean -----
            Preview.Controls.Add(View);
            Preview.Controls.Add(Info);

            cPrevMode = new ComboBox { Width = HiDpi.P(120), DropDownStyle = ComboBoxStyle.DropDownList };
            cPrevMode.Items.AddRange(new object[] { Loc.T("3D study"), Loc.T("Plans") });
            // Index 0 is the 3D study and 1 the plans; Draw, DrawPlans and PreviewMouseDown all
            // test these two values.
            cPrevMode.SelectedIndex = 0;
            cPrevMode.SelectedIndexChanged += new EventHandler(RedrawNeeded);
            // The turn in degrees, limited to -180 to 180. DrawDiagram turns it into radians, and
            // dragging on the preview rounds and clamps into the same range.
            nView = Num(-180, 180, 30, 5);
            nView.ValueChanged += new EventHandler(RedrawNeeded);
            View.Controls.Add(Cap("Preview:"));
            View.Controls.Add(cPrevMode);
            View.Controls.Add(Cap("Turn:"));
            View.Controls.Add(nView);

            // ----- questions -----
            Stack qs = NewStack();
            Header(qs, "1. PICK YOUR MASS IN REVIT");
            // Index 0 is a simple volume, 1 one picked mass and 2 several picked stages.
            // ShowSource, StartChanged, StartPick and SetPicked all test these indices.
            cStart = Combo(new object[] { Loc.T("A simple volume"), Loc.T("One mass, to evolve"), Loc.T("Several stages - in order") }, 0);
            cStart.SelectedIndexChanged += new EventHandler(StartModeChanged);
            qs.Controls.Add(Row(Loc.T("Start:"), cStart, Hint("The simplest works: extrudes, rectangles, circles. Pick it once, then develop it with the steps.")));
            // Always starts a pick, whatever the start box shows; StartPick chooses Mass or Stages
            // from cStart.
            btnPick = Primary
                (Loc.T("Pick your mass in Revit..."), PickClicked);
            btnPick.ForeColor = Color.FromArgb(210, 90, 78);
            qs.Controls.Add(Row(Loc.T("Revit:"), btnPick, Hint("For a simple cube: use the plus sign on a face. For a flat plate: draw its plan. For a courtyard or L with a hole: draw the plan first, then extrude it - otherwise Revit fills the gap.")));
            // Its text is set by ShowSource, which fills it with instructions before a pick and
            // with stage count and size after one.
            srcInfo = new Label { Left = HiDpi.P(156), AutoSize = true, MaximumSize = new Size(HiDpi.P(600), 0),
                                  Text = "" };
            Style(srcInfo);
            qs.Controls.Add(new Label { Left = HiDpi.P(14), Height = HiDpi.P(8), Text = "" });
            qs.Controls.Add(srcInfo);

            qs.Controls.Add(Header2(qs, "2. START FROM AN EXAMPLE, OR BUILD ITS SHAPE"));
            cCat = Combo(new object[] { "All" }, 0);
            cCat.SelectedIndexChanged += new EventHandler(CategoryChanged);
            // The categories follow "All" at index 0, so FillPresets treats index 0 as no filter.
            foreach (string c in MorphologyModel.Categories) cCat.Items.Add(c);
            cPreset = Combo(new object[] { "Custom" }, 0);
            // Filled before PresetChanged is attached below, and FillPresets sets syncing anyway,
            // so the first fill cannot load an example.
            FillPresets();
            cPreset.SelectedIndexChanged += new EventHandler(PresetChanged);
            // Wired to the parse handler, so it applies the current script text at once; choosing
            // a row in the example box already loads it through PresetChanged.
            Button load = Ghost(Loc.T("Use this example"), ParseTimerTick);
            qs.Controls.Add(Row(Loc.T("Group:"), cCat, Hint("Pick a group, then an example. Use the text box below to change it.")));
            qs.Controls.Add(Row(Loc.T("Example:"), cPreset, load));

            // Shape and size can be edited only when the start box shows a simple volume;
            // ShowSource disables them otherwise.
            cShape = Combo(Loc.Labels(MorphologyModel.ShapeNames), 0);
            nW = Num(1, 500, 24, 1); nD = Num(1, 500, 18, 1); nH = Num(1, 1000, 9, 1);
            cShape.SelectedIndexChanged += new EventHandler(RedrawNeeded);
            qs.Controls.Add(Row(Loc.T("Bare shape:"), cShape, Hint("Used when you click Reset text, and to start a mass picked from Revit.")));
            qs.Controls.Add(Row(Loc.T("Width, depth:"), Flow(nW, Mt(Loc.T("×")), nD, Mt(Loc.T("m"))), Hint("")));
            qs.Controls.Add(Row(Loc.T("Height:"), Flow(nH, Mt(Loc.T("m"))), Hint("")));

            qs.Controls.Add(Header2(qs, "3. MODELLING STEPS - one per line"));
            // A single-line box bound to the selected step's caption; StepCaptionChanged writes it
            // back through StepEdited and trims it there.
            txtCaption = Box(""); txtCaption.Multiline = false;
            txtCaption.TextChanged += new EventHandler(StepCaptionChanged);

            // Shows at most two parse problems from ApplyScript, and WriteScript clears it
            // whenever the text is regenerated.
            scriptErr = Mt("");
            qs.Controls.Add(scriptErr);

            // ScriptButtonClicked tells this apart from Reset text by caption: any caption other
            // than "Reset text" opens the reference.
            Button openRef = Ghost(Loc.T("The words"), ScriptButtonClicked);
            openRef.AutoSize = true;
            qs.Controls.Add(Row(Loc.T("Help:"), openRef, Hint("")));

            qs.Controls.Add(Header2(qs, "4. ADD A STEP"));
            cOp = Combo(Loc.Labels(MorphologyModel.OpNames), 0);
            cOp.SelectedIndexChanged += new EventHandler(StepOpChanged);
            // Amount takes steps of 0.5 over a wide signed range; UpdateHints disables it when the
            // selected operation has no amount.
            nAmount = Num(-100000, 100000, 0, 0.5m);
            nCount = Num(0, 20, 3, 1);
            cAxis = Combo(Loc.Labels(new string[] { "All", "X", "Y" }), 0);
            cOn = Combo(Loc.Labels(MorphologyModel.OnNames), 0);
            // The step keeps in step with every change, because the words and the sketch have to agree with what is typed.
            nAmount.ValueChanged += new EventHandler(StepAmountChanged);
            nCount.ValueChanged += new EventHandler(StepCountChanged);
            cAxis.SelectedIndexChanged += new EventHandler(StepAxisChanged);
            cOn.SelectedIndexChanged += new EventHandler(StepOnChanged);
            qs.Controls.Add(Row(Loc.T("Operation:"), cOp, Hint("Where and how it acts.")));
            qs.Controls.Add(Row(Loc.T("Start:"), Flow(nAmount), Hint("")));
            qs.Controls.Add(Row(Loc.T("Steps:"), Flow(nCount), Hint("")));
            qs.Controls.Add(Row(Loc.T("Side:"), cAxis, Hint("Split / shift only.")));
            qs.Controls.Add(Row(Loc.T("On:"), cOn, Hint("Which earlier steps this one uses. A name like \"podium\" if you named one.")));
            qs.Controls.Add(Row(Loc.T("Date label:"), txtCaption, Hint("Optional. A stage-by-stage study: write a date (\"2026\"), a version, a phase, or a season. The name stays the same; the label is drawn under it, in date form on the diagram.")));
            // Angle from 0 to 360 in steps of 15; ShowStep folds stored values into 0 to 359
            // before setting it.
            nDriverFrom = Num(0, 360, 0, 15);
            nDriverFrom.ValueChanged += new EventHandler(StepDriverFromChanged);

            // Act dispatches on the button caption, comparing it with "+ Add", "Copy", "Remove",
            // "Up" and "Down", so these captions and the strings in Act must stay the same.
            Button add = Primary(Loc.T("+ Add"), StepButtonClicked);
            Label addHelp = Hint("Turns these choices into one or more step lines, added at the end. Adding steps doesn't rebuild yours.");
            add.AutoSize = false;
            // Placed by hand at the base layout's running CurY rather than through Row, so CurY is
            // moved on by 36 afterwards to keep the next row below it.
            add.Width = HiDpi.P(ControlWidth); add.Height = HiDpi.P(26); add.Top = HiDpi.P(CurY + 2);
            addHelp.Left = HiDpi.P(180); addHelp.Top = HiDpi.P(CurY + 4);
            addHelp.MaximumSize = new Size(HiDpi.P(370), 0); addHelp.AutoSize = true;
            qs.Controls.Add(add); qs.Controls.Add(addHelp);
            CurY += 36;

            qs.Controls.Add(Header2(qs, "5. EDIT CAREFULLY"));
            Label rowsHint = Label(Loc.T("One step per line. Start with: volume shape width depth height    (shape: box rounded cylinder ellipse l u t cross courtyard arc trapezoid). Then for example: stack 1 5 up=2.2, cut 0.9 on=top, extend 2 step=1.  Driver lines bake in their own reading - no extra words:  column list=3 20  |  column random=0 6  |  column to=9  |  column sine=18 cycles=2."));
            qs.Controls.Add(rowsHint);

            // The same flags are used to measure and to draw, so each row is painted in exactly
            // the height MeasureItem gave it.
            TextFormatFlags wrap = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // Variable owner-draw rows let long step descriptions wrap over several lines instead
            // of being cut at the list's width.
            ListBox lb = new ListBox
            {
                Width = HiDpi.P(420), Height = HiDpi.P(180), DrawMode = DrawMode.OwnerDrawVariable,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.1f)
            };
            lb.BackColor = Color.FromArgb(34, 34, 36); lb.ForeColor = Color.FromArgb(232, 228, 220);
            lb.SelectedIndexChanged += new EventHandler(ListSelectionChanged);
            lb.SizeChanged += new EventHandler(ListResized);
            lb.MeasureItem += new MeasureItemEventHandler(delegate(object o, MeasureItemEventArgs e)
            {
                // Guards against stale indices sent while the items are being rebuilt.
                if (e.Index < 0 || e.Index >= lb.Items.Count) return;
                // Measured against the list's current client width less 10 px, never under 60 px,
                // with a 1000 px height limit so wrapped lines all count.
                Size s = TextRenderer.MeasureText(e.Graphics, lb.Items[e.Index].ToString(), lb.Font,
                                                  new Size(Math.Max(60, lb.ClientSize.Width - 10), 1000), wrap);
                // Owner-drawn rows can be at most 255 px tall, so longer descriptions are cut to
                // that height; the extra 6 px match the text inset used when drawing.
                e.ItemHeight = Math.Min(255, s.Height + 6);
            });
            lb.DrawItem += new DrawItemEventHandler(delegate(object o, DrawItemEventArgs e)
            {
                if (e.Index < 0 || e.Index >= lb.Items.Count) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                // Selected rows get the teal highlight; the others alternate between two dark
                // greys by even and odd index.
                using (SolidBrush b = new SolidBrush(sel ? Color.FromArgb(56, 178, 164)
                                       : e.Index % 2 == 0 ? Color.FromArgb(34, 34, 36) : Color.FromArgb(40, 40, 42)))
                    e.Graphics.FillRectangle(b, e.Bounds);
                // The text is inset 5 px left and 3 px top, inside the 6 px MeasureItem added to
                // the text height.
                Rectangle r = new Rectangle(e.Bounds.X + 5, e.Bounds.Y + 3, e.Bounds.Width - 8, e.Bounds.Height - 4);
                TextRenderer.DrawText(e.Graphics, lb.Items[e.Index].ToString(),
                    lb.Font, r, sel ? Color.White : Color.FromArgb(232, 228, 220), wrap);
            });
            list = lb;
            qs.Controls.Add(new Label { Left = HiDpi.P(18), Top = HiDpi.P(CurY + 2), AutoSize = true, Text = Loc.T("Your steps:") });
            list.Left = HiDpi.P(180); list.Top = HiDpi.P(CurY + 18); qs.Controls.Add(list);
            // CurY is moved on by hand because the list and the script box are added directly, not
            // through Row.
            CurY += 172;

            script = new TextBox { Left = HiDpi.P(180), Top = HiDpi.P(CurY + 2), Width = HiDpi.P(420), Height = HiDpi.P(300),
                                   Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                                   Font = new Font("Consolas", 9.5f), BackColor = Color.FromArgb(26, 26, 28),
                                   ForeColor = Color.FromArgb(232, 228, 220), BorderStyle = BorderStyle.FixedSingle };
            script.TextChanged += new EventHandler(ScriptTextChanged);
            qs.Controls.Add(script);
            // Leaves room for the 300 px script box plus a margin before the buttons below.
            CurY += 310;

            // Copy, Remove, Up and Down share one handler, which passes the caption to Act.
            Button copy = Ghost(Loc.T("Copy"), StepButtonClicked);
            Button remove = Ghost(Loc.T("Remove"), StepButtonClicked);
            Button up = Ghost(Loc.T("Up"), StepButtonClicked);
            Button down = Ghost(Loc.T("Down"), StepButtonClicked);
            Button suggest = Ghost(Loc.T("Suggest next"), SuggestClicked);
            // Reset text shares ScriptButtonClicked with the help button and rewrites the script
            // from cur.
            Button reset = Ghost(Loc.T("Reset text"), ScriptButtonClicked);
            // Wired to the timer handler, which stops any pending tick before it parses, so the
            // same text is not parsed a second time a moment later.
            Button apply = Primary(Loc.T("Apply text"), ParseTimerTick);
            qs.Controls.Add(Row("", Flow(copy, Mt("  "), remove, Mt("  "), up, Mt("  "), down),
                                Hint("Copy duplicates the highlighted step.")));
            qs.Controls.Add(Row("", Flow(suggest, Mt("  "), reset, Mt("  "), apply),
                                Hint("Suggest next adds steps that would extend the current mass from wherever your steps currently end. Apply text turns your line into the 3D preview.")));
            // Its index (0 either, 1 grow, 2 carve) is passed as the focus argument to
            // MorphologyModel.Suggest.
            cIntent = Combo(new object[] { Loc.T("Either"), Loc.T("Grow"), Loc.T("Carve") }, 0);
            qs.Controls.Add(Row(Loc.T("Suggest:"), cIntent, Hint("What the suggested steps lean towards.")));

            // ----- looks -----
            Stack ls = NewStack();
            Header(ls, "1.5 DRAW ARROWS YOURSELF");
            ls.Controls.Add(Label(Loc.T("Drag on the sketch to draw an arrow exactly where you want it; the words say where it starts and ends. Drawn ones sit inside the buildup - their pictures show the shape once it's done. Click an arrow to change its colour, thickness, head or label, or remove it.")) );
            chkDraw = new CheckBox { Text = Loc.T("Draw arrows on the sketch"), AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            chkDraw.CheckedChanged += new EventHandler(DrawToggled);
            ls.Controls.Add(Row(Loc.T("Draw:"), chkDraw, Hint("")));
            cALine = Combo(new object[] { Loc.T("Solid - one arrow"), Loc.T("Dashed - changes"), Loc.T("Dotted - links"), Loc.T("One-way road (solid band)"), Loc.T("Tapered band") }, 0);
            cAShape = Combo(new object[] { Loc.T("Straight"), Loc.T("Curved - bend it"), Loc.T("Freehand - as you drew it"),
                                           Loc.T("S-curve"), Loc.T("Elbow"), Loc.T("Arch"), Loc.T("Zigzag"),
                                           Loc.T("Wave"), Loc.T("Loop"), Loc.T("Stairs") }, 0);
            // Rows 0 to 9 follow ArrowColorNames and ArrowColors. The extra row added next sits at
            // index ArrowColors.Length and opens the colour picker.
            cAColor = Combo(ArrowColorNames, 0);
            cAColor.Items.Add(Loc.T("More colours..."));
            // Drawn by ColorDrawItem, which paints a swatch before each name and a rainbow strip
            // or the chosen custom colour on the last row.
            cAColor.DrawMode = DrawMode.OwnerDrawFixed;
            cAColor.DrawItem += new DrawItemEventHandler(ColorDrawItem);
            cAColor.SelectedIndexChanged += new EventHandler(ColorChanged);
            // cAColor's handler is already attached, but selecting index 0 only records arrowPrev.
            // The line and shape boxes take their handlers further down, so matching them to the
            // pen here fires no style change.
            pen.Color = ArrowColors[0];
            cALine.SelectedIndex = pen.Line; cAShape.SelectedIndex = pen.Shape; cAColor.SelectedIndex = 0;
            cAHead = Combo(new object[] { Loc.T("Points where it goes"), Loc.T("Both - both ways"), Loc.T("Points where it came from"), Loc.T("None - no movement") }, 0);
            cAHeadShape = Combo(new object[] { Loc.T("Triangle"), Loc.T("Open arrow"), Loc.T("Dot"), Loc.T("Stub") }, 0);
            nABend = Num(-80, 80, 35, 5);
            nAWidth = Num(0.5m, 3m, 1.2m, 0.1m);
            nAOpacity = Num(25, 100, 100, 5);
            tAText = Box(""); tAText.MaximumSize = new Size(HiDpi.P(260), 0);
            chkAHalo = new CheckBox { Text = Loc.T("Box behind the words (easier to read)"), Checked = true, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            // Starts empty with no selection; FillArrows fills it from cur.UserArrows and hides it
            // while there are none.
            cAList = Combo(new string[] { }, -1);
            cAList.SelectedIndexChanged += new EventHandler(SavedArrowChosen);
            cAShape.SelectedIndexChanged += new EventHandler(ArrowShapeChanged);
            nABend.ValueChanged += new EventHandler(ArrowSizeChanged);
            nAWidth.ValueChanged += new EventHandler(ArrowSizeChanged);
            nAOpacity.ValueChanged += new EventHandler(ArrowSizeChanged);
            cAHead.SelectedIndexChanged += new EventHandler(ArrowHeadChanged);
            cAHeadShape.SelectedIndexChanged += new EventHandler(ArrowHeadChanged);
            cALine.SelectedIndexChanged += new EventHandler(ArrowHeadChanged);
            tAText.TextChanged += new EventHandler(ArrowWordsChanged);
            chkAHalo.CheckedChanged += new EventHandler(ArrowWordsChanged);
            // Ready arrows: push / cut / add / lift / twist / rotate, for someone who has not used one yet.
            // They set the controls above so everything stays tweakable after.
            cAReady = Combo(ReadyArrowNames, 0);
            cAReady.SelectedIndexChanged += new EventHandler(ReadyArrowChosen);
            ls.Controls.Add(Row(Loc.T("Ready arrows:"), cAReady,
                Hint(Loc.T("Pick the idea - push, cut, add, lift, twist, rotate, flow, a sunlight path, views, the arrow goes the right shape and colour. Then drag on the sketch to say where it goes."))));
            ls.Controls.Add(Row(Loc.T("Linework:"), cALine, Hint(Loc.T("Dashed is for things that change; dotted is just a link between two things."))));
            ls.Controls.Add(Row(Loc.T("Shape:"), cAShape, Hint(Loc.T("Curved arrows take the bend slider; freehand arrows are drawn exactly as you dragged them."))));
            ls.Controls.Add(Row(Loc.T("Bend:"), nABend, Hint(Loc.T("How curved. Negative bends the other way."))));
            ls.Controls.Add(Row(Loc.T("Colour:"), cAColor, Hint(Loc.T("Drawn arrows can be any colour."))));
            ls.Controls.Add(Row(Loc.T("Width:"), nAWidth, Hint(Loc.T("Thicker for moves and structure, thinner for links and checks."))));
            ls.Controls.Add(Row(Loc.T("Head:"), cAHead, Label(Loc.T("The arrowhead says where the movement or design direction goes."))));
            ls.Controls.Add(Row(Loc.T("Head shape:"), cAHeadShape, Hint(Loc.T("A direction can use a triangle, an open arrow, a dot, or a short stub across it."))));
            ls.Controls.Add(Row(Loc.T("Transparency:"), nAOpacity, Hint(Loc.T("Lower numbers let the built form show through - useful when an arrow crosses it, and when a study needs to read clearly in print."))));
            ls.Controls.Add(Row(Loc.T("Words:"), tAText, Hint("")));
            ls.Controls.Add(Row(Loc.T("Backing:"), chkAHalo, Hint("")));
            // Both act only on drawn arrows in cur.UserArrows; arrows produced by the steps are
            // computed at each paint and are not touched.
            Button dropArrow = Ghost(Loc.T("Remove"), delegate { DeleteArrow(); });
            Button clear = Ghost(Loc.T("Clear all"), delegate { ClearArrows(); });
            ls.Controls.Add(Row(Loc.T("Saved:"), cAList, dropArrow));
            ls.Controls.Add(Row("", clear, Hint(Loc.T("Clear all removes every drawn arrow, but not the arrows the steps below make."))));

            Header(ls, "2. LOOK");
            // The stored Smooth is 1-based and this box is 0-based, so the box index is Smooth
            // minus 1; LoadP sets it again from cur.
            cSmooth = Combo(Loc.Labels(MorphologyModel.Smoothings), MorphologyModel.IndexOf(MorphologyModel.Smoothings, cur.Smooth - 1, 1));
            cMass = Combo(Loc.Labels(new string[] { "Plaster (light)", "Grey concrete", "Glass (clear)", "Glass (reflective)", "Metal (bronze)", "Metal" }),
                          MorphologyModel.IndexOf(MorphologyModel.MassMaterials, cur.MassMaterial, 0));
            cAccent = Combo(Loc.Labels(new string[] { "Terracotta", "Red", "Charcoal", "Gold", "Green", "Blue", "Teal", "Orange", "Plaster (light)" }),
                            MorphologyModel.IndexOf(MorphologyModel.AccentMaterials, cur.AccentMaterial, 0));
            ls.Controls.Add(Row(Loc.T("Smoothing:"), cSmooth, Hint(Loc.T("Stepped leaves clear steps along a form; the other two give it a fluid surface - most for blobby work."))));
            ls.Controls.Add(Row(Loc.T("Main mass:"), cMass, Hint(Loc.T("The colour and texture of the main form."))));
            ls.Controls.Add(Row(Loc.T("Accent:"), cAccent, Hint(Loc.T("Used by some steps to mark a form - an extension, a cut, a tower -\r\nso it reads as later work."))));
            chkAll = new CheckBox { Text = Loc.T("Show every step"), Checked = true, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            chkLabels = new CheckBox { Text = Loc.T("Step names"), Checked = true, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            nGap = Num(0, 100, 6, 0.5m);
            nSeed = Num(0, 9999, 1, 1);
            ls.Controls.Add(Row("", Flow(chkAll, Mt("   "), chkLabels), Hint("")));
            ls.Controls.Add(Row(Loc.T("Gap:"), nGap, Hint("")));
            ls.Controls.Add(Row(Loc.T("Seed:"), nSeed, Hint("")));

            Header(ls, "3. PICTURE LABELS");
            cFont = Combo(Fonts, 0);
            nLabelSize = Num(0.5m, 2.5m, 1.0m, 0.05m);
            cNumStyle = Combo(Loc.Labels(MorphologyModel.NumberStyleNames), 0);
            // Index 2 turns labels off: DrawDiagram skips labels when LabelPlace is 2, and index 1
            // anchors them at the state's height and draws them above that point.
            cLabelPlace = Combo(Loc.Labels(new string[] { Loc.T("Above (on the building)"), Loc.T("Below (floating)"), Loc.T("Off (no numbers)") }), 0);
            // Index 1 is the left edge; DrawDiagram tests LabelAlign == 1 both for the box and for
            // the text position.
            cAlign = Combo(Loc.Labels(new string[] { Loc.T("Centre"), Loc.T("Left edge") }), 0);
            nLabelGap = Num(0.5m, 20m, 7m, 0.5m);
            chkBold = new CheckBox { Text = Loc.T("Bold"), AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            chkUpper = new CheckBox { Text = Loc.T("CAPITALS"), AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            ls.Controls.Add(Row(Loc.T("Font:"), cFont, Hint("")));
            ls.Controls.Add(Row(Loc.T("Size:"), nLabelSize, Hint("")));
            ls.Controls.Add(Row(Loc.T("Numbers:"), cNumStyle, Hint("")));
            ls.Controls.Add(Row(Loc.T("Position:"), cLabelPlace, Hint(Loc.T("Use a floating label when a model or stage plan says it is viewed from above - it needs the empty space above the building, and floor area beside it, to make sense."))));
            ls.Controls.Add(Row(Loc.T("Align to:"), cAlign, Hint(Loc.T("Centred on the mass, or on its left edge: left-aligned documentation reads more cleanly, but each label's centre then falls beyond its own tower - use small step scripts (counts such as stack 1 3) to overlay masses in one column. Counts needed: the model says so, rather than bounding boxes quietly overlapping."))));
            ls.Controls.Add(Row(Loc.T("Gap to mass:"), nLabelGap, Hint(Loc.T("The space between the building top and the label above it, in metres. Add or remove floors and the label moves with the roof: the value is the space, not a fixed height."))));
            ls.Controls.Add(Row("", Flow(chkBold, Mt("   "), chkUpper), Hint("")));

            Header(ls, "4. MARKERS ON EACH STEP");
            cMarker = Combo(Loc.Labels(MorphologyModel.MarkerNames), 0);
            // Starts at index 1, "On the building".
            cMarkerPlace = Combo(Loc.Labels(new string[] { Loc.T("Above the label"), Loc.T("On the building") }), 1);
            nMarkerSize = Num(0.1m, 2m, 0.6m, 0.1m);
            ls.Controls.Add(Row(Loc.T("Symbol:"), cMarker, Hint("")));
            ls.Controls.Add(Row(Loc.T("Where:"), cMarkerPlace, Hint(Loc.T("A marker above the label reads as the design's symbol; on the building it's just a marker in the model."))));
            ls.Controls.Add(Row(Loc.T("Size:"), nMarkerSize, Hint("")));

            Header(ls, "AUTOMATIC ARROWS");
            chkArrows = new CheckBox { Text = Loc.T("Automatic arrows"), Checked = false, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            ls.Controls.Add(Row("", chkArrows, Hint(Loc.T("Off by default. Turn it on and the tool draws the generated movements for you instead - but draw your arrow first: with both, the two are stacked and the word overlaps."))));
            cArrowLine = Combo(new object[] { Loc.T("Solid"), Loc.T("Dashed"), Loc.T("Dotted") }, 0);
            nArrowW = Num(0.2m, 3m, 1m, 0.1m);
            ls.Controls.Add(Row(Loc.T("Arrow line:"), cArrowLine, Hint("")));
            ls.Controls.Add(Row(Loc.T("Arrow width:"), nArrowW, Hint("")));

            chkDrivers = new CheckBox { Text = Loc.T("Driver arrows"), Checked = true, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            // These two raise Changed directly so the preview repaints when they are toggled.
            chkDrivers.CheckedChanged += delegate { Changed(); };
            chkMetrics = new CheckBox { Text = Loc.T("Step metrics"), Checked = false, AutoSize = true, ForeColor = AxisSoft, BackColor = Bg };
            chkMetrics.CheckedChanged += delegate { Changed(); };
            // Rows follow MorphDrivers.Keys, and StepEdited stores the key at the selected index
            // on the step.
            cDriver = Combo(Loc.Labels(MorphDrivers.Keys), 0);
            cDriver.SelectedIndexChanged += new EventHandler(StepDriverChanged);
            ls.Controls.Add(Row("", Flow(chkDrivers, Mt("   "), chkMetrics), Hint(Loc.T("Drivers draw what shapes each step - rhythm, proportion and where a peak sits. Step metrics add floor area under each stage in the preview and the export."))));

            // ----- export actions -----
            Stack xs = NewStack();
            Header(xs, "SEE MORE");
            Button studio = Primary(Loc.T("Video of this study..."), VideoClicked);
            xs.Controls.Add(Hint(Loc.T("Turns the steps into a rotating video, one section at a time. Nothing is added to Revit.")));
            xs.Controls.Add(Row("", studio));
            Button zoning = Ghost(Loc.T("Zoning study with this mass"), ExportPlansClicked);
            Button saveImg = Ghost(Loc.T("Save as an image..."), SaveImageClicked);
            xs.Controls.Add(Row("", zoning, Hint(Loc.T("The buildup as layered city plans: ground, core, all, terraces, roof and open space, with the name above them."))));
            Button saveImg2 = saveImg;
            xs.Controls.Add(Row("", saveImg2, Hint(Loc.T("An image of what's on the diagram, for slides or PowerPoint."))));

            // The tab pages must exist before HookStepFocus, which finds the steps page as the
            // list's grandparent.
            Tabs(
                Tab("Start", qs),
                Tab("Look", ls),
                Tab("See Also", Scroll(xs))
            );
            // If the list has no grandparent yet, HookStepFocus hooks nothing and the edit box
            // never follows focus.
            HookStepFocus();

            // Lets the form see keys before the focused control does.
            KeyPreview = true;
            // The script box gets focus first.
            ActiveControl = script;

            // Drawing an arrow: press to start, follow the mouse, release to finish. Otherwise a drag over
            // the sketch turns the diagram.
            Preview.MouseDown += new MouseEventHandler(PreviewMouseDown);
            Preview.MouseMove += new MouseEventHandler(PreviewMouseMove);
            Preview.MouseUp += new MouseEventHandler(PreviewMouseUp);

            // A changed mass needs its steps written over again.
            nW.ValueChanged += new EventHandler(SizeValueChanged);
            nD.ValueChanged += new EventHandler(SizeValueChanged);
            nH.ValueChanged += new EventHandler(SizeValueChanged);

            // The first push of cur into every control; it also builds the step list, the arrow
            // list and the script.
            LoadP();
        }

        void MakeVideo()
        {
            // A pending parse is stopped so the video uses the study as it stands, and a
            // half-typed script is not applied under it later.
            parseTimer.Stop();
            ReadInto();
            Color ground = MatColor(cMass, Color.FromArgb(196, 124, 92));
            // The mass colour is swapped for the accent colour when red is above 225, green above
            // 220 and blue above 210 all at once; the grey-orange fallback applies when neither
            // box names a colour.
            if (ground.R > 225 && ground.G > 220 && ground.B > 210)
                ground = MatColor(cAccent, Color.FromArgb(196, 124, 92));
            // The video gets its own copy of the study and the current turn in degrees, and runs
            // modally over this dialog.
            using (MorphologyVideoDialog v = new MorphologyVideoDialog(Copy(cur), (double)nView.Value, ground))
                v.ShowDialog(this);
        }

        static MorphologyParameters Copy(MorphologyParameters p)
        {
            // A deep copy through serialization; if deserializing gives null, a new default study
            // is returned, so callers never get null.
            return SettingsStore.Deserialize<MorphologyParameters>(SettingsStore.Serialize(p)) ?? new MorphologyParameters();
        }

        void FillPresets()
        {
            // Set for the whole rebuild, because clearing and re-selecting raise
            // SelectedIndexChanged and PresetChanged must not load anything.
            syncing = true;
            string only = cCat.SelectedIndex > 0 ? (string)cCat.SelectedItem : null;
            cPreset.BeginUpdate(); cPreset.Items.Clear(); cPreset.Items.Add("Custom");
            foreach (string s in Presets.Keys)
                if (only == null || s.StartsWith(only + " ")) cPreset.Items.Add(s);
            // The selection always returns to Custom at index 0.
            cPreset.EndUpdate(); cPreset.SelectedIndex = 0;
            syncing = false;
        }

        void LoadP()
        {
            // Pushes every field of cur into the controls, then rebuilds the source text, the step
            // list, the arrow list and the script. Loading is saved and put back rather than
            // cleared, so a LoadP reached during another load keeps the outer flag set; Changed
            // runs only once the flag is back.
            bool was = Loading; Loading = true;
            // Stored shapes beyond the box's items are clamped to the last one, and negatives to
            // the first.
            cShape.SelectedIndex = Math.Max(0, Math.Min(cShape.Items.Count - 1, (int)cur.Shape));
            Set(nW, cur.Width); Set(nD, cur.Depth); Set(nH, cur.Height);
            chkAll.Checked = cur.AllSteps; chkLabels.Checked = cur.Labels;
            // Skipped when the plans controls don't exist, as ReadInto also does.
            if ((object)chkPlans != null) { chkPlans.Checked = cur.Plans; cPlansIn.SelectedIndex = Math.Max(0, Math.Min(1, cur.PlansIn)); }
            Set(nGap, cur.Gap); Set(nSeed, cur.Seed);
            // The stored Smooth is 1-based; the box index is clamped to its three rows, 0 to 2.
            cSmooth.SelectedIndex = Math.Max(0, Math.Min(2, cur.Smooth - 1));
            SelectMaterial(cMass, cur.MassMaterial); SelectMaterial(cAccent, cur.AccentMaterial);
            chkArrows.Checked = cur.Arrows; chkDrivers.Checked = cur.Drivers; chkMetrics.Checked = cur.StepMetrics;
            // An unknown or null font name shows the first font in Fonts.
            int fi = Array.IndexOf<string>(Fonts, cur.LabelFont ?? ""); cFont.SelectedIndex = fi >= 0 ? fi : 0;
            Set(nLabelSize, cur.LabelSize); chkBold.Checked = cur.LabelBold; chkUpper.Checked = cur.LabelUpper;
            cNumStyle.SelectedIndex = Clamp(cur.NumberStyle, cNumStyle);
            cLabelPlace.SelectedIndex = Clamp(cur.LabelPlace, cLabelPlace);
            cAlign.SelectedIndex = Clamp(cur.LabelAlign, cAlign);
            Set(nLabelGap, cur.LabelGap);
            cMarker.SelectedIndex = Clamp(cur.Marker, cMarker);
            cMarkerPlace.SelectedIndex = Clamp(cur.MarkerPlace, cMarkerPlace);
            Set(nMarkerSize, cur.MarkerSize);
            cArrowLine.SelectedIndex = Clamp(cur.ArrowLine, cArrowLine);
            Set(nArrowW, cur.ArrowWidth);
            ShowSource();
            FillList(0);
            FillArrows(-1);
            // WriteScript sees Loading here and skips ReadInto, so half-loaded controls are not
            // read back over cur.
            WriteScript();
            Loading = was;
            // Runs after Loading is restored, so OnChanged can act on the loaded values.
            Changed();
        }

        string Describe(int i)
        {
            // Builds the list row for step i: number, operation name, then the count and the
            // amount only where the op's hint is not "-", then side, target and caption. E.g. step
            // 0 with Count 3, Amount 2.25, Axis 1 and On "top" reads "2.  <op>  ·  3 <count hint>
            // ·  2.25 <amount hint>  ·  X  ·  on top".
            MorphStep s = cur.Steps[i];
            int o = (int)s.Op;
            // Steps are numbered from 2, so the first step reads "2."; an op beyond OpNames shows
            // its enum name.
            string t = ((i + 2)) + ".  " + (o < MorphologyModel.OpNames.Length ? MorphologyModel.OpNames[o] : s.Op.ToString());
            if (o < MorphologyModel.CountHint.Length && MorphologyModel.CountHint[o] != "-")
                t += "  ·  " + s.Count + " " + MorphologyModel.CountHint[o];
            if (o < MorphologyModel.AmountHint.Length && MorphologyModel.AmountHint[o] != "-")
                t += "  ·  " + Math.Round(s.Amount, 3) + " " + MorphologyModel.AmountHint[o];
            if (s.Axis == 1) t += "  ·  X"; else if (s.Axis == 2) t += "  ·  Y";
            // "all" is the default target, so it is left out of the row.
            if (!String.IsNullOrEmpty(s.On) && s.On != "all") t += "  ·  on " + s.On;
            if (!String.IsNullOrEmpty(s.Caption)) t += "  ·  \"" + s.Caption + "\"";
            return t;
        }

        void FillList(int select)
        {
            // Set while rebuilding so ListSelectionChanged does not reload the editors for each
            // intermediate selection; ShowStep runs once at the end.
            syncing = true;
            list.BeginUpdate(); list.Items.Clear();
            for (int i = 0; i < cur.Steps.Count; i++) list.Items.Add(Describe(i));
            list.EndUpdate();
            if (list.Items.Count > 0)
                list.SelectedIndex = Math.Max(0, Math.Min(select, list.Items.Count - 1));
            syncing = false;
            // Called directly because syncing kept the selection handler from doing it.
            ShowStep();
        }

        void ShowStep()
        {
            // Loads the selected step into the editors, or disables them all when no row is
            // selected.
            int i = list.SelectedIndex;
            bool any = i >= 0 && i < cur.Steps.Count;
            cOp.Enabled = nAmount.Enabled = nCount.Enabled = cAxis.Enabled = cOn.Enabled
                = txtCaption.Enabled = cDriver.Enabled = nDriverFrom.Enabled = any;
            if (!any) return;

            // syncing is saved and restored, so a ShowStep called inside another synced block
            // leaves the outer flag set.
            bool was = syncing; syncing = true;
            MorphStep s = cur.Steps[i];
            // An op beyond the box's items shows the last one.
            cOp.SelectedIndex = Math.Min(cOp.Items.Count - 1, (int)s.Op);
            Set(nAmount, s.Amount); Set(nCount, s.Count);
            cAxis.SelectedIndex = Math.Max(0, Math.Min(2, s.Axis));
            // The target is matched in lower case against OnNames; a value not in that list shows
            // as the first entry.
            int oi = Array.IndexOf<string>(MorphologyModel.OnNames, (s.On ?? "all").ToLowerInvariant());
            cOn.SelectedIndex = oi >= 0 ? oi : 0;
            txtCaption.Text = s.Caption ?? "";
            // An unknown or null driver key shows the first key.
            cDriver.SelectedIndex = Math.Max(0, Array.IndexOf<string>(MorphDrivers.Keys, s.Driver ?? ""));
            // Folds any stored angle into 0 to 359: -30 becomes ((-30 % 360) + 360) % 360 = 330,
            // and 400 becomes 40.
            Set(nDriverFrom, ((s.DriverFrom % 360) + 360) % 360);
            UpdateHints();
            syncing = was;
        }

        void UpdateHints()
        {
            // Labels the amount and count boxes by what the selected op reads, and disables the
            // ones it doesn't use. The hint arrays are indexed by the op's row, so they must cover
            // every row of cOp.
            int i = Math.Max(0, cOp.SelectedIndex);
            Labels[nAmount].Text = MorphologyModel.AmountHint[i] == "-" ? "Amount (not used)" : "Amount: " + MorphologyModel.AmountHint[i];
            Labels[nCount].Text = MorphologyModel.CountHint[i] == "-" ? "Count (not used)" : "Count: " + MorphologyModel.CountHint[i];
            nAmount.Enabled = MorphologyModel.AmountHint[i] != "-";
            nCount.Enabled = MorphologyModel.CountHint[i] != "-";
        }

        void StepEdited()
        {
            // Writes the step editors back into the selected step, except during loading or while
            // code is moving them.
            if (syncing || Loading) return;
            int i = list.SelectedIndex;
            if (i < 0 || i >= cur.Steps.Count) return;
            MorphStep s = cur.Steps[i];
            MorphOp op = (MorphOp)Math.Max(0, cOp.SelectedIndex);
            // Changing the op replaces amount and count with that op's defaults, so a value meant
            // for one op is not carried into another.
            if (op != s.Op)
            {
                // A new operation takes its own default numbers.
                s.Op = op; MorphologyModel.DefaultsFor(s);
                // The defaults are shown under syncing so the resulting box events don't re-enter
                // and overwrite them.
                syncing = true; Set(nAmount, s.Amount); Set(nCount, s.Count); syncing = false;
            }
            else
            {
                // With the same op, the boxes are the truth: an integer count and a double amount.
                s.Amount = (double)nAmount.Value; s.Count = (int)nCount.Value;
            }
            s.Axis = Math.Max(0, cAxis.SelectedIndex);
            // Every field is taken by index, with -1 floored to row 0.
            s.On = MorphologyModel.OnNames[Math.Max(0, cOn.SelectedIndex)];
            s.Caption = txtCaption.Text.Trim();
            s.Driver = MorphDrivers.Keys[Math.Max(0, cDriver.SelectedIndex)];
            s.DriverFrom = (double)nDriverFrom.Value;
            UpdateHints();

            // The row is replaced under syncing so any selection event it raises does not reload
            // the editors mid-edit.
            syncing = true;
            list.Items[i] = Describe(i);
            syncing = false;
            // Rewrites the script so the text matches the edited step.
            WriteScript(); Changed();
        }

        void Act(string what)
        {
            // Performs the list button named by what; each branch rebuilds the list with the moved
            // or new step selected.
            int i = list.SelectedIndex;
            if (what == "+ Add")
            {
                MorphStep s = new MorphStep { Op = MorphOp.Stack };
                MorphologyModel.DefaultsFor(s);
                // Inserts just after the selected row, or at the end with none: selection 2
                // inserts at 3.
                cur.Steps.Insert(i < 0 ? cur.Steps.Count : i + 1, s);
                FillList(i < 0 ? cur.Steps.Count - 1 : i + 1);
            }
            else if (what == "Copy" && i >= 0)
            {
                // The copy is a deep one through serialization, so editing it leaves the original
                // step alone.
                MorphStep n = SettingsStore.Deserialize<MorphStep>(SettingsStore.Serialize(cur.Steps[i]));
                cur.Steps.Insert(i + 1, n);
                FillList(i + 1);
            }
            else if (what == "Remove" && i >= 0)
            {
                cur.Steps.RemoveAt(i);
                // The row above is selected; removing row 0 selects the new row 0 through
                // FillList's clamp.
                FillList(i - 1);
            }
            else if (what == "Up" && i > 0)
            {
                MorphStep s = cur.Steps[i]; cur.Steps.RemoveAt(i); cur.Steps.Insert(i - 1, s);
                FillList(i - 1);
            }
            else if (what == "Down" && i >= 0 && i < cur.Steps.Count - 1)
            {
                // Only moves when there is a row below to swap with.
                MorphStep s = cur.Steps[i]; cur.Steps.RemoveAt(i); cur.Steps.Insert(i + 1, s);
                FillList(i + 1);
            }
            // Runs for every caption, even when no branch matched, as for Up on the first row.
            WriteScript(); Changed();
        }

        // ----- the script is the form -----
        void WriteScript()
        {
            // Returns while the script box does not exist yet during construction. Outside
            // loading, the controls are read into cur first so the text matches what is on screen.
            if (script == null) return;
            if (!Loading) ReadInto();
            writingScript = true;
            // The whole script is regenerated from cur, so hand edits not yet parsed are lost;
            // ScriptTextChanged ignores this assignment.
            script.Text = MorphologyModel.Script(cur);
            scriptErr.Text = "";
            writingScript = false;
        }

        // Reading the script back, by the same routine that builds the model. An invalid line is dropped
        // by the parser; here we say which and why, beside the box.
        void ApplyScript()
        {
            // Parses the script into shape, size and steps, reports what the parser dropped, and
            // refreshes the size controls and the list.
            List<string> problems = new List<string>();
            ReadInto();
            // Parse gets cur as the base, so fields the text leaves out come from it; only shape,
            // size and steps are taken from the result below.
            MorphologyParameters read = MorphologyModel.Parse(script.Text, cur, problems);
            // Shows the first two problems and a count of the rest: five problems show two joined
            // by a dot and "(+3)".
            scriptErr.Text = problems.Count == 0 ? ""
                : string.Join("  ·  ", problems.GetRange(0, Math.Min(2, problems.Count)).ToArray())
                  + (problems.Count > 2 ? "  (+" + (problems.Count - 2) + ")" : "");
            cur.Shape = read.Shape;
            cur.Width = read.Width; cur.Depth = read.Depth; cur.Height = read.Height;
            cur.Steps = read.Steps;
            // The size boxes are set under Loading and syncing so SizeValueChanged and the shape
            // handler don't rewrite the script while it is being read.
            bool was = Loading; Loading = true; syncing = true;
            cShape.SelectedIndex = (int)cur.Shape;
            Set(nW, cur.Width); Set(nD, cur.Depth); Set(nH, cur.Height);
            syncing = false;
            // Keeps the selected row where possible; FillList clamps it to the new number of
            // steps.
            FillList(list.SelectedIndex);
            Loading = was;
            // Any applied text makes the study Custom; syncing keeps PresetChanged from reloading
            // an example.
            if (cPreset.SelectedIndex != 0) { syncing = true; cPreset.SelectedIndex = 0; syncing = false; }
            Changed();
        }

        // The build language in full, one example per step, so the words don't have to be guessed at.
        void ShowReference()
        {
            // Builds the help from the model itself, so the text cannot drift from the parser's
            // words.
            StringBuilder b = new StringBuilder();
            b.AppendLine("Write one step per line:  word  [number]  [number]  [x / y]  [on=top]  [\"your name\"]");
            b.AppendLine("Start with:  volume <shape> <width> <depth> <height>");
            b.AppendLine("Shapes: box, rounded, cylinder, ellipse, triangle, hexagon, octagon, l, u, t, cross, courtyard, arc, trapezoid");
            b.AppendLine("on= all, top, bottom, ground, odd, even, first, last, largest, smallest, random, or a number");
            b.AppendLine();
            for (int k = 0; k < MorphologyModel.Keywords.Length; k++)
            {
                MorphStep s = new MorphStep { Op = (MorphOp)k };
                MorphologyModel.DefaultsFor(s);
                string amt = MorphologyModel.AmountHint[k];
                string cnt = MorphologyModel.CountHint[k];
                // Joins the amount and count hints, with a comma only when both are used; when
                // neither is used the brackets are left off.
                string hint = (amt != "-" ? amt : "") + (amt != "-" && cnt != "-" ? ", " : "") + (cnt != "-" ? cnt : "");
                string line = MorphologyModel.Script(new MorphologyParameters { Steps = new List<MorphStep> { s } })
                              .Split('\n')[1].Trim();
                // Padded to 28 characters so the examples line up in the fixed-width font.
                b.AppendLine(MorphologyModel.OpNames[k].PadRight(28) + "  e.g.  " + line + (hint.Length > 0 ? "      (" + hint + ")" : ""));
            }
            // The height is the smaller of the scaled 720 and the screen's working height less 20,
            // so the window fits on short screens.
            using (Form d = new Form { Text = "Pelvatra - morphology steps", Width = HiDpi.P(820),
                                       Height = Math.Min(HiDpi.P(720), Screen.PrimaryScreen.WorkingArea.Height - 20),
                                       StartPosition = FormStartPosition.CenterParent, BackColor = Bg })
            {
                TextBox t = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
                                          Font = new Font("Consolas", 9.5f), ScrollBars = ScrollBars.Both,
                                          WordWrap = false, Text = b.ToString(), BackColor = Color.White };
                d.Controls.Add(t);
                HiDpi.FitOnLoad(d);
                d.ShowDialog(this);
            }
        }

        // Everything the controls know, so the script / per-step resync and the save happen in one place.
        void ReadInto()
        {
            // Copies every control into cur. Steps are left alone, and the arrow list only gets
            // created when missing. Indices are floored at 0, so a box with no selection (-1)
            // stores 0; Smooth is stored 1-based.
            cur.Shape = (MorphShape)Math.Max(0, cShape.SelectedIndex);
            cur.Width = (double)nW.Value;
            cur.Depth = (double)nD.Value;
            cur.Height = (double)nH.Value;
            cur.AllSteps = chkAll.Checked;
            cur.Labels = chkLabels.Checked;
            // Skipped when the plans controls don't exist, so the plans fields keep their stored
            // values.
            if ((object)chkPlans != null) { cur.Plans = chkPlans.Checked; cur.PlansIn = Math.Max(0, cPlansIn.SelectedIndex); }
            cur.Gap = (double)nGap.Value;
            cur.Seed = (int)nSeed.Value;
            cur.Smooth = Math.Max(0, cSmooth.SelectedIndex) + 1;
            cur.MassMaterial = MatName(cMass);
            cur.AccentMaterial = MatName(cAccent);
            cur.Arrows = chkArrows.Checked;
            cur.Drivers = chkDrivers.Checked;
            cur.StepMetrics = chkMetrics.Checked;
            if (cur.UserArrows == null) cur.UserArrows = new List<UserArrow>();
            // The font is stored by name, not index, which is what LoadP and LabelFont look up.
            cur.LabelFont = Fonts[Math.Max(0, cFont.SelectedIndex)];
            cur.LabelSize = (double)nLabelSize.Value;
            cur.LabelBold = chkBold.Checked; cur.LabelUpper = chkUpper.Checked;
            cur.NumberStyle = Math.Max(0, cNumStyle.SelectedIndex);
            cur.LabelPlace = Math.Max(0, cLabelPlace.SelectedIndex);
            cur.LabelAlign = Math.Max(0, cAlign.SelectedIndex);
            cur.LabelGap = (double)nLabelGap.Value;
            cur.Marker = Math.Max(0, cMarker.SelectedIndex);
            cur.MarkerPlace = Math.Max(0, cMarkerPlace.SelectedIndex);
            cur.MarkerSize = (double)nMarkerSize.Value;
            cur.ArrowLine = Math.Max(0, cArrowLine.SelectedIndex);
            cur.ArrowWidth = (double)nArrowW.Value;
        }

        // The step being edited is marked on the diagram while the steps page has keyboard focus.
        bool StepsFocused()
        {
            // The steps page is the list's grandparent; with no parent chain, nothing counts as
            // focused.
            Control page = list.Parent != null ? list.Parent.Parent : null;
            return page != null && page.ContainsFocus;
        }
        /// <summary>
        /// Hooks Enter and Leave on the steps page and every control inside it, so moving focus in
        /// or out repaints the edit highlight. The repaint is posted with BeginInvoke so it runs
        /// after the focus change is complete, when StepsFocused sees the new state; it is skipped
        /// before the window handle exists. Controls added to the page later are not hooked.
        /// </summary>
        void HookStepFocus()
        {
            Control page = list.Parent != null ? list.Parent.Parent : null;
            if (page == null) return;
            // Declared before it is assigned so the delegate can call itself for child controls.
            Action<Control> hook = null;
            hook = delegate(Control c)
            {
                c.Enter += delegate { if (IsHandleCreated) BeginInvoke(new Action(Redraw)); };
                c.Leave += delegate { if (IsHandleCreated) BeginInvoke(new Action(Redraw)); };
                foreach (Control k in c.Controls) hook(k);
            };
            hook(page);
        }

        /// <summary>
        /// Limits v to the valid indices of c: 5 on a three-row box gives 2, and -1 gives 0; an
        /// empty box also gives 0.
        /// </summary>
        static int Clamp(int v, ComboBox c) { return Math.Max(0, Math.Min(c.Items.Count - 1, v)); }

        // Where it starts: a simple volume, one picked mass, or picked stages.
        void ShowSource()
        {
            // A picked source means 1 for one mass or 2 for stages; no source means 0, a simple
            // volume.
            bool picked = !String.IsNullOrEmpty(cur.Source);
            int want = picked ? (cur.SourceStages ? 2 : 1) : 0;
            bool was = syncing; syncing = true;
            // The box is forced only when something is picked or it still shows a simple volume,
            // so choosing mass or stages before picking is kept.
            if (cStart.SelectedIndex != want && (picked || cStart.SelectedIndex == 0)) cStart.SelectedIndex = want;
            syncing = was;
            int start = cStart.SelectedIndex;
            // Shape and size boxes are editable only for a simple volume; a picked mass takes its
            // size from Revit.
            cShape.Enabled = nW.Enabled = nD.Enabled = nH.Enabled = start == 0;
            btnPick.Text = start != 2
                ? (picked ? "Pick another mass..." : "Pick your mass in Revit...")
                : (picked && cur.SourceStages ? "Pick the stages again..." : "Pick your stages in Revit, in order...");
            // Shows the select bar for either pick mode.
            ShowSelectBar(start != 0);
            SelectStatus(picked ? ((cur.SourceName ?? "Your mass") + " selected")
                         : (start == 2 ? "Click your stages one by one, in order, then Finish"
                                       : "Click your mass (one or more elements), then Finish"), picked);

            // A simple volume needs no source details, so the rest is skipped.
            if (start == 0) { srcInfo.Text = "A simple volume: choose its shape and size under Initial volume, or start from an example."; return; }
            // Nothing picked yet, or pieces of the other kind than the box asks for: instructions
            // are shown instead of figures.
            if (!picked || (start == 2) != cur.SourceStages)
            {
                srcInfo.Text = (start == 1 ? "Pick the mass you modelled (mass, generic model, in-place or direct shape). Pelvatra then suggests how it can evolve - or add the steps yourself."
                                : "Model every stage of your idea in Revit, then pick them one after another (Esc when done). Pelvatra shows them as a morphology with arrows and a video.");
                return;
            }
            // Stage count and size of what was picked, sizes to one decimal.
            int n = MorphologyModel.StageCount(cur.Source);
            srcInfo.Text = (cur.SourceStages ? n + " stages from Revit" : "Your mass from Revit")
                           + (String.IsNullOrEmpty(cur.SourceName) ? "" : ": " + cur.SourceName)
                           + "\r\n" + cur.Width.ToString("0.#") + " × " + cur.Depth.ToString("0.#") + " m, height " + cur.Height.ToString("0.#") + " m";
        }

        /// <summary>
        /// Reacts to the start box. Going back to a simple volume drops the picked source and
        /// reloads. Mass or stages with no source, or with a source of the other kind, starts a
        /// pick, which closes the dialog. Otherwise the source display is just refreshed.
        /// </summary>
        void StartChanged()
        {
            ReadInto();
            if (cStart.SelectedIndex == 0 && !String.IsNullOrEmpty(cur.Source))
            { MorphologyModel.SetSource(cur, null, false, null, null); LoadP(); }
            else if (cStart.SelectedIndex > 0 && String.IsNullOrEmpty(cur.Source)) { ShowSource(); StartPick(); }
            else if (cStart.SelectedIndex > 0 && (cStart.SelectedIndex == 2) != cur.SourceStages) { ShowSource(); StartPick(); }
            else ShowSource();
        }

        // Close the dialog and let the command run the pick; it reopens the dialog with the result.
        void StartPick()
        {
            // A pending parse is stopped and the controls are read in, so Result carries the study
            // exactly as shown.
            parseTimer.Stop();
            ReadInto();
            // Every start value other than 2 asks for a mass, including a simple volume reached
            // through the pick button.
            PickRequest = cStart.SelectedIndex != 2 ? Pick.Mass : Pick.Stages;
            Result = Copy(cur);
            // Yes tells the caller to run the pick in Revit and reopen the dialog. Result
            // carries the study as it stands, and PickRequest what to pick.
            DialogResult = DialogResult.Yes;
            // The dialog closes here, so no code after StartPick in a handler should expect the
            // form to stay open.
            Close();
        }

        // Several pieces picked together become stages.
        public void SetPickedFormation(List<List<MassPiece>> stages, string name, string stageNames)
        {
            // Two or more pieces switch the start box to stages first, so SetPicked treats them as
            // stages.
            if (stages != null && stages.Count >= 2) { bool was = syncing; syncing = true; cStart.SelectedIndex = 2; syncing = was; }
            SetPicked(stages, name, stageNames);
        }

        // Called once the pick comes back: a mass gets its suggested steps (skipped when there are no pieces,
        // e.g. Esc), stages become the morphology, and the dialog rebuilds from what it wants to show.
        public void SetPicked(List<List<MassPiece>> stages, string name, string stageNames)
        {
            // Takes pieces back from a pick. They count as stages only when there are at least two
            // and the start box asks for stages; the steps are then cleared. A single mass with no
            // steps gets suggested steps. Null or empty stages still reach SetSource but leave the
            // start box and steps alone. PickRequest is reset so a later close is not read as
            // another pick.
            PickRequest = Pick.None;
            bool want = stages != null && stages.Count > 1 && cStart.SelectedIndex == 2;
            MorphologyModel.SetSource(cur, stages, want, name, stageNames);
            if (want) cur.Steps.Clear();                   // the stages themselves are the morphology
            else if (stages != null && stages.Count > 0 && cur.Steps.Count == 0)
                cur.Steps = MorphologyModel.Suggest(cur, Math.Max(0, cIntent.SelectedIndex), suggestVariant++);
            bool was = syncing; syncing = true;
            // Set under syncing so StartModeChanged does not start another pick.
            if (stages != null && stages.Count > 0) cStart.SelectedIndex = want ? 2 : 1;
            syncing = was;
            if (cPreset.SelectedIndex != 0) { syncing = true; cPreset.SelectedIndex = 0; syncing = false; }
            // LoadP rebuilds every control from the updated study.
            LoadP();
        }

        void SuggestSteps()
        {
            // Stops any pending parse so the suggestion is built on the study as the controls show
            // it.
            parseTimer.Stop();
            ReadInto();
            int focus = Math.Max(0, cIntent.SelectedIndex);
            List<MorphStep> extra = MorphologyModel.Suggest(cur, focus, suggestVariant++);
            // Picked stages are kept, so the suggestion adds to them; otherwise the suggestion is the whole study.
            if (cur.SourceStages) cur.Steps.AddRange(extra);
            else cur.Steps = extra;
            if (cPreset.SelectedIndex != 0) { syncing = true; cPreset.SelectedIndex = 0; syncing = false; }
            // Selects the first row of the new list.
            FillList(0);
            WriteScript(); Changed();
        }

        // An image of the study, for a report or a slide. Reuses the diagram drawing, rendered at a size
        // that looks sharp in print.
        void SaveImage()
        {
            // A pending parse is stopped and the controls read in, so the image shows what the
            // controls say.
            parseTimer.Stop();
            ReadInto();
            // The save dialog opens in the user's Pictures folder.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            SaveFileDialog save = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", InitialDirectory = docs,
                                                       FileName = "Morphology " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".png" };
            using (save)
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A study of every step reads wider than tall, so the image follows the shape.
                    int w = cur.AllSteps ? 3600 : 2400;
                    // 3600 by 1500 px with every step shown, otherwise 2400 by 1800.
                    int h = cur.AllSteps ? 1500 : 1800;
                    using (Bitmap bmp = new Bitmap(w, h))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.Clear(Color.White);
                        // ui is w / 900, so 4 for the 3600 px image and about 2.67 for 2400 px.
                        // forImage selects the paper palette and leaves the live projection and
                        // stepSpots untouched.
                        DrawDiagram(g, w, h, w / 900f, true);
                        bmp.Save(save.FileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    ExportDoneDialog.Show(this, save.FileName, "Image");
                }
                catch (Exception ex) { MessageBox.Show(this, "The image could not be saved: " + ex.Message, "Pelvatra"); }
            }
        }

        // ----- DialogBase hooks -----
        protected override void OnChanged()
        {
            // Rewrites the script only when width, depth or height moved, since ApplyScript reads
            // only shape, size and steps from the text. The old size is taken from cur before
            // ReadInto overwrites it.
            if (Loading) return;
            // A new size changes the massing, so the script is written again for it.
            double w = cur.Width, d = cur.Depth, h = cur.Height;
            ReadInto();
            // While syncing, as inside ApplyScript, a size change came from the script itself and
            // is not written back.
            if (!syncing && (w != cur.Width || d != cur.Depth || h != cur.Height)) WriteScript();
        }

        protected override void OnAccept()
        {
            // Stops any pending parse, reads the controls, and hands the caller a copy.
            parseTimer.Stop();
            ReadInto();
            Result = Copy(cur);
        }

        protected override string ExtraState()
        {
            // The whole study as text for the base class to keep; it is read from the controls
            // first, so it matches the screen.
            ReadInto();
            return SettingsStore.Serialize(cur);
        }

        protected override void RestoreExtra(string state)
        {
            // Replaces cur with a saved study and reloads every control. Null leaves everything as
            // it was.
            MorphologyParameters p = SettingsStore.Deserialize<MorphologyParameters>(state);
            if (p != null)
            {
                int i = list.SelectedIndex;
                // Stopped so a pending parse cannot overwrite the restored steps with the old
                // script text.
                parseTimer.Stop();
                cur = p; LoadP();
                // The selected row is put back, clamped to the new number of steps.
                if (i >= 0 && list.Items.Count > 0) list.SelectedIndex = Math.Min(i, list.Items.Count - 1);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer so no tick runs against a closed form.
            parseTimer.Stop();
            base.OnFormClosed(e);
        }

        // ----- resources -----
        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on the managed path; the base class disposes the rest.
            if (disposing) parseTimer.Dispose();
            base.Dispose(disposing);
        }

        // ----- the model drawn as an isometric diagram -----
        struct Face { public PointF[] P; public PointF[][] Holes; public double Depth; public Color C; }

        /// <summary>
        /// Reads the controls into cur first so the sketch matches them, then draws plans when the
        /// preview box is at index 1, otherwise the 3D study at live scale.
        /// </summary>
        protected override void Draw(Graphics g, int w, int h)
        {
            ReadInto();
            if ((object)cPrevMode != null && cPrevMode.SelectedIndex == 1) { DrawPlans(g, w, h); return; }
            DrawDiagram(g, w, h, 1f, false);
        }

        // The stages as plans, fitted to the preview.
        void DrawPlans(Graphics g, int w, int h)
        {
            // Clears the preview and draws the zoning study built from cur as flat plans, fitted
            // to the preview.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.FromArgb(250, 249, 245));
            ZoningParameters study = MorphologyPlans.Study(cur, 0);
            List<ZoneDraw> shapes = ZoningDialog.Sorted(ZoningModel.Draw(study));
            // Bounds cover every fill point and every text anchor, so labels are kept in the frame
            // too.
            double lo = double.MaxValue, lo2 = double.MaxValue, hi = double.MinValue, hi2 = double.MinValue;
            foreach (ZoneDraw s in shapes)
            {
                foreach (List<Pt2> piece in s.Fill)
                    foreach (Pt2 q in piece) { lo = Math.Min(lo, q.X); hi = Math.Max(hi, q.X); lo2 = Math.Min(lo2, q.Y); hi2 = Math.Max(hi2, q.Y); }
                if (!String.IsNullOrEmpty(s.Text)) { lo = Math.Min(lo, s.TextAt.X); hi = Math.Max(hi, s.TextAt.X); lo2 = Math.Min(lo2, s.TextAt.Y); hi2 = Math.Max(hi2, s.TextAt.Y); }
            }
            // With no fill points and no text, lo stays above hi and there is nothing to fit.
            if (lo > hi) return;
            double pad = 30;
            // One uniform scale, the smaller fit of the two axes inside a 30 px margin; the 1e-6
            // floor stops a zero extent dividing by zero. A 60 by 30 extent in a 660 by 330
            // preview gives min(600 / 60, 270 / 30) = 9 px per unit.
            double sc = Math.Min((w - 2 * pad) / Math.Max(1e-6, hi - lo), (h - 2 * pad) / Math.Max(1e-6, hi2 - lo2));
            float ox = (float)(pad + (w - 2 * pad - (hi - lo) * sc) / 2);
            // Y is measured from the bottom, so plan y grows upward on screen; any spare space is
            // split equally on both sides.
            float oy = (float)(h - pad - (h - 2 * pad - (hi2 - lo2) * sc) / 2);
            Func<Pt2, PointF> to = delegate(Pt2 q) { return new PointF(ox + (float)((q.X - lo) * sc), oy - (float)((q.Y - lo2) * sc)); };
            foreach (ZoneDraw s in shapes)
                ZoningDialog.DrawItem(g, s, to, study.Fill);
        }

        // The evolution for the current state of the study, computed once: drawing, image and arrows all
        // want the same states.
        string evoKey;
        /// <summary>
        /// The states cached for evoKey; evoProblems keeps the problems from the same run.
        /// </summary>
        List<List<MassPiece>> evoStates;
        List<string> evoProblems;
        /// <summary>
        /// Returns the evolved states for cur, running MorphologyModel.Evolve again only when the
        /// serialized study differs from the last one.
        /// </summary>
        List<List<MassPiece>> Evolved()
        {
            string key = SettingsStore.Serialize(cur);
            if (key != evoKey || evoStates == null)
            {
                evoStates = MorphologyModel.Evolve(cur);
                evoProblems = MorphologyModel.Problems != null ? new List<string>(MorphologyModel.Problems) : new List<string>();
                evoKey = key;
            }
            else MorphologyModel.Problems = new List<string>(evoProblems);
            return evoStates;
        }

        /// <summary>
        /// Projects every state to a shaded 3D picture, fits it to w by h, and paints faces,
        /// markers, the edit box, arrows and labels, plus the summary line in the live view. Every
        /// projected point goes through grow, and the final scale and offset come from those
        /// bounds, so anything that must stay in frame has to be grown before the fit.
        /// </summary>
        void DrawDiagram(Graphics g, int w, int h, float ui, bool forImage)
        {
            // `ui` scales lines and labels for the large image so it stays proportionate, not a miniature.
            // forImage flips the palette to paper.
            List<List<MassPiece>> states = Evolved();
            // With every step shown, drawing starts at state 0; otherwise only the last state is
            // drawn.
            int first = cur.AllSteps ? 0 : states.Count - 1;

            double turn = (double)nView.Value * Math.PI / 180.0;
            // A fixed tilt of 0.5 rad; only the turn comes from the control.
            double pitch = 0.50;                       // radians above level
            double ca = Math.Cos(turn), sa = Math.Sin(turn), ce = Math.Cos(pitch), se = Math.Sin(pitch);
            // Turns about the vertical, then tilts. Screen y is minus (height × cos pitch + turned
            // depth × sin pitch), negated because screen y grows downward. At the default turn of
            // 30 degrees, model point (10, 0, 0) gives a = 8.66, b = 5 and screen y = -(5 × 0.479)
            // ≈ -2.40.
            Func<double, double, double, PointF> view = delegate(double x, double y, double z)
            {
                double a = x * ca - y * sa, b = x * sa + y * ca;
                return new PointF((float)a, (float)(-(z * ce + b * se)));
            };
            // Larger values are farther from the viewer; faces are later sorted by the mean of
            // this, farthest first.
            Func<double, double, double, double> depth = delegate(double x, double y, double z) { return (x * sa + y * ca) * ce - z * se; };
            // The viewing direction, for dropping faces that look away.
            double vx = sa * ce, vy = ca * ce, vz = -se;

            // Fallback colours apply when the material boxes don't name one.
            Color ground = MatColor(cMass, Color.FromArgb(236, 232, 224));
            Color block = MatColor(cAccent, Color.FromArgb(214, 120, 84));
            Color trace = Color.FromArgb(120, 120, 116);

            List<Face> faces = new List<Face>();
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            List<Tuple<PointF, string, int>> labels = new List<Tuple<PointF, string, int>>();
            List<PointF[]> marks = new List<PointF[]>();                 // drawn as flat marks, not through the form
            // A fixed light direction; AddFace shades each face by its normal's dot product with
            // this.
            double[] light = { 0.45, -0.55, 0.70 };
            Action<PointF> grow = delegate(PointF p) { minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                                                       minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); };

            // How far each state is stepped along, so growth reads as a sequence.
            double[] offset = MorphologyModel.StepOffsets(cur, states);
            // Which step the editor is pointed at, so its part of the growing model can be marked.
            int editing = -1;
            // Marked only in the live view, with every step shown and the steps page focused; the
            // state is the first step state plus the selected row.
            if (!forImage && cur.AllSteps && list.SelectedIndex >= 0 && StepsFocused())
                editing = MorphologyModel.FirstStepState(cur) + list.SelectedIndex;
            float hx0 = float.MaxValue, hy0 = float.MaxValue, hx1 = float.MinValue, hy1 = float.MinValue;
            Color editColor = Color.FromArgb(56, 178, 164);
            // Where each state ends up on screen: drawn arrows are placed against these.
            List<double[]> spots = new List<double[]>();
            for (int s = first; s < states.Count; s++)
            {
                // Each state is shifted along x by its offset when every step is shown, so the
                // states stand side by side.
                double sl = cur.AllSteps ? offset[s] : 0.0;
                bool hiState = s == editing;
                // Layout {state, min screen x, max screen x, x shift}; reach widens the x span as
                // faces project.
                double[] spot = { s, double.MaxValue, double.MinValue, sl };
                spots.Add(spot);
                // One pass for both screen bounds and drawn-arrow snapping.
                Action<PointF> reach = delegate(PointF q)
                {
                    grow(q);
                    spot[1] = Math.Min(spot[1], q.X); spot[2] = Math.Max(spot[2], q.X);
                    if (hiState)
                    {
                        hx0 = Math.Min(hx0, q.X); hy0 = Math.Min(hy0, q.Y);
                        hx1 = Math.Max(hx1, q.X); hy1 = Math.Max(hy1, q.Y);
                    }
                };
                foreach (MassPiece p in states[s])
                {
                    // Tag 2 pieces take the grey trace colour; Tag 1 pieces take the accent only
                    // when every step is shown and the state is not the first; everything else
                    // takes the mass colour.
                    Color col = p.Tag == 2 ? trace : cur.AllSteps && p.Tag == 1 && s > 0 ? block : ground;
                    // Two parts piece colour to one part teal: a red of 236 becomes (2 × 236 + 56)
                    // / 3 = 176.
                    if (hiState) col = Color.FromArgb((col.R * 2 + editColor.R) / 3, (col.G * 2 + editColor.G) / 3, (col.B * 2 + editColor.B) / 3);
                    double[] heights;
                    // Sections are stacked rings at the matching heights; the last section is the
                    // top.
                    List<List<List<Pt2>>> secs = MorphologyModel.Sections(p, out heights);

                    // Sides: quadrilaterals between each pair of neighbouring sections and vertices.
                    for (int j = 0; j < secs.Count - 1; j++)
                        for (int i = 0; i < secs[j].Count; i++)
                        {
                            // Ring i of section j is paired with ring i of section j + 1, so
                            // consecutive sections must list their rings and vertices in matching
                            // order.
                            List<Pt2> a = secs[j][i], b = secs[j + 1][i];
                            for (int v = 0; v < a.Count; v++)
                            {
                                // Wraps to 0 after the last vertex so each ring closes.
                                int v2 = (v + 1) % a.Count;
                                double[][] q = { new double[]{ a[v].X + sl, a[v].Y, heights[j] },     new double[]{ a[v2].X + sl, a[v2].Y, heights[j] },
                                                 new double[]{ b[v2].X + sl, b[v2].Y, heights[j + 1] }, new double[]{ b[v].X + sl, b[v].Y, heights[j + 1] } };
                                // AddFace drops faces turned away from the viewer, so only the
                                // visible sides reach the list.
                                AddFace(faces, q, null, col, view, depth, vx, vy, vz, light, reach);
                            }
                        }

                    // Top: the outer ring at the top level becomes a cap, with its holes inside it - so a U
                    // or a courtyard keeps its opening instead of the cap being filled flat over it.
                    List<List<Pt2>> top = secs[secs.Count - 1];
                    // The cap sits at the last height.
                    double topZ = heights[heights.Length - 1];
                    List<Pt2> outer = null;
                    List<List<Pt2>> holes = new List<List<Pt2>>();
                    foreach (List<Pt2> ring in top)
                        if (MorphologyModel.Area(ring) >= 0 && outer == null) outer = ring; else holes.Add(ring);
                    // With no such ring the piece gets no cap.
                    if (outer != null)
                    {
                        double[][] cap = new double[outer.Count][];
                        for (int v = 0; v < outer.Count; v++) cap[v] = new double[]{ outer[v].X + sl, outer[v].Y, topZ };
                        List<double[][]> hs = new List<double[][]>();
                        foreach (List<Pt2> ring in holes)
                        {
                            double[][] hr = new double[ring.Count][];
                            for (int v = 0; v < ring.Count; v++) hr[v] = new double[]{ ring[v].X + sl, ring[v].Y, topZ };
                            hs.Add(hr);
                        }
                        AddFace(faces, cap, hs, col, view, depth, vx, vy, vz, light, reach);
                    }
                }

                // Each step named beside its tower; LabelPlace 2 leaves the picture label-free.
                if (cur.AllSteps && cur.LabelPlace != 2)
                {
                    double lx, ly;
                    // LabelSpot gives the model x and y of the label for state s.
                    MorphologyModel.LabelSpot(cur, states, offset, s, 0, out lx, out ly);
                    double lz = 0;
                    // With LabelPlace 1 the anchor is raised to Metrics' third output, which the
                    // summary below reads as the height; otherwise it stays at ground level.
                    if (cur.LabelPlace == 1) { double lh, lf; MorphologyModel.Metrics(states[s], out lh, out lf, out lz); }
                    PointF lp = view(lx, ly, lz);
                    labels.Add(Tuple.Create<PointF, string, int>(lp, MorphologyModel.StepLabel(cur, s), s));
                    grow(lp);
                    // Grown 3 px lower as well, keeping a little room under the anchor for the
                    // text.
                    grow(new PointF(lp.X, lp.Y + 3));
                }
            }
            // Step markers, laid flat.
            if (cur.AllSteps)
            {
                // Marker radius is 0.16 of the larger plan side times the marker size, floored at
                // 0.1: 24 by 18 with size 0.6 gives 24 × 0.16 × 0.6 = 2.304.
                double mr = Math.Max(cur.Width, cur.Depth) * 0.16 * Math.Max(0.1, cur.MarkerSize);
                foreach (double[] mk in MorphologyModel.MarkerSpots(cur, states, offset, 0))
                    foreach (List<Pt2> ring in MorphologyModel.MarkerShape(cur.Marker, mk[0], mk[1], mr))
                    {
                        PointF[] outline = new PointF[ring.Count];
                        // Markers are projected at ground level and drawn flat after the faces, so
                        // the form never hides them.
                        for (int q = 0; q < outline.Length; q++) { outline[q] = view(ring[q].X, ring[q].Y, 0); grow(outline[q]); }
                        marks.Add(outline);
                    }
            }
            // With no visible face nothing is fitted or drawn, and projOk, stepSpots and the Info
            // line keep their previous values.
            if (faces.Count == 0) return;

            // Step arrows, each with the offset of its state.
            List<KeyValuePair<MorphArrow, double>> alist = new List<KeyValuePair<MorphArrow, double>>();
            // Step arrows for each drawn state; with every step off, only the last state's arrows.
            for (int s = first; s < states.Count; s++)
                if (cur.AllSteps || s == states.Count - 1)
                {
                    double sl = cur.AllSteps ? offset[s] : 0.0;
                    foreach (MorphArrow a in MorphArrows.For(cur, states, s))
                    {
                        // Each arrow keeps its state's x shift, added again when its path is
                        // projected.
                        alist.Add(new KeyValuePair<MorphArrow, double>(a, sl));
                        foreach (double[] q in a.Path) grow(view(q[0] + sl, q[1], q[2]));
                    }
                }
            // Driver arrows for a state: what shapes it - rhythm, proportion, peak.
            if (cur.Drivers)
                for (int s = Math.Max(1, first); s < states.Count; s++)
                    if (cur.AllSteps || s == states.Count - 1)
                    {
                        // Driver arrows are never drawn for state 0.
                        double sl = cur.AllSteps ? offset[s] : 0.0;
                        // Any exception from the driver code is swallowed, so that state just
                        // draws without driver arrows.
                        try
                        {
                            foreach (MorphArrow a in MorphDrivers.For(cur, states, s))
                            {
                                alist.Add(new KeyValuePair<MorphArrow, double>(a, sl));
                                foreach (double[] q in a.Path) grow(view(q[0] + sl, q[1], q[2]));
                            }
                        }
                        catch { }                  // a bad driver never takes the diagram down with it
                    }

            // The margin is 160 × ui across when every step is shown, else 60, and 80 × ui down.
            // An 800 px preview at ui 1 with every step and a picture 64 units wide allows (800 -
            // 160) / 64 = 10 px per unit across; the smaller of the two fits is used.
            float k = Math.Min((w - (cur.AllSteps ? 160 : 60) * ui) / Math.Max(0.001f, maxX - minX),
                               (h - 80 * ui) / Math.Max(0.001f, maxY - minY));
            // The offsets centre the fitted picture in both directions.
            float ox = (float)((w - (maxX - minX) * k) / 2 - minX * k);
            float oy = (float)((h - (maxY - minY) * k) / 2 - minY * k);

            // Farthest faces are painted first, so nearer ones cover them.
            faces.Sort(delegate(Face a, Face b) { return b.Depth.CompareTo(a.Depth); });   // back first

            // The view that was on screen, so a drawn stroke can be put back in model space. Only the live
            // picture records one - an image export has no stroke to place.
            if (!forImage)
            {
                // Recorded only for the live view, since FinishArrow inverts what was actually on
                // screen.
                projOk = true; pCa = ca; pSa = sa; pCe = ce; pSe = se; pK = k; pOx = ox; pOy = oy;
                stepSpots.Clear();
                // States with no projected point keep min above max and are left out of snapping.
                foreach (double[] spot in spots)
                    if (spot[1] <= spot[2])
                        stepSpots.Add(new[] { spot[0], spot[1] * k + ox, spot[2] * k + ox, spot[3] });
            }

            Func<PointF[], PointF[]> shift = delegate(PointF[] pts)
            {
                PointF[] r = new PointF[pts.Length];
                // Applies the fitted scale and offset to projected points.
                for (int i = 0; i < pts.Length; i++) r[i] = new PointF(pts[i].X * k + ox, pts[i].Y * k + oy);
                return r;
            };

            // A faint translucent black pen outlines the faces.
            using (Pen outline = new Pen(Color.FromArgb(55, 0, 0, 0), 0.6f))
                foreach (Face f in faces)
                    using (SolidBrush fill = new SolidBrush(f.C))
                    {
                        // Faces without holes are plain polygons; capped rings with openings go
                        // through a path.
                        if (f.Holes == null)
                        {
                            PointF[] pts = shift(f.P);
                            g.FillPolygon(fill, pts);
                            // An outline only on four-sided faces; edges on every facet of a curve drown the fill.
                            if (f.P.Length == 4) g.DrawPolygon(outline, pts);
                        }
                        else
                        {
                            // A holed cap (courtyard): alternate filling punches the opening out.
                            using (GraphicsPath path = new GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate))
                            {
                                // With alternate filling, each hole polygon inside the outer one
                                // is left unfilled.
                                path.AddPolygon(shift(f.P));
                                foreach (PointF[] hole in f.Holes) if (hole.Length >= 3) path.AddPolygon(shift(hole));
                                g.FillPath(fill, path);
                                g.DrawPath(outline, path);
                            }
                        }
                    }

            // Markers are grey on paper and gold on screen.
            using (SolidBrush mark = new SolidBrush(forImage ? Color.FromArgb(120, 120, 116) : Gold))
                foreach (PointF[] pts in marks)
                    if (pts.Length >= 3) g.FillPolygon(mark, shift(pts));

            // The step being edited, named with a box round it.
            if (editing >= 0 && hx0 <= hx1)
            {
                // The edited state's screen bounds, padded 10 px on every side.
                RectangleF box = new RectangleF(hx0 * k + ox - 10, hy0 * k + oy - 10,
                                                (hx1 - hx0) * k + 20, (hy1 - hy0) * k + 20);
                using (Pen hl = new Pen(editColor, 2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(hl, box.X, box.Y, box.Width, box.Height);
                string tag = "EDITING  ·  " + MorphologyModel.StepLabel(cur, editing);
                using (Font tb = new Font("Segoe UI Semibold", 8f * ui))
                {
                    SizeF ts = g.MeasureString(tag, tb);
                    // The tag is kept at least 4 px from the left and inside the right edge, and
                    // moved down when it would leave the top.
                    float tx = Math.Max(4f, Math.Min(w - ts.Width - 12, box.X));
                    float ty = Math.Max(4f, box.Y - ts.Height - 2);
                    using (SolidBrush pill = new SolidBrush(editColor)) g.FillRectangle(pill, tx, ty, ts.Width + 8, ts.Height + 2);
                    g.DrawString(tag, tb, Brushes.White, tx + 4, ty + 1);
                }
            }

            // Paints each arrow in its state's shift: driver arrows in the driver's colour, drawn
            // arrows through DrawUser, step arrows by kind.
            foreach (KeyValuePair<MorphArrow, double> ap in alist)
            {
                PointF[] pts = new PointF[ap.Key.Path.Count];
                for (int p = 0; p < pts.Length; p++)
                {
                    PointF v = view(ap.Key.Path[p][0] + ap.Value, ap.Key.Path[p][1], ap.Key.Path[p][2]);
                    pts[p] = new PointF(v.X * k + ox, v.Y * k + oy);
                }
                if (ap.Key.Driver != null)
                {
                    Color dc = MorphDrivers.ColorOf(ap.Key.Driver);
                    // Headless driver lines are drawn as plain round-capped polylines.
                    if (ap.Key.NoHead)                        // a feed: no head, on its tower, marking how it runs
                    {
                        if (pts.Length >= 2)
                            using (Pen fp = new Pen(dc, 1.8f * ui) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawLines(fp, pts);
                    }
                    else
                        DrawArrow(g, pts, dc, ap.Key.BothEnds, 2.2f * ui * (float)Math.Max(0.2, cur.ArrowWidth),
                            forImage ? Color.FromArgb(235, 255, 255, 255) : Color.FromArgb(200, 10, 10, 10), 0);
                }
                else if (ap.Key.User != null)
                {
                    // Highlighted only in the live view, and only for the arrow object selected in
                    // the saved list, compared by reference.
                    bool sel = !forImage && cAList != null && cAList.SelectedIndex >= 0
                               && cAList.SelectedIndex < cur.UserArrows.Count && cur.UserArrows[cAList.SelectedIndex] == ap.Key.User;
                    DrawUser(g, pts, ap.Key.User, ui, forImage, sel);
                }
                else
                    DrawArrow(g, pts, ArrowColor(ap.Key.Kind, !forImage), ap.Key.BothEnds, 2.8f * ui * (float)Math.Max(0.2, cur.ArrowWidth),
                              forImage ? Color.FromArgb(235, 255, 255, 255) : Color.FromArgb(200, 10, 10, 10), cur.ArrowLine);
            }

            // An arrow under construction, in the colour and shape it will take.
            if (!forImage && drawing && drawPts.Count >= 2)
            {
                // The stroke being drawn is previewed in the current style: freehand keeps every
                // point, shape 1 uses Bent, shapes 3 and up use ScreenPath, and the rest join
                // first and last point.
                UserArrow pv = Style(pen.Copy());
                PointF[] pts = pv.Shape == 2 ? drawPts.ToArray()
                    : pv.Shape == 1 ? Bent(drawPts[0], drawPts[drawPts.Count - 1], pv.Bend)
                    : pv.Shape >= 3
                        ? UserArrow.ScreenPath(pv.Shape, pv.Bend, drawPts[0], drawPts[drawPts.Count - 1])
                        : new[] { drawPts[0], drawPts[drawPts.Count - 1] };
                // Head 2 points back where it came from, so the points are reversed and the
                // end-side head lands at the stroke's start.
                if (pv.Head == 2) Array.Reverse(pts);
                DrawUser(g, pts, pv, ui, false, false);
            }

            // Labels are placed above or below their tower, clear of any other label.
            List<RectangleF> placed = new List<RectangleF>();
            // Label size is 9 pt times the stored label size times ui.
            using (Font lf = LabelFont(cur, 9 * ui))
            using (SolidBrush lb = new SolidBrush(Gold))
            using (SolidBrush la = new SolidBrush(editColor))
            using (Font mf = new Font("Segoe UI", Math.Max(5.0f, lf.Size * 0.72f)))
            using (SolidBrush mb = new SolidBrush(forImage ? Color.FromArgb(110, 106, 98) : Color.FromArgb(170, 166, 156)))
            {
                foreach (Tuple<PointF, string, int> lt in labels)
                {
                    SizeF ts = g.MeasureString(lt.Item2, lf);
                    // Metrics text appears only with step metrics on, in a smaller font under or
                    // above the name.
                    string met = cur.StepMetrics ? MorphDrivers.Metrics(states, lt.Item3) : "";
                    SizeF ms = met.Length > 0 ? g.MeasureString(met, mf) : SizeF.Empty;
                    float lw = Math.Max(ts.Width, ms.Width), lh = ts.Height + ms.Height;
                    float cx = lt.Item1.X * k + ox;
                    // Left-aligned labels start at the anchor; centred ones straddle it.
                    float lx = cur.LabelAlign == 1 ? cx : cx - lw / 2;     // left edge or centre over each tower
                    // LabelPlace 1 puts the block above the anchor; others put it 4 px below.
                    float ly = cur.LabelPlace == 1 ? lt.Item1.Y * k + oy - lh - 4
                                                   : lt.Item1.Y * k + oy + 4;
                    RectangleF box = new RectangleF(lx - 2, ly - 1, lw + 4, lh + 2);
                    // A clashing label moves by its height plus 3 px, down for labels below the
                    // anchor and up for place 1. After eight tries it is drawn where it is, even
                    // if it still overlaps.
                    for (int tries = 0; tries < 8 && placed.Exists(delegate(RectangleF r) { return r.IntersectsWith(box); }); tries++)
                        box.Y += (cur.LabelPlace != 1 ? 1 : -1) * (lh + 3);   // step out clear of a neighbour
                    placed.Add(box);
                    using (SolidBrush back = new SolidBrush(forImage ? Color.FromArgb(215, 255, 255, 255)
                                                                     : Color.FromArgb(200, 24, 24, 26)))
                        g.FillRectangle(back, box);
                    // With place 1 the metrics line sits above the name; otherwise the name is
                    // first.
                    float tx = cur.LabelPlace == 1 ? box.Y + 1 + ms.Height : box.Y + 1;
                    // The name starts 2 px inside the box when left-aligned, else centred on the
                    // anchor; the metrics line follows the same rule with its own width.
                    float mx = cur.LabelAlign == 1 ? box.X + 2 : cx - ts.Width / 2;
                    // The label of the edited state is drawn in teal, the others in gold.
                    g.DrawString(lt.Item2, lf, lt.Item3 == editing ? la : lb, mx, tx);
                    if (met.Length > 0)
                        g.DrawString(met, mf, mb, cur.LabelAlign == 1 ? box.X + 2 : cx - ms.Width / 2,
                                     cur.LabelPlace == 1 ? tx - ms.Height : tx + ts.Height);
                }
            }

            // The final state in numbers, below the preview.
            List<MassPiece> last = states[states.Count - 1];
            // From the last state: the first output is shown as volume and the third as height.
            double last2, dWidth, last3;
            MorphologyModel.Metrics(last, out last2, out dWidth, out last3);
            // Floor area is volume divided by 3.6: 3600 m³ shows as about 1,000 m².
            if (!forImage) Info.Text = (states.Count - 1) + " steps  ·  " + last.Count + " volume" + (last.Count == 1 ? "" : "s")
                                     + "  ·  height " + last3.ToString("0.0") + " m  ·  volume " + last2.ToString("#,0")
                                     + " m³  ·  ≈ " + (last2 / 3.6).ToString("#,0") + " m² floor area";
        }

        // ----- drawn arrows -----
        void ApplyReady(int k)
        {
            // Sets the style controls from ready row k under loadingArrow, so no control change
            // triggers ArrowStyleChanged, then applies the style once. Rows read shape, colour
            // index, width, head, head shape, line, bend, words: row 2 gives a straight arrow in
            // the first palette colour ("Red (cut / removed)"), width 1.2, bend 35, solid, with
            // the word "Cut". Row 0 is null and changes nothing.
            object[] ready = ReadyArrows[k];
            if (ready == null) return;
            loadingArrow = true;
            try
            {
                cAShape.SelectedIndex = (int)ready[0];
                cAColor.SelectedIndex = (int)ready[1];
                Set(nAWidth, (double)ready[2]);
                cAHead.SelectedIndex = (int)ready[3];
                cAHeadShape.SelectedIndex = (int)ready[4];
                cALine.SelectedIndex = (int)ready[5];
                Set(nABend, (double)ready[6]);
                tAText.Text = Loc.T((string)ready[7]);
                // Drawing is switched on, so the next drag draws the chosen arrow instead of
                // turning the view.
                if (!chkDraw.Checked) chkDraw.Checked = true;
            }
            finally { loadingArrow = false; }
            // Applied after the flag is cleared, otherwise ArrowStyleChanged would return at once.
            ArrowStyleChanged();
        }

        // Copies the style controls onto an arrow.
        UserArrow Style(UserArrow u)
        {
            // Writes the style controls onto u and returns it, leaving u's points and step alone;
            // callers pass the pen, a copy of it, or a saved arrow.
            u.Shape = Math.Max(0, cAShape.SelectedIndex);
            u.Bend = (double)nABend.Value;
            // A palette row gives its colour; the "More colours" row gives the custom colour, or
            // the first palette colour when none has been chosen.
            u.Color = cAColor.SelectedIndex < ArrowColors.Length ? ArrowColors[Math.Max(0, cAColor.SelectedIndex)]
                    : arrowCustom != 0 ? arrowCustom : ArrowColors[0];
            u.Width = (double)nAWidth.Value;
            u.Head = Math.Max(0, cAHead.SelectedIndex);
            u.HeadShape = Math.Max(0, cAHeadShape.SelectedIndex);
            u.Line = Math.Max(0, cALine.SelectedIndex);
            u.Opacity = (double)nAOpacity.Value;
            u.Halo = chkAHalo.Checked;
            u.Text = tAText.Text ?? "";
            return u;
        }

        // The pen for the next arrow follows the controls, and so does the arrow picked in the list.
        void ArrowStyleChanged()
        {
            // Skipped while loading or while code sets the controls. Otherwise the pen takes the
            // new style, and so does the selected saved arrow, so picking an arrow in the list and
            // changing a control restyles that arrow.
            if (Loading || loadingArrow) return;
            Style(pen);
            int i = cAList.SelectedIndex;
            if (i >= 0 && i < cur.UserArrows.Count)
            {
                Style(cur.UserArrows[i]);
                // The list is refilled so the row shows the new colour and words.
                FillArrows(i);
            }
            Changed();
        }

        /// <summary>
        /// Loads the selected saved arrow's style into the controls under loadingArrow, so none of
        /// them restyles the arrow while being set.
        /// </summary>
        void LoadArrowStyle()
        {
            int i = cAList.SelectedIndex;
            if (i < 0 || i >= cur.UserArrows.Count || loadingArrow) return;
            UserArrow a = cur.UserArrows[i];
            loadingArrow = true;
            try
            {
                cAShape.SelectedIndex = Math.Max(0, Math.Min(cAShape.Items.Count - 1, a.Shape));
                Set(nABend, a.Bend);
                int ci = Array.IndexOf<int>(ArrowColors, a.Color);
                // A colour not in the palette becomes the custom colour and selects the "More
                // colours" row at index ArrowColors.Length.
                if (ci < 0) { arrowCustom = a.Color; ci = ArrowColors.Length; }
                cAColor.SelectedIndex = ci;
                // Remembered so a cancelled picker can return to this row.
                arrowPrev = ci;
                Set(nAWidth, a.Width);
                // Head and head shape are clamped to their four rows, the others to their boxes.
                cAHead.SelectedIndex = Math.Max(0, Math.Min(3, a.Head));
                cAHeadShape.SelectedIndex = Math.Max(0, Math.Min(3, a.HeadShape));
                cALine.SelectedIndex = Math.Max(0, Math.Min(cALine.Items.Count - 1, a.Line));
                Set(nAOpacity, a.Opacity);
                chkAHalo.Checked = a.Halo;
                tAText.Text = a.Text ?? "";
            }
            finally { loadingArrow = false; }
        }

        /// <summary>
        /// Rebuilds the saved-arrow list and selects row select when it is in range.
        /// </summary>
        void FillArrows(int select)
        {
            if (cAList == null) return;
            // The previous flag is saved and put back, so a call from inside LoadArrowStyle keeps
            // its outer flag.
            bool was = loadingArrow; loadingArrow = true;
            try
            {
                cAList.BeginUpdate(); cAList.Items.Clear();
                if (cur.UserArrows == null) cur.UserArrows = new List<UserArrow>();
                for (int i = 0; i < cur.UserArrows.Count; i++)
                {
                    UserArrow a = cur.UserArrows[i];
                    int ci = Array.IndexOf<int>(ArrowColors, a.Color);
                    // Palette colours show the first word of their name, as "Red" from "Red (cut /
                    // removed)"; others show RgbText.
                    string colour = ci < 0 ? RgbText(a.Color) : ArrowColorNames[ci].Split(' ')[0];
                    // Rows read number from 1, the label of the arrow's state (negative states
                    // treated as 0), colour and words.
                    cAList.Items.Add((i + 1) + "  ·  " + MorphologyModel.StepLabel(cur, Math.Max(0, a.Step)) + "  ·  " + colour
                                     + (String.IsNullOrEmpty(a.Text) ? "" : "  ·  " + a.Text));
                }
                cAList.EndUpdate();
                if (select >= 0 && select < cAList.Items.Count) cAList.SelectedIndex = select;
            }
            catch { }
            finally { loadingArrow = was; }
            // The list is hidden while there are no drawn arrows.
            Vis(cAList, cur.UserArrows.Count > 0);
        }

        void DeleteArrow()
        {
            // After removing, the same index is selected, or the new last one. With nothing left
            // the index is -1, and FillArrows selects nothing.
            int i = cAList.SelectedIndex;
            if (i < 0 || i >= cur.UserArrows.Count) return;
            cur.UserArrows.RemoveAt(i);
            FillArrows(Math.Min(i, cur.UserArrows.Count - 1));
            Changed();
        }

        void ClearArrows()
        {
            // Does nothing when the list is already empty, so no needless repaint.
            if (cur.UserArrows.Count == 0) return;
            cur.UserArrows.Clear();
            FillArrows(-1);
            Changed();
        }

        // A finished stroke becomes an arrow on the state nearest where it starts, stored in model space.
        void FinishArrow()
        {
            // Needs a recorded live projection, a stroke of at least two points and at least one
            // snapping spot; otherwise the stroke is dropped.
            if (!projOk || drawPts.Count < 2 || stepSpots.Count == 0) return;
            PointF from = drawPts[0], to = drawPts[drawPts.Count - 1];
            // Under 10 px of Manhattan distance between the ends counts as a click and makes no
            // arrow.
            if (Math.Abs(from.X - to.X) + Math.Abs(from.Y - to.Y) < 10) return;   // a click, not a stroke
            double[] near = null;
            double best = double.MaxValue;
            foreach (double[] spot in stepSpots)
            {
                // Horizontal distance only: zero when the start x lies inside a state's screen
                // span, else the gap to its nearer edge. The first of equal gaps wins.
                double gap = from.X < spot[1] ? spot[1] - from.X : from.X > spot[2] ? from.X - spot[2] : 0;
                if (gap < best) { best = gap; near = spot; }
            }
            int step = (int)near[0];
            double shiftX = near[3];
            // The stroke is placed in the upright plane facing the viewer through the state's
            // shifted origin; the point (shiftX, 0) has turned depth shiftX × sin(turn), used for
            // every point below.
            double yc = shiftX * pSa;
            // Screen back to model: undo the scale and offset, then the turn and the tilt.
            Func<PointF, double[]> toModel = delegate(PointF q)
            {
                // Undoes the scale and offset, then the turn with depth fixed at yc, then the tilt
                // for height.
                double sx = (q.X - pOx) / pK, sy = (q.Y - pOy) / pK;
                double mx = sx * pCa + yc * pSa;
                double my = -sx * pSa + yc * pCa;
                double mz = (-sy - yc * pSe) / Math.Max(1e-6, pCe);
                // Stored without the state's shift, matching DrawDiagram adding a state's shift to
                // arrow path x when drawing.
                return new[] { mx - shiftX, my, mz };
            };
            UserArrow arrow = Style(pen.Copy());
            arrow.Step = step;
            // Hx, Hy is the model direction that was screen-right when the stroke was drawn.
            arrow.Hx = pCa;
            arrow.Hy = -pSa;
            // Only freehand keeps the whole stroke, thinned by Simplify at 4 px; every other shape
            // stores just its two ends.
            List<PointF> keep = arrow.Shape != 2 ? new List<PointF> { from, to } : Simplify(drawPts, 4f);
            List<double> coords = new List<double>();
            foreach (PointF q in keep) coords.AddRange(toModel(q));
            // Flattened as x, y, z triples, one per kept point.
            arrow.Pts = coords.ToArray();
            cur.UserArrows.Add(arrow);
            FillArrows(cur.UserArrows.Count - 1);
            Changed();
        }

        // Drops points closer than `min` to the last one kept; the ends always stay.
        static List<PointF> Simplify(List<PointF> p, float min)
        {
            // Distance is Manhattan. With min 4, points (0,0), (1,1), (3,2), (9,9) keep (0,0),
            // (3,2) because 3 + 2 = 5 ≥ 4, and the end (9,9). Needs at least one point; a single
            // point comes back twice.
            List<PointF> kept = new List<PointF> { p[0] };
            for (int i = 1; i < p.Count - 1; i++)
            {
                PointF last = kept[kept.Count - 1];
                if (Math.Abs(p[i].X - last.X) + Math.Abs(p[i].Y - last.Y) >= min) kept.Add(p[i]);
            }
            kept.Add(p[p.Count - 1]);
            return kept;
        }

        // A quadratic curve from a to b, bowed sideways by `bend` percent of half its length.
        static PointF[] Bent(PointF a, PointF b, double bend)
        {
            // The control point sits off the midpoint, at right angles to a-b, by bend percent of
            // half the length, and the curve is sampled at 25 points. A 100 px stroke with bend 35
            // puts the control 17.5 px out, so the curve's peak reaches 8.75 px. A negative bend
            // flips the side; ends under 0.001 px apart return the two points.
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.001) return new[] { a, b };
            float off = (float)(bend / 100.0 * len / 2.0);
            PointF ctl = new PointF((a.X + b.X) / 2 + dy / len * off, (a.Y + b.Y) / 2 - dx / len * off);
            PointF[] curve = new PointF[25];
            for (int i = 0; i <= 24; i++)
            {
                float t = i / 24f, u = 1 - t;
                curve[i] = new PointF(u * u * a.X + 2 * u * t * ctl.X + t * t * b.X,
                                      u * u * a.Y + 2 * u * t * ctl.Y + t * t * b.Y);
            }
            return curve;
        }

        /// <summary>
        /// Draws a drawn arrow: its line or band, its heads and its words, each optionally backed
        /// by a halo. Heads pick their direction from the last segment, so freehand tails affect
        /// where they point.
        /// </summary>
        static void DrawUser(Graphics g, PointF[] pts, UserArrow u, float ui, bool forImage, bool selected)
        {
            if (pts.Length < 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Func<PointF, PointF, float> dist = delegate(PointF p1, PointF p2)
            {
                return (float)Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));
            };
            float len = 0;
            for (int i = 1; i < pts.Length; i++) len += dist(pts[i], pts[i - 1]);
            // Paths shorter than 4 px in total are not drawn.
            if (len < 4) return;

            // Opacity percent becomes alpha with a floor of 25: opacity 50 gives 127.
            int alpha = (int)Math.Max(25.0, Math.Min(255.0, 255.0 * u.Opacity / 100.0));
            Color c = Color.FromArgb(alpha, Color.FromArgb(u.Color));
            // The halo is white on paper; on screen it is near-black behind bright colours and
            // white behind dark ones.
            Color halo = Color.FromArgb(alpha * 9 / 10, forImage ? Color.White
                                        : c.GetBrightness() > 0.55f ? Color.FromArgb(20, 20, 20) : Color.White);
            float w = 2.8f * ui * (float)Math.Max(0.2, u.Width);
            // Head length is at least 4.2 line widths or 10 × ui, and never more than 45% of the
            // path: width 1.2 at ui 1 gives w = 3.36 and head 14.1 px.
            float head = Math.Min(len * 0.45f, Math.Max(w * 4.2f, 10f * ui));
            // Head 3 has no head, 1 has both, and every other value puts one at the end; the live
            // preview reverses the points for value 2.
            bool atEnd = u.Head != 3, atStart = u.Head == 1;
            // The line is cut back under triangle and open heads only, so a dot or a stub sits on
            // the line's end.
            PointF[] body = Trim(pts, atEnd && u.HeadShape <= 1 ? head * 0.7f : 0f, atStart && u.HeadShape <= 1 ? head * 0.7f : 0f);
            float[] dash = u.Line == 1 ? new float[] { 3.2f, 1.8f } : u.Line == 2 ? new float[] { 0.5f, 1.6f } : null;

            // A wide teal glow under the whole path marks the arrow picked in the saved list.
            if (selected)
                using (Pen glow = new Pen(Color.FromArgb(180, 56, 178, 164), w + 9f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(glow, pts);

            if (u.Line == 3 || u.Line == 4)
            {
                // A band with its heads in one filled outline; line 4 tapers from a point to full width.
                float bandW = u.Line == 3 ? w * 2.6f : w * 1.6f;
                // Band heads are wider than line heads and can be at most 45% of the path long.
                float hw = head * (u.Line == 3 ? 1.5f : 1.25f);
                float hl = Math.Min(len * 0.45f, hw * 1.1f);
                // The spine stops just short of each head so the band and the head overlap a
                // little.
                PointF[] spine = Trim(pts, atEnd ? hl * 0.92f : 0f, atStart ? hl * 0.92f : 0f);
                using (GraphicsPath band = new GraphicsPath())
                {
                    if (spine.Length >= 2)
                    {
                        List<PointF> left = new List<PointF>(), right = new List<PointF>();
                        float total = 0, run = 0;
                        for (int i = 1; i < spine.Length; i++) total += dist(spine[i], spine[i - 1]);
                        for (int i = 0; i < spine.Length; i++)
                        {
                            if (i > 0) run += dist(spine[i], spine[i - 1]);
                            PointF before = spine[Math.Max(0, i - 1)], after = spine[Math.Min(spine.Length - 1, i + 1)];
                            float tx = after.X - before.X, ty = after.Y - before.Y;
                            float tl = (float)Math.Sqrt(tx * tx + ty * ty);
                            if (tl < 0.0001f) { tx = 1; ty = 0; tl = 1; }
                            float half = (u.Line == 4 ? 0.18f + 0.82f * (total > 0 ? run / total : 1f) : 1f) * bandW / 2;
                            // Each side is offset at right angles to the local direction, taken
                            // from the neighbours on either side.
                            left.Add(new PointF(spine[i].X - ty / tl * half, spine[i].Y + tx / tl * half));
                            right.Add(new PointF(spine[i].X + ty / tl * half, spine[i].Y - tx / tl * half));
                        }
                        // The right side is reversed so the two sides join into one closed
                        // outline.
                        right.Reverse();
                        left.AddRange(right);
                        band.AddPolygon(left.ToArray());
                    }
                    // Direction is taken from up to two points back, which steadies the head on
                    // finely sampled curves.
                    Action<PointF, PointF> bandHead = delegate(PointF at, PointF back)
                    {
                        float hx = at.X - back.X, hy = at.Y - back.Y;
                        float hd = (float)Math.Sqrt(hx * hx + hy * hy);
                        if (hd < 0.001) return;
                        hx /= hd; hy /= hd;
                        float nx = -hy, ny = hx;
                        band.AddPolygon(new[] { at,
                            new PointF(at.X - hx * hl + nx * hw * 0.62f, at.Y - hy * hl + ny * hw * 0.62f),
                            new PointF(at.X - hx * hl - nx * hw * 0.62f, at.Y - hy * hl - ny * hw * 0.62f) });
                    };
                    if (atEnd) bandHead(pts[pts.Length - 1], pts[Math.Max(0, pts.Length - 3)]);
                    if (atStart) bandHead(pts[0], pts[Math.Min(pts.Length - 1, 2)]);
                    // Winding fill, so where the band and a head overlap the area still fills
                    // instead of cancelling.
                    band.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
                    if (u.Halo)
                        using (Pen hp = new Pen(halo, 3.2f * ui) { LineJoin = LineJoin.Round })
                            g.DrawPath(hp, band);
                    using (SolidBrush fill = new SolidBrush(c)) g.FillPath(fill, band);
                }
                atEnd = false; atStart = false;          // the heads are part of the band
            }
            else if (body.Length >= 2)
            {
                // The halo is drawn first and wider, so the line sits on top of it.
                if (u.Halo)
                    using (Pen hp = new Pen(halo, w + 3.2f * ui) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // The halo uses the raw dash pattern; the line below scales its own to
                        // match.
                        if (dash != null) { hp.DashCap = DashCap.Round; hp.DashPattern = dash; }
                        g.DrawLines(hp, body);
                    }
                using (Pen line = new Pen(c, w) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    if (dash != null)
                    {
                        // Dash lengths are in pen widths: scale them so the dashes line up with the wider halo.
                        line.DashCap = DashCap.Round;
                        float scale = (w + 3.2f * ui) / w;
                        line.DashPattern = new float[] { dash[0] * scale, dash[1] * scale };
                    }
                    g.DrawLines(line, body);
                }
            }

            // Draws one head at at, pointing away from back, in the chosen head shape.
            Action<PointF, PointF> tip = delegate(PointF at, PointF back)
            {
                float ax = at.X - back.X, ay = at.Y - back.Y;
                float ad = (float)Math.Sqrt(ax * ax + ay * ay);
                if (ad < 0.001) return;
                ax /= ad; ay /= ad;
                float px = -ay, py = ax;
                if (u.HeadShape == 0 || u.HeadShape == 1)
                {
                    // Wings sit a head length back, spread 0.48 head lengths to each side.
                    PointF wingA = new PointF(at.X - ax * head + px * head * 0.48f, at.Y - ay * head + py * head * 0.48f);
                    PointF wingB = new PointF(at.X - ax * head - px * head * 0.48f, at.Y - ay * head - py * head * 0.48f);
                    if (u.HeadShape == 0)
                    {
                        PointF[] tri = { at, wingA, wingB };
                        if (u.Halo)
                            using (Pen hp = new Pen(halo, 2.4f * ui) { LineJoin = LineJoin.Round })
                                g.DrawPolygon(hp, tri);
                        using (SolidBrush fill = new SolidBrush(c)) g.FillPolygon(fill, tri);
                    }
                    else
                    {
                        PointF[] open = { wingA, at, wingB };
                        if (u.Halo)
                            using (Pen hp = new Pen(halo, w + 3.2f * ui) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                                g.DrawLines(hp, open);
                        using (Pen hp = new Pen(c, w) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawLines(hp, open);
                    }
                }
                else if (u.HeadShape == 2)
                {
                    // The dot's radius is at least 1.6 line widths or 0.3 head lengths.
                    float rad = Math.Max(w * 1.6f, head * 0.3f);
                    if (u.Halo)
                        using (SolidBrush hb = new SolidBrush(halo))
                            g.FillEllipse(hb, at.X - rad - 1.6f * ui, at.Y - rad - 1.6f * ui, 2 * rad + 3.2f * ui, 2 * rad + 3.2f * ui);
                    using (SolidBrush fill = new SolidBrush(c)) g.FillEllipse(fill, at.X - rad, at.Y - rad, 2 * rad, 2 * rad);
                }
                else
                {
                    // The stub is a short bar across the line, at least 2.4 widths each side.
                    float half = Math.Max(w * 2.4f, head * 0.42f);
                    PointF[] stub = { new PointF(at.X + px * half, at.Y + py * half), new PointF(at.X - px * half, at.Y - py * half) };
                    if (u.Halo)
                        using (Pen hp = new Pen(halo, w + 3.2f * ui) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawLines(hp, stub);
                    using (Pen hp = new Pen(c, w * 1.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(hp, stub);
                }
            };
            if (atEnd) tip(pts[pts.Length - 1], pts[pts.Length - 2]);
            if (atStart) tip(pts[0], pts[1]);

            // Without words the arrow is complete.
            if (String.IsNullOrEmpty(u.Text)) return;
            // The words sit beside the middle of the arrow, on its upper side.
            PointF mid = pts[pts.Length / 2];
            // Direction at the middle comes from the points on either side of it.
            PointF next = pts[Math.Min(pts.Length - 1, pts.Length / 2 + 1)];
            PointF prev = pts[Math.Max(0, pts.Length / 2 - 1)];
            float mx = next.X - prev.X, my = next.Y - prev.Y;
            float ml = (float)Math.Sqrt(mx * mx + my * my);
            if (ml < 0.001) { mx = 1; my = 0; ml = 1; }
            float sideX = my / ml, sideY = -mx / ml;
            // The side vector is flipped when it points down the screen, so the words always sit
            // above the arrow.
            if (sideY > 0) { sideX = -sideX; sideY = -sideY; }
            // Text size grows with the arrow's width, clamped between 0.8 and 2.5 times 9 pt × ui,
            // never under 6 pt.
            using (Font font = new Font("Segoe UI Semibold", Math.Max(6f, 9f * ui * (float)Math.Min(2.5, Math.Max(0.8, u.Width)))))
            {
                SizeF size = g.MeasureString(u.Text, font);
                float textX = mid.X + sideX * (w + 6f * ui) - size.Width / 2;
                float textY = mid.Y + sideY * (w + 6f * ui) - size.Height / 2 + sideY * size.Height / 2;
                using (GraphicsPath words = new GraphicsPath())
                {
                    // AddString takes the em size in pixels, so points are turned into pixels with
                    // the vertical DPI: 9 pt at 96 dpi is 12 px.
                    words.AddString(u.Text, font.FontFamily, (int)font.Style, g.DpiY * font.Size / 72f,
                                    new PointF(textX, textY), StringFormat.GenericDefault);
                    if (u.Halo)
                        using (Pen hp = new Pen(halo, 3.2f * ui) { LineJoin = LineJoin.Round })
                            g.DrawPath(hp, words);
                    using (SolidBrush fill = new SolidBrush(c)) g.FillPath(fill, words);
                }
            }
        }

        /// <summary>
        /// Builds the step label font from the study's face, size and bold setting.
        /// </summary>
        public static Font LabelFont(MorphologyParameters p, float size)
        {
            FontStyle style = p.LabelBold ? FontStyle.Bold : FontStyle.Regular;
            // Size times the stored label size, which is floored at 0.2, never under 4 pt: 9 × 1.0
            // gives 9 pt.
            float em = Math.Max(4f, size * (float)Math.Max(0.2, p.LabelSize));
            // An empty name uses Segoe UI, and a face that fails to load falls back to it too.
            try { return new Font(String.IsNullOrEmpty(p.LabelFont) ? "Segoe UI" : p.LabelFont, em, style, GraphicsUnit.Point); }
            catch { return new Font("Segoe UI", em, style, GraphicsUnit.Point); }
        }

        public static Color ArrowColor(ArrowKind k, bool darkBg)
        {
            // Add is green and Cut red; any other kind is light on a dark background and
            // near-black on paper.
            switch (k)
            {
                case ArrowKind.Add: return Color.FromArgb(58, 172, 104);
                case ArrowKind.Cut: return Color.FromArgb(228, 74, 56);
            }
            return darkBg ? Color.FromArgb(246, 242, 234) : Color.FromArgb(30, 30, 30);
        }

        /// <summary>
        /// Solid version of DrawArrow.
        /// </summary>
        public static void DrawArrow(Graphics g, PointF[] pts, Color c, bool both, float width, Color outline)
        {
            DrawArrow(g, pts, c, both, width, outline, 0);
        }

        // dash: 0 solid, 1 dashed, anything else dotted.
        public static void DrawArrow(Graphics g, PointF[] pts, Color c, bool both, float width, Color outline, int dash)
        {
            // Arrows shorter than 6 px in total are not drawn.
            if (pts.Length < 2) return;
            float len = 0;
            for (int i = 1; i < pts.Length; i++)
                len += (float)Math.Sqrt((pts[i].X - pts[i - 1].X) * (pts[i].X - pts[i - 1].X) + (pts[i].Y - pts[i - 1].Y) * (pts[i].Y - pts[i - 1].Y));
            if (len < 6) return;
            // Head length is at least 4.2 widths or 10 px, but at most half the path.
            float head = Math.Min(len * 0.5f, Math.Max(width * 4.2f, 10f));
            // The line stops 0.75 of a head short of each headed end, so it ends under the head.
            PointF[] body = Trim(pts, head * 0.75f, both ? head * 0.75f : 0f);
            // A wider outline, 2.6 px more than the line, is drawn first and the line inside it.
            using (Pen edge = new Pen(outline, width + 2.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (dash > 0)
                {
                    edge.DashCap = DashCap.Round;
                    // 1 is dashed, and every other positive value dotted.
                    edge.DashPattern = dash != 1 ? new float[] { 0.6f, 1.6f } : new float[] { 3.2f, 1.6f };
                }
                if (body.Length >= 2) g.DrawLines(edge, body);
            }
            using (Pen line = new Pen(c, width) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (dash > 0)
                {
                    // Scaled so the inner dashes match the outline's.
                    float scale = (width + 2.6f) / width;
                    line.DashCap = DashCap.Round;
                    line.DashPattern = dash != 1 ? new float[] { 0.6f * scale, 1.6f * scale } : new float[] { 3.2f * scale, 1.6f * scale };
                }
                if (body.Length >= 2) g.DrawLines(line, body);
            }
            // The end head points along the last segment; with both, the start gets one too.
            Head(g, pts[pts.Length - 1], pts[pts.Length - 2], c, head, outline);
            if (both) Head(g, pts[0], pts[1], c, head, outline);
        }

        // Shortens a polyline by a length at its end and at its start, so the line stops under the head.
        static PointF[] Trim(PointF[] p, float endCut, float startCut)
        {
            // Walks back from the end, removing whole segments until the remaining cut fits in
            // one, then moves that segment's end point in. Segments of 10 and 5 at the end with a
            // cut of 8 drop the 5 and move the next end 3 along its 10, at t = 0.3. The start is
            // cut by reversing, cutting the end and reversing back.
            Func<List<PointF>, float, List<PointF>> cut = delegate(List<PointF> l, float d)
            {
                while (l.Count >= 2 && d > 0)
                {
                    PointF end = l[l.Count - 1], before = l[l.Count - 2];
                    float seg = (float)Math.Sqrt((end.X - before.X) * (end.X - before.X) + (end.Y - before.Y) * (end.Y - before.Y));
                    if (seg > d)
                    {
                        float t = d / seg;
                        l[l.Count - 1] = new PointF(end.X + (before.X - end.X) * t, end.Y + (before.Y - end.Y) * t);
                        break;
                    }
                    l.RemoveAt(l.Count - 1);
                    d -= seg;
                }
                return l;
            };
            List<PointF> pts = cut(new List<PointF>(p), endCut);
            if (startCut > 0)
            {
                pts.Reverse();
                pts = cut(pts, startCut);
                pts.Reverse();
            }
            return pts.ToArray();
        }

        /// <summary>
        /// Draws a filled triangle head at tip, pointing away from from, outlined in the given
        /// colour.
        /// </summary>
        static void Head(Graphics g, PointF tip, PointF from, Color c, float size, Color outline)
        {
            double dx = tip.X - from.X, dy = tip.Y - from.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 0.001) return;
            dx /= d; dy /= d;
            // Wings sit size back from the tip and 0.55 × size to each side.
            PointF left = new PointF((float)(tip.X - dx * size - dy * size * 0.55), (float)(tip.Y - dy * size + dx * size * 0.55));
            PointF right = new PointF((float)(tip.X - dx * size + dy * size * 0.55), (float)(tip.Y - dy * size - dx * size * 0.55));
            PointF[] tri = { tip, left, right };
            // Outline first, then fill, so the fill covers the inner half of the outline.
            using (Pen edge = new Pen(outline, 2.2f) { LineJoin = LineJoin.Round }) g.DrawPolygon(edge, tri);
            using (SolidBrush fill = new SolidBrush(c)) g.FillPolygon(fill, tri);
        }

        /// <summary>
        /// Names shown in the colour box; each lines up by index with ArrowColors.
        /// </summary>
        static readonly string[] ArrowColorNames = new string[] {
            "Red (cut / removed)", "Green (added)", "Gold", "White", "Black",
            "Blue", "Orange", "Purple", "Teal", "Grey" };

        /// <summary>
        /// Shows the red, green and blue bytes of a packed ARGB value: 0xFF102030 gives "RGB
        /// 16-32-48".
        /// </summary>
        static string RgbText(int argb) { return "RGB " + ((argb >> 16) & 0xff) + "-" + ((argb >> 8) & 0xff) + "-" + (argb & 0xff); }

        /// <summary>
        /// Packed ARGB values, one per name in ArrowColorNames in the same order; Style and
        /// LoadArrowStyle look colours up here.
        /// </summary>
        static readonly int[] ArrowColors = { -2536904, -13722020, -3166606, -593174, -14803426,
            -13664298, -1013212, -7447351, -14244198, -7566716 };

        // ----- the rainbow for arrow colours -----
        void ColorChanged(object a, EventArgs b)
        {
            // A palette row is just remembered in arrowPrev; the "More colours" row opens the
            // colour picker unless code is setting the box.
            if (cAColor.SelectedIndex < ArrowColors.Length) { arrowPrev = cAColor.SelectedIndex; return; }
            if (loadingArrow) return;
            // The picker starts from the current custom colour, or from black when there is none.
            int start = arrowCustom != 0 ? ZoningModel.Custom((arrowCustom >> 16) & 255, (arrowCustom >> 8) & 255, arrowCustom & 255)
                                         : ZoningModel.Custom(0, 0, 0);
            ColorPick.Popup(cAColor, new Point(0, cAColor.Height), start, false,
                delegate(int code)
                {
                    int[] v = ZoningModel.RgbOf(code);
                    // The chosen colour gets full alpha, and the row is remembered so a later
                    // cancel returns to it.
                    arrowCustom = unchecked((int)0xFF000000) | (v[0] << 16) | (v[1] << 8) | v[2];
                    arrowPrev = ArrowColors.Length;
                    // The box is repainted so its last row shows the new swatch.
                    cAColor.Invalidate();
                    ArrowStyleChanged();
                },
                // Cancelled: put the box back exactly as it was.
                delegate { bool was = loadingArrow; loadingArrow = true; cAColor.SelectedIndex = arrowPrev; loadingArrow = was; });
        }

        /// <summary>
        /// Draws each row of the colour box: a swatch, or on the last row a rainbow strip or the
        /// chosen custom colour, then the name.
        /// </summary>
        private void ColorDrawItem(object o, DrawItemEventArgs e)
        {
            // Paints the row background, selected or not.
            e.DrawBackground();
            if (e.Index < 0) return;
            // Highlighted rows are dark, so the writing flips to the light colour with them.
            Color ink = (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : Ink;
            // The last row is the rainbow; once a colour has been chosen it shows that colour instead.
            bool rainbow = e.Index >= ArrowColors.Length;
            // The rainbow shows only while no custom colour exists; after that the last row shows
            // that colour.
            if (rainbow && arrowCustom == 0)
                using (Bitmap strip = ColorPick.Rainbow(22, e.Bounds.Height - 8))
                    e.Graphics.DrawImage(strip, new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 4, strip.Width, strip.Height));
            else
                using (SolidBrush swatch = new SolidBrush(Color.FromArgb(rainbow ? arrowCustom : ArrowColors[e.Index])))
                    e.Graphics.FillRectangle(swatch, e.Bounds.X + 4, e.Bounds.Y + 4, 22, e.Bounds.Height - 8);
            using (Pen edge = new Pen(Color.FromArgb(90, 128, 128, 128)))
                e.Graphics.DrawRectangle(edge, e.Bounds.X + 4, e.Bounds.Y + 4, 21, e.Bounds.Height - 9);
            string name = rainbow
                ? (arrowCustom != 0 ? RgbText(arrowCustom) + "  ·  " + Loc.T("more colours...") : Loc.T("More colours..."))
                : Loc.T(ArrowColorNames[e.Index]);
            // The text starts 32 px in, clear of the swatch.
            DialogBase.ItemText(e, name, e.Bounds.X + 32, ink);
        }

        // A ready arrow sets up the style controls.
        void ReadyArrowChosen(object a, EventArgs b)
        {
            // Ignored while loading, while code sets the arrow controls, and for the prompt row 0.
            if (!Loading && !loadingArrow && cAReady.SelectedIndex > 0) ApplyReady(cAReady.SelectedIndex);
        }

        void PickClicked(object a, EventArgs b) { StartPick(); }
        void PickFromBar() { StartPick(); }
        void SuggestClicked(object a, EventArgs b) { SuggestSteps(); }
        // Re-adding the rows makes the list measure them again at the new width.
        void ListResized(object a, EventArgs b)
        {
            // Owner-draw variable rows are measured only when added, so every row is copied,
            // cleared and added again; the selection index is saved first and restored inside the
            // update.
            int sel = list.SelectedIndex;
            if (list.Items.Count == 0) return;
            list.BeginUpdate();
            object[] rows = new object[list.Items.Count];
            list.Items.CopyTo(rows, 0);
            list.Items.Clear();
            list.Items.AddRange(rows);
            if (sel >= 0 && sel < list.Items.Count) list.SelectedIndex = sel;
            list.EndUpdate();
        }
        /// <summary>
        /// The clicked button's caption picks the action in Act.
        /// </summary>
        void StepButtonClicked(object o, EventArgs e) { Act(((Button)o).Text); }
        void ScriptButtonClicked(object o, EventArgs e)
        {
            // "Reset text" discards unparsed edits by regenerating the script from cur.
            if (((Button)o).Text == "Reset text") { WriteScript(); return; }
            ShowReference();
        }
        void VideoClicked(object a, EventArgs b) { MakeVideo(); }
        void SaveImageClicked(object a, EventArgs b) { SaveImage(); }
        void ArrowShapeChanged(object a, EventArgs b) { ArrowStyleChanged(); }
        void ArrowSizeChanged(object a, EventArgs b) { ArrowStyleChanged(); }
        void ArrowHeadChanged(object a, EventArgs b) { ArrowStyleChanged(); }
        void ArrowWordsChanged(object a, EventArgs b) { ArrowStyleChanged(); }
        void SavedArrowChosen(object a, EventArgs b) { LoadArrowStyle(); Redraw(); }
        /// <summary>
        /// Cross while drawing is on, a left-right cursor when dragging turns the view.
        /// </summary>
        void DrawToggled(object a, EventArgs b) { Preview.Cursor = chkDraw.Checked ? Cursors.Cross : Cursors.SizeWE; }
        void ExportPlansClicked(object a, EventArgs b)
        {
            // Exports the plans at 3508 by 2480 px; ImageExport.Ask returns null when nothing was
            // saved.
            ReadInto();
            ZoningParameters zp = MorphologyPlans.Study(cur, 0);
            string path = ImageExport.Ask(this, "Concept morphology plans",
                () => ZoningDialog.RenderImage(zp, 3508, 2480, Loc.T("CONCEPT MORPHOLOGY") + " · " + Loc.T("PLANS")));
            // Opens the saved file with its default program, ignoring any failure.
            if (path != null) try { System.Diagnostics.Process.Start(path); } catch { }
        }
        void RedrawNeeded(object a, EventArgs b) { Redraw(); }
        void CategoryChanged(object a, EventArgs b) { FillPresets(); }
        /// <summary>
        /// Ignored while loading and while code sets the box, so only a user's choice can start a
        /// pick.
        /// </summary>
        void StartModeChanged(object a, EventArgs b) { if (!Loading && !syncing) StartChanged(); }
        void PresetChanged(object a, EventArgs b)
        {
            // Row 0 is Custom and loads nothing, and changes made by code are ignored.
            if (Loading || syncing || cPreset.SelectedIndex <= 0) return;
            // The preset is copied so edits to cur never change the shared Presets entry.
            MorphologyParameters choice = Copy(Presets[(string)cPreset.SelectedItem]);
            // Keep the thing being developed: a preset loads steps, not a replacement mass.
            if (!String.IsNullOrEmpty(cur.Source) && !cur.SourceStages)
            {
                choice.Source = cur.Source; choice.SourceName = cur.SourceName;
                choice.Width = cur.Width; choice.Depth = cur.Depth; choice.Height = cur.Height;
            }
            // Drawn arrows are part of the study, so an example must not erase them.
            if (cur.UserArrows != null && cur.UserArrows.Count > 0) choice.UserArrows = cur.UserArrows;
            cur = choice;
            // LoadP rebuilds every control, the list and the script from the example.
            LoadP();
        }
        /// <summary>
        /// The sketch repaints even while syncing, so the edit highlight follows the selection.
        /// </summary>
        void ListSelectionChanged(object a, EventArgs b) { if (!syncing) ShowStep(); Redraw(); }
        void StepOpChanged(object a, EventArgs b) { StepEdited(); }
        void StepAmountChanged(object a, EventArgs b) { StepEdited(); }
        void StepCountChanged(object a, EventArgs b) { StepEdited(); }
        void StepAxisChanged(object a, EventArgs b) { StepEdited(); }
        void StepOnChanged(object a, EventArgs b) { StepEdited(); }
        void StepCaptionChanged(object a, EventArgs b) { StepEdited(); }
        void StepDriverChanged(object a, EventArgs b) { StepEdited(); }
        void StepDriverFromChanged(object a, EventArgs b) { StepEdited(); }
        /// <summary>
        /// A new size regenerates the script so its volume line matches the boxes.
        /// </summary>
        void SizeValueChanged(object a, EventArgs b) { if (!Loading && !syncing) { ReadInto(); WriteScript(); } }
        /// <summary>
        /// Each keystroke restarts the 350 ms wait; text written by WriteScript is ignored.
        /// </summary>
        void ScriptTextChanged(object a, EventArgs b) { if (!writingScript) { parseTimer.Stop(); parseTimer.Start(); } }
        /// <summary>
        /// Stops the timer so ApplyScript runs once per pause, whether from a tick or from a
        /// button.
        /// </summary>
        void ParseTimerTick(object a, EventArgs b) { parseTimer.Stop(); ApplyScript(); }
        void PreviewMouseDown(object o, MouseEventArgs e)
        {
            // A left press with drawing on starts a stroke, but only over the 3D study.
            if (chkDraw.Checked && e.Button == MouseButtons.Left)
            {
                // Arrows are drawn on the 3D study only; over the plans the drag turns the camera.
                if (cPrevMode == null || cPrevMode.SelectedIndex == 0)
                {
                    // Mouse capture keeps move and up events coming while the pointer leaves the
                    // preview.
                    drawing = true; drawPts = new List<PointF> { ViewPoint(e.Location) }; Preview.Capture = true;
                    return;
                }
            }
            // Left and right both turn the view, remembering where and at what angle the drag
            // began.
            if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) { dragX = e.X; dragView = nView.Value; }
        }
        void PreviewMouseMove(object o, MouseEventArgs e)
        {
            if (drawing)
            {
                PointF last = drawPts[drawPts.Count - 1];
                Point p = ViewPoint(e.Location);
                // Points closer than 3 px in Manhattan distance to the last one are skipped.
                if (Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y) >= 3) { drawPts.Add(p); Redraw(); }
                return;
            }
            if (dragX != int.MinValue)
            {
                // Dragging right turns the diagram.
                decimal v = dragView + (e.X - dragX) * 0.6m;
                // 0.6 degrees per pixel from the drag start: starting at 30 and moving 50 px right
                // gives 60. The value is rounded and clamped to nView's range, so dragging past
                // the end stops there.
                nView.Value = Math.Max(nView.Minimum, Math.Min(nView.Maximum, Math.Round(v)));
            }
        }
        void PreviewMouseUp(object o, MouseEventArgs e)
        {
            // Any release ends a camera drag.
            dragX = int.MinValue;
            // The release point is added so the stroke ends where the button came up, then it is
            // turned into an arrow, cleared and repainted.
            if (drawing) { drawing = false; Preview.Capture = false; if (drawPts.Count >= 2) drawPts.Add(ViewPoint(e.Location)); FinishArrow(); drawPts.Clear(); Redraw(); }
        }

        /// <summary>
        /// Built once for the type; PresetChanged always loads a copy, so the shared entries stay
        /// as built.
        /// </summary>
        static readonly Dictionary<string, MorphologyParameters> Presets = MorphologyModel.Presets();

        /// <summary>
        /// Projects one face, drops it when it turns away from the viewer, shades it from its
        /// normal, and adds it with its mean depth. Every vertex goes through grow so it counts
        /// towards the fit.
        /// </summary>
        static void AddFace(List<Face> faces, double[][] fc, List<double[][]> holes, Color col,
                            Func<double, double, double, PointF> raw, Func<double, double, double, double> depth,
                            double vx, double vy, double vz, double[] L, Action<PointF> grow)
        {
            int n = fc.Length;
            // Fewer than three points make no face.
            if (n < 3) return;
            double nx = 0, ny = 0, nz = 0;
            // Newell's method: sums over the edges give a normal that holds up for non-planar and
            // many-sided rings.
            for (int i = 0; i < n; i++)
            {
                double[] a = fc[i], b = fc[(i + 1) % n];
                nx += (a[1] - b[1]) * (a[2] + b[2]);
                ny += (a[2] - b[2]) * (a[0] + b[0]);
                nz += (a[0] - b[0]) * (a[1] + b[1]);
            }
            double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate faces with no area are skipped.
            if (ln < 1e-12) return;
            nx /= ln; ny /= ln; nz /= ln;
            // A face whose normal points along the viewing direction, by more than 0.02, faces
            // away and is dropped.
            if (nx * vx + ny * vy + nz * vz > 0.02) return;                 // faces away from the viewer
            // Brightness runs from 0.52 for faces turned from the light to 1.0 for faces straight
            // towards it; a dot product of 0.5 gives 0.76.
            double shade = 0.52 + 0.48 * Math.Max(0.0, nx * L[0] + ny * L[1] + nz * L[2]);
            PointF[] pts = new PointF[n]; double z = 0;
            for (int i = 0; i < n; i++)
            {
                pts[i] = raw(fc[i][0], fc[i][1], fc[i][2]);
                // The mean of vertex depths sorts the face; holes do not count.
                z += depth(fc[i][0], fc[i][1], fc[i][2]);
                grow(pts[i]);
            }
            PointF[][] hp = null;
            if (holes != null && holes.Count > 0)
            {
                // A cap's openings, projected with it.
                hp = new PointF[holes.Count][];
                for (int h = 0; h < holes.Count; h++)
                {
                    hp[h] = new PointF[holes[h].Length];
                    for (int i = 0; i < holes[h].Length; i++)
                        hp[h][i] = raw(holes[h][i][0], holes[h][i][1], holes[h][i][2]);
                }
            }
            // Each colour channel is scaled by the shade, so a 200 channel at 0.76 becomes 152.
            faces.Add(new Face { P = pts, Holes = hp, Depth = z / n,
                                 C = Color.FromArgb((int)(col.R * shade), (int)(col.G * shade), (int)(col.B * shade)) });
        }
    }
}
