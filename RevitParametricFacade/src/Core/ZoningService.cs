/*
 * Turns zoning diagrams into Revit elements, either as filled regions, detail lines and text notes
 * in a plan or drafting view, or as extruded direct shapes with an isometric 3D view. Build and
 * Build3D both take their zones from ZoningModel.Draw, sorted by ZoningDialog.Sorted. The graphic
 * types each piece needs (filled region types, line subcategories, text note types, materials) are
 * found by name and made only when absent. Each element made is tagged with a record holding the
 * serialized parameters and the group id, and GroupOf finds plan pieces again by that tag. Site
 * converts a selected element's outline into flat coordinate loops, and Clean tidies every ring
 * before geometry is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>Draws zoning diagrams into plans and as 3D massing.</summary>
    public static class ZoningService
    {
        /// <summary>
        /// Written into every record's Kind; GroupOf matches on it, and Build3D also uses it as the
        /// direct shape's ApplicationDataId.
        /// </summary>
        public const string Kind = "Zoning";
        /// <summary>
        /// Feet per metre. Diagram coordinates are divided by it when read from Revit's internal
        /// feet and multiplied by it when written back.
        /// </summary>
        const double Ft = 3.280839895013123;

        public static bool CanDrawIn(View v)
        {
            // Templates are refused because they cannot hold drawn elements.
            if (v == null || v.IsTemplate) return false;
            // The view type is compared by its enum name, so a drafting view is accepted before
            // its direction is read.
            try { if (v.ViewType.ToString() == "DraftingView") return true; } catch { }
            try
            {
                var dir = v.ViewDirection;
                // Only a view looking straight up or down passes, so elevations, sections and
                // tilted 3D views are refused. A direction with Z of 0.9995 passes; 0.99 does not.
                return dir != null && Math.Abs(dir.Z) > 0.999;   // a plan
            }
            catch { return false; }
        }

        /// <summary>A floor, a room, a terrain, or anything else whose outline is the land.</summary>
        public static bool Site(Document doc, Element e, out List<double[]> loops, out string error)
        {
            // Each loop is returned flat as x0, y0, x1, y1, ..., so a triangle becomes six
            // doubles.
            loops = new List<double[]>();
            error = null;
            var outlines = new List<List<Pt2>>();
            if (e is Room)
            {
                try
                {
                    // Each boundary list of a room is one loop, the first being the outer edge,
                    // and every segment is tessellated so arcs come through as short chords.
                    foreach (var segs in ((Room)e).GetBoundarySegments(new SpatialElementBoundaryOptions()))
                    {
                        var poly = new List<Pt2>();
                        foreach (var s in segs)
                            foreach (var p in s.GetCurve().Tessellate())
                            {
                                var q = new Pt2(p.X / Ft, p.Y / Ft);
                                // Points within 0.01 of the previous point are dropped, which
                                // removes the shared end point where one segment meets the next.
                                if (poly.Count == 0 || SketchModel.Dist(poly[poly.Count - 1], q) > 0.01) poly.Add(q);
                            }
                        // A loop that is left with fewer than three points cannot bound an area
                        // and is skipped.
                        if (poly.Count >= 3) outlines.Add(poly);
                    }
                }
                catch { }
            }
            else if (e is HostObject && !(e is Wall))
                outlines = ArrayFillService.BoundaryOf(doc, e).Loops;
            else
            {
                // Any other element falls back to its footprint. The elevation that Footprint
                // reports is not used here.
                double z;
                var fp = TopoService.Footprint(doc, e, out z);
                if (fp.Count >= 3) outlines.Add(fp);
            }
            // An empty result also covers a room whose boundary query threw, since that exception
            // is swallowed above.
            if (outlines.Count == 0)
            {
                error = "Select a floor, a room, a terrain or any element whose outline is the land.";
                return false;
            }
            foreach (var poly in outlines)
            {
                var flat = new double[poly.Count * 2];
                for (int i = 0; i < poly.Count; i++) { flat[2 * i] = poly[i].X; flat[2 * i + 1] = poly[i].Y; }
                loops.Add(flat);
            }
            return true;
        }

        /// <summary>
        /// Returns the first solid fill pattern the collector yields, or InvalidElementId if the
        /// project has none.
        /// </summary>
        static ElementId Solid(Document doc)
        {
            foreach (Element pe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).ToElements())
            {
                var fp = pe as FillPatternElement;
                try { if (fp != null && fp.GetFillPattern().IsSolidFill) return pe.Id; } catch { }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Maps a diagram pattern name to candidate Revit fill pattern names in order of
        /// preference; any unrecognised name falls to the dot-like list.
        /// </summary>
        static ElementId PatternNamed(Document doc, string pattern)
        {
            string[] wanted;
            if (pattern == "Horizontal") wanted = new[] { "Horizontal", "Horizontal 1.5mm", "Horizontal 3mm", "Lines" };
            else if (pattern == "Grid") wanted = new[] { "Crosshatch", "Crosshatch-small", "Grid", "Square" };
            else if (pattern == "Cross") wanted = new[] { "Diagonal crosshatch", "Crosshatch", "Crosshatch-small" };
            else if (pattern == "Diagonal") wanted = new[] { "Diagonal up", "Diagonal Up", "Diagonal crosshatch", "Diagonal down" };
            else wanted = new[] { "Sand", "Dots", "Gravel" };
            foreach (var w in wanted)
            {
                try
                {
                    // The first pass asks for an exact name among drafting patterns only.
                    var fp = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, w);
                    if (fp != null) return fp.Id;
                }
                catch { }
            }
            // The second pass accepts any fill pattern whose name contains the first word of a
            // candidate, so "Diagonal up" also matches a pattern merely called "Diagonal...". If
            // nothing matches, a solid fill is used.
            foreach (Element pe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).ToElements())
                foreach (var w in wanted)
                    if (pe.Name.IndexOf(w.Split(' ')[0], StringComparison.OrdinalIgnoreCase) >= 0) return pe.Id;
            return Solid(doc);
        }

        static Autodesk.Revit.DB.Color RevitColor(System.Drawing.Color c)
        {
            return new Autodesk.Revit.DB.Color(c.R, c.G, c.B);
        }

        /// <summary>
        /// One filled region type per fill recipe: colour and pattern live on the type,
        /// the view holds geometry only.
        /// </summary>
        static ElementId RegionType(Document doc, ZoneDraw d, double fill)
        {
            // The region type's name is built from the resolved fill settings, so zones that share
            // a colour, pattern, theme and strength share one type.
            var strength = ZoningDialog.StrengthOf(d, fill);
            var arrow = d.Role == ZoneRole.Arrow || d.Role == ZoneRole.Line || d.Role == ZoneRole.Icon;
            // Arrows, lines, icons and solid zones use the fill colour at the given strength;
            // patterned zones use the plain ink colour of the zone.
            var ink = arrow || d.Pattern == "Solid" ? ZoningDialog.FillOf(d, fill) : ZoningDialog.InkOf(d.Color, d.Theme);
            var pattern = d.Pattern == "None" ? "Solid" : d.Pattern;
            var themePrefix = d.Theme > 0 ? ZoningThemes.Get(d.Theme).Name + " " : "";
            // For a solid zone with strength 62.4 the name ends in "Solid 62". An arrow carries
            // its own strength only when it lies in 0 to just under 100, so a strength of 100 or a
            // negative one gives a bare "Arrow".
            var name = "Pelvatra Zone - " + themePrefix + ZoningModel.ColorName(d.Color) + " " + (arrow
                ? "Arrow" + (d.Strength >= 0 && d.Strength < 100 ? " " + ((int)Math.Round(d.Strength)) : "")
                : pattern) + (d.Pattern == "Solid" && !arrow ? " " + ((int)Math.Round(strength)) : "");
            FilledRegionType found = null, sample = null;
            // The first filled region type seen is kept as the template to duplicate, so a new
            // type inherits any settings it does not override below.
            foreach (Element fe in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).ToElements())
            {
                var frt = fe as FilledRegionType;
                if (frt == null) continue;
                if (sample == null) sample = frt;
                if (fe.Name == name) { found = frt; break; }
            }
            if (found == null)
            {
                // A project without any filled region type cannot get a new one this way, so the
                // whole zone fails in Build.
                if (sample == null) throw new InvalidOperationException("The project has no filled region type to start from.");
                found = (FilledRegionType)sample.Duplicate(name);
                // If setting patterns or colour throws, the duplicated type is still returned,
                // keeping the template's look under the new name.
                try
                {
                    found.ForegroundPatternId = pattern == "Solid" ? Solid(doc) : PatternNamed(doc, pattern);
                    found.ForegroundPatternColor = RevitColor(ink);
                    found.BackgroundPatternId = ElementId.InvalidElementId;
                    found.IsMasking = false;
                }
                catch (Exception ex) { Log.Write("filled region type: " + ex.Message); }
            }
            return found.Id;
        }

        /// <summary>
        /// Finds or makes a subcategory of Lines named after theme, colour, dash and width, and
        /// returns its projection graphics style.
        /// </summary>
        static GraphicsStyle LineStyle(Document doc, int color, string dash, bool thick, int theme = 0)
        {
            var lines = doc.Settings.Categories[RevitEnums.LinesCategory];
            var name = "Pelvatra " + (theme > 0 ? ZoningThemes.Get(theme).Name + " " : "") + ZoningModel.ColorName(color) + " " + dash + (thick ? " Wide" : "");
            Category sub = null;
            // Only a missing subcategory is created and styled. An existing one of this name is
            // returned as it is, even if someone has changed its colour or weight.
            try { if (lines.SubCategories.Contains(name)) sub = lines.SubCategories[name]; }
            catch { }
            if (sub == null)
            {
                sub = doc.Settings.Categories.NewSubcategory(lines, name);
                var ink = ZoningDialog.InkOf(color, theme);
                try { sub.LineColor = RevitColor(ink); } catch { }
                // Wide lines get pen weight 6 and all others weight 2.
                try { sub.SetLineWeight(thick ? 6 : 2, GraphicsStyleType.Projection); } catch { }
                if (dash != "Solid")
                {
                    // "Dash" and "Dot" have their own candidate lists; any other non-solid value
                    // gets dash-dot candidates.
                    var pat = dash == "Dash" ? new[] { "Dash", "Hidden", "Dash 3/32\"" }
                        : dash == "Dot" ? new[] { "Dot", "Dot 1/16\"", "Dot 3/32\"" }
                        : new[] { "Dash dot", "Center", "Centre", "Dash Dot", "Center 1/4\"" };
                    foreach (var p in pat)
                    {
                        LinePatternElement lp = null;
                        try { lp = LinePatternElement.GetLinePatternElementByName(doc, p); }
                        catch { }
                        // If no pattern has the exact name, the first line pattern whose name
                        // starts with the candidate is taken instead.
                        if (lp == null)
                            foreach (Element lpe in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).ToElements())
                                if (lpe.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { lp = (LinePatternElement)lpe; break; }
                        // The loop stops at the first candidate found, even if applying it throws.
                        if (lp != null) { try { sub.SetLinePatternId(lp.Id, GraphicsStyleType.Projection); } catch { } break; }
                    }
                }
            }
            return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        /// <summary>
        /// Returns the invisible lines style under either of its usual names, or null, in which
        /// case regions keep their default boundary.
        /// </summary>
        static GraphicsStyle Invisible(Document doc)
        {
            var lines = doc.Settings.Categories[RevitEnums.LinesCategory];
            foreach (var n in new[] { "<Invisible lines>", "Invisible lines" })
                try { if (lines.SubCategories.Contains(n)) return lines.SubCategories[n].GetGraphicsStyle(GraphicsStyleType.Projection); }
                catch { }
            return null;
        }

        static readonly Dictionary<string, ElementId> regionTypes = new Dictionary<string, ElementId>();
        /// <summary>
        /// Cache of text note type ids by generated name. It is static, so it outlives a single
        /// document and each hit is checked again before it is used.
        /// </summary>
        static readonly Dictionary<string, ElementId> fontTypes = new Dictionary<string, ElementId>();

        /// <summary>A text note type with its own font, style and size.</summary>
        static ElementId FontType(Document doc, ElementId basis, string font, int style, double scale)
        {
            try
            {
                var baseType = doc.GetElement(basis) as TextNoteType;
                if (baseType == null) return basis;
                // Fallback text size in feet, used when the template type's size parameter cannot
                // be read.
                double size = 0.008202099737532808;
                BuiltInParameter bip;
                if (RevitEnums.TryGet("TEXT_SIZE", out bip))
                {
                    var sp = baseType.get_Parameter(bip);
                    if (sp != null) size = sp.AsDouble();
                }
                // Scale is clamped to 0.3 through 5, and zero or a negative scale means 1. A 0.01
                // ft template at scale 2 gives 0.02 ft, which appears in the name as "6.1 mm".
                size *= Math.Max(0.3, Math.Min(5, scale > 0 ? scale : 1));
                var typeName = string.IsNullOrEmpty(font) ? null : font;
                var name = "Pelvatra Label - " + (typeName ?? "Default")
                    + ((style & 1) != 0 ? " Bold" : "") + ((style & 2) != 0 ? " Italic" : "")
                    + " " + (size * 304.8).ToString("0.#", CultureInfo.InvariantCulture) + " mm";
                ElementId cached;
                // A cached id is used only while it still resolves to a text note type of this name
                // in this document. Otherwise the type is looked up by name and then made.
                if (fontTypes.TryGetValue(name, out cached))
                {
                    var ce = doc.GetElement(cached) as TextNoteType;
                    if (ce != null && ce.Name == name) return cached;
                }
                // A type of this name made earlier, in this or a previous session, is reused
                // before any new one is made.
                foreach (Element te in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).ToElements())
                    if (te.Name == name) { fontTypes[name] = te.Id; return te.Id; }
                var made = (TextNoteType)baseType.Duplicate(name);
                if (typeName != null && RevitEnums.TryGet("TEXT_FONT", out bip))
                {
                    var fp = made.get_Parameter(bip);
                    // Each parameter is set only when it exists and is writable; otherwise the
                    // duplicate keeps the template's value.
                    if (fp != null && !fp.IsReadOnly) fp.Set(typeName);
                }
                if (RevitEnums.TryGet("TEXT_STYLE_BOLD", out bip))
                {
                    var p = made.get_Parameter(bip);
                    if (p != null && !p.IsReadOnly) p.Set((style & 1) != 0 ? 1 : 0);
                }
                if (RevitEnums.TryGet("TEXT_STYLE_ITALIC", out bip))
                {
                    var p = made.get_Parameter(bip);
                    if (p != null && !p.IsReadOnly) p.Set((style & 2) != 0 ? 1 : 0);
                }
                if (RevitEnums.TryGet("TEXT_SIZE", out bip))
                {
                    var p = made.get_Parameter(bip);
                    if (p != null && !p.IsReadOnly) p.Set(size);
                }
                fontTypes[name] = made.Id;
                return made.Id;
            }
            catch (Exception ex)
            {
                Log.Write("zoning font type: " + ex.Message);
                // On any failure the caller's base type is used, so the label is still drawn in
                // the default style.
                return basis;
            }
        }

        /// <summary>
        /// Returns the first text note type found, or InvalidElementId when the project has none,
        /// in which case Build draws no labels.
        /// </summary>
        static ElementId TextType(Document doc)
        {
            foreach (Element te in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).ToElements())
                return te.Id;
            return ElementId.InvalidElementId;
        }

        /// <summary>Draws a diagram into a plan, and returns how many pieces it drew.</summary>
        public static int Build(Document doc, View view, ZoningParameters p, out string note)
        {
            note = null;
            // The group id is assigned before serializing, so the stored settings carry the same
            // id that is written into each record's WallId.
            if (string.IsNullOrEmpty(p.Group)) p.Group = Guid.NewGuid().ToString("N");
            var rec = SettingsStore.Serialize(p);
            double elevation = 0;
            // Elements are placed at the view's level elevation, or at zero if the view has no
            // level.
            try { if (view.GenLevel != null) elevation = view.GenLevel.ProjectElevation; }
            catch { }

            var zones = ZoningModel.Draw(p);
            int made = 0, failed = 0;
            var textType = TextType(doc);
            var invisible = Invisible(doc);
            // Counts a piece as made even when saving its record fails, so such a piece is drawn
            // but GroupOf cannot find it.
            Action<Element> record = e =>
            {
                try { SettingsStore.Save(e, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = p.Group }); }
                catch { }
                made++;
            };
            Func<Pt2, XYZ> toXyz = q => new XYZ(q.X * Ft, q.Y * Ft, elevation);

            // Zones are drawn in ZoningDialog.Sorted order.
            foreach (var d in ZoningDialog.Sorted(zones))
            {
                // An unfilled zone has its rings moved into Lines, closed by repeating their first
                // point, so they are drawn below as detail lines in the zone's line style.
                if (d.Pattern == "None" && d.Fill.Count > 0)
                {
                    // No colour fill: the zone is drawn as its outline only.
                    foreach (var pts in d.Fill)
                    {
                        var ring = new List<Pt2>(Clean(pts));
                        if (ring.Count > 2) { ring.Add(ring[0]); d.Lines.Add(ring); }
                    }
                    d.Fill.Clear();
                }
                if (d.Fill.Count > 0)
                {
                    try
                    {
                        // Each fill ring becomes a closed CurveLoop from consecutive cleaned
                        // points; the modulo edge joins the last point back to the first.
                        var loops = new List<CurveLoop>();
                        foreach (var pts in d.Fill)
                        {
                            var cl = new CurveLoop();
                            var ring = Clean(pts);
                            if (ring.Count < 3) continue;
                            for (int i = 0; i < ring.Count; i++)
                                cl.Append(Line.CreateBound(toXyz(ring[i]), toXyz(ring[(i + 1) % ring.Count])));
                            loops.Add(cl);
                        }
                        if (loops.Count > 0)
                        {
                            // Arrow and line pieces get one region per loop; any other zone puts
                            // all its loops into one region, so inner loops act as holes.
                            bool separate = d.Role == ZoneRole.Arrow || d.Role == ZoneRole.Line;
                            var regions = new List<List<CurveLoop>>();
                            if (separate)
                                foreach (var lp in loops) regions.Add(new List<CurveLoop> { lp });
                            else regions.Add(loops);
                            foreach (var rloops in regions)
                            {
                                // RegionType is resolved again for each region, which looks the
                                // type up by name and makes it only the first time.
                                var region = FilledRegion.Create(doc, RegionType(doc, d, p.Fill), view.Id, rloops);
                                if (!d.Outline)
                                {
                                    // No outline: the boundary uses the invisible line style.
                                    if (invisible != null) { try { region.SetLineStyleId(invisible.Id); } catch { } }
                                }
                                else
                                { try { region.SetLineStyleId(LineStyle(doc, d.Color, d.Dashed ? "Dash" : d.Dotted ? "Dot" : "Solid", d.Thick, d.Theme).Id); } catch { } }
                                record(region);
                            }
                        }
                    }
                    catch (Exception ex) { failed++; Log.Write("zoning region: " + ex.Message); }
                }
                foreach (var pts in d.Lines)
                {
                    GraphicsStyle style = null;
                    // Unlike outlines, the line pass also honours a DashDot pattern. If getting
                    // the style throws, the lines keep the default style.
                    try { style = LineStyle(doc, d.Color, d.Pattern == "DashDot" ? "DashDot" : d.Dashed ? "Dash" : d.Dotted ? "Dot" : "Solid", d.Thick, d.Theme); }
                    catch { }
                    // Each segment becomes its own detail curve, and segments shorter than 0.01
                    // are skipped because Revit rejects near-zero lines.
                    for (int i = 1; i < pts.Count; i++)
                    {
                        if (SketchModel.Dist(pts[i - 1], pts[i]) < 0.01) continue;
                        try
                        {
                            var dc = doc.Create.NewDetailCurve(view,
                                Line.CreateBound(toXyz(pts[i - 1]), toXyz(pts[i])));
                            if (style != null) dc.LineStyle = style;
                            record(dc);
                        }
                        catch { failed++; }
                    }
                }
                if (!string.IsNullOrEmpty(d.Text) && RevitCompat.Real(textType))
                {
                    var tid = textType;
                    // A custom text type is made only when the font, style or scale differs from
                    // the default; a scale within 0.01 of 1 counts as default.
                    if (!string.IsNullOrEmpty(d.Font) || d.FontStyle != 0
                        || Math.Abs(d.FontScale - 1) > 0.01)
                        tid = FontType(doc, textType, d.Font, d.FontStyle, d.FontScale);
                    try
                    {
                        // Line feeds are turned into carriage returns, which Revit text notes
                        // treat as line breaks.
                        record(TextNote.Create(doc, view.Id, toXyz(d.TextAt), d.Text.Replace("\n", "\r"), tid));
                    }
                    catch { failed++; }
                }
            }
            // Returns the number of elements made; a note is set only when some pieces failed.
            if (failed > 0) note = failed + " piece(s) could not be drawn.";
            return made;
        }

        /// <summary>
        /// Every zone with a fill is a volume: its fill outline extruded between its base and
        /// its top, made as direct shapes, with a 3D view to show them.
        /// </summary>
        public static View Build3D(Document doc, ZoningParameters p, double zBase, out string note)
        {
            note = null;
            if (string.IsNullOrEmpty(p.Group)) p.Group = Guid.NewGuid().ToString("N");
            var rec = SettingsStore.Serialize(p);
            // A View3D value of zero is set to 1 before the zones are computed.
            if (p.View3D == 0) p.View3D = 1;
            var zones = ZoningDialog.Sorted(ZoningModel.Draw(p));
            var materials = new Dictionary<string, ElementId>();
            int made = 0, failed = 0;

            foreach (var d in zones)
            {
                if (d.Fill.Count == 0) continue;
                // Zones and bubbles become tall volumes from their own bottom to their top; every
                // other role is a thin piece tied to its level's base.
                bool tall = d.Role == ZoneRole.Zone || d.Role == ZoneRole.Bubble;
                double lo = zBase + (tall ? ZoningIso.Bottom(p, d) : ZoningIso.Base(p, d.Level));
                // For a thin piece, hi starts 0.12 above the base but lo then rises by 0.3, so the
                // clamp below leaves a slab 0.05 thick sitting 0.3 above the base.
                double hi = tall ? zBase + ZoningIso.Top(p, d) : lo + 0.12;
                if (!tall) lo = lo + 0.3;        // a band, line or symbol floats above the ground
                hi = Math.Max(hi, lo + .05);
                if (d.Pattern == "None" && tall) hi = lo + .05;   // an outline-only zone stays a thin slab
                // The swatch uses a fill strength of at least 55, so faint plan fills still read
                // as colour in 3D.
                var swatch = ZoningDialog.FillOf(d, Math.Max(p.Fill, 55));
                var key = "Pelvatra Zone 3D - " + swatch.R + "," + swatch.G + "," + swatch.B;
                ElementId matId;
                // Materials are cached per RGB for this call and found or made by name in the
                // project, so zones of the same swatch colour share one material.
                if (!materials.TryGetValue(key, out matId))
                {
                    try { matId = FamilyKit.EnsureMaterial(doc, key, new MaterialInfo(key, swatch.R, swatch.G, swatch.B, true) { Transparency = d.Pattern == "None" ? 70 : 0 }); }
                    catch { matId = ElementId.InvalidElementId; }
                    materials[key] = matId;
                }
                var geo = new List<GeometryObject>();
                // Icons go through ZoningModel.Islands so that each outer ring is extruded
                // together with its holes.
                if (d.Role == ZoneRole.Icon)
                {
                    // An icon is built island by island, each island extruded once
                    // together with its holes.
                    foreach (var island in ZoningModel.Islands(d.Fill))
                    {
                        try
                        {
                            var ring = new List<CurveLoop>();
                            foreach (var pts in island)
                            {
                                var cl = Clean(pts);
                                if (cl.Count < 3) continue;
                                var loop = new CurveLoop();
                                for (int i = 0; i < cl.Count; i++)
                                    loop.Append(Line.CreateBound(new XYZ(cl[i].X * Ft, cl[i].Y * Ft, lo * Ft),
                                        new XYZ(cl[(i + 1) % cl.Count].X * Ft, cl[(i + 1) % cl.Count].Y * Ft, lo * Ft)));
                                ring.Add(loop);
                            }
                            // An island with no usable ring is skipped without counting as a
                            // failure.
                            if (ring.Count == 0) continue;
                            using (var so = new SolidOptions(matId ?? ElementId.InvalidElementId, ElementId.InvalidElementId))
                                geo.Add(GeometryCreationUtilities.CreateExtrusionGeometry(ring, XYZ.BasisZ, (hi - lo) * Ft, so));
                        }
                        catch (Exception ex) { failed++; Log.Write("zoning 3D icon: " + ex.Message); }
                    }
                }
                else foreach (var pts in d.Fill)
                {
                    try
                    {
                        var cl = Clean(pts);
                        if (cl.Count < 3) continue;
                        var loop = new CurveLoop();
                        for (int i = 0; i < cl.Count; i++)
                            loop.Append(Line.CreateBound(new XYZ(cl[i].X * Ft, cl[i].Y * Ft, lo * Ft),
                                new XYZ(cl[(i + 1) % cl.Count].X * Ft, cl[(i + 1) % cl.Count].Y * Ft, lo * Ft)));
                        using (var so = new SolidOptions(matId ?? ElementId.InvalidElementId, ElementId.InvalidElementId))
                            geo.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                                new List<CurveLoop> { loop }, XYZ.BasisZ, (hi - lo) * Ft, so));
                    }
                    catch (Exception ex) { failed++; Log.Write("zoning 3D piece: " + ex.Message); }
                }
                // A zone whose rings all failed or were too small produces no element.
                if (geo.Count == 0) continue;
                try
                {
                    // One direct shape per zone holds all of that zone's solids, in the Generic
                    // Models category.
                    var ds = DirectShape.CreateElement(doc, new ElementId(RevitEnums.GenericModelCategory));
                    ds.ApplicationId = "Pelvatra";
                    ds.ApplicationDataId = Kind;
                    ds.SetShape(geo);
                    // The shape takes the first line of the zone's label as its name, when there
                    // is one.
                    try { if (!string.IsNullOrEmpty(d.Text)) ds.Name = d.Text.Split('\n')[0]; }
                    catch { }
                    try { SettingsStore.Save(ds, new PelvatraRecord { Kind = Kind, Settings = rec, WallId = p.Group }); }
                    catch { }
                    made++;
                }
                catch (Exception ex) { failed++; Log.Write("zoning 3D: " + ex.Message); }
            }

            View3D view = null;
            try
            {
                var vft = ElementId.InvalidElementId;
                // The first view family type that is three-dimensional is used for the new view.
                foreach (Element ftype in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).ToElements())
                    if (((ViewFamilyType)ftype).ViewFamily.ToString() == "ThreeDimensional") { vft = ftype.Id; break; }
                view = View3D.CreateIsometric(doc, vft);
                var name = "Zoning 3D";
                // Tries "Zoning 3D", then "Zoning 3D 2" up to "Zoning 3D 59", because setting a
                // name already in use throws. If all of these are taken, the view keeps its
                // default name.
                for (int i = 2; i < 60; i++)
                {
                    try { view.Name = name; break; }
                    catch { name = "Zoning 3D " + i; }
                }
                try
                {
                    // The display style is set by reflection and by enum name, so a missing
                    // property or value is simply skipped.
                    var prop = view.GetType().GetProperty("DisplayStyle");
                    if (prop != null) prop.SetValue(view, Enum.Parse(prop.PropertyType, "ShadingWithEdges"), null);
                }
                catch { }
            }
            catch (Exception ex) { note = "The 3D massing was made but no 3D view could be made: " + ex.Message; }
            Log.Write("zoning 3D: " + made + " volumes, " + failed + " failed");
            if (failed > 0 && note == null) note = failed + " piece(s) could not be made in 3D.";
            return view;
        }

        /// <summary>
        /// Ranks roles from 0 for zones up to 4 for icons; any other role ranks 5.
        /// </summary>
        static int Order(ZoneRole r)
        {
            switch (r)
            {
                case ZoneRole.Icon: return 4;
                case ZoneRole.Arrow: return 3;
                case ZoneRole.Line: return 2;
                case ZoneRole.Bubble: return 1;
                case ZoneRole.Zone: return 0;
                default: return 5;
            }
        }

        /// <summary>A ring without repeated points and without a repeated end point.</summary>
        static List<Pt2> Clean(List<Pt2> l)
        {
            var r = new List<Pt2>();
            foreach (var q in l)
                if (r.Count == 0 || SketchModel.Dist(r[r.Count - 1], q) > 0.005) r.Add(q);
            while (r.Count > 2 && SketchModel.Dist(r[0], r[r.Count - 1]) < 0.005) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Every drawn piece that belongs to a given diagram, in any view.</summary>
        public static List<Element> GroupOf(Document doc, string group)
        {
            var found = new List<Element>();
            // Only filled regions, curve elements and text notes are scanned, so this finds the
            // plan pieces from Build in any view.
            foreach (var t in new[] { typeof(FilledRegion), typeof(CurveElement), typeof(TextNote) })
                foreach (Element e in new FilteredElementCollector(doc).OfClass(t).ToElements())
                {
                    PelvatraRecord rec = null;
                    try { rec = SettingsStore.Load(e); } catch { }
                    // Elements with no record, or whose record cannot be read, are skipped; a
                    // match needs both this Kind and the same group id.
                    if (rec != null && rec.Kind == Kind && rec.WallId == group)
                        found.Add(e);
                }
            return found;
        }
    }
}
