/*
 * Shows a modal dialog where the user describes a project in free text and chooses a country, city
 * and currency, then sends the text and the model's measured rows to a cloud AI call on a
 * background thread. The reply is held as a pending bill and summarised by Review for the user to
 * check. Only "Send to table" passes it to Apply, which adds AI manual rows and prices the model
 * rows; it may first convert existing rates into the new currency. The description and the
 * location and currency choices are kept in two small files under the user's application data. Run
 * returns true only when a pending bill was applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // Text in, bill out. Whatever the user writes about the project — what
    // the building is, materials, finishes, systems, sizes, prices — is
    // turned by Pelvatra AI into claimable bill items with quantities and
    // rates. Items the AI can measure from the model are priced from the
    // model; the rest get its estimate of the rates in the chosen market.
    public static class BoqAiWindow
    {
        /// <summary>
        /// Palette for the dialog: page background, ink, muted text, gold accent, border line and
        /// cream button text.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(250, 249, 245), Ink = Color.FromArgb(24, 24, 22),
            Muted = Color.FromArgb(122, 118, 108), Gold = Color.FromArgb(184, 151, 95),
            LineC = Color.FromArgb(226, 223, 214), Cream = Color.FromArgb(244, 239, 230);

        // Last description persists in the user's application data.
        private static string FilePath
        {
            // Holds the free-text description, written on each "Make the bill" press and read back
            // when the dialog next opens.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "boq-description.txt"); }
        }
        private static string SettingsPath
        {
            // Plain key=value lines read by Settings and rewritten by SaveSetting: country, city
            // and currency.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "boq-ai.txt"); }
        }

        /// <summary>
        /// Blocks until the dialog closes; changed is set only by the send handler, so closing
        /// without sending returns false.
        /// </summary>
        public static bool Run(IWin32Window owner, BoqReport rep)
        {
            bool changed = false;
            using (var f = new Form())
            {
            Theme.Hook(f);
            f.Text = "Pelvatra - " + Loc.T("Describe your project"); f.StartPosition = FormStartPosition.CenterParent; f.ShowIcon = false; f.MinimizeBox = false;
            f.BackColor = Bg; f.ForeColor = Ink; f.Font = new Font("Segoe UI", 9.5f); f.KeyPreview = true;
            f.Size = new Size(HiDpi.P(760), HiDpi.P(680)); f.MinimumSize = new Size(HiDpi.P(560), HiDpi.P(480));

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(HiDpi.P(22), HiDpi.P(16), HiDpi.P(22), HiDpi.P(12)), BackColor = Bg };
            // Seven rows filled in the order controls are added: title, hint, description (60% of
            // spare height), preferences, result title, result text (40%), buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = Loc.T("Describe your project"), Font = new Font("Georgia", 15), AutoSize = true, Margin = new Padding(0, 0, 0, HiDpi.P(4)), UseMnemonic = false });
            layout.Controls.Add(new Label { Text = Loc.T("Write it in your own words, in any language: what the building is, its sizes and floors, the materials and finishes, the systems, and any prices you know (e.g. \"porcelain tiles 60x60 at 12 JOD per m²\"). Pelvatra AI turns it into bill items with quantities and rates, and prices the items measured from the model."), ForeColor = Muted, AutoSize = true, MaximumSize = new Size(HiDpi.P(700), 0), Margin = new Padding(0, 0, 0, HiDpi.P(8)), UseMnemonic = false });
            var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5f), AcceptsReturn = true, BorderStyle = BorderStyle.FixedSingle };
            // A missing or unreadable description file leaves the box empty rather than failing
            // the dialog.
            try { if (File.Exists(FilePath)) box.Text = File.ReadAllText(FilePath); } catch { }
            // Hebrew and Arabic descriptions read and edit right to left.
            Func<string, bool> rtl = t =>
            {
                // A single character from those blocks anywhere in the text is enough; for
                // example, one Arabic word in an English paragraph flips the whole box to right to
                // left.
                string s = t ?? "";
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if ((c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFEFC')) return true;
                }
                return false;
            };
            Action dir = () => box.RightToLeft = rtl(box.Text) ? RightToLeft.Yes : RightToLeft.No;
            box.TextChanged += (a, b) => dir();
            // Run once so a saved right-to-left description opens with the right direction before
            // any typing.
            dir();
            layout.Controls.Add(box);

            // Currency / country / location row, then the rest of the bottom.
            var prefs = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Bg, Margin = new Padding(0, HiDpi.P(8), 0, 0) };
            prefs.Controls.Add(new Label { Text = Loc.T("Country"), ForeColor = Muted, AutoSize = true, Margin = new Padding(0, HiDpi.P(6), HiDpi.P(6), 0) });
            var country = new ComboBox { Width = HiDpi.P(190), DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 18, FlatStyle = FlatStyle.Flat, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
            // Only the first entry of each Countries.All row is shown; the currency lookup goes
            // through Countries.CurrencyOf by name.
            foreach (string[] cr in Countries.All) country.Items.Add(cr[0]);
            prefs.Controls.Add(country);
            prefs.Controls.Add(new Label { Text = Loc.T("City"), ForeColor = Muted, AutoSize = true, Margin = new Padding(HiDpi.P(12), HiDpi.P(6), HiDpi.P(6), 0) });
            var city = new TextBox { Width = HiDpi.P(120), BorderStyle = BorderStyle.FixedSingle, Text = Settings("city") };
            prefs.Controls.Add(city);
            prefs.Controls.Add(new Label { Text = Loc.T("Prices in"), ForeColor = Muted, AutoSize = true, Margin = new Padding(HiDpi.P(12), HiDpi.P(6), HiDpi.P(6), 0) });
            var curBox = new ComboBox { Width = HiDpi.P(170), DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 18, FlatStyle = FlatStyle.Flat };
            curBox.Items.AddRange(Currencies.All);
            prefs.Controls.Add(curBox);
            var priceNote = new Label { AutoSize = true, MaximumSize = new Size(HiDpi.P(690), 0), ForeColor = Muted, Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0, HiDpi.P(4), 0, 0), UseMnemonic = false };
            // Selects the list entry whose text starts with the code and a space; an unknown code
            // such as "XYZ" is added as "XYZ - XYZ" so it can still be chosen. A null or empty
            // code leaves the selection unchanged.
            Action<string> setCur = code =>
            {
                if (!string.IsNullOrEmpty(code))
                {
                    foreach (string item in Currencies.All)
                        if (item.StartsWith(code + " ")) { curBox.SelectedItem = item; return; }
                    string custom = code + " - " + code;
                    curBox.Items.Add(custom);
                    curBox.SelectedItem = custom;
                }
            };
            // Takes the text before the first space, so "EUR - Euro" gives "EUR"; with nothing
            // selected it falls back to the bill's currency.
            Func<string> curCode = () =>
            {
                string sel = Convert.ToString(curBox.SelectedItem ?? rep.Currency);
                int dash = sel.IndexOf(' '); return dash > 0 ? sel.Substring(0, dash) : sel;
            };
            Action notePrice = () =>
            {
                string where = country.Text.Trim();
                string cur = curCode();
                // With no country the note asks for one; otherwise it names the place and
                // currency, and warns about conversion only when the chosen currency differs from
                // the bill's.
                priceNote.Text = where.Length == 0
                    ? Loc.T("Choose the country: rates are made at its local market prices, in its currency.")
                    : string.Format(Loc.T("Rates at local market prices in {0}, in {1} (not converted from US prices)."),
                        where + (city.Text.Trim().Length > 0 ? " (" + city.Text.Trim() + ")" : ""), cur)
                      + (cur != rep.Currency ? "  " + string.Format(Loc.T("Send to table switches the bill from {0} to {1} and converts your rates."), rep.Currency, cur) : "");
            };
            // Typing a known country switches the currency to that country's; unknown text keeps
            // the current choice.
            country.TextChanged += (a, b) =>
            {
                string cu = Countries.CurrencyOf(country.Text);
                if (cu != null) setCur(cu);
                notePrice();
            };
            curBox.SelectedIndexChanged += (a, b) => notePrice();
            city.TextChanged += (a, b) => notePrice();
            // Defaults: last time's country/city/currency, else the bill's own.
            string savedCountry = Settings("country"), savedLoc = Settings("location");
            // With no "country" entry saved, a saved "location" value is used as the country.
            if (savedCountry.Length == 0 && savedLoc.Length > 0) savedCountry = savedLoc;
            // The bill's currency goes in first, then setting the country text fires TextChanged
            // and may replace it with that country's currency.
            setCur(rep.Currency);
            country.Text = savedCountry;
            // A saved currency overrides the country's default, but only when a saved country
            // exists too; with no saved country the bill's currency stays.
            if (Settings("currency").Length > 0 && savedCountry.Length > 0) setCur(Settings("currency"));
            notePrice();
            var replace = new CheckBox { Text = Loc.T("Replace the items AI made before"), Checked = true, AutoSize = true, Margin = new Padding(HiDpi.P(18), HiDpi.P(5), 0, 0) };
            prefs.Controls.Add(replace);
            // The break after the currency box sends the controls added after it to a new line.
            prefs.SetFlowBreak(curBox, true);
            prefs.Controls.Add(priceNote);
            layout.Controls.Add(prefs);

            var resTitle = new Label { Text = "", ForeColor = Gold, Font = new Font("Segoe UI Semibold", 9.5f), AutoSize = true, Margin = new Padding(0, HiDpi.P(10), 0, HiDpi.P(2)), UseMnemonic = false };
            layout.Controls.Add(resTitle);
            var result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(243, 241, 235), Font = new Font("Segoe UI", 9) };
            layout.Controls.Add(result);

            // pending holds the last unsent AI reply; the other pending values record what that
            // reply was made against (model rows, currency, replace choice) so Send applies it
            // with the same inputs even if the controls change later.
            Dictionary<string, object> pending = null; Action closeAsk = null;
            string pendingCur = null; List<BoqRow> pendingModel = null; bool pendingReplace = true;
            // Right-to-left flow puts the first control added on the right: Send, then Make, then
            // Close.
            var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, BackColor = Bg, Margin = new Padding(0, HiDpi.P(10), 0, 0) };
            var go = new PillButton { Text = Loc.T("Make the bill"), Size = new Size(HiDpi.P(170), HiDpi.P(42)), Fill = Ink, TextColor = Cream };
            var close = new PillButton { Text = Loc.T("Close"), Size = new Size(HiDpi.P(100), HiDpi.P(42)), Fill = Bg, TextColor = Ink, Border = LineC, Margin = new Padding(0, 0, HiDpi.P(10), 0) };
            var send = new PillButton { Text = Loc.T("Send to table"), Size = new Size(HiDpi.P(170), HiDpi.P(42)), Fill = Gold, TextColor = Ink, Margin = new Padding(0, 0, HiDpi.P(10), 0), Enabled = false };
            // Restyles the Make button as an outlined button, leaving the gold Send as the filled
            // one.
            go.Fill = Bg; go.TextColor = Ink; go.Border = Gold;
            btns.Controls.Add(send);
            btns.Controls.Add(go);
            btns.Controls.Add(close);
            layout.Controls.Add(btns);
            // The AI's answer is in but not yet sent to the table: closing
            // now would throw the bill away. Ask first.
            closeAsk = () => { if (pending == null || MessageBox.Show(f, Loc.T("The AI bill has not been sent to the table. Close without it?"), "Pelvatra", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { pending = null; f.Close(); } };
            // closeAsk clears pending before closing, so the FormClosing check below lets that
            // close through.
            close.Click += (a, b) => closeAsk();
            f.KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) closeAsk(); };
            // Only user closes with an unsent bill are stopped; the prompt is posted with
            // BeginInvoke so it runs after this closing event has been cancelled and returned.
            f.FormClosing += (o, e) => { if (pending != null && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; f.BeginInvoke(closeAsk); } };
            send.Click += (a, b) =>
            {
                if (pending == null) return;
                // fx is the exchange rate from the reply, read as 0 when missing; a value of 0 or
                // less means no conversion.
                double fx = MiniJson.Num(pending, "fx", 0); string ratesNote = "";
                if (!string.IsNullOrEmpty(pendingCur) && pendingCur != rep.Currency)
                {
                    // Rows marked removed do not count, so a bill whose priced rows are all
                    // removed switches currency without asking.
                    bool existingRates = rep.Pool.Exists(r => r.Rate > 0 && !rep.Removed.Contains(r.Id));
                    // Answering No returns with pending kept, so the user can still close or send
                    // again.
                    if (existingRates && fx <= 0 && MessageBox.Show(f,
                        string.Format(Loc.T("The bill is in {0} and the AI rates are in {1}, but no exchange rate came back. Switch to {1} and keep the existing rates as they are?"), rep.Currency, pendingCur),
                        "Pelvatra", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // Every pool row with a rate is converted, removed ones included, to four
                    // decimals; for example 25 with fx 1.41 becomes 35.25. This runs before Apply,
                    // so the AI rates, already in the new currency, are not converted.
                    if (fx > 0) foreach (BoqRow r in rep.Pool) if (r.Rate > 0) r.Rate = Math.Round(r.Rate * fx, 4);
                    // The exchange rate is shown only when one was used on existing rates, e.g.
                    // "JOD → USD  (1 JOD = 1.41 USD)".
                    ratesNote = rep.Currency + " → " + pendingCur + (fx > 0 && existingRates ? "  (1 " + rep.Currency + " = " + fx.ToString("0.####") + " " + pendingCur + ")" : "");
                    rep.Currency = pendingCur;
                }
                int nAdded, nPriced;
                Apply(rep, pending, pendingModel, pendingReplace, out nAdded, out nPriced);
                // pending is cleared before Close so FormClosing does not ask again.
                changed = true; pending = null;
                if (ratesNote.Length > 0) MessageBox.Show(f, Loc.T("The bill currency changed:") + " " + ratesNote, "Pelvatra");
                f.Close();
            };
            // Guards against a second request while one is running; it is reset only in the
            // callback posted back to the UI thread.
            bool busy = false;
            go.Click += (a, b) =>
            {
                if (busy) return;
                string text = box.Text.Trim();
                // Fewer than 8 characters after trimming counts as no description.
                if (text.Length < 8) { MessageBox.Show(f, Loc.T("Write a few lines about the project first."), "Pelvatra"); return; }
                if (!PelvatraCloud.EnsureAi(f)) return;
                // The description is saved even if the request later fails; write errors are
                // ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); File.WriteAllText(FilePath, text); } catch { }
                SaveSetting("country", country.Text.Trim());
                SaveSetting("city", city.Text.Trim());
                SaveSetting("currency", curCode());
                // Only non-manual (model) rows are sent; each one's index in this list is its
                // "ref", which Review and Apply use to find the row again in the same list.
                var model = rep.Rows.FindAll(r => !r.Manual);
                var rows = new List<object>();
                for (int i = 0; i < model.Count; i++) rows.Add(MiniJson.Obj("ref", i, "bill", model[i].Bill + " " + model[i].BillTitle, "description", model[i].Description, "unit", model[i].Unit, "quantity", Math.Round(model[i].NetQty, 2)));
                var bst = rep.Settings ?? new BoqSettings();
                // The standard index is clamped into the names array: with three names, 7 gives
                // the last and -1 gives the first.
                string std = BoqStandards.Names[Math.Max(0, Math.Min(BoqStandards.Names.Length - 1, bst.Standard))];
                string cur = curCode(), where = (city.Text.Trim().Length > 0 ? city.Text.Trim() + ", " : "") + country.Text.Trim();
                bool repl = replace.Checked;
                busy = true; go.Text = Loc.T("Working..."); go.Fill = Muted; go.Invalidate();
                f.Cursor = Cursors.WaitCursor; send.Enabled = false; send.Invalidate();
                resTitle.Text = Loc.T("Pelvatra AI is reading the description and measuring...");
                result.Text = "";
                DateTime t0 = DateTime.Now;
                var tick = new Timer { Interval = 1000 };
                // The timer only updates the elapsed seconds; once busy is false it stops and
                // disposes itself on its next tick.
                tick.Tick += (o, e2) => { if (!busy) { tick.Stop(); tick.Dispose(); return; } resTitle.Text = Loc.T("Pelvatra AI is measuring every trade at once...") + "  " + ((int)(DateTime.Now - t0).TotalSeconds) + " s"; };
                tick.Start();
                SafeThreads.Make(() =>
                {
                    Dictionary<string, object> bill = null; string err = null; int remaining = -1;
                    // remaining stays -1 unless the call reports a credit count, and the summary
                    // shows credits only when it is 0 or more.
                    try { bill = PelvatraCloud.BoqFromText(text, std, cur, rep.Currency, where, rows, out remaining); }
                    catch (Exception ex) { err = ex.Message; Log.Write("boq ai: " + ex); }
                    // Results go back to the UI thread through BeginInvoke; if the form is already
                    // gone the call throws and the catch drops the result.
                    try { f.BeginInvoke((Action)(() =>
                    {
                        busy = false; go.Text = Loc.T("Make the bill again"); go.Fill = Bg; go.Invalidate();
                        f.Cursor = Cursors.Default;
                        // A failed or empty reply shows the error in the result title and leaves
                        // any earlier pending bill as it was.
                        if (err != null || bill == null) { resTitle.Text = "⚠  " + (err ?? Loc.T("No bill came back.")); return; }
                        // A new reply replaces any earlier unsent one; only the latest is sent.
                        pending = bill; pendingModel = model; pendingCur = cur; pendingReplace = repl;
                        send.Enabled = true; send.Invalidate();
                        int n, priced; double total;
                        string review = Review(bill, model, cur, out n, out priced, out total);
                        resTitle.Text = "✓  " + n + " " + Loc.T("items") + "  ·  " + priced + " " + Loc.T("model items priced") + "  ·  ≈ " + total.ToString("#,##0") + " " + cur + (remaining >= 0 ? "  ·  " + remaining + " " + Loc.T("credits left") : "");
                        result.RightToLeft = rtl(review) ? RightToLeft.Yes : RightToLeft.No;
                        result.Text = review;
                        resTitle.Text += "  ·  " + ((int)(DateTime.Now - t0).TotalSeconds) + " s";
                    })); } catch { }
                }).Start();
            };

            f.Controls.Add(layout);
            f.ShowDialog(owner);
            }
            return changed;
        }

        // What the bill proposes, worded for a person to read back.
        private static string Review(Dictionary<string, object> bill, List<BoqRow> model, string cur, out int added, out int priced, out double total)
        {
            // Counts and total cover both parts of the reply: new items add quantity × rate, and
            // model prices add rate × the model row's net quantity.
            added = 0; priced = 0; total = 0;
            var L = new List<string>();
            string proj = MiniJson.Str(bill, "project", "");
            if (proj.Length > 0) { L.Add(proj); L.Add(""); }
            var items = MiniJson.List(bill, "items");
            foreach (object it in items ?? new List<object>())
            {
                var o = it as Dictionary<string, object>; if (o == null) continue;
                // Negative quantities and rates are shown and totalled as 0, matching what Apply
                // stores.
                double q = Math.Max(0, MiniJson.Num(o, "quantity", 0)), r = Math.Max(0, MiniJson.Num(o, "rate", 0));
                total += q * r; added++;
                string desc = MiniJson.Str(o, "description", "");
                // Descriptions over 90 characters are cut to 88 plus an ellipsis, so the line
                // stays short.
                if (desc.Length > 90) desc = desc.Substring(0, 88) + "…";
                // For example quantity 120 m2 at 12.5 shows "120 m2 × 12.5 = 1,500 JOD".
                L.Add(MiniJson.Str(o, "bill", "") + "  " + desc + "   " + q.ToString("#,##0.##") + " " + MiniJson.Str(o, "unit", "")
                      + " × " + r.ToString("#,##0.##") + " = " + (q * r).ToString("#,##0") + " " + cur);
            }
            var rates = MiniJson.List(bill, "rates");
            foreach (object it in rates ?? new List<object>())
            {
                var o = it as Dictionary<string, object>; if (o == null) continue;
                // A missing ref reads as -1 and refs outside the model list are skipped, as are
                // rates of 0 or less; these rows are not counted as priced.
                int idx = (int)MiniJson.Num(o, "ref", -1);
                double rate = MiniJson.Num(o, "rate", 0);
                if (idx >= 0 && idx < model.Count && rate > 0) { priced++; total += rate * model[idx].NetQty; }
            }
            var notes = MiniJson.List(bill, "assumptions");
            if (notes != null && notes.Count > 0)
            {
                L.Add("");
                L.Add(Loc.T("Assumptions and how the quantities were worked out:"));
                foreach (object n in notes) L.Add("•  " + Convert.ToString(n));
            }
            L.Add("");
            L.Add(Loc.T("Check the items, then press Send to table. Rates marked as estimates are local market guesses; your own prices always win."));
            // Lines are joined with CRLF because the multiline TextBox needs it to break lines.
            return string.Join("\r\n", L.ToArray());
        }

        // Adds the bill's items to the bill's own table: quantities as claimable
        // AI items with their units, rates applied to the model items they measure,
        // everything else carried as AI-sourced manual items with a rate.
        private static string Apply(BoqReport rep, Dictionary<string, object> bill, List<BoqRow> model, bool replace, out int added, out int priced)
        {
            // The added and priced counts mirror Review's counting for the same reply.
            added = 0; priced = 0;
            if (replace)
                foreach (BoqRow r in rep.Pool) if (r.Ai && r.Manual) rep.Removed.Add(r.Id);
            string[] units = { "nr", "m", "m2", "m3", "t", "kg", "item", "sum" };
            var items = MiniJson.List(bill, "items");
            foreach (object it in items ?? new List<object>())
            {
                var o = it as Dictionary<string, object>; if (o == null) continue;
                string kind = MiniJson.Str(o, "kind", "measured");
                // Only "provisional" and "pcsum" pass through as kinds; anything else, including a
                // missing kind, becomes an ordinary measured item with an empty kind.
                BoqRow row = rep.AddManual(kind == "provisional" ? "provisional" : kind == "pcsum" ? "pcsum" : "");
                row.Ai = true;
                // Section and title are set only for rows whose kind is empty; a missing bill goes
                // to "General".
                if (string.IsNullOrEmpty(row.Kind)) { row.Section = MiniJson.Str(o, "bill", "General").Trim(); row.Title = MiniJson.Str(o, "bill_title", "").Trim(); }
                row.Desc = MiniJson.Str(o, "description", "").Trim();
                string un = MiniJson.Str(o, "unit", "nr");
                // Units outside the fixed list become "nr"; for example "m²" or "sqm" is stored as
                // "nr".
                row.Unit = Array.IndexOf(units, un) >= 0 ? un : "nr";
                row.ManualQty = Math.Max(0, MiniJson.Num(o, "quantity", 0));
                row.Rate = Math.Max(0, MiniJson.Num(o, "rate", 0));
                added++;
            }
            var rates = MiniJson.List(bill, "rates");
            foreach (object it in rates ?? new List<object>())
            {
                var o = it as Dictionary<string, object>; if (o == null) continue;
                int idx = (int)MiniJson.Num(o, "ref", -1);
                double rate = MiniJson.Num(o, "rate", 0);
                // The rate is written straight onto the model row in the list built when the
                // request was made, replacing any rate it had.
                if (idx >= 0 && idx < model.Count && rate > 0) { model[idx].Rate = rate; priced++; }
            }
            // Runs once after all rows and rates are in place.
            rep.Rebuild();
            var notes = new List<string>();
            string projName = MiniJson.Str(bill, "project", "");
            if (projName.Length > 0) notes.Add(projName);
            var assumptions = MiniJson.List(bill, "assumptions");
            if (assumptions != null && assumptions.Count > 0)
            {
                notes.Add("");
                notes.Add(Loc.T("Assumptions and how the quantities were worked out:"));
                foreach (object a in assumptions) notes.Add("•  " + Convert.ToString(a));
            }
            notes.Add("");
            notes.Add(Loc.T("Check the items before tender. Rates marked as estimates are market guesses; your own prices always win."));
            // Builds the same project and assumptions text as Review, closing with a tender
            // reminder instead of the send instruction.
            return string.Join("\r\n", notes.ToArray());
        }

        /// <summary>
        /// The first line starting with the key and "=" wins; the "=" stops a key like "city" from
        /// matching a different key that begins with it. Missing files, missing keys and read
        /// errors all give "".
        /// </summary>
        private static string Settings(string key)
        {
            try
            {
                if (File.Exists(SettingsPath))
                    foreach (string l in File.ReadAllLines(SettingsPath))
                        if (l.StartsWith(key + "=")) return l.Substring(key.Length + 1);
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Rewrites the whole file: the old line for the key and any line without "=" are dropped,
        /// and the new value goes at the end.
        /// </summary>
        private static void SaveSetting(string key, string v)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                var all = new List<string>();
                if (File.Exists(SettingsPath))
                    foreach (string l in File.ReadAllLines(SettingsPath))
                        if (!l.StartsWith(key + "=") && l.Contains("=")) all.Add(l);
                // Line breaks in the value become spaces so it stays on one key=value line.
                all.Add(key + "=" + (v ?? "").Replace("\n", " ").Replace("\r", " "));
                File.WriteAllLines(SettingsPath, all.ToArray());
            }
            catch { }
        }
    }
}
