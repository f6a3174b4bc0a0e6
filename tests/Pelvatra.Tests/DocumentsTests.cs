/*
 * Tests the bill of quantities (B.O.Q), automatic dimensions and the Diagram View against the
 * starter model and hand-built reports. Each test instance points XDG_CONFIG_HOME at its own temp
 * folder in the constructor and restores the old value in Dispose; since that variable is shared
 * by the whole process, the collection turns off parallel runs. AnswerMessages runs a background
 * thread that dismisses message boxes for as long as its flag stays true; callers clear the flag
 * and join the thread in a finally block. The B.O.Q tests check the collected rows, the XLSX and
 * PDF files, the add-on arithmetic, the rates file and the grouping by standard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace Pelvatra.Tests
{
    // These tests point AppData (XDG_CONFIG_HOME) at a temp folder: they run alone, after the others.
    [CollectionDefinition("Documents", DisableParallelization = true)]
    public class DocumentsCollection { }

    /// <summary>B.O.Q, Auto Dimensions and Diagram View, behind their gates.</summary>
    [Collection("Documents")]
    public class DocumentsTests : IDisposable
    {
        // The settings, rates, style and palette files go to AppData, which Mono takes from XDG_CONFIG_HOME.
        readonly string home = Path.Combine(Path.GetTempPath(), "pelvatra-docs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous value is saved before it is replaced, so Dispose can put it back; if it was
        /// null, restoring null removes the variable.
        /// </summary>
        readonly string oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public DocumentsTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            // A failed delete is ignored so that cleanup never fails a test.
            try { Directory.Delete(home, true); } catch { }
        }

        // Answers every message box that shows while the run lasts (OK / No).
        static Thread AnswerMessages(Func<bool> running, DialogResult answer = DialogResult.No)
        {
            // Every 100 ms, looks for a visible message-box form that has a handle and sets its
            // DialogResult on the form's own thread through Invoke, which closes a modal box with
            // the given answer.
            var th = new Thread(() =>
            {
                while (running())
                {
                    Form f = null;
                    // Reading OpenForms from this thread can throw while forms open or close; such
                    // a pass is skipped and tried again on the next loop.
                    try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains("MessageBox") && x.Visible && x.IsHandleCreated); } catch { }
                    if (f != null) { try { f.Invoke(new Action(() => f.DialogResult = answer)); } catch { } }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true };
            th.Start();
            return th;
        }

        static Button Find(Control c, string text)
        {
            // Depth-first search for the first Button whose text matches exactly; returns null
            // when there is none.
            if (c is Button && c.Text == text) return (Button)c;
            foreach (Control k in c.Controls) { var b = Find(k, text); if (b != null) return b; }
            return null;
        }

        static List<Dimension> Dims(Document doc, View v)
        {
            // Only dimensions owned by the given view count, so plan and section strings are kept
            // apart.
            return TestHost.All(doc).OfType<Dimension>().Where(d => d.OwnerViewId == v.Id).ToList();
        }

        [Fact]
        public void Boq_ListsTheStarter_AndWritesXlsxAndPdf()
        {
            var doc = TestHost.Starter().Document;
            var rep = BoqService.Collect(doc);
            // Creating and disposing the dialog is enough for it to apply the rates and group the
            // bill; nothing is shown.
            using (new BoqDialog(rep, false)) { }     // the window takes the rates and groups the bill
            var walls = rep.Pool.Single(r => r.Section == "Walls");
            var floor = rep.Pool.Single(r => r.Section == "Floors");
            Assert.Equal(4, walls.Count);
            Assert.Equal("m2", walls.Unit);
            Assert.True(walls.Area > 100 && floor.Area > 100 && floor.Volume > 10);
            Assert.Single(rep.Rooms);
            Assert.True(rep.Rooms[0].Area > 100);
            // Setting a rate and a currency here is what the XLSX check below reads back as the
            // rate 25 and "Amount (EUR)".
            walls.Rate = 25; rep.Currency = "EUR";
            Assert.Contains(walls, rep.Rows);

            string xlsx = Path.Combine(home, "boq.xlsx"), pdf = Path.Combine(home, "boq.pdf");
            BoqExport.Xlsx(rep, xlsx);
            using (var zip = ZipFile.OpenRead(xlsx))
            {
                Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
                // the bill's sheet follows the summary
                string sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet2.xml").Open()).ReadToEnd();
                Assert.Contains("Amount (EUR)", sheet);
                // the walls' row: its net quantity, its rate and the amount's formula
                var row = System.Xml.Linq.XDocument.Parse(sheet).Descendants().Where(e => e.Name.LocalName == "row")
                    .Single(r => r.Value.Contains(walls.Description));
                // Cells are keyed by column letter, with the row digits stripped from the
                // reference, e.g. "D12" becomes "D".
                var cells = row.Elements().ToDictionary(c => Regex.Replace((string)c.Attribute("r"), @"\d", ""), c => c.Value);
                // Column D holds the walls' net quantity to three decimals, G the rate, and H the
                // amount, whose text refers to column F.
                Assert.Equal(Math.Round(walls.NetQty, 3), double.Parse(cells["D"], System.Globalization.CultureInfo.InvariantCulture), 6);
                Assert.Equal("25", cells["G"]);
                Assert.Contains("F", cells["H"]);
            }

            BoqPdf.Export(rep, pdf);
            // Latin-1 maps each byte to one character, so string indexes equal the byte offsets
            // that startxref and the cross-reference table give.
            string raw = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-", raw);
            Assert.EndsWith("%%EOF", raw.TrimEnd());
            // every object the cross-reference table lists starts where it says
            int at = int.Parse(Regex.Match(raw, @"startxref\s+(\d+)").Groups[1].Value);
            var xref = raw.Substring(at);
            Assert.StartsWith("xref", xref);
            var offsets = Regex.Matches(xref, @"(\d{10}) 00000 n").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            Assert.NotEmpty(offsets);
            // The n-th in-use entry must point at the text "n 0 obj", so objects are expected to
            // be numbered 1, 2, 3 … in table order.
            for (int i = 0; i < offsets.Count; i++) Assert.StartsWith((i + 1) + " 0 obj", raw.Substring(offsets[i]));
            // The page tree must list at least one kid and give a count from 1 to 9.
            Assert.Matches(@"/Type /Pages /Kids \[[^\]]+\] /Count [1-9]", raw);
        }

        [Fact]
        public void Boq_TotalsCompoundAddOns_AndSumsCarryNone()
        {
            var rep = new BoqReport();
            // 10 m2 with 5% waste gives 10.5 m2, and at a rate of 100 the measured work is 1050.
            rep.Rows.Add(new BoqRow { Bill = "03", Unit = "m2", Area = 10, Waste = 5, Rate = 100 });   // 10.5 m2
            rep.Rows.Add(new BoqRow { Bill = "PS", Manual = true, ManualQty = 1, Rate = 200 });
            // The add-ons compound on the measured work only: prelims 10% of 1050 = 105,
            // contingency 5% of 1155 = 57.75, overheads 10% of 1212.75 = 121.275; the 200 in sums
            // carries none of them, so the subtotal is 1334.025 + 200 = 1534.025 and tax adds 10%
            // on top.
            var t = BoqTotals.Of(rep, new BoqSettings { Prelims = 10, Contingency = 5, Overheads = 10, Tax = 10 });
            Assert.Equal(1050, t.Measured, 6);
            Assert.Equal(200, t.Sums, 6);
            Assert.Equal(105, t.Prelims, 6);
            Assert.Equal(57.75, t.Contingency, 6);
            Assert.Equal(121.275, t.Overheads, 6);
            Assert.Equal(1534.025, t.Subtotal, 6);
            Assert.Equal(1534.025 * 1.1, t.Grand, 6);
            // Two bills, "03" and "PS", one for each row.
            Assert.Equal(2, t.Bills.Count);
        }

        [Fact]
        public void Boq_RoomFinishesSumEveryRoom()
        {
            var rep = new BoqReport { FromModel = true };
            rep.Rooms.Add(new BoqRoomRow { Area = 20, Perimeter = 18, Height = 3 });
            rep.Rooms.Add(new BoqRoomRow { Area = 30, Perimeter = 22, Height = 3 });
            // Rebuild makes the rows from the rooms; the floor finish is the sum of both room
            // areas, 20 + 30 = 50.
            rep.Rebuild();
            Assert.Equal(50, rep.Rows.Single(r => r.Kind == "floorfinish").NetQty, 6);
        }

        [Fact]
        public void Boq_RatesFileReadFailsOnce_KeepsItsRates()
        {
            // a new session: the rates are read from this test's file
            var cache = typeof(BoqRates).GetField("cache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            cache.SetValue(null, null);
            try
            {
                string file = Path.Combine(home, "Pelvatra", "boq-rates.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "|Walls|Old wall|W1|m2\t25\n");
                var row = new BoqRow { Section = "Floors", Family = "New floor", Type = "F1", Unit = "m2" };
                // another program holds the file while the window opens
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    BoqRates.Apply(new[] { row });
                row.Rate = 40;
                // Remember runs after the failed read; the old Walls line must survive next to the
                // new Floors line, so the failed read did not replace the file's existing rates.
                BoqRates.Remember(new[] { row });
                string kept = File.ReadAllText(file);
                Assert.Contains("|Walls|Old wall|W1|m2\t25", kept);
                Assert.Contains("|Floors|New floor|F1|m2\t40", kept);
            }
            finally { cache.SetValue(null, null); }
        }

        [Fact]
        public void Boq_StandardGroupsTheBills()
        {
            var rep = BoqService.Collect(TestHost.Starter().Document);
            using (new BoqDialog(rep, false)) { }
            var bills = new Dictionary<int, string[]>();
            foreach (int std in new[] { 0, 1, 2 })
            {
                // Each standard (0, 1, 2) is applied and the rows rebuilt, then the first walls
                // row's bill must equal the code Classify gives it.
                rep.Settings.Standard = std; rep.Rebuild();
                var walls = rep.Rows.First(r => r.Section == "Walls");
                string code, title; BoqStandards.Classify(std, walls, out code, out title);
                Assert.Equal(code, walls.Bill);
                // Distinct keeps the order of first appearance, so this lists the bills in the
                // order the rows come.
                bills[std] = rep.Rows.Select(r => r.Bill).Distinct().ToArray();
                // rows of one bill stand together, in the standard's order
                var keys = bills[std].Select(b => BoqStandards.OrderKey(std, b)).ToList();
                // The bills' order keys must already be sorted ordinally, so each bill's rows
                // stand together in the standard's order.
                Assert.Equal(keys.OrderBy(k => k, StringComparer.Ordinal), keys);
            }
            Assert.Contains("Walls", bills[0]);
            Assert.DoesNotContain("Walls", bills[1]);
            // Standard 0 has a bill named "Walls", standard 1 does not, and standards 1 and 2
            // group the rows into different bills.
            Assert.NotEqual(bills[1], bills[2]);
        }

        [Fact]
        public void Boq_TrialExportsOnlyItsPdf_CountedByTheCloud()
        {
            Assert.True(TrialQuota.Limited);
            // A trial allows one B.O.Q export.
            Assert.Equal(1, TrialQuota.Left("boq"));
            bool running = true;
            // Any message box shown by the refusals is answered No by the background thread, so
            // the calls do not wait on a window.
            var th = AnswerMessages(() => running);
            try
            {
                Assert.False(TrialQuota.MayExportBoq(null, "xlsx"));   // Excel comes with a plan
                // Without a cloud connection the PDF export is refused too, since the cloud cannot
                // count it.
                Assert.False(TrialQuota.MayExportBoq(null, "pdf"));    // offline: the cloud cannot count it
            }
            finally { running = false; th.Join(); }
        }

        [Fact]
        public void Dims_PlanStrings_AndEditRebuildsThem()
        {
            var ui = TestHost.Starter(); var doc = ui.Document; var plan = ui.ActiveView;
            string message = null; bool running = true;
            var th = AnswerMessages(() => running, DialogResult.OK);
            try
            {
                TestHost.OnShown<DimDialog>(f => TestHost.Close(f, DialogResult.OK));
                // With no stored parameters the command opens its window, which is closed with OK,
                // and builds strings with the default settings.
                Assert.Equal(Result.Succeeded, DimCommand.Run(ui, null, null, ref message));
                var first = Dims(doc, plan);
                Assert.NotEmpty(first);
                // Each new dimension carries a settings record of kind "Dims" holding its
                // DimParameters.
                var rec = SettingsStore.Load(first[0]);
                Assert.Equal("Dims", rec.Kind);

                // Edit: the stored settings come back, changed in the window (all four sides)
                var dp = SettingsStore.Deserialize<DimParameters>(rec.Settings);
                // The defaults dimension the bottom and left sides but not the top.
                Assert.True(dp.Bottom && dp.Left && !dp.Top);
                // Group is set to the wall id from the record, and top and right are switched on,
                // so the edit asks for all four sides.
                dp.Group = rec.WallId; dp.Top = true; dp.Right = true;
                TestHost.OnShown<DimDialog>(f => TestHost.Close(f, DialogResult.OK));
                Assert.Equal(Result.Succeeded, DimCommand.Run(ui, dp, "Edit dimensions", ref message));
                var second = Dims(doc, plan);
                Assert.True(second.Count > first.Count);
                // The edit deletes the first strings and makes new ones, so no earlier id is left
                // and there are more strings than before.
                Assert.DoesNotContain(second, d => first.Any(x => x.Id == d.Id));
                Assert.All(second, d => Assert.True(SettingsStore.Deserialize<DimParameters>(SettingsStore.Load(d).Settings).Top));
            }
            finally { running = false; th.Join(); }
        }

        [Fact]
        public void DimsView_EditReopensASectionsStringsWithTheirSettings()
        {
            var ui = TestHost.Starter(); var doc = ui.Document;
            ViewSection sec;
            using (var t = new Transaction(doc, "section"))
            {
                // Across the starter building, looking north.
                t.Start();
                Transform tr = Transform.Identity;
                // The section's X runs east, its Y up, and its Z points south toward the viewer,
                // so the view looks north across the building from (20,15,0).
                tr.Origin = new XYZ(20, 15, 0); tr.BasisX = XYZ.BasisX; tr.BasisY = XYZ.BasisZ; tr.BasisZ = XYZ.BasisY.Negate();
                var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.Section);
                sec = ViewSection.CreateSection(doc, type.Id, new BoundingBoxXYZ { Transform = tr, Min = new XYZ(-25, -2, -20), Max = new XYZ(25, 30, 20) });
                t.Commit();
            }
            // The window's private Accept is called by reflection; OK is set only when it returns
            // true, as if the user had confirmed valid input.
            var accept = typeof(DimViewsWindow).GetMethod("Accept", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Action<DimViewsWindow> go = f => { if ((bool)accept.Invoke(f, null)) f.DialogResult = DialogResult.OK; };
            string message = null; bool running = true;
            var th = AnswerMessages(() => running, DialogResult.OK);
            try
            {
                // The section's strings, made from the window with settings of its own.
                string made = SettingsStore.Serialize(new DimViewOptions { Side = "Both", Spots = false });
                TestHost.OnShown(go);
                Assert.Equal(Result.Succeeded, DimCommand.EditView(ui, sec.UniqueId, made));
                var first = DimViewService.Previous(doc, sec);
                Assert.NotEmpty(first);
                var rec = SettingsStore.Load(first[0]);
                Assert.Equal("Both", SettingsStore.Deserialize<DimViewOptions>(rec.Settings).Side);

                // Edit (behind its gate) on one string: the window reopens with the stored settings and replaces them.
                TestHost.OnShown(go);
                // Reopen takes the first string's record, opens the window with its stored
                // settings and rebuilds the section's strings.
                Assert.Equal(Result.Succeeded, EditFacadeCommand.Reopen(ui, first[0], rec, ref message));
                var second = DimViewService.Previous(doc, sec);
                Assert.NotEmpty(second);
                Assert.DoesNotContain(second, d => first.Any(x => x.Id == d.Id));
                // The replacement strings store the same settings text that was reopened.
                Assert.Equal(rec.Settings, SettingsStore.Load(second[0]).Settings);
            }
            finally { running = false; th.Join(); }
        }

        [Fact]
        public void Dims_OpeningsAndGridsInTheOutsideStrings()
        {
            var ui = TestHost.Starter();
            // Reads the plan's scene and then adds references by hand; the rows are worked out
            // from the scene alone.
            var sc = DimService.Read(ui.Document, ui.ActiveView, null).Scene;
            // a window in the bottom wall (jambs at 3 and 4, centre 3.5) and two grids along it
            sc.Refs.Add(new DimRef { Axis = 0, C = 3, Kind = "OpenL", Wall = 0 });
            sc.Refs.Add(new DimRef { Axis = 0, C = 4, Kind = "OpenR", Wall = 0 });
            sc.Refs.Add(new DimRef { Axis = 0, C = 3.5, Kind = "OpenC", Wall = 0 });
            sc.Refs.Add(new DimRef { Axis = 0, C = 2, Kind = "Grid" });
            sc.Refs.Add(new DimRef { Axis = 0, C = 8, Kind = "Grid" });
            Func<DimOpenings, List<double>> openings = mode =>
            {
                // Finds the "Openings" row on axis 0 for the given mode and returns its opening
                // references' positions in order, or an empty list when there is no such row.
                var row = DimModel.Rows(sc, new DimParameters { Openings = mode }).FirstOrDefault(r => r.Name == "Openings" && r.Axis == 0);
                return row == null ? new List<double>() : row.Refs.Where(f => f.Kind.StartsWith("Open")).Select(f => f.C).OrderBy(c => c).ToList();
            };
            Assert.Equal(new[] { 3.0, 4.0 }, openings(DimOpenings.Edges));
            Assert.Equal(new[] { 3.5 }, openings(DimOpenings.Centres));
            // Edges gives the jambs 3 and 4, Centres only 3.5, and None leaves no opening
            // references.
            Assert.Empty(openings(DimOpenings.None));

            var rows = DimModel.Rows(sc, new DimParameters());
            var grids = rows.Single(r => r.Name == "Grids" && r.Axis == 0);
            Assert.Equal(new[] { 2.0, 8.0 }, grids.Refs.Select(f => f.C).OrderBy(c => c));
            Assert.DoesNotContain(rows, r => r.Name == "Grids" && r.Axis == 1);     // one grid line makes no string
            // With RowGrids off, no grid string is made on either axis.
            Assert.DoesNotContain(DimModel.Rows(sc, new DimParameters { RowGrids = false }), r => r.Name == "Grids");
        }

        [Fact]
        public void Dims_SectionHeightsRunThroughItsLevels()
        {
            var ui = TestHost.Starter(); var doc = ui.Document;
            ViewSection sec;
            using (var t = new Transaction(doc, "section"))
            {
                t.Start();
                var vft = TestHost.All(doc).OfType<ViewFamilyType>().First(x => x.Name == "Section");
                var box = new BoundingBoxXYZ { Min = new XYZ(-25, -5, -5), Max = new XYZ(25, 40, 5) };
                // The box origin at (20,-5,0), with Z pointing south, places the section just
                // south of the building, looking north.
                var tr = Transform.Identity; tr.Origin = new XYZ(20, -5, 0);
                tr.BasisX = XYZ.BasisX; tr.BasisY = XYZ.BasisZ; tr.BasisZ = XYZ.BasisY.Negate();
                box.Transform = tr;
                sec = ViewSection.CreateSection(doc, vft.Id, box);
                t.Commit();
            }
            Assert.True(DimViewService.IsSectionOrElevation(sec));
            string note; int n;
            // Build returns the number of strings made, with a note explaining when none are,
            // shown if the assertion fails.
            using (var t = new Transaction(doc, "dims")) { t.Start(); n = DimViewService.Build(doc, sec, new DimViewOptions(), out note); t.Commit(); }
            Assert.True(n > 0, note);
            var lv = TestHost.All(doc).OfType<Level>().Select(l => l.Elevation).OrderBy(z => z).ToList();
            var made = Dims(doc, sec);
            // a height string measures from Level 1 to Level 2
            Func<Dimension, IEnumerable<double>> values = d => d.NumberOfSegments > 0
                ? d.Segments.Cast<DimensionSegment>().Select(x => x.Value.Value) : new[] { d.Value.Value };
            // Looks for a vertical string (its direction almost all Z) with a segment, or whole
            // value, equal to the height from the lowest level to the next.
            Assert.Contains(made, d => Math.Abs(((Line)d.Curve).Direction.Z) > 0.99
                && values(d).Any(x => Math.Abs(x - (lv[1] - lv[0])) < 1e-6));
            // Previous finds exactly the strings Build made in this section.
            Assert.Equal(made.Count, DimViewService.Previous(doc, sec).Count);
        }

        [Fact]
        public void Diagram_ColoursACopyOfThe3DView()
        {
            var ui = TestHost.Starter(); var doc = ui.Document;
            var v3 = TestHost.All(doc).OfType<View3D>().First();
            ui.ActiveView = v3;
            bool running = true;
            // Message boxes raised by the command are answered OK, and the Done button closes the
            // diagram window.
            var th = AnswerMessages(() => running, DialogResult.OK);
            try
            {
                TestHost.OnShown<DiagramWindow>(f => Find(f, "Done").PerformClick());
                Assert.Equal(Result.Succeeded, DiagramViewCommand.Run(ui));
            }
            finally { running = false; th.Join(); }
            // The command makes exactly one new 3D view, a copy of v3, named after it and made the
            // active view.
            var copy = TestHost.All(doc).OfType<View3D>().Single(x => x.Id != v3.Id);
            Assert.Equal("Pelvatra Diagram - " + v3.Name, copy.Name);
            Assert.Equal(copy.Id, ui.ActiveView.Id);
            Assert.Equal(DiagramViewCommand.Kind, SettingsStore.Load(copy).Kind);
            // The copy's settings record marks it as a diagram, and its display style differs from
            // the original's.
            Assert.NotEqual(v3.DisplayStyle, copy.DisplayStyle);
        }
    }
}
