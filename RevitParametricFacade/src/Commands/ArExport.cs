/*
 * Turns selected Revit elements into coloured triangle parts for phone AR, uploads the encoded
 * model and shows the returned link as a QR dialog. ArFlow.Publish drives the sequence:
 * ArExport.Collect walks each element's geometry and groups triangles by material into GlbPart
 * objects; GlbWriter.Write encodes them; the upload runs on a background thread while the UI
 * thread keeps pumping messages; ArWindow then shows the link. Collect gathers every vertex before
 * any triangle reaches a part, because the centring and base offset need the bounding box of the
 * whole selection. A selection filter limits picking to whole elements of the listed kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Commands
{
    public static class ArExport
    {
        /// <summary>
        /// Triangle ceiling shared by Collect and Walk; going past it aborts the export with an
        /// exception instead of truncating the model.
        /// </summary>
        public const int MaxTriangles = 400000;

        /// <summary>
        /// Returns one GlbPart per material key, plus the bounding-box width, depth and height in
        /// metres and the triangle count. Throws InvalidOperationException when the count passes
        /// MaxTriangles or ends at zero.
        /// </summary>
        public static List<GlbPart> Collect(Document doc, ICollection<ElementId> ids, out double w, out double d, out double h, out int tris)
        {
            var byMat = new Dictionary<long, GlbPart>(LongKey.Instance);
            // raw holds nine doubles per triangle (three vertices in Revit feet) and rawPart holds
            // that triangle's part at the same index, so triangle t starts at raw[t * 9].
            var raw = new List<double>();
            var rawPart = new List<GlbPart>();
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
            int count = 0;
            foreach (ElementId id in ids)
            {
                var el = doc.GetElement(id);
                // Type elements are skipped, so only placed instances contribute geometry.
                if (el == null || el is ElementType) continue;
                GeometryElement ge = null;
                // An element whose geometry cannot be read is skipped rather than failing the
                // whole export.
                try { ge = el.get_Geometry(opt); } catch { }
                if (ge == null) continue;
                var catMat = ElementId.InvalidElementId;
                // The element category's material is the last fallback when neither face nor
                // graphics style supplies one.
                try { if (el.Category != null && el.Category.Material != null) catMat = el.Category.Material.Id; } catch { }
                Walk(doc, ge, catMat, byMat, raw, rawPart, ref count);
                // Walk only stops between geometry objects, and one mesh can push the count past
                // the limit, so this per-element check is what actually aborts.
                if (count > MaxTriangles)
                    throw new InvalidOperationException("The selection is too heavy for a phone (" + count + "+ triangles). Select fewer elements.");
            }
            // tris is assigned before the zero check.
            tris = count;
            if (count == 0) throw new InvalidOperationException("The selection has no 3D geometry.");

            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            for (int i = 0; i < raw.Count; i += 3)
            {
                var x = raw[i]; var y = raw[i + 1]; var z = raw[i + 2];
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
                if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
            }
            // X and Y are centred on the box, while height is measured from minZ so the model's
            // base sits at zero.
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;
            // 0.3048 converts Revit's internal feet to metres; a 10 ft span gives 3.048 m.
            w = (maxX - minX) * 0.3048; d = (maxY - minY) * 0.3048; h = (maxZ - minZ) * 0.3048;

            // Metres, Y up, base at zero.
            for (int t = 0; t < rawPart.Count; t++)
            {
                // Revit Z up becomes Y up and Revit Y becomes negated Z. With cx = 8, cy = 2, minZ
                // = 1, the vertex (10, 4, 3) ft maps to (0.6096, 0.6096, -0.6096) m.
                int o = t * 9;
                Func<int, float> X = (int c) => (float)((raw[o + c * 3] - cx) * 0.3048);
                Func<int, float> Y = (int c) => (float)((raw[o + c * 3 + 2] - minZ) * 0.3048);
                Func<int, float> Z = (int c) => (float)(-(raw[o + c * 3 + 1] - cy) * 0.3048);
                // Triangles reach their parts only here, after the bounding box over all vertices
                // is known.
                rawPart[t].Tri(X(0), Y(0), Z(0), X(1), Y(1), Z(1), X(2), Y(2), Z(2));
            }
            return new List<GlbPart>(byMat.Values);
        }

        /// <summary>
        /// Recurses through instances and sends solid faces and free meshes to AddMesh, resolving
        /// each one's material first.
        /// </summary>
        private static void Walk(Document doc, GeometryElement ge, ElementId catMat, Dictionary<long, GlbPart> byMat,
            List<double> raw, List<GlbPart> rawPart, ref int count)
        {
            foreach (GeometryObject go in ge)
            {
                // Stops once the limit is passed; Collect then throws.
                if (count > MaxTriangles) return;
                var inst = go as GeometryInstance;
                if (inst != null)
                {
                    GeometryElement sub = null;
                    // GetInstanceGeometry returns the nested geometry already placed in model
                    // coordinates, so no extra transform is applied.
                    try { sub = inst.GetInstanceGeometry(); } catch { }
                    if (sub != null) Walk(doc, sub, catMat, byMat, raw, rawPart, ref count);
                    continue;
                }
                var solid = go as Solid;
                if (solid != null)
                {
                    // Skips solids with next to no volume and surface area (both at most 1e-9 in
                    // Revit's internal units).
                    if (solid.Faces == null || (solid.Volume <= 1e-9 && solid.SurfaceArea <= 1e-9)) continue;
                    // Resolved once per solid and used for any face without its own material.
                    var style = StyleMaterial(doc, go, catMat);
                    foreach (Face f in solid.Faces)
                    {
                        Mesh m = null;
                        // Faces that fail to triangulate are dropped one at a time; 0.5 is a
                        // middle level of detail on Triangulate's 0 to 1 scale.
                        try { m = f.Triangulate(0.5); } catch { }
                        if (m == null) continue;
                        XYZ normal = null;
                        try
                        {
                            var box = f.GetBoundingBox();
                            // The normal is sampled at the centre of the face's UV box and later
                            // used to orient every triangle of that face; on failure it stays null
                            // and winding is left as triangulated.
                            normal = f.ComputeNormal(new UV((box.Min.U + box.Max.U) / 2.0, (box.Min.V + box.Max.V) / 2.0));
                        }
                        catch { }
                        var m2 = ElementId.InvalidElementId;
                        try { m2 = f.MaterialElementId; } catch { }
                        // A valid face material wins over the style or category material.
                        AddMesh(doc, m, Valid(m2) ? m2 : style, normal, byMat, raw, rawPart, ref count);
                    }
                    continue;
                }
                var mesh = go as Mesh;
                if (mesh != null)
                {
                    var m2 = ElementId.InvalidElementId;
                    try { m2 = mesh.MaterialElementId; } catch { }
                    // Free meshes get no normal, so their triangle winding is kept as given.
                    AddMesh(doc, mesh, Valid(m2) ? m2 : StyleMaterial(doc, go, catMat), null, byMat, raw, rawPart, ref count);
                }
            }
        }

        /// <summary>
        /// Null and non-positive ids count as no material, so InvalidElementId routes to the
        /// default part.
        /// </summary>
        private static bool Valid(ElementId id)
        {
            return id != null && RevitCompat.Value(id) > 0;
        }

        /// <summary>
        /// Prefers the graphics style category's material and falls back to catMat when there is
        /// none or the lookup throws.
        /// </summary>
        private static ElementId StyleMaterial(Document doc, GeometryObject go, ElementId catMat)
        {
            try
            {
                var gs = doc.GetElement(go.GraphicsStyleId) as GraphicsStyle;
                if (gs != null && gs.GraphicsStyleCategory != null && gs.GraphicsStyleCategory.Material != null)
                    return gs.GraphicsStyleCategory.Material.Id;
                return catMat;
            }
            catch { return catMat; }
        }

        /// <summary>
        /// Appends each triangle's vertices to raw and its part to rawPart, keeping the two lists
        /// aligned, and increments count.
        /// </summary>
        private static void AddMesh(Document doc, Mesh m, ElementId mat, XYZ faceNormal,
            Dictionary<long, GlbPart> byMat, List<double> raw, List<GlbPart> rawPart, ref int count)
        {
            var part = Part(doc, mat, byMat);
            int n = m.NumTriangles;
            for (int i = 0; i < n; i++)
            {
                var tri = m.get_Triangle(i);
                var a = tri.get_Vertex(0); var b = tri.get_Vertex(1); var c = tri.get_Vertex(2);
                if (faceNormal != null)
                {
                    var e1 = b.Subtract(a); var e2 = c.Subtract(a);
                    // If the cross product of edges a→b and a→c points against the face normal
                    // (negative dot), b and c are swapped, so the winding follows the normal.
                    if (e1.CrossProduct(e2).DotProduct(faceNormal) < 0) { var t = b; b = c; c = t; }
                }
                raw.Add(a.X); raw.Add(a.Y); raw.Add(a.Z);
                raw.Add(b.X); raw.Add(b.Y); raw.Add(b.Z);
                raw.Add(c.X); raw.Add(c.Y); raw.Add(c.Z);
                rawPart.Add(part);
                count++;
            }
        }

        /// <summary>
        /// Returns the cached part for a material key, creating it on first use.
        /// </summary>
        private static GlbPart Part(Document doc, ElementId mat, Dictionary<long, GlbPart> byMat)
        {
            // Every invalid material shares key -1, so all unresolved geometry lands in one
            // "Default" part.
            long key = Valid(mat) ? RevitCompat.Value(mat) : -1;
            GlbPart p;
            if (byMat.TryGetValue(key, out p)) return p;
            // Light grey stays as the colour when the material cannot be read or has no valid
            // colour.
            p = new GlbPart { Name = "Default", R = 0.82f, G = 0.82f, B = 0.80f };
            if (key > 0)
            {
                try
                {
                    var m = doc.GetElement(mat) as Material;
                    if (m != null)
                    {
                        p.Name = m.Name;
                        var c = m.Color;
                        if (c != null && c.IsValid) { p.R = c.Red / 255f; p.G = c.Green / 255f; p.B = c.Blue / 255f; }
                        // Revit transparency runs 0 to 100; 40 gives alpha 0.6, and 90 would give
                        // 0.1, clamped up to 0.15 so the surface stays visible.
                        p.A = Math.Max(0.15f, 1f - m.Transparency / 100f);
                    }
                }
                catch { }
            }
            byMat[key] = p;
            return p;
        }

        private class Bucket { public GlbPart Part; }
    }

    public static class ArFlow
    {
        public static void Publish(UIDocument uidoc, List<ElementId> ids, string name)
        {
            var doc = uidoc.Document;
            try
            {
                // Without the cloud configuration the user is told and nothing is exported.
                if (!PelvatraCloud.Configured) { System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, "Publish to AR needs Pelvatra Cloud (cloud.json).", "Pelvatra"); return; }
                // An empty selection returns silently.
                if (ids == null || ids.Count == 0) return;
                if (string.IsNullOrEmpty(name)) name = "Pelvatra model";

                Busy.Show("Pelvatra is preparing the model for AR...");
                double w, d, h;
                int tris;
                List<GlbPart> parts;
                byte[] glb;
                try
                {
                    Busy.Percent(0.10, "Reading the geometry...");
                    parts = ArExport.Collect(doc, ids, out w, out d, out h, out tris);
                    Busy.Percent(0.35, "Writing the 3D file (" + tris.ToString("N0") + " triangles)...");
                    glb = GlbWriter.Write(parts);
                    // The upload limit is 23068672 bytes, 22 × 1048576; the message reports whole
                    // megabytes, rounded down.
                    if (glb.Length > 23068672)
                        throw new InvalidOperationException("The model is too large for AR (" + (glb.Length / 1048576) + " MB). Select fewer elements.");
                    Busy.Percent(0.55, "Uploading to Pelvatra Cloud (" + Math.Max(1, glb.Length / 1024) + " KB)...");
                    string url = null;
                    int days = 0;
                    Exception err = null;
                    // The worker writes url, days and any exception into captured locals, which
                    // the UI thread reads after the thread ends; exceptions are rethrown here
                    // rather than lost on the worker.
                    var t = SafeThreads.Make(() => { try { url = PelvatraCloud.PublishAr(name, glb, w, d, h, out days); } catch (Exception e) { err = e; } });
                    t.IsBackground = true;
                    t.Start();
                    // Joining in 100 ms slices while calling DoEvents keeps Revit's window and the
                    // busy indicator responsive during the upload.
                    while (t.IsAlive)
                    {
                        Busy.Tick();
                        System.Windows.Forms.Application.DoEvents();
                        t.Join(100);
                    }
                    Busy.Percent(1.0, "Published");
                    Busy.Hide();
                    // The worker's error is rethrown after the busy indicator is hidden, so the
                    // outer catch can show it.
                    if (err != null) throw err;
                    if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("The server returned no link.");
                    Log.Write("AR: " + name + " · " + tris + " triangles · " + glb.Length + " bytes · " + url);
                    // The dialog is modal and disposed once closed.
                    using (var win = new ArWindow(name, url, days, w, d, h, tris))
                        win.ShowDialog(RevitOwner.Instance);
                }
                finally { Busy.Hide(); }
            }
            catch (Exception ex)
            {
                Log.Write("AR failed: " + ex);
                System.Windows.Forms.MessageBox.Show(RevitOwner.Instance, "The model is in Revit, but it could not be published to AR: " + ex.Message, "Pelvatra - Publish to AR");
            }
        }
    }

    /// <summary>
    /// Modal result dialog showing the name, a QR code of the link, the link text, size and
    /// triangle metadata, and buttons to copy, open, save or close.
    /// </summary>
    public class ArWindow : System.Windows.Forms.Form
    {
        public ArWindow(string name, string url, int days, double w, double d, double h, int tris)
        {
            Text = "Publish to AR";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            BackColor = System.Drawing.Color.FromArgb(250, 248, 244);
            Font = new System.Drawing.Font("Segoe UI", 9.0f);
            ClientSize = new System.Drawing.Size(440, 610);

            var ink = System.Drawing.Color.FromArgb(29, 29, 31);
            var sub = System.Drawing.Color.FromArgb(110, 110, 115);
            var title = new System.Windows.Forms.Label { Text = name, Font = new System.Drawing.Font("Segoe UI Semibold", 13f), ForeColor = ink, AutoSize = false, Bounds = new System.Drawing.Rectangle(24, 18, 392, 28), AutoEllipsis = true, UseMnemonic = false };
            var note = new System.Windows.Forms.Label { Text = "Scan with your phone camera to place the model in your room.", ForeColor = sub, AutoSize = false, Bounds = new System.Drawing.Rectangle(24, 48, 392, 20) };

            var qr = new System.Windows.Forms.PictureBox { Bounds = new System.Drawing.Rectangle(70, 78, 300, 300), SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White };
            System.Drawing.Bitmap bmp = null;
            // The module scale fits the code into the 300-pixel box with a floor of 4; for q.Size
            // 33 it is 300 / 41 = 7. If encoding throws, the picture box stays empty and bmp stays
            // null.
            try { var q = QrCode.Encode(url); bmp = q.ToBitmap(Math.Max(4, 300 / (q.Size + 8))); qr.Image = bmp; } catch { }

            var box = new System.Windows.Forms.TextBox { Text = url, ReadOnly = true, Bounds = new System.Drawing.Rectangle(24, 392, 392, 24), BackColor = System.Drawing.Color.White, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };

            var meta = new System.Windows.Forms.Label
            {
                Text = "Real size " + w.ToString("0.00") + " × " + d.ToString("0.00") + " × " + h.ToString("0.00") + " m   ·   " + tris.ToString("N0") + " triangles\n" +
                       "Android: Scene Viewer   ·   iPhone / iPad: AR Quick Look   ·   on a computer: 3D view\n" +
                       "The link works for " + (days > 0 ? days + " days" : "a limited time") + "; anyone with the link can open it.",
                ForeColor = sub, AutoSize = false, Bounds = new System.Drawing.Rectangle(24, 424, 392, 62)
            };

            var copy = Btn("Copy link", 24, 498, 190, false);
            var open = Btn("Open in browser", 226, 498, 190, false);
            var save = Btn("Save QR image...", 24, 540, 190, false);
            var close = Btn("Close", 226, 540, 190, true);
            copy.Click += delegate { try { System.Windows.Forms.Clipboard.SetText(url); copy.Text = "Copied"; } catch { } };
            open.Click += delegate { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
            save.Click += delegate
            {
                // A null bmp means the QR code could not be encoded, so there is nothing to save.
                if (bmp == null) return;
                var s = new System.Windows.Forms.SaveFileDialog { Filter = "PNG image|*.png", FileName = FileSafe(name) + " - AR QR.png" };
                using (s) { if (s.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                    // The saved image is re-encoded at scale 16, independent of the on-screen
                    // bitmap.
                    try { using (var b2 = QrCode.Encode(url).ToBitmap(16)) b2.Save(s.FileName, System.Drawing.Imaging.ImageFormat.Png); }
                    catch (Exception e) { System.Windows.Forms.MessageBox.Show(this, e.Message, "Pelvatra"); } }
            };
            close.Click += delegate { Close(); };

            // Enter and Escape both close the dialog.
            AcceptButton = close; CancelButton = close;
            Controls.AddRange(new System.Windows.Forms.Control[] { title, note, qr, box, meta, copy, open, save, close });
            UI.HiDpi.Fit(this);
            // The on-screen bitmap is owned by this form and disposed when it closes.
            FormClosed += delegate { if (bmp != null) bmp.Dispose(); };
        }

        private static System.Windows.Forms.Button Btn(string text, int x, int y, int w, bool dark)
        {
            return new System.Windows.Forms.Button
            {
                Text = text, Bounds = new System.Drawing.Rectangle(x, y, w, 34), FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                BackColor = dark ? System.Drawing.Color.FromArgb(29, 29, 31) : System.Drawing.Color.White,
                ForeColor = dark ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(29, 29, 31),
                FlatAppearance = { BorderColor = System.Drawing.Color.FromArgb(210, 206, 198) }
            };
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '-', so "A/B" becomes "A-B".
        /// </summary>
        private static string FileSafe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-'); return s; }
    }

    /// <summary>
    /// Only hosts, family instances, direct shapes, dimensions, filled regions, curve elements,
    /// text notes and elements TopoService.IsTopo accepts can be picked.
    /// </summary>
    public class PelvatraPickFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return elem is HostObject || elem is FamilyInstance || elem is DirectShape || elem is Dimension || elem is FilledRegion || elem is CurveElement || elem is TextNote || TopoService.IsTopo(elem);
        }
        /// <summary>
        /// References are always refused, so picking selects whole elements only.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }
}
