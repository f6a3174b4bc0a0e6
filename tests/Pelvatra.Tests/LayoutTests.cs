using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;
using Xunit;

namespace Pelvatra.Tests
{
    /// <summary>
    /// Furniture Library and Smart Array behind their gates, on the host's starter project.
    /// </summary>
    public class LayoutTests
    {
        /// <summary>The window's OK button: its settings are read, then it closes with OK.</summary>
        static void Ok(DialogBase f) { typeof(DialogBase).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null); }

        /// <summary>Answers every message box with OK as it shows, until disposed.</summary>
        static IDisposable Boxes()
        {
            var stop = new CancellationTokenSource();
            new Thread(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                            if (f.GetType().Name.Contains("MessageBox") && f.Visible) { f.BeginInvoke(new Action(() => f.DialogResult = DialogResult.OK)); Thread.Sleep(300); }
                    }
                    catch { }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true }.Start();
            return stop;
        }

        [Fact]
        public void Furnish_places_pieces_inside_the_room()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Room room = TestHost.First<Room>(doc);
            int before = TestHost.All(doc).Count;
            RoomShape shape = FurnitureCommand.ShapeOf(doc, room);
            FurnitureCommand.Build(doc, shape, doc.GetElement(room.LevelId) as Level, new FurnitureParameters { Kind = RoomKind.Living });
            List<Element> added = TestHost.All(doc).Skip(before).ToList();
            Assert.NotEmpty(added);
            // The starter's walls stand on the 40 x 30 ft rectangle (their centre lines).
            foreach (Element e in added)
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null || !(e is FamilyInstance || e is DirectShape)) continue;
                Assert.True(bb.Min.X >= -1e-6 && bb.Min.Y >= -1e-6 && bb.Max.X <= 40 + 1e-6 && bb.Max.Y <= 30 + 1e-6, e.Name + " " + bb.Min + " " + bb.Max);
            }
        }

        [Fact]
        public void Array_grid_copies_then_edit_replaces_them()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Element src = TestHost.First<Floor>(doc);
            int before = TestHost.All(doc).Count;
            string msg = "";
            TestHost.OnShown<ArrayDialog>(Ok);
            Result r;
            using (Boxes()) r = ArrayCommand.Run(uidoc, src, new ArrayParameters { Mode = ArrayMode.Grid, CountX = 2, CountY = 2 }, null, ref msg);
            Assert.True(r == Result.Succeeded, msg);
            List<ElementId> copies = TestHost.All(doc).Skip(before).Select(e => e.Id).ToList();
            Assert.True(copies.Count >= 3, msg);

            TestHost.OnShown<ArrayDialog>(Ok);
            using (Boxes()) r = ArrayCommand.Run(uidoc, src, new ArrayParameters { Mode = ArrayMode.Linear, CountX = 2 }, copies, ref msg);
            Assert.True(r == Result.Succeeded, msg);
            Assert.All(copies, id => Assert.Null(doc.GetElement(id)));
        }
    }
}
