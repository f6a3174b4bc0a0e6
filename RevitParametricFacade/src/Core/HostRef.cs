using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // What the user points at on the model. A wall identifies with a single unique id. A face
    // of any host (a roof, a floor, a mass) needs the id of its host plus which face it is, and
    // the signature pairs that with the face's size so the drawing regenerates if the host
    // changes.
    //
    // Spec formats
    //   (no prefix)        a wall by unique id, the drawing is centred on the wall
    //   inner|<id>         a wall, its inner face
    //   side|<id>|<layer>  a face of a host, <layer> is Exterior or Interior
    //   top|<id>           the top face of a host (including sloped glazing and roofs)
    //   face|<id>|<faceId>|<nx,ny,nz>   any other planar face, identified by its stable
    //                      reference with the face normal as a way back if that changes
    public static class HostRef
    {
        /// <summary>
        /// A '|' at position 0 does not count, so only a spec with text before its first separator
        /// is treated as a face spec.
        /// </summary>
        public static bool IsFaceSpec(string spec) { return spec != null && spec.IndexOf('|') > 0; }

        public static string HostUid(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return spec;
            string[] p = spec.Split('|');
            // A plain wall spec has no separator, so the whole spec is the unique id; any prefixed
            // spec keeps its id in the second field.
            return p.Length > 1 ? p[1] : spec;
        }

        public static Element HostElement(Document doc, string spec)
        {
            // Any exception from the lookup is reported as a missing host, the same as null.
            try { return doc.GetElement(HostUid(spec)); } catch { return null; }
        }

        // Classifies a face the user picked. A wall gets its inner or outer face, the top face of a
        // floor or roof is its own, and anything else becomes a stable face reference with the
        // face normal behind it.
        public static string FromPickedFace(Document doc, Reference r)
        {
            Element e = doc.GetElement(r);
            if (e == null) return null;
            PlanarFace pf = e.GetGeometryObjectFromReference(r) as PlanarFace;
            Wall w = e as Wall;
            if (w != null && pf != null)
            {
                XYZ pn = pf.FaceNormal;
                XYZ wo = w.Orientation;
                // Only near-vertical faces count as wall sides: a normal with Z of 0.2 qualifies,
                // while 0.5 falls through to the face or top handling below.
                if (Math.Abs(pn.Z) < 0.3)
                {
                    // Only the plan components are compared: a normal on the same side as the
                    // wall's orientation is the exterior face, and anything else, including a dot
                    // of exactly 0, is interior.
                    bool outer = pn.X * wo.X + pn.Y * wo.Y > 0;
                    return "side|" + e.UniqueId + "|" + (outer ? "Exterior" : "Interior");
                }
            }
            // The normal must point almost straight up, with Z above 0.95, and walls are excluded
            // so a wall's top never becomes a top spec.
            if (pf != null && pf.FaceNormal.Z > 0.95 && e is HostObject && !(e is Wall))
                return "top|" + e.UniqueId;
            string stable = "";
            // If conversion fails the stable part stays empty, and Resolve then skips the
            // reference and searches by the stored normal alone.
            try { stable = r.ConvertToStableRepresentation(doc); } catch { }
            XYZ n = pf != null ? pf.FaceNormal : XYZ.BasisZ;
            if (pf == null)
            {
                try
                {
                    Face gf = e.GetGeometryObjectFromReference(r) as Face;
                    if (gf != null)
                    {
                        BoundingBoxUV bb = gf.GetBoundingBox();
                        // A curved face has no single normal, so the normal at the centre of its
                        // UV box stands in for it.
                        n = gf.ComputeNormal(new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2));
                    }
                }
                catch { }
            }
            Transform itr = InstanceTransform(e);
            // The normal is stored in model space, which is the space Resolve compares it in after
            // transforming the resolved face's normal.
            if (itr != null) n = itr.OfVector(n);
            // '|' separates the spec's fields, so any '|' inside the stable reference is swapped
            // for '¦' and restored in Resolve.
            return "face|" + e.UniqueId + "|" + stable.Replace("|", "¦") + "|" + F(n.X) + "," + F(n.Y) + "," + F(n.Z);
        }

        public static string TopOf(Element e)
        {
            // A non-host gets an empty stable part and an upward normal, so Resolve finds its face
            // by searching for the largest upward planar face.
            return (e is HostObject ? "top|" : "face|") + e.UniqueId + (e is HostObject ? "" : "||0,0,1");
        }

        // Direct shapes and families in the mass or generic model category count as masses.
        public static bool IsMassLike(Element e)
        {
            if (e is DirectShape) return true;
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || fi.Category == null) return false;
            try
            {
                long c = RevitCompat.Value(fi.Category.Id);
                return c == (int)RevitEnums.MassCategory || c == (int)RevitEnums.GenericModelCategory;
            }
            catch { return false; }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point from becoming a comma, which would clash with
        /// the comma between components; for example 0.7071067 is written as 0.70711.
        /// </summary>
        static string F(double d) { return Math.Round(d, 5).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        static Transform InstanceTransform(Element e)
        {
            FamilyInstance f = e as FamilyInstance;
            if (f == null) return null;
            try { return f.GetTransform(); } catch { return null; }
        }

        // Resolves a spec back to its face and host, the face by its stable reference so the
        // drawing can be regenerated later when the model changes. If that reference no longer
        // resolves it falls back to looking for a face with the remembered normal.
        public static WallPath Resolve(Document doc, string spec, out Element host, out List<Rect2> openings)
        {
            openings = new List<Rect2>();
            host = HostElement(doc, spec);
            if (host == null) return null;
            // For a plain wall spec there is no separator, so kind is the whole unique id.
            string[] parts = spec.Split('|');
            string kind = parts[0];
            if (!IsFaceSpec(spec) || kind == "inner")
            {
                Wall w = host as Wall;
                if (w == null) return null;
                WallPath ip = WallPath.FromWall(w);
                if (ip == null) return null;
                openings = WallPath.Openings(doc, w, ip);
                // Openings are measured on the path before it is flipped to the inner side.
                if (kind == "inner") ip.FlipSide();
                return ip;
            }

            PlanarFace pf = null;
            Transform tr = null;
            try
            {
                if (kind == "side" && host is Wall)
                {
                    // A missing layer means Exterior; unknown layer text makes Enum.Parse throw,
                    // and the catch below turns that into a null result.
                    string layer = parts.Length > 2 ? parts[2] : "Exterior";
                    pf = Largest(doc, host, HostObjectUtils.GetSideFaces((HostObject)host, (ShellLayerType)Enum.Parse(typeof(ShellLayerType), layer)));
                }
                else if (kind == "top" && host is HostObject)
                {
                    pf = Largest(doc, host, HostObjectUtils.GetTopFaces((HostObject)host));
                }
                else if (kind == "top")
                {
                    // a top face the host has not exposed as a planar one. A clearly larger
                    // upward curved face is developed as a surface instead.
                    pf = SearchFace(host, XYZ.BasisZ, out tr);
                    Face up = SearchUpCurved(host);
                    // The curved face wins only when it is more than 15% larger, so a planar face
                    // of 100 loses only to a curved one above 115.
                    if (up != null && (pf == null || up.Area > pf.Area * 1.15))
                    {
                        WallPath sp = null;
                        try { sp = SurfaceCached(host, "top", up, null, Thickness(host, XYZ.BasisZ)); }
                        catch (Exception ex) { Log.Write("surface roof: " + ex.Message); }
                        if (sp != null) return sp;
                    }
                }
                else if (kind == "face")
                {
                    XYZ want = ParseNormal(parts.Length > 3 ? parts[3] : "0,0,1");
                    tr = InstanceTransform(host);
                    Face curved = null;
                    if (parts.Length > 2 && parts[2].Length > 0)
                    {
                        try
                        {
                            // Undo the '¦' substitution made when the spec was written.
                            Reference r = Reference.ParseFromStableRepresentation(doc, parts[2].Replace("¦", "|"));
                            GeometryObject go = host.GetGeometryObjectFromReference(r);
                            pf = go as PlanarFace;
                            if (pf == null) curved = go as Face;
                        }
                        catch { pf = null; }
                    }
                    if (pf == null && curved != null)
                    {
                        WallPath sp = null;
                        try { sp = SurfaceCached(host, parts[2], curved, tr, Thickness(host, want)); }
                        catch (Exception ex) { Log.Write("surface host: " + ex.Message); }
                        // If developing the surface throws or yields nothing, the simpler
                        // curved-face path is tried.
                        if (sp == null) sp = WallPath.FromCurvedFace(curved, tr, Thickness(host, want));
                        if (sp != null) return sp;
                    }
                    if (pf != null)
                    {
                        XYZ got = tr != null ? tr.OfVector(pf.FaceNormal) : pf.FaceNormal;
                        // A referenced face that has turned more than about 26 degrees from the
                        // remembered normal is dropped, and the search by normal takes over.
                        if (got.DotProduct(want) < 0.9) pf = null;
                    }
                    if (pf == null) pf = SearchFace(host, want, out tr);
                }
            }
            catch { pf = null; }
            if (pf == null) return null;

            // the host's thickness is measured along the face normal in model space
            XYZ whn = tr != null ? tr.OfVector(pf.FaceNormal) : pf.FaceNormal;
            WallPath spf = WallPath.FromFace(pf, tr, Thickness(host, whn));
            Wall rw = host as Wall;
            if (spf != null && rw != null)
            {
                // Openings are only collected for walls; if collecting them fails, the face is
                // still returned with an empty openings list.
                try { openings = WallPath.OpeningsOn(doc, rw, spf); return spf; }
                catch { return spf; }
            }
            return spf;
        }

        static XYZ ParseNormal(string s)
        {
            try
            {
                string[] p = s.Split(',');
                // Three invariant-culture numbers are expected; anything malformed or short falls
                // back to straight up.
                return new XYZ(double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                               double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                               double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture)).Normalize();
            }
            catch { return XYZ.BasisZ; }
        }

        static PlanarFace Largest(Document doc, Element host, IList<Reference> refs)
        {
            // Starting below zero lets even a zero-area face be chosen; on equal areas the first
            // face found is kept.
            PlanarFace best = null; double ba = -1;
            if (refs == null) return null;
            foreach (Reference r in refs)
            {
                PlanarFace pf = null;
                try { pf = host.GetGeometryObjectFromReference(r) as PlanarFace; } catch { }
                if (pf != null && pf.Area > ba) { ba = pf.Area; best = pf; }
            }
            return best;
        }

        // small cache so that regenerating from the same host does not rebuild the same surface,
        // keyed by the host version, the face and the size
        static readonly Dictionary<string, WallPath> surfaces = new Dictionary<string, WallPath>();
        static readonly List<string> surfaceOrder = new List<string>();

        static WallPath SurfaceCached(Element host, string faceKey, Face face, Transform tr, double thickness)
        {
            string key = null;
            try
            {
                // The version guid makes any edit to the host miss the cache, and thickness and
                // area are rounded to three decimals. If building the key throws, nothing is
                // cached.
                key = host.UniqueId + "|" + host.VersionGuid.ToString() + "|" + faceKey + "|" + thickness.ToString("0.###")
                      + "|" + (face != null ? face.Area.ToString("0.###") : "");
            }
            catch { key = null; }
            WallPath got;
            // A hit hands back the same instance that was stored, not a new one.
            if (key != null && surfaces.TryGetValue(key, out got)) { Log.Write("surface host: reused the developed surface"); return got; }

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            got = WallPath.FromSurface(face, tr, thickness);
            Log.Write("surface host: developed in " + sw.ElapsedMilliseconds + " ms");
            // if the face's own normal points into the solid the pattern goes there and the text is
            // mirrored when seen from outside, so decide once which way the host is facing
            if (got != null && got.Surf != null)
            {
                try
                {
                    if (SideOfHost(host, got.Surf) < 0)
                    {
                        got.Surf.FlipSide();
                        // The region is copied again after flipping so the path's region matches
                        // the flipped surface.
                        got.Region = got.Surf.Region;
                        Log.Write("surface host: the face pointed into the mass, the pattern goes on the other side");
                    }
                }
                catch (Exception ex) { Log.Write("surface host side: " + ex.Message); }
            }
            if (key != null && got != null)
            {
                surfaces[key] = got;
                surfaceOrder.Add(key);
                // At most six surfaces are kept, and the oldest insertion is evicted first.
                while (surfaceOrder.Count > 6) { surfaces.Remove(surfaceOrder[0]); surfaceOrder.RemoveAt(0); }
            }
            return got;
        }

        // Which side of the host a surface's own normals point, by probing a fixed distance along
        // and against the normal at a few points across the face and counting which way meets the
        // host. -1 when the normals point into the host, 1 when they point away, 0 when undecided.
        static int SideOfHost(Element host, SurfaceMap m)
        {
            List<Solid> solids = new List<Solid>();
            Options opts = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
            GeometryElement ge = host.get_Geometry(opts);
            if (ge == null) return 0;
            Action<GeometryElement, Transform> walk = null;
            walk = delegate(GeometryElement g, Transform t)
            {
                foreach (GeometryObject go in g)
                {
                    Solid s = go as Solid;
                    // Solids with next to no volume are skipped.
                    if (s != null && s.Volume > 1e-6)
                    {
                        solids.Add(t == null ? s : SolidUtils.CreateTransformed(s, t));
                        continue;
                    }
                    GeometryInstance gi = go as GeometryInstance;
                    if (gi != null)
                    {
                        GeometryElement sg = gi.GetSymbolGeometry();
                        // Transforms of nested instances are composed, so every collected solid is
                        // in model coordinates.
                        if (sg != null) walk(sg, t == null ? gi.Transform : t.Multiply(gi.Transform));
                    }
                }
            };
            walk(ge, null);
            if (solids.Count == 0) return 0;
            SolidCurveIntersectionOptions opt = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            Func<XYZ, bool> hits = delegate(XYZ q)
            {
                // A very short segment starting at q; any part of it inside a solid means q is
                // counted as inside the host.
                Line ln = Line.CreateBound(q, q.Add(new XYZ(0.003, 0.002, 0.004)));
                foreach (Solid s in solids)
                {
                    try { SolidCurveIntersection r = s.IntersectWithCurve(ln, opt); if (r != null && r.SegmentCount > 0) return true; }
                    catch { }
                }
                return false;
            };
            int front = 0, back = 0, voted = 0;
            // Five samples are taken: the centre and four points at 25% and 75% across, 30% and
            // 70% up.
            foreach (double[] f in new double[][] { new double[] { .5, .5 }, new double[] { .25, .3 }, new double[] { .75, .3 }, new double[] { .25, .7 }, new double[] { .75, .7 } })
            {
                int i = (int)Math.Round(f[0] * m.NU), j = (int)Math.Round(f[1] * m.NV);
                P3 p = m.P[i, j], n = m.N[i, j];
                // A sample with an undefined point or normal casts no vote.
                if (double.IsNaN(p.X) || double.IsNaN(n.X)) continue;
                double reach = 1.148293963254593;
                bool up = hits(new XYZ(p.X + n.X * reach, p.Y + n.Y * reach, p.Z + n.Z * reach));
                bool dn = hits(new XYZ(p.X - n.X * reach, p.Y - n.Y * reach, p.Z - n.Z * reach));
                voted++;
                // Front counts samples where only the probe along the normal lands in the host; a
                // sample where both or neither probe lands counts for neither side.
                if (up && !dn) front++; else if (dn && !up) back++;
            }
            if (voted == 0 || front == back) return 0;
            // Front has more votes here, which means the normals point into the host.
            if (front <= back) return 1;
            return -1;
        }

        static Face SearchUpCurved(Element e)
        {
            Face best = null; double bq = -1e9;
            Options o = new Options { ComputeReferences = true };
            GeometryElement ge = e.get_Geometry(o);
            if (ge == null) return null;
            foreach (GeometryObject go in ge)
            {
                List<Solid> solids = new List<Solid>();
                Solid s = go as Solid;
                if (s != null) solids.Add(s);
                GeometryInstance gi = go as GeometryInstance;
                if (gi != null) foreach (GeometryObject inner in gi.GetInstanceGeometry())
                    { Solid s2 = inner as Solid; if (s2 != null) solids.Add(s2); }
                foreach (Solid solid in solids) foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace) continue;
                    try
                    {
                        BoundingBoxUV bb = face.GetBoundingBox();
                        XYZ n = face.ComputeNormal(new UV((bb.Min.U + bb.Max.U) / 2, (bb.Min.V + bb.Max.V) / 2));
                        // Faces whose centre normal leans below Z 0.3 are ignored. The score
                        // favours large, upward faces: area 50 at Z 0.9 scores 45 and beats area
                        // 60 at Z 0.5, which scores 30.
                        if (n == null || n.Z < 0.3) continue;
                        double q = face.Area * n.Z;
                        if (q > bq) { bq = q; best = face; }
                    }
                    catch { }
                }
            }
            return best;
        }

        static PlanarFace SearchFace(Element e, XYZ want, out Transform tr)
        {
            tr = null; PlanarFace best = null; double bq = -1e9;
            Options o = new Options { ComputeReferences = true };
            GeometryElement ge = e.get_Geometry(o);
            if (ge == null) return null;
            foreach (GeometryObject go in ge)
            {
                List<Solid> solids = new List<Solid>();
                Transform xt = null;
                Solid s = go as Solid;
                if (s != null) solids.Add(s);
                GeometryInstance gi = go as GeometryInstance;
                if (gi != null)
                {
                    foreach (GeometryObject inner in gi.GetInstanceGeometry()) { Solid s2 = inner as Solid; if (s2 != null) solids.Add(s2); }
                }
                foreach (Solid solid in solids)
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace pf = face as PlanarFace;
                        if (pf == null) continue;
                        double dq = pf.FaceNormal.DotProduct(want);
                        // Only faces within about 14 degrees of the wanted normal are considered.
                        if (dq < 0.97) continue;
                        double q = face.Area * dq;
                        if (q > bq) { bq = q; best = pf; tr = xt; }
                    }
            }
            return best;
        }

        // a wall's width, otherwise the host's extent along the face normal
        static double Thickness(Element e, XYZ n)
        {
            Wall w = e as Wall;
            if (w != null) return w.Width;
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            // A host with no bounding box is given a thickness of 1.0.
            if (bb == null) return 1.0;
            double mn = double.MaxValue, mx = double.MinValue;
            foreach (double x in new double[] { bb.Min.X, bb.Max.X })
                foreach (double y in new double[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new double[] { bb.Min.Z, bb.Max.Z })
                    {
                        // Each of the eight box corners is projected onto n, and the spread
                        // between them is the extent along n.
                        double vq = x * n.X + y * n.Y + z * n.Z;
                        mn = Math.Min(mn, vq);
                        mx = Math.Max(mx, vq);
                    }
            // The extent is clamped to the range 0.05 to 6.0, so an extent of 10 becomes 6.
            return Math.Max(0.05, Math.Min(mx - mn, 6.0));
        }

        // what the spec's face looks like, so the drawing can be rebuilt when the host changes
        public static string Signature(Document doc, string spec)
        {
            WallPath dummy;
            return Signature(doc, spec, out dummy);
        }

        // same as Signature but also returns the resolved path, so text zones can use the same surface
        static string Signature(Document doc, string spec, out WallPath resolved)
        {
            resolved = null;
            if (!IsFaceSpec(spec))
            {
                Wall w = doc.GetElement(spec) as Wall;
                return w == null ? "" : WallPath.Signature(doc, w);
            }
            if (spec.StartsWith("inner|"))
            {
                Wall w = HostElement(doc, spec) as Wall;
                // The "in" prefix keeps an inner-face signature distinct from the centred
                // signature of the same wall.
                return w == null ? "" : "in" + WallPath.Signature(doc, w);
            }
            Element host; List<Rect2> op;
            WallPath wp = Resolve(doc, spec, out host, out op);
            // An empty string means the spec no longer resolves, and SignatureWithText passes it
            // through unchanged.
            if (wp == null) return "";
            resolved = wp;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // where the face is and which way it faces, its size, the outline of its region and
            // its openings, each rounded
            Action<double> num = delegate(double d) { sb.Append(Math.Round(d, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(','); };
            // Values are rounded to three decimals, so moves smaller than 0.0005 leave the
            // signature unchanged.
            XYZ o0 = wp.At(0, 0, 0), nn = wp.Normal(0);
            num(o0.X); num(o0.Y); num(o0.Z); num(nn.X); num(nn.Y); num(nn.Z);
            num(wp.Length); num(wp.Height); num(wp.Width);
            if (wp.Region != null) foreach (List<Pt2> loop in wp.Region)
            {
                // Each loop is recorded by its point count and the sums of its coordinates, not
                // point by point.
                sb.Append('|'); num(loop.Count);
                double sx = 0, sy = 0;
                foreach (Pt2 p in loop) { sx += p.X; sy += p.Y; }
                num(sx); num(sy);
            }
            foreach (Rect2 r in op) { sb.Append('#'); num(r.U0); num(r.U1); num(r.V0); num(r.V1); }
            return sb.ToString();
        }

        // texts placed on the host too, so that editing one of them rebuilds the drawing
        public static string SignatureWithText(Document doc, string spec)
        {
            WallPath wp;
            string s = Signature(doc, spec, out wp);
            if (s == "") return s;
            try
            {
                // Plain and inner wall specs leave the resolved path null, so it is resolved here.
                if (wp == null) { Element h; List<Rect2> oo; wp = Resolve(doc, spec, out h, out oo); }
                if (wp != null) s += TextZones.Key(TextZones.For(doc, spec, wp));
                return s;
            }
            catch { return s; }
        }

        // The other face of the same host, so clicking a facade again can copy the drawing onto
        // the opposite one.
        public static string OtherSide(string spec)
        {
            if (!IsFaceSpec(spec)) return "inner|" + spec;
            string[] p = spec.Split('|');
            if (p[0] == "inner") return p[1];
            // A side spec with no layer counts as Exterior, so its other side is Interior.
            if (p[0] == "side") return "side|" + p[1] + "|" + (p.Length > 2 && p[2] == "Interior" ? "Exterior" : "Interior");
            // Top and other face specs have no opposite and map to themselves.
            return spec;
        }

        public static string Describe(string spec)
        {
            if (!IsFaceSpec(spec)) return "wall";
            string[] p = spec.Split('|');
            return p[0] == "side" ? "wall face" : p[0] == "top" ? "top face" : "face";
        }
    }
}
