/*
 * Builds Revit family documents from solids and void outlines, saves each to a temporary .rfa
 * file, and loads it into the calling project. Build finds a template (cached per kind, version
 * and template folder) and opens a family document. It may first turn repeated heavy panels into
 * nested families. It then works through the slots in one transaction. For each slot it adds a
 * material parameter, places repeated-panel instances, and turns planar extrusion pieces into
 * editable extrusions. The remaining pieces are combined, merged or packed into free-form
 * elements, and voids are cut last. Extrude records each solid's profile in a weak table that
 * SpecOf reads, so solids made any other way always take the free-form route. Box and Touch drive
 * all the first-fit grouping of non-touching pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using RevitParametricFacade.Commands;

namespace RevitParametricFacade.Core
{
    /// Builds editable Revit family documents. A family is a .rfa that can be
    /// opened, edited and re-saved - unlike a baked mesh or a loose DirectShape.
    public static class FamilyKit
    {
        public const double Ft = 3.280839895013123;

        // Template found per kind, version and template folder, so the search runs once.
        static readonly Dictionary<string, string> templateFound = new Dictionary<string, string>();

        /// Path to a family template (.rft): a mass or a generic model template.
        public static string FindTemplate(Document doc, bool mass)
        {
            // The key always starts with the kind. The version and template folder are appended
            // only when reading them does not throw, so the key has the form
            // "mass|<version>|<folder>" or falls back to just "mass".
            string key = mass ? "mass" : "generic";
            try { key = key + "|" + doc.Application.VersionNumber + "|" + doc.Application.FamilyTemplatePath; }
            catch { }
            lock (templateFound)
            {
                string hit;
                // A cached path is reused only while the file still exists; otherwise the disk is
                // searched again.
                if (templateFound.TryGetValue(key, out hit) && File.Exists(hit))
                    return hit;
            }

            // The slow disk scan runs outside the lock. Two callers can therefore search at once,
            // and the later write simply replaces the earlier one.
            string found = SearchTemplate(doc, mass);
            // A failed search is not cached, so a later call searches again, for example after
            // templates are installed.
            if (found == null)
                return null;
            lock (templateFound) { templateFound[key] = found; }
            return found;
        }

        /// <summary>
        /// Collects candidate folders: the application's own template folder first, then the Family
        /// Templates folder under each Autodesk "RVT *" folder in common application data. It
        /// scores every .rft file below them by its lower-case name and returns the best path, or
        /// null when no file scored. Any error reading a folder only removes that folder from the
        /// search.
        /// </summary>
        static string SearchTemplate(Document doc, bool mass)
        {
            List<string> dirs = new List<string>();
            try
            {
                // Reading the application's template path can throw, so that failure is swallowed
                // and the other folders are still tried.
                string p = doc.Application.FamilyTemplatePath;
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) dirs.Add(p);
            }
            catch { }
            try
            {
                string roots = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string autodesk = Path.Combine(roots, "Autodesk");
                // Only folders that exist are added, so a machine without the shared Autodesk
                // folder falls back to the application's folder alone.
                if (Directory.Exists(autodesk))
                    foreach (string rvt in Directory.GetDirectories(autodesk, "RVT *"))
                    {
                        string d = Path.Combine(rvt, "Family Templates");
                        if (Directory.Exists(d)) dirs.Add(d);
                    }
            }
            catch { }

            // A score of -1 means "not a candidate". A file must beat bestScore strictly, so a
            // file left at -1 is never chosen and the result stays null.
            string best = null;
            int bestScore = -1;
            foreach (string dir in dirs)
            {
                string[] files;
                // An unreadable folder is skipped rather than ending the search.
                try { files = Directory.GetFiles(dir, "*.rft", SearchOption.AllDirectories); }
                catch { continue; }
                foreach (string f in files)
                {
                    string name = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    int score = -1;
                    if (mass)
                    {
                        // Mass ranking: "metric mass" scores 10, "mass" scores 9, and any other
                        // name ending in "mass" that is not adaptive scores 4. For example, a file
                        // named "Metric Mass.rft" scores 10.
                        if (name == "metric mass") score = 10;
                        else if (name == "mass") score = 9;
                        else if (name.EndsWith("mass") && !name.Contains("adaptive")) score = 4;
                    }
                    else
                    {
                        // Only names containing "generic model", with a space or an underscore,
                        // are candidates for the generic kind.
                        if (!name.Contains("generic model") && !name.Contains("generic_model")) continue;
                        // Variants whose names mention faces, lines, hosts, levels, patterns,
                        // adaptive geometry or building elements are skipped, because they need a
                        // host or a special setup.
                        if (name.Contains("face") || name.Contains("line") || name.Contains("wall")
                            || name.Contains("ceiling") || name.Contains("floor") || name.Contains("roof")
                            || name.Contains("pattern") || name.Contains("adaptive")
                            || name.Contains("two level") || name.Contains("hosted")) continue;
                        // Prefer the stock Metric Generic Model, then the bare name, then other metric ones.
                        score = name == "metric generic model" ? 10
                              : name == "generic model"        ? 9
                              : name.StartsWith("metric")      ? 5
                              : 1;
                    }
                    // Strict comparison keeps the first file found among equal scores, in the
                    // order the file system lists them.
                    if (score > bestScore) { bestScore = score; best = f; }
                }
                // The check runs after a whole folder is scored. A stock template (score 9 or 10)
                // in the first folder therefore ends the search before the other installed
                // versions are scanned.
                if (bestScore >= 9) return best;     // a stock template found - stop early
            }
            return best;
        }

        /// Create a shared material or return the existing one by name.
        public static ElementId EnsureMaterial(Document doc, string name, MaterialInfo look)
        {
            // Null means "no material" to every caller. It is returned for an empty name and for
            // the by-category marker.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            // The first material with exactly this name is returned as it is; its colour and look
            // are not updated.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
                if (e.Name == name) return e.Id;
            // With no look given, the catalogue is asked by name. If it also returns nothing, the
            // material is still created with default appearance.
            if (look == null) look = MaterialCatalog.FindPelvatra(name);
            ElementId id = RevitNames.CreateMaterial(doc, name);
            Material m = doc.GetElement(id) as Material;
            if (m != null && look != null)
            {
                // The colour channels come straight from the look's R, G and B values.
                m.Color = new Autodesk.Revit.DB.Color(look.R, look.G, look.B);
                // Transparency is only written when it is positive, and a refusal is ignored.
                if (look.Transparency > 0) { try { m.Transparency = look.Transparency; } catch { } }
                if (look.Kind != null)
                {
                    // Shininess = gloss*128, smoothness = gloss*100; set by reflection,
                    // since not every version has them.
                    double gloss = TextureKit.GlossOf(look);
                    // Gloss is mapped onto two scales. For example, gloss 0.5 gives Shininess 64
                    // (0.5 × 128) and Smoothness 50 (0.5 × 100). A property that does not exist on
                    // this API is simply skipped.
                    try { var put = m.GetType().GetProperty("Shininess"); if (put != null) put.SetValue(m, (int)Math.Round(gloss * 128.0), null); } catch { }
                    try { var put = m.GetType().GetProperty("Smoothness"); if (put != null) put.SetValue(m, (int)Math.Round(gloss * 100.0), null); } catch { }
                    // Texture and look settings are applied only for looks that name a Kind, after
                    // the gloss values.
                    TextureKit.ApplyLook(doc, id, look);
                }
            }
            return id;
        }

        /// Material parameter, version tolerant (2024 vs 2025+ signatures differ).
        public static FamilyParameter AddMaterialParameter(FamilyManager fm, string name)
        {
            // The two-argument form always makes a type parameter; PrepareRepeats uses the
            // three-argument form to ask for an instance parameter.
            return AddMaterialParameter(fm, name, false);
        }

        /// <summary>
        /// Finds an AddParameter overload by reflection. It tries, in order: the (name, ForgeTypeId
        /// group, ForgeTypeId spec, bool) form; then the (name, BuiltInParameterGroup, ForgeTypeId,
        /// bool) form; then the (name, BuiltInParameterGroup, ParameterType, bool) form. Each form
        /// is used only if the API types it needs exist. It returns null when none fits, and
        /// exceptions from the invoked call reach the caller.
        /// </summary>
        public static FamilyParameter AddMaterialParameter(FamilyManager fm, string name, bool instance)
        {
            // The name is cleaned before lookup, so the parameter may end up with a slightly
            // different name than the one the slot holds.
            name = RevitNames.Clean(name);
            Assembly asm = typeof(Element).Assembly;
            Type forgeType = asm.GetType("Autodesk.Revit.DB.ForgeTypeId");
            Type groupType = asm.GetType("Autodesk.Revit.DB.BuiltInParameterGroup");
            Type ptType = asm.GetType("Autodesk.Revit.DB.ParameterType");

            object refSpec = null, group = null;
            // The '+' is reflection syntax for the nested Reference class; its static Material
            // property supplies the material spec id.
            Type specT = asm.GetType("Autodesk.Revit.DB.SpecTypeId+Reference");
            if (specT != null)
            {
                PropertyInfo p = specT.GetProperty("Material", BindingFlags.Public | BindingFlags.Static);
                if (p != null) refSpec = p.GetValue(null, null);
            }
            Type gt = asm.GetType("Autodesk.Revit.DB.GroupTypeId");
            if (gt != null)
            {
                PropertyInfo p = gt.GetProperty("Materials", BindingFlags.Public | BindingFlags.Static);
                if (p != null) group = p.GetValue(null, null);
            }

            MethodInfo m2025 = null, mHard = null, m2024 = null;
            foreach (MethodInfo mi in typeof(FamilyManager).GetMethods())
            {
                if (mi.Name != "AddParameter") continue;
                ParameterInfo[] p = mi.GetParameters();
                // Only four-argument overloads with a string first and a bool last are considered;
                // the middle two arguments tell the API generations apart.
                if (p.Length != 4 || p[0].ParameterType != typeof(string) || p[3].ParameterType != typeof(bool)) continue;
                if (forgeType != null && p[1].ParameterType == forgeType && p[2].ParameterType == forgeType) m2025 = mi;
                else if (groupType != null && p[1].ParameterType == groupType
                      && forgeType != null && p[2].ParameterType == forgeType) mHard = mi;
                else if (groupType != null && ptType != null
                      && p[1].ParameterType == groupType && p[2].ParameterType == ptType) m2024 = mi;
            }
            // The newest form needs both the group id and the spec id; if either is missing, the
            // older forms are tried.
            if (m2025 != null && group != null && refSpec != null)
                return (FamilyParameter)m2025.Invoke(fm, new object[] { name, group, refSpec, instance });
            if (mHard != null && refSpec != null)
                return (FamilyParameter)mHard.Invoke(fm, new object[] { name, Enum.Parse(groupType, "PG_MATERIALS"), refSpec, instance });
            if (m2024 != null)
                return (FamilyParameter)m2024.Invoke(fm, new object[] { name, Enum.Parse(groupType, "PG_MATERIALS"), Enum.Parse(ptType, "Material"), instance });
            // Callers treat null as "no parameter". Build and BindMaterial then set the material
            // directly on each element instead.
            return null;
        }

        /// <summary>
        /// One material slot. It holds the family parameter's name, the material to create, and the
        /// solids that receive that material. Build reads Solids, Merge and Native. Repeat lets
        /// PrepareRepeats look for identical panels among the solids.
        /// </summary>
        public class Slot
        {
            public string ParamName;
            public MaterialInfo Material;
            public bool Repeat;
            /// <summary>
            /// The slot owns this list. Build reads it but never changes it, so the same slot can
            /// be passed to another build.
            /// </summary>
            public List<Solid> Solids = new List<Solid>();
            // Whether leftover pieces are merged before they become forms.
            public bool Merge = true;
            // Whether pieces of this slot may become editable extrusions.
            public bool Native = true;
            public Slot(string paramName, MaterialInfo mat) { ParamName = paramName; Material = mat; }
        }

        /// <summary>
        /// With no category, a generic family may use repeated panels. Giving a category turns
        /// repeated panels off in the main overload.
        /// </summary>
        public static Family Build(Document doc, bool mass, string familyName, List<Slot> slots, List<VoidLoop> voids,
                                   out int failed)
        {
            return Build(doc, mass, familyName, slots, voids, null, out failed);
        }

        /// Like the overload above, but also sets the family's category when one is given.
        public static Family Build(Document doc, bool mass, string familyName, List<Slot> slots,
                                   List<VoidLoop> voids, string category, out int failed)
        {
            // failed counts pieces that did not make it into the family. These are tiny or
            // unreadable solids, forms that threw, and void outlines that could not be cut.
            failed = 0;
            // The timing label uses the family name up to its first '-'. For example, "Tower - 12"
            // becomes "Tower".
            Perf sw = new Perf("family " + familyName.Split('-')[0].Trim());
            // The template is resolved before any dialog or document exists, so a missing template
            // throws without leaving anything open.
            string template = FindTemplate(doc, mass);
            if (template == null)
                throw new InvalidOperationException((mass ? "Mass" : "Generic Model")
                    + " family template (.rft) not found. Install the Revit family templates.");
            sw.Mark("template");
            // The busy text is built from the name's first part, with a fixed word removed and the
            // rest trimmed and lower-cased.
            string step = "Pelvatra is building " + familyName.Split('-')[0].Replace("Pelvatra", "")
                                                                            .Trim().ToLowerInvariant() + "...";
            // When the busy dialog is already up, only its text changes; otherwise this call shows it.
            if (Busy.Visible) Busy.Step(step); else Busy.Show(step);
            // The family document is closed, unsaved, in the finally block whatever happens next.
            Document famDoc = doc.Application.NewFamilyDocument(template);
            sw.Mark("new family");
            string file = null;
            bool abandon = true;
            // Temporary panel files from PrepareRepeats are collected here so the finally block
            // deletes them.
            List<string> nestedFiles = new List<string>();
            try
            {
                string noted = "";
                // Repeated panels are only tried for generic families without a category override.
                // Otherwise the list is empty and the note stays "".
                List<RepeatGroup> reps = (!mass && category == null)
                                         ? PrepareRepeats(famDoc, template, familyName, slots, nestedFiles, out noted)
                                         : new List<RepeatGroup>();
                sw.Mark("repeated panels", reps.Count + " kinds" + (noted.Length > 0 ? "; " + noted : ""));
                int repN = 0, repFaces = 0;
                // A single transaction covers every slot and the voids. Committing it is what
                // makes the family document savable.
                using (Transaction tx = new Transaction(famDoc, "Pelvatra"))
                {
                    Quiet.Apply(tx); tx.Start();
                    FamilyManager fm = famDoc.FamilyManager;
                    // FamilyManager.Set needs a current type, so a fresh template without one gets
                    // a type first.
                    if (fm.CurrentType == null) fm.NewType("Pelvatra");
                    // An unknown or refused category leaves the template's category unchanged.
                    if (category != null) { try { SetCategory(famDoc, category); } catch { } }

                    // Editable extrusions only for a modest number of extrusion pieces,
                    // never for masses and never in a draft preview.
                    int total = 0;
                    // Only pieces made through Extrude carry a spec, so only they count towards
                    // the editable-extrusion limit.
                    foreach (Slot s0 in slots)
                        foreach (Solid sk in s0.Solids) if (SpecOf(sk) != null) total++;
                    // Editable extrusions require a generic family, between 1 and NativeLimit
                    // (150) spec pieces, and no draft preview. For example, 200 spec pieces make
                    // every piece go the forms route.
                    bool native = !mass && total > 0 && total <= NativeLimit && !LivePreview.Draft;
                    // NativeAllowed also vetoes families whose spec profiles hold more than 1500
                    // curves in total.
                    native = NativeAllowed(native, slots);
                    // The preview is told that simplification happened, so it can tell the user
                    // the result is not final.
                    if (LivePreview.Draft && total > 0) LivePreview.DraftUsed = true;
                    int nativeN = 0, formCount = 0, formFaces = 0;
                    int totalPieces = 0;
                    foreach (Slot s in slots) totalPieces += s.Solids.Count;
                    // Sketch planes shared by the editable extrusions, keyed by plane.
                    Dictionary<string, SketchPlane> planes = new Dictionary<string, SketchPlane>();
                    // Per-phase times add up over all slots and are reported once, in the "pieces"
                    // mark.
                    long tMat = 0, tNative = 0, tMerge = 0, tMake = 0; Stopwatch st = new Stopwatch();

                    foreach (Slot slot in slots)
                    {
                        // Empty slots get no material parameter at all.
                        if (slot.Solids.Count == 0) continue;
                        st.Restart();
                        FamilyParameter fp = null;
                        // A failed parameter leaves fp null. Materials are then written straight
                        // onto each element through matId.
                        try { fp = AddMaterialParameter(fm, slot.ParamName); } catch { }
                        ElementId matId = null;
                        if (slot.Material != null && slot.Material.Name != "By Category (default)")
                            matId = EnsureMaterial(famDoc, slot.Material.Name, slot.Material);
                        // The material becomes the parameter's value in the current type, so every
                        // element bound to fp shows it.
                        if (fp != null && matId != null) { try { fm.Set(fp, matId); } catch { } }
                        tMat += st.ElapsedMilliseconds; st.Restart();

                        // Repeated panels are placed first. Their member pieces are carried inside the
                        // panel instance, so neither the editable-extrusion step nor the packer ever
                        // sees them.
                        HashSet<Solid> placed = (reps.Count > 0)
                            ? PlaceRepeats(famDoc, fm, reps, slot, fp, matId, ref repN, ref repFaces)
                            : new HashSet<Solid>();

                        // Pieces that do not become editable extrusions end up in leftover,
                        // together with chunks that fail in NativeChunkMake.
                        List<Solid> leftover = new List<Solid>();
                        Dictionary<string, List<KeyValuePair<Solid, ExtrusionSpec>>> natBuckets =
                            new Dictionary<string, List<KeyValuePair<Solid, ExtrusionSpec>>>();
                        // natOrder keeps the order in which buckets are first seen, so extrusions
                        // are made in a repeatable order.
                        List<string> natOrder = new List<string>();
                        foreach (Solid solid in slot.Solids)
                        {
                            if (placed.Contains(solid)) continue;
                            // A spec is only looked up when editable extrusions are allowed both
                            // for the whole family and for this slot.
                            ExtrusionSpec sp = (native && slot.Native) ? SpecOf(solid) : null;
                            // Pieces without a planar extrusion key stay on the merge/forms route.
                            string key = sp == null ? null : NativeKey(sp);
                            if (key == null) { leftover.Add(solid); continue; }
                            List<KeyValuePair<Solid, ExtrusionSpec>> bucket;
                            if (!natBuckets.TryGetValue(key, out bucket)) { bucket = natBuckets[key] = new List<KeyValuePair<Solid, ExtrusionSpec>>(); natOrder.Add(key); }
                            bucket.Add(new KeyValuePair<Solid, ExtrusionSpec>(solid, sp));
                        }
                        // Binds a new extrusion the same way as free forms below: to the family
                        // parameter when there is one, otherwise directly to the material. A
                        // binding error leaves the extrusion in place without a material.
                        Action<GenericForm> bind = ex =>
                        {
                            try
                            {
                                Parameter p = ex.get_Parameter(RevitEnums.MaterialIdParam);
                                if (p == null) return;
                                if (fp != null) fm.AssociateElementParameterToFamilyParameter(p, fp);
                                else if (matId != null) p.Set(matId);
                            }
                            catch { }
                        };
                        // Each plane-and-depth bucket is split into non-touching chunks of at most
                        // NativeChunk (40) pieces. Each chunk is tried as one extrusion, and
                        // failed pieces return to leftover.
                        foreach (string nk in natOrder)
                            foreach (List<KeyValuePair<Solid, ExtrusionSpec>> ch in Separate(natBuckets[nk], NativeChunk))
                            {
                                NativeChunkMake(famDoc, ch, planes, bind, leftover, ref nativeN);
                                Busy.Step("Creating editable extrusions  " + nativeN);
                            }
                        tNative += st.ElapsedMilliseconds; st.Restart();

                        // Merging needs the slot to allow it and at most 300 leftovers. A draft
                        // preview always disables it and flags the preview.
                        bool doMerge = slot.Merge && leftover.Count <= 300;
                        if (doMerge && LivePreview.Draft) { doMerge = false; LivePreview.DraftUsed = true; }
                        // Combine always joins same-plane extrusions into shared solids; doMerge
                        // only decides whether what remains is also unioned.
                        List<Solid> plist = Combine(leftover, doMerge);
                        // More than 150 resulting solids are packed into fewer unions, so fewer
                        // free-form elements are created.
                        if (plist.Count > 150) plist = PackDisjoint(plist);
                        tMerge += st.ElapsedMilliseconds; st.Restart();
                        int done = 0;
                        foreach (Solid solid in plist)
                        {
                            // The busy text is refreshed every fifth solid, to keep UI updates
                            // cheap.
                            if (++done % 5 == 0) Busy.Step("Creating forms  " + done + " / " + plist.Count);
                            if (solid == null) continue;
                            // A solid under 1e-6 cubic feet, or one whose volume cannot be read,
                            // is counted as failed and gets no form.
                            try { if (solid.Volume < 1e-6) { failed++; continue; } } catch { failed++; continue; }
                            // Face counts only feed the timing log.
                            try { formFaces += solid.Faces.Size; } catch { }

                            try
                            {
                                FreeFormElement ff = FreeFormElement.Create(famDoc, solid);
                                Parameter p = ff.get_Parameter(RevitEnums.MaterialIdParam);
                                // A form without a material parameter is kept unbound; it is not
                                // counted as failed.
                                if (p == null) continue;
                                if (fp != null) fm.AssociateElementParameterToFamilyParameter(p, fp);
                                else if (matId != null) p.Set(matId);
                            }
                            catch { failed++; }
                        }
                        // formCount counts every solid handed to the loop, including those skipped
                        // or failed above.
                        formCount += plist.Count;
                        tMake += st.ElapsedMilliseconds;
                    }
                    sw.Mark("pieces", totalPieces + " in; materials " + tMat + " ms; repeated " + repN + " copies of panels with " + repFaces + " faces; editable extrusions " + nativeN + " in " + tNative + " ms; assembling " + tMerge + " ms; " + formCount + " forms (" + formFaces + " faces) in " + tMake + " ms");

                    // Voids cut the solids; the family must allow cutting with voids.
                    if (voids != null && voids.Count > 0)
                    {
                        // MakeVoids returns the number of outlines it could not cut, and these add
                        // to failed.
                        failed += MakeVoids(famDoc, voids);
                        // Void cutting is switched on only when there is something to cut.
                        Parameter allow = famDoc.OwnerFamily.get_Parameter(RevitEnums.FamilyAllowCutWithVoids);
                        if (allow != null) allow.Set(1);
                    }
                    sw.Mark("voids", (voids == null ? 0 : voids.Count).ToString());

                    tx.Commit();
                    sw.Mark("commit");
                }
                Busy.Step("Loading the family into the project...");
                // The temporary file is named after the sanitised family name. An old file of that
                // name is deleted first, because SaveAs refuses to overwrite.
                file = Path.Combine(Path.GetTempPath(), Sanitize(familyName) + ".rfa");
                if (File.Exists(file)) File.Delete(file);
                famDoc.SaveAs(file);
                // The file size in KB is only for the timing log; if it cannot be read, the mark
                // is written without it.
                try { sw.Mark("save", (new FileInfo(file).Length / 1024) + " KB"); }
                catch { sw.Mark("save"); }
                // The returned Family belongs to the project document, so it stays valid after the
                // family document is closed below.
                Family fam = famDoc.LoadFamily(doc);
                sw.Mark("load into project");
                return fam;
            }
            finally
            {
                // The cleanup runs on success and failure alike. It closes the family document
                // unsaved, then deletes the temporary .rfa file and every panel file.
                sw.Done();
                Busy.Release();
                if (abandon)
                    try { famDoc.Close(false); } catch { }
                try { if (file != null && File.Exists(file)) File.Delete(file); } catch { }
                foreach (string n in nestedFiles) try { if (File.Exists(n)) File.Delete(n); } catch { }
            }
        }

        // -------------------------------------------------------------------------------
        // Repeated panels. Instead of building hundreds of identical panels as solids,
        // one panel is built, saved, loaded back as its own family, and the occurrences
        // are placed as instances carrying the slot's material parameter.

        public class ExtrusionSpec
        {
            /// <summary>
            /// Extrusion direction, as given to Extrude. It is not necessarily a unit vector, so
            /// readers normalise it.
            /// </summary>
            public XYZ Dir;
            /// <summary>
            /// Extrusion distance along Dir, in feet.
            /// </summary>
            public double Depth;
            /// <summary>
            /// The profile loops as plain curve lists. The first curve's start point serves as the
            /// profile origin in ShapeKey, NativeKey and Combine.
            /// </summary>
            public List<List<Curve>> Loops = new List<List<Curve>>();
        }

        /// An outline to cut as a void: its points, plane normal, depth and holes.
        public class VoidLoop
        {
            /// <summary>
            /// Outline corners in order. The loop is closed back to the first point, and
            /// near-duplicate points are removed by Clean.
            /// </summary>
            public List<XYZ> Points;
            /// <summary>
            /// Normal of the outline's plane, used both to test planarity and to place the sketch
            /// plane.
            /// </summary>
            public XYZ Normal;
            public double Depth;                     // extrusion depth, ft
            /// <summary>
            /// Inner outlines. A hole that cannot be cleaned is dropped while the outer loop is
            /// still cut.
            /// </summary>
            public List<List<XYZ>> Holes = new List<List<XYZ>>();
        }

        // At least this many identical pieces make a repeated panel; at most this many kinds per family.
        const int RepeatMin = 3, RepeatKinds = 8;

        // One group of identical cohesive solids found in a slot.
        class RepeatGroup
        {
            /// <summary>
            /// The slot the group came from. PlaceRepeats only places the group while that same
            /// slot is being built.
            /// </summary>
            public Slot Slot;
            /// <summary>
            /// This solid becomes the nested panel's one free form, at its own world position.
            /// </summary>
            public Solid Template;            // a sample member
            /// <summary>
            /// Start point of the template's first profile curve. Each member's offset is measured
            /// from it, so the template itself has offset zero.
            /// </summary>
            public XYZ Ref;                   // a corner the members line up from
            /// <summary>
            /// Null until PrepareRepeats loads the panel. Groups whose load fails are left out of
            /// the returned list.
            /// </summary>
            public Family Nested;             // the panel on its own, loaded back
            public int Faces;
            public List<KeyValuePair<Solid, XYZ>> Members
                = new List<KeyValuePair<Solid, XYZ>>();  // member + offset from Ref
        }

        // Most extrusion pieces made editable per family, and pieces per editable extrusion.
        public const int NativeLimit = 150;
        /// <summary>
        /// Pieces per editable extrusion chunk; PackDisjoint also uses it as the number of recent
        /// groups it searches.
        /// </summary>
        const int NativeChunk = 40;

        // Most voids cut by one extrusion.
        const int VoidChunk = 80;

        // Limits of one combined extrusion in Combine.
        const int ChunkPieces = 400;
        /// <summary>
        /// A combined extrusion in Combine may hold at most ChunkPieces pieces, ChunkLoops loops
        /// and ChunkCurves curves.
        /// </summary>
        const int ChunkLoops = 400;
        const int ChunkCurves = 4000;

        /// <summary>
        /// PackSize caps how many pieces PackDisjoint unions into one solid.
        /// </summary>
        const int PackFrom = 150, PackSize = 150;

        /// <summary>
        /// A profile counts as heavy above 24 loops or 1200 curves in total.
        /// </summary>
        const int HeavyLoops = 24;
        const int HeavyCurves = 1200;

        /// <summary>
        /// Total number of curves over all loops of a profile.
        /// </summary>
        static int Curves(ExtrusionSpec sp)
        {
            int n = 0;
            foreach (List<Curve> lp in sp.Loops) n += lp.Count;
            return n;
        }

        // A profile with many loops or many curves.
        static bool Heavy(ExtrusionSpec sp)
        {
            // Heavy profiles bypass Combine entirely, and only heavy profiles are considered as
            // repeated panels.
            return sp.Loops.Count > HeavyLoops || Curves(sp) > HeavyCurves;
        }

        // Key of an all-line profile relative to its first corner, so identical panels match.
        static string ShapeKey(ExtrusionSpec sp, out XYZ corner)
        {
            // Returns null for a missing spec, a missing direction, an empty profile, or any curve
            // that is not a line. Coordinates become integers of 1e-5 ft. For example, direction
            // (0,0,2) at depth 0.5 starts the key "0,0,100000|50000|". Each loop then adds its
            // curve count and each line's start point relative to the corner. Translated copies
            // therefore match, while rotated ones do not.
            corner = null;
            if (sp == null || sp.Dir == null || sp.Loops.Count == 0 || sp.Loops[0].Count == 0) return null;
            corner = sp.Loops[0][0].GetEndPoint(0);
            XYZ n = sp.Dir.Normalize();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Func<double, long> r = v => (long)Math.Round(v * 100000.0);
            sb.Append(r(n.X)).Append(',').Append(r(n.Y)).Append(',').Append(r(n.Z)).Append('|').Append(r(sp.Depth)).Append('|');
            foreach (List<Curve> lp in sp.Loops)
            {
                sb.Append(lp.Count).Append(':');
                foreach (Curve c in lp)
                {
                    if (!(c is Line)) return null;
                    XYZ d = c.GetEndPoint(0).Subtract(corner);
                    sb.Append(r(d.X)).Append(',').Append(r(d.Y)).Append(',').Append(r(d.Z)).Append(';');
                }
                sb.Append('/');
            }
            return sb.ToString();
        }

        /// Find repeated panels, build each kind once as its own family and load it
        /// into the family being built, so its occurrences can be placed as instances.
        static List<RepeatGroup> PrepareRepeats(Document fam, string template, string familyName, List<Slot> slots,
                                                List<string> files, out string note)
        {
            // First collects candidate groups, then builds panels. A scan error ends with a note
            // and no repeated panels, so every piece takes the normal route.
            note = "";
            List<RepeatGroup> found = new List<RepeatGroup>();
            List<RepeatGroup> ready = new List<RepeatGroup>();
            try
            {
                foreach (Slot slot in slots)
                {
                    // Only slots marked Repeat with at least RepeatMin (3) solids are scanned.
                    if (!slot.Repeat || slot.Solids.Count < RepeatMin) continue;
                    Dictionary<string, RepeatGroup> byShape = new Dictionary<string, RepeatGroup>();
                    foreach (Solid solid in slot.Solids)
                    {
                        ExtrusionSpec sp = SpecOf(solid);
                        if (sp == null || !Heavy(sp)) continue;
                        XYZ corner;
                        string key = ShapeKey(sp, out corner);
                        if (key == null) continue;
                        RepeatGroup g;
                        if (!byShape.TryGetValue(key, out g))
                            byShape[key] = g = new RepeatGroup { Slot = slot, Template = solid, Ref = corner };
                        // Each member stores its corner minus the group's reference corner. This
                        // offset moves the nested instance from the template's place onto that
                        // member.
                        g.Members.Add(new KeyValuePair<Solid, XYZ>(solid, corner.Subtract(g.Ref)));
                    }
                    foreach (RepeatGroup g in byShape.Values)
                        if (g.Members.Count >= RepeatMin) found.Add(g);
                }
            }
            catch (Exception ex)
            {
                note = "not used (" + ex.Message + ")";
                return ready;
            }
            if (found.Count == 0) return ready;
            // The most frequent shapes win: groups are sorted by member count, largest first, and
            // only the first RepeatKinds (8) are kept.
            found.Sort((a, b) => b.Members.Count.CompareTo(a.Members.Count));
            if (found.Count > RepeatKinds) found.RemoveRange(RepeatKinds, found.Count - RepeatKinds);
            int k = 0;
            foreach (RepeatGroup g in found)
            {
                k++;
                Busy.Step("Making the repeated panel " + k + " / " + found.Count + "...");
                Document panel = null;
                try
                {
                    // Each panel is a separate family document made from the same template and
                    // closed in the finally block below.
                    panel = fam.Application.NewFamilyDocument(template);
                    using (Transaction tx = new Transaction(panel, "Pelvatra panel"))
                    {
                        Quiet.Apply(tx); tx.Start();
                        FamilyManager pm = panel.FamilyManager;
                        if (pm.CurrentType == null) pm.NewType("Pelvatra");
                        // An instance parameter, so each placed occurrence can be bound on its own
                        // to the outer family's material parameter.
                        FamilyParameter fp = AddMaterialParameter(pm, g.Slot.ParamName, true);
                        // Throwing sends this panel to the catch, which notes it, and its members
                        // are built as ordinary solids.
                        if (fp == null) throw new InvalidOperationException("no material parameter");
                        FreeFormElement ff = FreeFormElement.Create(panel, g.Template);
                        Parameter p = ff == null ? null : ff.get_Parameter(RevitEnums.MaterialIdParam);
                        if (p == null) throw new InvalidOperationException("no material on the panel");
                        pm.AssociateElementParameterToFamilyParameter(p, fp);
                        tx.Commit();
                    }
                    // For example, panel 2 of "Tower" is saved as "Tower - panel 2.rfa",
                    // sanitised, in the temp folder.
                    string path = Path.Combine(Path.GetTempPath(), Sanitize(familyName + " - panel " + k) + ".rfa");
                    if (File.Exists(path)) File.Delete(path);
                    panel.SaveAs(path);
                    // The path is recorded before LoadFamily, so Build's cleanup deletes the file
                    // even if loading throws.
                    files.Add(path);
                    g.Nested = panel.LoadFamily(fam);
                    try { g.Faces = g.Template.Faces.Size; } catch { }
                    // Only panels that loaded are returned. A failed panel leaves its members
                    // unclaimed for the normal route.
                    if (g.Nested != null) ready.Add(g);
                }
                catch (Exception ex)
                {
                    note = note + (note.Length > 0 ? "; " : "") + "panel " + k + " made as before (" + ex.Message + ")";
                }
                finally
                {
                    if (panel != null) { try { panel.Close(false); } catch { } }
                }
            }
            return ready;
        }

        // Places the occurrences of this slot's repeated panels and tells the caller
        // which pieces they now carry.
        static HashSet<Solid> PlaceRepeats(Document fam, FamilyManager fm, List<RepeatGroup> groups,
                                           Slot slot, FamilyParameter fp, ElementId matId, ref int n, ref int faces)
        {
            // Collects the solids that placed occurrences now represent. Build skips those solids,
            // so no piece is built twice.
            HashSet<Solid> placed = new HashSet<Solid>();
            foreach (RepeatGroup g in groups)
            {
                // Only groups of the slot being built, with a loaded nested family, are placed.
                if (g.Slot != slot || g.Nested == null) continue;
                List<KeyValuePair<FamilyInstance, Solid>> made = new List<KeyValuePair<FamilyInstance, Solid>>();
                bool ok = true;
                try
                {
                    FamilySymbol type = null;
                    foreach (ElementId id in g.Nested.GetFamilySymbolIds())
                    { type = fam.GetElement(id) as FamilySymbol; if (type != null) break; }
                    if (type == null) throw new InvalidOperationException("no type");
                    // An inactive type cannot be placed, so it is activated first.
                    if (!type.IsActive) type.Activate();
                    foreach (KeyValuePair<Solid, XYZ> m in g.Members)
                    {
                        // Each occurrence is placed at the origin and then moved by its member's
                        // offset. The panel's form already sits at the template's world position,
                        // so this reproduces each member's place.
                        FamilyInstance fi = fam.FamilyCreate.NewFamilyInstance(XYZ.Zero, type, RevitEnums.NonStructural);
                        if (fi == null) throw new InvalidOperationException("not placed");
                        made.Add(new KeyValuePair<FamilyInstance, Solid>(fi, m.Key));
                        // Offsets under 1e-9 ft, such as the template's own zero offset, are not
                        // moved.
                        if (m.Value.GetLength() > 1e-9)
                            ElementTransformUtils.MoveElement(fam, fi.Id, m.Value);
                    }
                    // Regeneration makes the moved instances' geometry current before SamePlace
                    // reads it.
                    fam.Regenerate();
                    // Every occurrence must land on its piece before any of them is kept.
                    foreach (var kv in made)
                    {
                        if (!SamePlace(kv.Key, kv.Value)) { ok = false; break; }
                        // The parameter is looked up by the slot's name. Because
                        // AddMaterialParameter cleans names, a name that cleaning changes will not
                        // be found, and the group falls back.
                        Parameter p = kv.Key.LookupParameter(slot.ParamName);
                        if (p == null) { ok = false; break; }
                        if (fp != null) fm.AssociateElementParameterToFamilyParameter(p, fp);
                        else if (matId != null) p.Set(matId);
                    }
                }
                catch { ok = false; }
                // The group is all-or-nothing. Its solids are claimed only when every occurrence
                // landed in place and was bound.
                if (ok)
                {
                    foreach (var kv in made) placed.Add(kv.Value);
                    n += made.Count;
                    faces += g.Faces;
                }
                else
                {
                    // Anything placed before a failure must not stay behind: occurrences
                    // left in the document would be counted twice when the leftovers are
                    // built as solids.
                    foreach (var kv in made) { try { fam.Delete(kv.Key.Id); } catch { } }
                    // The nested family is removed too, so an unused panel family does not stay in
                    // the built family.
                    try { fam.Delete(g.Nested.Id); } catch { }
                    Log.Write("repeated panel made as before (it did not land in its place)");
                }
            }
            return placed;
        }

        // Whether the placed occurrence lands where the panel's own piece sits,
        // judged by the box of the occurrence's solids.
        static bool SamePlace(FamilyInstance fi, Solid piece)
        {
            // Compares the piece's world box with the combined box of all solids in the placed
            // occurrence. Each of the six coordinates must agree within 0.01 ft. For example, a
            // min X of 10.000 against 10.008 passes, while 10.02 fails.
            double[] a = Box(piece);
            if (a == null) return false;
            double[] b = null;
            GeometryElement ge = fi.get_Geometry(new Options());
            if (ge == null) return false;
            List<Solid> ss = new List<Solid>();
            SolidsIn(ge, ss, 0);
            foreach (Solid s in ss)
            {
                double[] t = Box(s);
                if (t == null) continue;
                // The first box seeds the union. It is a new array from Box, so widening it in
                // place changes nothing else.
                if (b == null) { b = t; continue; }
                for (int i = 0; i < 3; i++) { b[i] = Math.Min(b[i], t[i]); b[i + 3] = Math.Max(b[i + 3], t[i + 3]); }
            }
            if (b == null) return false;
            for (int i = 0; i < 6; i++) if (Math.Abs(b[i] - a[i]) > 0.01) return false;
            return true;
        }

        // Collects the solids of a geometry element, also inside nested instances.
        public static void SolidsIn(GeometryElement ge, List<Solid> into, int depth, int maxDepth = 6)
        {
            // Walks nested geometry instances up to maxDepth levels, six by default. Only solids
            // over 1e-9 cubic feet are kept, and instance geometry is read in world coordinates.
            if (ge == null || depth > maxDepth) return;
            foreach (GeometryObject o in ge)
            {
                Solid s = o as Solid;
                if (s != null) { try { if (s.Volume > 1e-9) into.Add(s); } catch { } continue; }
                GeometryInstance gi = o as GeometryInstance;
                if (gi != null)
                {
                    GeometryElement inner = null;
                    try { inner = gi.GetInstanceGeometry(); } catch { }
                    SolidsIn(inner, into, depth + 1, maxDepth);
                }
            }
        }

        /// Builds a family from a template and a caller-supplied fill step, then loads it.
        public static Family BuildWith(Document doc, bool mass, string familyName, Action<Document> fill)
        {
            // Uses the same template and save-load-cleanup sequence as Build, but the caller fills
            // the family. fill runs inside the open transaction, so it must not commit that
            // transaction itself.
            string template = FindTemplate(doc, mass);
            if (template == null)
                throw new InvalidOperationException((mass ? "Mass" : "Generic Model")
                    + " family template (.rft) not found. Install the Revit family templates.");
            Document famDoc = doc.Application.NewFamilyDocument(template);
            string file = null;
            try
            {
                using (Transaction tx = new Transaction(famDoc, "Pelvatra"))
                {
                    Quiet.Apply(tx); tx.Start();
                    if (famDoc.FamilyManager.CurrentType == null) famDoc.FamilyManager.NewType("Pelvatra");
                    fill(famDoc);
                    tx.Commit();
                }
                Busy.Step("Loading the family into the project...");
                file = Path.Combine(Path.GetTempPath(), Sanitize(familyName) + ".rfa");
                if (File.Exists(file)) File.Delete(file);
                famDoc.SaveAs(file);
                return famDoc.LoadFamily(doc);
            }
            finally
            {
                // The family document is closed and the temporary file deleted on every outcome.
                // The loaded Family lives on in the project.
                try { famDoc.Close(false); } catch { }
                try { if (file != null && File.Exists(file)) File.Delete(file); } catch { }
            }
        }

        /// A material parameter for one solid of an already-built family, shared by slot name.
        public static void BindMaterial(Document fam, Element form, string paramName, MaterialInfo mat,
                                        Dictionary<string, FamilyParameter> cache)
        {
            // The cache is keyed by parameter name and stores null results too, so a name that
            // failed is not retried for every form.
            if (form == null) return;
            FamilyManager fm = fam.FamilyManager;
            FamilyParameter fp;
            if (!cache.TryGetValue(paramName, out fp))
            {
                fp = null;
                try { fp = AddMaterialParameter(fm, paramName); } catch { }
                // The material is created and set as the parameter's value only when the parameter
                // is first made.
                if (fp != null && mat != null && mat.Name != "By Category (default)")
                {
                    ElementId id = EnsureMaterial(fam, mat.Name, mat);
                    if (id != null) { try { fm.Set(fp, id); } catch { } }
                }
                cache[paramName] = fp;
            }
            try
            {
                Parameter p = form.get_Parameter(RevitEnums.MaterialIdParam);
                // Without a parameter, the material is written straight onto the form.
                // EnsureMaterial then finds the material by name instead of creating a second one.
                if (p != null && fp != null) fm.AssociateElementParameterToFamilyParameter(p, fp);
                else if (p != null && mat != null && mat.Name != "By Category (default)") p.Set(EnsureMaterial(fam, mat.Name, mat));
            }
            catch { }
        }

        /// <summary>
        /// The category name is resolved through RevitEnums.Get into a built-in category. A null
        /// result leaves the category unchanged, and a throw goes to the caller, which Build
        /// ignores.
        /// </summary>
        static void SetCategory(Document fam, string category)
        {
            Category cat = fam.Settings.Categories[RevitEnums.Get<BuiltInCategory>(category)];
            if (cat != null) fam.OwnerFamily.FamilyCategory = cat;
        }

        /// Places one instance of the family's first type at the project origin.
        public static FamilyInstance PlaceAtOrigin(Document doc, Family family)
        {
            // Uses the first id that resolves to a FamilySymbol, which is the same rule as
            // PlaceRepeats and ActivateAll.
            FamilySymbol type = null;
            foreach (ElementId id in family.GetFamilySymbolIds())
            { type = doc.GetElement(id) as FamilySymbol; if (type != null) break; }
            if (type == null) throw new InvalidOperationException("Family has no type.");
            Stopwatch sw = Stopwatch.StartNew();
            // A type must be active and the document regenerated before an instance can be placed.
            if (!type.IsActive) { type.Activate(); doc.Regenerate(); }
            long tType = sw.ElapsedMilliseconds;
            FamilyInstance fi = doc.Create.NewFamilyInstance(new XYZ(0, 0, 0), type, RevitEnums.NonStructural);
            long tInst = sw.ElapsedMilliseconds;
            doc.Regenerate();
            // Timings are logged only when the whole call took over 500 ms. For example, 120, 200
            // and 700 ms elapsed give "type ready 120 ms, instance 80 ms, regenerate 500 ms".
            if (sw.ElapsedMilliseconds > 500)
                Log.Write("timing place " + family.Name.Split('-')[0].Trim() + ": type ready " + tType + " ms, instance "
                          + (tInst - tType) + " ms, regenerate " + (sw.ElapsedMilliseconds - tInst) + " ms");
            return fi;
        }

        /// Deletes the families whose name starts with the prefix; returns how many went.
        public static int DeleteFamilies(Document doc, string prefix)
        {
            // Ids are gathered first and deleted afterwards, so the collector is not iterated
            // while the document changes. The prefix match is case-sensitive, and a family that
            // cannot be deleted is left and not counted.
            List<ElementId> ids = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                string name = e.Name;
                if (name != null && name.StartsWith(prefix)) ids.Add(e.Id);
            }
            int n = 0;
            foreach (ElementId id in ids)
            {
                try { doc.Delete(id); n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// Local time from a two-digit year down to milliseconds, so stamps sort in time order.
        /// </summary>
        public static string Stamp()
        {
            return DateTime.Now.ToString("yyMMdd-HHmmss-fff");
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '_'. For example, "A:B"
        /// becomes "A_B" on Windows.
        /// </summary>
        public static string Sanitize(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        // Extrusion geometry that remembers its profile, so it can later become an
        // editable extrusion or be combined with its neighbours.
        public static Solid Extrude(IList<CurveLoop> loops, XYZ dir, double depth)
        {
            // The geometry is created first. If recording its profile then fails, the solid is
            // still returned, just without a spec.
            Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(loops, dir, depth);
            try
            {
                if (s != null)
                {
                    ExtrusionSpec sp = new ExtrusionSpec { Dir = dir, Depth = depth };
                    foreach (CurveLoop lp in loops)
                    {
                        List<Curve> cs = new List<Curve>();
                        foreach (Curve c in lp) cs.Add(c);
                        sp.Loops.Add(cs);
                    }
                    // ConditionalWeakTable is keyed on the object, so the spec
                    // disappears with the solid.
                    specs.Add(s, sp);
                }
                return s;
            }
            catch { return s; }
        }

        /// <summary>
        /// Null for null solids and for any solid not made by Extrude, such as union results,
        /// clones or combined chunks.
        /// </summary>
        static ExtrusionSpec SpecOf(Solid s)
        {
            try { ExtrusionSpec sp; if (s != null && specs.TryGetValue(s, out sp)) return sp; } catch { }
            return null;
        }

        // An editable extrusion on a sketch plane in the profile's plane, or null when
        // the profile does not lie in one plane normal to the direction.
        static GenericForm NativeExtrusion(Document fam, ExtrusionSpec sp, Dictionary<string, SketchPlane> planes)
        {
            // Rejects empty profiles and depths of 0.0005 ft or less. Every curve endpoint must
            // lie within 1e-4 ft of the plane through the first point, normal to the direction.
            // Sketch planes are reused by a key of direction plus plane offset. For example,
            // direction (0,0,2) with its first point at z = 3 gives the key "0,0,1,3".
            if (sp == null || sp.Loops.Count == 0 || sp.Loops[0].Count == 0 || sp.Depth <= 0.0005) return null;
            XYZ d = sp.Dir.Normalize();
            XYZ o = sp.Loops[0][0].GetEndPoint(0);
            foreach (List<Curve> lp in sp.Loops)
                foreach (Curve c in lp)
                {
                    if (Math.Abs(c.GetEndPoint(0).Subtract(o).DotProduct(d)) > 1e-4) return null;
                    if (Math.Abs(c.GetEndPoint(1).Subtract(o).DotProduct(d)) > 1e-4) return null;
                }
            string key = Math.Round(d.X, 5) + "," + Math.Round(d.Y, 5) + "," + Math.Round(d.Z, 5) + "," + Math.Round(d.DotProduct(o), 4);
            SketchPlane sp2;
            if (!planes.TryGetValue(key, out sp2))
                sp2 = planes[key] = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(d, o));
            CurveArrArray loops = new CurveArrArray();
            foreach (List<Curve> lp in sp.Loops)
            {
                CurveArray ca = new CurveArray();
                foreach (Curve c in lp) ca.Append(c);
                loops.Append(ca);
            }
            // The true flag makes a solid (not void) extrusion; the depth is measured from the
            // sketch plane along its normal.
            return fam.FamilyCreate.NewExtrusion(true, loops, sp2, sp.Depth);
        }

        // Pieces that can share one editable extrusion: same direction, plane and
        // depth up to rounding, with the whole profile in the plane.
        static string NativeKey(ExtrusionSpec sp)
        {
            // Applies the same planarity test as NativeExtrusion and adds the depth to the key.
            // For example, a profile at z = 3 with depth 0.5 extruded along Z gives "0,0,1,3|0.5",
            // so only pieces of the same plane and depth share a bucket.
            if (sp == null || sp.Loops.Count == 0 || sp.Loops[0].Count == 0 || sp.Depth <= 0.0005 || sp.Dir == null)
                return null;
            XYZ d = sp.Dir.Normalize();
            XYZ o = sp.Loops[0][0].GetEndPoint(0);
            foreach (List<Curve> lp in sp.Loops)
                foreach (Curve c in lp)
                {
                    if (Math.Abs(c.GetEndPoint(0).Subtract(o).DotProduct(d)) > 1e-4) return null;
                    if (Math.Abs(c.GetEndPoint(1).Subtract(o).DotProduct(d)) > 1e-4) return null;
                }
            return Math.Round(d.X, 5) + "," + Math.Round(d.Y, 5) + "," + Math.Round(d.Z, 5)
                 + "," + Math.Round(d.DotProduct(o), 4) + "|" + Math.Round(sp.Depth, 6);
        }

        // Splits a bucket into chunks of at most 'max' pieces whose boxes do not touch;
        // a piece without a box goes alone.
        static List<List<KeyValuePair<Solid, ExtrusionSpec>>> Separate(List<KeyValuePair<Solid, ExtrusionSpec>> items, int max)
        {
            // First-fit grouping. Each piece goes to the first chunk that holds fewer than max
            // pieces and has no box touching its own box. For example, if A overlaps B but not C,
            // the order A, B, C gives chunks {A, C} and {B}.
            List<List<KeyValuePair<Solid, ExtrusionSpec>>> chunks = new List<List<KeyValuePair<Solid, ExtrusionSpec>>>();
            List<List<double[]>> spans = new List<List<double[]>>();
            foreach (KeyValuePair<Solid, ExtrusionSpec> kv in items)
            {
                double[] b = Box(kv.Key);
                int ok = -1;
                if (b != null)
                    for (int i = 0; i < chunks.Count && ok < 0; i++)
                    {
                        // A chunk opened by a piece without a box has a null span list, so it
                        // never accepts a second piece.
                        if (chunks[i].Count >= max || spans[i] == null) continue;
                        bool pierces = false;
                        foreach (double[] c in spans[i]) if (Touch(b, c)) { pierces = true; break; }
                        if (!pierces) ok = i;
                    }
                if (ok < 0)
                {
                    chunks.Add(new List<KeyValuePair<Solid, ExtrusionSpec>>());
                    spans.Add(b != null ? new List<double[]>() : null);
                    ok = chunks.Count - 1;
                }
                chunks[ok].Add(kv);
                if (spans[ok] != null) spans[ok].Add(b);
            }
            return chunks;
        }

        // One editable extrusion for a chunk; a chunk that fails is halved until
        // single pieces that still fail go to 'rest'.
        static void NativeChunkMake(Document fam, List<KeyValuePair<Solid, ExtrusionSpec>> ch,
                                    Dictionary<string, SketchPlane> planes, Action<GenericForm> bind,
                                    List<Solid> rest, ref int made)
        {
            // Tries the whole chunk as one extrusion and halves it on failure. For example, a
            // failing chunk of 40 becomes two of 20, and so on down to single pieces. made counts
            // pieces, not extrusions.
            if (ch.Count == 0) return;
            GenericForm ex = null;
            try
            {
                if (ch.Count == 1) ex = NativeExtrusion(fam, ch[0].Value, planes);
                else
                {
                    // A multi-piece extrusion takes its direction and depth from the first piece.
                    // The bucket key already makes these match within rounding.
                    ExtrusionSpec sp = new ExtrusionSpec { Dir = ch[0].Value.Dir, Depth = ch[0].Value.Depth };
                    foreach (var pr in ch) sp.Loops.AddRange(pr.Value.Loops);
                    ex = NativeExtrusion(fam, sp, planes);
                }
            }
            catch { ex = null; }
            if (ex != null) { bind(ex); made += ch.Count; return; }
            // A single piece that fails goes back to the caller's leftovers, which build it as a
            // free form.
            if (ch.Count == 1) { rest.Add(ch[0].Key); return; }
            int half = ch.Count / 2;
            NativeChunkMake(fam, ch.GetRange(0, half), planes, bind, rest, ref made);
            NativeChunkMake(fam, ch.GetRange(half, ch.Count - half), planes, bind, rest, ref made);
        }

        /// <summary>
        /// Turns each outline into a loop of lines and groups planar outlines by plane and depth.
        /// Each group is split into non-touching sets of at most VoidChunk (80), and each set is
        /// cut through VoidSet. It returns how many outlines were skipped or failed.
        /// </summary>
        static int MakeVoids(Document fam, List<VoidLoop> voids)
        {
            int skipped = 0;
            Dictionary<string, SketchPlane> planes = new Dictionary<string, SketchPlane>();
            Dictionary<string, List<VoidItem>> groups = new Dictionary<string, List<VoidItem>>();
            Dictionary<string, double> key = new Dictionary<string, double>();
            List<string> order = new List<string>();
            int ownKeys = 0;
            foreach (VoidLoop v in voids)
            {
                try
                {
                    List<XYZ> pts = Clean(v.Points);
                    XYZ n = v.Normal.Normalize();
                    VoidItem it = new VoidItem { Normal = v.Normal, Origin = pts[0] };
                    CurveArray outer = new CurveArray();
                    // The outer loop is closed by joining the last point back to the first.
                    for (int i = 0; i < pts.Count; i++) outer.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                    it.Loops.Add(outer);
                    foreach (List<XYZ> h in v.Holes)
                    {
                        // A hole that cannot be cleaned or drawn is dropped, and the outer outline
                        // is still cut.
                        try
                        {
                            List<XYZ> hp = Clean(h);
                            CurveArray ca = new CurveArray();
                            for (int i = 0; i < hp.Count; i++) ca.Append(Line.CreateBound(hp[i], hp[(i + 1) % hp.Count]));
                            it.Loops.Add(ca);
                        }
                        catch { }
                    }
                    // offset is the plane's distance from the origin along the normal. Every point
                    // must lie within 1e-4 ft of it to count as planar.
                    double offset = n.DotProduct(pts[0]);
                    bool planar = pts.All(q => Math.Abs(n.DotProduct(q) - offset) <= 1e-4);
                    // A non-planar outline goes alone; planar ones share a sketch plane
                    // with the voids of the same plane and depth.
                    string gk;
                    // Each non-planar outline gets a unique "own|n" key, so it never shares a
                    // group.
                    if (!planar) gk = "own|" + (ownKeys++);
                    else gk = Math.Round(n.X, 5) + "," + Math.Round(n.Y, 5) + "," + Math.Round(n.Z, 5) + "," + Math.Round(offset, 4)
                            + "|" + Math.Round(v.Depth, 6);
                    // The box spans the outer points only, which bounds the holes as well.
                    it.Box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue,
                                            double.MinValue, double.MinValue, double.MinValue };
                    foreach (XYZ q in pts)
                    {
                        it.Box[0] = Math.Min(it.Box[0], q.X); it.Box[1] = Math.Min(it.Box[1], q.Y); it.Box[2] = Math.Min(it.Box[2], q.Z);
                        it.Box[3] = Math.Max(it.Box[3], q.X); it.Box[4] = Math.Max(it.Box[4], q.Y); it.Box[5] = Math.Max(it.Box[5], q.Z);
                    }
                    List<VoidItem> grp;
                    // The group's depth and sketch plane both come from its first outline.
                    if (!groups.TryGetValue(gk, out grp)) { groups[gk] = grp = new List<VoidItem>(); order.Add(gk); key[gk] = v.Depth; }
                    grp.Add(it);
                    if (!planes.ContainsKey(gk))
                        planes[gk] = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(v.Normal, pts[0]));
                }
                catch { skipped++; }
            }
            // Groups are processed in first-seen order.
            foreach (string gk in order)
            {
                // split each plane's voids into sets of non-touching outlines
                List<List<VoidItem>> subs = new List<List<VoidItem>>();
                List<List<double[]>> span = new List<List<double[]>>();
                foreach (VoidItem it in groups[gk])
                {
                    int ok = -1;
                    for (int i = 0; i < subs.Count && ok < 0; i++)
                    {
                        // A set stops accepting outlines at VoidChunk members, and an outline
                        // joins only a set whose boxes it does not touch, within 0.02 ft.
                        if (subs[i].Count >= VoidChunk) continue;
                        bool pierces = false;
                        foreach (double[] b in span[i]) if (Touch(it.Box, b)) { pierces = true; break; }
                        if (!pierces) ok = i;
                    }
                    if (ok < 0) { subs.Add(new List<VoidItem>()); span.Add(new List<double[]>()); ok = subs.Count - 1; }
                    subs[ok].Add(it);
                    span[ok].Add(it.Box);
                }
                foreach (List<VoidItem> sub in subs) skipped += VoidSet(fam, sub, planes[gk], key[gk]);
            }
            return skipped;
        }

        /// <summary>
        /// Tries all loops of the set as one void extrusion (the false flag). On failure it halves
        /// the set recursively, and a single outline gets one more try on its own sketch plane. For
        /// example, a failing set of 5 becomes 2 + 3. It returns the count of outlines still uncut.
        /// </summary>
        static int VoidSet(Document fam, List<VoidItem> set, SketchPlane sp, double depth)
        {
            if (set.Count == 0) return 0;
            try
            {
                CurveArrArray all = new CurveArrArray();
                foreach (VoidItem it in set) foreach (CurveArray l in it.Loops) all.Append(l);
                if (fam.FamilyCreate.NewExtrusion(false, all, sp, depth) != null) return 0;
            }
            catch { }
            if (set.Count == 1)
            {
                // a single void retries on a sketch plane of its own
                try
                {
                    // The retry plane uses the outline's own normal and first point instead of the
                    // shared group plane.
                    SketchPlane own = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(set[0].Normal, set[0].Origin));
                    CurveArrArray all = new CurveArrArray();
                    foreach (CurveArray l in set[0].Loops) all.Append(l);
                    if (fam.FamilyCreate.NewExtrusion(false, all, own, depth) != null) return 0;
                }
                catch { }
                return 1;
            }
            int mid = set.Count / 2;
            return VoidSet(fam, set.GetRange(0, mid), sp, depth) + VoidSet(fam, set.GetRange(mid, set.Count - mid), sp, depth);
        }

        // Unions solids whose boxes do not touch into batches of up to 'batch' members.
        public static List<Solid> Merge(List<Solid> solids, int batch)
        {
            // First-fit batching. Each solid is unioned into the first batch under the size limit
            // whose boxes it does not touch, and a failed union starts a new batch. The first
            // solid of each batch is changed in place by every union into it.
            List<Solid> outList = new List<Solid>();
            BooleanOperationsType union = RevitEnums.Union;
            List<Solid> cur = new List<Solid>();
            List<List<double[]>> curSpans = new List<List<double[]>>();
            List<int> curCount = new List<int>();
            int done = 0;
            foreach (Solid s in solids)
            {
                done++;
                if (s == null) continue;
                if (done % 50 == 0) Busy.Step("Assembling geometry  " + done + " / " + solids.Count);
                double[] b = Box(s);
                int ok = -1;
                if (b != null)
                    for (int i = 0; i < cur.Count && ok < 0; i++)
                    {
                        // A batch full at batch members is skipped.
                        if (curCount[i] >= batch) continue;
                        bool pierces = false;
                        foreach (double[] c in curSpans[i]) if (Touch(b, c)) { pierces = true; break; }
                        if (!pierces) ok = i;
                    }
                if (ok >= 0)
                {
                    try
                    {
                        BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(cur[ok], s, union);
                        curSpans[ok].Add(b);
                        curCount[ok]++;
                        // Only a successful union skips the fall-through, which would start a new
                        // batch with s.
                        continue;
                    }
                    catch { }
                }
                cur.Add(s);
                curSpans.Add(new List<double[]> { b ?? new double[6] });
                curCount.Add(1);
                // A solid without a box gets a placeholder span and is marked full, so nothing
                // joins it.
                if (b == null) curCount[curCount.Count - 1] = batch;  // unknown bounds: keep alone
            }
            outList.AddRange(cur);
            return outList;
        }

        /// Combines extrusion pieces of the same direction, plane and depth into shared
        /// extrusions; heavy profiles pass through, and what cannot be combined is
        /// merged (or kept) as before.
        public static List<Solid> Combine(List<Solid> solids, bool merge)
        {
            // Sorts solids by what they are. Solids without a spec go to rest, and heavy profiles
            // pass through unchanged. The others are bucketed by direction, plane offset and
            // depth, rounded more coarsely than NativeKey. For example, z offsets 3.0004 and
            // 2.9998 both round to 3 and share a bucket.
            List<Solid> outList = new List<Solid>();
            List<Solid> rest = new List<Solid>();
            Dictionary<string, List<KeyValuePair<Solid, ExtrusionSpec>>> buckets
                = new Dictionary<string, List<KeyValuePair<Solid, ExtrusionSpec>>>();
            foreach (Solid s in solids)
            {
                ExtrusionSpec sp = SpecOf(s);
                if (s == null) continue;
                if (sp == null || sp.Loops.Count == 0 || sp.Loops[0].Count == 0 || sp.Dir == null) { rest.Add(s); continue; }
                if (Heavy(sp)) { outList.Add(s); continue; }
                XYZ n = sp.Dir.Normalize();
                XYZ o = sp.Loops[0][0].GetEndPoint(0);
                string key = Math.Round(n.X, 4) + "," + Math.Round(n.Y, 4) + "," + Math.Round(n.Z, 4) + "|" + Math.Round(n.DotProduct(o), 3) + "|" + Math.Round(sp.Depth, 4);
                List<KeyValuePair<Solid, ExtrusionSpec>> bucket;
                if (!buckets.TryGetValue(key, out bucket)) buckets[key] = bucket = new List<KeyValuePair<Solid, ExtrusionSpec>>();
                bucket.Add(new KeyValuePair<Solid, ExtrusionSpec>(s, sp));
            }

            int seen = 0, all = solids.Count;
            foreach (List<KeyValuePair<Solid, ExtrusionSpec>> bucket in buckets.Values)
            {
                // A bucket of one has nothing to combine with, so its piece goes to rest.
                if (bucket.Count == 1) { rest.Add(bucket[0].Key); continue; }
                // chunks of non-touching pieces within the piece, loop and curve limits
                List<List<KeyValuePair<Solid, ExtrusionSpec>>> chunks = new List<List<KeyValuePair<Solid, ExtrusionSpec>>>();
                List<List<double[]>> spans = new List<List<double[]>>();
                List<int> loopN = new List<int>(), curveN = new List<int>();
                foreach (KeyValuePair<Solid, ExtrusionSpec> kv in bucket)
                {
                    double[] b = Box(kv.Key);
                    // A piece without a box cannot be checked for contact, so it goes to rest.
                    if (b == null) { rest.Add(kv.Key); continue; }
                    int loops = kv.Value.Loops.Count, curves = Curves(kv.Value);
                    int ok = -1;
                    for (int i = 0; i < chunks.Count && ok < 0; i++)
                    {
                        // Chunk limits are checked before contact. For example, a chunk holding
                        // 390 loops cannot take a 12-loop piece, because 402 exceeds ChunkLoops.
                        if (chunks[i].Count >= ChunkPieces || loopN[i] + loops > ChunkLoops || curveN[i] + curves > ChunkCurves) continue;
                        bool pierces = false;
                        foreach (double[] c in spans[i]) if (Touch(b, c)) { pierces = true; break; }
                        if (!pierces) ok = i;
                    }
                    if (ok < 0)
                    {
                        chunks.Add(new List<KeyValuePair<Solid, ExtrusionSpec>>());
                        spans.Add(new List<double[]>());
                        loopN.Add(0); curveN.Add(0);
                        ok = chunks.Count - 1;
                    }
                    chunks[ok].Add(kv);
                    spans[ok].Add(b);
                    loopN[ok] += loops;
                    curveN[ok] += curves;
                }
                foreach (List<KeyValuePair<Solid, ExtrusionSpec>> ch in chunks)
                {
                    seen += ch.Count; Busy.Step("Assembling the pieces  " + seen + " / " + all);
                    CombineChunk(ch, outList, rest);
                }
            }
            if (rest.Count > 0)
                outList.AddRange(merge ? Merge(rest, 60) : rest);
            return outList;
        }

        // One extrusion for a chunk of same-plane, same-depth pieces; a chunk that will
        // not extrude is halved until single pieces go to 'other'.
        static void CombineChunk(List<KeyValuePair<Solid, ExtrusionSpec>> ch, List<Solid> outList, List<Solid> other)
        {
            // A single piece is not extruded again; it goes back as it is.
            if (ch.Count == 1) { other.Add(ch[0].Key); return; }
            try
            {
                List<CurveLoop> loops = new List<CurveLoop>();
                foreach (KeyValuePair<Solid, ExtrusionSpec> kv in ch)
                    foreach (List<Curve> lp in kv.Value.Loops)
                    {
                        CurveLoop cl = new CurveLoop();
                        foreach (Curve c in lp) cl.Append(c);
                        loops.Add(cl);
                    }
                // The combined solid is made directly rather than through Extrude, so it carries
                // no spec and later steps treat it as ordinary geometry.
                Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(loops, ch[0].Value.Dir, ch[0].Value.Depth);
                // An empty or null result falls through to halving, just like an exception.
                if (s != null && s.Volume > 1e-9) { outList.Add(s); return; }
            }
            catch { }
            int half = ch.Count / 2;
            CombineChunk(ch.GetRange(0, half), outList, other);
            CombineChunk(ch.GetRange(half, ch.Count - half), outList, other);
        }

        // Unions pieces whose boxes do not touch into groups of at most PackSize, so
        // fewer forms are made.
        internal static List<Solid> PackDisjoint(List<Solid> pieces)
        {
            // Groups pieces by contact and then unions each group. Pieces without a box pass
            // straight to the output.
            Stopwatch sw = Stopwatch.StartNew();
            List<Solid> outList = new List<Solid>();
            List<List<Solid>> groups = new List<List<Solid>>();
            List<List<double[]>> spans = new List<List<double[]>>();
            foreach (Solid p in pieces)
            {
                if (p == null) continue;
                double[] b = Box(p);
                if (b == null) { outList.Add(p); continue; }
                int ok = -1;
                // Only the last NativeChunk (40) groups are searched, newest first, to bound the
                // work. For example, with 100 groups only indices 99 down to 60 are tried.
                for (int i = groups.Count - 1; i >= 0 && ok < 0; i--)
                {
                    if (i < groups.Count - NativeChunk && ok < 0) break;   // recent groups only
                    if (groups[i].Count >= PackSize) continue;
                    bool pierces = false;
                    foreach (double[] c in spans[i]) if (Touch(b, c)) { pierces = true; break; }
                    if (!pierces) ok = i;
                }
                if (ok < 0) { groups.Add(new List<Solid>()); spans.Add(new List<double[]>()); ok = groups.Count - 1; }
                groups[ok].Add(p);
                spans[ok].Add(b);
            }
            int grouped = 0;
            foreach (List<Solid> g in groups)
            {
                grouped += g.Count;
                // Singletons pass through unchanged; larger groups are unioned pairwise by
                // UnionTree.
                if (g.Count == 1) outList.Add(g[0]);
                else { Busy.Step("Packing the pieces  " + grouped + " / " + pieces.Count); outList.AddRange(UnionTree(g)); }
            }
            Log.Write("packed " + pieces.Count + " pieces into " + outList.Count + " forms in " + sw.ElapsedMilliseconds + " ms");
            return outList;
        }

        // World-space box of a solid as {minX, minY, minZ, maxX, maxY, maxZ}, or null.
        static double[] Box(Solid s)
        {
            // The bounding box's eight corners are transformed to world space, and their min and
            // max become the box. Null means no box, or an error reading it.
            try
            {
                BoundingBoxXYZ bb = s.GetBoundingBox();
                if (bb == null) return null;
                Transform t = bb.Transform;
                double[] r = new double[] { double.MaxValue, double.MaxValue, double.MaxValue,
                                            double.MinValue, double.MinValue, double.MinValue };
                foreach (double x in new double[] { bb.Min.X, bb.Max.X })
                    foreach (double y in new double[] { bb.Min.Y, bb.Max.Y })
                        foreach (double z in new double[] { bb.Min.Z, bb.Max.Z })
                        {
                            XYZ p = new XYZ(x, y, z);
                            if (t != null) p = t.OfPoint(p);
                            r[0] = Math.Min(r[0], p.X); r[1] = Math.Min(r[1], p.Y); r[2] = Math.Min(r[2], p.Z);
                            r[3] = Math.Max(r[3], p.X); r[4] = Math.Max(r[4], p.Y); r[5] = Math.Max(r[5], p.Z);
                        }
                return r;
            }
            catch { return null; }
        }

        // Boxes that overlap or come within 0.02 ft of each other.
        static bool Touch(double[] a, double[] b)
        {
            // Overlap on all three axes, with 0.02 ft of slack. For example, a box ending at x =
            // 1.0 touches one starting at 1.015 but not one starting at 1.03.
            return a[0] <= b[3] + 0.02 && b[0] <= a[3] + 0.02
                && a[1] <= b[4] + 0.02 && b[1] <= a[4] + 0.02
                && a[2] <= b[5] + 0.02 && b[2] <= a[5] + 0.02;
        }

        // A selection can come out with repeated points; Line.CreateBound then throws on
        // zero-length pieces, so near-duplicate points are dropped.
        public static List<XYZ> Clean(List<XYZ> pts)
        {
            // Drops each point within 0.006 ft of the last kept point, then trailing points within
            // 0.006 ft of the first. For example, [p, p, q, r, p] becomes [p, q, r]. Fewer than
            // three points left throws "degenerate".
            List<XYZ> clean = new List<XYZ>();
            foreach (XYZ p in pts)
                if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) > 0.006) clean.Add(p);
            while (clean.Count > 3 && clean[clean.Count - 1].DistanceTo(clean[0]) <= 0.006)
                clean.RemoveAt(clean.Count - 1);
            if (clean.Count < 3) throw new InvalidOperationException("degenerate");
            return clean;
        }

        // A closed line loop, turned counter-clockwise (or clockwise) about the normal.
        public static CurveLoop Loop(List<XYZ> pts, XYZ normal, bool ccw)
        {
            // Sums the loop's normal edge by edge (Newell's method) and reverses the points when
            // its sign against the given normal disagrees with ccw. For example, the unit square
            // (0,0,0), (1,0,0), (1,1,0), (0,1,0) gives nz = 2, so with normal +Z and ccw true it
            // stays as given.
            List<XYZ> clean = Clean(pts);
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < clean.Count; i++)
            {
                XYZ p = clean[i];
                XYZ q = clean[(i + 1) % clean.Count];
                nx += (p.Y - q.Y) * (p.Z + q.Z);
                ny += (p.Z - q.Z) * (p.X + q.X);
                nz += (p.X - q.X) * (p.Y + q.Y);
            }
            if ((nx * normal.X + ny * normal.Y + nz * normal.Z > 0) != ccw) clean.Reverse();
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < clean.Count; i++) loop.Append(Line.CreateBound(clean[i], clean[(i + 1) % clean.Count]));
            return loop;
        }

        // A rectangular beam from a to b, w wide and d deep, its depth along upHint.
        public static Solid Beam(XYZ a, XYZ b, XYZ upHint, double w, double d)
        {
            // Beams shorter than 0.01 ft return null. The up vector is the hint with its component
            // along the beam removed. A hint parallel to the beam falls back to Z, or to X for
            // near-vertical beams. The rectangle is centred on a and extruded through Extrude, so
            // the beam carries a spec and can become an editable extrusion.
            XYZ dir = b.Subtract(a);
            double len = dir.GetLength();
            if (len < 0.01) return null;
            dir = dir.Normalize();
            XYZ up = upHint.Subtract(dir.Multiply(upHint.DotProduct(dir)));
            if (up.GetLength() < 1e-6) up = Math.Abs(dir.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            up = up.Subtract(dir.Multiply(up.DotProduct(dir))).Normalize();
            XYZ side = dir.CrossProduct(up).Normalize();
            List<XYZ> pts = new List<XYZ>
            {
                a.Add(side.Multiply(-w / 2)).Add(up.Multiply(-d / 2)),
                a.Add(side.Multiply(w / 2)).Add(up.Multiply(-d / 2)),
                a.Add(side.Multiply(w / 2)).Add(up.Multiply(d / 2)),
                a.Add(side.Multiply(-w / 2)).Add(up.Multiply(d / 2))
            };
            return Extrude(new List<CurveLoop> { Loop(pts, dir, true) }, dir, len);
        }

        // Activates the first type of each family, with one regenerate for all of them.
        public static void ActivateAll(Document doc, List<Family> families)
        {
            // Only the first resolvable type of each family is activated, and a single regenerate
            // covers them all. Families that throw are skipped.
            bool changed = false;
            Stopwatch sw = Stopwatch.StartNew();
            foreach (Family f in families)
            {
                try
                {
                    foreach (ElementId id in f.GetFamilySymbolIds())
                    {
                        FamilySymbol type = doc.GetElement(id) as FamilySymbol;
                        if (type == null) continue;
                        if (!type.IsActive) { type.Activate(); changed = true; }
                        break;
                    }
                }
                catch { }
            }
            if (changed)
            {
                doc.Regenerate();
                Log.Write("types ready for " + families.Count + " families in " + sw.ElapsedMilliseconds + " ms");
            }
        }

        // Extrusion specs attached to the solids made by Extrude.
        static readonly ConditionalWeakTable<Solid, ExtrusionSpec> specs =
            new ConditionalWeakTable<Solid, ExtrusionSpec>();

        // Drop a solid from the spec table, e.g. once a boolean has changed it.
        internal static void Unspec(Solid s) { if (s != null) specs.Remove(s); }

        // Editable extrusions only while the total curve count stays modest.
        static bool NativeAllowed(bool wanted, List<Slot> slots)
        {
            // Counts curves over every spec piece in all slots and refuses as soon as the total
            // passes 1500.
            if (!wanted) return false;
            int groups = 0;
            foreach (Slot s in slots)
                foreach (Solid sol in s.Solids)
                {
                    var sp = SpecOf(sol);
                    if (sp != null) { foreach (List<Curve> lp in sp.Loops) groups += lp.Count; if (groups > 1500) return false; }
                }
            return true;
        }

        /// <summary>
        /// Unions a group in pairwise rounds. For example, 5 solids become 3, then 2, then 1. The
        /// inputs are cloned first so the callers' solids are not changed. A solid that cannot be
        /// cloned, or that fails to union, is returned separately, so the result may hold several
        /// solids.
        /// </summary>
        static List<Solid> UnionTree(List<Solid> group)
        {
            List<Solid> done = new List<Solid>();
            List<Solid> cur = new List<Solid>();
            foreach (Solid g in group)
            {
                if (g == null) continue;
                try { cur.Add(SolidUtils.Clone(g)); }
                catch { done.Add(g); }   // keep as is when a clone is refused
            }
            while (cur.Count > 1)
            {
                List<Solid> nxt = new List<Solid>((cur.Count + 1) / 2);
                for (int i = 0; i < cur.Count; i += 2)
                {
                    if (i + 1 >= cur.Count) { nxt.Add(cur[i]); break; }
                    Solid a = cur[i], b = cur[i + 1];
                    try
                    {
                        BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(a, b, RevitEnums.Union);
                        nxt.Add(a);
                    }
                    catch { nxt.Add(a); done.Add(b); }
                }
                cur = nxt;
            }
            done.AddRange(cur);
            return done;
        }

        /// <summary>
        /// One void outline ready to cut: its world box for contact checks, its plane normal and
        /// first point for its own sketch plane, and its outer and hole loops.
        /// </summary>
        class VoidItem
        {
            public double[] Box;
            public XYZ Normal, Origin;
            public List<CurveArray> Loops = new List<CurveArray>();
        }
    }
}
