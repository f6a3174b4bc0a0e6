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
        static readonly string Home = Path.Combine(Path.GetTempPath(), "pelvatra-morph-tests-" + Guid.NewGuid().ToString("N"));

        static MorphologyZoningTests()
        {
            // the add-in's settings and exports land in a temp home, never the user's own; a new one
            // each run, so Edit's offline uses of the month's grace are never spent by an earlier run
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local"));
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
                TestHost.OnShown<MorphologyDialog>(TestHost.Ok);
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
                TestHost.OnShown<MorphologyDialog>(TestHost.Ok);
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

        // "Automatic arrows" ticked in a stored study stays ticked through the window's OK.
        [Fact]
        public void Morphology_window_keeps_automatic_arrows()
        {
            UIDocument uidoc = TestHost.Starter();
            using (var dialog = new MorphologyDialog(new MorphologyParameters { Arrows = true }, FacadeRunner.CollectMaterials(uidoc.Document), "Edit morphology"))
            {
                TestHost.OnShown<MorphologyDialog>(TestHost.Ok);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.True(dialog.Result.Arrows);
            }
        }

        // Edit (behind its gate) on a morphology with steps: its stored study reopens the window,
        // which shows each step with its hints, and OK builds the mass again in place.
        [Fact]
        public void Morphology_with_steps_reopens_in_edit_and_is_rebuilt()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            var mp = new MorphologyParameters { BaseX = 10, Steps = { new MorphStep(MorphOp.Split, 2, 3) } };
            string info;
            FamilyInstance made = MorphologyService.Build(doc, mp, FacadeRunner.CollectMaterials(doc), out info);
            TestHost.OnShown<MorphologyDialog>(TestHost.Ok);
            string msg = null;
            Assert.Equal(Result.Succeeded, EditFacadeCommand.Reopen(uidoc, made, SettingsStore.Load(made), ref msg));
            Element again = Assert.Single(Made(doc, "Morphology"));
            Assert.NotEqual(made.Id, again.Id);
            MorphologyParameters back = SettingsStore.Deserialize<MorphologyParameters>(SettingsStore.Load(again).Settings);
            Assert.Equal(MorphOp.Split, Assert.Single(back.Steps).Op);
            Assert.Equal(10, back.BaseX, 6);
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
                TestHost.Ok(f);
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
            TestHost.OnShown<ZoningDialog>(TestHost.Ok);
            Assert.Equal(Result.Succeeded, ZoningCommand.Run(uidoc, zp, "Edit zoning", ref msg));
            List<Element> again = Made(doc, "Zoning");
            Assert.NotEmpty(again);
            Assert.Empty(again.Select(e => e.Id).Intersect(first.Select(e => e.Id)));
            Assert.Equal(rec.WallId, SettingsStore.Load(again[0]).WallId);
        }

        // The morphology video as its dialog exports it: an MP4 where an encoder is at hand, else
        // the PNG frames it falls back to.
        [Fact]
        public void Morphology_video_exports_its_frames()
        {
            var p = new MorphologyParameters { Steps = { new MorphStep(MorphOp.Split, 2, 3) } };
            var s = new MorphVideoSettings { Width = 160, Height = 90, Fps = 2 };
            string dir = Path.Combine(Home, "video-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "Morphology.mp4"), why, pngDir = null;
            Mp4Writer mp4;
            if (!Mp4Writer.TryOpen(path, s.Width, s.Height, s.Fps, out mp4, out why))
            {
                Assert.NotNull(why);
                pngDir = Path.Combine(dir, "Morphology frames");
                Directory.CreateDirectory(pngDir);
            }
            using (var ex = new VideoExporter(p, s))
                ex.Run(3, c => false,
                    (bmp, i) => { if (mp4 != null) mp4.AddFrame(bmp); else bmp.Save(Path.Combine(pngDir, "frame_" + i.ToString("00000") + ".png"), System.Drawing.Imaging.ImageFormat.Png); },
                    null);
            if (mp4 != null) { mp4.Close(); mp4.Dispose(); Assert.True(new FileInfo(path).Length > 0); }
            else Assert.Equal(3, Directory.GetFiles(pngDir, "frame_*.png").Length);
        }

        // A step sequence: each step is one more state, and each state's figures (floor area from
        // the volume, height, change against the step before).
        [Fact]
        public void Morphology_steps_give_states_and_volume_figures()
        {
            var p = new MorphologyParameters { Width = 30, Depth = 20, Height = 40 };
            p.Steps.Add(new MorphStep(MorphOp.Scale, 0.5, 1));
            p.Steps.Add(new MorphStep(MorphOp.Mirror, 6, 1));
            List<List<MassPiece>> states = MorphologyModel.Evolve(p);
            Assert.Equal(3, states.Count);
            Assert.Empty(MorphologyModel.Problems);
            double vol, ground, height;
            MorphologyModel.Metrics(states[0], out vol, out ground, out height);
            Assert.Equal(24000, vol, 0);
            Assert.Equal(600, ground, 0);
            Assert.Equal(40, height, 6);
            Assert.Equal("≈ 6,667 m²  ·  40 m", MorphDrivers.Metrics(states, 0));
            Assert.Equal("≈ 1,667 m²  ·  40 m  ·  ▼ -75 %", MorphDrivers.Metrics(states, 1));
            Assert.Equal("≈ 3,333 m²  ·  40 m  ·  ▲ +100 %", MorphDrivers.Metrics(states, 2));
        }

        // A zone half on the land: kept to the land (its area label too), or drawn whole.
        [Fact]
        public void Zones_are_kept_inside_the_land_or_not()
        {
            var zone = SketchShape.FromPoints(SketchKind.Polygon,
                new List<Pt2> { new Pt2(10, 10), new Pt2(30, 10), new Pt2(30, 30), new Pt2(10, 30) }, true);
            var p = new ZoningParameters { Shapes = { zone }, Site = { new double[] { 0, 0, 20, 0, 20, 20, 0, 20 } } };
            Func<ZoneDraw> main = () => ZoningModel.Draw(p).Single(d => d.Role == ZoneRole.Zone && !d.Layer);
            ZoneDraw inside = main();
            Assert.Equal(100, ZoningModel.Area(inside.Fill), 3);
            Assert.Equal("100 m²", inside.Text);
            p.ClipToSite = false;
            ZoneDraw whole = main();
            Assert.Equal(400, ZoningModel.Area(whole.Fill), 3);
            Assert.Equal("400 m²", whole.Text);
        }

        // A gradient zone mostly off the land: its inner steps are clipped away, and the label
        // goes on the step that is left.
        [Fact]
        public void A_gradient_zone_at_the_land_edge_keeps_its_label()
        {
            var zone = SketchShape.FromPoints(SketchKind.Polygon,
                new List<Pt2> { new Pt2(18, 0), new Pt2(38, 0), new Pt2(38, 20), new Pt2(18, 20) }, true);
            zone.Style = 12;
            var p = new ZoningParameters { Shapes = { zone }, Site = { new double[] { 0, 0, 20, 0, 20, 20, 0, 20 } } };
            Assert.Equal("40 m²", Assert.Single(ZoningModel.Draw(p), d => d.Text != null).Text);
        }

        // A room list as the window reads it (bad lines left out), made into bubbles sized by area
        // on the land, tied where the rooms want to be near.
        [Fact]
        public void Bubble_diagram_from_a_room_list()
        {
            List<PlanRoom> rooms = ZoningDialog.ParseRooms("Living, 40, public\nno area\nBath, 10, wet\nStore, -2\nHall, 12, nonsense");
            Assert.Equal(new[] { "Living", "Bath", "Hall" }, rooms.Select(r => r.Name));
            Assert.Equal(PlanZone.Wet, rooms[1].Zone);
            Assert.Equal(PlanZone.Private, rooms[2].Zone);
            var land = new List<List<Pt2>> { new List<Pt2> { new Pt2(0, 0), new Pt2(40, 0), new Pt2(40, 30), new Pt2(0, 30) } };
            List<SketchShape> made = ZoningModel.Bubbles(rooms, land, 0, 0);
            // a bubble a room, then the one tie strong enough to draw: wet and private, in bold
            Assert.Equal(4, made.Count);
            Assert.All(made.Take(3), b => Assert.Equal(ZoneRole.Bubble, ZoningModel.RoleOf(b)));
            Assert.Equal(ZoneRole.Line, ZoningModel.RoleOf(made[3]));
            Assert.Equal(1, made[3].Style);
            Assert.Equal("Living", made[0].Name);
            double a0 = Math.Abs(SketchModel.SignedArea(SketchModel.Outline(made[0], 0.08)));
            double a1 = Math.Abs(SketchModel.SignedArea(SketchModel.Outline(made[1], 0.08)));
            Assert.Equal(4.0, a0 / a1, 1);
            Assert.All(made.Take(3), b => Assert.True(SketchModel.Inside(land[0], SketchModel.Centroid(SketchModel.Outline(b, 0.08)))));
        }

        // An icon path with a number after its Z ends instead of reading that number forever.
        [Fact]
        public void Icon_path_with_a_number_after_Z_is_read_to_its_end()
        {
            var run = System.Threading.Tasks.Task.Run(() => Svg.Parse("M0 0 L10 0 L10 10 Z 5 M20 20 L30 20 L30 30 Z", 6));
            Assert.True(run.Wait(5000));
            Assert.Equal(2, run.Result.Count);
        }
    }
}
