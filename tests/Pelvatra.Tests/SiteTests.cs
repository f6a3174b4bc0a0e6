using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;

namespace Pelvatra.Tests
{
    /// <summary>
    /// Site from Map, On Topography and Landscape behind their gates, with Edit reopening the
    /// terrain and the landscape; the map servers' answers are made here in their own formats.
    /// </summary>
    public class SiteTests
    {
        const double Ft = 1.0 / 0.3048;
        const double Lat = 31.9539, Lon = 35.9106;

        // ---- the map servers' answers, where the code keeps them on this PC

        /// <summary>Terrarium tiles (height = R*256 + G + B/256 - 32768) at zoom 15 around the point:
        /// the ground rises 0.2 m a pixel eastwards from 100 m.</summary>
        static string Tiles(int gx0)
        {
            string data = Path.Combine(Path.GetTempPath(), "pelvatra-site-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvatra", "terrain");
            Directory.CreateDirectory(dir);
            int tx = MapTiles.TileX(Lon, 15), ty = MapTiles.TileY(Lat, 15);
            for (int x = tx - 1; x <= tx + 1; x++)
                for (int y = ty - 1; y <= ty + 1; y++)
                    using (Bitmap bm = new Bitmap(256, 256))
                    {
                        for (int i = 0; i < 256; i++)
                        {
                            double v = 100 + 0.2 * (x * 256 + i - gx0) + 32768;
                            Color c = Color.FromArgb(255, (int)(v / 256), (int)v % 256, (int)((v - Math.Floor(v)) * 256));
                            for (int j = 0; j < 256; j++) bm.SetPixel(i, j, c);
                        }
                        bm.Save(Path.Combine(dir, 15 + "\\" + x + "_" + y + ".png"), ImageFormat.Png);
                    }
            return data;
        }

