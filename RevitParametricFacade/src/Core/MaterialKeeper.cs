using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // What the existing material parameters already carry - so the pickers show the
    // material on the element instead of defaulting back to "By Category".
    public static class MaterialKeeper
    {
        // The name of the material in the parameter on the instance's type or the instance;
        // null when the slot is empty or holds no named material.
        public static string Current(FamilyInstance inst, string param)
        {
            if (inst == null || !inst.IsValidObject) return null;
            try
            {
                Document doc = inst.Document;
                // The type is read before the instance, so a named material on the type wins.
                foreach (Element holder in new Element[] { inst.Symbol, inst })
                {
                    if (holder == null) continue;
                    Parameter p = holder.LookupParameter(param);
                    if (p == null || !p.HasValue) continue;
                    ElementId id = p.AsElementId();
                    // An invalid id means an empty material slot, and the instance is tried next.
                    if (id == null || id.Equals(ElementId.InvalidElementId)) continue;
                    Material mat = doc.GetElement(id) as Material;
                    if (mat != null && !string.IsNullOrEmpty(mat.Name)) return mat.Name;
                }
            }
            catch {}
            return null;
        }

        // The current material, or the fallback when there is none.
        public static string Keep(FamilyInstance inst, string param, string fallback)
        {
            string cur = Current(inst, param);
            // An empty name also falls back.
            return string.IsNullOrEmpty(cur) ? fallback : cur;
        }

        // Copies the glass and facade materials of the existing facade elements of this spec
        // into the parameters.
        public static void Facade(Document doc, string spec, FacadeParameters p)
        {
            if (p == null) return;
            try
            {
                // Every matching element writes into p, so the last one with a material wins.
                foreach (KeyValuePair<FamilyInstance, PelvatraRecord> kv in FacadeService.Items(doc))
                {
                    // Only elements whose WallId equals spec are read.
                    if (kv.Value.WallId != spec) continue;
                    if (kv.Value.Kind == "Facade")
                    {
                        string g = Current(kv.Key, "Glass Material");
                        // A null result leaves the parameter's existing value unchanged.
                        if (g != null) p.GlassMaterial = g;
                        string b = Current(kv.Key, "Facade Material");
                        if (b != null) p.Material = b;
                    }
                    else if (kv.Value.Kind == "FacadeGlass")
                    {
                        string g = Current(kv.Key, "Glass Material");
                        if (g != null) p.GlassMaterial = g;
                    }
                }
            }
            catch {}
        }
    }
}
