using System;
using System.Collections.Generic;
using System.Linq;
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
    // The facade tools behind their gates: the window opens on a wall (or the floor) of the host's
    // starter project with its defaults, OK builds, and Edit reopens what was stored.
    public class FacadeTests
    {
        static FacadeTests()
        {
            string home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pelvatra-facade-tests");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        static List<KeyValuePair<FamilyInstance, PelvatraRecord>> Made(Document doc, string kind)
        {
            return FacadeService.Items(doc).Where(i => i.Value.Kind == kind).ToList();
        }

        // The window's own Create / Update button, as the user presses it.
        static void OkOn<T>() where T : Form
        {
            TestHost.OnShown<T>(f => Go(f));
        }

        static void Go(Form f)
        {
            ((Button)typeof(DialogBase).GetField("go", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)).PerformClick();
        }

        [Fact]
        public void Facade_builds_on_a_wall_and_edit_reopens_it()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Wall wall = TestHost.First<Wall>(doc);
            string msg = null;
            OkOn<FacadeDialog>();
            Assert.Equal(Result.Succeeded, FacadeRunner.Run(uidoc, new List<string> { wall.UniqueId }, LayoutEngine.Presets["Signature · Bubble skin (ETFE cells + glass)"], null, ref msg, FacadeContext.Facade));
            var made = Made(doc, "Facade");
            Assert.NotEmpty(made);
            Assert.All(made, m => Assert.Equal(wall.UniqueId, m.Value.WallId));
            Assert.NotNull(SettingsStore.Deserialize(made[0].Value.Settings));

            // Edit reopens the stored settings on the same host and replaces the facade.
            OkOn<FacadeDialog>();
            Assert.Equal(Result.Succeeded, EditFacadeCommand.Edit(uidoc, made[0].Key, made[0].Value, ref msg));
            var again = Made(doc, "Facade");
            Assert.Equal(made.Count, again.Count);
            Assert.DoesNotContain(again, a => made.Any(m => m.Key.Id == a.Key.Id));
            Assert.Equal(SettingsStore.Serialize(SettingsStore.Deserialize(made[0].Value.Settings)), SettingsStore.Serialize(SettingsStore.Deserialize(again[0].Value.Settings)));

            // Edit on the facade's glass part (a record without settings) reopens the facade on its host
            // with that facade's settings, not the last ones used.
            var glass = Assert.Single(Made(doc, "FacadeGlass"));
            FacadeRunner.Last = new FacadeParameters { Stagger = true };
            OkOn<FacadeDialog>();
            Assert.Equal(Result.Succeeded, EditFacadeCommand.Edit(uidoc, glass.Key, glass.Value, ref msg));
            var third = Made(doc, "Facade");
            Assert.DoesNotContain(third, a => again.Any(m => m.Key.Id == a.Key.Id));
            Assert.Equal(SettingsStore.Serialize(SettingsStore.Deserialize(made[0].Value.Settings)), SettingsStore.Serialize(SettingsStore.Deserialize(third[0].Value.Settings)));
        }

        [Fact]
        public void Floor_pattern_builds_on_the_top_of_the_floor()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Floor floor = TestHost.First<Floor>(doc);
            string msg = null;
            OkOn<FacadeDialog>();
            Assert.Equal(Result.Succeeded, FacadeRunner.Run(uidoc, new List<string> { HostRef.TopOf(floor) }, new FacadeParameters(), null, ref msg, FacadeContext.Floor));
            var made = Made(doc, "Facade");
            Assert.NotEmpty(made);
            Assert.All(made, m => Assert.Equal(HostRef.TopOf(floor), m.Value.WallId));
        }

        // Behind the kinetic gate: the window's defaults built by the service on the wall; Edit's
        // rebuild from the stored settings replaces the fins.
        [Fact]
        public void Kinetic_fins_build_on_a_wall_and_rebuild_from_their_settings()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Wall wall = TestHost.First<Wall>(doc);
            var mats = FacadeRunner.CollectMaterials(doc);
            KineticFinParameters p;
            using (var d = new KineticDialog(KineticFinsModel.DefaultShape(), 12, 4.8, 1, mats, "Kinetic facade"))
            {
                OkOn<KineticDialog>();
                Assert.Equal(DialogResult.OK, d.ShowDialog());
                p = d.Result;
            }
            Assert.NotNull(KineticFinService.Build(doc, wall.UniqueId, p, mats, out _));
            var made = Made(doc, "KineticFins");
            Assert.Single(made);
            Assert.Equal(wall.UniqueId, made[0].Value.WallId);
            var stored = SettingsStore.Deserialize<KineticFinParameters>(made[0].Value.Settings);
            Assert.Equal(SettingsStore.Serialize(p), SettingsStore.Serialize(stored));
            // Edit (behind its gate) reopens the window with the stored settings and rebuilds the fins.
            string msg = null;
            OkOn<KineticDialog>();
            Assert.Equal(Result.Succeeded, EditFacadeCommand.Reopen(uidoc, made[0].Key, made[0].Value, ref msg));
            var again = Made(doc, "KineticFins");
            Assert.Single(again);
            Assert.NotEqual(made[0].Key.Id, again[0].Key.Id);
        }

        [Fact]
        public void Text_builds_letters_on_a_wall_and_rebuilds_from_its_settings()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Wall wall = TestHost.First<Wall>(doc);
            var mats = FacadeRunner.CollectMaterials(doc);
            TextParameters p;
            using (var d = new TextDialog(new TextParameters(), 10, 3, mats, "Facade text", true))
            {
                OkOn<TextDialog>();
                Assert.Equal(DialogResult.OK, d.ShowDialog());
                p = d.Result;
            }
            string why;
            Assert.NotNull(TextService.Create(doc, wall.UniqueId, p, out why));
            var made = Made(doc, TextService.KindText);
            Assert.Single(made);
            Assert.Equal(wall.UniqueId, made[0].Value.WallId);
            var stored = SettingsStore.Deserialize<TextParameters>(made[0].Value.Settings);
            Assert.Equal(SettingsStore.Serialize(p), SettingsStore.Serialize(stored));
            TextService.Rebuild(doc, made[0].Value.WallId, stored, made[0].Key);
            var again = Made(doc, TextService.KindText);
            Assert.Single(again);
            Assert.NotEqual(made[0].Key.Id, again[0].Key.Id);
            // A rebuild that cannot build (nothing to letter) keeps the text it would replace.
            stored.Text = "";
            Assert.Null(TextService.Rebuild(doc, again[0].Value.WallId, stored, again[0].Key));
            Assert.Equal(again[0].Key.Id, Assert.Single(Made(doc, TextService.KindText)).Key.Id);
        }

        [Fact]
        public void Cornice_runs_along_both_faces_of_a_wall_and_rebuilds_from_its_settings()
        {
            UIDocument uidoc = TestHost.Starter(); Document doc = uidoc.Document;
            Wall wall = TestHost.First<Wall>(doc);
            var mats = FacadeRunner.CollectMaterials(doc);
            CorniceParameters p;
            using (var d = new CorniceDialog(new CorniceParameters(), 3, mats, "Cornices"))
            {
                d.SetWalls(1, 3, "1 wall");
                OkOn<CorniceDialog>();
                Assert.Equal(DialogResult.OK, d.ShowDialog());
                p = d.Result;
            }
            p.Side = CorniceSide.Both;
            string err;
            foreach (string spec in CorniceService.Specs(wall, p.Side)) Assert.NotNull(CorniceService.Build(doc, spec, p, mats, out err));
            var made = Made(doc, "Cornice");
            Assert.Equal(new[] { wall.UniqueId, HostRef.OtherSide(wall.UniqueId) }, made.Select(m => m.Value.WallId).OrderBy(x => x == wall.UniqueId ? 0 : 1));
            var stored = SettingsStore.Deserialize<CorniceParameters>(made[0].Value.Settings);
            Assert.Equal(SettingsStore.Serialize(p), SettingsStore.Serialize(stored));
            CorniceService.Rebuild(doc, made[0].Value.WallId, stored, made[0].Key, mats);
            Assert.Equal(2, Made(doc, "Cornice").Count);
        }

        // Openings stay free of panels, on a plain elevation and on a mirrored one (laid out
        // mirrored, then turned back, as the build does for an inner face).
        [Fact]
        public void Layout_leaves_openings_free_also_when_mirrored()
        {
            var opening = new Rect2(3, 5, 1, 2.5);
            var p = new FacadeParameters { Type = FacadeType.Panels };
            var plain = LayoutEngine.Build(p, 10, 4, new List<Rect2> { opening });
            var mirrored = LayoutEngine.Build(p, 10, 4, LayoutEngine.MirrorRects(new List<Rect2> { opening }, 10));
            LayoutEngine.MirrorU(mirrored, 10);
            foreach (var lay in new[] { plain, mirrored })
            {
                Assert.NotEmpty(lay.Pieces);
                foreach (var pc in lay.Pieces)
                {
                    double x0, x1, y0, y1;
                    LayoutEngine.Bounds(pc.Outer, out x0, out x1, out y0, out y1);
                    Assert.False(opening.Overlaps(x0 + 1e-6, x1 - 1e-6, y0 + 1e-6, y1 - 1e-6), x0 + ".." + x1 + " x " + y0 + ".." + y1);
                }
            }
        }

        // A screen grid over 500 panels is halved (41 x 13 panels of 1 m with 0.1 m gaps become
        // 20 columns), and the wider panels still reach both ends of the wall.
        [Fact]
        public void Screen_capped_at_500_panels_still_spans_the_wall()
        {
            double x0 = double.MaxValue, x1 = double.MinValue;
            foreach (var pc in LayoutEngine.Build(new FacadeParameters { Type = FacadeType.LaserScreen, Motif = ScreenMotif.CircleLattice }, 45, 14.2).Pieces)
            {
                double a, b, c, d;
                LayoutEngine.Bounds(pc.Outer, out a, out b, out c, out d);
                x0 = Math.Min(x0, a); x1 = Math.Max(x1, b);
            }
            Assert.True(x0 < 0.01 && x1 > 44.99, x0 + ".." + x1);
        }

        // The default style's preset keeps its drawn height curve (already in %), not full height.
        [Fact]
        public void Kinetic_timber_tube_valley_preset_keeps_its_height_curve()
        {
            KineticFinParameters k = KineticFinsModel.Presets()["Timber tube valley"];
            Assert.False(k.FillHeight);
            Assert.Equal(new[] { 51.0, 24, 54, 100 }, k.Height.Points.Select(q => q[1]));
        }

        // Text and cornices count on the trial quota (LiveGate asks it on OK): offline the quota
        // cannot be read, the user is told why and the build is refused.
        [Fact]
        public void Trial_quota_refuses_text_and_cornice_offline()
        {
            foreach (string kind in new[] { "text", "cornice" })
            {
                TestHost.OnShown<Form>(m => m.Close());
                Assert.False(TrialQuota.MayCreate(null, kind));
            }
        }
    }
}
