/*
 * Each test builds on a fresh starter project from TestHost and arranges every answer before
 * calling the command: point or element picks, a handler for the dialog when it is shown, and a
 * background thread that closes message boxes. The command then builds, and Made finds what was
 * built by reading each element's stored record kind. Edit runs reuse those stored settings, and
 * the tests check that a new element with a new id replaced the old one. The last two tests call
 * only the model code, with no document or windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;
using Form = System.Windows.Forms.Form;

namespace Pelvatra.Tests
{
    /// <summary>Concept: Mass, Sketch, Roof and Free-form, run behind the cloud gate as the commands and Edit join them.</summary>
    public class MassTests
    {
        static MassTests()
        {
            // Settings the add-in keeps per user go to a temp folder, never the real profile.
            string home = Path.Combine(Path.GetTempPath(), "pelvatra-mass-tests");
            // The folder name is fixed, so runs reuse the same folder; creating it first ensures
            // it exists before the add-in writes its settings there.
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        /// <summary>Answers every message box the run shows with OK (Mono's message box is a form).</summary>
        static void AnswerMessages(List<string> seen)
        {
            // The generation is captured so the loop ends once TestHost moves to another
            // generation, or after 60 seconds at most; as a background thread it never keeps the
            // process alive.
            int gen = TestHost.Generation;
            var th = new Thread(() =>
            {
                var end = DateTime.UtcNow.AddSeconds(60);
                while (DateTime.UtcNow < end && gen == TestHost.Generation)
                {
                    Form f = null;
                    // OpenForms is read from a thread other than the UI thread and can throw while
                    // forms open or close; such a poll is skipped and retried 50 ms later.
                    try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm" && x.Visible && x.IsHandleCreated); } catch { }
                    // The first control's text is recorded, falling back to the title; Close is
                    // sent with BeginInvoke to the form's own thread, and the 300 ms pause keeps
                    // the closing box from being recorded twice.
                    if (f != null) { lock (seen) seen.Add(f.Controls.Cast<Control>().Select(c => c.Text).FirstOrDefault() ?? f.Text); f.BeginInvoke(new Action(() => f.Close())); Thread.Sleep(300); }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true };
            th.Start();
        }

        static List<Element> Made(Document doc, string kind)
        {
            // Elements with no record (Load returns null) are left out, so only this add-in's own
            // pieces of the given kind count.
            return TestHost.All(doc).Where(e => { var r = SettingsStore.Load(e); return r != null && r.Kind == kind; }).ToList();
        }

        [Fact]
        public void MassBuildsOneElementAndEditOnItsSkinReopensIt()
        {
            var uidoc = TestHost.Starter();
            var doc = uidoc.Document;
            // No elements are picked, and the base point (10, 20, 0) is taken; that 10 comes back
            // as BaseX below.
            TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(10, 20, 0));
            AnswerMessages(new List<string>());
            // The handler must be in place before Run, because Run shows the window modally and
            // waits for it to close.
            TestHost.OnShown<MassFormDialog>(TestHost.Ok);
            string msg = null;
            Assert.Equal(Result.Succeeded, MassFormCommand.Run(uidoc, new MassFormParameters { Skin = MassSkin.Mullions }, null, null, ref msg));
            var first = Assert.Single(Made(doc, MassFormService.Kind));
            var mp = SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Load(first).Settings);
            Assert.Equal(10, mp.BaseX, 6);

            // Edit (behind its gate) on the mass's skin: the skin's record leads to its mass, whose stored
            // settings reopen the window; the height changed there rebuilds the mass and its skin.
            var skin = Assert.Single(Made(doc, "MassFormSkin"));
            // Reflection reaches the private height field nH and sets it to 80 before OK; the
            // stored Height of 80 checked below comes from this.
            TestHost.OnShown<MassFormDialog>(d => { ((NumericUpDown)typeof(MassFormDialog).GetField("nH", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d)).Value = 80; TestHost.Ok(d); });
            Assert.Equal(Result.Succeeded, EditFacadeCommand.Reopen(uidoc, skin, SettingsStore.Load(skin), ref msg));
            var again = Assert.Single(Made(doc, MassFormService.Kind));
            Assert.NotEqual(first.Id, again.Id);
            Assert.Equal(80, SettingsStore.Deserialize<MassFormParameters>(SettingsStore.Load(again).Settings).Height, 6);
            // The new skin's record names the new mass's UniqueId, so the skin follows the rebuilt
            // mass rather than the deleted one.
            Assert.Equal(again.UniqueId, SettingsStore.Load(Assert.Single(Made(doc, "MassFormSkin"))).WallId);
        }

        [Fact]
        public void SketchBuildsAndEditReplacesIt()
        {
            var uidoc = TestHost.Starter();
            var doc = uidoc.Document;
            TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(5, 6, 0));
            AnswerMessages(new List<string>());
            var p = new SketchParameters();
            // A closed 10 by 8 rectangle with its height set to 12; the picked point (5, 6, 0)
            // becomes its base, so BaseX is 5.
            p.Shapes.Add(SketchShape.FromPoints(SketchKind.Polygon, new List<Pt2> { new Pt2(0, 0), new Pt2(10, 0), new Pt2(10, 8), new Pt2(0, 8) }, true));
            p.Shapes[0].Height = 12;
            TestHost.OnShown<SketchDialog>(TestHost.Ok);
            string msg = null;
            Assert.Equal(Result.Succeeded, SketchCommand.Run(uidoc, p, null, null, ref msg));
            var first = Assert.Single(Made(doc, SketchService.Kind));
            var sk = SettingsStore.Deserialize<SketchParameters>(SettingsStore.Load(first).Settings);
            Assert.Single(sk.Shapes);
            Assert.Equal(5, sk.BaseX, 6);
            TestHost.OnShown<SketchDialog>(TestHost.Ok);
            // Passing the existing element and a title makes Run replace that element instead of
            // adding a second one, which is why exactly one sketch remains.
            Assert.Equal(Result.Succeeded, SketchCommand.Run(uidoc, sk, first, "Edit sketch", ref msg));
            Assert.NotEqual(first.Id, Assert.Single(Made(doc, SketchService.Kind)).Id);
        }

        [Fact]
        public void RoofOnTheStarterWallsBuildsAndEditReplacesIt()
        {
            var uidoc = TestHost.Starter();
            var doc = uidoc.Document;
            // The pick returns every wall of the starter project; the stored roof then lists four
            // wall ids.
            TestHost.AnswerPicks(uidoc, TestHost.All(doc).OfType<Wall>().ToList());
            AnswerMessages(new List<string>());
            // A fresh roof has no walls yet: "Select the walls" closes the window, the walls are picked, then it builds.
            TestHost.OnShown<RoofDialog>(f => ((Action)typeof(DialogBase).GetField("selPrimaryAction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f))());
            string msg = null;
            Assert.Equal(Result.Succeeded, RoofCommand.Run(uidoc, new RoofParameters(), null, null, ref msg));
            var first = Assert.Single(Made(doc, RoofService.Kind));
            var rp = SettingsStore.Deserialize<RoofParameters>(SettingsStore.Load(first).Settings);
            Assert.Equal(4, rp.WallIds.Count);
            TestHost.OnShown<RoofDialog>(TestHost.Ok);
            Assert.Equal(Result.Succeeded, RoofCommand.Run(uidoc, rp, first, "Edit roof", ref msg));
            Assert.NotEqual(first.Id, Assert.Single(Made(doc, RoofService.Kind)).Id);
        }

        [Fact]
        public void FreeFormEditRebuildsTheForm()
        {
            var uidoc = TestHost.Starter();
            var doc = uidoc.Document;
            var mats = FacadeRunner.CollectMaterials(doc);
            string why;
            FamilyInstance first = MassService.BuildFree(doc, new FreeFormParameters(), mats, out why);
            Assert.NotNull(first);
            // Edit's FreeForm branch: the stored settings reopen the window, OK builds anew and deletes the old form.
            var p = SettingsStore.Deserialize<FreeFormParameters>(SettingsStore.Load(first).Settings);
            p.Height = 90;
            ElementId oldId = first.Id;
            using (var d = new FreeFormDialog(p, mats, "Edit free-form"))
            {
                TestHost.OnShown<FreeFormDialog>(TestHost.Ok);
                // The commit action looks the old form up again by its saved id before deleting
                // it, so the delete acts on whatever element still has that id after the new
                // build.
                Assert.Equal(Result.Succeeded, LivePreview.Run(uidoc, d, "Pelvatra - edit form", () => SettingsStore.Serialize(d.Result),
                    () => { string w; MassService.BuildFree(doc, d.Result, mats, out w); MassService.Delete(doc, doc.GetElement(oldId) as FamilyInstance); }));
            }
            var again = Assert.Single(Made(doc, MassService.KindFree));
            Assert.NotEqual(oldId, again.Id);
            Assert.Equal(90, SettingsStore.Deserialize<FreeFormParameters>(SettingsStore.Load(again).Settings).Height, 6);
        }

        [Fact]
        public void ProfileAndCrownShapeTheTower()
        {
            var p = new MassFormParameters { Profile = MassProfile.Straight, TopScale = 0.5, Crown = MassCrown.Flat, CrownHeight = 20 };
            // With a straight profile the size stays 1 at the top, and a flat crown adds no
            // height.
            Assert.Equal(1, MassFormModel.SizeAt(p, 1), 6);
            Assert.Equal(p.Height, MassFormModel.TotalHeight(p), 6);
            p.Profile = MassProfile.Taper;
            Assert.Equal(0.5, MassFormModel.SizeAt(p, 1), 6);
            // A taper to TopScale 0.5 goes linearly, so halfway up it is 1 + (0.5 - 1) × 0.5 =
            // 0.75.
            Assert.Equal(0.75, MassFormModel.SizeAt(p, 0.5), 6);
            p.Crown = MassCrown.Spire;
            Assert.Equal(p.Height + 20, MassFormModel.TotalHeight(p), 6);
            // A spire adds its CrownHeight (20 above), but a negative one such as -5 adds nothing.
            p.CrownHeight = -5;
            Assert.Equal(p.Height, MassFormModel.TotalHeight(p), 6);
        }

        [Fact]
        public void StoreysAndTheEngineeringReport()
        {
            var p = new MassFormParameters { Height = 60, FloorHeight = 1 };
            BuildingFrame f = BuildingFrame.Of(p);
            // The storey height never drops below 2.5 m.
            Assert.Equal(2.5, f.StoreyHeight, 6);
            p.FloorHeight = 4;
            f = BuildingFrame.Of(p);
            Assert.Equal(4, f.StoreyHeight, 6);
            // 60 m at 4 m a storey gives 15 storeys; the range 14 to 16 allows for rounding at the
            // ends.
            Assert.InRange(f.Storeys.Count, 14, 16);
            StructReport r = StructEngine.Of(p, f);
            // Slenderness is height over the smallest plan width, checked to three decimal places.
            Assert.Equal(r.Height / r.MinWidth, r.Slenderness, 3);
            Assert.True(r.Gfa > 0);
        }
    }
}
