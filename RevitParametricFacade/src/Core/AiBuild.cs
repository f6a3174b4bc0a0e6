/*
 * Turns tool calls from a language model into Revit geometry and reports back what was built.
 * Definitions publishes JSON schemas for five tools and Run dispatches on the tool name. Build
 * reads each part as metre-based Clipper polygons, turns them into feet-based CurveLoops and
 * solids, groups the solids by layer and colour, and places each group either as a generated
 * family or as tagged DirectShapes. Those elements are found again by family-name prefix or
 * ApplicationId, which drives replace, clear_build, extents and layer summaries. RunTracked wraps
 * every call, marks refused commits as failed, and records created ids for framing look_at_model
 * pictures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The "build" tools: Pelvatra AI builds a building in the model one layer at a time and the user
    /// watches it grow in a live 3D view (like a Revit conceptual-mass session). Every part is made
    /// of real B-rep solids - polygon prisms with holes, tapers (towers), parametric planting,
    /// round / square MEP runs - as one family per layer, or in shape mode as DirectShapes with the
    /// Pelvatra application id, so the step can be undone, re-made or removed by layer / building.
    /// </summary>
    public static class AiBuild
    {
        /// <summary>
        /// Multiplying metres by this gives Revit internal feet (1 / 0.3048). Dividing by it
        /// converts back, as Extent, Layers and ExtentAll do.
        /// </summary>
        private const double Ft = 3.280839895013123;            // metres -> Revit feet
        /// <summary>
        /// Mine recognises loose build geometry only by this ApplicationId, so DirectShapes that
        /// carry any other id are never matched by replace or clear_build.
        /// </summary>
        private const string App = "PelvatraAI";                  // DirectShape ApplicationId
        /// <summary>
        /// FindView looks the view up by this exact name, so a renamed build view is not found and
        /// EnsureView creates a new one.
        /// </summary>
        public const string ViewName = "Pelvatra AI - Build";     // the live 3D build view

        /// <summary>
        /// In family mode the solids of a layer are made for a family (FamilyKit) instead of
        /// loose DirectShapes.
        /// </summary>
        [ThreadStatic] private static bool KitMode;

        // made elements per document, so look_at_model can frame the latest steps
        private static HashSet<long> made;
        /// <summary>
        /// made holds the id values noted by NoteMade, and madeDoc holds the PathName|Title key of
        /// the document they belong to. Both are shared statics. When the key changes, the set is
        /// replaced rather than merged, so ids from another project are never looked up in this
        /// one.
        /// </summary>
        private static string madeDoc;

        // ---------------------------------------------------------------------------------------
        // schemas (same shape as AiTools)
        // ---------------------------------------------------------------------------------------
        private static Dictionary<string, object> O(params object[] kv)
        {
            // Reads alternating key/value arguments. The loop stops at the last complete pair, so
            // a trailing key without a value is dropped, and a repeated key keeps its last value.
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
        private static object S(string d) { return O("type", "string", "description", d); }
        private static object N(string d) { return O("type", "number", "description", d); }
        private static object I(string d) { return O("type", "integer", "description", d); }
        private static object B(string d) { return O("type", "boolean", "description", d); }
        // a list of numbers, e.g. [cx, cy, w, d] (metres)
        private static object NA(string d) { return O("type", "array", "items", O("type", "number"), "description", d); }
        // a polygon: [[x,y], ...] metres
        private static object Pts(string d) { return O("type", "array", "items", O("type", "array", "items", O("type", "number")), "description", d); }

        /// <summary>Claude tool definitions (Anthropic API format).</summary>
        public static List<object> Definitions()
        {
            // Every entry of build_massing's parts array uses this schema. Part reads the same
            // keys by name, so a key renamed here but not in Part is silently ignored at build
            // time.
            var part = O("type", "object", "properties", O(
                "shape", O("type", "string",
                    "enum", new List<object> { "prism", "shell", "bands", "fins", "tube", "beam", "dome", "sphere", "tree" },
                    "description", "prism = solid extrusion of a plan shape (optional holes, taper, twist); "
                        + "shell = hollow ring of 'thickness' (courtyards, parapets, guardrails); "
                        + "bands = horizontal floor slabs / balconies sticking out 'depth' every 'every' m; "
                        + "fins = vertical fins all around the outline every 'spacing' m; "
                        + "tube = round pipe through 'points' (diagonal bracing, red structure, rails); "
                        + "beam = square section through 'points'; "
                        + "dome = half-ellipsoid on 'circle'; sphere = ball / ellipsoid on 'circle' (height = vertical size); "
                        + "tree = stylised tree on 'circle' [x,y,crown radius] (use place_family with a real planting "
                        + "family when the project has one)."),
                "rect", NA("Plan shape as [center_x, center_y, width_x, depth_y] (m)"),
                "circle", NA("Plan shape as [center_x, center_y, radius] (m)"),
                "outline", Pts("Plan shape as a polygon [[x,y],...] (m), any shape"),
                "rotate", N("Rotate the plan shape (degrees, around its centre)"),
                "corner_radius", N("Round all corners (m) - towers with soft corners"),
                "holes", O("type", "array", "items", O("type", "array", "items",
                    O("type", "array", "items", O("type", "number"))),
                    "description", "prism: polygon holes [[[x,y],...],...] (courtyards, atria)"),
                "z", N("Bottom elevation (m), default 0"),
                "height", N("Height (m)"),
                "top_scale", N("prism: scale of the top relative to the bottom (taper), e.g. 0.7"),
                "twist", N("prism: rotation of the top relative to the bottom (degrees)"),
                "thickness", N("shell: wall thickness (m); bands: slab thickness (m)"),
                "every", N("bands: vertical spacing (m), e.g. the floor-to-floor height"),
                "depth", N("bands: how far the slabs stick out (m); fins: fin depth outwards (m)"),
                "spacing", N("fins: distance between fins along the outline (m)"),
                "width", N("fins: fin thickness (m), default 0.08"),
                "offset", N("fins: distance of the fins from the outline (m, + outwards)"),
                "points", Pts("tube / beam: path [[x,y,z],...] (m)"),
                "radius", N("tube: radius (m); beam: half size (m)"),
                "rise", N("dome: height of the dome (m), default = radius"),
                "repeat", O("type", "object", "description",
                    "Copy this part in a row: {count, step:[dx,dy,dz]} (floors, columns, trees...)",
                    "properties", O("count", I("copies incl. the first"), "step", NA("[dx,dy,dz] (m)"))),
                "radial", O("type", "object", "description",
                    "Copy this part around a centre: {count, center:[x,y], angle (default 360)}",
                    "properties", O("count", I("copies"), "center", NA("[x,y]"), "angle", N("total angle (degrees)"))),
                "layer", S("Override the step's layer for this part"),
                "color", S("Override colour #RRGGBB for this part")));

            // Five tool entries are added in order. Their names must match the cases handled by
            // Owns and Run.
            var list = new List<object>();

            // step, layer and parts are required by the schema. Build still falls back to defaults
            // for layer and step, but throws when parts is missing or empty.
            list.Add(O(
                "name", "build_massing",
                "description", "BUILD geometry in Revit, one layer of the building per call (watched live by the user "
                    + "in the 'Pelvatra AI - Build' 3D view). Use it to model a building from a reference image or a "
                    + "description: context, podium, towers, cores, facade fins / bands / glass, structure, bridges, "
                    + "roofs, terraces, landscape. Each layer becomes a real Revit family (Generic Model / Planting / "
                    + "Mass) with an editable Material parameter. For ordinary building elements prefer the native "
                    + "tools (create_walls, create_floor, create_roof, place_openings, place_family); use "
                    + "build_massing for sculptural / free-form parts. Units: meters, x east, y north, z up.",
                "input_schema", O("type", "object",
                    "required", new List<object> { "step", "layer", "parts" },
                    "properties", O(
                        "step", S("Short name of this step shown to the user, e.g. 'Stepped podium' or "
                            + "'North tower facade fins'"),
                        "layer", S("Layer: Context, Ground, Podium, Towers, Massing, Core, Facade, Fins, Glass, "
                            + "Structure, Circulation, Bridges, Roofs, Terraces, Landscape, Trees, Water, Timber, "
                            + "Metal, Entrances, Interior, Accent (or any name with 'color')"),
                        "color", S("Colour #RRGGBB for a custom layer"),
                        "building", S("Name of the building / option (default 'Build'); lets several options "
                            + "live side by side"),
                        "replace", B("Delete what this building already has on this layer first (to correct a layer)"),
                        "as", O("type", "string",
                            "enum", new List<object> { "family", "mass", "shape" },
                            "description", "family (default) = a real Revit family per layer with a Material "
                                + "type parameter and sketch-editable extrusions (the user can edit and re-material it); "
                                + "mass = a Mass family (editable forms, Mass Floors possible) for building volumes; "
                                + "shape = light DirectShape (only for quick sketches)"),
                        "parts", O("type", "array", "items", part, "description", "The pieces of this layer")))));

            // Look treats any view value other than "all" as a single view name for CheckView.
            // Names other than active, top, front and side fall through to the build view.
            list.Add(O(
                "name", "look_at_model",
                "description", "Take a picture of the 3D build view and look at it (compare with the reference "
                    + "image, check proportions, heights, positions, what is missing). Use after the main volumes "
                    + "and at the end, then correct with build_massing replace=true.",
                "input_schema", O("type", "object", "properties", O(
                    "view", O("type", "string", "enum", new List<object> { "all", "build", "active", "top", "front", "side" },
                        "description", "all (default) = 3D + plan + south elevation in one go (best to compare "
                            + "with the reference); build = the 3D view; active = what the user sees; "
                            + "top / front / side = one orthographic check")))));

            // run_csharp and save_dynamo_graph are only declared here. Run hands both to AiScript
            // unchanged.
            list.Add(O(
                "name", "run_csharp",
                "description", "Write and run C# inside Revit (Revit API + Pelvatra kit) to model ANY form the other tools "
                    + "cannot: free-form and parametric geometry, loops / arrays, CONCEPTUAL MASS families with real "
                    + "loft / extrusion / revolve / sweep forms (kit.Mass), Generic Model families (kit.GenericFamily), "
                    + "walls / floors / roofs / curtain systems in bulk, parameters. 'code' is the BODY of: "
                    + "static object Run(Document doc, UIDocument uidoc, ScriptKit kit) - you are already inside a "
                    + "Transaction (do not start your own), Revit internal units are FEET: use kit.M(meters) and "
                    + "kit.P(x,y,z in meters). Kit: kit.Log(text); kit.Keep(element); "
                    + "kit.Material(name, \"#RRGGBB\", transparency) -> ElementId; kit.Level(name) / kit.Level(name, "
                    + "elevationM) creates; kit.Shape(IList<GeometryObject>, name, materialName, hex) -> DirectShape; "
                    + "kit.Mass(name, fam => { /* fam = family document: fam.FamilyCreate.NewReferencePoint / NewCurveByPoints / NewLoftForm / NewExtrusionForm / NewRevolveForms / NewSweptBlendForm (feet) */ }) -> placed mass; "
                    + "kit.GenericFamily(name, fam => { fam.FamilyCreate.NewExtrusion / NewBlend / NewRevolution / NewSweep }) -> placed family. "
                    + "Return a value or a list to report it. Write plain, safe C# (no files, network, processes, "
                    + "reflection, threads, endless loops; never delete the user's elements). Everything is undone "
                    + "automatically if it throws, and the result tells you the compile errors with line numbers or "
                    + "the exception - then fix the code and run again. Keep each script to one clear step.",
                "input_schema", O("type", "object",
                    "required", new List<object> { "title", "code" },
                    "properties", O(
                        "title", S("Short name of this step shown to the user, e.g. 'Twisting tower as a conceptual mass'"),
                        "code", S("C# statements: the body of Run(doc, uidoc, kit)"),
                        "members", S("Optional extra static methods / classes used by the body (C#)")))));

            // The saved path comes back in the result's "path" key, which Describe shows in the
            // chat line.
            list.Add(O(
                "name", "save_dynamo_graph",
                "description", "Save the logic of a complex form as a Dynamo graph (.dyn, one CPython3 Python node using "
                    + "the Revit API / Dynamo geometry) in Documents\\Pelvatra\\Dynamo, so the user can open it in Dynamo, "
                    + "adjust it and run it. Use it in addition to building the form (run_csharp / kit.Mass), when the "
                    + "user asks for Dynamo or for very complex parametric forms the user may want to keep tweaking.",
                "input_schema", O("type", "object",
                    "required", new List<object> { "name", "python" },
                    "properties", O(
                        "name", S("Graph name"),
                        "python", S("Python (CPython3) code of the node; standard Dynamo Revit imports (clr, "
                            + "RevitServices, Revit.Elements, ProtoGeometry)"),
                        "description", S("What the graph does")))));

            // When neither key is given, Clear passes two nulls to DeleteWhere, which then matches
            // every build element in the model.
            list.Add(O(
                "name", "clear_build",
                "description", "Remove what Pelvatra AI built (only AI build geometry, never the user's elements): "
                    + "one layer, one building, or everything.",
                "input_schema", O("type", "object", "properties", O(
                    "building", S("Building name (default: all)"),
                    "layer", S("Layer (default: all layers)")))));

            return list;
        }

        /// <summary>True when this tool belongs to the build module.</summary>
        public static bool Owns(string name)
        {
            // Keep this in step with the switch in Run. A name accepted here but missing there
            // ends in Run's InvalidOperationException.
            return name == "build_massing" || name == "look_at_model" || name == "clear_build" || name == "run_csharp" || name == "save_dynamo_graph";
        }

        /// <summary>Run a build tool (inside a transaction on the document thread).</summary>
        public static object Run(UIDocument ui, string name, Dictionary<string, object> a)
        {
            // Build, Look and Clear each start and commit their own Transaction objects.
            switch (name)
            {
                case "build_massing": return Build(ui, a);
                case "look_at_model": return Look(ui, a);
                case "clear_build":   return Clear(ui, a);
                case "run_csharp":       return AiScript.Run(ui, a);
                case "save_dynamo_graph": return AiScript.SaveDynamo(a);
                default: throw new InvalidOperationException("Unknown build tool " + name);
            }
        }

        /// <summary>One-line description for the chat panel.</summary>
        public static string Describe(string name, Dictionary<string, object> input, Dictionary<string, object> r)
        {
            // Strings come from the tool input and the result dictionary. Str falls back to the
            // given default when a key is absent, so a result without counts still gives a line
            // such as "Cleared 0 piece(s)".
            switch (name)
            {
                case "build_massing":
                    return Str(input, "step", "Building") + "  ·  " + Str(input, "layer", "") + "  ·  "
                        + Str(r, "pieces", "0") + " pieces";
                case "look_at_model":
                    return "Looked at the model";
                case "clear_build":
                    return "Cleared " + Str(r, "deleted", "0") + " piece(s)";
                case "run_csharp":
                    return Str(input, "title", "Script") + "  ·  " + Str(r, "new_elements", "0") + " new element(s)";
                case "save_dynamo_graph":
                    return "Dynamo graph saved  ·  " + Str(r, "path", "");
                default:
                    return name;
            }
        }

        // ---------------------------------------------------------------------------------------
        // small helpers
        // ---------------------------------------------------------------------------------------
        private static object G(Dictionary<string, object> d, string k)
        {
            // Every reader below goes through this lookup. A null dictionary and a missing key
            // both give null.
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        private static string Str(Dictionary<string, object> d, string k, string def = null)
        {
            var v = G(d, k);
            // Invariant culture keeps decimals written with a dot, so 3.5 becomes "3.5" whatever
            // the machine locale.
            return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        private static double Num(Dictionary<string, object> d, string k, double def)
        {
            var v = G(d, k);
            if (v == null) return def;
            // Numbers and numeric strings are accepted. Anything that cannot be converted, such as
            // "tall", yields def instead of failing the whole part.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }
        private static bool Bool(Dictionary<string, object> d, string k)
        {
            var v = G(d, k);
            // Only a real boolean true counts. The string "true" and the number 1 both read as
            // false.
            return v is bool && (bool)v;
        }
        private static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }
        /// <summary>
        /// Entries that are not numbers are skipped, not replaced: [1,"x",3] gives [1,3], and the
        /// later indices shift. Callers check Count before indexing.
        /// </summary>
        private static List<double> Nums(object o)
        {
            var res = new List<double>();
            var l = o as List<object>;
            if (l != null)
            {
                foreach (var x in l)
                {
                    try { res.Add(Convert.ToDouble(x, CultureInfo.InvariantCulture)); } catch { }
                }
            }
            return res;
        }
        private static List<List<double>> NumLists(object o)
        {
            var res = new List<List<double>>();
            var l = o as List<object>;
            if (l != null)
            {
                foreach (var x in l)
                {
                    var n = Nums(x);
                    // Lists with fewer than two numbers are dropped, so every point kept has at
                    // least an x and a y.
                    if (n.Count >= 2) res.Add(n);
                }
            }
            return res;
        }

        /// <summary>metres -> feet, Revit XYZ.</summary>
        private static XYZ X(double x, double y, double z) { return new XYZ(x * Ft, y * Ft, z * Ft); }

        /// <summary>JSON polygon [[x,y],...] -> Clipper path, metres.</summary>
        private static PathD Poly(List<List<double>> pts)
        {
            // Only the first two numbers of each point are used. A third value (z) is ignored for
            // plan polygons.
            var p = new PathD();
            foreach (var q in pts) p.Add(new PointD(q[0], q[1]));
            return p;
        }

        /// <summary>Force a ring to counter-clockwise (true) or clockwise (false).</summary>
        private static PathD Ccw(PathD p, bool ccw)
        {
            // Clipper2 reports positive area for counter-clockwise rings in a y-up plane. When the
            // orientation is wrong, a reversed copy is returned and the caller's path is left as
            // it was.
            var isCcw = Clipper.Area(p) > 0;
            if (isCcw != ccw) { var r = new PathD(p); r.Reverse(); return r; }
            return p;
        }

        /// <summary>Area-weighted centroid of a ring (vertex average for a degenerate ring).</summary>
        private static PointD Centroid(PathD p)
        {
            // Shoelace sums: a gathers twice the signed area, and cx, cy gather the first moments.
            // For the square (0,0),(2,0),(2,2),(0,2): a = 8 and cx = cy = 24, so 24 / (3·8) gives
            // the centroid (1,1).
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var p0 = p[i];
                var p1 = p[(i + 1) % p.Count];
                var cross = p0.x * p1.y - p1.x * p0.y;
                a += cross;
                cx += (p0.x + p1.x) * cross;
                cy += (p0.y + p1.y) * cross;
            }
            // A ring with near-zero area, such as collinear points, would divide by zero. The
            // plain vertex average is used instead.
            if (Math.Abs(a) < 1e-9)
            {
                double mx = 0, my = 0;
                foreach (var q in p) { mx += q.x; my += q.y; }
                return new PointD(mx / p.Count, my / p.Count);
            }
            return new PointD(cx / (3 * a), cy / (3 * a));
        }

        /// <summary>Scale and rotate a ring around a centre.</summary>
        private static PathD ScaleRotate(PathD p, PointD c, double scale, double deg)
        {
            // Each point is taken relative to c, scaled, then rotated counter-clockwise by deg.
            // For example, with c at the origin, scale 0.5 and deg 90, the point (2,0) becomes
            // (0,1).
            var r = deg * Math.PI / 180.0;
            var cos = Math.Cos(r);
            var sin = Math.Sin(r);
            var res = new PathD();
            foreach (var q in p)
            {
                var x = (q.x - c.x) * scale;
                var y = (q.y - c.y) * scale;
                res.Add(new PointD(c.x + x * cos - y * sin, c.y + x * sin + y * cos));
            }
            return res;
        }

        /// <summary>Largest ring of a Clipper result.</summary>
        private static PathD Largest(PathsD ps)
        {
            // Returns null when the Clipper result is empty or every ring has zero area. Offset,
            // Rounded and their callers treat null as "the offset collapsed".
            PathD best = null;
            double bestA = 0;
            foreach (var q in ps)
            {
                var a = Math.Abs(Clipper.Area(q));
                if (a > bestA) { bestA = a; best = q; }
            }
            return best;
        }

        /// <summary>Offset a ring (+ outwards / + = CCW) by d metres, rounded or mitred corners.</summary>
        private static PathD Offset(PathD p, double d, bool round)
        {
            // An offset of essentially zero returns the input unchanged, with no Clipper
            // round-trip.
            if (Math.Abs(d) < 1e-6) return p;
            var jt = round ? JoinType.Round : JoinType.Miter;
            // The arguments are a miter limit of 4, four decimal places of precision, and an arc
            // tolerance of 1% of the offset (at least 4 mm), which sets how finely round joins are
            // faceted. An offset that splits the ring keeps only its biggest piece.
            var ps = Clipper.InflatePaths(new PathsD { p }, d, jt, EndType.Polygon, 4, 4,
                Math.Max(0.004, Math.Abs(d) * 0.01));
            return Largest(ps);
        }

        /// <summary>Round all the corners of a ring by r metres (open then close).</summary>
        private static PathD Rounded(PathD p, double r)
        {
            // Radii of 1 mm or less count as no rounding.
            if (r <= 0.001) return p;
            // Shrinking by r with mitred joins and then growing by r with round joins leaves
            // straight edges where they were and replaces each convex corner with an arc of radius
            // r.
            var open = Largest(Clipper.InflatePaths(new PathsD { p }, -r, JoinType.Miter, EndType.Polygon, 4, 4, 0));
            // When r reaches half the narrowest width, the inward offset vanishes and the ring
            // comes back unrounded. For example, a 10 x 10 m square with corner_radius 6 keeps its
            // sharp corners.
            if (open == null) return p;
            var ps = new PathsD(); ps.Add(open);
            return Largest(Clipper.InflatePaths(ps, r, JoinType.Round, EndType.Polygon, 4, 4,
                Math.Max(0.004, r * 0.012))) ?? p;
        }

        /// <summary>The shape of a part as one polygon (CCW, metres), transformed.</summary>
        private static PathD Shape(Dictionary<string, object> p)
        {
            // Only one source is used, in the priority rect, then circle, then outline. A part
            // that gives both rect and circle is built from rect.
            PathD poly = null;
            var rect = Nums(G(p, "rect"));
            var circ = Nums(G(p, "circle"));
            if (rect.Count >= 4)
            {
                // Width and depth are taken by magnitude, so [0,0,-20,10] gives the same 20 x 10 m
                // rectangle as [0,0,20,10].
                double cx = rect[0], cy = rect[1], wx = Math.Abs(rect[2]) / 2, dy = Math.Abs(rect[3]) / 2;
                poly = new PathD { new PointD(cx - wx, cy - dy), new PointD(cx + wx, cy - dy),
                                   new PointD(cx + wx, cy + dy), new PointD(cx - wx, cy + dy) };
            }
            else if (circ.Count >= 3)
            {
                // The circle becomes a 64-sided polygon, so offsets, holes, fins and rounding
                // treat it like any outline.
                const int n = 64;
                poly = new PathD();
                for (int i = 0; i < n; i++)
                {
                    var a = 2 * Math.PI * i / n;
                    poly.Add(new PointD(circ[0] + circ[2] * Math.Cos(a), circ[1] + circ[2] * Math.Sin(a)));
                }
            }
            else
            {
                var outline = NumLists(G(p, "outline"));
                // An outline needs at least three valid points. Otherwise null is returned and
                // Need reports the missing plan shape.
                if (outline.Count >= 3) poly = Poly(outline);
            }
            if (poly == null) return null;

            var rot = Num(p, "rotate", 0);
            // Rotation is about the area centroid, so an L-shaped outline turns about its centre
            // of area rather than about its first vertex.
            if (Math.Abs(rot) > 1e-6) poly = ScaleRotate(poly, Centroid(poly), 1.0, rot);
            // Rounding needs a CCW ring so that the negative offset in Rounded shrinks it. The
            // result is forced CCW again because Prism, Offset and the fin normals rely on that
            // orientation.
            poly = Rounded(Ccw(poly, true), Num(p, "corner_radius", 0));
            return Ccw(poly, true);
        }

        /// <summary>A ring as a Revit CurveLoop at elevation z (metres).</summary>
        private static CurveLoop Loop(PathD p, double zM)
        {
            // Points are converted to feet here. Consecutive points closer than 0.01 ft are
            // merged, so Line.CreateBound is not given near-zero-length segments.
            var pts = new List<XYZ>();
            foreach (var q in p)
            {
                var v = X(q.x, q.y, zM);
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(v) > 0.01) pts.Add(v);
            }
            while (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 0.01) pts.RemoveAt(pts.Count - 1);
            // Fewer than three distinct points cannot enclose an area. Null is returned and the
            // caller skips that loop.
            if (pts.Count < 3) return null;
            var loop = new CurveLoop();
            // The last segment wraps back to the first point, which closes the loop.
            for (int i = 0; i < pts.Count; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            return loop;
        }

        /// <summary>Extrude a group of loops up by hM metres.</summary>
        private static Solid Extrude(List<CurveLoop> loops, double hM, SolidOptions so)
        {
            // An empty loop list, or a height of 1 mm or less, gives null. Part strips nulls out
            // before any copying.
            if (loops.Count == 0 || hM <= 0.001) return null;
            // In family mode the loops go to FamilyKit.Extrude, with the height in feet. Only this
            // method reads KitMode, so lofts, tubes, trees, domes and spheres are always made with
            // GeometryCreationUtilities.
            if (KitMode) return FamilyKit.Extrude(loops, XYZ.BasisZ, hM * Ft);
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, hM * Ft, so);
        }

        /// <summary>A polygon prism with optional holes.</summary>
        private static Solid Prism(PathD outer, List<PathD> holes, double z, double h, SolidOptions so)
        {
            var loops = new List<CurveLoop>();
            // The outer ring is forced CCW and each hole CW, so the loops have opposite
            // orientations. A hole that collapses in Loop is skipped, while a collapsed outer ring
            // makes the whole prism null.
            var lo = Loop(Ccw(outer, true), z);
            if (lo == null) return null;
            loops.Add(lo);
            if (holes != null)
                foreach (var hp in holes)
                {
                    var hl = Loop(Ccw(hp, false), z);
                    if (hl != null) loops.Add(hl);
                }
            return Extrude(loops, h, so);
        }

        // ---------------------------------------------------------------------------------------
        // build
        // ---------------------------------------------------------------------------------------
        private static object Build(UIDocument ui, Dictionary<string, object> a)
        {
            // Build converts all parts first, then places the results. A failing part is reported
            // but does not stop the others, while failures in the family or DirectShape stage
            // throw out of the call.
            var doc = ui.Document;
            var layer = Str(a, "layer", "Massing");
            var building = Str(a, "building", "Build");
            var step = Str(a, "step", layer);
            // Any value other than "shape" means family mode, and "mass" also asks FamilyKit for a
            // mass family. An unknown value such as "solid" is therefore built as an ordinary
            // family.
            var how = (Str(a, "as", "family") ?? "family").ToLowerInvariant();
            var family = how != "shape";
            var mass = how == "mass";

            var parts = G(a, "parts") as List<object>;
            if (parts == null || parts.Count == 0) throw new InvalidOperationException("No parts to build.");

            // nOk counts solids with volume, nReplaced counts deleted elements, and problems
            // collects per-part messages. This local made list shadows the static ledger and only
            // holds the ids returned in this result.
            int nOk = 0, nReplaced = 0;
            var problems = new List<string>();
            var made = new List<long>();

            // Replacing runs in its own committed transaction before anything is built. The old
            // layer is therefore gone even when every new part then fails.
            if (Bool(a, "replace"))
            {
                using (var tr = new Transaction(doc, "Pelvatra AI - replace " + layer))
                {
                    Quiet.Apply(tr);
                    tr.Start();
                    nReplaced = DeleteWhere(doc, building, layer);
                    tr.Commit();
                }
            }

            // all solids of the same layer+colour go into ONE family each (shared material);
            // shape mode makes DirectShapes of up to 800 solids per group
            var groups = new Dictionary<string, List<Solid>>();
            // groupInfo keeps the raw layer and colour of each group key, so they never have to be
            // parsed back out of the "layer|hex" string.
            var groupInfo = new Dictionary<string, string[]>();
            // KitMode must be set before Part runs, because Extrude reads it. It is cleared after
            // this pass so that later geometry on this thread gets plain Revit solids.
            KitMode = family;
            // In shape mode this transaction holds the materials that the Material method may
            // create for SolidOptions. In family mode the solids carry no material id.
            using (var tr = new Transaction(doc, "Pelvatra AI - materials"))
            {
                Quiet.Apply(tr);
                tr.Start();
                for (int i = 0; i < parts.Count; i++)
                {
                    var p = D(parts[i]);
                    if (p == null) continue;
                    var lyr = Str(p, "layer", layer);
                    // A part's own colour wins over the step colour. Both may be null, and then
                    // the layer palette decides.
                    var hex = Str(p, "color", Str(a, "color", null));
                    var so = family ? new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId)
                                    : new SolidOptions(Material(doc, lyr, hex), ElementId.InvalidElementId);
                    try
                    {
                        // Any exception from Part is caught below and recorded with the part's
                        // 1-based number and shape, and the loop moves on to the next part.
                        var pieces = Part(p, so);
                        // Solids are grouped by layer plus colour. For example, "Glass|" and
                        // "Glass|#88AACC" become two separate families or DirectShape groups.
                        var key = lyr + "|" + hex;
                        if (!groups.ContainsKey(key)) { groups[key] = new List<Solid>(); groupInfo[key] = new[] { lyr, hex }; }
                        foreach (var s in pieces)
                        {
                            // Null and zero-volume solids are dropped, so they neither count as
                            // pieces nor reach FamilyKit or SetShape.
                            if (s == null || s.Volume <= 1e-9) continue;
                            groups[key].Add(s);
                            nOk++;
                        }
                    }
                    catch (Exception e) { problems.Add("part " + (i + 1) + " (" + Str(p, "shape", "prism") + "): " + e.Message); }
                }
                tr.Commit();
            }
            KitMode = false;

            // With no usable solid, the exception carries up to four problem messages. If there
            // were no problems, it names the usual missing inputs instead.
            if (nOk == 0)
                throw new InvalidOperationException("Nothing could be built"
                    + (problems.Count > 0 ? ": " + string.Join("; ", problems.Take(4).ToArray()) : " - check the parts (rect / circle / outline and height)."));

            foreach (var grp in groups)
            {
                if (grp.Value.Count == 0) continue;
                var lyr = groupInfo[grp.Key][0];
                var hex = groupInfo[grp.Key][1];
                if (family)
                {
                    // The group's colour and transparency become a MaterialInfo named by MatName,
                    // so the same layer and colour give the same material name in every step.
                    var rgb = Rgb(lyr, hex);
                    var min = new MaterialInfo(MatName(lyr, hex), (byte)rgb[0], (byte)rgb[1], (byte)rgb[2], false) { Transparency = rgb[3] };
                    var slot = new FamilyKit.Slot("Material", min) { Merge = false };
                    slot.Solids.AddRange(grp.Value);
                    // Mass families get no category. Other families go to OST_Planting when
                    // IsPlant matches the layer name; otherwise the category is left null for
                    // FamilyKit.
                    var cat = mass ? null : (IsPlant(lyr) ? "OST_Planting" : null);
                    int failed;
                    // The family name is the building/layer prefix plus FamilyKit.Stamp, which is
                    // the name Mine and Key recognise and split later. failed counts the solids
                    // FamilyKit could not add.
                    var fam2 = FamilyKit.Build(doc, mass, Prefix(building, lyr) + FamilyKit.Stamp(), new List<FamilyKit.Slot> { slot }, null, cat, out failed);
                    if (failed > 0) problems.Add(failed + " piece(s) of " + lyr + " could not be made into the family");
                    using (var tr = new Transaction(doc, "Pelvatra AI - " + step))
                    {
                        Quiet.Apply(tr);
                        tr.Start();
                        // The family is placed once at the origin, because its solids already sit
                        // at model coordinates.
                        var placed = FamilyKit.PlaceAtOrigin(doc, fam2);
                        // The comment records building, layer and step for the user. Any failure
                        // is swallowed, because the parameter can be missing or read-only.
                        try { var cp = placed.get_Parameter(RevitEnums.Get<BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS")); if (cp != null && !cp.IsReadOnly) cp.Set("Pelvatra AI | " + building + " | " + lyr + " | " + step); } catch { }
                        made.Add(RevitCompat.Value(placed.Id));
                        tr.Commit();
                    }
                    // The group is finished here. The DirectShape code below runs only in shape
                    // mode.
                    continue;
                }

                var tx = new Transaction(doc, "Pelvatra AI - " + step);
                try
                {
                    Quiet.Apply(tx);
                    tx.Start();
                    // Each DirectShape receives at most 800 solids. For example, 1,700 solids
                    // become three elements holding 800, 800 and 100.
                    for (int i = 0; i < grp.Value.Count; i += 800)
                    {
                        var ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
                        ds.ApplicationId = App;
                        // Key splits this value at '|' to recover the building and the layer for
                        // replace, clear_build and extents.
                        ds.ApplicationDataId = building + "|" + lyr;
                        ds.SetShape(grp.Value.Skip(i).Take(800).Cast<GeometryObject>().ToList());
                        try { var co = ds.get_Parameter(RevitEnums.Get<BuiltInParameter>("ALL_MODEL_INSTANCE_COMMENTS")); if (co != null && !co.IsReadOnly) co.Set("Pelvatra AI | " + building + " | " + lyr + " | " + step); } catch { }
                        made.Add(RevitCompat.Value(ds.Id));
                    }
                    tx.Commit();
                }
                finally { if (tx != null) ((IDisposable)tx).Dispose(); }
            }

            // The view is shown only after every commit. ShowBuildView logs and swallows its own
            // errors, so a view problem never fails a build that succeeded.
            ShowBuildView(ui);

            // element_ids reports exactly what this step made. RunTracked later collects these ids
            // through NoteMade, because the key ends in _ids.
            var outd = new Dictionary<string, object>
            {
                { "ok", true }, { "step", step }, { "layer", layer },
                { "pieces", nOk }, { "elements", made.Count },
                { "element_ids", made.Cast<object>().ToList() },
                { "made_as", !family ? "DirectShape" : mass ? "Mass family (editable forms, mass floors possible)" : "Revit family with a Material type parameter" }
            };
            // replaced and problems are added only when they have content. problems is capped at
            // ten messages.
            if (nReplaced > 0) outd["replaced"] = nReplaced;
            if (problems.Count > 0) outd["problems"] = problems.Take(10).Cast<object>().ToList();
            // The extent covers every piece of this building, not just this step, so the caller
            // sees the whole building's size after each layer.
            outd["building_extent_m"] = Extent(doc, building);
            return outd;
        }

        /// <summary>Green things go through Planting so Revit may tag / schedule them.</summary>
        private static bool IsPlant(string layer)
        {
            // Matching is by substring, so "Street trees" and "Planters" both count as planting.
            var l = (layer ?? "").ToLowerInvariant();
            return l.Contains("tree") || l.Contains("plant") || l.Contains("shrub");
        }

        private static string Prefix(string building, string layer)
        {
            // FamilyKit.Sanitize is applied to both names in the family name. This is why
            // DeleteWhere and Extent compare keys against both the raw and the sanitised forms.
            return "Pelvatra AI - " + FamilyKit.Sanitize(building) + " - " + FamilyKit.Sanitize(layer) + " - ";
        }

        /// <summary>Material name for a layer / colour (reused between steps so the build stays tidy).</summary>
        private static string MatName(string layer, string hex)
        {
            var rgb = Rgb(layer, hex);
            // A palette layer without a colour keeps its plain name, so "Glass" gives the prefix
            // plus "Glass". Otherwise the resolved RGB is appended in hex: "Glass" with #FF0000
            // gives "Glass FF0000", and an unknown layer "Foo" without a colour gives "Foo
            // ECEAE4".
            return "Pelvatra AI - " + ((Palette.ContainsKey(layer ?? "") && string.IsNullOrEmpty(hex)) ? layer : (layer ?? "Layer") + " " + rgb[0].ToString("X2") + rgb[1].ToString("X2") + rgb[2].ToString("X2"));
        }

        /// <summary>Colour for layer name / #RRGGBB, as {r, g, b, transparency%}.</summary>
        private static readonly Dictionary<string, int[]> Palette = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Context",    new[] { 214, 211, 204, 0 } },
            { "Ground",     new[] { 196, 194, 188, 0 } },
            { "Podium",     new[] { 236, 235, 231, 0 } },
            { "Towers",     new[] { 242, 241, 238, 0 } },
            { "Massing",    new[] { 238, 236, 232, 0 } },
            { "Core",       new[] { 176, 176, 172, 0 } },
            { "Facade",     new[] { 248, 248, 246, 0 } },
            { "Fins",       new[] { 248, 248, 246, 0 } },
            { "Glass",      new[] { 128, 166, 190, 35 } },
            { "Structure",  new[] { 200, 55, 45, 0 } },
            { "Circulation",new[] { 214, 92, 52, 0 } },
            { "Bridges",    new[] { 232, 230, 224, 0 } },
            { "Roofs",      new[] { 110, 110, 108, 0 } },
            { "Terraces",   new[] { 222, 218, 208, 0 } },
            { "Landscape",  new[] { 111, 143, 85, 0 } },
            { "Trees",      new[] { 96, 130, 72, 0 } },
            { "Water",      new[] { 95, 159, 176, 30 } },
            { "Timber",     new[] { 181, 138, 90, 0 } },
            { "Metal",      new[] { 154, 160, 166, 0 } },
            { "Entrances",  new[] { 59, 59, 59, 0 } },
            { "Interior",   new[] { 216, 199, 168, 0 } },
            { "Accent",     new[] { 207, 174, 114, 0 } }
        };
        /// <summary>
        /// Palette lookup ignores case. A 6-digit hex then replaces the RGB but keeps the palette
        /// transparency: "Glass" with "#336699" gives {51,102,153,35}.
        /// </summary>
        private static int[] Rgb(string layer, string hex)
        {
            int[] c;
            Palette.TryGetValue(layer ?? "", out c);
            if (!string.IsNullOrEmpty(hex))
            {
                // Leading '#' and surrounding spaces are ignored. Anything other than six
                // characters, or anything that is not valid hex, leaves the palette colour in
                // place.
                var h = hex.Trim().TrimStart('#');
                if (h.Length == 6)
                {
                    try
                    {
                        c = new[] { Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16),
                                    Convert.ToInt32(h.Substring(4, 2), 16), c != null ? c[3] : 0 };
                    }
                    catch { }
                }
            }
            // A layer that is not in the palette and has no usable hex falls back to an opaque
            // pale grey.
            return c ?? new[] { 236, 234, 228, 0 };
        }

        /// <summary>One piece, from the part schema.</summary>
        private static List<Solid> Part(Dictionary<string, object> p, SolidOptions so)
        {
            // Alias runs first, so invented names such as "tower" or "cone" reach a known case.
            // For tapered names it may also add top_scale to p.
            var shape = Alias(Str(p, "shape", "prism"), p);
            // z and height are read once for every shape. Tree and sphere treat a height of 0 as
            // "use the default proportions", while prism, shell and fins throw.
            var z = Num(p, "z", 0);
            var h = Num(p, "height", 0);
            var res = new List<Solid>();

            switch (shape)
            {
                case "prism":
                case "box":
                case "cylinder":
                {
                    // Need throws when no plan shape could be built, and Build records that as a
                    // problem for this part.
                    var outer = Need(Shape(p));
                    double scale = Num(p, "top_scale", 1);
                    double twist = Num(p, "twist", 0);
                    if (h <= 0) throw new InvalidOperationException("height is missing");
                    // a twisted / tapered tower becomes a stack of lofts between rotated / scaled rings
                    if (Math.Abs(scale - 1) > 0.001 || Math.Abs(twist) > 0.001)
                    {
                        // A taper alone uses a single loft from the base ring to the top ring. A
                        // twist is split into slices so the faces follow the rotation instead of
                        // joining straight corners.
                        const int steps = 24;
                        ScaleRotate(outer, Centroid(outer), scale, twist);
                        // There is one slice per 7.5° of twist, from 1 to 24 slices. For example,
                        // twist 90 gives 12 slices, and twist 200 gives ceil(26.7) = 27, capped at
                        // 24.
                        int n = Math.Abs(twist) > 0.001 ? Math.Max(1, Math.Min(steps, (int)Math.Ceiling(Math.Abs(twist) / 7.5))) : 1;
                        for (int i = 0; i < n; i++)
                        {
                            var t0 = (double)i / n;
                            var t1 = (double)(i + 1) / n;
                            // Each ring is interpolated linearly about the base centroid. For
                            // top_scale 0.5 and twist 30 there are 4 slices, and the ring at t =
                            // 0.25 has scale 0.875 and 7.5° of rotation at a quarter of the
                            // height.
                            var r0 = ScaleRotate(outer, Centroid(outer), 1 + (scale - 1) * t0, twist * t0);
                            var r1 = ScaleRotate(outer, Centroid(outer), 1 + (scale - 1) * t1, twist * t1);
                            var l0 = Loop(r0, z + h * t0);
                            var l1 = Loop(r1, z + h * t1);
                            // A loft needs matching edge counts on both rings. A slice where
                            // Loop's point merging leaves different counts is skipped rather than
                            // sent to CreateLoftGeometry.
                            if (l0 != null && l1 != null && l0.Count() == l1.Count())
                                res.Add(GeometryCreationUtilities.CreateLoftGeometry(new List<CurveLoop> { l0, l1 }, so));
                        }
                    }
                    else
                    {
                        // Holes are read only in this straight-prism branch, so tapered or twisted
                        // prisms ignore them.
                        var holes = new List<PathD>();
                        var hs = G(p, "holes") as List<object>;
                        if (hs != null)
                            foreach (var hh in hs)
                            {
                                var hp = NumLists(hh);
                                if (hp.Count >= 3) holes.Add(Poly(hp));
                            }
                        res.Add(Prism(outer, holes, z, h, so));
                    }
                    break;
                }
                case "shell":
                {
                    var outer = Need(Shape(p));
                    double th = Num(p, "thickness", 0.3);
                    if (h <= 0) throw new InvalidOperationException("height is missing");
                    // The inner ring is the outline moved inward by the thickness, with mitred
                    // corners. If it collapses, when the thickness reaches half the narrowest
                    // width, the shell comes out as a full prism.
                    PathD inner = Offset(outer, -th, false);
                    res.Add(Prism(outer, inner != null ? new List<PathD> { inner } : null, z, h, so));
                    break;
                }
                case "bands":
                {
                    // horizontal slabs sticking out of a tower, one band per 'every' metres
                    var outer = Need(Shape(p));
                    // Spacing is at least 0.5 m and slab thickness at least 3 cm, so zero or
                    // negative inputs cannot produce endless or empty bands.
                    double every = Math.Max(0.5, Num(p, "every", 3.6));
                    double th = Math.Max(0.03, Num(p, "thickness", 0.3));
                    double stick = Num(p, "depth", 0.4);
                    bool round = Num(p, "corner_radius", 0) > 0;
                    // Each slab is a ring from 5 cm inside the outline to depth outside it, so it
                    // overlaps the tower face. A negative depth is raised to 1 cm. Joins are
                    // rounded when corner_radius is set.
                    var outer2 = Offset(outer, Math.Max(0.01, stick), round);
                    var inner = Offset(outer, -0.05, round);
                    // A missing height becomes one spacing, which yields two bands, at z and at z
                    // + every.
                    if (h <= 0) h = every;
                    int n = 0;
                    // With z 0, height 10.8 and every 3.6, bands start at 0, 3.6, 7.2 and 10.8;
                    // the 1e-6 tolerance keeps the top band despite rounding. The count is capped
                    // at 400.
                    for (double y = z; y <= z + h + 1e-6 && n < 400; y += every, n++)
                        res.Add(Prism(outer2, inner != null ? new List<PathD> { inner } : null, y, th, so));
                    break;
                }
                case "fins":
                {
                    // vertical fins along the outline: a bar every 'spacing' metres, sticking out 'depth'
                    var outer = Need(Shape(p));
                    if (h <= 0) throw new InvalidOperationException("height is missing");
                    // Spacing at least 15 cm, depth and width at least 2 cm, so tiny or negative
                    // values cannot explode the fin count or make flat fins.
                    double spacing = Math.Max(0.15, Num(p, "spacing", 1.2));
                    double depth = Math.Max(0.02, Num(p, "depth", 0.35));
                    double width = Math.Max(0.02, Num(p, "width", 0.08));
                    double offsetM = Num(p, "offset", 0);
                    // offset moves the fin line off the outline with rounded joins, falling back
                    // to the outline if the offset collapses. The ring is forced CCW so the normal
                    // below points outwards.
                    var ring = Ccw(Offset(outer, offsetM, true) ?? outer, true);
                    // The first fin sits half a spacing from the ring's first vertex, so fins are
                    // not doubled at that corner.
                    double start = spacing / 2;
                    int n = 0;
                    // The 4000-fin cap counts across the whole ring, not per edge.
                    for (int i = 0; i < ring.Count && n < 4000; i++)
                    {
                        var p0 = ring[i];
                        var p1 = ring[(i + 1) % ring.Count];
                        var dx = p1.x - p0.x;
                        var dy = p1.y - p0.y;
                        var len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < 1e-6) continue;
                        var ux = dx / len;
                        var uy = dy / len;
                        var nx = uy;  // outward normal of a CCW ring
                        var ny = -ux;
                        double d = start;
                        for (; d <= len; d += spacing)
                        {
                            if (n >= 4000) break;
                            // The fin centre lies depth/2 outside the line, so each fin's inner
                            // face touches the ring. The four corners are ±width/2 along the edge
                            // and ±depth/2 along the normal.
                            var cxm = p0.x + ux * d + nx * depth / 2;
                            var cym = p0.y + uy * d + ny * depth / 2;
                            var fin = new PathD
                            {
                                new PointD(cxm - ux * width / 2 - nx * depth / 2, cym - uy * width / 2 - ny * depth / 2),
                                new PointD(cxm + ux * width / 2 - nx * depth / 2, cym + uy * width / 2 - ny * depth / 2),
                                new PointD(cxm + ux * width / 2 + nx * depth / 2, cym + uy * width / 2 + ny * depth / 2),
                                new PointD(cxm - ux * width / 2 + nx * depth / 2, cym - uy * width / 2 + ny * depth / 2)
                            };
                            res.Add(Prism(fin, null, z, h, so));
                            n++;
                        }
                        // The overshoot carries into the next edge, so spacing runs continuously
                        // round corners. For example, with spacing 1.2 and a 2.0 m edge starting
                        // at 0.6, fins sit at 0.6 and 1.8, d ends at 3.0, and the next edge starts
                        // at 1.0.
                        start = d - len;
                    }
                    break;
                }
                case "tube":
                case "beam":
                {
                    var pts = NumLists(G(p, "points"));
                    // Each consecutive pair of points makes one straight solid, so n points give
                    // up to n−1 segments.
                    if (pts.Count < 2) throw new InvalidOperationException("points needs at least 2 [x,y,z] points");
                    // Radius is at least 2 cm. For a beam it is the half side, so radius 0.25
                    // makes a 0.5 m square.
                    double radius = Math.Max(0.02, Num(p, "radius", 0.25));
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        // Points without a z take the part's z. Coordinates are converted to feet
                        // first, so the 0.01 length check below is in feet.
                        var a0 = X(pts[i][0], pts[i][1], pts[i].Count > 2 ? pts[i][2] : z);
                        var b0 = X(pts[i + 1][0], pts[i + 1][1], pts[i + 1].Count > 2 ? pts[i + 1][2] : z);
                        var v = b0.Subtract(a0);
                        var len = v.GetLength();
                        if (len < 0.01) continue;
                        var dir = v.Divide(len);
                        // a frame whose x = direction: the section is a circle (tube) or a square (beam)
                        var right = Math.Abs(dir.Z) < 0.95 ? XYZ.BasisZ.CrossProduct(dir).Normalize() : XYZ.BasisX.CrossProduct(dir).Normalize();
                        var up = dir.CrossProduct(right).Normalize();
                        var r = radius * Ft;
                        var prof = new CurveLoop();
                        if (shape == "tube")
                        {
                            // Two half arcs make one closed circle centred on the start point, in
                            // the plane of right and up, which is perpendicular to the member.
                            prof.Append(Arc.Create(a0, r, 0, Math.PI, right, up));
                            prof.Append(Arc.Create(a0, r, Math.PI, 2 * Math.PI, right, up));
                        }
                        else
                        {
                            // The four corners are ±r along right and up, giving a square of side
                            // 2r centred on the path.
                            var p1 = a0.Add(right.Multiply(r)).Add(up.Multiply(r));
                            var p2 = a0.Subtract(right.Multiply(r)).Add(up.Multiply(r));
                            var p3 = a0.Subtract(right.Multiply(r)).Subtract(up.Multiply(r));
                            var p4 = a0.Add(right.Multiply(r)).Subtract(up.Multiply(r));
                            prof.Append(Line.CreateBound(p1, p2));
                            prof.Append(Line.CreateBound(p2, p3));
                            prof.Append(Line.CreateBound(p3, p4));
                            prof.Append(Line.CreateBound(p4, p1));
                        }
                        // Extruding by the segment length along dir ends exactly at the next
                        // point. Consecutive segments meet without any joint shaping.
                        res.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { prof }, dir, len, so));
                    }
                    break;
                }
                case "tree":
                {
                    // a stylised tree: a trunk + an irregular crown of three ellipsoids
                    var c = Nums(G(p, "circle"));
                    if (c.Count < 3) throw new InvalidOperationException("tree needs circle [x,y,crown radius]");
                    // For crown 3 and no height: crownZ = 7.8, trunkH = 3.51 and trunkR = 0.27, so
                    // the trunk rises to 3.51 + 0.9 = 4.41 m and ends inside the crown.
                    double crown = c[2];
                    double crownZ = (h > 0) ? h : crown * 2.6;
                    double trunkH = crownZ * 0.45;
                    double trunkR = Math.Max(0.08, crown * 0.09);
                    double cx = c[0], cy = c[1];
                    // trunk
                    var trunkLoop = new CurveLoop();
                    var b = X(cx, cy, z);
                    trunkLoop.Append(Arc.Create(b, trunkR * Ft, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
                    trunkLoop.Append(Arc.Create(b, trunkR * Ft, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
                    // The trunk is a cylinder from z, made taller than trunkH by 0.3 crown so it
                    // reaches into the main blob.
                    res.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { trunkLoop }, XYZ.BasisZ, (trunkH + crown * 0.3) * Ft, so));
                    // crown blobs
                    var crownC = Ellipsoid(X(cx, cy, z + trunkH + (crownZ - trunkH) / 2), crown, (crownZ - trunkH) / 2, so);
                    // The main blob has the full crown radius and half the crown height as its
                    // vertical radius, centred halfway between trunk top and crownZ.
                    res.Add(crownC);
                    // Two smaller blobs, offset to opposite sides and set a little lower, break up
                    // the silhouette. Their positions are fixed fractions of the crown radius.
                    res.Add(Ellipsoid(X(cx + crown * 0.45, cy + crown * 0.2, z + trunkH + (crownZ - trunkH) / 2 - crown * 0.15), crown * 0.7, (crownZ - trunkH) * 0.38, so));
                    res.Add(Ellipsoid(X(cx - crown * 0.4, cy - crown * 0.3, z + trunkH + (crownZ - trunkH) / 2 - crown * 0.1), crown * 0.65, (crownZ - trunkH) * 0.36, so));
                    break;
                }
                case "dome":
                {
                    var c = Nums(G(p, "circle"));
                    if (c.Count < 3) throw new InvalidOperationException("dome needs circle [x,y,radius]");
                    double r = c[2];
                    // rise defaults to the radius, which gives a true hemisphere. Another rise
                    // squashes or stretches it vertically.
                    double rise = Num(p, "rise", r);
                    // half ellipse profile revolved a full turn = hemisphere (squashed if rise != r)
                    var c0 = X(c[0], c[1], z);
                    var pts = new List<XYZ>();
                    const int n = 16;
                    for (int i = 0; i <= n; i++)
                    {
                        var a = (Math.PI / 2) * i / n;
                        // Seventeen points trace a quarter ellipse in the XZ plane, from (r, 0) at
                        // a = 0 to (0, rise) at a = π/2.
                        pts.Add(c0.Add(new XYZ(Math.Cos(a) * r * Ft, 0, Math.Sin(a) * rise * Ft)));
                    }
                    var loop = new CurveLoop();
                    // The profile is closed through the centre: a base line out to the rim, the
                    // quarter arc, then a line down the axis.
                    loop.Append(Line.CreateBound(c0, pts[0]));
                    for (int i = 0; i < n; i++) loop.Append(Line.CreateBound(pts[i], pts[i + 1]));
                    loop.Append(Line.CreateBound(pts[n], c0));
                    var frame = new Frame(c0, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
                    // The frame's origin is c0 and its Z axis is vertical, so the revolution turns
                    // about the vertical line through the circle centre.
                    res.Add(GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { loop }, 0, 2 * Math.PI, so));
                    break;
                }
                case "sphere":
                {
                    var c = Nums(G(p, "circle"));
                    if (c.Count < 3) throw new InvalidOperationException("sphere needs circle [x,y,radius]");
                    // A height gives the vertical diameter, otherwise the shape is a sphere. The
                    // centre is raised by rz so the ball sits on z.
                    var rz = h > 0 ? h / 2 : c[2];
                    res.Add(Ellipsoid(X(c[0], c[1], z + rz), c[2], rz, so));
                    break;
                }
                default:
                    throw new InvalidOperationException("unknown shape '" + shape
                        + "' - use one of: prism, shell, bands, fins, tube, beam, dome, sphere, tree (a round volume = prism with 'circle', a cone = prism with top_scale 0.02)");
            }

            // Null solids are removed before copying, so the repeat and radial loops only
            // transform real solids.
            res.RemoveAll(x => x == null);
            var all = new List<Solid>(res);
            var rep = D(G(p, "repeat"));
            if (rep != null)
            {
                // Count is limited to 1–400 and includes the original, and missing step values
                // become 0. For count 3 and step [0,0,3.6], copies sit 3.6 and 7.2 m above.
                int count = Math.Max(1, Math.Min(400, (int)Num(rep, "count", 1)));
                var step = Nums(G(rep, "step")); while (step.Count < 3) step.Add(0);
                for (int i = 1; i < count; i++)
                {
                    var t = Transform.CreateTranslation(X(step[0] * i, step[1] * i, step[2] * i));
                    foreach (var s in res) all.Add(SolidUtils.CreateTransformed(s, t));
                }
            }
            var rad = D(G(p, "radial"));
            if (rad != null)
            {
                // For a full 360° turn the step is angle/count, so the last copy does not land on
                // the first: count 4 gives 90°. A partial arc uses angle/(count−1) so both ends
                // are filled: count 4 over 180° gives 0, 60, 120 and 180°.
                int count = Math.Max(1, Math.Min(360, (int)Num(rad, "count", 1)));
                var c = Nums(G(rad, "center")); while (c.Count < 2) c.Add(0);
                double ang = Num(rad, "angle", 360) * Math.PI / 180;
                double step = Math.Abs(ang - 2 * Math.PI) < 1e-6 ? ang / count : ang / Math.Max(1, count - 1);
                // The snapshot includes any repeat copies, so repeat and radial multiply: 3
                // repeats with 4 radial copies give 12 sets. Copies added in the loop are not
                // rotated again.
                var baseSet = new List<Solid>(all);
                for (int i = 1; i < count; i++)
                {
                    var t = Transform.CreateRotationAtPoint(XYZ.BasisZ, step * i, X(c[0], c[1], 0));
                    foreach (var s in baseSet) all.Add(SolidUtils.CreateTransformed(s, t));
                }
            }
            return all;
        }

        /// <summary>Other common words for each original volume shape (the model often "invents" one).</summary>
        private static string Alias(string shape, Dictionary<string, object> p)
        {
            // Case, spaces and hyphens are normalised, so "Floor Bands" and "floor-bands" both
            // become "floor_bands".
            var s = (shape ?? "prism").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            switch (s)
            {
                case "prism": case "circle": case "disc": case "disk": case "cylinder":
                case "round": case "box": case "cube": case "cuboid": case "block":
                case "slab": case "plate": case "extrusion": case "extrude": case "volume": case "mass":
                case "rect": case "rectangle": case "polygon": case "outline": case "column":
                case "podium": case "tower": case "wall":
                    return "prism";
                case "cone": case "pyramid": case "spire": case "taper": case "frustum":
                    // top_scale is set only when the part has none, so a given value wins. The key
                    // is written into p itself, and Part reads it right after. Frustum and taper
                    // give 0.6; cone, pyramid and spire give a near-point 0.02.
                    if (!p.ContainsKey("top_scale")) p["top_scale"] = s == "frustum" || s == "taper" ? 0.6 : 0.02;
                    return "prism";
                case "ring": case "courtyard": case "parapet": case "hollow": case "frame":
                case "guardrail": case "balustrade":
                    return "shell";
                case "floors": case "slabs": case "balconies": case "balcony":
                case "floor_bands": case "band": case "ledges":
                    return "bands";
                case "fin": case "louvres": case "louvers": case "louvre": case "louver":
                case "mullions": case "mullion": case "slats": case "screen":
                    return "fins";
                case "pipe": case "rod": case "cable": case "rail": case "brace":
                case "bracing": case "cylinder_path":
                    return "tube";
                case "beams": case "bar": case "strut": case "truss":
                    return "beam";
                case "hemisphere": case "cupola":
                    return "dome";
                case "ball": case "ellipsoid": case "orb":
                    return "sphere";
                case "trees": case "plant": case "shrub": case "bush":
                    return "tree";
                default:
                    // Unknown names pass through unchanged, and Part's default case then throws
                    // with the list of valid shapes.
                    return s;
            }
        }

        /// <summary>A half-ellipse-revolve blob / sphere / tree crown (rx horizontal, rz vertical).</summary>
        private static Solid Ellipsoid(XYZ c, double rx, double rz, SolidOptions so)
        {
            var pts = new List<XYZ>();
            const int n = 16;
            for (int i = 0; i <= n; i++)
            {
                // Seventeen points run from the bottom pole (a = −π/2) to the top pole (a = π/2)
                // along the +X side of the centre.
                var a = -Math.PI / 2 + Math.PI * i / n;
                pts.Add(c.Add(new XYZ(Math.Cos(a) * rx * Ft, 0, Math.Sin(a) * rz * Ft)));
            }
            // The poles are snapped onto the axis, because cos(±π/2) is not exactly zero in
            // floating point. The closing line then lies on the revolve axis.
            pts[0] = c.Add(new XYZ(0, 0, -rz * Ft));
            pts[n] = c.Add(new XYZ(0, 0, rz * Ft));
            var loop = new CurveLoop();
            for (int i = 0; i < n; i++) loop.Append(Line.CreateBound(pts[i], pts[i + 1]));
            loop.Append(Line.CreateBound(pts[n], pts[0]));
            return GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(c, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ), new List<CurveLoop> { loop }, 0, 2 * Math.PI, so);
        }

        private static Clipper2Lib.PathD Need(Clipper2Lib.PathD s)
        {
            // Needs at least three points. The message lists the three plan-shape inputs that
            // Shape accepts.
            if (s == null || s.Count < 3) throw new InvalidOperationException("needs a plan shape: rect [cx,cy,w,d], circle [cx,cy,r] or outline [[x,y],...]");
            return s;
        }

        /// <summary>Material (reused between steps so the model stays tidy), coloured + semi-transparent.</summary>
        private static ElementId Material(Document doc, string layer, string hex)
        {
            // Materials are matched by exact name, and the first one found is reused, so steps
            // with the same layer and colour share one material.
            var rgb = Rgb(layer, hex);
            var name = MatName(layer, hex);
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
                if (e.Name == name) return e.Id;
            // RevitNames.CreateMaterial makes the element. Colour and appearance are only set when
            // it resolves to a Material.
            var id = RevitNames.CreateMaterial(doc, name);
            var m = doc.GetElement(id) as Material;
            if (m != null)
            {
                m.Color = new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]);
                // Transparency is set only for transparent palette entries or overrides, and a
                // failure leaves the material opaque.
                if (rgb[3] > 0) try { m.Transparency = rgb[3]; } catch { }
                try
                {
                    // Shininess is set through reflection, and only when the Material type exposes
                    // such a property. Transparent materials get 100, opaque ones 20.
                    var pi = m.GetType().GetProperty("Shininess");
                    if (pi != null) pi.SetValue(m, rgb[3] > 0 ? 100 : 20, null);
                }
                catch { }
            }
            return id;
        }

        // ---------------------------------------------------------------------------------------
        // AI build elements: families named "Pelvatra AI - building - layer - ..." and DirectShapes
        // with the ApplicationId "PelvatraAI" (building|layer in their ApplicationDataId)
        // ---------------------------------------------------------------------------------------
        /// <summary>The AI build families plus the AI DirectShapes in the model.</summary>
        private static List<Element> Mine(Document doc)
        {
            // Loose build geometry is recognised by ApplicationId, and families by the name prefix
            // set in Prefix.
            var list = new FilteredElementCollector(doc).OfClass(typeof(DirectShape))
                .Where(e => ((DirectShape)e).ApplicationId == App).ToList();
            list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .Where(e => FamName(e).StartsWith("Pelvatra AI - ")));
            return list;
        }

        /// <summary>Name of an instance's own family.</summary>
        private static string FamName(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                // An element with no readable family gives "", so StartsWith in Mine is false and
                // the element is not treated as build geometry.
                return fi != null && fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : "";
            }
            catch { return ""; }
        }

        /// <summary>building + layer an AI element was made for (either authorship style).</summary>
        private static string[] Key(Element e)
        {
            var ds = e as DirectShape;
            if (ds != null)
            {
                // "Tower A|Glass" splits into building "Tower A" and layer "Glass". Missing pieces
                // become empty strings.
                var sp = (ds.ApplicationDataId ?? "").Split('|');
                return new[] { sp.Length > 0 ? sp[0] : "", sp.Length > 1 ? sp[1] : "" };
            }
            // A family named "<prefix> - B - L - <stamp>" splits on " - " into the prefix word, B,
            // L and the stamp. Index 1 is the building and index 2 the layer.
            var w = FamName(e).Split(new[] { " - " }, StringSplitOptions.None);
            return new[] { w.Length > 1 ? w[1] : "", w.Length > 2 ? w[2] : "" };
        }

        /// <summary>Delete what the AI made for a building (and the families of the deleted instances when possible).</summary>
        private static int DeleteWhere(Document doc, string building, string layer)
        {
            var ids = new List<ElementId>();
            var famIds = new List<ElementId>();
            // Families carry the sanitised names while DirectShapes carry the raw ones, so both
            // forms are compared.
            var bKeys = building != null ? FamilyKit.Sanitize(building) : null;
            var lKeys = layer != null ? FamilyKit.Sanitize(layer) : null;
            foreach (var e in Mine(doc))
            {
                var k = Key(e);
                // A null building or layer matches anything. Other comparisons ignore case.
                var okB = building == null || string.Equals(k[0], building, StringComparison.OrdinalIgnoreCase) || string.Equals(k[0], bKeys, StringComparison.OrdinalIgnoreCase);
                var okL = layer == null || string.Equals(k[1], layer, StringComparison.OrdinalIgnoreCase) || string.Equals(k[1], lKeys, StringComparison.OrdinalIgnoreCase);
                if (okB && okL)
                {
                    ids.Add(e.Id);
                    var fi = e as FamilyInstance;
                    // Families are deduplicated by id value, so a family with several instances is
                    // queued once.
                    if (fi != null && fi.Symbol != null && fi.Symbol.Family != null && !famIds.Any(x => RevitCompat.Value(x) == RevitCompat.Value(fi.Symbol.Family.Id))) famIds.Add(fi.Symbol.Family.Id);
                }
            }
            // The count is taken before the families are appended, so the result counts build
            // elements, not families.
            int n = ids.Count;
            ids.AddRange(famIds);
            if (ids.Count > 0)
                try { doc.Delete(ids); }
                catch
                {
                    foreach (var x in ids)
                        try { if (doc.GetElement(x) != null) doc.Delete(x); } catch { }
                }
            return n;
        }

        /// <summary>Remove part (or all) of what the AI built.</summary>
        private static object Clear(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document;
            int n;
            using (var tr = new Transaction(doc, "Pelvatra AI - clear build"))
            {
                Quiet.Apply(tr);
                tr.Start();
                // Str gives null for an absent key, so a missing building or layer means "all".
                n = DeleteWhere(doc, Str(a, "building"), Str(a, "layer"));
                tr.Commit();
            }
            // Only the number of build elements is reported; families deleted with them are not
            // counted.
            return O("ok", true, "deleted", n);
        }

        /// <summary>XYZ bounding box of the AI pieces for a building (or all), converted back to metres.</summary>
        private static List<object> Extent(Document doc, string building)
        {
            // The box is the union of the bounding boxes of this building's build elements, in
            // feet until the final conversion.
            BoundingBoxXYZ box = null;
            foreach (var e in Mine(doc))
            {
                var k = Key(e);
                // A building matches on either its raw or its sanitised name, ignoring case. A
                // null building takes every build element.
                if (building != null && !string.Equals(k[0], building, StringComparison.OrdinalIgnoreCase) && !string.Equals(k[0], FamilyKit.Sanitize(building), StringComparison.OrdinalIgnoreCase)) continue;
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                if (box == null) { box = new BoundingBoxXYZ { Min = b.Min, Max = b.Max }; continue; }
                box.Min = new XYZ(Math.Min(box.Min.X, b.Min.X), Math.Min(box.Min.Y, b.Min.Y), Math.Min(box.Min.Z, b.Min.Z));
                box.Max = new XYZ(Math.Max(box.Max.X, b.Max.X), Math.Max(box.Max.Y, b.Max.Y), Math.Max(box.Max.Z, b.Max.Z));
            }
            // With no matching element, an empty list is returned rather than a zero box.
            if (box == null) return new List<object>();
            // The result is [minX, minY, minZ, maxX, maxY, maxZ] in metres, rounded to the
            // centimetre.
            Func<double, object> f = v => Math.Round(v / Ft, 2);
            return new List<object> { f(box.Min.X), f(box.Min.Y), f(box.Min.Z), f(box.Max.X), f(box.Max.Y), f(box.Max.Z) };
        }

        // ---------------------------------------------------------------------------------------
        // the live build view (like a Revit conceptual-mass session)
        // ---------------------------------------------------------------------------------------
        /// <summary>The AI build 3D view (may not exist yet).</summary>
        private static View3D FindView(Document doc, string name)
        {
            // View templates are skipped, so a template with the same name is never returned as
            // the build view.
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);
        }

        /// <summary>The AI build 3D view, created once in this project (shaded with edges, fine detail, shadows).</summary>
        private static View3D EnsureView(Document doc, string name, bool ortho)
        {
            var v = FindView(doc, name);
            if (v != null) return v;
            // The 3D view family type is found by comparing the enum name.
            var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily.ToString() == "ThreeDimensional");
            if (type == null) throw new InvalidOperationException("This project has no 3D view type.");
            // the view, its orientation and its style are made in one committed transaction
            using (var tr = new Transaction(doc, "Pelvatra AI - build view"))
            {
                Quiet.Apply(tr);
                tr.Start();
                v = View3D.CreateIsometric(doc, type.Id);
                // Each setting is tried on its own, so a failure leaves that property at its
                // default while the view is still created and committed.
                try { v.Name = name; } catch { }
                try { v.DisplayStyle = RevitEnums.Get<DisplayStyle>("ShadingWithEdges"); } catch { }
                try { v.DetailLevel = RevitEnums.Get<ViewDetailLevel>("Fine"); } catch { }
                try
                {
                    // The forward direction points north-west and downward. up is the part of
                    // world Z perpendicular to it, flipped if needed so it points upward.
                    var eye = new XYZ(-1, 1, -0.75).Normalize();
                    var up = eye.CrossProduct(XYZ.BasisZ).CrossProduct(eye).Normalize();
                    if (up.Z < 0) up = up.Negate();
                    // The eye sits 300 ft east, 300 ft south and 225 ft above the origin, looking
                    // back over the model.
                    v.SetOrientation(new ViewOrientation3D(new XYZ(300, -300, 225), up, eye));
                }
                catch { }
                try
                {
                    // shadows on; each setting is tried on its own so one failure does not skip the rest
                    var sh = v.get_Parameter(RevitEnums.Get<BuiltInParameter>("VIEW_SHOW_SHADOWS"));
                    // 1 turns shadows on where the parameter exists and is writable.
                    if (sh != null && !sh.IsReadOnly) sh.Set(1);
                }
                catch { }
                tr.Commit();
            }
            return v;
        }

        /// <summary>Open the AI build view (or make it active) so the user sees the model grow.</summary>
        public static void ShowBuildView(UIDocument ui)
        {
            try
            {
                // EnsureView creates the view in its own transaction on first use.
                var v = EnsureView(ui.Document, ViewName, false);
                // an existing build view with another display style is set back to shading with edges
                try { if (v.DisplayStyle.ToString() != "ShadingWithEdges") using (var tr = new Transaction(ui.Document, "Pelvatra AI - view style")) { Quiet.Apply(tr); tr.Start(); v.DisplayStyle = RevitEnums.Get<DisplayStyle>("ShadingWithEdges"); tr.Commit(); } } catch { }
                var vid = RevitCompat.Value(v.Id);
                // A view change is requested only when the build view is not already active.
                if (ui.ActiveView == null || RevitCompat.Value(ui.ActiveView.Id) != vid)
                    ui.RequestViewChange(v);
                // Only an open UI view with the same id is zoomed to fit. If none is open yet,
                // nothing is zoomed.
                foreach (var uv in ui.GetOpenUIViews())
                    if (RevitCompat.Value(uv.ViewId) == vid) { uv.ZoomToFit(); break; }
                ui.RefreshActiveView();
            }
            catch (Exception e) { Log.Write("AI build view: " + e.Message); }
        }

        /// <summary>look_at_model: export the build view / the active view to images the model can see.</summary>
        private static object Look(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document;
            var which = Str(a, "view", "all");
            // 3D + plan + south elevation by default
            string[] want = which == "all" ? new[] { "build", "top", "front" } : new[] { which };
            var images = new List<object>();
            var caps = new List<object>();
            foreach (var w in want)
            {
                try
                {
                    var v = CheckViewFramed(ui, w);
                    string png;
                    // The 3D and active views are captured at 900, the orthographic checks at 760.
                    // A failure triggers one refresh and a retry at 640, and a second failure is
                    // caught below.
                    try { png = RenderCapture.Capture(doc, v, w == "build" || w == "active" ? 900 : 760); }
                    catch (Exception capEx)
                    {
                        // refresh once and try again at a smaller size before giving up
                        Log.Write("look " + w + ": " + capEx.Message + " - retrying");
                        try { ui.RefreshActiveView(); } catch { }
                        png = RenderCapture.Capture(doc, v, 640);
                    }
                    byte[] jpg;
                    // The returned path is opened as a Bitmap, re-encoded to JPEG through
                    // ImageExport.JpegBytes, and sent as base64.
                    using (var bmp = new System.Drawing.Bitmap(png)) jpg = ImageExport.JpegBytes(bmp, 70);
                    images.Add(Convert.ToBase64String(jpg));
                    // A view that fails adds only a caption, so captions can outnumber images.
                    // Each caption names the view direction for the reader.
                    caps.Add(w == "side" ? "ELEVATION from the east (looking west)" : w == "front" ? "ELEVATION from the south (looking north)" : w == "top" ? "PLAN (top view, north up, x to the right)" : w == "build" ? "3D view (from the south-east)" : v.Name);
                }
                catch (Exception e) { caps.Add(w + ": could not capture (" + e.Message + ")"); }
            }

            // As a last resort, when nothing was captured and the request was not for the active
            // view itself, the active view is tried at 760.
            if (images.Count == 0 && which != "active" && ui.ActiveView != null)
            {
                try
                {
                    byte[] jpg;
                    using (var bmp = new System.Drawing.Bitmap(RenderCapture.Capture(doc, ui.ActiveView, 760))) jpg = ImageExport.JpegBytes(bmp, 70);
                    images.Add(Convert.ToBase64String(jpg));
                    caps.Add("the active view '" + ui.ActiveView.Name + "' (the build views could not be exported)");
                }
                catch (Exception e) { caps.Add("active: could not capture (" + e.Message + ")"); }
            }

            // With no picture at all the tool fails. The message joins every caption, including
            // the capture errors.
            if (images.Count == 0)
                throw new InvalidOperationException("No picture of the model could be taken ("
                    + string.Join("; ", caps.Select(x => x.ToString()).ToArray())
                    + "). Use query_elements to check the numbers instead.");

            // images travel under "_images", which NoteMade skips. The extent covers all build
            // elements plus the tracked ones.
            return O("ok", true, "pictures_in_order", caps,
                "building_extent_m", ExtentAll(doc, null),
                "ai_pieces", Mine(doc).Count,
                "layers", Layers(doc),
                "_images", images);
        }

        /// <summary>Element counts and the size / position of each layer (so the model knows what exists).</summary>
        private static List<object> Layers(Document doc)
        {
            // ext holds per-layer min/max in feet, indexed 0–2 for minimum and 3–5 for maximum.
            // cnt counts elements per layer.
            var ext = new Dictionary<string, double[]>();
            var cnt = new Dictionary<string, int>();
            foreach (var e in Mine(doc))
            {
                var k = Key(e);
                // The key looks like "Build / Glass". The Trim strips separators left by empty
                // parts, so an element with no key gives "".
                var lyr = (k[0] + " / " + k[1]).Trim(' ', '/');
                var b = e.get_BoundingBox(null);
                if (b != null)
                {
                    double[] t;
                    // Sentinel values make the first box always replace them through Min and Max.
                    if (!ext.TryGetValue(lyr, out t)) { t = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue }; ext[lyr] = t; cnt[lyr] = 0; }
                    t[0] = Math.Min(t[0], b.Min.X); t[1] = Math.Min(t[1], b.Min.Y); t[2] = Math.Min(t[2], b.Min.Z);
                    t[3] = Math.Max(t[3], b.Max.X); t[4] = Math.Max(t[4], b.Max.Y); t[5] = Math.Max(t[5], b.Max.Z);
                    // Only elements with a bounding box are counted, so the count can be lower
                    // than the number of build elements.
                    cnt[lyr]++;
                }
            }
            var outd = new List<object>();
            foreach (var g in ext)
            {
                var z = g.Value;
                // Sizes are max minus min, in metres rounded to 0.1.
                Func<double, double> f = v => Math.Round(v / Ft, 1);
                outd.Add(O("layer", g.Key, "elements", cnt[g.Key],
                    "size_wdh_m", new List<object> { f(z[3] - z[0]), f(z[4] - z[1]), f(z[5] - z[2]) },
                    "from_m", new List<object> { f(z[0]), f(z[1]), f(z[2]) }, "to_m", new List<object> { f(z[3]), f(z[4]), f(z[5]) }));
                // At most 40 layers are reported, in dictionary order.
                if (outd.Count >= 40) break;
            }
            return outd;
        }

        /// <summary>The chosen view: active view / AI build 3D view / one orthographic check.</summary>
        private static View CheckView(UIDocument ui, string which)
        {
            var doc = ui.Document;
            switch (which)
            {
                case "active":
                    return ui.ActiveView;
                case "top":
                case "front":
                case "side":
                {
                    // one 3D check view per axis helps check proportions and positions
                    var v = EnsureView(doc, "Pelvatra AI - Check " + which, true);
                    using (var tr = new Transaction(doc, "Pelvatra AI - check view"))
                    {
                        Quiet.Apply(tr);
                        tr.Start();
                        // top looks straight down with north up, front looks north from the south,
                        // and side looks west from the east.
                        var dir = which == "top" ? XYZ.BasisZ.Negate() : which == "front" ? XYZ.BasisY : XYZ.BasisX.Negate();
                        var up = which == "top" ? XYZ.BasisY : XYZ.BasisZ;
                        // The eye is 500 ft from the origin, opposite the look direction. The
                        // orientation is set on every call, so manual changes to a check view are
                        // replaced.
                        try { v.SetOrientation(new ViewOrientation3D(dir.Multiply(-500), up, dir)); } catch { }
                        try { v.DisplayStyle = RevitEnums.Get<DisplayStyle>("ShadingWithEdges"); } catch { }
                        tr.Commit();
                    }
                    return v;
                }
                default:
                    // Any other value, including "build", uses the live build view, creating it if
                    // needed.
                    return FindView(doc, ViewName) ?? EnsureView(doc, ViewName, false);
            }
        }

        /// <summary>Run a tool and report the step as undone when Revit refused it on commit.</summary>
        public static object RunTracked(UIApplication app, string name, Dictionary<string, object> a)
        {
            // Revit may post an error that removes the element when a transaction commits (for example a
            // curtain wall / system with more than 200 grid lines); such errors are collected and the
            // result is marked as not ok. The call is logged too.
            try { var call = MiniJson.Write(a); Log.Write("AI call " + name + ": " + (call.Length > 900 ? call.Substring(0, 900) + "..." : call)); } catch { }
            // The previous strict state is saved and restored in the finally block, even when the
            // tool throws.
            bool oldStrict = Quiet.Strict; List<Quiet> oldList = null;
            Quiet.Strict = true; oldList = Quiet.StrictList;
            Quiet.StrictList = new List<Quiet>();
            var errs = new List<string>();
            object res;
            // AiTools.Run dispatches the call. Every Quiet-wrapped transaction committed during it
            // adds an entry to StrictList.
            try { res = AiTools.Run(app, name, a); }
            finally
            {
                // Identical errors from several transactions are reported once.
                foreach (var q in Quiet.StrictList)
                    if (!string.IsNullOrEmpty(q.Error) && !errs.Contains(q.Error)) errs.Add(q.Error);
                Quiet.Strict = oldStrict; Quiet.StrictList = oldList;
            }
            if (errs.Count > 0)
            {
                var reason = string.Join(" | ", errs.ToArray());
                Log.Write("AI " + name + ": Revit refused a step and undid it: " + reason);
                var d = res as Dictionary<string, object>;
                // A dictionary result is marked not ok in place. Any other result is wrapped with
                // the reason, and the original value is kept under "result".
                if (d != null) { d["ok"] = false; d["revit_error"] = reason; d["undone"] = "Revit refused this step and undid it, so nothing of it is in the model. Read revit_error, change the input so Revit accepts it (for example split a long or curved curtain wall / curtain system into shorter pieces so each has fewer than 200 grid lines, use a wider grid spacing, or a simpler profile) and run the step again."; }
                else res = new Dictionary<string, object> { { "ok", false }, { "revit_error", reason }, { "result", res }, { "undone", "Revit refused this step and undid it. Change the input and run it again." } };
            }
            // remember the ids a create/place tool made, so look_at_model can frame them
            try
            {
                // Only tools that create or change elements are scanned for ids to record.
                if (name != null && (name.StartsWith("create_") || name.StartsWith("place_") || name == "pelvatra_tool" || name == "build_massing" || name == "modify_elements" || name == "run_csharp"))
                    NoteMade(app.ActiveUIDocument.Document, res, 0, false);
            }
            catch (Exception e) { Log.Write("AI track: " + e.Message); }
            return res;
        }

        /// <summary>
        /// An unsaved document has an empty PathName, so the Title is what tells unsaved documents
        /// apart.
        /// </summary>
        private static string DocKey(Document doc) { return doc.PathName + "|" + doc.Title; }

        /// <summary>Collect element ids from a result / arguments object tree.</summary>
        private static void NoteMade(Document doc, object o, int depth, bool isId)
        {
            // Recursion stops after six levels, which bounds the walk over deeply nested results.
            if (o == null || depth > 6) return;
            var d = o as Dictionary<string, object>;
            if (d != null)
            {
                foreach (var kv in d)
                {
                    var k = kv.Key ?? "";
                    if (k == "_images") continue;
                    // "id", "copies" and keys ending in _id or _ids mark their values as ids, for
                    // example "wall_id" or "element_ids".
                    NoteMade(doc, kv.Value, depth + 1, k == "id" || k == "copies" || k.EndsWith("_id") || k.EndsWith("_ids"));
                }
                return;
            }
            // Strings are enumerable as characters, so they are rejected before the IEnumerable
            // test.
            if (o is string) return;
            var l = o as System.Collections.IEnumerable;
            if (l != null)
            {
                // List items inherit the flag, so every number inside an _ids list is checked.
                foreach (var x in l) NoteMade(doc, x, depth + 1, isId);
                return;
            }
            if (!isId) return;
            // Only numbers count. A numeric string such as "123" is ignored.
            if (!(o is long) && !(o is int) && !(o is double)) return;
            var id = Convert.ToInt64(o, CultureInfo.InvariantCulture);
            if (id <= 0) return;
            var el = doc.GetElement(RevitCompat.Id(id));
            // Types, views, levels and elements without a category have no useful model extent, so
            // they are not recorded.
            if (el == null || el is ElementType || el is View || el is Level || el.Category == null) return;
            // new document (the project was switched): reset the ledger
            var key = DocKey(doc);
            // The ledger is reset lazily, the first time an id is noted in a different document.
            if (made == null || madeDoc != key) { made = new HashSet<long>(); madeDoc = key; }
            made.Add(id);
        }

        /// <summary>Bounding box of the AI pieces plus the elements tracked as made in this document.</summary>
        private static BoundingBoxXYZ ExtentBox(Document doc)
        {
            // Uses the build elements plus every tracked id that still exists. Ids recorded for
            // another document are ignored.
            var ids = new List<Element>(Mine(doc));
            if (made != null && madeDoc == DocKey(doc))
            {
                foreach (var v in made)
                {
                    try { var el = doc.GetElement(RevitCompat.Id(v)); if (el != null) ids.Add(el); }
                    catch { }
                }
            }
            BoundingBoxXYZ box = null;
            foreach (var e in ids)
            {
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                if (b == null) continue;
                if (box == null) { box = new BoundingBoxXYZ { Min = b.Min, Max = b.Max }; continue; }
                box.Min = new XYZ(Math.Min(box.Min.X, b.Min.X), Math.Min(box.Min.Y, b.Min.Y), Math.Min(box.Min.Z, b.Min.Z));
                box.Max = new XYZ(Math.Max(box.Max.X, b.Max.X), Math.Max(box.Max.Y, b.Max.Y), Math.Max(box.Max.Z, b.Max.Z));
            }
            return box;
        }

        /// <summary>Extent, metres: of a building, else of the AI pieces and the tracked elements.</summary>
        private static List<object> ExtentAll(Document doc, string building)
        {
            // A named building uses only its build elements. Otherwise tracked elements from other
            // tools are included too.
            if (building != null) return Extent(doc, building);
            var box = ExtentBox(doc);
            var r = new List<object>();
            if (box == null) return r;
            r.Add(Math.Round(box.Min.X / Ft, 2)); r.Add(Math.Round(box.Min.Y / Ft, 2)); r.Add(Math.Round(box.Min.Z / Ft, 2));
            r.Add(Math.Round(box.Max.X / Ft, 2)); r.Add(Math.Round(box.Max.Y / Ft, 2)); r.Add(Math.Round(box.Max.Z / Ft, 2));
            return r;
        }

        /// <summary>CheckView + section box framing for 3D views.</summary>
        private static View CheckViewFramed(UIDocument ui, string which)
        {
            var v = CheckView(ui, which);
            try
            {
                // The active view is never framed. Only 3D views get a section box.
                if (which != "active" && v is View3D)
                    FrameView(ui.Document, (View3D)v);
            }
            catch (Exception e) { Log.Write("AI frame view: " + e.Message); }
            return v;
        }

        /// <summary>Frame a 3D check view on the latest geometry so pictures are not empty.</summary>
        private static void FrameView(Document doc, View3D v)
        {
            var box = FocusBox(doc);
            // With nothing to frame and no section box active, no transaction is opened.
            if (box == null && !v.IsSectionBoxActive) return;
            using (var tr = new Transaction(doc, "Pelvatra AI - frame view"))
            {
                Quiet.Apply(tr);
                tr.Start();
                // With nothing to frame, an active section box is switched off so the whole model
                // shows.
                if (box == null) v.IsSectionBoxActive = false;
                else
                {
                    var span = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
                    // The margin is 20% of the largest span, at least 10 ft. For example, a 100 ft
                    // span gives 20 ft. Below the box only 5 ft is added.
                    var pad = Math.Max(10, 0.2 * span);
                    var b = new BoundingBoxXYZ();
                    b.Min = new XYZ(box.Min.X - pad, box.Min.Y - pad, box.Min.Z - 5);
                    b.Max = new XYZ(box.Max.X + pad, box.Max.Y + pad, box.Max.Z + pad);
                    v.SetSectionBox(b);
                    // The section box outline is hidden so it does not appear in the pictures.
                    try { v.SetCategoryHidden(new ElementId(RevitEnums.Cat("OST_SectionBox")), true); } catch { }
                }
                tr.Commit();
            }
        }

        /// <summary>Bounding box of the AI pieces and tracked elements at least 5 ft tall, else the whole extent.</summary>
        private static BoundingBoxXYZ FocusBox(Document doc)
        {
            // With no extent at all, null is returned and FrameView may clear the section box.
            var box = ExtentBox(doc);
            if (box == null) return null;
            var ids = new List<Element>(Mine(doc));
            if (made != null && madeDoc == DocKey(doc))
                foreach (var v in made)
                {
                    try { var el = doc.GetElement(RevitCompat.Id(v)); if (el != null) ids.Add(el); }
                    catch { }
                }
            BoundingBoxXYZ focus = null;
            foreach (var e in ids)
            {
                BoundingBoxXYZ b = null;
                try { b = e.get_BoundingBox(null); } catch { }
                // Elements under 5 ft tall (about 1.5 m) are left out of the focus, so low ground
                // or context slabs do not stretch the frame. If nothing is that tall, the full
                // extent is used.
                if (b == null || b.Max.Z - b.Min.Z < 5) continue;
                if (focus == null) { focus = new BoundingBoxXYZ { Min = b.Min, Max = b.Max }; continue; }
                focus.Min = new XYZ(Math.Min(focus.Min.X, b.Min.X), Math.Min(focus.Min.Y, b.Min.Y), Math.Min(focus.Min.Z, b.Min.Z));
                focus.Max = new XYZ(Math.Max(focus.Max.X, b.Max.X), Math.Max(focus.Max.Y, b.Max.Y), Math.Max(focus.Max.Z, b.Max.Z));
            }
            return focus ?? box;
        }
    }
}
