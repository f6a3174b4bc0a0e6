using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>One rule-built object (seat, table, tower…): a list of parts, each built as a solid and grouped
    ///  by material into one family.</summary>
    public static class ObjectService
    {
        public const string KindModel = "Model";
        /// <summary>
        /// Metres to feet (1 / 0.3048), because spec sizes are metres and Revit works in feet.
        /// Example: a 2.5 m part height becomes about 8.2 ft.
        /// </summary>
        private const double Ft = 3.280839895013123;

        /// <summary>Builds the family (one slot per distinct part material) and places one instance of it at the
        ///  origin. A material hint is matched by name against <paramref name="mats"/> first, then looked up in the
        ///  catalog.</summary>
        public static FamilyInstance Build(Document doc, ModelSpec spec, XYZ basePt, List<MaterialInfo> mats)
        {
            var slots = new Dictionary<string, FamilyKit.Slot>();      // one per distinct material across the parts
            foreach (var p in spec.Parts)                              // order: first part decides
            {
                // Parts with no material share the "Main" slot.
                string key = string.IsNullOrEmpty(p.Material) ? "Main" : p.Material;
                FamilyKit.Slot slot;
                // The hint is looked up only when a key is first seen. Later parts with the same
                // key reuse that slot.
                if (!slots.TryGetValue(key, out slot))
                {
                    string hint;
                    // A key without a hint leaves hint null, so the slot gets no material.
                    spec.MaterialHints.TryGetValue(key, out hint);
                    MaterialInfo mi = null;
                    if (!string.IsNullOrEmpty(hint))
                    {
                        // The name match ignores case and the first match wins. The catalog is
                        // consulted only when nothing matches or mats is null.
                        if (mats != null) foreach (var m in mats) if (string.Equals(m.Name, hint, StringComparison.OrdinalIgnoreCase)) { mi = m; break; }
                        if (mi == null) mi = MaterialCatalog.FindPelvatra(hint);
                    }
                    slot = slots[key] = new FamilyKit.Slot("Material - " + key, mi);
                }
                // A part that throws or returns null is skipped without stopping the build. Its
                // slot is already registered, so a material can end up with no solids.
                try { Solid s = Part(p, basePt); if (s != null) slot.Solids.Add(s); } catch { }
            }
            int nBad;
            Family fam = FamilyKit.Build(doc, false, "Pelvatra Object - " + FamilyKit.Sanitize(spec.Name) + " - " + FamilyKit.Stamp(),
                new List<FamilyKit.Slot>(slots.Values), null, out nBad);
            // The family is built before this transaction. Only placement and the settings record
            // run inside it, so they commit or roll back together.
            var tx = new Transaction(doc, "Pelvatra - place object");
            // If placing or saving throws, disposing the started, uncommitted transaction rolls it
            // back.
            try
            {
                Quiet.Apply(tx); tx.Start();
                FamilyInstance fi = FamilyKit.PlaceAtOrigin(doc, fam);
                SettingsStore.Save(fi, new PelvatraRecord { Kind = KindModel, Settings = spec.Name });
                tx.Commit();
                return fi;
            }
            finally { tx.Dispose(); }
        }

        /// <summary>Makes one part's geometry: a cylinder or cone along the part's <c>Axis</c>, a sphere, an
        ///  <c>extrusion</c> of the 2-D <c>Profile</c> on its <c>Plane</c>, or by default a box centred on the part
        ///  origin. An extrusion with fewer than 3 profile points returns null.</summary>
        public static Solid Part(PartSpec p, XYZ b)
        {
            // Part offsets are metres and are converted here, while b is already in feet.
            XYZ org = b.Add(new XYZ(p.X * Ft, p.Y * Ft, p.Z * Ft));
            P3 ex, ey, ez; ModelSpec.Axes(p, out ex, out ey, out ez);
            XYZ xd = new XYZ(ex.X, ex.Y, ex.Z), yd = new XYZ(ey.X, ey.Y, ey.Z), nd = new XYZ(ez.X, ez.Y, ez.Z);
            string type = p.Type;

            if (type == "cylinder" || type == "cone")
            {
                // the part's length runs along the chosen axis — z by default, x/y when the spec says so
                XYZ along = (p.Axis == "x") ? xd : ((p.Axis == "y") ? yd : nd);
                XYZ side = (p.Axis == "x" || p.Axis == "y") ? nd : xd;                  // the in-plane axis the radius is measured along
                // rd is perpendicular to both and completes the frame used for the circle and the
                // revolve.
                XYZ rd = along.CrossProduct(side).Normalize();
                // The radius is clamped to at least 2 mm and the height below to 5 mm, so the
                // solid never collapses.
                double r1 = Math.Max(0.002, p.Radius) * Ft;
                double r2 = 0;
                if (type == "cone") r2 = Math.Max(0, p.Radius2) * Ft;
                else r2 = p.Radius * Ft;
                double hh = Math.Max(0.005, p.H) * Ft;
                if (type == "cylinder")
                {
                    // a full circle of two half arcs, extruded along the axis
                    CurveLoop lp = new CurveLoop();
                    // The circle is made of two half arcs so each curve in the loop is bounded and
                    // open.
                    lp.Append(Arc.Create(org, r1, 0, Math.PI, side, rd));
                    lp.Append(Arc.Create(org, r1, Math.PI, 2 * Math.PI, side, rd));
                    return FamilyKit.Extrude(new List<CurveLoop> { lp }, along, hh);
                }
                // The profile lies in the side/along plane: axis base, base rim at r1, top rim at
                // r2, axis top. Example: r1 = 0.3 m and r2 = 0.1 m give a trapezoid that revolves
                // into a truncated cone.
                var pts = new List<XYZ> { org, org.Add(side.Multiply(r1)), org.Add(along.Multiply(hh)).Add(side.Multiply(Math.Max(r2, 0))), org.Add(along.Multiply(hh)) };
                // Below 2 mm the top rim point would sit almost on the axis, leaving a near-zero
                // edge.
                if (r2 < 0.002) pts.RemoveAt(2);                                        // pointed cone: the profile becomes a triangle
                // CreateRevolvedGeometry turns about the frame's Z axis, here along. The profile
                // lies in the frame's XZ plane (side, along).
                var frame = new Frame(org, side, rd, along);
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { FamilyKit.Loop(pts, rd, true) }, 0, 2 * Math.PI);
            }
            if (type == "sphere")
            {
                double rs = Math.Max(0.005, p.Radius) * Ft;
                var lp = new CurveLoop();                                               // half-disc: a 3-point arc closed by the diameter
                XYZ n1 = org.Add(nd.Multiply(rs)), n2 = org.Add(nd.Multiply(-rs));
                lp.Append(Arc.Create(n1, n2, org.Add(xd.Multiply(rs))));
                lp.Append(Line.CreateBound(n2, n1));
                return GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(org, xd, yd, nd), new List<CurveLoop> { lp }, 0, 2 * Math.PI);
            }
            if (type == "extrusion")
            {
                // hand-drawn profile: (u,v) coordinates on the chosen plane, extruded across the remaining dimension
                if (p.Profile == null || p.Profile.Count < 3) return null;
                var pts = new List<XYZ>();
                double w = p.W, d = p.D;
                if (p.Plane == "xz")        // spans x and z, centred on the depth p.D
                {
                    // Each point is shifted back by half the depth so the extrusion along y is
                    // centred on the part origin.
                    foreach (var q in p.Profile) pts.Add(org.Add(xd.Multiply(q[0] * Ft)).Add(nd.Multiply(q[1] * Ft)).Subtract(yd.Multiply(d / 2 * Ft)));
                    return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, yd, true) }, yd, Math.Max(0.005, d) * Ft);
                }
                if (p.Plane == "yz")        // spans y and z, centred on the width p.W
                {
                    foreach (var q in p.Profile) pts.Add(org.Add(yd.Multiply(q[0] * Ft)).Add(nd.Multiply(q[1] * Ft)).Subtract(xd.Multiply(w / 2 * Ft)));
                    return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, xd, true) }, xd, Math.Max(0.005, w) * Ft);
                }
                // On the default xy plane the profile is extruded upward from the origin, not
                // centred as the box is.
                foreach (var q in p.Profile) pts.Add(org.Add(xd.Multiply(q[0] * Ft)).Add(yd.Multiply(q[1] * Ft)));
                return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(pts, nd, true) }, nd, Math.Max(0.005, p.H) * Ft);
            }
            // default: a box centred on the part origin, extruded along the normal
            double hw = Math.Max(0.002, p.W) * Ft / 2, hd = Math.Max(0.002, p.D) * Ft / 2, H = Math.Max(0.002, p.H) * Ft;
            // Starting half the height below the origin centres the box on it along the normal.
            // With H = 1 m the base sits 0.5 m down.
            XYZ bottom = org.Add(nd.Multiply(-H / 2));
            var box = new List<XYZ>
            {
                bottom.Add(xd.Multiply(-hw)).Add(yd.Multiply(-hd)),
                bottom.Add(xd.Multiply(hw)).Add(yd.Multiply(-hd)),
                bottom.Add(xd.Multiply(hw)).Add(yd.Multiply(hd)),
                bottom.Add(xd.Multiply(-hw)).Add(yd.Multiply(hd))
            };
            return FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(box, nd, true) }, nd, H);
        }
    }
}
