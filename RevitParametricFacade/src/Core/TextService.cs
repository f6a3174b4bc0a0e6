using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    // Flat 3D lettering: material text or a cut-through engraving, as FamilyInstances hosted
    // on a resolved wall spec.
    public static class TextService
    {
        public const string KindText = "Text";
        public const string FamilyPrefix = "Pelvatra Text - ";
        /// <summary>
        /// Metres to feet (Revit's internal unit): 2 m * Ft = 6.5617 ft. Dividing by Ft goes back
        /// to metres.
        /// </summary>
        const double Ft = 1.0 / 0.3048;

        public static FamilyInstance Create(Document doc, Wall wall, TextParameters tp, out string error)
        {
            return Create(doc, tp.OtherSide ? HostRef.OtherSide(wall.UniqueId) : wall.UniqueId, tp, out error);
        }

        public static FamilyInstance Create(Document doc, string spec, TextParameters tp, out string error)
        {
            error = null;
            // Paired with the decrement in finally, so an early return or a throw cannot leave
            // updates suppressed.
            AutoUpdate.Suppress++;
            try
            {
                Element host; List<Rect2> noOpenings;
                var path = HostRef.Resolve(doc, spec, out host, out noOpenings)?.Planar;
                if (path != null) path = path.Planar;    // stacked text lies along the facade's planar spine
                if (path == null) { error = "The host of the text could not be read."; return null; }
                double L = path.Length / Ft;
                double startU, lineH;
                var glyphs = TextModel.OnWall(tp, L, out startU, out lineH);
                if (glyphs.Count == 0) { error = "Nothing to build: empty text or the font has no outlines."; return null; }
                // Flip mirrors x to L - x along the wall, before merging.
                if (path.Mirrored)   // laid out Left-to-Right on the inner face, the facing way
                    foreach (var gl in glyphs) { Flip(gl.Outer, L); foreach (var h in gl.Holes) Flip(h, L); }
                // If the merge throws, the unmerged glyphs are built as they are.
                try { glyphs = GlyphUnion.Merge(glyphs, 0.0003); }
                catch (System.Exception ex) { Log.Write("text outline merge failed: " + ex.Message); }

                var solids = new List<Solid>();
                var voids = new List<FamilyKit.VoidLoop>();
                foreach (var g in glyphs)
                {
                    try
                    {
                        // The glyph sits at the centre of its own ink (a '-' between digits stays put
                        // instead of jumping across the gap, a dot above an i lands over the stem).
                        double u0, v0; LayoutEngine.Bounds(g.Outer, out u0, out v0, out _, out _);
                        // Map subtracts uc again, so each glyph keeps its absolute place and only
                        // the frame (tangent) is taken at its centre.
                        double uc = (u0 + v0) / 2.0 * Ft;
                        if (tp.Mode == TextMode.Raised)
                        {
                            XYZ o, T, U; path.Frame(uc, tp.Offset * Ft, out o, out T, out U);
                            // the outline is the outer loop, its holes are the inner loops
                            var loops = new List<CurveLoop> { FamilyKit.Loop(Map(path, g.Outer, o, T, uc), U, true) };
                            foreach (var h in g.Holes)
                                try { loops.Add(FamilyKit.Loop(Map(path, h, o, T, uc), U, false)); } catch { }
                            // A floor of 0.005 m keeps the extrusion from having zero depth.
                            solids.Add(FamilyKit.Extrude(loops, U, System.Math.Max(0.005, tp.Depth) * Ft));
                        }
                        else
                        {
                            // lettering follows the wall: the glyph is laid over the centerline's
                            // LOCAL tangent — dead straight for a straight wall, along the arc for
                            // a curved one (a void cut rides the curve; chords would leave gaps).
                            // Deep cuts (CutThrough) pass the wall entirely.
                            double sag = Sagitta(path, u0 * Ft, v0 * Ft, uc);
                            // Values here are feet. The cutter starts 0.05 ft plus the arc's
                            // sagitta outside the surface, so on a curved wall the straight void
                            // still reaches the face at the glyph's ends.
                            double emb = 0.05 + sag;   // the cutter rides OUTSIDE the chord, level with the surface
                            XYZ o, T, U; path.Frame(uc, emb, out o, out T, out U);
                            // CutThrough spans from emb in front to emb behind the wall. Engraving
                            // is capped at 90% of the width, so it never breaks through. Example:
                            // width 0.8 ft, Depth 0.1 m: min(0.72, 0.328) + emb.
                            double depth = tp.Mode == TextMode.CutThrough
                                ? path.Width + 2.0 * emb
                                : System.Math.Min(path.Width * 0.9, tp.Depth * Ft) + emb;
                            var vl = new FamilyKit.VoidLoop
                            {
                                Points = Map(path, g.Outer, o, T, uc), Normal = U.Multiply(-1), Depth = depth
                            };
                            foreach (var h in g.Holes) vl.Holes.Add(Map(path, h, o, T, uc));   // cut-outs of interior letters (a, d, O…)
                            voids.Add(vl);
                        }
                    }
                    catch { }   // a glyph that cannot be built is skipped — the rest is built
                }

                // A name not in the catalog gets a grey 200/200/200 material. An empty name gives
                // no material.
                var mat = MaterialCatalog.FindPelvatra(tp.Material) ?? (string.IsNullOrEmpty(tp.Material)
                          ? null : new MaterialInfo(tp.Material, 200, 200, 200, false));
                var mslot = new FamilyKit.Slot("Text Material", mat);
                mslot.Solids.AddRange(solids);

                int n;
                var fam = FamilyKit.Build(doc, false, FamilyPrefix + FacadeGenerator.HostKey(spec) + " - " + FamilyKit.Stamp(),
                    new List<FamilyKit.Slot> { mslot }, voids, out n);
                using (var t = new Transaction(doc, "Pelvatra - place text"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    var fi = FamilyKit.PlaceAtOrigin(doc, fam);
                    // voids only cut hosts Revit understands — a mass or a DirectShape wall
                    // gets the lettering on its face instead of a hang like 'Self intersection'
                    if (voids.Count > 0 && !Quiet.CanCut(host)) error = "Engraving not cut: this host (mass / DirectShape) cannot be cut by voids; the lettering is placed raised.";
                    else if (voids.Count > 0)
                    {
                        // A failed cut is reported in error; the placed lettering is kept.
                        try { InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, fi); }
                        catch (System.Exception ex) { error = "Void cut: " + ex.Message; }
                    }
                    try { doc.Regenerate(); } catch { }     // the void must know its host before we store its volume
                    SettingsStore.Save(fi, new PelvatraRecord { Kind = KindText, Settings = SettingsStore.Serialize(tp),
                        WallId = spec, Sig = HostRef.Signature(doc, spec) });
                    t.Commit();
                    AutoUpdate.Touch(doc, HostRef.HostUid(spec));
                    return fi;
                }
            }
            catch (System.Exception ex) { error = ex.Message; return null; }
            finally { AutoUpdate.Suppress--; }
        }

        // A new version REPLACES the old one: separate text families would stack over each
        // other on the wall (a second engraving cannot cut through the first).
        public static FamilyInstance Rebuild(Document doc, Wall wall, TextParameters tp, FamilyInstance old)
        {
            return Rebuild(doc, tp.OtherSide ? HostRef.OtherSide(wall.UniqueId) : wall.UniqueId, tp, old);
        }
        // The same, keyed by the host spec.
        public static FamilyInstance Rebuild(Document doc, string spec, TextParameters tp, FamilyInstance old)
        {
            // The old instance is removed before Create runs. If Create fails, both steps are rolled
            // back, the old instance stays and the result is null.
            using (var grp = new TransactionGroup(doc, "Pelvatra - rebuild text"))
            {
                grp.Start();
                Delete(doc, old);
                string ignored;
                var fi = Create(doc, spec, tp, out ignored);
                if (fi == null)
                {
                    grp.RollBack();
                    Log.Write("text rebuild failed: " + ignored);
                    return null;
                }
                grp.Assimilate();
                return fi;
            }
        }

        public static void Delete(Document doc, FamilyInstance old)
        {
            if (old == null || !old.IsValidObject) return;
            // The host is touched before the delete, outside the suppression.
            try { var orec = SettingsStore.Load(old); if (orec != null && !string.IsNullOrEmpty(orec.WallId)) AutoUpdate.Touch(doc, HostRef.HostUid(orec.WallId)); } catch { }
            AutoUpdate.Suppress++;
            try
            {
                using (var t = new Transaction(doc, "Pelvatra - remove text"))
                {
                    Quiet.Apply(t);
                    t.Start();
                    try
                    {
                        var fam = old.Symbol.Family;
                        var peers = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements().OfType<FamilyInstance>()
                            .Count(f => f.Symbol != null && f.Symbol.Family.UniqueId == fam.UniqueId);
                        // peers counts old itself. The family is deleted only with its last
                        // instance, which removes the instance too.
                        if (peers <= 1) doc.Delete(fam.Id); else doc.Delete(old.Id);
                    }
                    catch { }
                    t.Commit();
                }
            }
            finally { AutoUpdate.Suppress--; }
        }

        // Where the text starts on the wall — PosX/PosY relative to the wall's own footprint.
        public static XYZ Anchor(WallPath path, TextParameters tp)
        {
            double L = path.Length / Ft;
            // Example: PosX 25 on a 10 m wall gives u = 2.5 m.
            double u = L * tp.PosX / 100.0;
            // Mirrored paths store u measured from the other end.
            if (path.Mirrored) u = L - u;   // the layout coordinate (inner-face view), not the stored one
            return path.At(u * Ft, tp.PosY * Ft, 0);
        }

        // After the lettering is dragged or turned, re-homes it on the wall and face it now
        // sits on and rebuilds it there.
        public static bool Follow(Document doc, FamilyInstance inst, PelvatraRecord rec)
        {
            Transform tr;
            try { tr = inst.GetTransform(); } catch { return false; }
            if (tr == null) return false;
            // The instance is placed at the origin with an identity transform, so any origin
            // offset or turned or mirrored basis means it was dragged or rotated since it was
            // built.
            bool moved = tr.Origin.GetLength() > 0.0001, flipped = tr.BasisX.DotProduct(XYZ.BasisX) < 0.9999 || tr.HasReflection;
            if (!moved && !flipped) return false;    // still where it was built: nothing to do
            var tp = SettingsStore.Deserialize<TextParameters>(rec.Settings);
            if (tp == null) return false;
            Element e; List<Rect2> _; var path = HostRef.Resolve(doc, rec.WallId, out e, out _)?.Planar;
            if (path == null) return false;
            var anchor = Anchor(path, tp);
            var normal = path.Normal(path.Length / 2.0);
            double u; double v; path.UV(anchor, out u, out v);
            normal = path.Normal(u);
            var A = tr.OfPoint(anchor);    // where the lettering now is
            var N = tr.OfVector(normal);   // and which way its text now faces
            // dragged off the wall, or turned around: re-home it on the wall and face it now sits on
            string home = rec.WallId;
            WallPath hp = path;
            // 4.921259842519684 is 1.5 m in feet (1.5 / 0.3048). The lettering is re-homed when
            // its anchor now sits more than 1.5 m off the wall's face, or more than 0.5 m past
            // either end.
            if (System.Math.Abs(path.Off(A)) > 4.921259842519684 || !Within(path, A))
            {
                // dragged off onto ANOTHER wall: it moves there, on the side it entered from
                string other = NearestWall(doc, A, 4.921259842519684);
                // With no other wall within 1.5 m, or the same host, the text stays on its current
                // face and spec.
                if (other != null && other != HostRef.HostUid(home))
                {
                    home = other; tp.OtherSide = false;
                    Element he; List<Rect2> _2;
                    hp = HostRef.Resolve(doc, home, out he, out _2)?.Planar;
                    if (hp == null) return false;
                    double hv; hp.UV(A, out u, out hv);
                    // entered this wall past its middle line: switch to its other face
                    if (hp.Off(A) < -hp.Width * 0.5) { home = HostRef.OtherSide(home); tp.OtherSide = true; hp = HostRef.Resolve(doc, home, out he, out _2)?.Planar; }
                }
            }
            else if (N.DotProduct(normal) < -0.5 && HostRef.OtherSide(home) != home)
            {
                home = HostRef.OtherSide(home); tp.OtherSide = !tp.OtherSide;
                Element he; List<Rect2> _2;
                hp = HostRef.Resolve(doc, home, out he, out _2)?.Planar;
                if (hp == null) return false;
            }
            hp.UV(A, out u, out v);
            double hLen = hp.Length / Ft, hu = u / Ft;
            if (hp.Mirrored) hu = hLen - hu;   // store the layout coordinate, as the embed writes it
            // PosX is a percent of the length, clamped to -50..150, and Max(0.01) guards a
            // zero-length wall. Example: hu 12 m on a 10 m wall gives 120.
            tp.PosX = System.Math.Max(-50, System.Math.Min(150, hu / System.Math.Max(0.01, hLen) * 100));
            tp.PosY = v / Ft;
            return Rebuild(doc, home, tp, inst) != null;
        }

        // Is this point over this wall's footprint (plus half a metre at either end)?
        private static bool Within(WallPath p, XYZ q)
        {
            double u, v; p.UV(q, out u, out v);
            // 1.6404199475065615 is 0.5 m in feet. u is compared in feet against the path length.
            return u > -1.6404199475065615 && u < p.Length + 1.6404199475065615;
        }

        private static string NearestWall(Document doc, XYZ q, double maxDist)
        {
            // Starting at maxDist, walls farther than 1.5 m are never chosen. On a tie, the first
            // wall found is kept.
            string best = null; double bestD = maxDist;
            foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).ToElements().OfType<Wall>())
            {
                var bb = wall.get_BoundingBox(null);
                if (bb == null || q.X < bb.Min.X - maxDist || q.X > bb.Max.X + maxDist || q.Y < bb.Min.Y - maxDist || q.Y > bb.Max.Y + maxDist) continue;
                var p = WallPath.FromWall(wall);
                if (p == null || !Within(p, q)) continue;
                double d = System.Math.Abs(p.Off(q));
                if (d < bestD) { bestD = d; best = wall.UniqueId; }
            }
            return best;
        }

        // How far the path arcs across [u0,u1] from its own tangent — the cutter's extra embed.
        private static double Sagitta(WallPath path, double u0, double u1, double uc)
        {
            try
            {
                XYZ o, T, U; path.Frame(uc, 0, out o, out T, out U);
                double sag = 0;
                // Nine samples across the glyph, clamped to the path ends, measuring how far the
                // path leaves the tangent plane at uc.
                for (int i = 0; i <= 8; i++)
                {
                    double u = System.Math.Max(0, System.Math.Min(path.Length, u0 + (u1 - u0) * i / 8.0));
                    XYZ p, n; path.Frame(u, 0, out p, out T, out n);
                    sag = System.Math.Max(sag, System.Math.Abs(p.Subtract(o).DotProduct(U)));
                }
                // The extra embed is capped at 3 ft. A failed frame gives 0 (no extra embed).
                return System.Math.Min(sag, 3.0);
            }
            catch { return 0; }
        }

        private static void Flip(List<Pt2> pts, double L)
        {
            for (int i = 0; i < pts.Count; i++) pts[i] = new Pt2(L - pts[i].X, pts[i].Y);
        }

        // Glyph outline (baseline, feet) mapped onto the local tangent of the centerline:
        // u - uc along it from the frame origin o, and up along the wall's vertical.
        private static List<XYZ> Map(WallPath path, List<Pt2> poly, XYZ o, XYZ T, double uc)
        {
            var pts = new List<XYZ>(poly.Count);
            foreach (var p in poly)
                pts.Add(o.Add(T.Multiply(p.X * Ft - uc)).Add(path.Up.Multiply(p.Y * Ft)));
            return pts;
        }
    }

    // The zones text leaves on a wall: the rectangle of wall each text covers, padded by
    // the text margin, in the host's own coordinates (wall-local feet).
    public static class TextZones
    {
        private const double Ft = 1.0 / 0.3048;
        public const double Margin = 0.12;   // padding around the text's footprint

        public static List<Rect2> For(Document doc, string spec, WallPath path)
        {
            var res = new List<Rect2>();
            if (doc == null || path == null || string.IsNullOrEmpty(spec)) return res;
            string key = HostRef.HostUid(spec);
            foreach (var kv in FacadeService.Items(doc))
            {
                var rec = kv.Value;
                // Both faces share HostUid, so texts on either face are read here. Zone drops
                // those on the far face.
                if (rec.Kind != TextService.KindText || string.IsNullOrEmpty(rec.WallId) || HostRef.HostUid(rec.WallId) != key) continue;
                try
                {
                    var tp = SettingsStore.Deserialize<TextParameters>(rec.Settings);
                    if (tp == null) continue;
                    Element e; List<Rect2> _;
                    var tpath = HostRef.Resolve(doc, rec.WallId, out e, out _)?.Planar;
                    if (tpath == null) continue;
                    var z = Zone(tp, tpath, path);
                    if (z != null) res.Add(z.Value);
                }
                catch { }
            }
            return res;
        }

        // The text's footprint on the target wall: sample its extent across the text's whole
        // width at its bottom and top, and keep where those points land on the target's face.
        public static Rect2? Zone(TextParameters tp, WallPath tpath, WallPath target)
        {
            double L = tpath.Length / Ft;
            double startU, lineH;
            var glyphs = TextModel.OnWall(tp, L, out startU, out lineH);
            if (glyphs.Count == 0) return null;
            // In the text wall's own feet.
            double minx = double.MaxValue, maxx = double.MinValue, miny = double.MaxValue, maxy = double.MinValue;
            foreach (var g in glyphs)
            foreach (var p in g.Outer)
            {
                minx = System.Math.Min(minx, p.X); maxx = System.Math.Max(maxx, p.X);
                miny = System.Math.Min(miny, p.Y); maxy = System.Math.Max(maxy, p.Y);
            }
            if (tpath.Mirrored)   // the layout runs along the inner face; stored u comes back from the back
            {
                // Mirrored extents swap ends: 1..3 on L = 10 becomes 7..9.
                double nx = L - maxx, ny = L - minx; minx = nx; maxx = ny;
            }
            var mid = tpath.At((minx + maxx) / 2.0 * Ft, (miny + maxy) / 2.0 * Ft, 0);
            // A midpoint behind the target's centre plane (tolerance at least 0.02) belongs to the
            // other face, so no zone is returned.
            if (target.Off(mid) < -System.Math.Max(0.02, target.Width * 0.5)) return null;   // on the other wall
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            // 7 x-samples at the bottom and top (14 points), so a curved text path's bulge is
            // caught.
            for (int i = 0; i <= 6; i++)
            {
                // ALL of x: the ink reaches between the first and the last letter too
                double x = minx + (maxx - minx) * i / 6.0;
                foreach (var y in new[] { miny, maxy })
                {
                    double u, v; target.UV(tpath.At(x * Ft, y * Ft, 0), out u, out v);
                    u0 = System.Math.Min(u0, u); u1 = System.Math.Max(u1, u);
                    v0 = System.Math.Min(v0, v); v1 = System.Math.Max(v1, v);
                }
            }
            double m = Margin;
            // Coordinates go back through /Ft before the margin, so Margin is in the same unit as
            // the layout (0.12 on each side).
            return new Rect2(u0 / Ft - m, u1 / Ft + m, v0 / Ft - m, v1 / Ft + m);
        }

        public static string Key(List<Rect2> zones)
        {
            // No zones gives an empty key. Otherwise values are rounded to 3 decimals with the
            // invariant culture, so the key does not vary with locale, and zone order changes it.
            if (zones == null || zones.Count == 0) return "";
            var sb = new System.Text.StringBuilder("#T");
            foreach (var z in zones) foreach (double v in new[] { z.U0, z.U1, z.V0, z.V1 })
                sb.Append(System.Math.Round(v, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            return sb.ToString();
        }
    }
}
