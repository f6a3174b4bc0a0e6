using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>Shells: Dome, Space Frame and Canopies, behind the cloud gate, as the commands and Edit join them.</summary>
    public class ShellsTests
    {
        static readonly string Home = Path.Combine(Path.GetTempPath(), "pelvatra-shells-tests");

        static ShellsTests()
        {
            // the add-in's settings and logs land in a temp home, never the user's own
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local"));
        }

        static List<FamilyInstance> Made(Document doc, string kind)
        {
            return TestHost.All(doc).OfType<FamilyInstance>().Where(e => { var r = SettingsStore.Load(e); return r != null && r.Kind == kind; }).ToList();
        }

        // The solids a built instance shows.
        static int Solids(FamilyInstance fi)
        {
            GeometryElement ge = fi.get_Geometry(new Options());
            int n = 0;
            foreach (GeometryObject o in ge)
                if (o is GeometryInstance gi) n += gi.GetSymbolGeometry().OfType<Solid>().Count();
                else if (o is Solid) n++;
            return n;
        }

        // What DomeCommand runs after its gate: the window with its defaults, the centre pick, the
        // build; then Edit's dome pass replaces it from the stored settings.
        [Fact]
        public void Dome_builds_at_the_picked_centre_and_edit_replaces_it()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(20, 10, 0));
            XYZ basePoint = null;
            string info = null;
            using (DomeForm form = new DomeForm(new DomeParameters(), mats, "New dome"))
            {
                TestHost.OnShown<DomeForm>(TestHost.Ok);
                Result res = LivePreview.Run(uidoc, form, "Pelvatra - dome",
                    () => SettingsStore.Serialize(form.Result),
                    () =>
                    {
                        DomeParameters dp = form.Result;
                        dp.BaseX = basePoint.X; dp.BaseY = basePoint.Y; dp.BaseZ = basePoint.Z;
                        MassService.BuildDome(doc, dp, mats, out info);
                    },
                    () => { basePoint = FacadeRunner.PickBase(uidoc, "centre"); });
                Assert.Equal(Result.Succeeded, res);
            }
            FamilyInstance dome = Assert.Single(Made(doc, "Dome"));
            PelvatraRecord rec = SettingsStore.Load(dome);
            DomeParameters p = SettingsStore.Deserialize<DomeParameters>(rec.Settings);
            Assert.Equal(20, p.BaseX, 6);
            string none = null;
            Assert.NotEmpty(MassService.DomeMullions(p, ref none));
            Assert.True(Solids(dome) > 1);

            // Edit: the stored settings reopen the window; the new dome replaces the old one
            p.Ribs = 12;
            using (DomeForm dialog = new DomeForm(p, mats, "Edit dome"))
            {
                TestHost.OnShown<DomeForm>(TestHost.Ok);
                Assert.Equal(Result.Succeeded, LivePreview.Run(uidoc, dialog, "Pelvatra - edit dome",
                    () => SettingsStore.Serialize(dialog.Result),
                    () => { string why; MassService.BuildDome(doc, dialog.Result, mats, out why); MassService.Delete(doc, doc.GetElement(dome.Id) as FamilyInstance); }));
            }
            FamilyInstance again = Assert.Single(Made(doc, "Dome"));
            Assert.NotEqual(dome.Id, again.Id);
            DomeParameters q = SettingsStore.Deserialize<DomeParameters>(SettingsStore.Load(again).Settings);
            Assert.Equal(12, q.Ribs);
            Assert.Equal(20, q.BaseX, 6);
        }
    
        // Faces are picked as the host offers them: each face of the elements the filter lets through.
        static void AnswerFace(UIDocument uidoc, Element host)
        {
            uidoc.Selection.Picker = (type, filter, prompt, many) => RevitHost.Starter.Pickable(uidoc.Document, type, filter)
                .Where(kv => kv.Value.ElementId == host.Id).Select(kv => kv.Value).Take(1).ToList();
        }

        // What SpaceFrameCommand runs after its gate on a preselected floor; then Edit reopens the
        // frame's settings, a wall face is picked in its place and the frame is replaced.
        [Fact]
        public void Space_frame_builds_on_the_picked_floor_and_edit_moves_it_to_a_face()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            Floor floor = TestHost.First<Floor>(doc);
            uidoc.Selection.SetElementIds(new List<ElementId> { floor.Id });
            var pre = uidoc.Selection.GetElementIds().Select(id => SpaceFrameService.AutoSpec(doc.GetElement(id))).ToList();
            // small and without node balls: the stand-in Revit's solids are slow to assemble
            var init = new SpaceFrameParameters { Faces = pre, U = 4, V = 3, Nodes = false };
            string info = null;
            using (var d = new SpaceFrameDialog(init, pre.Count, mats, "Space frame", SpaceFrameService.Samples(doc, pre, 24)))
            {
                TestHost.OnShown<SpaceFrameDialog>(TestHost.Ok);
                Assert.Equal(Result.Succeeded, LivePreview.Run(uidoc, d, "Pelvatra - space frame",
                    () => SettingsStore.Serialize(d.Result),
                    () => SpaceFrameService.Build(doc, d.Result, mats, out info), null, null, null));
            }
            FamilyInstance frame = Assert.Single(Made(doc, SpaceFrameService.Kind));
            Assert.Matches(@"^\d+ members, 0 nodes on 1 surface", info);
            Assert.True(Solids(frame) > 0);

            SpaceFrameParameters f = SettingsStore.Deserialize<SpaceFrameParameters>(SettingsStore.Load(frame).Settings);
            Assert.Equal(pre, f.Faces);
            Wall wall = TestHost.First<Wall>(doc);
            AnswerFace(uidoc, wall);
            using (var dialog = new SpaceFrameDialog(f, f.Faces.Count, mats, "Edit space frame", SpaceFrameService.Samples(doc, f.Faces, 24)))
            {
                TestHost.OnShown<SpaceFrameDialog>(dlg =>
                {
                    // SpaceFrameCommand.PickSurfaces is internal, and the add-in's internals are not visible here
                    var picks = (List<string>)typeof(SpaceFrameCommand).GetMethod("PickSurfaces", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { uidoc, doc });
                    dlg.SetSurfaces(picks, SpaceFrameService.Samples(doc, picks, 24));
                    TestHost.Ok(dlg);
                });
                Assert.Equal(Result.Succeeded, LivePreview.Run(uidoc, dialog, "Pelvatra - edit space frame",
                    () => SettingsStore.Serialize(dialog.Result),
                    () => { string why; SpaceFrameService.Build(doc, dialog.Result, mats, out why); MassService.Delete(doc, doc.GetElement(frame.Id) as FamilyInstance); }));
            }
            FamilyInstance again = Assert.Single(Made(doc, SpaceFrameService.Kind));
            Assert.NotEqual(frame.Id, again.Id);
            string spec = Assert.Single(SettingsStore.Deserialize<SpaceFrameParameters>(SettingsStore.Load(again).Settings).Faces);
            Assert.StartsWith("ref|" + wall.UniqueId + "|", spec);
        }

        // What OrganicCommand runs after its gate (LiveGate's canopy operation): the window with its
        // defaults, the centre pick, the build; then Edit's canopy pass replaces it.
        [Fact]
        public void Canopy_builds_at_the_picked_point_and_edit_replaces_it()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            List<MaterialInfo> mats = FacadeRunner.CollectMaterials(doc);
            TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(-30, 5, 0));
            OrganicParameters op;
            using (var dialog = new OrganicDialog(new OrganicParameters(), mats, "Canopies"))
            {
                TestHost.OnShown<OrganicDialog>(TestHost.Ok);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                op = dialog.Result;
            }
            XYZ b = FacadeRunner.PickBase(uidoc, "centre");
            op.BaseX = b.X; op.BaseY = b.Y; op.BaseZ = b.Z;
            string info;
            FamilyInstance made = OrganicService.Build(doc, op, mats, out info);
            Assert.Same(made, Assert.Single(Made(doc, "Organic")));
            Assert.True(Solids(made) > 1);

            OrganicParameters p = SettingsStore.Deserialize<OrganicParameters>(SettingsStore.Load(made).Settings);
            Assert.Equal(-30, p.BaseX, 6);
            p.Kind = OrganicKind.HaloRing;
            using (var dialog = new OrganicDialog(p, mats, "Edit canopy"))
            {
                TestHost.OnShown<OrganicDialog>(TestHost.Ok);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                OrganicService.Build(doc, dialog.Result, mats, out info);
                MassService.Delete(doc, made);
            }
            FamilyInstance again = Assert.Single(Made(doc, "Organic"));
            Assert.NotEqual(made.Id, again.Id);
            OrganicParameters q = SettingsStore.Deserialize<OrganicParameters>(SettingsStore.Load(again).Settings);
            Assert.Equal(OrganicKind.HaloRing, q.Kind);
            Assert.Equal(-30, q.BaseX, 6);
        }

        // A double layer adds, for each cell, web members from its corners to a node below its
        // centre, and a bottom chord between the nodes of cells that share an edge.
        [Fact]
        public void Double_layer_adds_web_members_and_bottom_chords()
        {
            Document doc = TestHost.Starter().Document;
            var faces = new List<string> { SpaceFrameService.AutoSpec(TestHost.First<Floor>(doc)) };
            string one, two;
            SpaceFrameService.Build(doc, new SpaceFrameParameters { Faces = faces, U = 2, V = 1, Nodes = false, DoubleLayer = false }, null, out one);
            SpaceFrameService.Build(doc, new SpaceFrameParameters { Faces = faces, U = 2, V = 1, Nodes = false, DoubleLayer = true }, null, out two);
            // 2 x 1 square cells: 7 top members; 4 webs per cell and 1 chord joining the two cells
            Assert.StartsWith("7 members", one);
            Assert.StartsWith("16 members", two);
            Assert.Throws<InvalidOperationException>(() => SpaceFrameService.Build(doc, new SpaceFrameParameters(), null, out one));
        }

        // A stepped dome closes at its apex instead of ending in an open ring.
        [Fact]
        public void Stepped_dome_closes_at_the_top()
        {
            Assert.Equal(0, DomeModel.R(new DomeParameters { Profile = DomeProfile.Stepped, Radius = 10 }, 1), 6);
        }

        // Every dome of every collection gets a mullion grid within the family's limit.
        [Fact]
        public void Every_catalogue_dome_has_a_mullion_grid()
        {
            foreach (string c in DomeCatalog.Collections())
                foreach (DomeCatalog.Entry e in DomeCatalog.All.Where(x => x.Collection == c))
                {
                    string info = null;
                    var segs = MassService.DomeMullions(e.P, ref info);
                    Assert.True(segs.Count > 0 && segs.Count <= MassService.MaxMullions, c + " / " + e.Name + ": " + segs.Count);
                }
        }

        // Every canopy preset gives a covering, and a structure unless it is self-supporting.
        [Fact]
        public void Every_canopy_preset_has_its_covering_and_structure()
        {
            var bad = new List<string>();
            foreach (KeyValuePair<string, OrganicParameters> kv in OrganicModel.Presets)
            {
                OrganicResult r = OrganicModel.Build(kv.Value);
                int cover = r.Main.Count + r.Second.Count + r.MainPrisms.Count + r.SecondPrisms.Count + r.Tiles.Count + r.Beams.Count(b => b.Slot <= 1);
                int structure = r.Structure.Count + r.StructurePrisms.Count + r.Tubes.Count + r.Beams.Count(b => b.Slot > 1) + r.Mullions.Count;
                // self-supporting forms (no support, the cellular shell) carry themselves
                bool self = kv.Value.Kind == OrganicKind.CellularShell || (kv.Value.Kind == OrganicKind.Architectural && kv.Value.Support == CanopySupport.None);
                if (cover == 0 || (structure > 0) == self) bad.Add(kv.Key + ": " + cover + " / " + structure);
            }
            Assert.True(bad.Count == 0, string.Join("\n", bad));
        }

        // A tension ring on a rectangular canopy runs round all four sides, not along the back edge alone.
        [Fact]
        public void Tension_ring_runs_round_a_rectangular_canopy()
        {
            var p = new OrganicParameters { Kind = OrganicKind.Architectural, Form = CanopyForm.Flat, Support = CanopySupport.TensionRing, Width = 12, Depth = 8 };
            OrganicResult r = OrganicModel.Build(p);
            Assert.True(r.Tubes.Min(t => Math.Min(t.A.Y, t.B.Y)) < -3.5);
            Assert.True(r.Tubes.Max(t => Math.Max(t.A.Y, t.B.Y)) > 3.5);
        }

        // The dome's default pattern, Lamella: its ribs lean both ways and so cross into diamonds.
        [Fact]
        public void Lamella_ribs_lean_both_ways()
        {
            var p = new DomeParameters();
            List<UVSeg> uv = Mullions.Generate(Mullions.FromName(p.Pattern.ToString()), p.Ribs, p.Rings, p.Twist / 360.0, true, false, p.Seed);
            Assert.Contains(uv, g => g.B.S > g.A.S + 1e-9);
            Assert.Contains(uv, g => g.B.S < g.A.S - 1e-9);
        }
}
}