        static string F(double v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>The Overpass answers for the two queries SiteFetch.Context asks around a point,
        /// put where it keeps them for two weeks. Returns the files, to remove after.</summary>
        static List<string> Overpass(double lat, double lon, double radius, string buildings, string nature)
        {
            double dLat = radius / 111320.0, dLon = radius / (111320.0 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180.0)));
            string bb = F(lat - dLat) + "," + F(lon - dLon) + "," + F(lat + dLat) + "," + F(lon + dLon);
            string qBld = "[out:json][timeout:30][bbox:" + bb + "];(way[building];relation[building];way[highway];);out geom qt 12000;";
            string qNature = "[out:json][timeout:30][bbox:" + bb + "];(node[natural=tree];way[natural=tree_row];way[leisure~\"park|garden\"];way[landuse~\"forest|orchard|grass|recreation_ground\"];way[natural~\"wood|scrub\"];way[natural=coastline];way[natural~\"^(water|bay)$\"];way[waterway=riverbank];relation[natural~\"^(water|bay)$\"];);out geom qt 8000;";
            List<string> files = new List<string>();
            foreach (var qa in new[] { new[] { qBld, buildings }, new[] { qNature, nature } })
            {
                if (qa[1] == null) continue;
                using (SHA1 sha = SHA1.Create())
                {
                    string f = Path.Combine(Path.GetTempPath(), "pelvatra-osm", BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(qa[0]))).Replace("-", "") + ".json");
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    File.WriteAllText(f, qa[1]);
                    files.Add(f);
                }
            }
            return files;
        }

        /// <summary>An Overpass "out geom" ring of local metres around (lat, lon).</summary>
        static string Geom(params double[] xy)
        {
            List<string> pts = new List<string>();
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                double[] g = Geo.ToLatLon(Lat, Lon, xy[i], xy[i + 1]);
                pts.Add("{\"lat\":" + g[0].ToString("R", CultureInfo.InvariantCulture) + ",\"lon\":" + g[1].ToString("R", CultureInfo.InvariantCulture) + "}");
            }
            return "[" + string.Join(",", pts) + "]";
        }

        static string Way(string tags, string geom) { return "{\"type\":\"way\",\"id\":1,\"tags\":{" + tags + "},\"geometry\":" + geom + "}"; }


        static string CityAnswer()
        {
            return "{\"version\":0.6,\"elements\":[" +
                Way("\"building\":\"yes\",\"building:levels\":\"4\"", Geom(25, 25, 40, 25, 40, 40, 25, 40, 25, 25)) + "," +
                Way("\"building\":\"house\",\"height\":\"12 m\"", Geom(-40, -40, -28, -40, -28, -28, -40, -28, -40, -40)) + "," +
                Way("\"building\":\"yes\"", Geom(0, 60, 10, 60, 10, 70)) + "," +
                "{\"type\":\"relation\",\"id\":9,\"tags\":{\"building\":\"yes\",\"building:levels\":\"2\"},\"members\":[" +
                "{\"type\":\"way\",\"role\":\"outer\",\"geometry\":" + Geom(-40, 25, -25, 25, -25, 40, -40, 40, -40, 25) + "}," +
                "{\"type\":\"way\",\"role\":\"inner\",\"geometry\":" + Geom(-35, 30, -30, 30, -30, 35, -35, 30) + "}]}," +
                Way("\"highway\":\"residential\",\"lanes\":\"2\"", Geom(-60, -10, 60, -10)) + "]}";
        }

        static string NatureAnswer()
        {
            double[] t = Geo.ToLatLon(Lat, Lon, 20, -30);
            return "{\"version\":0.6,\"elements\":[" +
                "{\"type\":\"node\",\"id\":5,\"lat\":" + t[0].ToString("R", CultureInfo.InvariantCulture) + ",\"lon\":" + t[1].ToString("R", CultureInfo.InvariantCulture) + ",\"tags\":{\"natural\":\"tree\"}}," +
                Way("\"natural\":\"water\"", Geom(30, -50, 50, -50, 50, -35, 30, -35, 30, -50)) + "]}";
        }

        /// <summary>Answers every message box as it shows (OK), keeping its text; until disposed.</summary>
        sealed class Boxes : IDisposable
        {
            public readonly List<string> Seen = new List<string>();
            volatile bool stop;
            public Boxes()
            {
                new Thread(() =>
                {
                    while (!stop)
                    {
                        try
                        {
                            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                                if (f.GetType().Name.Contains("MessageBox") && f.Visible)
                                {
                                    FieldInfo t = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                                    lock (Seen) Seen.Add(t != null ? (string)t.GetValue(f) : f.Text);
                                    f.BeginInvoke(new Action(() => f.DialogResult = DialogResult.OK));
                                    Thread.Sleep(300);
                                }
                        }
                        catch { }
                        Thread.Sleep(50);
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { stop = true; }
        }

        // ---- Site from Map

        [Fact]
        public void SiteFromMap_BuildsTerrainStreetsWaterBuildingsAndTreesFromMapAnswers()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            SiteSession s = new SiteSession { Lat0 = Lat, Lon0 = Lon, Land = new List<Pt2> { new Pt2(-15, -15), new Pt2(15, -15), new Pt2(15, 15), new Pt2(-15, 15) } };
            double x0, y0, x1, y1;
            SiteImport.Box(s, out x0, out y0, out x1, out y1);
            double[] c = Geo.ToLatLon(s.Lat0, s.Lon0, (x0 + x1) / 2.0, (y0 + y1) / 2.0);
            List<string> cache = Overpass(c[0], c[1], 150, CityAnswer(), NatureAnswer());
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string data = Tiles(MapTiles.TileX(Lon, 15) * 256);
            int before = TestHost.All(doc).Count;
            try
            {
                // the window opens with its defaults; OK is the import
                SiteDialog.ProjectMaterials = SiteImport.MaterialNames(doc);
                SiteDialog.ProjectLooks = SiteImport.MaterialLooks(doc);
                SiteDialog.TextureOf = idText => SiteImport.TextureOf(doc, idText);
                using (SiteDialog dlg = new SiteDialog(s, "", Lat, Lon))
                {
                    TestHost.OnShown<SiteDialog>(f => TestHost.Close(f, DialogResult.OK));
                    Assert.Equal(DialogResult.OK, dlg.ShowDialog());
                }
                // behind the credit gate: the import itself, as Import runs it
                MethodInfo core = typeof(SiteCommand).GetMethod("ImportCore", BindingFlags.NonPublic | BindingFlags.Static);
                using (Boxes boxes = new Boxes())
                {
                    try
                    {
                        Assert.True((bool)core.Invoke(null, new object[] { uidoc, s }));
                        Assert.Contains(boxes.Seen, m => m.Contains("Brought into Revit"));
                    }
                    // Mono's message box takes no owner without a window (RevitOwner's zero handle):
                    // the summary shown last fails there, after the site is built
                    catch (TargetInvocationException ex) when (ex.InnerException.StackTrace.Contains("MessageBoxForm")) { }
                }
                Assert.Equal(4, s.Data.Ways.Count(w => w.Kind == "building"));
                List<Element> made = TestHost.All(doc).Skip(before).ToList();
                // the terrain first, then the street and the water marked out on it
                List<TopographySurface> ground = made.OfType<TopographySurface>().ToList();
                BoundingBoxXYZ box = ground[0].get_BoundingBox(null);
                Assert.True(box.Max.Z - box.Min.Z > 3 * Ft, "the ground rises eastwards as the tiles say");
                Assert.Equal(3, ground.Count);
                Assert.Contains(made, e => e is FamilyInstance && e.Category.Name == "Generic Models");
                Assert.Contains(made, e => e is DirectShape && e.Name == "Trees");
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                foreach (string f in cache) File.Delete(f);
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void OverpassWays_BecomeBuildingsWithTheirLevelsAndHeights()
        {
            List<string> cache = Overpass(Lat, Lon, 150, CityAnswer(), NatureAnswer());
            try
            {
                SiteRaw d = SiteFetch.Context(Lat, Lon, 150);
                List<OsmWay> b = d.Ways.Where(w => w.Kind == "building").ToList();
                // an open way stays a building outline, not closed; the relation's outer ring is one, with its levels
                Assert.Equal(4, b.Count);
                Assert.Equal(4, b[0].Levels);
                Assert.Equal(12, b[1].Height);
                Assert.False(b[2].Closed);
                Assert.True(b[0].Closed);
                Assert.Equal(2, b[3].Levels);
                Assert.Equal(15, b[0].Pts[1].X - b[0].Pts[0].X, 1);
                OsmWay road = d.Ways.Single(w => w.Kind == "road");
                Assert.Equal(2, road.Lanes);
                Assert.Contains(d.Ways, w => w.Kind == "water");
                Assert.Contains(d.Nodes, n => n.Kind == "tree");
                Assert.Empty(d.Notes);
            }
            finally { foreach (string f in cache) File.Delete(f); }
        }

        [Fact]
        public void TerrariumTile_GivesGroundHeightsBetweenPixels()
        {
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            int tx = MapTiles.TileX(Lon, 15);
            string data = Tiles(tx * 256);
            try
            {
                // a point at the centre of pixel column 100 and one half-way to the next
                double nT = Math.Pow(2, 15);
                double lon100 = (tx * 256 + 100.5) / (nT * 256) * 360 - 180, lon1005 = (tx * 256 + 101.0) / (nT * 256) * 360 - 180;
                double[] h = SiteFetch.Heights(new List<double[]> { new[] { Lat, lon100 }, new[] { Lat, lon1005 } }, null);
                Assert.Equal(120.0, h[0], 2);
                Assert.Equal(120.1, h[1], 2);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); Directory.Delete(data, true); }
        }

        // A grid cell with one sample the elevation server had no height for still gives the
        // ground a height, for the draped shells and for the terrain's edge points.
        [Fact]
        public void Ground_WithAMissingSample_StillHasAHeight()
        {
            var g = new SiteImport.Ground { X0 = 0, Y0 = 0, X1 = 10, Y1 = 10, N = 2, Z = new[] { 1.0, 2.0, double.NaN, 4.0 } };
            Assert.False(double.IsNaN(SiteImport.GroundSplit(g, 5, 5, true)));
            Assert.False(double.IsNaN(SiteImport.GroundSplit(g, 5, 5, false)));
            Assert.False(double.IsNaN(SiteImport.At(g, 5, 5)));
        }

        // ---- On Topography

        /// <summary>A terrain over the starter building rising 1 in 5 eastwards.</summary>
        static TopographySurface Slope(Document doc)
        {
            List<XYZ> pts = new List<XYZ>();
            for (int i = 0; i <= 12; i++)
                for (int j = 0; j <= 12; j++)
                    pts.Add(new XYZ(-40 + i * 10, -40 + j * 10, 0.2 * (-40 + i * 10)));
            using (Transaction t = new Transaction(doc, "terrain"))
            {
                t.Start();
                TopographySurface s = TopographySurface.Create(doc, pts);
                t.Commit();
                return s;
            }
        }

        [Fact]
        public void OnTopography_SetsTheBuildingOnASlopeWithItsPad_AndEditReopensIt()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Element topo = Slope(doc);
            Floor floor = TestHost.First<Floor>(doc);
            double floorZ = floor.get_BoundingBox(null).Min.Z;
            TopoParameters init = new TopoParameters();
            string why, message = null;
            Assert.True(TopoCommand.Capture(doc, topo, init, out why), why);
            init.Pads = TopoService.PadsOf(doc, new List<Element>(new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElements()) { floor });
            Assert.NotEmpty(init.Pads);

            TestHost.OnShown<TopoDialog>(TestHost.Ok);
            Assert.Equal(Result.Succeeded, TopoCommand.Run(uidoc, init, topo.Id, null, ref message));

            // the graded terrain replaces the old one and keeps the settings
            Assert.False(topo.IsValidObject);
            Element graded = new FilteredElementCollector(doc).OfClass(typeof(TopographySurface)).ToElements().Single();
            PelvatraRecord rec = SettingsStore.Load(graded);
            Assert.Equal(TopoService.Kind, rec.Kind);
            TopoParameters saved = SettingsStore.Deserialize<TopoParameters>(rec.Settings);
            // the building sits on the average ground under it: lifted off the level, which lies below
            BoundingBoxXYZ set = doc.GetElement(floor.Id).get_BoundingBox(null);
            Assert.True(set.Min.Z > floorZ + 1, "the building is set on the slope");
            // the walls rise with it and keep standing on the floor
            foreach (Element w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElements())
                Assert.Equal(set.Max.Z, w.get_BoundingBox(null).Min.Z, 3);
            double cut, fill;
            TopoModel.Volumes(saved, out cut, out fill);
            Assert.True(cut > 1 && fill > 1, "a pad on a slope is cut uphill and filled downhill");

            // Edit: the terrain's kind reopens On Topography with its settings
            TopoParameters dp = new TopoParameters();
            Assert.True(TopoCommand.Capture(doc, graded, dp, out why), why);
            Assert.Equal(saved.Group, dp.Group);
            Assert.Equal(saved.Pads.Count, dp.Pads.Count);
            TestHost.OnShown<TopoDialog>(TestHost.Ok);
            Assert.Equal(Result.Succeeded, TopoCommand.Run(uidoc, dp, graded.Id, "Edit topography", ref message));
            // re-graded on the same pad: the building is not lifted again
            Assert.Equal(set.Min.Z, doc.GetElement(floor.Id).get_BoundingBox(null).Min.Z, 3);
            Assert.Equal(saved.Group, SettingsStore.Deserialize<TopoParameters>(SettingsStore.Load(
                new FilteredElementCollector(doc).OfClass(typeof(TopographySurface)).ToElements().Single()).Settings).Group);
        }

        [Fact]
        public void PadVolumes_FollowWhereThePadSits()
        {
            // a flat ground 20 m square at 0 with one 4 m pad in the middle
            TopoParameters p = new TopoParameters { X0 = 0, Y0 = 0, Nx = 21, Ny = 21, Step = 1.0, Margin = 0, Batter = 0.001, BatterCut = 0.001 };
            p.Z = new double[p.Nx * p.Ny];
            p.Pads.Add(new TopoPad { Loop = new double[] { 8, 8, 12, 8, 12, 12, 8, 12 }, Base = 0, Z = 0 });
            p.Place = TopoPlace.Keep;
            double cut, fill;
            p.Pads[0].Z = p.Pads[0].Base = 1;
            TopoModel.Volumes(p, out cut, out fill);
            Assert.Equal(0, cut, 3);
            Assert.InRange(fill, 16, 36);    // a metre over the pad's 4x4 m, its edge nodes counted whole
            p.Pads[0].Z = p.Pads[0].Base = -1;
            TopoModel.Volumes(p, out cut, out fill);
            Assert.Equal(0, fill, 3);
            Assert.InRange(cut, 16, 36);
        }

        [Fact]
        public void Terraces_HoldTheirTreadPastWhereAStraightBatterMeetsTheGround()
        {
            // flat ground at 0, a 4 m pad at 2.5 m, terraces of 2 m at 1 : 2
            TopoParameters p = new TopoParameters { X0 = -20, Y0 = -20, Nx = 45, Ny = 45, Step = 1.0, Margin = 0, Fall = 0, Edge = 2, TerraceH = 2, Batter = 2, BatterCut = 1.5 };
            p.Z = new double[p.Nx * p.Ny];
            p.Pads.Add(new TopoPad { Loop = new double[] { 0, 0, 4, 0, 4, 4, 0, 4 }, Base = 2.5, Z = 2.5 });
            p.Place = TopoPlace.Keep;
            List<TopoSite> sites = TopoModel.Sites(p);
            TopoSite site = sites[0];
            // 6.5 m out the batter would be down at the ground (at 5 m), but the first tread runs
            // to 7 m before its front drops to the ground
            Assert.Equal(site.Pad - 2, TopoModel.Graded(p, site.X1 + 6.5, (site.Y0 + site.Y1) / 2, sites), 3);
        }

        // ---- Landscape

        [Fact]
        public void Landscape_ShapesTheFloorFromDrawnShapes_AndEditReopensIt()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Floor floor = TestHost.First<Floor>(doc);
            LandscapeParameters init = new LandscapeParameters();
            string why, message = null;
            Assert.True(LandscapeService.Capture(doc, floor, init, out why), why);
            init.Shapes.Add(SketchShape.FromPoints(SketchKind.Spline, new List<Pt2> { new Pt2(-7, -2), new Pt2(0, 0), new Pt2(7, 3) }, false));
            init.Gap = 1.5;
            init.Zones.Add(new LandZone { Profile = LandProfile.Mound, Peak = 3 });
            int before = TestHost.All(doc).Count;
            using (new Boxes())
            {
                TestHost.OnShown<LandscapeDialog>(TestHost.Ok);
                Assert.Equal(Result.Succeeded, LandscapeCommand.Run(uidoc, init, null, null, ref message));
            }
            FamilyInstance main = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(e => SettingsStore.Load(e) != null && SettingsStore.Load(e).Kind == LandscapeService.Kind);
            LandscapeParameters saved = SettingsStore.Deserialize<LandscapeParameters>(SettingsStore.Load(main).Settings);
            // the line splits the floor in two pieces, each with its zone
            Assert.Equal(2, saved.Zones.Count);
            Assert.Equal(floor.UniqueId, saved.FloorId);

            // Edit: the landscape's kind reopens Landscape with its settings and replaces it
            using (new Boxes())
            {
                TestHost.OnShown<LandscapeDialog>(TestHost.Ok);
                Assert.Equal(Result.Succeeded, LandscapeCommand.Run(uidoc, saved, main, "Edit landscape", ref message));
            }
            Assert.False(main.IsValidObject);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(e => SettingsStore.Load(e) != null && SettingsStore.Load(e).Kind == LandscapeService.Kind));
        }

        [Fact]
        public void Landscape_WithNothingSelected_AsksForTheFloorAndBuildsOnIt()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Floor floor = TestHost.First<Floor>(doc);
            // a zone given its height before the floor is picked: the bare floor alone has nothing to build
            LandscapeParameters init = new LandscapeParameters();
            init.Zones.Add(new LandZone { Profile = LandProfile.Mound, Peak = 3 });
            string message = null;
            TestHost.AnswerPicks(uidoc, new[] { floor });
            TestHost.OkAfterPick<LandscapeDialog>(uidoc, f => ((Action)typeof(DialogBase).GetField("selPrimaryAction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f))());
            using (new Boxes())
                Assert.Equal(Result.Succeeded, LandscapeCommand.Run(uidoc, init, null, null, ref message));
            FamilyInstance main = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(e => SettingsStore.Load(e) != null && SettingsStore.Load(e).Kind == LandscapeService.Kind);
            Assert.Equal(floor.UniqueId, SettingsStore.Deserialize<LandscapeParameters>(SettingsStore.Load(main).Settings).FloorId);
        }

        // Grid lamps over a triangular floor: half of its box's 729 grid spots fall off the floor and
        // take none of the 600 lamps, so the lamps reach its far corner.
        [Fact]
        public void GridLamps_StandAcrossALargeFloor()
        {
            LandscapeParameters p = new LandscapeParameters { Floor = new List<double[]> { new double[] { -20, -20, 20, -20, 20, 20 } },
                LampType = 1, LampWhere = 2, LampSpacing = 1.5 };
            List<LandCell> cells = LandscapeModel.Cells(p, LandscapeModel.Pieces(p), 5000);
            // Mat 10 is a lamp's light
            Assert.Contains(cells, c => c.Mat == 10 && c.Outer.Average(q => q.X) > 16);
        }

        [Fact]
        public void LandscapeProfile_RisesOrDipsInsideItsZone()
        {
            LandscapeParameters p = new LandscapeParameters { Floor = new List<double[]> { new double[] { -5, -5, 5, -5, 5, 5, -5, 5 } } };
            foreach (var want in new[] { new { Profile = LandProfile.Mound, Sign = 1 }, new { Profile = LandProfile.Bowl, Sign = -1 } })
            {
                p.Zones = new List<LandZone> { new LandZone { Profile = want.Profile, Peak = 6 } };
                LandPiece piece = LandscapeModel.Pieces(p).Single();
                Func<double, double, double> z = LandscapeModel.Surface(piece, p.Smooth);
                Assert.Equal(want.Sign, Math.Sign(z(0, 0) - z(4.9, 0)));
            }
        }
    }
}
