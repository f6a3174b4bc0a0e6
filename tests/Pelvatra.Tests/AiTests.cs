/*
 * Exercises the add-in's AI features against the test host's starter document, with the network
 * and the model's answers supplied by the tests: the chat's build tools, a full chat session,
 * saving a Dynamo graph, AI Render's capture and preview window, Image to 3D with its GLB and QR
 * output, and Plan to 3D from a JSON reading, a DXF and a PDF. Windows are answered through
 * TestHost.OnShown callbacks registered before ShowDialog, which run while the dialog is up. The
 * chat test swaps CloudHttp's private static HTTP client for a canned handler by reflection and
 * puts the original back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>
    /// Pelvatra AI (the chat's build tools), AI Render, Image to 3D and Plan to 3D, each behind the
    /// AI gate and the network: what the model or the reader would answer is handed in here.
    /// </summary>
    public class AiTests
    {
        /// <summary>
        /// Test JSON is written with single quotes and turned into double quotes before parsing, so
        /// no string value here can hold an apostrophe; the cast assumes the text is a top-level
        /// object.
        /// </summary>
        static Dictionary<string, object> Json(string s) { return (Dictionary<string, object>)MiniJson.Parse(s.Replace('\'', '"')); }

        /// <summary>
        /// Counts every element TestHost.All returns; the tests compare counts before and after a
        /// call to show that something was made or that a change was rolled back.
        /// </summary>
        static int Count(Document doc) { return TestHost.All(doc).Count; }

        static Dictionary<string, object> Script(UIDocument ui, string code)
        {
            // Calls the run_csharp tool with a fixed title; the result is read as a dictionary
            // whose keys the tests use are new_elements, result and log.
            return (Dictionary<string, object>)AiBuild.Run(ui, "run_csharp", new Dictionary<string, object> { { "title", "t" }, { "code", code } });
        }

        // ---- Pelvatra AI ----

        [Fact]
        public void ChatOpensBehindTheGate()
        {
            TestHost.Starter();
            RevitBridge.Init();
            // Revit's main window, which owns the chat
            using (var main = new System.Windows.Forms.Form())
            {
                // The visible form must exist before AiChatWindow.Open, since it plays the main
                // window that owns the chat.
                main.Show();
                AiChatWindow.Open();
                // The finally block closes the chat even when the assertion fails, so the window
                // does not outlive the test.
                try { Assert.True(AiChatWindow.Instance.Visible); }
                finally { AiChatWindow.Instance.Close(); }
            }
        }

        [Fact]
        public void BuildMassingBuildsItsPieces()
        {
            UIDocument ui = TestHost.Starter();
            int before = Count(ui.Document);
            // Two parts, a prism on the rectangle [0,0,10,8] with height 4 and a tube through two
            // points with radius 0.2, so "pieces" is expected to be 2, one per part.
            var r = (Dictionary<string, object>)AiBuild.Run(ui, "build_massing", Json(
                "{'step':'Podium','layer':'Podium','parts':[{'shape':'prism','rect':[0,0,10,8],'height':4},{'shape':'tube','points':[[0,0,4],[5,0,8]],'radius':0.2}]}"));
            Assert.Equal(2, Convert.ToInt32(r["pieces"]));
            Assert.True(Count(ui.Document) > before);
            // Describe gets only the step and layer, not the parts; the piece count in its text
            // can come only from the result r.
            Assert.Contains("2 pieces", AiBuild.Describe("build_massing", Json("{'step':'Podium','layer':'Podium'}"), r));
        }

        [Fact]
        public void RunCsharpMakesAndReportsItsElements()
        {
            UIDocument ui = TestHost.Starter();
            // The script builds a closed square loop through kit.P points, extrudes it up along Z
            // by kit.M(3) and returns the DirectShape made by kit.Shape, so the tool should report
            // exactly one new element and hand back that shape.
            var r = Script(ui,
                "var lv = kit.Level();\n" +
                "var loop = new CurveLoop();\n" +
                "loop.Append(Line.CreateBound(kit.P(0,0,0), kit.P(2,0,0))); loop.Append(Line.CreateBound(kit.P(2,0,0), kit.P(2,2,0)));\n" +
                "loop.Append(Line.CreateBound(kit.P(2,2,0), kit.P(0,2,0))); loop.Append(Line.CreateBound(kit.P(0,2,0), kit.P(0,0,0)));\n" +
                "var s = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, kit.M(3));\n" +
                "var ds = kit.Shape(new List<GeometryObject> { s }, \"box\");\n" +
                "kit.Log(\"on \" + lv.Name);\n" +
                "return ds;");
            Assert.Equal(1, Convert.ToInt32(r["new_elements"]));
            // "result" holds the returned element as a numeric id, which RevitCompat.Id turns back
            // into an ElementId for the lookup.
            long id = Convert.ToInt64(r["result"]);
            Assert.IsType<DirectShape>(ui.Document.GetElement(RevitCompat.Id(id)));
            // kit.Log lines are gathered in order into the "log" list; the first is the one
            // written with the level's name.
            Assert.StartsWith("on ", (string)((List<object>)r["log"])[0]);
        }

        [Fact]
        public void RunCsharpRefusesAndUndoes()
        {
            UIDocument ui = TestHost.Starter();
            int before = Count(ui.Document);
            // files are refused by the compiler, with its message
            var e = Assert.Throws<InvalidOperationException>(() => Script(ui, "System.IO.File.WriteAllText(\"x.txt\", \"x\");"));
            Assert.Contains("nothing was changed", e.Message);
            Assert.Contains("System.IO", e.Message);
            // a compile error is given in the code's own line
            e = Assert.Throws<InvalidOperationException>(() => Script(ui, "int a = 1;\nint b = ;"));
            Assert.Contains("line 2:", e.Message);
            // an endless loop is stopped and what it made is undone
            e = Assert.Throws<InvalidOperationException>(() => Script(ui,
                "kit.Level(\"Loop\", 9);\nwhile (true) { }"));
            Assert.Contains("ran too long", e.Message);
            Assert.Contains("undone", e.Message);
            // This one check covers all three refusals, since each should leave the element count
            // where it started.
            Assert.Equal(before, Count(ui.Document));
        }

        /// <summary>The cloud's chat answers, in its own format, handed in turn to the add-in's HTTP client; what the add-in sent is kept.</summary>
        sealed class ChatAnswers : HttpMessageHandler
        {
            public readonly List<Dictionary<string, object>> Sent = new List<Dictionary<string, object>>();
            readonly Queue<object> answers;
            public ChatAnswers(params object[] a) { answers = new Queue<object>(a); }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage rq, CancellationToken ct)
            {
                bool chat = rq.RequestUri.AbsolutePath == "/v1/chat";
                // The body is read synchronously with .Result so the parsed request can be stored
                // before the canned reply goes back.
                if (chat) Sent.Add((Dictionary<string, object>)MiniJson.Parse(rq.Content.ReadAsStringAsync().Result));
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                    { Content = new StringContent(MiniJson.Write(chat ? answers.Dequeue() : MiniJson.Obj("ok", false))) });
            }
        }

        /// <summary>
        /// Builds one cloud reply: ok true, the stop reason ("tool_use" or "end_turn") and the
        /// content blocks as a list.
        /// </summary>
        static object Answer(string stop, params object[] blocks) { return MiniJson.Obj("ok", true, "stop_reason", stop, "content", blocks.ToList()); }

        static object Text(string t) { return MiniJson.Obj("type", "text", "text", t); }

        /// <summary>A chat turn whose first answer calls run_csharp goes on to a second round with the tool's result,
        /// and the next message of the same chat is sent too.</summary>
        [Fact]
        public void ChatTurnSendsItsToolResultsBackAndTheNextMessage()
        {
            UIDocument ui = TestHost.Starter();
            RevitBridge.Init();
            // Walls already in the starter are counted first, so the final check can look for
            // exactly two more.
            int walls = new FilteredElementCollector(ui.Document).OfClass(typeof(Wall)).Count();
            string code = "var t = doc.GetDefaultElementTypeId(ElementTypeGroup.WallType); var lv = kit.Level();\n" +
                "Wall.Create(doc, Line.CreateBound(kit.P(0,-5,0), kit.P(4,-5,0)), t, lv.Id, kit.M(3), 0, false, false);\n" +
                "Wall.Create(doc, Line.CreateBound(kit.P(4,-5,0), kit.P(4,-9,0)), t, lv.Id, kit.M(3), 0, false, false);";
            // Three replies in order: the first answers the first message with a text block and a
            // run_csharp call with id "w1", the second answers the tool result, and the third
            // answers the second user message.
            var cloud = new ChatAnswers(
                Answer("tool_use", Text("Two walls."), MiniJson.Obj("type", "tool_use", "id", "w1", "name", "run_csharp", "input", MiniJson.Obj("title", "Two walls", "code", code))),
                Answer("end_turn", Text("Both walls stand.")),
                Answer("end_turn", Text("Nothing more to do.")));
            var session = new AiSession();
            var said = new List<string>();
            session.Said += said.Add;
            // The private static field "client" is read, kept in own and replaced by a client on
            // the canned handler; the finally block restores it so later code gets the original
            // client back.
            var http = typeof(CloudHttp).GetField("client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            object own = http.GetValue(null);
            http.SetValue(null, new HttpClient(cloud));
            try
            {
                // each request on the chat's worker thread, Revit's main thread running what it raises
                foreach (string text in new[] { "Two walls south of the room", "Thanks" })
                {
                    Exception error = null;
                    // Ask runs on a separate thread and any exception is caught into error,
                    // because an exception thrown on another thread would not fail the test by
                    // itself.
                    var worker = new Thread(() => { try { session.Ask(text, null); } catch (Exception ex) { error = ex; } });
                    worker.Start();
                    while (!worker.Join(20)) ExternalEvent.RunRaised(new UIApplication(ui));
                    Assert.Null(error);
                }
            }
            finally { http.SetValue(null, own); }
            Assert.Equal(walls + 2, new FilteredElementCollector(ui.Document).OfClass(typeof(Wall)).Count());
            // Three chat requests: the first message, the round that returns the tool result, and
            // the second message, "Thanks".
            Assert.Equal(3, cloud.Sent.Count);
            // In the second request, the first content block of the last message is the tool
            // result, tied to the call by tool_use_id and carrying the run's result dictionary as
            // JSON text.
            var back = (Dictionary<string, object>)((List<object>)((Dictionary<string, object>)((List<object>)cloud.Sent[1]["messages"]).Last())["content"])[0];
            Assert.Equal("w1", back["tool_use_id"]);
            Assert.Contains("\"new_elements\":2", (string)back["content"]);
            // Said fires once for each text block the cloud returned, across both turns, in the
            // order they came.
            Assert.Equal(new[] { "Two walls.", "Both walls stand.", "Nothing more to do." }, said);
        }

        /// <summary>
        /// Mono reads HOME (its Documents folder) once, at start: the tool runs in a child process
        /// whose HOME is a temp folder, never the user's.
        /// </summary>
        [Fact]
        public void SaveDynamoWritesThePythonGraph()
        {
            // A fresh temp folder acts as the child process's home, so the graph lands under it
            // and the folder can be deleted afterwards.
            string home = Path.Combine(Path.GetTempPath(), "pelvatra-ai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            try
            {
                string addin = typeof(AiScript).Assembly.Location, exe = Path.Combine(home, "dyn.exe");
                // A tiny console program is compiled that references the add-in assembly, calls
                // AiScript.SaveDynamo with a name and a Python body, and prints the "path" from
                // its result.
                var cp = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Core.dll", addin }, exe) { GenerateExecutable = true };
                var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
                    "class P { static void Main() { System.Console.Write(((System.Collections.Generic.Dictionary<string, object>)" +
                    "RevitParametricFacade.Core.AiScript.SaveDynamo(RevitParametricFacade.Core.MiniJson.Obj(\"name\", \"Grid\", \"python\", \"OUT = 42\")))[\"path\"]); } }");
                Assert.False(built.Errors.HasErrors);
                // The program runs under mono with its output redirected, HOME set to the temp
                // folder, and MONO_PATH pointing at the add-in's and the Revit API's folders so it
                // can load both assemblies.
                var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                psi.EnvironmentVariables["HOME"] = home;
                psi.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(addin) + Path.PathSeparator + Path.GetDirectoryName(typeof(Document).Assembly.Location);
                string path;
                // Standard error is appended to the output, so on failure the assertion message
                // below shows the child's error text instead of only a wrong path.
                using (var p = System.Diagnostics.Process.Start(psi)) { path = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(); }
                // The graph is expected at HOME/Pelvatra/Dynamo/<name>.dyn, here Grid.dyn.
                Assert.True(path == Path.Combine(home, "Pelvatra", "Dynamo", "Grid.dyn"), path);
                var g = (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(path));
                // The saved graph's first node carries the Python body unchanged in its "Code"
                // field.
                Assert.Equal("OUT = 42", ((Dictionary<string, object>)((List<object>)g["Nodes"])[0])["Code"]);
            }
            finally { Directory.Delete(home, true); }
        }

        // ---- AI Render ----

        [Fact]
        public void RenderCapturesTheViewIntoTheWindow()
        {
            UIDocument ui = TestHost.Starter();
            View view = ui.ActiveView;
            // Capture writes a PNG of the view and returns its path; 2048 becomes the image's
            // width.
            string png = RenderCapture.Capture(ui.Document, view, 2048);
            using (var img = Image.FromFile(png)) Assert.Equal(2048, img.Width);
            // a render handed back (red) shows beside the captured view (white), split at the middle
            int white = -1, red = -1;
            string info = null;
            // The callback runs while the dialog is open: it hands in a solid red render with 40
            // credits left, reads the label that mentions "render(s)", and captures the preview
            // canvas to a bitmap.
            TestHost.OnShown<RenderDialog>(f =>
            {
                var render = new Bitmap(2048, 2048);
                using (var g = Graphics.FromImage(render)) g.Clear(Color.Red);
                f.Rendered(new List<Image> { render }, null, 40);
                info = f.Controls.OfType<Control>().SelectMany(Descendants).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.Contains("render(s)"));
                Control canvas = f.Controls.OfType<Control>().SelectMany(Descendants).First(c => c.GetType().Name == "PreviewCanvas");
                using (var shot = new Bitmap(canvas.Width, canvas.Height))
                {
                    canvas.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
                    // A single row is scanned, three quarters of the way down the canvas height
                    // less 74 px, and the first white and first red pixels from the left are
                    // recorded.
                    int y = (shot.Height - 74) * 3 / 4;
                    for (int x = 0; x < shot.Width; x++)
                    {
                        int c = shot.GetPixel(x, y).ToArgb();
                        if (white < 0 && c == Color.White.ToArgb()) white = x;
                        if (red < 0 && c == Color.Red.ToArgb()) red = x;
                    }
                }
                // Closing the form ends ShowDialog below, so the assertions run only after the
                // callback has stored its results.
                f.Close();
            });
            using (var dlg = new RenderDialog(ui.Document, png, view.Name)) dlg.ShowDialog();
            // The captured white view must appear to the left of the red render, which is what a
            // side-by-side split shows.
            Assert.True(white >= 0 && red > white, white + " " + red);
            Assert.Contains("40 credits left", info);
        }

        /// <summary>
        /// Yields the control first, then all of its descendants depth-first, so the dialog's
        /// labels and canvas can be found at any nesting depth.
        /// </summary>
        static IEnumerable<Control> Descendants(Control c) { return new[] { c }.Concat(c.Controls.OfType<Control>().SelectMany(Descendants)); }

        // ---- Image to 3D ----

        const string Chair =
            "{'name':'Chair','parts':[" +
            "{'type':'box','name':'seat','material':'Wood','x':0,'y':0,'z':0.45,'width':0.5,'depth':0.5,'height':0.05}," +
            "{'type':'cylinder','name':'leg','material':'Steel','x':0.2,'y':0.2,'z':0,'radius':0.02,'height':0.45}]," +
            "'materials':{'Wood':'Oak','Steel':'Steel'}}";

        [Fact]
        public void ImageTo3DBuildsTheObjectAndExportsItsGlbAndQr()
        {
            UIDocument ui = TestHost.Starter();
            Document doc = ui.Document;
            // the photo window opens with its defaults (the reading itself is the cloud's)
            TestHost.OnShown<ImageModelDialog>(f => TestHost.Close(f, DialogResult.Cancel));
            // The dialog only has to open with the document's materials and be cancelled; building
            // the object does not go through it.
            using (var dlg = new ImageModelDialog(FacadeRunner.CollectMaterials(doc))) Assert.Equal(DialogResult.Cancel, dlg.ShowDialog());
            // The chair spec has a 0.5 x 0.5 m seat box 0.05 m thick at z 0.45 and a steel leg
            // cylinder of radius 0.02 and height 0.45, with their material names mapped in
            // "materials".
            ModelSpec spec = ModelSpec.FromJson(Json(Chair));
            // The family instance is placed at the origin, and its stored settings record mark it
            // as a model built from a spec.
            FamilyInstance fi = ObjectService.Build(doc, spec, XYZ.Zero, FacadeRunner.CollectMaterials(doc));
            Assert.Equal(ObjectService.KindModel, SettingsStore.Load(fi).Kind);

            double w, d, h; int tris;
            List<GlbPart> parts = ArExport.Collect(doc, new List<ElementId> { fi.Id }, out w, out d, out h, out tris);
            // The seat centred on z 0.45 with height 0.05 reaches 0.45 + 0.05 / 2 = 0.475, the top
            // of the object.
            Assert.Equal(0.475, h, 3);   // the seat's box is centred on its point
            byte[] glb = GlbWriter.Write(parts);
            var model = SharpGLTF.Schema2.ModelRoot.ParseGLB(new ArraySegment<byte>(glb));
            // The triangle count Collect reports must equal the GLB's own, the sum over all
            // primitives of index count / 3, as SharpGLTF reads it back.
            Assert.Equal(tris, model.LogicalMeshes.SelectMany(m => m.Primitives).Sum(p => p.GetIndices().Count / 3));

            QrCode q = QrCode.Encode("https://example.org/ar/chair");
            using (Bitmap b = q.ToBitmap(4))
            {
                // A 4-module quiet zone on each side adds 8 modules, and at 4 px per module the
                // width is (Size + 8) * 4.
                Assert.Equal((q.Size + 8) * 4, b.Width);
                // Pixel (16,16) is the first module inside the 4-module (16 px) quiet zone, the
                // top-left corner of a finder pattern, which is always dark.
                Assert.Equal(Color.Black.ToArgb(), b.GetPixel(16, 16).ToArgb());   // the finder's corner
            }
        }

        // ---- Plan to 3D ----

        // A 10 x 6 m room at 0.02 m a pixel (a 100 px scale bar of 2 m), a door in its south wall.
        const string Plan =
            "{'scale':{'x1':0,'y1':380,'x2':100,'y2':380,'meters':2}," +
            "'walls':[{'x1':50,'y1':50,'x2':550,'y2':50,'kind':'exterior','thickness':10}," +
            "{'x1':550,'y1':50,'x2':550,'y2':350,'kind':'exterior','thickness':10}," +
            "{'x1':550,'y1':350,'x2':50,'y2':350,'kind':'exterior','thickness':10}," +
            "{'x1':50,'y1':350,'x2':50,'y2':50,'kind':'exterior','thickness':10}]," +
            "'openings':[{'kind':'door','x':300,'y':350,'width':45}]," +
            "'rooms':[{'name':'Living','x':300,'y':200}]}";

        static void LoadDoorFamily(Document doc)
        {
            // Writes an empty .rft as the template, creates a family document from it, sets its
            // category to Doors, saves it and loads it into doc, so Plan to 3D has a door family
            // to place.
            string dir = Path.Combine(Path.GetTempPath(), "pelvatra-ai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string template = Path.Combine(dir, "Door.rft");
            File.WriteAllText(template, "");
            Document fd = doc.Application.NewFamilyDocument(template);
            fd.OwnerFamily.FamilyCategory = fd.Settings.Categories.get_Item(BuiltInCategory.OST_Doors);
            fd.SaveAs(Path.Combine(dir, "Door.rfa"));
            fd.LoadFamily(doc);
        }

        [Fact]
        public void PlanTo3DBuildsTheReadingWithItsDoorOnStackedStoreys()
        {
            UIDocument ui = TestHost.Starter();
            Document doc = ui.Document;
            LoadDoorFamily(doc);
            TestHost.OnShown<PlanTo3DDialog>(f => TestHost.Close(f, DialogResult.Cancel));
            using (var dlg = new PlanTo3DDialog(PlanTo3DService.Choices(doc), FacadeRunner.CollectMaterials(doc))) Assert.Equal(DialogResult.Cancel, dlg.ShowDialog());
            // Ids already present are kept so the walls and doors this build adds can be picked
            // out afterwards.
            var before = new HashSet<long>(TestHost.All(doc).Select(x => x.Id.Value));
            // The scale bar runs 100 px (x 0 to 100) for 2 m, giving 2 / 100 = 0.02 m per pixel;
            // the walls span 500 x 300 px, i.e. 10 x 6 m, and the door is 45 px = 0.9 m wide.
            PlanReading reading = PlanReading.FromJson(Json(Plan), 600, 400);
            Assert.Equal(0.02, reading.ReadScale, 6);
            PlanBuild b = PlanTo3D.Build(reading, reading.ReadScale);
            Assert.Equal(4, b.Walls.Count);
            // The door's opening is attached to one of the four walls; an index of -1 would mean
            // it matched none.
            Assert.True(b.Openings.Single().Wall >= 0);

            // One extra storey on top of the ground one gives two levels; furniture and stairs are
            // switched off so only walls and doors are added.
            var s = new PlanSettings { ExtraStoreys = 1, Furniture = false, Stairs = false };
            PlanTo3DService.BuildStoreys(doc, b, s, XYZ.Zero, FacadeRunner.CollectMaterials(doc));

            // the plan's walls stand on two levels, a wall height apart
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => !before.Contains(x.Id.Value))
                .GroupBy(x => ((Level)doc.GetElement(x.LevelId)).Elevation).OrderBy(g => g.Key).ToList();
            Assert.Equal(new[] { 4, 4 }, levels.Select(g => g.Count()));
            // Revit measures length in feet internally, so a 3 m storey height is 3 / 0.3048 ≈
            // 9.843 ft between the two levels.
            Assert.Equal(3.0 / 0.3048, levels[1].Key - levels[0].Key, 3);
            var doors = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_Doors)
                .Cast<FamilyInstance>().Where(x => !before.Contains(x.Id.Value)).ToList();
            // One door per storey, each hosted by one of that storey's walls.
            Assert.Equal(2, doors.Count);
            Assert.All(doors, x => Assert.IsType<Wall>(x.Host));
        }

        // A 12 x 8 m outline (a closed polyline) with a wall line across it, drawn in metres.
        const string Dxf =
            "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n6\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" +
            "0\nLWPOLYLINE\n8\nWALLS\n90\n4\n70\n1\n10\n2\n20\n1\n10\n14\n20\n1\n10\n14\n20\n9\n10\n2\n20\n9\n" +
            "0\nLINE\n8\nWALLS\n10\n8\n20\n1\n30\n0\n11\n8\n21\n9\n31\n0\n0\nENDSEC\n0\nEOF\n";

        // A 10 x 5 inch page (720 x 360 pt) with a rectangle outlined 10 pt thick.
        static string Pdf()
        {
            // Sets the line width to 10 and strokes a closed rectangle from (100,100) to (620,260)
            // in points, measured from the page's bottom-left corner.
            string draw = "10 w 100 100 m 620 100 l 620 260 l 100 260 l h S";
            string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 720 360] /Contents 4 0 R >>",
                "<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream" };
            var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
            var at = new List<int>();
            // Each object's character offset is recorded before it is written; the cross-reference
            // table needs these offsets, and the text is all ASCII, so character and byte offsets
            // coincide.
            for (int i = 0; i < objs.Length; i++) { at.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            // The table has five entries: the free object 0 and the four objects, each written as
            // a 10-digit offset.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            foreach (int a in at) pdf.Append(a.ToString("D10")).Append(" 00000 n \n");
            return pdf.Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n").ToString();
        }

        [Fact]
        public void PlanTo3DReadsTheScaleOfItsCadAndPdfPlans()
        {
            UIDocument ui = TestHost.Starter();
            Document doc = ui.Document;
            string file = Path.Combine(Path.GetTempPath(), "pelvatra-ai-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file + ".dxf", Dxf);
            File.WriteAllText(file + ".pdf", Pdf());
            try
            {
                PlanChoices ch = PlanTo3DService.Choices(doc);
                int before = Count(doc);
                double mpp, w, d;
                // the file's own units: metres
                using (Bitmap b = PlanTo3DService.RenderDwg(file + ".dxf", "Default", out mpp, out w, out d))
                {
                    Assert.Equal(12, w, 6);
                    Assert.Equal(8, d, 6);
                    // The longer side, 12 m, is drawn at 3200 px, so each pixel is 12 / 3200 =
                    // 0.00375 m.
                    Assert.Equal(12.0 / 3200, mpp, 9);          // the longer side drawn at 3200 px
                    // 3280 is 80 px more than the 3200 px drawing.
                    Assert.Equal(3280, b.Width);
                }
                // the units the user chose instead
                using (PlanTo3DService.RenderDwg(file + ".dxf", "Millimeter", out mpp, out w, out d)) Assert.Equal(0.012, w, 9);

                // the PDF page at 200 dpi: its print size (what the 1:N mode scales) is the page's
                using (Bitmap b = ch.RenderPdf(file + ".pdf", 1))
                {
                    Assert.Equal(200, b.HorizontalResolution);
                    // At 200 dpi the 720 pt (10 in) width comes to 2000 px, and 2000 / 200 *
                    // 0.0254 = 0.254 m; the 360 pt height gives 0.127 m the same way.
                    Assert.Equal(0.254, 0.0254 / b.HorizontalResolution * b.Width, 3);
                    Assert.Equal(0.127, 0.0254 / b.VerticalResolution * b.Height, 3);
                    // The page is 1000 px tall; the rectangle's top edge at 260 pt from the bottom
                    // is 100 pt from the top, i.e. 100 / 72 * 200 ≈ 278 px, which lands on the
                    // dark stroke, while y 500 px falls inside the rectangle on blank page.
                    Assert.True(b.GetPixel(1000, 278).GetBrightness() < 0.2f && b.GetPixel(1000, 500).GetBrightness() > 0.9f);
                }
                Assert.Equal(before, Count(doc));               // the import and the image type are rolled back
            }
            finally { File.Delete(file + ".dxf"); File.Delete(file + ".pdf"); }
        }
    }
}
