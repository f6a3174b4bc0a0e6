/*
 * Exercises the exchange paths between Revit and outside tools through a running LiveLink, the
 * scene files read back by ConnectReceive, and the transfer-file round trip. Each linked test
 * points XDG_CONFIG_HOME at a fresh temp folder, starts the link on the starter project and sends
 * a full copy. It then edits through committed transactions and calls Send. Results are read from
 * the exchange folder by polling state.txt and reading the files it names. Tests that start the
 * link stop it in a finally block, so a failed assert does not leave the link running for the next
 * test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>
    /// Live Connect's exchange folder, Receive on a scene file made here, and Older Revit's
    /// transfer file, behind their gates.
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// Each call makes a new uniquely named folder under the system temp path; nothing here
        /// deletes it.
        /// </summary>
        static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "pelvatra-cx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Counts every element of the given class in the document, with no category or view
        /// filter.
        /// </summary>
        static int N(Document doc, Type t) { return new FilteredElementCollector(doc).OfClass(t).ToElements().Count; }

        [Fact]
        public void Start_then_stop_ends_the_link()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
            Document doc = TestHost.Starter().Document;
            LiveLink.Start(doc);
            Assert.True(LiveLink.IsFor(doc));
            LiveLink.Stop();
            Assert.False(LiveLink.IsFor(doc));
        }

        /// <summary>
        /// The starter project with the link on, its changes heard as Revit reports them, and a
        /// first full send into a temp exchange folder.
        /// </summary>
        static Document Linked()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
            Document doc = TestHost.Starter().Document;
            // The link is registered on a new UIControlledApplication built over the document's
            // application, with a random AddInId, before it starts; only the SketchUp side is
            // sent, covering the whole project.
            LiveLink.Register(new UIControlledApplication(new Autodesk.Revit.ApplicationServices.ControlledApplication(doc.Application), new AddInId(Guid.NewGuid())));
            LiveLink.ToSketchUp = true; LiveLink.ToMax = false; LiveLink.WholeProject = true;
            LiveLink.Start(doc);
            LiveLink.Send(doc, true, false);
            return doc;
        }

        /// <summary>state.txt's SketchUp line once it names a push newer than <paramref name="after"/>: app, seq, full, delta, base.</summary>
        static string[] State(string after)
        {
            // Polls up to 200 times at 50 ms, about ten seconds in all. A missing or half-written
            // file raises an IOException (FileNotFoundException is one too), which is retried.
            // Only a first line of exactly five tab-separated fields whose sequence differs from
            // after is accepted, so passing "" takes any first push.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    string[] f = File.ReadAllText(Path.Combine(LiveLink.Folder, "state.txt")).Split('\n')[0].Split('\t');
                    if (f.Length == 5 && f[1] != after) return f;
                }
                catch (IOException) { }
                System.Threading.Thread.Sleep(50);
            }
            throw new TimeoutException("no new state.txt");
        }

        /// <summary>The element keys a SketchUp exchange file writes (its "E key ..." lines), or the "X key" removals.</summary>
        static string[] Keys(string file, string tag)
        {
            // The key is the second space-separated token of each line that starts with the tag
            // and a space.
            return File.ReadAllLines(Path.Combine(LiveLink.Folder, file)).Where(l => l.StartsWith(tag + " ")).Select(l => l.Split(' ')[1]).ToArray();
        }

        /// <summary>
        /// Keys are element ids written with invariant culture, so they compare directly with the
        /// keys in the exchange files.
        /// </summary>
        static string K(Element e) { return e.Id.Value.ToString(CultureInfo.InvariantCulture); }

        static void Edit(Document doc, Action a)
        {
            // The edit is committed at once, so the link sees it as one change before the next
            // Send.
            using (var t = new Transaction(doc, "edit")) { t.Start(); a(); t.Commit(); }
        }

        [Fact]
        public void Push_writes_only_the_changed_wall_and_sync_the_whole()
        {
            Document doc = Linked();
            try
            {
                // Fields: 2 names the full file, 3 the delta file, 4 the sequence the delta builds
                // on.
                string[] s0 = State("");
                string[] model = Keys(s0[2], "E");
                Wall w = TestHost.First<Wall>(doc);
                Assert.Contains(K(w), model);
                Assert.True(model.Length >= 5, string.Join(",", model));

                Edit(doc, () => w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(4.0));
                // Send returns how many elements it counted as changed: here only the one wall.
                Assert.Equal(1, LiveLink.Send(doc, false, false));
                string[] s1 = State(s0[1]);
                // The delta's base is the sequence of the full push before it.
                Assert.Equal(s0[1], s1[4]);
                Assert.Equal(new[] { K(w) }, Keys(s1[3], "E"));
                Func<string, string> line = file => File.ReadAllLines(Path.Combine(LiveLink.Folder, file)).Single(l => l.StartsWith("E " + K(w) + " "));
                Assert.NotEqual(line(s0[2]), line(s1[3]));
                // The full file written with a delta still carries every element, in whatever
                // order.
                Assert.Equal(model.OrderBy(k => k), Keys(s1[2], "E").OrderBy(k => k));

                LiveLink.Send(doc, true, false);
                string[] s2 = State(s1[1]);
                // A full send writes no delta, so that field is empty, and the wall's line in the
                // new full file matches the earlier delta line.
                Assert.Equal("", s2[3]);
                Assert.Equal(model.OrderBy(k => k), Keys(s2[2], "E").OrderBy(k => k));
                Assert.Equal(line(s1[3]), line(s2[2]));
            }
            finally { LiveLink.Stop(); }
        }

        [Fact]
        public void Push_counts_a_changed_shape_as_changed_and_sends_removals()
        {
            Document doc = Linked();
            try
            {
                string[] s = State("");
                Wall w = TestHost.First<Wall>(doc);
                Floor f = TestHost.First<Floor>(doc);
                // Moved and moved back: reported as changed, but the same shape is not sent again.
                Edit(doc, () => ElementTransformUtils.MoveElement(doc, w.Id, new XYZ(1, 0, 0)));
                Edit(doc, () => ElementTransformUtils.MoveElement(doc, w.Id, new XYZ(-1, 0, 0)));
                // Even with a count of 0, State still finds a new sequence, so a push is published
                // with no E records.
                Assert.Equal(0, LiveLink.Send(doc, false, false));
                s = State(s[1]);
                Assert.Empty(Keys(s[3], "E"));
                // A deleted element goes as a removal record and leaves the whole.
                Edit(doc, () => doc.Delete(f.Id));
                Assert.Equal(1, LiveLink.Send(doc, false, false));
                s = State(s[1]);
                Assert.Equal(new[] { K(f) }, Keys(s[3], "X"));
                Assert.DoesNotContain(K(f), Keys(s[2], "E"));
            }
            finally { LiveLink.Stop(); }
        }

        /// <summary>
        /// Start puts the SketchUp plugin where LoadLine says; run in the stand-in SketchUp
        /// (stubs/SketchUp/example.rb) on a Start and a Push, it builds, replaces and removes those
        /// elements, and the scene its Send to Revit wrote is what Receive builds.
        /// </summary>
        [Fact]
        public void SketchUp_plugin_follows_start_and_push_and_sends_back()
        {
            Document doc = Linked();
            try
            {
                // The version folder is made under ApplicationData before FindSketchUp(true) looks
                // for an install.
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp", "SketchUp 2024"));
                LiveLink.AppInfo su = LiveLink.FindSketchUp(true);
                // The plugin path is the first single-quoted part of the load line.
                string plugin = LiveLink.LoadLine(su).Split('\'')[1];
                Assert.True(File.Exists(plugin), plugin);
                string[] s0 = State("");
                Wall w = TestHost.First<Wall>(doc), added = null;
                Floor f = TestHost.First<Floor>(doc);
                Edit(doc, () =>
                {
                    added = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(5, 5, 0)), w.GetTypeId(), w.LevelId, 10, 0, false, false);
                    w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(14.0);
                    doc.Delete(f.Id);
                });
                // One added wall, one changed wall and one deleted floor give a count of 3.
                Assert.Equal(3, LiveLink.Send(doc, false, false));
                State(s0[1]);

                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "Pelvatra.sln"))) root = Path.GetDirectoryName(root);
                // ruby must be on the PATH; the script, the exchange folder and the plugin path
                // are each passed in double quotes.
                var psi = new System.Diagnostics.ProcessStartInfo("ruby", "\"" + Path.Combine(root, "stubs", "SketchUp", "example.rb") + "\" \""
                    + LiveLink.Folder + "\" \"" + plugin + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                string output;
                // Standard output and standard error are joined so that any assert failure shows
                // both.
                using (var p = System.Diagnostics.Process.Start(psi)) { output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(); }
                // What each step did, as "built 34": the key is the [id] that ends an element's name.
                Func<string, string[]> did = step => output.Split(new[] { "== " }, StringSplitOptions.None).Single(x => x.StartsWith(step + ":"))
                    .Split('\n').Skip(1).Where(l => l.Contains("[")).Select(l => l.Split(' ')[0] + " " + l.Substring(l.LastIndexOf('[') + 1).TrimEnd(']')).OrderBy(x => x).ToArray();
                Assert.Equal(Keys(s0[2], "E").Select(k => "built " + k).OrderBy(x => x), did("start"));
                // Sorted ordinally, the verbs come out as built, removed, replaced.
                Assert.Equal(new[] { "built " + K(added), "removed " + K(f), "replaced " + K(w) }, did("push"));
                Assert.True(LiveLink.Listening(su), output);

                // Take returns the path of a scene sent back, or null if there is none.
                string path = ConnectReceive.Take();
                Assert.True(path != null, output);
                CxScene s = ConnectReceive.Read(path);
                Assert.Equal(5, s.Objects.Count);
                int walls = N(doc, typeof(Wall));
                string done = ConnectImportService.Build(doc, s, new ConnectImportOptions());
                Assert.True(N(doc, typeof(Wall)) == walls + 5, done);
            }
            finally { LiveLink.Stop(); }
        }

        /// <summary>A box in metres as the scene file's triangle lines (in feet); without an id it goes into the object before.</summary>
        static void Box(StringBuilder sb, string id, string name, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // The corner index bits pick each coordinate: bit 0 picks x, bit 1 y and bit 2 z, so i
            // = 6 gives (x0, y1, z1). Each of the six quads is split into two triangles, which
            // makes 12 "T 0" lines per box. Each line carries nine coordinates converted to feet,
            // so 6 m becomes 6 / 0.3048 ≈ 19.685. With a null id no O line is written, and the
            // triangles join the object before.
            if (id != null) sb.Append("O ").Append(id).Append(" group - ").Append(name).Append('\n');
            double[][] p = new double[8][];
            for (int i = 0; i < 8; i++) p[i] = new[] { (i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1 };
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            foreach (int[] f in faces)
                foreach (int[] tri in new[] { new[] { f[0], f[1], f[2] }, new[] { f[0], f[2], f[3] } })
                {
                    sb.Append("T 0");
                    foreach (int k in tri) foreach (double v in p[k]) sb.Append(' ').Append((v / 0.3048).ToString(CultureInfo.InvariantCulture));
                    sb.Append('\n');
                }
        }

        [Fact]
        public void Receive_builds_walls_with_their_openings_and_floor_from_a_scene()
        {
            string dir = Temp();
            string path = Path.Combine(dir, "to_revit.txt");
            // A source header and material 0 come before any object.
            var sb = new StringBuilder("FR SketchUp Test\nM 0 200 200 200 255 Grey\n");
            Box(sb, "1", "Wall A", 0, 0, 0, 6, 0.2, 3);
            Box(sb, "2", "Wall B", 0, 0, 0, 0.2, 5, 3);
            Box(sb, "3", "Floor slab", 0, 0, -0.2, 6, 5, 0);
            // Wall C is modelled around a 1 m x 2.1 m door gap; a window object sits in Wall A.
            Box(sb, "4", "Wall C", 5.8, 0, 0, 6, 2, 3);
            // The three boxes of Wall C fill y 0–2 and 3–5 at full height, and y 2–3 above 2.1 m.
            // That leaves a gap 1 m wide and 2.1 m high that reaches the floor.
            Box(sb, null, null, 5.8, 3, 0, 6, 5, 3);
            Box(sb, null, null, 5.8, 2, 2.1, 6, 3, 3);
            // The window box spans x 2–3.2 and z 1–2.2 inside Wall A's thickness, so it is 1.2 m
            // wide and 1.2 m high.
            Box(sb, "5", "Window", 2, 0, 1, 3.2, 0.2, 2.2);
            File.WriteAllText(path, sb.ToString());

            Document doc = new Document();
            CxScene s = ConnectReceive.Read(path);
            // There are five objects because the two unnamed boxes merge into Wall C.
            Assert.Equal(5, s.Objects.Count);
            CxOpening door = s.Walls.Where(w => w.Source == "4").SelectMany(w => w.Openings).Single();
            Assert.True(door.Door);
            Assert.Equal(1.0, door.Width, 1);
            Assert.Equal(2.1, door.Height, 1);
            CxOpening window = s.Walls.Where(w => w.Source == "1").SelectMany(w => w.Openings).Single();
            Assert.False(window.Door);
            Assert.Equal("Window", window.FromObject);
            Assert.Equal(1.2, window.Height, 1);
            string done = ConnectImportService.Build(doc, s, new ConnectImportOptions());
            Assert.True(N(doc, typeof(Wall)) >= 3, done);
            Assert.True(N(doc, typeof(Floor)) >= 1, done);
            // Each opening takes a door or window type of the project, sized to it, hosted by its wall.
            var placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Host is Wall).ToList();
            Assert.True(placed.Count == 2, done);
            foreach (var (cat, o) in new[] { (BuiltInCategory.OST_Doors, door), (BuiltInCategory.OST_Windows, window) })
            {
                // A built-in category's id value equals the enum value, so the cast picks the door
                // or the window.
                FamilyInstance i = placed.Single(x => x.Category.Id.Value == (long)cat);
                // Opening sizes are in metres and type parameters in feet, compared to six decimal
                // places: 1 m is about 3.2808 ft.
                Assert.Equal(o.Width / 0.3048, i.Symbol.LookupParameter("Width").AsDouble(), 6);
                Assert.Equal(o.Height / 0.3048, i.Symbol.LookupParameter("Height").AsDouble(), 6);
            }
        }

        [Fact]
        public void Transfer_file_rebuilds_the_starter_in_an_empty_document()
        {
            Document doc = TestHost.Starter().Document;
            string path = Path.Combine(Temp(), "starter.pelvatra");
            // The progress callbacks are ignored; the import reads back only what the export wrote
            // to the file.
            TransferExport.Run(doc, path, s => { });
            Document empty = new Document();
            TransferImport.Run(empty, TransferImport.Read(path), s => { });
            foreach (Type t in new[] { typeof(Wall), typeof(Floor), typeof(Level) })
                Assert.Equal(Each(doc, t), Each(empty, t));
        }

        /// <summary>Each element of a class as its name and place: a level's elevation, else the box round its geometry.</summary>
        static string[] Each(Document doc, Type t)
        {
            // Levels are described by elevation and other elements by their bounding-box corners,
            // to three decimals. Sorting makes the comparison independent of collector order, so
            // both documents must hold the same names at the same places.
            Func<XYZ, string> p = q => string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", q.X, q.Y, q.Z);
            return new FilteredElementCollector(doc).OfClass(t).ToElements()
                .Select(e => e.Name + " " + (e is Level l ? l.Elevation.ToString("0.###", CultureInfo.InvariantCulture)
                    : p(e.get_BoundingBox(null).Min) + p(e.get_BoundingBox(null).Max)))
                .OrderBy(x => x).ToArray();
        }
    }
}
