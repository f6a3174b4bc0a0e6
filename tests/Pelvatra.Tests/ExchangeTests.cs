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
        static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "pelvatra-cx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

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

        /// <summary>A box in metres as the scene file's triangle lines.</summary>
        static void Box(StringBuilder sb, string id, string name, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            sb.Append("O ").Append(id).Append(" group - ").Append(name).Append('\n');
            double[][] p = new double[8][];
            for (int i = 0; i < 8; i++) p[i] = new[] { (i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1 };
            int[][] faces = { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            foreach (int[] f in faces)
                foreach (int[] tri in new[] { new[] { f[0], f[1], f[2] }, new[] { f[0], f[2], f[3] } })
                {
                    sb.Append("T 0");
                    foreach (int k in tri) foreach (double v in p[k]) sb.Append(' ').Append(v.ToString(CultureInfo.InvariantCulture));
                    sb.Append('\n');
                }
        }

        [Fact]
        public void Receive_builds_walls_and_floor_from_a_scene()
        {
            string dir = Temp();
            string path = Path.Combine(dir, "to_revit.txt");
            var sb = new StringBuilder("FR SketchUp Test\nM 0 200 200 200 255 Grey\n");
            Box(sb, "1", "Wall A", 0, 0, 0, 6, 0.2, 3);
            Box(sb, "2", "Wall B", 0, 0, 0, 0.2, 5, 3);
            Box(sb, "3", "Floor slab", 0, 0, -0.2, 6, 5, 0);
            File.WriteAllText(path, sb.ToString());

            Document doc = new Document();
            CxScene s = ConnectReceive.Read(path);
            Assert.Equal(3, s.Objects.Count);
            string done = ConnectImportService.Build(doc, s, new ConnectImportOptions());
            Assert.True(N(doc, typeof(Wall)) >= 2, done);
            Assert.True(N(doc, typeof(Floor)) >= 1, done);
        }

        [Fact]
        public void Transfer_file_rebuilds_the_starter_in_an_empty_document()
        {
            Document doc = TestHost.Starter().Document;
            string path = Path.Combine(Temp(), "starter.pelvatra");
            TransferExport.Run(doc, path, s => { });
            Document empty = new Document();
            TransferImport.Run(empty, TransferImport.Read(path), s => { });
            foreach (Type t in new[] { typeof(Wall), typeof(Floor), typeof(Level) })
                Assert.Equal(N(doc, t),
                    N(empty, t));
        }
    }
}
