using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core {
    /// Small compatibility helpers so the one binary runs on Revit 2021 and later.
    public static class RevitCompat {
        /// MassInstanceUtils is looked up through reflection so releases without it still load.
        public static bool AddMassFloor(Document doc, ElementId massId, ElementId levelId) {
            try {
                // Looked up by name so a release without the class returns false instead of
                // failing to load.
                Type t = typeof(Element).Assembly.GetType("Autodesk.Revit.DB.MassInstanceUtils");
                if (t == null) return false;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public)) {
                    if (m.Name != "AddMassLevelData") continue;
                    // Only the three-argument overload (document, mass, level) is invoked, and
                    // only the first one found.
                    if (m.GetParameters().Length != 3) continue;
                    m.Invoke(null, new object[] { doc, massId, levelId });
                    return true;
                }
            } catch (Exception ex) { Log.Write("mass floor: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message)); }
            return false;
        }

        /// Revit 2024 took ElementId to a 64-bit payload; older releases still want an Int32.
        public static ElementId Id(long v) {
            Type t = typeof(ElementId);
            // The 64-bit constructor is preferred where it exists; the Int32 one is the fallback.
            ConstructorInfo c64 = t.GetConstructor(new Type[] { typeof(long) });
            if (c64 != null) return (ElementId)c64.Invoke(new object[] { v });
            ConstructorInfo c32 = t.GetConstructor(new Type[] { typeof(int) });
            // v must fit in an Int32 on these releases, because the cast does not check the range.
            return (ElementId)c32.Invoke(new object[] { (int)v });
        }

        /// Compare two ids even though the property that reads them was renamed (Value / IntegerValue).
        public static bool Same(ElementId a, ElementId b) {
            // Two nulls count as the same; a null and a non-null id never do.
            if (a == null || b == null) return a == b;
            return Value(a) == Value(b);
        }

        /// <summary>
        /// Accepts every id except -1, including negative ones; IsValid accepts only ids above
        /// zero.
        /// </summary>
        public static bool Real(ElementId id) { return id != null && Value(id) != -1L; }

        public static long Value(ElementId id) {
            if (id == null) return -1L;
            // Value is tried first so the full 64-bit number is read wherever that property
            // exists.
            PropertyInfo pi = typeof(ElementId).GetProperty("Value");
            if (pi != null) return Convert.ToInt64(pi.GetValue(id, null));
            pi = typeof(ElementId).GetProperty("IntegerValue");
            // With neither property present the result is -1, the same as a null id.
            if (pi == null) return -1L;
            return Convert.ToInt64(pi.GetValue(id, null));
        }

        public static bool IsValid(ElementId id) { return id != null && Value(id) > 0L; }

        /// Creating a level at the exact model height can leave its project elevation slightly off.
        /// Read what Revit recorded, regenerate, and put the level back on the number.
        public static Level CreateLevelAt(Document doc, double modelZ) {
            Level lvl = Level.Create(doc, modelZ);
            try {
                // Without a regenerate, ProjectElevation may not yet reflect the new level.
                // Example: modelZ 10.0 read back as 9.9999 gives a drift of 0.0001, added to
                // Elevation.
                doc.Regenerate();
                double drift = modelZ - lvl.ProjectElevation;
                if (Math.Abs(drift) > 1e-6) lvl.Elevation = lvl.Elevation + drift;
                // If regeneration or the correction throws, the level is still returned, just
                // uncorrected.
                return lvl;
            } catch { return lvl; }
        }

        /// Newer releases offer Floor.Create with a floor type and a level; older releases go through
        /// NewFloor with a floor type, a level and a structural flag.
        public static Element CreateFloor(Document doc, List<CurveLoop> loops, ElementId floorTypeId, ElementId levelId, Level level) {
            MethodInfo modern = typeof(Floor).GetMethod("Create", new Type[] { typeof(Document), typeof(IList<CurveLoop>), typeof(ElementId), typeof(ElementId) });
            // This path takes all loops at once, so inner rings become holes without CutHoles.
            if (modern != null) return (Element)modern.Invoke(null, new object[] { doc, loops, floorTypeId, levelId });

            object creator = doc.Create;
            // NewFloor takes the outer ring (the first loop) as one CurveArray.
            // Inner rings are cut afterwards as openings.
            CurveArray ring = new CurveArray();
            // loops must hold at least one loop; an empty list throws here.
            foreach (Curve c in loops[0]) ring.Append(c);
            Element fl;
            // The old call takes the floor type element, not its id.
            Element type = doc.GetElement(floorTypeId);
            foreach (MethodInfo m in creator.GetType().GetMethods()) {
                if (m.Name != "NewFloor") continue;
                ParameterInfo[] pis = m.GetParameters();
                // The overload is matched by shape: four parameters, a CurveArray first and a
                // Level third; the last argument passes false for the structural flag.
                if (pis.Length != 4) continue;
                if (pis[0].ParameterType != typeof(CurveArray)) continue;
                if (pis[2].ParameterType != typeof(Level)) continue;
                fl = (Element)m.Invoke(creator, new object[] { ring, type, level, false });
                CutHoles(doc, fl, loops);
                return fl;
            }
            throw new InvalidOperationException("This Revit version cannot create floors from the API.");
        }

        /// Cuts the inner rings (every loop after the first) as openings through NewOpening.
        public static void CutHoles(Document doc, Element floor, IList<CurveLoop> loops) {
            // Fewer than two loops means there is no inner ring to cut.
            if (floor == null || loops == null || loops.Count < 2) return;
            // Regenerate so the new floor has geometry before openings are cut into it; a failure
            // here is ignored and cutting is still tried.
            try { doc.Regenerate(); } catch { }
            object creator = doc.Create;
            MethodInfo opening = null;
            foreach (MethodInfo m in creator.GetType().GetMethods()) {
                if (m.Name != "NewOpening") continue;
                ParameterInfo[] pis = m.GetParameters();
                if (pis.Length != 3) continue;
                if (pis[0].ParameterType != typeof(Element)) continue;
                if (pis[1].ParameterType != typeof(CurveArray)) continue;
                if (pis[2].ParameterType != typeof(bool)) continue;
                opening = m;
                break;
            }
            // With no (Element, CurveArray, bool) overload the floor stays without openings.
            if (opening == null) return;
            for (int h = 1; h < loops.Count; h++) {
                // Each hole has its own try, so one failed opening is logged and the rest are
                // still cut.
                try {
                    CurveArray ca = new CurveArray();
                    foreach (Curve c in loops[h]) ca.Append(c);
                    opening.Invoke(creator, new object[] { floor, ca, true });
                } catch (Exception ex) {
                    Log.Write("floor opening (Revit 2021): " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
            }
        }
    }
}
