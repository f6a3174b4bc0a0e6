/*
 * Reads a bitmap texture path and its real-world tile size from a Revit material's appearance
 * asset, and writes either a texture or a flat colour-and-gloss finish onto an appearance asset
 * duplicated for that material. All asset access goes through reflection on member names
 * (Size/Get, FindByName, Value, GetSingleConnectedAsset and so on), so it binds to whatever those
 * members are at run time. On reading, FromMaterial or FromNode obtains a rendering asset,
 * FromAsset picks a colour-like slot, FromProperty walks its connected assets to a
 * unifiedbitmap_Bitmap, and Resolve maps the stored path to a file on this machine. On writing,
 * Apply and ApplyLook take a generic template from GenericBase (cached per document), reuse or
 * create a duplicate named from the material, point the material at it, then edit and commit it
 * inside an edit scope. Real-world sizes are converted between feet and each property's own
 * display unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public static class TextureKit
    {
        /// <summary>
        /// Result of a read: the resolved file path plus tile width and height in feet, both
        /// defaulting to 3.2808 ft (one metre) when the asset has no usable scale.
        /// </summary>
        public class Tex
        {
            public string Path;
            /// <summary>scale in feet (Revit internal)</summary>
            public double W = 3.2808, H = 3.2808;
        }
        private const BindingFlags Pub = BindingFlags.Public | BindingFlags.Instance;

        // ------------------------------------------------------------------
        // READ the last-picked texture off a material's appearance asset
        // ------------------------------------------------------------------
        public static Tex FromMaterial(Document doc, ElementId materialId)
        {
            try
            {
                // Any failure along this chain, whether a missing element, a null reflected member
                // or an exception from an invoked call, lands in the catch and yields null rather
                // than throwing.
                var mat = doc.GetElement(materialId) as Material;
                if (mat == null) return null;
                var pa = typeof(Material).GetProperty("AppearanceAssetId");
                var assetId = (ElementId)pa.GetValue(mat, null);
                var asset = doc.GetElement(assetId);
                if (asset == null) return null;
                // GetRenderingAsset is looked up with no parameters; its result is handed to
                // FromAsset untyped.
                var ga = asset.GetType().GetMethod("GetRenderingAsset", Type.EmptyTypes);
                var rendering = ga.Invoke(asset, null);
                return FromAsset(rendering);
            }
            catch { return null; }
        }

        /// <summary>“Applies To” node → its effective rendering asset (override when set)</summary>
        public static Tex FromNode(object node)
        {
            try
            {
                var nt = node.GetType();
                object asset = null;
                // The override is optional: when the node type lacks HasOverriddenAppearance, when
                // it is false, or when GetAppearanceOverride is missing or returns null, the plain
                // GetAppearance result is used instead.
                var hasOv = nt.GetProperty("HasOverriddenAppearance");
                if (hasOv != null && (bool)hasOv.GetValue(node, null))
                {
                    var m = nt.GetMethod("GetAppearanceOverride", Type.EmptyTypes);
                    if (m != null) asset = m.Invoke(node, null);
                }
                if (asset == null)
                {
                    var m = nt.GetMethod("GetAppearance", Type.EmptyTypes);
                    if (m != null) asset = m.Invoke(node, null);
                }
                return asset == null ? null : FromAsset(asset);
            }
            catch { return null; }
        }

        /// <summary>
        /// Slot names tried in this order by FromAsset's first pass; the first slot that leads to a
        /// resolvable bitmap wins, so generic_diffuse beats opaque_albedo when both carry one.
        /// </summary>
        private static readonly string[] Preferred =
        {
            "generic_diffuse","opaque_albedo","surface_albedo","layered_diffuse",
            "diffuse","albedo","color"
        };

        private static Tex FromAsset(object asset)
        {
            // 1) known texture slots first (exact schema names)
            foreach (var want in Preferred)
            {
                // Find returns null for names the asset's schema doesn't have, and those slots are
                // skipped.
                var p = Find(asset, want);
                var t = p != null ? FromProperty(p, 0) : null;
                if (t != null) return t;
            }
            // 2) any property whose name suggests a texture
            foreach (var p in Props(asset))
            {
                // The second pass skips non-colour maps by substring on the lower-cased name, so a
                // property called generic_bump_map is never returned as the texture; Name returns
                // "" rather than null, so lower-casing won't throw.
                var n = Name(p).ToLowerInvariant();
                if (n.Contains("bump") || n.Contains("normal") || n.Contains("rough") ||
                    n.Contains("cutout") || n.Contains("reflect") || n.Contains("transparen")) continue;
                var t = FromProperty(p, 0);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: each connected asset is checked for a unifiedbitmap_Bitmap property,
        /// and when it has none, each of its own properties is searched one level deeper; the depth
        /// test allows levels 0 to 3 and stops the recursion there.
        /// </summary>
        private static Tex FromProperty(object prop, int depth)
        {
            if (prop == null || depth > 3) return null;
            foreach (var c in Connected(prop))
            {
                var bmp = Find(c, "unifiedbitmap_Bitmap");
                if (bmp != null)
                {
                    var path = Resolve(Value(bmp) as string);
                    // A path that cannot be resolved moves on to the next connected asset; the
                    // current asset's sub-properties are then not searched.
                    if (path == null) continue;
                    var t = new Tex { Path = path };
                    double d;
                    // Scales at or below 1e-6 ft, or unreadable ones, keep the one-metre default;
                    // for example 39.37 in an inch-unit property becomes 39.37 / 12 ≈ 3.28 ft.
                    if (Distance(Find(c, "texture_RealWorldScaleX"), out d) && d > 1e-6) t.W = d;
                    if (Distance(Find(c, "texture_RealWorldScaleY"), out d) && d > 1e-6) t.H = d;
                    return t;
                }
                foreach (var sub in Props(c))
                {
                    var inner = FromProperty(sub, depth + 1);
                    if (inner != null) return inner;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // WRITE a texture onto a material's appearance asset
        // ------------------------------------------------------------------
        public static bool Apply(Document doc, ElementId materialId, string path, double wFt, double hFt)
        {
            // The file has to exist on this machine before anything in the document is changed, so
            // a missing file leaves the material untouched.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                // Both types are resolved by name from the Revit API assembly; if either is absent
                // the method returns false before modifying anything.
                var rvt = typeof(Element).Assembly;
                var mat = doc.GetElement(materialId) as Material;
                if (mat == null) return false;
                var aaeType = rvt.GetType("Autodesk.Revit.DB.AppearanceAssetElement");
                var scopeType = rvt.GetType("Autodesk.Revit.DB.Visual.AppearanceAssetEditScope");
                if (aaeType == null || scopeType == null) return false;

                // GenericBase supplies an asset that has a generic_diffuse property, which the
                // edit below depends on.
                var baseId = GenericBase(doc, aaeType);
                if (baseId == null) return false;
                var baseAsset = doc.GetElement(baseId);
                // The duplicate's name comes from a fixed prefix and the material name, so
                // repeated calls find and reuse the same asset instead of creating a new one each
                // time.
                var name = "Pelvatra " + mat.Name;
                var dup = new FilteredElementCollector(doc).OfClass(aaeType).ToElements()
                            .FirstOrDefault(e => e.Name == name);
                if (dup == null)
                {
                    var dupMi = aaeType.GetMethod("Duplicate", new[] { typeof(string) });
                    dup = (Element)dupMi.Invoke(baseAsset, new object[] { name });
                }
                // The material is switched to the duplicate before the edit starts, so if a later
                // step fails the material keeps pointing at the duplicate in whatever state it
                // already had.
                typeof(Material).GetProperty("AppearanceAssetId")
                    .SetValue(mat, dup.Id, null);

                // Start returns the editable copy of the asset and Commit(true) writes it back;
                // the finally block disposes the scope on every exit, including the early returns,
                // and ignores errors from Dispose.
                var scope = Activator.CreateInstance(scopeType, new object[] { doc });
                try
                {
                    var startMi = scopeType.GetMethod("Start", new[] { typeof(ElementId) });
                    var mutable = startMi.Invoke(scope, new object[] { dup.Id });

                    // Only the generic schema's diffuse slot receives the bitmap; without that
                    // property the call returns false.
                    var diff = Find(mutable, "generic_diffuse");
                    if (diff == null) return false;
                    var conns = Connected(diff);
                    // A connected asset already in the slot is reused as the bitmap; otherwise a
                    // UnifiedBitmapSchema asset is attached and the slot is read again to get it.
                    var tex = conns.FirstOrDefault();
                    if (tex == null)
                    {
                        var addMi = diff.GetType().GetMethod("AddConnectedAsset", new[] { typeof(string) });
                        addMi.Invoke(diff, new object[] { "UnifiedBitmapSchema" });
                        tex = Connected(diff).FirstOrDefault();
                    }
                    if (tex == null) return false;

                    // SetValue and SetDistance ignore missing properties, so an asset without
                    // scale fields still succeeds; SetDistance also skips sizes at or below zero.
                    SetValue(Find(tex, "unifiedbitmap_Bitmap"), path);
                    SetDistance(Find(tex, "texture_RealWorldScaleX"), wFt);
                    SetDistance(Find(tex, "texture_RealWorldScaleY"), hFt);

                    var cm = scopeType.GetMethod("Commit", new[] { typeof(bool) });
                    cm.Invoke(scope, new object[] { true });
                    return true;
                }
                finally { try { ((IDisposable)scope).Dispose(); } catch { } }
            }
            catch (Exception ex)
            {
                // Reflected calls wrap API errors in TargetInvocationException, so the inner
                // message is logged when there is one.
                Log.Write("texture: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Gloss (0..1) of a catalogue finish: its own value when set, otherwise a
        /// default for its kind.
        /// </summary>
        public static double GlossOf(MaterialInfo look)
        {
            // A negative Gloss means unset; a set value is clamped to 0..1 (1.4 becomes 1), and a
            // Kind matching no case, including null, falls through to 0.3.
            if (look.Gloss >= 0) return Math.Max(0, Math.Min(1, look.Gloss));
            switch (look.Kind)
            {
                case "paint":   return 0.85;
                case "metal":   return 0.6;
                case "chrome":  return 0.95;
                case "glass":   return 0.95;
                case "stone":   return 0.2;
                case "wood":    return 0.35;
                case "fabric":  return 0.05;
                case "rubber":  return 0.1;
                case "skin":    return 0.3;
                case "plastic": return 0.5;
                case "ceramic": return 0.8;
                case "leather": return 0.35;
                case "hair":    return 0.25;
            }
            return 0.3;
        }

        /// <summary>
        /// Push a catalogue finish onto a Revit material: colour + the closest of
        /// Revit's own appearance knobs (painted metal etc.).
        /// </summary>
        public static bool ApplyLook(Document doc, ElementId materialId, MaterialInfo look)
        {
            try
            {
                var rvt = typeof(Element).Assembly;
                var mat = doc.GetElement(materialId) as Material;
                // The null check on look comes after the element lookup but before any change to
                // the document.
                if (mat == null || look == null) return false;
                var aaeType = rvt.GetType("Autodesk.Revit.DB.AppearanceAssetElement");
                var scopeType = rvt.GetType("Autodesk.Revit.DB.Visual.AppearanceAssetEditScope");
                if (aaeType == null || scopeType == null) return false;
                var baseId = GenericBase(doc, aaeType);
                if (baseId == null) return false;
                // Same naming rule as Apply, so a texture and a look for one material edit the
                // same duplicate, and whichever call runs last decides the result.
                var name = "Pelvatra " + mat.Name;
                var dup = new FilteredElementCollector(doc).OfClass(aaeType).ToElements()
                            .FirstOrDefault(e => e.Name == name);
                if (dup == null)
                    dup = (Element)aaeType.GetMethod("Duplicate", new[] { typeof(string) })
                        .Invoke(doc.GetElement(baseId), new object[] { name });
                typeof(Material).GetProperty("AppearanceAssetId").SetValue(mat, dup.Id, null);

                var scope = Activator.CreateInstance(scopeType, new object[] { doc });
                try
                {
                    var startMi = scopeType.GetMethod("Start", new[] { typeof(ElementId) });
                    var mutable = startMi.Invoke(scope, new object[] { dup.Id });

                    // Every property with a connected asset has it removed, which drops any bitmap
                    // Apply attached so the flat colour shows; failed removals are ignored.
                    foreach (var c in Props(mutable))
                        if (Connected(c).Any())
                        {
                            var rm = c.GetType().GetMethod("RemoveConnectedAsset", Type.EmptyTypes);
                            if (rm != null) { try { rm.Invoke(c, null); } catch { } }
                        }

                    var diff = Find(mutable, "generic_diffuse");
                    if (diff == null) return false;
                    SetColour(diff, look.R, look.G, look.B);
                    // Kinds metal and chrome are treated as metallic; gloss comes from GlossOf, so
                    // unset finishes get the per-kind default.
                    double g = GlossOf(look);
                    bool metal = look.Kind == "metal" || look.Kind == "chrome";
                    SetValue(Find(mutable, "generic_glossiness"), g);
                    SetValue(Find(mutable, "generic_is_metal"), metal);
                    // Reflectivity at 0°: 0.9 for metals, 0.15 for glass, otherwise 0.04 + 0.2g;
                    // at 90°: 1.0 for metals, otherwise 0.3 + 0.6g. For unset paint (g = 0.85)
                    // that gives 0.21 and 0.81.
                    SetValue(Find(mutable, "generic_reflectivity_at_0deg"),
                             metal ? 0.9 : (look.Kind == "glass" ? 0.15 : 0.04 + 0.2 * g));
                    SetValue(Find(mutable, "generic_reflectivity_at_90deg"), metal ? 1.0 : 0.3 + 0.6 * g);
                    // Only glass gets transparency 0.6; self-illumination and tint are switched
                    // off so values left over from the template don't alter the colour.
                    SetValue(Find(mutable, "generic_transparency"), look.Kind == "glass" ? 0.6 : 0.0);
                    SetValue(Find(mutable, "generic_self_illum_luminance"), 0.0);
                    SetValue(Find(mutable, "common_Tint_toggle"), false);

                    scopeType.GetMethod("Commit", new[] { typeof(bool) })
                        .Invoke(scope, new object[] { true });
                    return true;
                }
                finally { try { ((IDisposable)scope).Dispose(); } catch { } }
            }
            catch (Exception ex)
            {
                Log.Write("material look: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return false;
            }
        }

        private static void SetColour(object p, byte r, byte g, byte b)
        {
            // SetValueAsColor(Color) when present; otherwise SetValueAsDoubles
            try
            {
                var mi = p.GetType().GetMethod("SetValueAsColor", new[] { typeof(Autodesk.Revit.DB.Color) });
                if (mi != null) { mi.Invoke(p, new object[] { new Autodesk.Revit.DB.Color(r, g, b) }); return; }
                // The fallback is looked up by name alone and receives RGBA in 0..1, e.g. 255,
                // 128, 0 becomes 1.0, 0.502, 0.0, 1.0; any error is swallowed so a colour failure
                // doesn't fail ApplyLook.
                var md = p.GetType().GetMethod("SetValueAsDoubles");
                if (md != null)
                    md.Invoke(p, new object[] { new System.Collections.Generic.List<double>
                        { r / 255.0, g / 255.0, b / 255.0, 1.0 } });
            }
            catch { }
        }

        // Use a real generic AppearanceAssetElement as the template
        private static ElementId genericBase;
        private static Document genericBaseDoc;
        /// <summary>
        /// The cached id is reused only for the same document and while that element still exists;
        /// otherwise the document is scanned again and the cache replaced.
        /// </summary>
        private static ElementId GenericBase(Document doc, Type aae)
        {
            if (genericBase != null && doc.Equals(genericBaseDoc) && doc.GetElement(genericBase) != null) return genericBase;
            // The first appearance asset element, in collector order, whose rendering asset has
            // generic_diffuse becomes the template; elements that throw are skipped, and null
            // comes back when none qualifies.
            foreach (var a in new FilteredElementCollector(doc).OfClass(aae).ToElements())
            {
                try
                {
                    var ga = a.GetType().GetMethod("GetRenderingAsset", Type.EmptyTypes);
                    var asset = ga.Invoke(a, null);
                    if (Find(asset, "generic_diffuse") != null) { genericBase = a.Id; genericBaseDoc = doc; return genericBase; }
                }
                catch { }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Low-level asset/property helpers
        // ------------------------------------------------------------------
        private static IEnumerable<object> Props(object asset)
        {
            // Enumerates an asset's properties by index through Size and Get(int), or the indexer
            // when Get is absent; it yields nothing when either is missing and skips entries that
            // are null or throw. Reflection runs lazily as the caller iterates.
            if (asset == null) yield break;
            var t = asset.GetType();
            var size = t.GetProperty("Size");
            if (size == null) yield break;
            int n = 0;
            // An unreadable Size leaves n at 0, so the enumeration is simply empty.
            try { n = (int)size.GetValue(asset, null); } catch { }
            var get = t.GetMethod("Get", new[] { typeof(int) })
                   ?? t.GetMethod("get_Item", new[] { typeof(int) });
            if (get == null) yield break;
            for (int i = 0; i < n; i++)
            {
                object p = null;
                try { p = get.Invoke(asset, new object[] { i }); } catch { }
                if (p != null) yield return p;
            }
        }

        private static object Find(object asset, string name)
        {
            if (asset == null) return null;
            try
            {
                // When FindByName exists its result, even null, is returned as is; the linear scan
                // by Name runs only when the method is absent or throws.
                var fm = asset.GetType().GetMethod("FindByName", new[] { typeof(string) });
                if (fm != null) return fm.Invoke(asset, new object[] { name });
            }
            catch { }
            foreach (var p in Props(asset)) if (Name(p) == name) return p;
            return null;
        }

        private static IEnumerable<object> Connected(object prop)
        {
            // A new list is returned on every path, empty on any error, so callers can use
            // FirstOrDefault and Any without a null check.
            var list = new List<object>();
            try
            {
                var pt = prop.GetType();
                // A single connected asset takes precedence; the indexed connected properties are
                // read only when it is absent or null, and an error part-way keeps the items
                // already collected.
                var gs = pt.GetMethod("GetSingleConnectedAsset", Type.EmptyTypes);
                if (gs != null)
                {
                    var one = gs.Invoke(prop, null);
                    if (one != null) { list.Add(one); return list; }
                }
                var npi = pt.GetProperty("NumberOfConnectedProperties");
                var gsi = pt.GetMethod("GetConnectedProperty", new[] { typeof(int) });
                if (npi != null && gsi != null)
                {
                    int cnt = (int)npi.GetValue(prop, null);
                    for (int i = 0; i < cnt; i++)
                    {
                        var c = gsi.Invoke(prop, new object[] { i });
                        if (c != null) list.Add(c);
                    }
                }
            }
            catch { }
            return list;
        }

        private static string Name(object p)
        {
            // Returns "" instead of null or throwing, so callers can compare and lower-case the
            // result directly.
            try { return p.GetType().GetProperty("Name").GetValue(p, null) as string ?? ""; }
            catch { return ""; }
        }
        private static object Value(object p)
        {
            try { return p.GetType().GetProperty("Value").GetValue(p, null); }
            catch { return null; }
        }
        private static void SetValue(object p, object v)
        {
            // A missing property, a null target or a value of the wrong type is ignored silently,
            // which lets callers write optional schema fields without checks.
            try { if (p != null) p.GetType().GetProperty("Value").SetValue(p, v, null); }
            catch { }
        }

        // ---- distances: the bitmap writes its real-world size in display units
        private static bool Distance(object p, out double feet)
        {
            // Feet = stored value × feet per unit; for example 100 in a millimetre property gives
            // 100 / 304.8 ≈ 0.328 ft. Values that are not double return false.
            feet = 0;
            if (p == null) return false;
            var v = Value(p);
            if (!(v is double)) return false;
            feet = (double)v * FeetPer(UnitOf(p));
            return true;
        }
        private static void SetDistance(object p, double feet)
        {
            // The inverse of Distance: 3.2808 ft into a centimetre property stores 3.2808 × 30.48
            // ≈ 100.
            if (p == null || feet <= 0) return;
            SetValue(p, feet / FeetPer(UnitOf(p)));
        }
        private static string UnitOf(object p)
        {
            // Prefers the TypeId of GetUnitTypeId's result, then the DisplayUnitType value's name,
            // lower-cased in both cases; when neither yields a value the unit is taken to be
            // inches.
            try
            {
                var mi = p.GetType().GetMethod("GetUnitTypeId", Type.EmptyTypes);
                if (mi != null)
                {
                    var utid = mi.Invoke(p, null);
                    var tid = utid?.GetType().GetProperty("TypeId").GetValue(utid, null);
                    if (tid != null) return tid.ToString().ToLowerInvariant();
                }
                var du = p.GetType().GetProperty("DisplayUnitType");
                if (du != null) return du.GetValue(p, null).ToString().ToLowerInvariant();
            }
            catch { }
            return "inches";
        }
        private static double FeetPer(string unit)
        {
            // Order matters: millimetre and centimetre are tested before the bare "met", which
            // also matches them, and any unit left unmatched, inches included, counts as 1/12 ft.
            if (unit.Contains("millimet")) return 1.0 / 304.8;
            if (unit.Contains("centimet")) return 1.0 / 30.48;
            if (unit.Contains("feet") || unit.Contains("foot")) return 1.0;
            if (unit.Contains("met")) return 3.28084;
            return 1.0 / 12.0;
        }

        // ------------------------------------------------------------------
        // Texture paths are stored relative to the Materials library root.
        // ------------------------------------------------------------------
        /// <summary>
        /// Surfaces keep several picks; the path field may carry them "|"-joined (the
        /// first that still exists wins). Resolved late, against this machine.
        /// </summary>
        public static string Resolve(string raw)
        {
            // Each "|" part is tried in turn: a rooted path that exists is returned as is;
            // otherwise the part is joined to each library root, then only its file name is
            // joined. For Mats\Brick.png that means root\Mats\Brick.png and then root\Brick.png.
            // Returns null when nothing matches.
            if (string.IsNullOrEmpty(raw)) return null;
            foreach (var part in raw.Split('|'))
            {
                string f = part.Trim();
                if (f.Length == 0) continue;
                // An exception from the rooted check skips to the next part without trying the
                // roots.
                try { if (Path.IsPathRooted(f) && File.Exists(f)) return f; }
                catch { continue; }
                foreach (var root in Roots())
                {
                    try
                    {
                        string full = Path.Combine(root, f);
                        if (File.Exists(full)) return full;
                        full = Path.Combine(root, Path.GetFileName(f));
                        if (File.Exists(full)) return full;
                    }
                    catch { }
                }
            }
            return null;
        }

        private static List<string> roots;
        private static IEnumerable<string> Roots()
        {
            // The list is built once per process and cached, so it includes only folders that
            // existed on the first call; Contains drops duplicates in case both special folders
            // resolve to the same path.
            if (roots != null) return roots;
            roots = new List<string>();
            foreach (var special in new[] { Environment.SpecialFolder.CommonProgramFilesX86,
                                            Environment.SpecialFolder.CommonProgramFiles })
            {
                string sp = Environment.GetFolderPath(special);
                if (string.IsNullOrEmpty(sp)) continue;
                foreach (var sub in new[] { @"Autodesk Shared\Materials\Textures",
                                            @"Autodesk Shared\Materials\Textures\1\Mats",
                                            @"Autodesk Shared\Materials\Textures\2\Mats",
                                            @"Autodesk Shared\Materials\Textures\3\Mats" })
                {
                    string p = Path.Combine(sp, sub);
                    if (Directory.Exists(p) && !roots.Contains(p)) roots.Add(p);
                }
            }
            return roots;
        }
    }
}
