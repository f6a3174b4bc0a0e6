/*
 * Tests furniture layout, the family library browser and the array tool on the host's starter
 * project, and the layout models on plain shapes. The document tests count elements before a
 * command runs and take everything listed after that count as its output. Dialogs are answered by
 * TestHost.OnShown callbacks registered before the call that opens them. Boxes dismisses message
 * boxes from a background thread while a command runs. The pure-model tests build rooms, tiers and
 * footprints in metres and check each placement against bounds worked out from those sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

        /// <summary>Answers every message box with OK as it shows, until disposed.</summary>
        static IDisposable Boxes()
        {
            // The event is never set; disposing it closes the handle, so the next WaitOne throws
            // ObjectDisposedException and the watch thread ends.
            var stop = new ManualResetEvent(false);
            new Thread(() =>
            {
                try
                {
                    // Polls every 50 ms. A false result means the timeout passed and the loop
                    // scans again.
                    while (!stop.WaitOne(50))
                    {
                        try
                        {
                            // The open forms are copied first because the list changes as boxes
                            // close. BeginInvoke sets DialogResult on the form's own thread, which
                            // closes a modal box. The 300 ms pause gives it time to close before
                            // the next scan. Any error from a form closing mid-scan is swallowed
                            // and polling goes on.
                            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                                if (f.GetType().Name.Contains("MessageBox") && f.Visible) { f.BeginInvoke(new Action(() => f.DialogResult = DialogResult.OK)); Thread.Sleep(300); }
                        }
                        catch { }
                    }
                }
                // Disposed: the run is over and the watch ends.
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return stop;
        }

        [Fact]
        public void Furnish_places_pieces_inside_the_room_clear_of_walls_and_door()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Room room = TestHost.First<Room>(doc);
            // Elements created by the build are the ones listed past this count.
            int before = TestHost.All(doc).Count;
            // The room's outline and doors as the layout reads them; the starter room has exactly
            // one door.
            RoomShape shape = FurnitureCommand.ShapeOf(doc, room);
            Assert.Single(shape.Doors);
            FurnitureCommand.Build(doc, shape, doc.GetElement(room.LevelId) as Level, new FurnitureParameters { Kind = RoomKind.Living });
            List<Element> added = TestHost.All(doc).Skip(before).ToList();
            Assert.NotEmpty(added);
            // The starter's walls stand on the 40 x 30 ft rectangle (their centre lines); the door
            // is in the back wall (y = 30) at x = 37 and swings its width into the room.
            double h = TestHost.First<Wall>(doc).Width / 2, dw = 0.9 / 0.3048;
            // Each check allows 1e-6 ft of rounding.
            foreach (Element e in added)
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                // Elements without a box, and anything other than family instances and direct
                // shapes, are not checked.
                if (bb == null || !(e is FamilyInstance || e is DirectShape)) continue;
                // The inner wall faces lie half a wall width inside the centre-line rectangle. So
                // every box must stay within h..40-h in x and h..30-h in y.
                Assert.True(bb.Min.X >= h - 1e-6 && bb.Min.Y >= h - 1e-6 && bb.Max.X <= 40 - h + 1e-6 && bb.Max.Y <= 30 - h + 1e-6, e.Name + " " + bb.Min + " " + bb.Max);
                // dw is the 0.9 m door width in feet, about 2.95. A box fails if it overlaps x
                // 35.52..38.48 and reaches beyond y = 30 - h - 2.95 into the door's swing.
                Assert.False(bb.Max.X > 37 - dw / 2 && bb.Min.X < 37 + dw / 2 && bb.Max.Y > 30 - h - dw, e.Name + " " + bb.Min + " " + bb.Max);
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
            // The answer is registered before Run, which opens the array window.
            TestHost.OnShown<ArrayDialog>(TestHost.Ok);
            Result r;
            using (Boxes()) r = ArrayCommand.Run(uidoc, src, new ArrayParameters { Mode = ArrayMode.Grid, CountX = 2, CountY = 2 }, null, ref msg);
            Assert.True(r == Result.Succeeded, msg);
            List<ElementId> copies = TestHost.All(doc).Skip(before).Select(e => e.Id).ToList();
            // A 2 x 2 grid counts the source as one cell, so at least three new elements are
            // expected.
            Assert.True(copies.Count >= 3, msg);

            TestHost.OnShown<ArrayDialog>(TestHost.Ok);
            // Passing the earlier copies makes this run replace them. Every one of those ids must
            // then be gone from the document.
            using (Boxes()) r = ArrayCommand.Run(uidoc, src, new ArrayParameters { Mode = ArrayMode.Linear, CountX = 2 }, copies, ref msg);
            Assert.True(r == Result.Succeeded, msg);
            Assert.All(copies, id => Assert.Null(doc.GetElement(id)));
        }

        [Fact]
        public void Array_with_nothing_selected_asks_for_the_element_then_arrays_it()
        {
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Element floor = TestHost.First<Floor>(doc);
            int before = TestHost.All(doc).Count;
            string msg = "";
            // The queued pick answers the selection prompt with the floor.
            TestHost.AnswerPicks(uidoc, new[] { floor });
            // "Create array" without an element closes the window to pick one; it comes back with it.
            TestHost.OkAfterPick<ArrayDialog>(uidoc, TestHost.Ok);
            Result r;
            // A null source is what makes the command ask for a pick.
            using (Boxes()) r = ArrayCommand.Run(uidoc, null, new ArrayParameters { Mode = ArrayMode.Grid, CountX = 2, CountY = 2 }, null, ref msg);
            Assert.True(r == Result.Succeeded, r + " " + msg);
            Assert.True(TestHost.All(doc).Count - before >= 3, msg);
        }

        [Fact]
        public void Library_lists_the_folder_families_and_places_one()
        {
            // The library's folder list lives in AppData, which Mono takes from XDG_CONFIG_HOME.
            string home = Path.Combine(Path.GetTempPath(), "pelvatra-layout-" + Guid.NewGuid().ToString("N"));
            string lib = Path.Combine(home, "families");
            // The variable is process-wide, so its old value is kept and restored in finally.
            string oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                Directory.CreateDirectory(Path.Combine(home, "Pelvatra"));
                // library.ini holds the library folder path on one line.
                File.WriteAllText(Path.Combine(home, "Pelvatra", "library.ini"), lib + "\n");
                // Empty files are enough here, since the browser lists families by their file
                // names. The .0001 name is the backup copy.
                foreach (string f in new[] { "Furniture/Armchair.rfa", "Furniture/Armchair.0001.rfa", "Lighting/Lamp.rfa" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(lib, f)));
                    File.WriteAllBytes(Path.Combine(lib, f), new byte[0]);
                }
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                UIDocument uidoc = TestHost.Starter();
                Document doc = uidoc.Document;
                List<string> cats = null, shown = null;
                string pick;
                // The browser's private fields are read by reflection. The first listed item is
                // selected before the window is confirmed.
                TestHost.OnShown<FurnitureBrowser>(b =>
                {
                    Func<string, object> field = n => typeof(FurnitureBrowser).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b);
                    ListView view = (ListView)field("view");
                    cats = ((ListBox)field("cats")).Items.Cast<object>().Select(x => x.ToString()).ToList();
                    shown = view.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                    view.Items[0].Selected = true;
                    TestHost.Ok(b);
                });
                using (FurnitureBrowser b = new FurnitureBrowser())
                {
                    Assert.Equal(DialogResult.OK, b.ShowDialog(RevitOwner.Instance));
                    pick = b.Result;
                }
                // The backup copy is left out; the list opens on the Furniture category.
                Assert.Equal(new[] { "All (2)", "Furniture (1)", "Lighting (1)" }, cats);
                Assert.Equal(new[] { "Armchair" }, shown);
                Assert.Equal(Path.Combine(lib, "Furniture", "Armchair.rfa"), pick);

                // No element is picked, and the point (5, 7, 0) answers the placement prompt.
                TestHost.AnswerPicks(uidoc, new Element[0], new XYZ(5, 7, 0));
                int before = TestHost.All(doc).Count;
                Assert.Equal(Result.Succeeded, FurnitureCommand.Place(uidoc, pick));
                // Single also asserts that exactly one family instance was placed.
                FamilyInstance fi = TestHost.All(doc).Skip(before).OfType<FamilyInstance>().Single();
                Assert.Equal("Armchair", fi.Symbol.FamilyName);
                Assert.True(((LocationPoint)fi.Location).Point.DistanceTo(new XYZ(5, 7, 0)) < 1e-9);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
                // Cleanup is best effort; a failed delete is ignored.
                try { Directory.Delete(home, true); } catch { }
            }
        }

        /// <summary>
        /// A w by d rectangle from the origin, counter-clockwise, with area w * d and the given
        /// doors.
        /// </summary>
        static RoomShape Rect(double w, double d, params RoomOpening[] doors)
        {
            RoomShape r = new RoomShape { Area = w * d };
            r.Loops.Add(new List<Pt2> { new Pt2(0, 0), new Pt2(w, 0), new Pt2(w, d), new Pt2(0, d) });
            r.Doors.AddRange(doors);
            return r;
        }

        [Fact]
        public void Furnish_keeps_clearances_and_drops_what_does_not_fit()
        {
            string note;
            // A roomy and a small room, each with a door in its bottom wall; and one too narrow.
            List<FurnPlace> big = FurnitureModel.Layout(Rect(6, 5, new RoomOpening(5.2, 0, 0.9)), new FurnitureParameters(), out note);
            List<FurnPlace> small = FurnitureModel.Layout(Rect(3.2, 2.8, new RoomOpening(2.6, 0, 0.9)), new FurnitureParameters(), out note);
            Assert.True(small.Count < big.Count, small.Count + " of " + big.Count);
            // Each tuple holds the layout, the room width and the door centre's x, matching the
            // RoomOpening's first argument.
            foreach (var l in new[] { Tuple.Create(big, 6.0, 5.2), Tuple.Create(small, 3.2, 2.6) })
            {
                // Plan boxes (the rug lies under the rest); the door's swing stays free.
                var boxes = l.Item1.Where(f => f.Key != "rug").Select(f =>
                {
                    // A piece turned near a quarter swaps its width and depth in plan. For
                    // example, Rot = π/2 gives sin 1 > 0.5, so D runs along x.
                    bool vert = Math.Abs(Math.Sin(f.Rot)) > .5;
                    double bw = (vert ? f.D : f.W) / 2, bd = (vert ? f.W : f.D) / 2;
                    return new[] { f.X - bw, f.X + bw, f.Y - bd, f.Y + bd };
                }).ToList();
                // Overlap counts only beyond 5 mm on both axes, so boxes that just touch pass.
                Func<double[], double[], bool> hits = (a, b) => a[0] < b[1] - .005 && b[0] < a[1] - .005 && a[2] < b[3] - .005 && b[2] < a[3] - .005;
                // The swing zone spans 0.57 m each side of the door and 1.2 m in from the y = 0
                // wall. For the big room that is x 4.63..5.77.
                double[] swing = { l.Item3 - .57, l.Item3 + .57, 0, 1.2 };
                for (int i = 0; i < boxes.Count; i++)
                {
                    Assert.True(boxes[i][0] >= -1e-9 && boxes[i][1] <= l.Item2 + 1e-9 && boxes[i][2] >= -1e-9 && !hits(boxes[i], swing), string.Join(",", boxes[i]));
                    for (int k = i + 1; k < boxes.Count; k++) Assert.False(hits(boxes[i], boxes[k]), i + " " + k);
                }
            }
            // A 1.2 m wide room gets no furniture at all, only the note.
            Assert.Empty(FurnitureModel.Layout(Rect(1.2, 3), new FurnitureParameters(), out note));
            Assert.Equal("The room is too small to furnish.", note);
        }

        [Fact]
        public void Array_variation_stays_within_its_bounds()
        {
            // Forty copies 2 m apart, each turned within ±20°, shifted within ±0.3 m and scaled
            // between 0.8 and 1.2.
            ArrayParameters p = new ArrayParameters { Mode = ArrayMode.Linear, CountX = 40, SpacingX = 2, RandomRotation = 20, RandomOffset = 0.3, Scale = ScaleMode.Random, ScaleMin = 0.8, ScaleMax = 1.2 };
            List<Placement> pl = ArrayModel.Array(p);
            Assert.Equal(40, pl.Count);
            // The first placement sits exactly at the origin.
            Assert.Equal(0, pl[0].X); Assert.Equal(0, pl[0].Y);
            for (int i = 0; i < 40; i++)
            {
                Assert.InRange(pl[i].Rot, -20 * Math.PI / 180, 20 * Math.PI / 180);
                Assert.InRange(pl[i].Scale, 0.8, 1.2);
                // Copy i stays within 0.3 m of 2i. For example, copy 10 lies in x 19.7..20.3.
                Assert.InRange(pl[i].X - 2 * i, -0.3, 0.3);
                Assert.InRange(pl[i].Y, -0.3, 0.3);
            }
            // They do vary, and the seed gives the same plan again.
            Assert.True(pl.Max(e => e.Scale) - pl.Min(e => e.Scale) > 0.2 && pl.Max(e => e.Rot) - pl.Min(e => e.Rot) > 0.35);
            // A second call gives the same sequence, so the variation comes from a fixed seed.
            Assert.Equal(pl.Select(e => e.Rot + e.Scale + e.X), ArrayModel.Array(p).Select(e => e.Rot + e.Scale + e.X));
            // A gradient runs from the smallest size to the largest.
            p.Scale = ScaleMode.Gradient;
            pl = ArrayModel.Array(p);
            Assert.Equal(0.8, pl[0].Scale, 9); Assert.Equal(1.2, pl[39].Scale, 9);
            // The gradient also rises strictly from each copy to the next.
            for (int i = 1; i < 40; i++) Assert.True(pl[i].Scale > pl[i - 1].Scale);
        }

        // A group member turned a quarter shows its side, not its front, in the section through it.
        [Fact]
        public void Footprint_turned_a_quarter_shows_its_side_in_profile()
        {
            // The 2 by 1 box turned a quarter spans 1, not 2, along x in its section at 0.
            List<Pt2> loop = Footprint.Box(2, 1, 1).Rotated(Math.PI / 2).Profile(0).Single();
            Assert.Equal(1, loop.Max(q => q.X) - loop.Min(q => q.X), 6);
        }

        [Fact]
        public void Seats_fill_each_step_of_a_tier()
        {
            // Three steps 8 m wide and 0.9 m deep, 0.4 m apart, rising towards +Y.
            var tiers = new List<TierFace>();
            // Steps are added from the highest down. Step t sits at z = 0.4t and covers y from
            // 0.9t to 0.9t + 0.9.
            for (int t = 2; t >= 0; t--)
            {
                var tf = new TierFace { Z = 0.4 * t };
                tf.Loops.Add(new List<Pt2> { new Pt2(0, 0.9 * t), new Pt2(0, 0.9 * t + 0.9), new Pt2(8, 0.9 * t + 0.9), new Pt2(8, 0.9 * t) });
                tiers.Add(tf);
            }
            tiers = TierSeating.Clean(tiers);
            string note;
            // Seats are 0.5 m square and at least 0.6 m apart along a step.
            List<TierSeat> seats = TierSeating.Seats(tiers, new ArrayParameters { Mode = ArrayMode.OnTiers, SpacingX = 0.6 }, Footprint.Box(0.5, 0.5, 0.9), out note);
            Assert.Equal(new[] { 0, 1, 2 }, seats.Select(q => q.Tier).Distinct().OrderBy(t => t));
            foreach (TierSeat q in seats)
            {
                // On its own step, the whole seat on the tread, facing down the rake.
                Assert.Equal(0.4 * q.Tier, q.Z, 9);
                // A 0.5 m seat, wholly on its 0.9 m tread, has its centre between 0.25 and 0.65 m
                // into the step.
                Assert.InRange(q.Y, 0.9 * q.Tier + 0.25, 0.9 * q.Tier + 0.65);
                Assert.InRange(q.X, 0.25, 7.75);
                // The seats face -Y, down towards the lower steps.
                Assert.Equal(-Math.PI / 2, q.Face, 6);
                Assert.DoesNotContain(seats, o => o != q && o.Tier == q.Tier && Math.Abs(o.X - q.X) < 0.6 - 1e-9);
            }
        }

        /// <summary>The middle of an element's box in plan, and its bottom (feet).</summary>
        static XYZ Mid(Element e) { BoundingBoxXYZ b = e.get_BoundingBox(null); return new XYZ((b.Min.X + b.Max.X) / 2, (b.Min.Y + b.Max.Y) / 2, b.Min.Z); }

        [Fact]
        public void Array_linear_radial_spiral_place_copies_by_their_rule()
        {
            // Feet per metre. The parameters are in metres while the model's coordinates are in
            // feet.
            const double Ft = 1 / 0.3048;
            UIDocument uidoc = TestHost.Starter();
            Document doc = uidoc.Document;
            Element src = TestHost.First<Floor>(doc);
            XYZ o = Mid(src);
            // Runs the array on the floor and returns the feet-level plan middles of only the new
            // floors.
            Func<ArrayParameters, List<XYZ>> run = p =>
            {
                int before = TestHost.All(doc).Count;
                string msg = "";
                TestHost.OnShown<ArrayDialog>(TestHost.Ok);
                Result r;
                using (Boxes()) r = ArrayCommand.Run(uidoc, src, p, null, ref msg);
                Assert.True(r == Result.Succeeded, msg);
                return TestHost.All(doc).Skip(before).OfType<Floor>().Select(Mid).ToList();
            };
            // Linear: one SpacingX apart along X; the source is the first copy.
            List<XYZ> lin = run(new ArrayParameters { Mode = ArrayMode.Linear, CountX = 3, SpacingX = 2 });
            // The source is the first of CountX, so three gives two new copies.
            Assert.Equal(2, lin.Count);
            for (int i = 0; i < 2; i++) Assert.True(lin[i].DistanceTo(o.Add(new XYZ((i + 1) * 2 * Ft, 0, 0))) < 1e-6, lin[i].ToString());
            // Radial: on a circle of the radius through the source, 60 degrees apart.
            XYZ centre = o.Subtract(new XYZ(6 * Ft, 0, 0));
            // Six copies over 360° are 60° apart, and five of them are new.
            List<XYZ> rad = run(new ArrayParameters { Mode = ArrayMode.Radial, CountX = 6, Radius = 6, TotalAngle = 360 });
            Assert.Equal(5, rad.Count);
            for (int i = 0; i < 5; i++)
            {
                double a = Math.Atan2(rad[i].Y - centre.Y, rad[i].X - centre.X) * 180 / Math.PI;
                Assert.Equal(6 * Ft, Math.Sqrt(Math.Pow(rad[i].X - centre.X, 2) + Math.Pow(rad[i].Y - centre.Y, 2)), 6);
                // Atan2 answers in -180..180, so copy 3 at 240° reads as -120°. IEEERemainder
                // reduces the difference to 0 either way.
                Assert.Equal(0, Math.IEEERemainder(a - 60 * (i + 1), 360), 6);
                Assert.Equal(o.Z, rad[i].Z, 6);
            }
            // Spiral: the same circle, rising SpacingZ per copy.
            List<XYZ> sp = run(new ArrayParameters { Mode = ArrayMode.Spiral, CountX = 4, Radius = 6, TotalAngle = 360, SpacingZ = 3 });
            Assert.Equal(3, sp.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(6 * Ft, Math.Sqrt(Math.Pow(sp[i].X - centre.X, 2) + Math.Pow(sp[i].Y - centre.Y, 2)), 6);
                Assert.Equal(o.Z + (i + 1) * 3 * Ft, sp[i].Z, 6);
            }
        }
    }
}
