using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>Concept Morphology and Zoning &amp; Bubbles, behind their gates.</summary>
    public class MorphologyZoningTests
    {
        static readonly string Home = Path.Combine(Path.GetTempPath(), "pelvatra-morph-tests");

        static MorphologyZoningTests()
        {
            // the add-in's settings and exports land in a temp home, never the user's own
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local"));
        }

        // the window's own OK button (DialogBase.Go: OnGo, OnAccept, then OK)
        static void Ok(DialogBase f)
        {
            typeof(DialogBase).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
        }

        static List<Element> Made(Document doc, string kind)
        {
            return TestHost.All(doc).Where(e => { var r = SettingsStore.Load(e); return r != null && r.Kind == kind; }).ToList();
        }

        // What MorphologyCommand runs after its gate: the window with its defaults, the base point
        // pick, the build; then Edit's morphology pass on the stored settings.
        [Fact]
        public void Morphology_window_builds_the_mass_and_edit_rebuilds_it()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(10, 20, 0));

            MorphologyParameters mp;
            using (var dialog = new MorphologyDialog(new MorphologyParameters(), mats, "Concept morphology"))
            {
                TestHost.OnShown<MorphologyDialog>(Ok);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                mp = dialog.Result;
            }
            XYZ b = FacadeRunner.PickBase(uidoc, "base");
            mp.BaseX = b.X; mp.BaseY = b.Y; mp.BaseZ = b.Z;
            string info;
            FamilyInstance made = MorphologyService.Build(doc, mp, mats, out info);
            Assert.NotNull(made);
            PelvatraRecord rec = SettingsStore.Load(made);
            Assert.Equal("Morphology", rec.Kind);

            // Edit: the stored settings reopen the window and the mass is built again in place
            MorphologyParameters pm = SettingsStore.Deserialize<MorphologyParameters>(rec.Settings);
            Assert.Equal(mp.Steps.Count, pm.Steps.Count);
            Assert.Equal(10, pm.BaseX, 6);
            pm.Height = 55;
            using (var dialog = new MorphologyDialog(pm, mats, "Edit morphology"))
            {
                TestHost.OnShown<MorphologyDialog>(Ok);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                MorphologyParameters fresh = dialog.Result;
                fresh.BaseX = pm.BaseX; fresh.BaseY = pm.BaseY; fresh.BaseZ = pm.BaseZ;
                MorphologyService.Build(doc, fresh, mats, out info);
                MassService.Delete(doc, made);
            }
            List<Element> now = Made(doc, "Morphology");
            Assert.Single(now);
            Assert.NotEqual(made.Id, now[0].Id);
            Assert.Equal(55, SettingsStore.Deserialize<MorphologyParameters>(SettingsStore.Load(now[0]).Settings).Height);
        }

        // ZoningCommand.Run as the button calls it (after its gate), on the plan with the floor
        // selected as the land; then Edit's pass reopens the diagram and replaces its pieces.
        [Fact]
        public void Zoning_draws_bubbles_in_the_plan_and_edit_replaces_them()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Floor floor = TestHost.First<Floor>(doc);
            uidoc.Selection.SetElementIds(new List<ElementId> { floor.Id });

            TestHost.OnShown<ZoningDialog>(f =>
            {
                typeof(ZoningDialog).GetMethod("MakeBubbles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                Ok(f);
            });
            string msg = null;
            Assert.Equal(Result.Succeeded, ZoningCommand.Run(uidoc, null, "Zoning & Bubbles", ref msg));
            List<Element> first = Made(doc, "Zoning");
            Assert.Contains(first, e => e is FilledRegion);
            Assert.Contains(first, e => e is TextNote);
            PelvatraRecord rec = SettingsStore.Load(first[0]);
            ZoningParameters zp = SettingsStore.Deserialize<ZoningParameters>(rec.Settings);
            Assert.NotEmpty(zp.Site);
            Assert.NotEmpty(zp.Shapes);

            // Edit's zoning pass (after its gate): the stored settings, on the same group
            zp.Group = rec.WallId;
            TestHost.OnShown<ZoningDialog>(Ok);
            Assert.Equal(Result.Succeeded, ZoningCommand.Run(uidoc, zp, "Edit zoning", ref msg));
            List<Element> again = Made(doc, "Zoning");
            Assert.NotEmpty(again);
            Assert.Empty(again.Select(e => e.Id).Intersect(first.Select(e => e.Id)));
            Assert.Equal(rec.WallId, SettingsStore.Load(again[0]).WallId);
        }
    }
}
