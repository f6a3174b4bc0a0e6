/*
 * Tests of LivePreview.Run, MiniJson and SettingsStore against the document that TestHost.Starter
 * opens. The collection attribute keeps these tests from running in parallel with the others in
 * "Pelvatra start-up", and the constructor calls Sandbox before each test. The preview test drives
 * a DialogBase through successive showings and watches element ids to see what stays in the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>The shared pieces the tools stand on: the live preview, MiniJson and SettingsStore.</summary>
    [Collection("Pelvatra start-up")]
    public class SharedTests
    {
        public SharedTests() { StartupTests.Sandbox(); }

        /// <summary>
        /// Ids are taken as longs through RevitCompat.Value, so comparing sets shows exactly which
        /// elements were added or removed.
        /// </summary>
        private static HashSet<long> Ids(Document doc) { return new HashSet<long>(TestHost.All(doc).Select(e => RevitCompat.Value(e.Id))); }

        /// <summary>Runs a plain DialogBase window through LivePreview.Run, answering each showing in turn.</summary>
        private static Result Run(UIDocument uidoc, Action build, Action whileShown, params DialogResult[] answers)
        {
            using (var dlg = new DialogBase("Live preview", "", "OK"))
            {
                int shown = 0;
                // VisibleChanged fires on hiding as well, so only showings are counted.
                dlg.VisibleChanged += (s, e) =>
                {
                    if (!dlg.Visible) return;
                    // Each showing captures its own index, so answers[i] pairs the first answer
                    // with the first showing. A showing beyond the answers throws
                    // IndexOutOfRangeException.
                    int i = shown++;
                    // BeginInvoke queues the answer until the modal loop is running, where setting
                    // DialogResult closes the window. whileShown is skipped on the first showing,
                    // before any preview exists.
                    dlg.BeginInvoke(new Action(() => { if (i > 0) whileShown(); dlg.DialogResult = answers[i]; }));
                };
                // The signature function always returns "same", so the window reads as unchanged
                // between the preview and OK.
                return LivePreview.Run(uidoc, dlg, "Pelvatra - shared test", () => "same", build);
            }
        }

        [Fact]
        public void LivePreviewBuildsOnPreviewKeepsOnOkAndLeavesTheDocumentOnCancel()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            HashSet<long> before = Ids(doc);
            int builds = 0;
            Action build = () =>
            {
                builds++;
                // Each build adds one level at elevation 40 in its own transaction, so a build is
                // visible as one extra id.
                using (var t = new Transaction(doc, "level")) { t.Start(); Level.Create(doc, 40); t.Commit(); }
            };
            int during = 0;
            Action look = () => during = Ids(doc).Count;

            // Preview, then Cancel: the preview stood in the model while the window showed, and is gone.
            Assert.Equal(Result.Cancelled, Run(uidoc, build, look, DialogResult.Retry, DialogResult.Cancel));
            // The look taken during the second showing saw exactly one element more: the preview.
            Assert.Equal(before.Count + 1, during);
            // After Cancel, the id set matches the original, so the preview was removed.
            Assert.True(Ids(doc).SetEquals(before));

            // Preview, then OK on the unchanged window: the preview is kept as the build, not built again.
            builds = 0;
            Assert.Equal(Result.Succeeded, Run(uidoc, build, look, DialogResult.Retry, DialogResult.OK));
            // One build in all, because OK on the unchanged window kept the preview instead of
            // building again.
            Assert.Equal(1, builds);
            Assert.Equal(before.Count + 1, Ids(doc).Count);
            // The original elements remain, and the single extra one is the kept preview.
            Assert.True(before.IsSubsetOf(Ids(doc)));
        }

        [Fact]
        public void MiniJsonRoundTripsWithInvariantNumbersEscapesAndUnicodeAndRejectsBrokenText()
        {
            CultureInfo was = Thread.CurrentThread.CurrentCulture;
            // German culture writes decimals with a comma, so a culture-sensitive writer would
            // give "1234,5" and fail the check below.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Covers a quote, a backslash, a slash, a newline, a tab, the control character
                // U+0001, an accented letter, a CJK character and a character outside the BMP,
                // which needs a surrogate pair.
                string s = "q\"b\\s/n\nt\tc\u0001 é 漢 😀";
                var o = MiniJson.Obj("n", 1234.5, "tiny", -1e-7, "s", s,
                    "l", new List<object> { 2.0, true, false, null, MiniJson.Obj("in", new List<object> { "x" }) });
                string text = MiniJson.Write(o);
                Assert.Contains("1234.5", text);
                Assert.Contains("\\u0001", text);
                var back = (Dictionary<string, object>)MiniJson.Parse(text);
                // Writing the parsed result again gives the same text, so parse and write agree on
                // every value kind used.
                Assert.Equal(text, MiniJson.Write(back));
                Assert.Equal(1234.5, MiniJson.Num(back, "n"));
                Assert.Equal(-1e-7, MiniJson.Num(back, "tiny"));
                Assert.Equal(s, MiniJson.Str(back, "s"));
                // Index 4 of "l" is the nested object; before it come 2.0, true, false and null.
                var inner = (Dictionary<string, object>)MiniJson.List(back, "l")[4];
                Assert.Equal("x", MiniJson.List(inner, "in")[0]);
                Assert.Equal("é😀", MiniJson.Parse(" \"\\u00e9\\ud83d\\ude00\" "));

                foreach (string bad in new[] { "", "{\"a\":1", "[1,]", "{\"a\" 1}", "{'a':1}", "\"\\x\"", "\"open", "\"\\u12\"", "tru", "1 2", "1.2.3" })
                    Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
            }
            finally { Thread.CurrentThread.CurrentCulture = was; }
        }

        [Fact]
        public void SettingsStoreWritesAToolsSettingsOnTheElementAndReadsThemBack()
        {
            Document doc = TestHost.Starter().Document;
            Wall wall = TestHost.First<Wall>(doc);
            // The values test the round trip: a double with many digits, a material holding ; = %
            // and non-ASCII characters, and a list of point arrays.
            var p = new FacadeParameters
            {
                Type = FacadeType.PerforatedScreen, Stagger = true, MaxRotation = 12.345678901234,
                Material = "Brick; a=b % é 漢", MorePoints = new List<double[]> { new[] { 1.5, -2.25 } }
            };
            using (var t = new Transaction(doc, "store"))
            {
                t.Start();
                // Save writes to the wall, so it runs inside a started transaction.
                SettingsStore.Save(wall, new PelvatraRecord { Kind = "Facade", Settings = SettingsStore.Serialize(p), WallId = wall.Id.ToString() });
                t.Commit();
            }

            // The element is fetched again by id, so the settings are read back from the document.
            PelvatraRecord rec = SettingsStore.Load(doc.GetElement(wall.Id));
            Assert.Equal("Facade", rec.Kind);
            // A record saved without a Sig reads back as an empty string, not null.
            Assert.Equal("", rec.Sig);
            FacadeParameters back = SettingsStore.Deserialize(rec.Settings);
            Assert.Equal(p.Material, back.Material);
            Assert.Equal(p.MaxRotation, back.MaxRotation);
            Assert.Equal(p.MorePoints[0], back.MorePoints[0]);
            // Serializing the read-back parameters gives the same text, so no field is lost or
            // rounded.
            Assert.Equal(SettingsStore.Serialize(p), SettingsStore.Serialize(back));
            // A legacy JSON record, or none at all, reads as no settings.
            Assert.Null(SettingsStore.Deserialize("{\"Type\":1}"));
            // A level that was never given a record loads as null.
            Assert.Null(SettingsStore.Load(TestHost.First<Level>(doc)));
        }
    }
}
