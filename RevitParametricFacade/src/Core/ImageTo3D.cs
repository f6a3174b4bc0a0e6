/*
 * Turns a photo into a parametric model made of primitives by asking the model behind
 * ClaudeClient.Send for structured JSON through forced tool calls. Jpeg shrinks the image file and
 * returns the bytes that both passes send. ReadMaterials asks for the surface materials and cleans
 * each entry into a PhotoMat. Analyse asks for the parts, parses the first usable tool_use block
 * with ModelSpec.FromJson and passes it to Fit. Fit rescales the model to any requested overall
 * size, using Bounds to measure the vertices that ModelSpec.Faces generates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace RevitParametricFacade.Core
{
    /// <summary>Rebuilds an object from a photo: the model writes the object as parametric primitives. Two passes of the same model: it first reads the materials off the
    /// photo, then builds the object.</summary>
    public static class ImageTo3D
    {
        /// <summary>
        /// Index 0 means no category: both prompts compare against Categories[0] and leave the
        /// category out of the text when it is chosen or null.
        /// </summary>
        public static readonly string[] Categories = new string[]
        {
            "Auto-detect", "Person (full body)", "Car / vehicle", "Chair", "Armchair", "Sofa", "Dining table", "Coffee table", "Desk", "Bed",
            "Wardrobe / cabinet", "Shelf / bookcase", "TV unit", "Kitchen island", "Bench", "Floor lamp", "Pendant lamp", "Planter / pot",
            "Bathtub / vanity", "Outdoor furniture", "Other object"
        };
        /// <summary>
        /// The order matches the detail index that Analyse takes: 0 asks for 10 to 20 parts, 2 asks
        /// for 45 to 90, and any other value asks for 20 to 45.
        /// </summary>
        public static readonly string[] Details = new string[] { "Simple (10-20 parts)", "Normal (20-45 parts)", "High (45-90 parts)" };
        public const string Person = "Person (full body)";
        public const string Car = "Car / vehicle";

        // Surface kinds the analysis pass may name.
        private static readonly string[] MatKinds = new string[] { "paint", "plastic", "metal", "chrome", "glass", "rubber", "fabric", "leather", "skin", "hair", "wood", "stone", "ceramic", "other" };

        /// <summary>
        /// System prompt for the modelling pass; it fixes units, axes, origin, the meaning of each
        /// primitive's fields and the material names to suggest, and it requires a create_object
        /// call to match the forced tool choice in Analyse.
        /// </summary>
        private const string System_ =
            "You are an expert furniture and product modeller for Autodesk Revit. From one photo you rebuild the object as a clean, well-proportioned parametric model made of primitives, in METERS, z up, origin = centre of the object's footprint on the floor (z = 0 is the floor). " +
            "Primitives: box (x,y,z = CENTRE, width along x, depth along y, height along z, rotation_z / rotation_x in degrees); cylinder and cone (x,y,z = centre of the BASE, axis x|y|z, height = length, radius, cone radius_top); sphere (centre, radius); " +
            "extrusion (profile = polygon of [a,b] points relative to x,y,z; plane xy extrudes up by height, plane xz is a side profile (a = x, b = z) extruded across y by depth, plane yz is a front profile (a = y, b = z) extruded across x by width) - use extrusions for curved backs, arms, legs with taper, organic tops. " +
            "Use realistic real-world dimensions (a dining chair seat is about 0.45 m high, a sofa about 0.85 m high, a table 0.75 m). Parts must touch so the object reads as one piece. Front of the object faces -y. " +
            "Group parts into a few material slots and suggest a material for each slot from this list: " +
            "Pelvatra - Warm Timber, Pelvatra - Bronze, Pelvatra - Brass, Pelvatra - Charcoal Metal, Pelvatra - Champagne Aluminium, Pelvatra - White Composite, Pelvatra - GRC Stone, Pelvatra - Terracotta, Pelvatra - Glass, Pelvatra - Tinted Glass, Pelvatra - Copper Patina, Pelvatra - Corten Steel. " +
            "Always answer by calling create_object.";

        /// <summary>
        /// Builds the input schema for create_object; each part requires only type and x, y, z, so
        /// any other part field may be absent from the reply.
        /// </summary>
        private static Dictionary<string, object> Schema()
        {
            // One number schema is reused for every numeric property.
            Dictionary<string, object> num = MiniJson.Obj("type", "number");
            Dictionary<string, object> part = MiniJson.Obj("type", "object",
                "properties", MiniJson.Obj(
                    "type", MiniJson.Obj("type", "string", "enum", new List<object> { "box", "cylinder", "cone", "sphere", "extrusion" }),
                    "name", MiniJson.Obj("type", "string"),
                    "material", MiniJson.Obj("type", "string", "description", "material slot label, e.g. Wood, Fabric, Metal, Glass, Marble, Leather, Cushion"),
                    "x", num, "y", num, "z", num, "width", num, "depth", num, "height", num,
                    "radius", num, "radius_top", num, "rotation_z", num, "rotation_x", num,
                    "axis", MiniJson.Obj("type", "string", "enum", new List<object> { "x", "y", "z" }),
                    "plane", MiniJson.Obj("type", "string", "enum", new List<object> { "xy", "xz", "yz" }),
                    "profile", MiniJson.Obj("type", "array", "items", MiniJson.Obj("type", "array", "items", num))),
                "required", new List<object> { "type", "x", "y", "z" });
            return MiniJson.Obj("type", "object",
                "properties", MiniJson.Obj(
                    "name", MiniJson.Obj("type", "string"),
                    "parts", MiniJson.Obj("type", "array", "items", part),
                    "materials", MiniJson.Obj("type", "object", "description", "slot label -> suggested material name from the list")),
                "required", new List<object> { "name", "parts" });
        }

        /// <summary>Pass 1: what the object is made of - each visibly different surface (car paint, skin, tyre rubber, window and windscreen glass,
        /// chrome trim, seat fabric, leather, plastic) with its name in plain English and its colour as seen in the picture.</summary>
        public static List<PhotoColours.PhotoMat> ReadMaterials(byte[] jpeg, string category)
        {
            try
            {
                // Schema of one material entry; colour is asked for as #RRGGBB text so it can be
                // parsed below, and gloss is optional.
                Dictionary<string, object> matSchema = MiniJson.Obj("type", "object",
                    "properties", MiniJson.Obj(
                        "name", MiniJson.Obj("type", "string", "description", "short material name in English, e.g. 'Red car paint', 'Tinted window glass', 'Black tyre rubber', 'Blue denim', 'Skin', 'Brown leather', 'Oak wood'"),
                        "kind", MiniJson.Obj("type", "string", "enum", new List<object>(MatKinds)),
                        "colour", MiniJson.Obj("type", "string", "description", "its colour as seen in the photo, #RRGGBB"),
                        "gloss", MiniJson.Obj("type", "number", "description", "0 = matte, 1 = mirror-like")),
                    "required", new List<object> { "name", "kind", "colour" });
                // The description asks for 2 to 12 entries, largest first; the loop below also
                // stops at 12 entries.
                Dictionary<string, object> schema = MiniJson.Obj("type", "object",
                    "properties", MiniJson.Obj("materials", MiniJson.Obj("type", "array", "items", matSchema, "description", "every visibly different surface of the object, largest first, 2 to 12")),
                    "required", new List<object> { "materials" });
                List<object> content = new List<object>();
                content.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj("type", "base64", "media_type", "image/jpeg", "data", Convert.ToBase64String(jpeg))));
                // For example, the category "Chair" gives "List the surface materials of the chair
                // in this photo"; null or Auto-detect gives "the object".
                content.Add(MiniJson.Obj("type", "text", "text", "List the surface materials of the " + (category != null && category != Categories[0] ? category.ToLowerInvariant() : "object") + " in this photo (ignore the background). Give each one its real colour as it appears in the photo."));
                List<object> messages = new List<object>();
                messages.Add(MiniJson.Obj("role", "user", "content", content));
                List<object> tools = new List<object>();
                tools.Add(MiniJson.Obj("name", "materials", "description", "The surface materials of the object in the photo.", "input_schema", schema));
                // Forcing the materials tool makes the answer come back as tool_use input rather
                // than free text.
                Dictionary<string, object> resp = ClaudeClient.Send("You are a 3D artist who identifies the surface materials of objects in photos, for realistic materials in Autodesk Revit. Always answer by calling materials.", messages, tools, MiniJson.Obj("type", "tool", "name", "materials"), 2000);
                List<object> blocks = resp != null && resp.ContainsKey("content") ? resp["content"] as List<object> : null;
                if (blocks == null) { return null; }
                foreach (object b in blocks)
                {
                    Dictionary<string, object> block = b as Dictionary<string, object>;
                    // Only tool_use blocks carry the structured input, so text blocks are skipped.
                    if (block == null || MiniJson.Str(block, "type", "") != "tool_use") { continue; }
                    // The first tool_use block that holds a materials list decides the result;
                    // later blocks are not read.
                    List<object> mats = MiniJson.List(block["input"] as Dictionary<string, object>, "materials");
                    if (mats == null) { continue; }
                    List<PhotoColours.PhotoMat> list = new List<PhotoColours.PhotoMat>();
                    foreach (object o in mats)
                    {
                        Dictionary<string, object> m = o as Dictionary<string, object>;
                        if (m == null) { continue; }
                        // The colour must be exactly six hex digits after spaces and a leading #
                        // are trimmed; "#A0522D" parses, while "red" or "#fff" drops that entry.
                        string hex = MiniJson.Str(m, "colour", "").Trim().TrimStart('#');
                        int rgb;
                        if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out rgb)) { continue; }
                        string name = MiniJson.Str(m, "name", "").Trim();
                        // File-name-invalid characters become spaces and the listed punctuation is
                        // removed; a name left empty is skipped, and a 55-character name keeps
                        // only its first 40 characters, trimmed.
                        foreach (char c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, ' '); }
                        name = name.Replace("`", "").Replace("~", "").Replace("{", "").Replace("}", "").Replace("[", "").Replace("]", "").Replace(";", "").Trim();
                        if (name.Length == 0) { continue; }
                        if (name.Length > 40) { name = name.Substring(0, 40).Trim(); }
                        // Unknown kinds fall back to "other", so Kind is always one of MatKinds.
                        string kind = MiniJson.Str(m, "kind", "other").ToLowerInvariant();
                        if (Array.IndexOf(MatKinds, kind) < 0) { kind = "other"; }
                        // A missing gloss reads as -1, and any negative value is stored as -1;
                        // values above 1 are clamped, so 1.4 becomes 1.
                        double gloss = MiniJson.Num(m, "gloss", -1);
                        // The packed integer is split into bytes: 0xA0522D gives R 160, G 82, B
                        // 45.
                        list.Add(new PhotoColours.PhotoMat { Name = name, Kind = kind, C = Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255), Gloss = gloss < 0 ? -1 : Math.Min(1, gloss) });
                        if (list.Count >= 12) { break; }
                    }
                    // A list left empty after cleaning returns null, the same as getting no reply.
                    return list.Count > 0 ? list : null;
                }
            }
            catch (Exception e) { Log.Write("image to 3D materials: " + e.Message); }
            return null;
        }

        /// <summary>Sends the photo to Claude, returns the model it drew. Size numbers are a fit-to-size target; 0 = estimate from the photo.</summary>
        public static ModelSpec Analyse(byte[] jpeg, string category, double w, double d, double h, int detail, string notes)
        {
            // If any target is positive, all three are stated, with 0 for unset ones. The
            // invariant culture keeps a dot as the decimal separator: w=1.2, d=0, h=0.75 gives
            // "width 1.2 m, depth 0 m, height 0.75 m".
            string size = w > 0 || d > 0 || h > 0
                ? string.Format(CultureInfo.InvariantCulture, "Real overall size: width {0:0.###} m, depth {1:0.###} m, height {2:0.###} m (0 = estimate). ", w, d, h)
                : "Estimate the real size from the photo. ";
            string detailHint = detail == 0 ? "10 to 20" : detail == 2 ? "45 to 90" : "20 to 45";
            // For example, category "Sofa", detail 1 and no size or notes give "Model this object
            // (a sofa) as 20 to 45 primitives. Estimate the real size from the photo. Keep
            // proportions faithful to the photo."
            string prompt = "Model this object" + (category != null && category != Categories[0] ? " (a " + category.ToLowerInvariant() + ")" : "") +
                " as " + detailHint + " primitives. " + size + (string.IsNullOrEmpty(notes) ? "" : "Notes from the designer: " + notes + ". ") +
                "Keep proportions faithful to the photo.";

            List<object> content = new List<object>();
            content.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                "type", "base64", "media_type", "image/jpeg", "data", Convert.ToBase64String(jpeg))));
            content.Add(MiniJson.Obj("type", "text", "text", prompt));
            List<object> messages = new List<object>();
            messages.Add(MiniJson.Obj("role", "user", "content", content));
            List<object> tools = new List<object>();
            tools.Add(MiniJson.Obj("name", "create_object", "description", "Create the parametric model of the object in the photo.", "input_schema", Schema()));
            Dictionary<string, object> resp = ClaudeClient.Send(System_, messages, tools,
                MiniJson.Obj("type", "tool", "name", "create_object"), 8000);

            List<object> blocks = resp != null && resp.ContainsKey("content") ? resp["content"] as List<object> : null;
            if (blocks != null)
            {
                foreach (object b in blocks)
                {
                    Dictionary<string, object> block = b as Dictionary<string, object>;
                    // Blocks without an input are skipped, because FromJson needs the tool's
                    // arguments.
                    if (block == null || MiniJson.Str(block, "type", "") != "tool_use" || !block.ContainsKey("input")) { continue; }
                    ModelSpec spec = ModelSpec.FromJson(block["input"] as Dictionary<string, object>);
                    // A spec with no parts is passed over; the first spec that has parts is fitted
                    // to the target size and returned.
                    if (spec.Parts.Count > 0) { Fit(spec, w, d, h); return spec; }
                }
            }
            // Unlike ReadMaterials, this pass throws when the reply yields no parts, so callers
            // must catch the exception.
            throw new InvalidOperationException("No model came back - try another photo or a clearer category.");
        }

        /// <summary>Scales every part so the overall size matches the target dims (zero = that axis keeps the estimated size).</summary>
        private static void Fit(ModelSpec m, double w, double d, double h)
        {
            // With no target on any axis, the model keeps the size the model service estimated.
            if (w <= 0 && d <= 0 && h <= 0) { return; }
            double x0, x1, y0, y1, z0, z1; Bounds(m, out x0, out x1, out y0, out y1, out z0, out z1);
            // Each factor is target divided by measured extent, with 0 meaning unset when there is
            // no target or the extent is flat; for a model 0.5 m wide and w=1.0, kx=2.
            double kx = w > 0 && x1 > x0 ? w / (x1 - x0) : 0, ky = d > 0 && y1 > y0 ? d / (y1 - y0) : 0, kz = h > 0 && z1 > z0 ? h / (z1 - z0) : 0;
            double avg = 0; int n = 0;
            // Unset axes take the mean of the set factors so proportions hold: kx=2 alone scales
            // every axis by 2, and kx=2 with kz=1 gives ky=1.5. If no factor is set, the mean is
            // 1.
            foreach (double k in new double[] { kx, ky, kz }) { if (k > 0) { avg += k; n++; } }
            avg = n > 0 ? avg / n : 1;
            if (kx == 0) { kx = avg; } if (ky == 0) { ky = avg; } if (kz == 0) { kz = avg; }
            foreach (PartSpec p in m.Parts)
            {
                // Scaling is about the origin, so a footprint centred on it with the floor at z=0
                // stays in place. A cylinder or cone's height runs along its axis and takes that
                // axis's factor; every other height takes kz.
                p.X *= kx; p.Y *= ky; p.Z *= kz; p.W *= kx; p.D *= ky; p.H *= (p.Type == "cylinder" || p.Type == "cone") && p.Axis == "x" ? kx : (p.Type == "cylinder" || p.Type == "cone") && p.Axis == "y" ? ky : kz;
                // Radii take the mean of kx and ky whatever the axis, so kx=2 and ky=1 multiply a
                // radius by 1.5.
                double xy = (kx + ky) / 2; p.Radius *= xy; p.Radius2 *= xy;
                // Profile points scale by their plane's two axes: xz uses (kx, kz), yz uses (ky,
                // kz), and any other plane is treated as xy.
                if (p.Profile != null) { foreach (double[] pt in p.Profile) { if (p.Plane == "xz") { pt[0] *= kx; pt[1] *= kz; } else if (p.Plane == "yz") { pt[0] *= ky; pt[1] *= kz; } else { pt[0] *= kx; pt[1] *= ky; } } }
            }
        }

        /// <summary>Overall bounding box of a spec.</summary>
        public static void Bounds(ModelSpec m, out double x0, out double x1, out double y0, out double y1, out double z0, out double z1)
        {
            // The extremes start inverted, so the first vertex sets all six values.
            x0 = y0 = z0 = double.MaxValue; x1 = y1 = z1 = double.MinValue;
            foreach (PartSpec p in m.Parts)
            {
                // The box covers every vertex of the faces that ModelSpec.Faces generates, so
                // rotated parts count by their actual corners.
                foreach (List<P3> f in ModelSpec.Faces(p)) { foreach (P3 pt in f) { x0 = Math.Min(x0, pt.X); x1 = Math.Max(x1, pt.X); y0 = Math.Min(y0, pt.Y); y1 = Math.Max(y1, pt.Y); z0 = Math.Min(z0, pt.Z); z1 = Math.Max(z1, pt.Z); } }
            }
            // With no parts or no vertices the box collapses to zeros, and Fit then treats every
            // axis as flat.
            if (x0 > x1) { x0 = x1 = y0 = y1 = z0 = z1 = 0; }
        }

        /// <summary>Shrinks the photo to at most 1024 px and writes a jpeg stream.</summary>
        public static byte[] Jpeg(string path, out Image thumb)
        {
            using (Image src = Image.FromFile(path))
            {
                // k never exceeds 1, so images are only ever shrunk: 4000×3000 gives k=0.256 and a
                // size of 1024×768.
                double k = Math.Min(1.0, 1024.0 / Math.Max(src.Width, src.Height));
                // Math.Max keeps at least one pixel for very thin images.
                Bitmap img = new Bitmap(Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k)));
                // Clearing to white makes transparent areas white, since JPEG has no alpha
                // channel.
                using (Graphics g = Graphics.FromImage(img)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.Clear(Color.White); g.DrawImage(src, 0, 0, img.Width, img.Height); }
                // thumb is the resized bitmap itself, which is not disposed here, so the caller
                // owns it.
                using (MemoryStream ms = new MemoryStream()) { img.Save(ms, ImageFormat.Jpeg); thumb = img; return ms.ToArray(); }
            }
        }
    }
}
