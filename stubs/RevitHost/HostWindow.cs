// Stand-in for the Revit program: the window with the add-in's ribbon and the document's elements.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace RevitHost
{
    internal class HostWindow : Form
    {
        private readonly UIControlledApplication uicapp;
        private readonly UIDocument uidoc;
        private readonly UIApplication uiapp;
        private IExternalApplication addin;
        private readonly TabControl ribbon = new TabControl { Dock = DockStyle.Top, Height = 204 };
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details,
            FullRowSelect = true, HideSelection = false, MultiSelect = true };
        private readonly ToolStripComboBox views = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 30000, ShowAlways = true };
        private readonly Timer timer = new Timer { Interval = 250 };
        /// <summary>Each shown button with the ribbon item it stands for.</summary>
        private readonly Dictionary<Button, PushButton> buttons = new Dictionary<Button, PushButton>();
        /// <summary>Set while a command, an Idling handler or an external event runs: Revit raises nothing meanwhile.</summary>
        private bool busy;
        private bool syncing, selectionPending;
        private int listed = -1;
        private string lastIdleError;

        public HostWindow(string manifest, string press)
        {
            Text = "Revit (stand-in) - Starter project";
            Size = new Size(1200, 760);
            uidoc = Starter.Open();
            uiapp = new UIApplication(uidoc);
            uidoc.Selection.Picker = Pick;
            uidoc.Selection.PointPicker = prompt =>
            {
                double[] p = Picks.Point(this, prompt);
                return p == null ? null : Starter.Point(p[0], p[1], p[2]);
            };
            uidoc.Selection.Changed += (s, e) => { if (!syncing) ShowSelection(); };
            uidoc.ViewRefreshed += (s, e) => { ListElements(); ShowViews(); };
            uidoc.ElementsShown += ShowElements;

            foreach (string c in new[] { "Id", "Category", "Class", "Name", "Geometry" }) list.Columns.Add(c, c == "Geometry" ? 460 : 140);
            list.SelectedIndexChanged += (s, e) =>
            {
                if (syncing || selectionPending) return;
                selectionPending = true;
                BeginInvoke((Action)TakeListSelection);
            };
            views.SelectedIndexChanged += (s, e) =>
            {
                if (!syncing && views.SelectedIndex >= 0) uidoc.ActiveView = Starter.ViewOf(uidoc.Document, uidoc.OpenViews[views.SelectedIndex].ViewId);
            };
            var bar = new StatusStrip();
            bar.Items.Add(new ToolStripStatusLabel("Active view:"));
            bar.Items.Add(views);
            bar.Items.Add(status);
            Controls.Add(list);
            Controls.Add(ribbon);
            Controls.Add(bar);

            Guid addInId = Guid.Empty;
            try { addin = Manifest.Load(manifest, out addInId); }
            catch (Exception ex) { Say(ex.Message); }
            uicapp = new UIControlledApplication(Starter.Session(uidoc.Document), new AddInId(addInId));
            try { if (addin != null) Say("Add-in started: " + addin.OnStartup(uicapp)); }
            catch (Exception ex) { addin = null; Say(ex.Message); }
            ShowRibbon();
            ListElements();
            ShowViews();
            timer.Tick += (s, e) => Tick();
            timer.Start();
            Shown += (s, e) => { if (press != null) BeginInvoke((Action)(() => Press(press))); };
            FormClosing += (s, e) =>
            {
                timer.Stop();
                try { if (addin != null) addin.OnShutdown(uicapp); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            };
        }

        private void Say(string text)
        {
            status.Text = text.Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine(text);
        }

        // ---- the ribbon --------------------------------------------------------------------

        private void ShowRibbon()
        {
            foreach (string tab in uicapp.Tabs)
            {
                var page = new TabPage(tab);
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
                foreach (RibbonPanel panel in uicapp.Panels)
                {
                    if (panel.TabName != tab) continue;
                    var box = new GroupBox { Text = panel.Name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    var slots = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Location = new Point(4, 18) };
                    foreach (IList<RibbonItem> slot in panel.Slots)
                    {
                        if (slot.Count == 1) { slots.Controls.Add(Show((PushButton)slot[0], true)); continue; }
                        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
                        foreach (RibbonItem it in slot) stack.Controls.Add(Show((PushButton)it, false));
                        slots.Controls.Add(stack);
                    }
                    box.Controls.Add(slots);
                    row.Controls.Add(box);
                }
                page.Controls.Add(row);
                ribbon.TabPages.Add(page);
            }
            if (ribbon.TabPages.Count == 0) ribbon.Height = 0;
        }

        private Button Show(PushButton item, bool large)
        {
            var b = large
                ? new Button { Width = 84, Height = 96, TextImageRelation = TextImageRelation.ImageAboveText, TextAlign = ContentAlignment.BottomCenter }
                : new Button { Height = 28, AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText, TextAlign = ContentAlignment.MiddleLeft };
            b.Tag = large;
            // Every button can always be pressed here, because no availability class is consulted
            // before the command runs. Revit asks a button's availability class whether it may be
            // pressed.
            b.Click += (s, e) => Run(item);
            buttons[b] = item;
            Update(b, item);
            return b;
        }

        /// <summary>Shows what the add-in has set on the item (it changes labels, tooltips and icons while idle).</summary>
        private void Update(Button b, PushButton item)
        {
            // "&&" shows an "&" (a single one would mark a shortcut key).
            string text = (item.ItemText ?? "").Replace("&", "&&");
            if (!(bool)b.Tag) text = text.Replace("\n", " ");
            if (b.Text != text) b.Text = text;
            // Revit takes WPF images; only an image this host can draw is shown.
            Image img = ((bool)b.Tag ? item.LargeImage : item.Image) as Image;
            if (b.Image != img) b.Image = img;
            string tip = Wrap(item.ToolTip) + (string.IsNullOrEmpty(item.LongDescription) ? "" : "\n\n" + Wrap(item.LongDescription));
            if (tips.GetToolTip(b) != tip) tips.SetToolTip(b, tip);
        }

        /// <summary>Breaks a long tooltip into lines of about 90 characters, at spaces.</summary>
        private static string Wrap(string text)
        {
            if (text == null) return "";
            var sb = new System.Text.StringBuilder();
            int line = 0;
            foreach (string word in text.Split(' '))
            {
                if (line > 0 && line + word.Length > 90) { sb.Append('\n'); line = 0; }
                else if (line > 0) { sb.Append(' '); line++; }
                sb.Append(word);
                int nl = word.LastIndexOf('\n');
                line = nl >= 0 ? word.Length - nl - 1 : line + word.Length;
            }
            return sb.ToString();
        }

        private void Press(string name)
        {
            foreach (PushButton item in buttons.Values)
                if (item.Name == name) { Run(item); return; }
            Say("No button named " + name + ".");
        }

        private void Run(PushButton item)
        {
            if (busy) return;
            busy = true;
            string message = "";
            try
            {
                IExternalCommand cmd = Manifest.Command(item);
                // Elements the command adds to this set are ignored once it returns, whereas Revit
                // highlights them when the command fails or is cancelled.
                Result r = cmd.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
                Say(item.Name + ": " + r + (string.IsNullOrEmpty(message) ? "" : " - " + message));
                if (r == Result.Failed)
                    MessageBox.Show(this, string.IsNullOrEmpty(message) ? "The command failed." : message, item.ItemText, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Revit takes a pick the user cancelled, left to fly out of the command, as a cancelled run.
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Say(item.Name + ": " + Result.Cancelled); }
            catch (Exception ex)
            {
                Say(item.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                MessageBox.Show(this, ex.ToString(), "External command failed: " + item.ClassName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { busy = false; }
            ListElements();
            ShowViews();
        }

        // ---- idle time -----------------------------------------------------------------------

        private void Tick()
        {
            if (busy) return;
            busy = true;
            var errors = new List<Exception>();
            try
            {
                bool again = uicapp.RaiseIdling(uiapp, errors);
                errors.AddRange(ExternalEvent.RunRaised(uiapp));
                // Idling comes from this timer, every 250 ms, or every 20 ms after a handler sets
                // RaiseWithoutDelay. Revit raises it when its own interface falls idle.
                timer.Interval = again ? 20 : 250;
                foreach (KeyValuePair<Button, PushButton> b in buttons) Update(b.Key, b.Value);
            }
            finally { busy = false; }
            // A handler that fails on every tick is told once.
            foreach (Exception ex in errors)
                if (ex.Message != lastIdleError) { lastIdleError = ex.Message; Say("Idling: " + ex.Message); }
            if (Starter.Elements(uidoc.Document).Count != listed) ListElements();
        }

        // ---- the element list and the selection ----------------------------------------------

        private void ListElements()
        {
            List<Element> all = Starter.Elements(uidoc.Document);
            listed = all.Count;
            syncing = true;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Element e in all) list.Items.Add(new ListViewItem(Starter.Row(e)) { Tag = e });
            list.EndUpdate();
            syncing = false;
            ShowSelection();
            // The selection stays in sight when the list is made again.
            if (list.SelectedItems.Count > 0) list.SelectedItems[0].EnsureVisible();
        }

        private void TakeListSelection()
        {
            selectionPending = false;
            var ids = new List<ElementId>();
            foreach (ListViewItem it in list.SelectedItems) ids.Add(Starter.Id((Element)it.Tag));
            syncing = true;
            try { uidoc.Selection.SetElementIds(ids); }
            finally { syncing = false; }
        }

        private void ShowSelection()
        {
            var ids = new HashSet<ElementId>(uidoc.Selection.GetElementIds());
            syncing = true;
            foreach (ListViewItem it in list.Items) it.Selected = ids.Contains(Starter.Id((Element)it.Tag));
            syncing = false;
        }

        private void ShowElements(ICollection<ElementId> ids)
        {
            ListElements();
            var want = new HashSet<ElementId>(ids);
            foreach (ListViewItem it in list.Items)
                if (want.Contains(Starter.Id((Element)it.Tag))) { it.EnsureVisible(); break; }
        }

        private void ShowViews()
        {
            View active = uidoc.ActiveView;
            if (active != null && !uidoc.OpenViews.Exists(v => v.ViewId.Equals(Starter.Id(active)))) uidoc.OpenViews.Add(new UIView(Starter.Id(active)));
            syncing = true;
            views.Items.Clear();
            foreach (UIView v in uidoc.OpenViews)
            {
                View view = Starter.ViewOf(uidoc.Document, v.ViewId);
                views.Items.Add(view != null ? Starter.Name(view) : "(closed view)");
                if (active != null && v.ViewId.Equals(Starter.Id(active))) views.SelectedIndex = views.Items.Count - 1;
            }
            syncing = false;
        }

        /// <summary>Answers PickObject(s): the elements (or their faces) that pass the filter, in a modal list.</summary>
        private IList<Reference> Pick(ObjectType type, ISelectionFilter filter, string prompt, bool several)
        {
            IList<KeyValuePair<string, Reference>> items = Starter.Pickable(uidoc.Document, type, filter);
            return Picks.FromList(this, prompt, items, several);
        }
    }
}
