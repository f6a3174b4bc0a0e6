/*
 * Turns faces the user has picked into a space-frame family and places one instance of it. Each
 * picked face is saved as a text spec, and Resolve reads a spec back into faces, each with the
 * transform needed to reach model coordinates. Samples lays a grid over those faces for preview,
 * in metres around their common centre. Build resolves every spec and runs BuildFace on each face,
 * and each run adds member, node and panel solids to three shared lists. Both dedup key sets also
 * span all faces, so pieces that coincide are built once; FamilyKit then turns the three lists
 * into a family inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>A parametric space frame / diagrid skin on a surface the user has picked.</summary>
    public static class SpaceFrameService
    {
        /// <summary>
        /// Stored as the record kind on the placed instance, alongside the serialized parameters.
        /// </summary>
        public const string Kind = "SpaceFrame";

        /// <summary>
        /// Family names are this prefix followed by FamilyKit.Stamp().
        /// </summary>
        public const string Prefix = "Pelvatra SpaceFrame - ";
        /// <summary>
        /// Converts millimetres to Revit internal feet; for example, a 50 mm size becomes 50/304.8
        /// ≈ 0.164 ft.
        /// </summary>
        const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Checked against the estimated member count of each face in Core, not against the total
        /// for the whole frame.
        /// </summary>
        public const int MaxMembers = 3000;

        // ---------- validating picked faces ----------

        public static string AutoSpec(Element e)
        {
            // Names the whole element; Resolve later keeps its faces by size and orientation
            // rules.
            return "auto|" + e.UniqueId;
        }

        /// <summary>
        /// Encodes one picked face as "ref|UniqueId|stable reference|T or I", where the last flag
        /// says whether the instance transform must be applied.
        /// </summary>
        public static string RefSpec(Document doc, Element e, Reference r)
        {
            Face f = e.GetGeometryObjectFromReference(r) as Face;
            Transform t = InstanceTransform(e);
            bool inInstanceFrame = false;
            try
            {
                if (t != null && f != null && r.GlobalPoint != null)
                {
                    // The pick point is projected onto the face both as given and after mapping it
                    // back through the instance transform. If the mapped point lies closer (say
                    // 0.0 ft against 2.0 ft), the face geometry is taken to be in instance-local
                    // coordinates.
                    IntersectionResult dWorld = f.Project(r.GlobalPoint);
                    IntersectionResult dInst = f.Project(t.Inverse.OfPoint(r.GlobalPoint));
                    double dw = dWorld != null ? dWorld.Distance : double.MaxValue;
                    double di = dInst != null ? dInst.Distance : double.MaxValue;
                    inInstanceFrame = di < dw;
                }
            }
            catch { }
            // A stable representation can contain '|', the field separator, so it is stored as '¦'
            // and swapped back in Resolve; any exception above leaves the flag at "I".
            return "ref|" + e.UniqueId + "|" + r.ConvertToStableRepresentation(doc).Replace("|", "¦") + "|" + (inInstanceFrame ? "T" : "I");
        }

        /// <summary>
        /// Returns null for elements that are not family instances, or when GetTransform throws;
        /// callers treat null as no transform.
        /// </summary>
        static Transform InstanceTransform(Element e)
        {
            FamilyInstance fam = e as FamilyInstance;
            if (fam == null) return null;
            try { return fam.GetTransform(); }
            catch { return null; }
        }

        /// <summary>
        /// Pairs a face with the transform that carries its evaluated points into model space; when
        /// T is null, points are used as evaluated.
        /// </summary>
        class FaceInfo { public Face Face; public Transform T; }

        /// <summary>
        /// Returns an empty list for a malformed spec, a missing element or an unreadable
        /// reference, and at most one face for a ref spec.
        /// </summary>
        static List<FaceInfo> Resolve(Document doc, string spec)
        {
            var list = new List<FaceInfo>();
            string[] p = spec.Split('|');
            if (p.Length < 2) return list;
            Element e = doc.GetElement(p[1]);
            if (e == null) return list;

            // Only the "T" flag attaches the instance transform; a parse failure yields no faces
            // rather than an error.
            if (p[0] == "ref" && p.Length >= 3)
            {
                try
                {
                    Reference r = Reference.ParseFromStableRepresentation(doc, p[2].Replace("¦", "|"));
                    Face f = e.GetGeometryObjectFromReference(r) as Face;
                    if (f != null) list.Add(new FaceInfo { Face = f, T = p.Length > 3 && p[3] == "T" ? InstanceTransform(e) : null });
                    return list;
                }
                catch { return list; }
            }

            // Any other tag, such as "auto", scans all solids, including nested instance geometry
            // from GetInstanceGeometry, and keeps T null for those faces.
            Options opt = new Options();
            GeometryElement geom = e.get_Geometry(opt);
            if (geom == null) return list;
            var all = new List<Face>();
            foreach (GeometryObject go in geom)
            {
                if (go is Solid sol) foreach (Face f in sol.Faces) all.Add(f);
                if (go is GeometryInstance gi)
                    foreach (GeometryObject o in gi.GetInstanceGeometry())
                        if (o is Solid s2) foreach (Face f in s2.Faces) all.Add(f);
            }
            if (all.Count == 0) return list;
            double total = 0;
            // The total area sets the size threshold used below.
            foreach (Face f in all) total += f.Area;
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            XYZ center = bb != null ? bb.Min.Add(bb.Max).Multiply(0.5) : XYZ.Zero;
            // Height is taken from the bounding box bottom so the outward test compares each face
            // against a point below it.
            if (bb != null) center = new XYZ(center.X, center.Y, bb.Min.Z); // roof faces slope downward from the ridge
            foreach (Face f in all)
            {
                // Threshold example: with 200 sq ft in total, faces under 6 sq ft are dropped.
                if (f.Area < total * 0.03) continue;                                  // tiny fascia/edge pieces
                try
                {
                    var bbx = f.GetBoundingBox();
                    // Point and normal are sampled at the middle of the face's UV box; if that
                    // fails, the face is just dropped.
                    UV mid = new UV((bbx.Min.U + bbx.Max.U) / 2.0, (bbx.Min.V + bbx.Max.V) / 2.0);
                    XYZ pt = f.Evaluate(mid);
                    XYZ nm = f.ComputeNormal(mid);
                    // A normal whose Z is below -0.6 points steeply down.
                    if (nm.Z < -0.6) continue;                                        // downward-facing (soffits, bottoms)
                    // Keeps a face only when its normal points away from the reference point.
                    if (nm.DotProduct(pt.Subtract(center)) <= 0) continue;            // facing inward
                    list.Add(new FaceInfo { Face = f, T = null });
                }
                catch { }
            }
            return list;
        }

        // ---------- sampling ----------

        /// <summary>Samples the picked surfaces on a grid, in metres relative to their common centre.</summary>
        public static List<SurfaceSample> Samples(Document doc, List<string> specs, int n = 24)
        {
            // Each face gives an (n+1)×(n+1) grid, so the default n = 24 gives 625 points per
            // face.
            var outList = new List<SurfaceSample>();
            var allPts = new List<XYZ>();
            var faceData = new List<KeyValuePair<XYZ[,], bool[,]>>();
            foreach (string s in specs)
            {
                foreach (FaceInfo fi in Resolve(doc, s))
                {
                    try
                    {
                        var bb = fi.Face.GetBoundingBox();
                        var pts = new XYZ[n + 1, n + 1];
                        var inside = new bool[n + 1, n + 1];
                        for (int i = 0; i <= n; i++)
                            for (int j = 0; j <= n; j++)
                            {
                                // Parameters run linearly across the face's UV box; the product
                                // becomes a double before the division by n, so there is no
                                // integer truncation.
                                UV uv = new UV(bb.Min.U + (bb.Max.U - bb.Min.U) * i / n, bb.Min.V + (bb.Max.V - bb.Min.V) * j / n);
                                XYZ pt = fi.Face.Evaluate(uv);
                                if (fi.T != null) pt = fi.T.OfPoint(pt);
                                pts[i, j] = pt;
                                // Grid points on the boundary are nudged just inside before the inside test.
                                UV probe = new UV(uv.U + (i == 0 ? 1e-6 : i == n ? -1e-6 : 0) * (bb.Max.U - bb.Min.U), uv.V + (j == 0 ? 1e-6 : j == n ? -1e-6 : 0) * (bb.Max.V - bb.Min.V));
                                // The nudge is 1e-6 of the UV span, applied only along an axis
                                // where the index sits at 0 or n.
                                inside[i, j] = fi.Face.IsInside(probe);
                                // Only points inside the trimmed face feed the centroid, but all
                                // grid points are still kept for the sample.
                                if (inside[i, j]) allPts.Add(pt);
                            }
                        faceData.Add(new KeyValuePair<XYZ[,], bool[,]>(pts, inside));
                    }
                    catch { }
                }
            }
            // If no grid point falls inside any face, the result is empty even though faces were
            // read.
            if (allPts.Count == 0) return outList;
            XYZ center = XYZ.Zero;
            foreach (XYZ p in allPts) center = center.Add(p);
            center = center.Multiply(1.0 / allPts.Count);
            foreach (var fd in faceData)
            {
                // In reuses the face's inside-flag array directly.
                SurfaceSample ss = new SurfaceSample { N = n, P = new P3[n + 1, n + 1], In = fd.Value };
                for (int i = 0; i <= n; i++)
                    for (int j = 0; j <= n; j++)
                    {
                        XYZ d = fd.Key[i, j].Subtract(center);
                        // Offsets from the centroid are converted from feet to metres (1 ft =
                        // 0.3048 m).
                        ss.P[i, j] = new P3(d.X * 0.3048, d.Y * 0.3048, d.Z * 0.3048);
                    }
                outList.Add(ss);
            }
            return outList;
        }

        // ---------- construction ----------

        public static Autodesk.Revit.DB.FamilyInstance Build(Document doc, SpaceFrameParameters p, List<MaterialInfo> mats, out string info)
        {
            info = null;
            Busy.Show("Pelvatra is building the space frame...");
            var frameSolids = new List<Solid>();
            var nodeSolids = new List<Solid>();
            var panelSolids = new List<Solid>();
            // Keys are shared by every face, so a node or member on an edge where two faces meet
            // is built only once.
            var nodeKeys = new HashSet<string>();
            var memberKeys = new HashSet<string>();
            int failed = 0;
            int surfaces = 0, members = 0;

            foreach (string spec in p.Faces)
            {
                foreach (FaceInfo fi in Resolve(doc, spec))
                {
                    surfaces++;
                    // An exception escaping a face counts as one extra failure; counts already
                    // added by BuildFace's finally are kept.
                    try { BuildFace(fi, p, frameSolids, nodeSolids, panelSolids, nodeKeys, memberKeys, ref failed, ref members); }
                    catch { failed++; }
                }
            }
            // surfaces counts resolved faces, whether or not anything was built on them.
            if (surfaces == 0) { Busy.Hide(); throw new InvalidOperationException("The selected surface(s) could not be read."); }
            if (frameSolids.Count + nodeSolids.Count + panelSolids.Count == 0)
            { Busy.Hide(); throw new InvalidOperationException("Nothing could be built on this surface. Try fewer divisions."); }

            // Three slots = three assignable materials: members, nodes, panels—each takes a Revit material or a finish.
            FamilyKit.Slot poles = new FamilyKit.Slot("Frame Material", Mat(mats, p.FrameMaterial));
            poles.Solids.AddRange(frameSolids);
            FamilyKit.Slot nodes = new FamilyKit.Slot("Node Material", Mat(mats, p.NodeMaterial));
            nodes.Solids.AddRange(nodeSolids);
            FamilyKit.Slot panels = new FamilyKit.Slot("Panel Material", Mat(mats, p.PanelMaterial));
            panels.Solids.AddRange(panelSolids);

            int dropped;
            // Solids that the family build drops are reported as skipped pieces.
            Family fam = FamilyKit.Build(doc, false, Prefix + FamilyKit.Stamp(), new List<FamilyKit.Slot> { poles, nodes, panels }, null, out dropped);
            failed += dropped;

            info = members + " members, " + nodeSolids.Count + " nodes"
                 + (panelSolids.Count > 0 ? ", " + panelSolids.Count + " panels" : "") + " on " + surfaces + " surface(s)."
                 + (failed > 0 ? "\n" + failed + " small pieces were skipped." : "");

            using (Transaction tx = new Transaction(doc, "Pelvatra - place space frame"))
            {
                // Quiet.Apply is given the transaction before Start.
                Quiet.Apply(tx);
                tx.Start();
                Autodesk.Revit.DB.FamilyInstance fi = FamilyKit.PlaceAtOrigin(doc, fam);
                // Placement and the saved settings record are committed together in this one
                // transaction.
                SettingsStore.Save(fi, new PelvatraRecord { Kind = Kind, Settings = SettingsStore.Serialize(p) });
                tx.Commit();
                return fi;
            }
        }

        /// <summary>
        /// The finally adds this face's counts to the caller's totals even when an exception
        /// escapes.
        /// </summary>
        static void BuildFace(FaceInfo fi, SpaceFrameParameters p,
            List<Solid> frame, List<Solid> nodes, List<Solid> panels,
            HashSet<string> nodeKeys, HashSet<string> memberKeys, ref int failedOut, ref int memberCountOut)
        {
            int failed = 0, memberCount = 0;
            try { BuildFaceCore(fi, p, frame, nodes, panels, nodeKeys, memberKeys, ref failed, ref memberCount); }
            finally { failedOut += failed; memberCountOut += memberCount; }
        }
        /// <summary>
        /// C# lambdas cannot capture ref parameters, so Core counts into a Counter object, and this
        /// wrapper copies the counts back in its finally.
        /// </summary>
        static void BuildFaceCore(FaceInfo fi, SpaceFrameParameters p,
            List<Solid> frame, List<Solid> nodes, List<Solid> panels,
            HashSet<string> nodeKeys, HashSet<string> memberKeys, ref int failedRef, ref int memberRef)
        {
            var cnt = new Counter();
            try
            {
                Core(fi, p, frame, nodes, panels, nodeKeys, memberKeys, cnt);
            }
            finally { failedRef += cnt.Failed; memberRef += cnt.Members; }
        }

        class Counter { public int Failed, Members; }

        static void Core(FaceInfo fi, SpaceFrameParameters p,
            List<Solid> frame, List<Solid> nodes, List<Solid> panels,
            HashSet<string> nodeKeys, HashSet<string> memberKeys, Counter cnt)
        {
            Face face = fi.Face;
            var bb = face.GetBoundingBox();
            // At least 2 divisions across U and 1 across V are used, whatever the parameters hold.
            int nu = Math.Max(2, p.U), nv = Math.Max(1, p.V);

            // The connectivity model is shared with the preview, so the two always stay in agreement.
            SpaceFrameGraph g = SpaceFrameModel.Graph(p, nu, nv);
            // A double layer is estimated at three members per graph edge.
            int modelMembers = g.Edges.Count * (p.DoubleLayer ? 3 : 1);
            if (modelMembers > MaxMembers)
            {
                // Too many members: reduce the divisions in both directions by the same factor.
                double scale = Math.Sqrt((double)MaxMembers / modelMembers);
                nu = Math.Max(2, (int)(nu * scale));
                nv = Math.Max(1, (int)(nv * scale));
                g = SpaceFrameModel.Graph(p, nu, nv);
            }

            int n = g.Count;
            var pos = new XYZ[n];
            var nrm = new XYZ[n];
            var inside = new bool[n];
            // Offset is given in mm and converted to feet.
            double offsetFt = p.Offset * Mm;
            for (int i = 0; i < n; i++)
            {
                double[] uv0 = g.UV(i);
                // Graph UVs are clamped to [0,1] and then mapped onto the face's UV box.
                double u01 = Math.Max(0.0, Math.Min(1.0, uv0[0]));
                double v01 = Math.Max(0.0, Math.Min(1.0, uv0[1]));
                UV uv = new UV(bb.Min.U + (bb.Max.U - bb.Min.U) * u01, bb.Min.V + (bb.Max.V - bb.Min.V) * v01);
                try
                {
                    // Nodes on the boundary are nudged just inside before the inside test.
                    UV probe = new UV(uv.U + (u01 < 1e-9 ? 1e-6 : u01 > 0.999999999 ? -1e-6 : 0) * (bb.Max.U - bb.Min.U), uv.V + (v01 < 1e-9 ? 1e-6 : v01 > 0.999999999 ? -1e-6 : 0) * (bb.Max.V - bb.Min.V));
                    // Nodes outside the trim keep inside false and a null position, so edges and
                    // panels that touch them are skipped.
                    if (!face.IsInside(probe)) continue;
                    XYZ q = face.Evaluate(uv);
                    XYZ dir = face.ComputeNormal(uv);
                    // Point and normal both go through the instance transform when one was
                    // resolved.
                    if (fi.T != null) { q = fi.T.OfPoint(q); dir = fi.T.OfVector(dir); }
                    dir = dir.Normalize();
                    // Each node moves along its unit normal by the global offset plus its own
                    // lift, both in mm.
                    pos[i] = q.Add(dir.Multiply(offsetFt + g.LiftOf(i) * Mm));
                    nrm[i] = dir;
                    inside[i] = true;
                }
                catch { }
            }

            // The size is at least 5 mm. For rectangular profiles it is half the smaller side, and
            // it feeds the short-member test and the minimum node size.
            double mSize = Math.Max(5, p.MemberSize) * Mm;
            if (p.Profile == MemberProfile.Rectangular)
                mSize = Math.Max(5, Math.Min(p.Width, p.Depth) / 2.0) * Mm;
            // The boundary-member multiplier is clamped to the range 1–4.
            double edgeMul = Math.Max(1.0, Math.Min(4.0, p.EdgeFactor));

            // Skips null endpoints and members shorter than the larger of 0.03 ft and half the
            // size. A member is recorded once under a→b, and both directions are checked, so a
            // reversed duplicate is also rejected.
            Action<XYZ, XYZ, XYZ, double> memberK = (a, b, up, k) =>
            {
                if (a == null || b == null || a.DistanceTo(b) < Math.Max(0.03, mSize * 0.5)) return;
                string k1 = Key(a) + "-" + Key(b), k2 = Key(b) + "-" + Key(a);
                if (memberKeys.Contains(k1) || memberKeys.Contains(k2)) return;
                memberKeys.Add(k1);
                try
                {
                    // Circular members use mSize·k as their radius; rectangular members use width
                    // and depth (each at least 10 mm); other profiles use a square with side
                    // 2·mSize·k. A missing up vector becomes BasisZ.
                    Solid s = p.Profile == MemberProfile.Circular
                        ? Pipe(a, b, mSize * k)
                        : (p.Profile == MemberProfile.Rectangular ? FamilyKit.Beam(a, b, up ?? XYZ.BasisZ, Math.Max(10, p.Width) * Mm * k, Math.Max(10, p.Depth) * Mm * k) : FamilyKit.Beam(a, b, up ?? XYZ.BasisZ, 2 * mSize * k, 2 * mSize * k));
                    // A null solid counts as a failure rather than a member.
                    if (s != null) { frame.Add(s); cnt.Members++; } else cnt.Failed++;
                }
                catch { cnt.Failed++; }
            };

            // Variation fields evaluated on the normalized plane.
            Func<double, double, double> field = (uu, vv) => SpaceFrameModel.Field(p, uu, vv);
            Func<int, double[]> plane = id => g.UV(id);
            Func<double, double> scMem = (f) => p.VaryMembers ? SpaceFrameModel.Scale(p, f) : 1.0;
            Func<double, double> scNode = (f) => p.VaryNodes ? SpaceFrameModel.Scale(p, f) : 1.0;

            // Unscaled member, used for the links between inner nodes.
            Action<XYZ, XYZ, XYZ> member = (a, b, up) => memberK(a, b, up, 1.0);
            Action<XYZ, double> node = (q, k) =>
            {
                // Returns when nodes are turned off, when the point is null, or when HashSet.Add
                // reports a duplicate key.
                if (!p.Nodes || q == null || !nodeKeys.Add(Key(q))) return;
                try
                {
                    // The radius is never less than 1.25 times the member size, so balls cover the
                    // member ends.
                    Solid o = Ball(q, Math.Max(p.NodeRadius * Mm, mSize * 1.25) * k);
                    if (o != null) nodes.Add(o); else cnt.Failed++;
                }
                catch { cnt.Failed++; }
            };

            // Members take the scale of the field at their midpoint; nodes take the scale at their own position.
            var scaledNodes = new HashSet<int>();
            foreach (int[] e in g.Edges)
            {
                // Members are built only between two nodes inside the trim.
                if (!inside[e[0]] || !inside[e[1]]) continue;
                double[] pa = plane(e[0]), pb = plane(e[1]);
                double fm = field((pa[0] + pb[0]) / 2.0, (pa[1] + pb[1]) / 2.0);
                // The up vector is the sum of both end normals, and boundary edges are scaled by
                // the edge multiplier.
                memberK(pos[e[0]], pos[e[1]], nrm[e[0]].Add(nrm[e[1]]),
                        (SpaceFrameModel.Boundary(g, e[0], e[1]) ? edgeMul : 1.0) * scMem(fm));
                scaledNodes.Add(e[0]); scaledNodes.Add(e[1]);
            }
            // Balls go only on nodes that belong to at least one inside edge.
            foreach (int id in scaledNodes) { double[] ps = plane(id); node(pos[id], scNode(field(ps[0], ps[1]))); }

            // ---------- optional two-layer skin: parallel inner membrane + connecting members ----------
            double layerDepthFt = Math.Max(50, p.LayerDepth) * Mm;
            // Lists inner nodes per undirected graph edge, so the panels that share an edge can be
            // found.
            var edgeLayerDir = new Dictionary<long, List<XYZ>>(LongKey.Instance);
            foreach (int[] pnl in g.Panels)
            {
                var pts = new List<XYZ>();
                XYZ nsum = XYZ.Zero;
                bool okPanel = true;
                // A panel is kept only when every one of its nodes lies inside the trim.
                foreach (int id in pnl) { if (!inside[id]) { okPanel = false; break; } pts.Add(pos[id]); nsum = nsum.Add(nrm[id]); }
                if (!okPanel || pts.Count < 3) continue;
                // The panel normal is the mean of the node normals, with BasisZ as the fallback
                // when they cancel out.
                XYZ nrmv = nsum.GetLength() > 1e-9 ? nsum.Normalize() : XYZ.BasisZ;

                double pu = 0, pv = 0;
                foreach (int id in pnl) { double[] uv = plane(id); pu += uv[0]; pv += uv[1]; }
                // The field is evaluated at the mean plane UV of the panel's nodes.
                double pf = field(pu / pnl.Length, pv / pnl.Length);
                // A panel is filled when variation is off, when drive is 0 or less, when the field
                // reaches the share threshold (PanelShare 30 means pf ≥ 0.7), or when ClosedByLine
                // holds.
                if (p.Panels && (!p.VaryPanels || p.Drive <= 0
                    || pf >= 1.0 - p.PanelShare / 100.0 || SpaceFrameModel.ClosedByLine(p, pu / pnl.Length, pv / pnl.Length)))
                {
                    // Panel shrinks about its centre by the same scale as its frame.
                    List<XYZ> panelPts = pts;
                    if (p.ShrinkPanels && p.Drive > 0)
                    {
                        // The shrink factor is clamped to 0.03–1, so a panel never grows and never
                        // collapses to a point.
                        double k = Math.Max(0.03, Math.Min(1.0, SpaceFrameModel.Scale(p, pf)));
                        XYZ ctr = XYZ.Zero;
                        foreach (XYZ q in pts) ctr = ctr.Add(q);
                        ctr = ctr.Multiply(1.0 / pts.Count);
                        panelPts = new List<XYZ>();
                        foreach (XYZ q in pts) panelPts.Add(ctr.Add(q.Subtract(ctr).Multiply(k)));
                    }
                    int before = 0;
                    // Unshrunk panels are inset by the member size from the frame; shrunk panels
                    // get no inset.
                    AddPanel(panelPts, nrmv, Math.Max(3, p.PanelThickness) * Mm, p.ShrinkPanels ? 0 : mSize, panels, ref before);
                    cnt.Failed += before;
                }

                if (!p.DoubleLayer) continue;
                XYZ cen = XYZ.Zero;
                foreach (XYZ q in pts) cen = cen.Add(q);
                cen = cen.Multiply(1.0 / pts.Count);
                // The inner node sits below the panel centroid, against its normal, at the layer
                // depth, scaled by the field when VaryDepth is on.
                XYZ inner = cen.Subtract(nrmv.Multiply(layerDepthFt * (p.VaryDepth ? SpaceFrameModel.Scale(p, pf) : 1.0)));
                foreach (XYZ q in pts) memberK(inner, q, nrmv, scMem(pf));   // vertical cross-members: scale with the frame
                node(inner, scNode(pf));
                // Record this panel's inner node against each of its edges.
                for (int i = 0; i < pnl.Length; i++)
                {
                    int a = pnl[i], b = pnl[(i + 1) % pnl.Length];
                    // Edge keys do not depend on direction; for example, (5,9) and (9,5) both give
                    // 5·1000003 + 9 = 5000024.
                    long key = Math.Min(a, b) * 1000003L + Math.Max(a, b);
                    List<XYZ> lst;
                    if (!edgeLayerDir.TryGetValue(key, out lst)) edgeLayerDir[key] = lst = new List<XYZ>();
                    lst.Add(inner);
                }
            }
            // Connect the inner nodes of neighbouring panels that share an edge.
            if (p.DoubleLayer)
                foreach (List<XYZ> inners in edgeLayerDir.Values)
                    if (inners.Count == 2) member(inners[0], inners[1], XYZ.BasisZ);
        }

        /// <summary>
        /// Rounds to 0.01 ft (about 3 mm), so points that come from different faces but coincide
        /// share a key, for example 1.234 becomes "1.23".
        /// </summary>
        static string Key(XYZ q)
        {
            return Math.Round(q.X, 2).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(q.Y, 2).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(q.Z, 2).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a circle of radius r from two half arcs, square to the axis, and extrudes it over
        /// the member's length. Spans under 0.01 ft return null.
        /// </summary>
        static Solid Pipe(XYZ a, XYZ b, double r)
        {
            XYZ axis = b.Subtract(a);
            double len = axis.GetLength();
            if (len < 0.01) return null;
            axis = axis.Normalize();
            // Near-vertical axes (|Z| ≥ 0.95) are crossed with BasisX instead, since crossing with
            // BasisZ would give almost zero.
            XYZ u = Math.Abs(axis.Z) < 0.95 ? XYZ.BasisZ.CrossProduct(axis).Normalize() : XYZ.BasisX.CrossProduct(axis).Normalize();
            XYZ v = axis.CrossProduct(u).Normalize();
            var loop = new CurveLoop();
            loop.Append(Autodesk.Revit.DB.Arc.Create(a, r, 0, Math.PI, u, v));
            loop.Append(Autodesk.Revit.DB.Arc.Create(a, r, Math.PI, 2 * Math.PI, u, v));
            return FamilyKit.Extrude(new List<CurveLoop> { loop }, axis, len);
        }

        /// <summary>
        /// The sphere is centred on c, with r as its radius.
        /// </summary>
        static Solid Ball(XYZ c, double r)
        {
            // A half circle closed by its diameter, revolved about the vertical axis.
            Frame f = new Frame(c, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
            XYZ top = c.Add(XYZ.BasisZ.Multiply(r)), bot = c.Subtract(XYZ.BasisZ.Multiply(r)), side = c.Add(XYZ.BasisX.Multiply(r));
            var loop = new CurveLoop();
            loop.Append(Autodesk.Revit.DB.Arc.Create(bot, top, side));
            loop.Append(Autodesk.Revit.DB.Line.CreateBound(top, bot));
            return GeometryCreationUtilities.CreateRevolvedGeometry(f, new List<CurveLoop> { loop }, 0, 2 * Math.PI);
        }

        /// <summary>
        /// Degenerate input returns without counting a failure. Each region that fails to extrude
        /// adds one failure.
        /// </summary>
        static void AddPanel(List<XYZ> pts, XYZ nrm, double t, double inset, List<Solid> panels, ref int failed)
        {
            // Non-planar panels are split into triangles fanned from the centroid.
            var regions = new List<List<XYZ>>();
            XYZ centroid = XYZ.Zero;
            foreach (XYZ q in pts) centroid = centroid.Add(q);
            centroid = centroid.Multiply(1.0 / pts.Count);
            bool planar = true;
            XYZ polyNormal = Normal(pts);
            if (polyNormal == null) return;
            // The tolerance is 0.01 ft of distance from the centroid's plane, measured along the
            // polygon normal.
            foreach (XYZ q in pts) if (Math.Abs(q.Subtract(centroid).DotProduct(polyNormal)) > 0.01) { planar = false; break; }
            if (planar)
                regions.Add(pts);
            else
                for (int i = 0; i < pts.Count; i++) regions.Add(new List<XYZ> { centroid, pts[i], pts[(i + 1) % pts.Count] });

            foreach (List<XYZ> region in regions)
            {
                try
                {
                    XYZ pn = Normal(region);
                    if (pn == null) continue;
                    // The slab normal is flipped when needed so it agrees with the panel's
                    // averaged node normal.
                    if (pn.DotProduct(nrm) < 0) pn = pn.Multiply(-1);
                    XYZ cen = XYZ.Zero;
                    foreach (XYZ q in region) cen = cen.Add(q);
                    cen = cen.Multiply(1.0 / region.Count);
                    var inv = new List<XYZ>();
                    foreach (XYZ q in region)
                    {
                        XYZ towardCentre = cen.Subtract(q);
                        double d = towardCentre.GetLength();
                        // Each vertex moves toward the region centroid by the inset, but only when
                        // it lies more than twice the inset away; otherwise it stays put.
                        inv.Add(d > inset * 2 ? q.Add(towardCentre.Normalize().Multiply(inset)) : q);
                    }
                    var slab = new List<XYZ>();
                    // The outline is shifted back by half the thickness, so the extruded slab is
                    // centred on the panel points.
                    foreach (XYZ q in inv) slab.Add(q.Subtract(pn.Multiply(t / 2.0)));
                    panels.Add(FamilyKit.Extrude(new List<CurveLoop> { FamilyKit.Loop(slab, pn, true) }, pn, t));
                }
                catch { failed++; }
            }
        }

        /// <summary>
        /// Uses Newell's method, which also works for non-planar loops; returns null when the
        /// summed vector is nearly zero, as for collinear points.
        /// </summary>
        static XYZ Normal(List<XYZ> pts)
        {
            // Polygon normal via the sum of cross products over its edges.
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            XYZ v = new XYZ(nx, ny, nz);
            return v.GetLength() < 1e-9 ? null : v.Normalize();
        }

        static MaterialInfo Mat(List<MaterialInfo> mats, string name)
        {
            // Null means the category's default material is used.
            if (string.IsNullOrEmpty(name) || name == "By Category (default)") return null;
            // The caller's list is searched first, then the Pelvatra catalog.
            if (mats != null) foreach (MaterialInfo m in mats) if (m.Name == name) return m;
            MaterialInfo mi = MaterialCatalog.FindPelvatra(name);
            // A name found in neither list becomes a new MaterialInfo with grey 200,200,200
            // values.
            return mi != null ? mi : new MaterialInfo(name, 200, 200, 200, false);   // a real Revit material; keeps its appearance
        }
    }
}
