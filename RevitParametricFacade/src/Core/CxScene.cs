/*
 * Reads a line-based scene export into materials, component definitions and objects, brings each
 * object's triangles into world space, and measures its height and its smallest footprint
 * rectangle. Classify then gives each object a first role from its name or its shape. Analyse must
 * run after Classify, because it reads Role and Include. It clears and refills Walls, Slabs,
 * Pieces and Levels in a fixed order, since each step reads the lists the earlier steps built.
 * Within one object, a per-triangle used flag passes from wall finding to slab finding, so a face
 * goes to only one result. Summary and LevelFor read what Analyse leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// A scene exported from a modelling program: component definitions,
    /// objects with their own triangles and matrices, and materials.
    /// </summary>
    public class CxScene
    {
        /// <summary>
        /// Every coordinate read from the file and the translation entries of each matrix are
        /// multiplied by this (metres per foot). From then on all thresholds are in metres, as the
        /// comments below on slicing heights show.
        /// </summary>
        const double Ft = 0.3048;
        /// <summary>
        /// All numbers are parsed with the invariant culture, so '.' is the decimal mark whatever
        /// the machine's locale; a comma-decimal locale would otherwise misread or reject them.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public string From = "sketchup";
        public string Title = "";
        /// <summary>
        /// Keyed by the index given on each M line; triangles refer to materials by this index, and
        /// a later M line with the same index replaces the earlier entry.
        /// </summary>
        public Dictionary<int, CxMat> Mats = new Dictionary<int, CxMat>();
        /// <summary>
        /// Keyed by the D line's key. An O line links to a definition only if that definition's D
        /// line came earlier in the file.
        /// </summary>
        public Dictionary<string, CxDef> Defs = new Dictionary<string, CxDef>();
        public List<CxObject> Objects = new List<CxObject>();
        public List<CxWall> Walls = new List<CxWall>();
        public List<CxSlab> Slabs = new List<CxSlab>();
        public List<CxPiece> Pieces = new List<CxPiece>();
        /// <summary>
        /// Kept in ascending order by MakeLevels; LevelFor depends on that order.
        /// </summary>
        public List<double> Levels = new List<double>();
        public List<string> Notes = new List<string>();

        /// <summary>
        /// One infinite line in plan, shared by every wall-face cut that lies on it: direction
        /// angle in [0, π), signed normal offset C, sorted disjoint covered stretches Iv along the
        /// line, and the material of the first segment that created it.
        /// </summary>
        class FaceLine
        {
            public double Ang;
            public double C;
            public List<double[]> Iv = new List<double[]>();
            public int Mat = -1;
        }

        // ------------------------------------------------------------- reading

        public static CxScene Read(string path)
        {
            // Reader state: at most one of d and o is non-null. A D line clears o and an O line
            // clears d, so each T line attaches to whichever header came last.
            var s = new CxScene();
            CxDef d = null;
            CxObject o = null;
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                var l = line.TrimEnd('\r');
                // The record type is the first two characters, so shorter lines are skipped;
                // unknown prefixes fall through the switch unchanged.
                if (l.Length < 2) continue;
                switch (l.Substring(0, 2))
                {
                    case "T ":
                    {
                        // A T line holds a material index, then groups of nine numbers, each group
                        // three xyz vertices. Eleven fields is the minimum for one triangle; 20
                        // fields give bases 2 and 11, so two triangles, and a tail shorter than
                        // nine numbers is ignored.
                        var f = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length < 11) break;
                        int mat = int.Parse(f[1], IC);
                        // Triangles that come before any D or O header have nowhere to go and are
                        // dropped.
                        var list = d != null ? d.Tris : (o != null ? o.Own : null);
                        if (list == null) break;
                        // D throws on a malformed number, which aborts the whole Read rather than
                        // skipping the line.
                        Func<int, V3> v = k => new V3(D(f[k]) * Ft, D(f[k + 1]) * Ft, D(f[k + 2]) * Ft);
                        for (int base_ = 2; base_ + 8 < f.Length; base_ += 9)
                            list.Add(new CxTri { A = v(base_), B = v(base_ + 3), C = v(base_ + 6), Mat = mat });
                        break;
                    }
                    case "X ":
                    {
                        var f = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // An X line sets the matrix of the latest object only; one that follows a
                        // D header, or comes before any O, is ignored.
                        if (o == null || f.Length < 13) break;
                        for (int k = 0; k < 12; k++) o.M[k] = D(f[k + 1]);
                        // Only entries 3, 7 and 11 are converted to metres, so these are treated
                        // as lengths (the translation part), while the other nine entries stay
                        // unitless.
                        o.M[3] *= Ft; o.M[7] *= Ft; o.M[11] *= Ft;
                        break;
                    }
                    case "O ":
                    {
                        // Split into at most five fields, so the last field, "name|tag", may
                        // contain spaces. A definition field of "-" means no definition.
                        var f = l.Split(new[] { ' ' }, 5);
                        if (f.Length < 5) break;
                        var parts = f[4].Split('|');
                        o = new CxObject { Id = f[1], Kind = f[2], Def = f[3] == "-" ? "" : f[3],
                            Name = parts[0].Trim(), Tag = parts.Length > 1 ? parts[1].Trim() : "" };
                        CxDef dd;
                        // Uses counts how many objects refer to the definition.
                        if (o.Def != "" && s.Defs.TryGetValue(o.Def, out dd))
                        { o.DefRef = dd; dd.Uses++; }
                        // Clearing d sends the T lines that follow to this object's own triangle
                        // list, not to the last definition.
                        s.Objects.Add(o); d = null;
                        break;
                    }
                    case "D ":
                    {
                        // A missing key becomes "def". A repeated key replaces the dictionary
                        // entry, but objects already linked keep their reference to the earlier
                        // definition.
                        var f = l.Split(new[] { ' ' }, 3);
                        d = new CxDef { Key = f.Length > 1 ? f[1] : "def", Name = f.Length > 2 ? f[2].Trim() : "" };
                        s.Defs[d.Key] = d; o = null;
                        break;
                    }
                    case "M ":
                    {
                        // Colour channels pass through B, which clamps to 0..255 and yields 0 for
                        // text it cannot parse. The optional seventh field is the name and may
                        // contain spaces.
                        var f = l.Split(new[] { ' ' }, 7);
                        if (f.Length < 6) break;
                        var m = new CxMat { Index = int.Parse(f[1], IC), R = B(f[2]), G = B(f[3]), B = B(f[4]), A = B(f[5]),
                            Name = f.Length > 6 ? f[6].Trim() : "" };
                        s.Mats[m.Index] = m;
                        break;
                    }
                    case "MT":
                    {
                        // Attaches texture size and path to a material already read. Lines with
                        // the wrong field count or an unknown index are ignored, and a size that
                        // is unparsable or ≤ 0.0001 leaves the earlier value in place.
                        var f = l.Split(new[] { ' ' }, 5);
                        int i;
                        CxMat m;
                        if (f.Length != 5 || !int.TryParse(f[1], NumberStyles.Integer, IC, out i)
                            || !s.Mats.TryGetValue(i, out m)) break;
                        double w, h;
                        if (double.TryParse(f[2], NumberStyles.Float, IC, out w) && w > 0.0001) m.TexW = w;
                        if (double.TryParse(f[3], NumberStyles.Float, IC, out h) && h > 0.0001) m.TexH = h;
                        m.Tex = f[4].Trim();
                        break;
                    }
                    case "FR":
                    {
                        // Sets the source program and the rest-of-line title; missing fields keep
                        // the defaults.
                        var f = l.Split(new[] { ' ' }, 3);
                        if (f.Length > 1) s.From = f[1];
                        if (f.Length > 2) s.Title = f[2].Trim();
                        break;
                    }
                }
            }
            // bring every object into world space and measure it
            foreach (var ob in s.Objects)
            {
                // Each triangle from the object's Local list has its three vertices mapped through
                // the object's Apply, giving world coordinates in metres.
                ob.World = ob.Local.Select(t => new CxTri
                {
                    A = ob.Apply(t.A), B = ob.Apply(t.B), C = ob.Apply(t.C), Mat = t.Mat
                }).ToList();
            }
            // Objects with no triangles are removed before measuring, so Measure never sees an
            // empty list, which would leave the minimums at double.MaxValue.
            s.Objects.RemoveAll(ob => ob.World.Count == 0);
            foreach (var ob in s.Objects) Measure(ob);
            return s;
        }

        /// <summary>
        /// D throws FormatException on bad input; B never throws and falls back to 0.
        /// </summary>
        static double D(string v) { return double.Parse(v, NumberStyles.Float, IC); }
        static byte B(string v) { int i; int.TryParse(v, NumberStyles.Integer, IC, out i); return (byte)Math.Max(0, Math.Min(255, i)); }

        /// <summary>
        /// Uses the axis-aligned world box for height and centre, but takes length and width from
        /// the minimum-area rectangle of the plan-projected vertices, so a wall turned 45° still
        /// reports its true thickness.
        /// </summary>
        static void Measure(CxObject o)
        {
            o.MinX = o.MinY = o.MinZ = double.MaxValue;
            o.MaxX = o.MaxY = o.MaxZ = double.MinValue;
            var pts = new List<PointD>();
            foreach (var t in o.World)
            foreach (var p in new[] { t.A, t.B, t.C })
            {
                o.MinX = Math.Min(o.MinX, p.X); o.MinY = Math.Min(o.MinY, p.Y); o.MinZ = Math.Min(o.MinZ, p.Z);
                o.MaxX = Math.Max(o.MaxX, p.X); o.MaxY = Math.Max(o.MaxY, p.Y); o.MaxZ = Math.Max(o.MaxZ, p.Z);
                pts.Add(new PointD(p.X, p.Y));
            }
            o.Height = o.MaxZ - o.MinZ;
            double w, h, a;
            MinRect(pts, out w, out h, out a);
            o.Long = Math.Max(w, h); o.Short = Math.Min(w, h);
            // MinRect's angle is the direction of the side measured as w; when h is longer, a
            // quarter turn is added. Example: w 0.2, h 5, a 0 gives Long 5, Short 0.2, Angle π/2.
            o.Angle = w >= h ? a : a + Math.PI / 2;
            o.Centre = new V3((o.MinX + o.MaxX) / 2, (o.MinY + o.MaxY) / 2, (o.MinZ + o.MaxZ) / 2);
        }

        /// <summary>
        /// The smallest rectangle around a set of points, by rotating
        /// calipers over the convex hull. Bounding boxes lie about an
        /// item's size depending on how it is turned.
        /// </summary>
        public static void MinRect(List<PointD> pts, out double w, out double h, out double angle)
        {
            // With fewer than three hull points (coincident or collinear input), the result falls
            // back to the axis-aligned extent with angle 0; a single point gives all zeros.
            w = h = angle = 0;
            var hull = Hull(pts);
            if (hull.Count < 3) { if (pts.Count > 1) { var minX = pts.Min(p => p.x); var maxX = pts.Max(p => p.x);
                var minY = pts.Min(p => p.y); var maxY = pts.Max(p => p.y); w = maxX - minX; h = maxY - minY; } return; }
            double best = double.MaxValue;
            // A minimum rectangle has one side along some hull edge, so each edge is tried. The
            // hull is rotated into a frame whose x axis follows the edge, and its extents are
            // taken. Example: an axis-aligned 2 × 1 rectangle gives w 2, h 1, angle 0 on its first
            // bottom edge.
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i]; var b = hull[(i + 1) % hull.Count];
                double ang = Math.Atan2(b.y - a.y, b.x - a.x);
                double cs = Math.Cos(ang), sn = Math.Sin(ang);
                double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
                foreach (var p in hull)
                {
                    double u = p.x * cs + p.y * sn;
                    double v = -p.x * sn + p.y * cs;
                    x0 = Math.Min(x0, u); x1 = Math.Max(x1, u);
                    y0 = Math.Min(y0, v); y1 = Math.Max(y1, v);
                }
                double area = (x1 - x0) * (y1 - y0);
                // A new edge must beat the best area by 1e-9, so on ties the first edge found is
                // kept.
                if (area < best - 1e-9) { best = area; w = x1 - x0; h = y1 - y0; angle = ang; }
            }
        }

        /// <summary>
        /// Monotone-chain hull: points sorted by x then y, then a lower and an upper pass. Popping
        /// on cross ≤ 0 drops collinear points and leaves a counter-clockwise hull; the last point
        /// of each pass is removed because it starts the other pass.
        /// </summary>
        static List<PointD> Hull(List<PointD> pts)
        {
            var p = pts.Distinct().OrderBy(a => a.x).ThenBy(a => a.y).ToList();
            // Fewer than three distinct points are returned as they are, and MinRect then takes
            // its fallback.
            if (p.Count < 3) return p;
            Func<PointD, PointD, PointD, double> cross = (o, a, b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            var h = new List<PointD>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = h.Count;
                foreach (var q in pass == 0 ? p : Enumerable.Reverse(p))
                {
                    while (h.Count >= start + 2 && cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
                        h.RemoveAt(h.Count - 1);
                    h.Add(q);
                }
                h.RemoveAt(h.Count - 1);
            }
            return h;
        }

        // ------------------------------------------------------ classification

        // hints in several languages, so Arabic and English names both work.
        // The first word of each row is the role; the first row that matches wins.
        static readonly string[][] Words =
        {
            new[] { "Wall", "wall", "جدار", "حائط", "جدران", "mur", "pared", "wand" },
            new[] { "Floor", "floor", "slab", "أرض", "ارضية", "أرضية", "بلاطة", "بلاط", "sol", "suelo", "boden", "deck" },
            new[] { "Roof", "roof", "سقف", "سطح", "toit", "techo", "dach" },
            new[] { "Ceiling", "ceiling", "سقف معلق", "جبس", "plafond", "decke" },
            new[] { "Column", "column", "pillar", "عمود", "أعمدة", "colonne", "columna" },
            new[] { "Door", "door", "باب", "أبواب", "porte", "puerta", "tür" },
            new[] { "Window", "window", "شباك", "نافذة", "شبابيك", "fenetre", "fenêtre", "ventana", "fenster", "glazing" },
            new[] { "Planting", "tree", "plant", "palm", "bush", "shrub", "grass", "flower", "شجر", "شجرة", "نخل", "نبات", "زرع" },
            new[] { "Furniture", "chair", "table", "sofa", "couch", "bed", "desk", "cabinet", "wardrobe", "shelf",
                    "kitchen", "sink", "toilet", "wc", "bath", "lamp", "light", "tv", "stool", "bench", "armchair",
                    "furniture", "car", "person", "people", "human", "كرسي", "طاولة", "كنب", "سرير", "خزانة", "مطبخ",
                    "مغسلة", "حمام", "أثاث", "اثاث", "سيارة", "انسان", "شخص", "مكتب" },
            new[] { "Skip", "camera", "section plane", "guide", "axes" }
        };

        /// <summary>
        /// Joins name, tag, definition key and definition name, lowercases them, and searches for
        /// each hint as a substring. Rows are tried in order, so a name holding both "wall" and
        /// "lamp" becomes Wall. The first word of a row must be a CxRole member name, or Enum.Parse
        /// throws.
        /// </summary>
        static CxRole Hint(CxObject o)
        {
            var hay = (o.Name + " " + o.Tag + " " + o.Def + " " + (o.DefRef != null ? o.DefRef.Name : ""))
                .ToLowerInvariant();
            foreach (var group in Words)
                for (int i = 1; i < group.Length; i++)
                    if (hay.Contains(group[i])) return (CxRole)Enum.Parse(typeof(CxRole), group[0]);
            return CxRole.Auto;
        }

        /// <summary>The first guess before anything is tuned by hand.</summary>
        public void Classify()
        {
            foreach (var o in Objects)
            {
                var hint = Hint(o);
                // Wall shape: at most 0.8 thick in plan, at least 0.8 long and 1.5 high, and at
                // least twice as tall as thick; for example 0.2 × 4 × 2.8. Plate: at most 0.8
                // tall, with a footprint rectangle of at least 2 m².
                var wall = o.Short <= 0.8 && o.Long >= 0.8 && o.Height >= 1.5 && o.Height >= 2 * o.Short;
                var plate = o.Height <= 0.8 && o.Long * o.Short >= 2.0;
                double biggest = Math.Max(o.Long, o.Height);
                CxRole r;
                // Tried in order: name hint; then a component smaller than 4.5 that is not
                // wall-shaped is Furniture; then wall, plate or any size ≥ 3 is Architecture; then
                // a tall narrow post is Column. Wall, Floor and Roof hints all become
                // Architecture, leaving geometry to split them later. Example: a group 0.3 × 0.3 ×
                // 2.8 has biggest 2.8 and Long below 0.8, so it is a Column.
                if (hint != CxRole.Auto)
                {
                    if (hint == CxRole.Wall || hint == CxRole.Floor || hint == CxRole.Roof) { r = CxRole.Architecture; o.Why = hint + " in its name"; }
                    else if (hint == CxRole.Skip) { r = CxRole.Skip; o.Why = "name"; }
                    else { r = hint; o.Why = "name / tag"; }
                }
                else if (o.Kind == "component" && biggest < 4.5 && !wall) { r = CxRole.Furniture; o.Why = "component"; }
                else if (wall || plate || biggest >= 3.0) { r = CxRole.Architecture; o.Why = wall ? "wall shape" : plate ? "slab shape" : "large"; }
                else if (o.Short <= 0.8 && o.Height >= 2.0 && o.Long <= 0.8) { r = CxRole.Column; o.Why = "column shape"; }
                else { r = CxRole.Furniture; o.Why = "object"; }

                // Detected keeps the first guess while Role may be changed by hand later; only
                // Skip turns Include off.
                o.Detected = r;
                o.Role = r;
                o.Include = r != CxRole.Skip;
            }
        }

        // ------------------------------------------------------------ analysis

        /// <summary>
        /// Walls, slabs, openings and any furniture are pulled out of the model.
        /// </summary>
        public void Analyse()
        {
            // Every call rebuilds all results from scratch, so Analyse can run again after roles
            // are edited.
            Walls.Clear(); Slabs.Clear(); Pieces.Clear(); Notes.Clear(); Levels.Clear();

            // Only included objects with an architectural role are split into walls, slabs and
            // leftover parts.
            foreach (var o in Objects.Where(o => o.Include && (
                o.Role == CxRole.Architecture || o.Role == CxRole.Wall || o.Role == CxRole.Floor
                || o.Role == CxRole.Roof || o.Role == CxRole.Ceiling)).ToList())
                AnalyseArchitecture(o);

            // Slices and bands of one panel are merged before walls under 0.3 m long or high are
            // dropped. Stubs are gone before ends are joined, so they cannot pull corners. Slab
            // roles and openings then read the final walls.
            MergeWalls();
            Walls.RemoveAll(w => w.Length < 0.3 || w.Top - w.Base < 0.3);
            JoinWalls();
            SlabRoles();
            // Raster openings come first; an opening built from a door or window object then
            // replaces any raster opening it overlaps.
            FindOpenings();

            // doors and windows that are not within any wall, eg glass panes
            foreach (var o in Objects.Where(x => x.Include && (x.Role == CxRole.Door || x.Role == CxRole.Window)))
            {
                // A door or window that hangs on no wall is kept as a generic piece with its world
                // triangles.
                if (OpeningFromObject(o) == false)
                    Pieces.Add(new CxPiece { Role = CxRole.Generic, Tris = o.World, Name = o.Name, Source = o.Id });
            }
            foreach (var o in Objects.Where(x => x.Include && (x.Role == CxRole.Furniture || x.Role == CxRole.Planting
                || x.Role == CxRole.Generic || x.Role == CxRole.Column)))
                Pieces.Add(new CxPiece { Role = o.Role, Tris = o.World, Name = o.Name, Source = o.Id });

            // Levels come last, because they read the final floor slabs and wall bases.
            MakeLevels();
        }

        /// <summary>
        /// Counts only pieces; walls and slabs are counted separately in Summary.
        /// </summary>
        public int Count(CxRole r) { return Pieces.Count(p => p.Role == r); }

        // ----------------------------------------------------------- one object

        void AnalyseArchitecture(CxObject o)
        {
            // Triangles of 1e-6 m² or less are dropped; used is indexed in step with this filtered
            // list.
            var tris = o.World.Where(t => t.Area > 1e-6).ToList();
            var used = new bool[tris.Count];

            // split by layer when one object holds a whole building
            var zbreaks = SlabBreaks(tris, o);
            var bands = new List<double[]>();
            for (int i = 0; i + 1 < zbreaks.Count; i++)
                if (zbreaks[i + 1] - zbreaks[i] >= 0.9) bands.Add(new[] { zbreaks[i], zbreaks[i + 1] });
            if (bands.Count == 0) bands.Add(new[] { o.MinZ, o.MaxZ });

            // Objects marked Floor, Roof or Ceiling skip wall finding entirely and give only slabs
            // and leftovers.
            if (o.Role != CxRole.Floor && o.Role != CxRole.Roof && o.Role != CxRole.Ceiling)
                foreach (var band in bands) FindWalls(o, tris, used, band[0], band[1]);

            // Slabs are found after walls, so faces already claimed by walls cannot become slab
            // layers.
            FindSlabs(o, tris, used);

            var other = new List<CxTri>();
            for (int i = 0; i < tris.Count; i++) if (!used[i]) other.Add(tris[i]);
            if (other.Count > 0)
            {
                // The leftover is a roof when over 4 m² of it is sloped (|normal Z| between 0.15
                // and 0.97) and its face centres average above 60% of the height, measured with a
                // height of at least 1 m.
                bool steep = other.Where(t => { var n = Math.Abs(t.N.Z); return n > 0.15 && n < 0.97; }).Sum(t => t.Area) > 4.0
                             && other.Average(t => t.Center.Z) > o.MinZ + 0.6 * Math.Max(1, o.Height);
                Pieces.Add(new CxPiece
                {
                    Role = o.Role == CxRole.Roof || steep ? CxRole.Roof : CxRole.Generic,
                    Tris = other, Name = o.Name + (steep ? " - roof" : " - other parts"), Source = o.Id
                });
            }
        }

        // ------------------------------------------------ horizontal layer breaks

        // A very long model, eg an apartment block, is often one object. Only
        // the centres of the horizontal faces are sorted into layers, never the
        // vertices: the tallest vertex in the whole object may be the top of a
        // chimney or the edge of a roof far away.
        static List<double> SlabBreaks(List<CxTri> tris, CxObject o)
        {
            // Horizontal faces (|normal Z| ≥ 0.985) are grouped by their centre height rounded to
            // the centimetre.
            var shelf = new Dictionary<long, List<int>>(LongKey.Instance);
            for (int i = 0; i < tris.Count; i++)
            {
                if (Math.Abs(tris[i].N.Z) < 0.985) continue;
                long key = (long)Math.Round(tris[i].Center.Z * 100);
                List<int> l;
                if (!shelf.TryGetValue(key, out l)) shelf[key] = l = new List<int>();
                l.Add(i);
            }
            // Neighbouring centimetre groups are joined, so one floor modelled a hair out of level
            // stays one layer.
            Merge(shelf);
            // The object's own bottom and top are always breaks. A layer also becomes one only
            // with at least 1.5 m² of faces and a footprint that survives a 0.5 m inward offset.
            var cands = new List<double> { o.MinZ, o.MaxZ };
            foreach (var kv in shelf)
            {
                double area = 0;
                foreach (int i in kv.Value) area += tris[i].Area;
                if (area < 1.5) continue;
                if (!Fat(Shadow(tris, kv.Value), 0.5)) continue;
                cands.Add(kv.Key / 100.0);
            }
            var zs = new List<double>();
            // Sorted breaks within 5 cm of each other collapse to the higher one; 3.00 and 3.04
            // become 3.04.
            foreach (var z in cands.Distinct().OrderBy(v => v))
            {
                if (zs.Count == 0 || z - zs[zs.Count - 1] > 0.05) zs.Add(z);
                else zs[zs.Count - 1] = Math.Max(zs[zs.Count - 1], z);
            }
            return zs;
        }

        // Does this horizontal layer occupy ground of its own? A run of LED
        // tiles or a fascia lying flat is as thin as a slab, but it is narrow.
        static bool Fat(PathsD p, double half)
        {
            // Shrinking by half removes any part narrower than twice half, so a 0.6 m strip tested
            // with 0.5 vanishes; a remainder of 1e-4 m² or less counts as nothing.
            if (p == null || p.Count == 0) return false;
            var core = Clipper.InflatePaths(p, -half, JoinType.Miter, EndType.Polygon, 2.0, 3);
            return core.Count > 0 && Math.Abs(Clipper.Area(core)) > 1e-4;
        }

        // --------------------------------------------------------------- walls

        void FindWalls(CxObject o, List<CxTri> tris, bool[] used, double z0, double z1)
        {
            // slice across the height every 0.45 m, plus once near the top
            double thirds = z1 - z0, top = 0.25;
            // Example band 0–3: cuts at 0.35, 0.8, 1.25, 1.7, 2.15 and 2.6, then one more at 2.75.
            // Bands of 0.7 or less get no extra top cut.
            var zs = new List<double>();
            for (double z = z0 + Math.Min(0.35, thirds / 3); z < z1 - 0.05; z += 0.45) zs.Add(z);
            if (thirds > 0.7) zs.Add(z1 - top);

            var all = new List<CxWall>();
            foreach (var z in zs)
            {
                var segs = new List<double[]>();
                var segMat = new List<int>();
                for (int i = 0; i < tris.Count; i++)
                {
                    var t = tris[i];
                    if (Math.Abs(t.N.Z) > 0.2) continue; // faces taking part are vertical
                    CxMat gm;
                    // Faces with a glass material are not cut, so glazing does not form a wall
                    // face.
                    if (Mats.TryGetValue(t.Mat, out gm) && gm.Glass) continue;
                    var s = Cut(t, z);
                    // Cuts with a Manhattan length of 1 cm or less are dropped.
                    if (s == null || Math.Abs(s[2] - s[0]) + Math.Abs(s[3] - s[1]) <= 0.01) continue;
                    segs.Add(s); segMat.Add(t.Mat);
                }
                // Each slice pairs its faces on its own, so one wall yields a record per slice;
                // MergeWalls later joins them.
                foreach (var w in PairFaces(segs, segMat))
                {
                    w.Base = z0; w.Top = z1; w.Source = o.Id;
                    all.Add(w);
                }
            }
            // The same wall objects sit in Walls and in all, so the base and top refinement below
            // also changes the records in Walls.
            foreach (var w in all) Walls.Add(w);

            // the faces lying within each wall belong to it, and its vertical
            // faces give its real base and top
            foreach (var w in all)
            {
                // A triangle belongs to the wall when every vertex lies within its length (plus
                // half at each end), within half thickness plus 3 cm of the centre line, and
                // within the band ±3 cm. Horizontal caps are claimed too, but only vertical faces
                // set the real base and top, clamped to the band.
                var dir = w.Dir; var n = w.Nrm; var half = w.Thick / 2 + 0.03; var len = w.Length;
                double pz0 = double.MaxValue, pz1 = double.MinValue;
                var inside = new List<int>();
                for (int i = 0; i < tris.Count; i++)
                {
                    var t = tris[i];
                    var cz = t.Center.Z;
                    if (cz < z0 - 0.05 || cz > z1 + 0.05) continue;
                    bool on = true;
                    foreach (var p in new[] { t.A, t.B, t.C })
                    {
                        var d = p - w.A;
                        double a = d.Dot(dir), b = d.Dot(n);
                        if (a < -half || a > len + half || Math.Abs(b) > half || p.Z < z0 - 0.03 || p.Z > z1 + 0.03) { on = false; break; }
                    }
                    if (!on) continue;
                    inside.Add(i);
                    if (Math.Abs(t.N.Z) < 0.2)
                    {
                        pz0 = Math.Min(pz0, Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                        pz1 = Math.Max(pz1, Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                    }
                }
                if (pz1 > pz0) { w.Base = Math.Max(z0, pz0); w.Top = Math.Min(z1, pz1); }
                foreach (int i in inside) used[i] = true;
            }
        }

        /// <summary>A horizontal cut through triangle t at height z; null unless that cut
        /// crosses two of its edges.</summary>
        static double[] Cut(CxTri t, double z)
        {
            // Each edge whose ends lie strictly on opposite sides of z is interpolated. A vertex
            // exactly at z counts as neither side. Example: an edge from z 0 to 2 cut at 0.5 gives
            // f 0.25.
            var verts = new[] { t.A, t.B, t.C };
            var pts = new List<double[]>();
            for (int i = 0; i < 3; i++)
            {
                var p = verts[i]; var q = verts[(i + 1) % 3];
                if ((p.Z - z) * (q.Z - z) >= 0) continue;
                double f = (z - p.Z) / (q.Z - p.Z);
                pts.Add(new double[] { p.X + (q.X - p.X) * f, p.Y + (q.Y - p.Y) * f });
            }
            // two points is a straight cut; anything else is edge-on or a corner
            if (pts.Count != 2) return null;
            return new[] { pts[0][0], pts[0][1], pts[1][0], pts[1][1] };
        }

        /// <summary>Pair the two faces of each wall along their normal, then keep
        /// only the stretch both faces cover.</summary>
        static IEnumerable<CxWall> PairFaces(List<double[]> segs, List<int> segMat)
        {
            // Angles are folded into [0, π) so segments of opposite direction share a line. d is
            // the signed offset along the left normal; t0 and t1 are positions along the
            // direction.
            var faces = new List<FaceLine>();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                double ang = Math.Atan2(s[3] - s[1], s[2] - s[0]);
                if (ang < 0) ang += Math.PI;
                if (ang >= Math.PI - 1e-9) ang -= Math.PI;
                // collect the covered stretches along each face line
                double d = -Math.Sin(ang) * s[0] + Math.Cos(ang) * s[1]; // normal offset
                double t0 = Math.Cos(ang) * s[0] + Math.Sin(ang) * s[1];
                double t1 = Math.Cos(ang) * s[2] + Math.Sin(ang) * s[3];
                // A segment joins the first line within 0.012 rad and 8 mm of it, so a face cut
                // into many triangles collects into one line.
                var f = faces.FirstOrDefault(x => AngDiff(x.Ang, ang) < 0.012 && Math.Abs(OffsetAt(x, ang, d)) < 0.008);
                if (f == null) { f = new FaceLine { Ang = ang, C = d, Mat = segMat[i] }; faces.Add(f); }
                Add(f.Iv, Math.Min(t0, t1), Math.Max(t0, t1));
            }

            // every pair of faces close together: the ground they share is a wall
            var pairs = new List<object[]>();
            // Both orders are tried, and only pairs where b lies 4 cm to 85 cm on a's
            // positive-normal side are kept, so each wall is found once with a positive thickness.
            for (int i = 0; i < faces.Count; i++)
                for (int j = 0; j < faces.Count; j++)
                {
                    if (i == j) continue;
                    var a = faces[i]; var b = faces[j];
                    if (AngDiff(a.Ang, b.Ang) > 0.012) continue;
                    double gap = b.C - a.C;
                    if (gap < 0.04 || gap > 0.85) continue;
                    pairs.Add(new object[] { gap, a, b });
                }
            // thinnest first, so a thin wall claims its ground before a thicker
            // wall sharing the same line takes it too
            foreach (var p in pairs.OrderBy(x => (double)x[0]))
            {
                double thick = (double)p[0];
                var a = (FaceLine)p[1]; var b = (FaceLine)p[2];
                foreach (var o in Intersect(a.Iv, b.Iv))
                {
                    if (o[1] - o[0] < 0.25) continue;
                    double ang = a.Ang;
                    double c = (a.C + b.C) / 2;
                    double cs = Math.Cos(ang), sn = Math.Sin(ang);
                    // Points are rebuilt from line position t and offset c: t·(cos, sin) +
                    // c·(−sin, cos). Z is 0 because wall heights live in Base and Top.
                    var p0 = new V3(cs * o[0] - sn * c, sn * o[0] + cs * c, 0);
                    var p1 = new V3(cs * o[1] - sn * c, sn * o[1] + cs * c, 0);
                    Sub(a.Iv, o[0], o[1]); Sub(b.Iv, o[0], o[1]);
                    yield return new CxWall { A = p0, B = p1, Thick = thick, Mat = a.Mat >= 0 ? a.Mat : b.Mat };
                }
            }
        }

        static double x_PI(double a) { while (a > Math.PI) a -= Math.PI * 2; while (a < -Math.PI) a += Math.PI * 2; return a; }
        static double AngSigned(double a, double b) { return x_PI(b - a); }
        /// <summary>
        /// Smallest difference between two undirected line angles; 0.01 and π − 0.01 differ by
        /// 0.02.
        /// </summary>
        static double AngDiff(double a, double b)
        {
            double d = Math.Abs(a - b) % Math.PI;
            return Math.Min(d, Math.PI - d);
        }
        /// <summary>
        /// Difference between the line's normal offset and a segment's offset.
        /// </summary>
        static double OffsetAt(FaceLine x, double ang, double c) { return x.C - c; }

        /// <summary>
        /// Inserts a stretch, sorts by start, and merges overlaps or gaps up to 5 mm; [0,1] plus
        /// [1.004,2] becomes [0,2].
        /// </summary>
        static void Add(List<double[]> iv, double a, double b)
        {
            iv.Add(new[] { a, b });
            iv.Sort((p, q) => p[0].CompareTo(q[0]));
            var m = new List<double[]>();
            foreach (var v in iv)
                if (m.Count > 0 && v[0] <= m[m.Count - 1][1] + 0.005) m[m.Count - 1][1] = Math.Max(m[m.Count - 1][1], v[1]);
                else m.Add(new[] { v[0], v[1] });
            iv.Clear(); iv.AddRange(m);
        }

        /// <summary>
        /// All pairwise overlaps of positive length; since both inputs are disjoint, so are the
        /// results.
        /// </summary>
        static List<double[]> Intersect(List<double[]> a, List<double[]> b)
        {
            var r = new List<double[]>();
            foreach (var x in a) foreach (var y in b)
            {
                double lo = Math.Max(x[0], y[0]), hi = Math.Min(x[1], y[1]);
                if (hi > lo) r.Add(new[] { lo, hi });
            }
            return r;
        }

        /// <summary>
        /// Cuts [a,b] out of each stretch, dropping leftovers of 1 mm or less; [0,3] minus [1,2]
        /// leaves [0,1] and [2,3].
        /// </summary>
        static void Sub(List<double[]> iv, double a, double b)
        {
            var r = new List<double[]>();
            foreach (var x in iv)
            {
                if (x[1] <= a || x[0] >= b) { r.Add(x); continue; }
                if (x[0] < a - 0.001) r.Add(new[] { x[0], a });
                if (x[1] > b + 0.001) r.Add(new[] { b, x[1] });
            }
            iv.Clear(); iv.AddRange(r);
        }

        /// <summary>Two panels of the same wall that ended up as two records are
        /// joined into one. Repeat until nothing joins.</summary>
        void MergeWalls()
        {
            // A pass never adds walls, so repeating until the count stops falling always ends.
            while (true) { int before = Walls.Count; MergeOnce(); if (Walls.Count >= before) break; }
        }

        void MergeOnce()
        {
            // Each wall is compared only with walls already kept and merges into the first that
            // matches. A match needs the same angle within 0.012 rad, thickness within 2 cm, the
            // same source object, a centre line within 1 cm, heights overlapping by 5 cm, and plan
            // extents overlapping or within 2 cm.
            var keep = new List<CxWall>();
            foreach (var w in Walls)
            {
                var dir = w.Dir;
                double ang = Math.Atan2(dir.Y, dir.X);
                if (ang < 0) ang += Math.PI;
                if (ang >= Math.PI - 1e-9) ang -= Math.PI;
                double cs = Math.Cos(ang), sn = Math.Sin(ang);
                double d1 = -sn * w.A.X + cs * w.A.Y;
                double t0 = cs * w.A.X + sn * w.A.Y, t1 = cs * w.B.X + sn * w.B.Y;
                if (t0 > t1) { double z = t0; t0 = t1; t1 = z; }

                CxWall hit = null;
                foreach (var k in keep)
                {
                    var kd = k.Dir;
                    double kang = Math.Atan2(kd.Y, kd.X);
                    if (kang < 0) kang += Math.PI;
                    if (kang >= Math.PI - 1e-9) kang -= Math.PI;
                    if (AngDiff(kang, ang) > 0.012) continue;
                    if (Math.Abs(k.Thick - w.Thick) > 0.02) continue;
                    if (k.Source != w.Source) continue;
                    double kd1 = -sn * k.A.X + cs * k.A.Y;
                    if (Math.Abs(kd1 - d1) > 0.010) continue;
                    if (k.Top < w.Base + 0.05 || w.Top < k.Base + 0.05) continue;
                    double kt0 = cs * k.A.X + sn * k.A.Y, kt1 = cs * k.B.X + sn * k.B.Y;
                    if (kt0 > kt1) { double z = kt0; kt0 = kt1; kt1 = z; }
                    if (t1 < kt0 - 0.02 || t0 > kt1 + 0.02) continue;
                    hit = k;
                    // The kept wall stretches to the union of both extents, with A rebuilt at the
                    // lower line position; base and top widen to cover both.
                    double s0 = Math.Min(kt0, t0), e0 = Math.Max(kt1, t1);
                    k.A = new V3(cs * s0 - sn * kd1, sn * s0 + cs * kd1, 0);
                    k.B = new V3(cs * e0 - sn * kd1, sn * e0 + cs * kd1, 0);
                    k.Base = Math.Min(k.Base, w.Base);
                    k.Top = Math.Max(k.Top, w.Top);
                    break;
                }
                if (hit == null) keep.Add(w);
            }
            Walls.Clear(); Walls.AddRange(keep);
        }

        /// <summary>Where two walls meet near the end of one, move the end of
        /// that one to the meeting point, so corners close.</summary>
        void JoinWalls()
        {
            // Each end of each wall, A then B, moves to the nearest crossing with another wall
            // line that overlaps it in height by 10 cm. The crossing must lie within 0.75 × the
            // thicker wall + 6 cm of the end (0.21 for two 0.2 walls). Walls change in place, so
            // later walls see ends already moved.
            for (int i = 0; i < Walls.Count; i++)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    var w = Walls[i];
                    var end = pass == 0 ? w.A : w.B;
                    var far = pass == 0 ? w.B : w.A;
                    double best = double.MaxValue; V3 to = end;
                    for (int j = 0; j < Walls.Count; j++)
                    {
                        if (j == i) continue;
                        var o = Walls[j];
                        if (o.Top < w.Base + 0.1 || w.Top < o.Base + 0.1) continue;
                        V3 p;
                        if (!LineX(w.A, w.B, o.A, o.B, out p)) continue;
                        double gap = Math.Sqrt((p.X - end.X) * (p.X - end.X) + (p.Y - end.Y) * (p.Y - end.Y));
                        double limit = Math.Max(o.Thick, w.Thick) * 0.75 + 0.06;
                        if (gap > limit) continue;
                        // the meeting point must lie along the other wall
                        double along = (p - o.A).Dot(o.Dir);
                        // The crossing may lie past the other wall's ends by at most this wall's
                        // thickness plus 6 cm, which still lets a T or L corner close.
                        if (along < -w.Thick - 0.06 || along > o.Length + w.Thick + 0.06) continue;
                        // The crossing must lie beyond the far end in the direction of this end,
                        // so the end never moves past the far end.
                        if ((p - far).Dot(end - far) <= 0) continue; // on the same side as this end
                        if (gap < best) { best = gap; to = p; }
                    }
                    if (best < double.MaxValue)
                        if (pass == 0) w.A = new V3(to.X, to.Y, 0); else w.B = new V3(to.X, to.Y, 0);
                }
            }
        }

        /// <summary>
        /// Crossing of two infinite lines in plan. It returns false for zero-length or parallel
        /// input, and also when the sine of the angle between the lines is 0.26 or less (about
        /// 15°), so shallow angles are not treated as corners.
        /// </summary>
        static bool LineX(V3 a, V3 b, V3 c, V3 d, out V3 p)
        {
            p = a;
            double d1x = b.X - a.X, d1y = b.Y - a.Y, d2x = d.X - c.X, d2y = d.Y - c.Y;
            double den = d1x * d2y - d1y * d2x;
            if (Math.Abs(den) < 1e-9 * Math.Sqrt((d1x * d1x + d1y * d1y) * (d2x * d2x + d2y * d2y)) + 1e-12) return false;
            double t = ((c.X - a.X) * d2y - (c.Y - a.Y) * d2x) / den;
            p = new V3(a.X + d1x * t, a.Y + d1y * t, 0);
            // nearly parallel lines do not make a corner
            return Math.Abs(den) / Math.Sqrt((d1x * d1x + d1y * d1y) * (d2x * d2x + d2y * d2y)) > 0.26;
        }

        // ------------------------------------------------------------- openings

        public void FindOpenings()
        {
            foreach (var w in Walls)
            {
                var src = Objects.FirstOrDefault(o => o.Id == w.Source);
                if (src == null) continue;
                var dir = w.Dir; var n = w.Nrm;
                double len = w.Length, high = w.Top - w.Base;
                // Walls under 0.6 m long or high are not searched for openings.
                if (len < 0.6 || high < 0.6) continue;

                var parts = new List<CxTri>();
                foreach (var t in src.World)
                {
                    CxMat gm;
                    if (Mats.TryGetValue(t.Mat, out gm) && gm.Glass) continue;
                    bool hit = false;
                    // A triangle is a candidate if a vertex or its centre lies in the wall box
                    // widened by 5 cm. Large triangles whose first edge exceeds 30% of the wall
                    // length are kept even when none of their points does.
                    foreach (var p in new[] { t.A, t.B, t.C, t.Center })
                    {
                        var d = p - w.A;
                        double a = d.Dot(dir), b = d.Dot(n);
                        if (a > -0.05 && a < len + 0.05 && Math.Abs(b) < w.Thick / 2 + 0.05
                            && p.Z > w.Base - 0.05 && p.Z < w.Top + 0.05) { hit = true; break; }
                    }
                    if (!hit && (t.B - t.A).Len <= len * 0.3) continue;
                    parts.Add(t);
                }

                // rasterise on the wall face and read off the gaps
                const double res = 0.05;
                // 5 cm cells; a 4 × 2.8 m wall gives 80 × 56. Walls that would need more than
                // 400000 cells are skipped.
                int nu = (int)(len / res), nv = (int)(high / res);
                if (nu < 3 || nv < 3 || (long)nu * nv > 400000) continue;
                var hole = new bool[nu, nv];
                for (int u = 0; u < nu; u++)
                    for (int v = 0; v < nv; v++)
                    {
                        // Each cell centre is probed by a segment through the wall's full
                        // thickness plus 3 cm on each side; a cell that no candidate face crosses
                        // is a hole.
                        double sw = (u + 0.5) * res, sz = w.Base + (v + 0.5) * res;
                        var s = w.A + dir * sw; s.Z = sz;
                        var q0 = s - n * (w.Thick / 2 + 0.03);
                        var q1 = s + n * (w.Thick / 2 + 0.03);
                        bool g = false;
                        foreach (var t in parts)
                            if (SegTri(q0, q1, t)) { g = true; break; }
                        hole[u, v] = !g;
                    }

                // A four-connected flood fill gathers each hole region's bounding box and cell
                // count.
                var seen = new bool[nu, nv];
                for (int u = 0; u < nu; u++)
                    for (int v = 0; v < nv; v++)
                    {
                        if (!hole[u, v] || seen[u, v]) continue;
                        int ua = u, ub = u, va = v, vb = v, area = 0; bool edge = false;
                        var stack = new Stack<int[]>();
                        stack.Push(new[] { u, v }); seen[u, v] = true;
                        while (stack.Count > 0)
                        {
                            var c = stack.Pop(); area++;
                            ua = Math.Min(ua, c[0]); ub = Math.Max(ub, c[0]); va = Math.Min(va, c[1]); vb = Math.Max(vb, c[1]);
                            // Regions touching the wall's ends or top are gaps at the wall's edge,
                            // not openings; touching the bottom is allowed so that doors can reach
                            // the floor.
                            if (c[0] == 0 || c[0] == nu - 1 || c[1] == nv - 1) edge = true;
                            foreach (var dlt in new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } })
                            {
                                int x = c[0] + dlt[0], y = c[1] + dlt[1];
                                if (x < 0 || y < 0 || x >= nu || y >= nv || seen[x, y] || !hole[x, y]) continue;
                                seen[x, y] = true;
                                stack.Push(new[] { x, y });
                            }
                        }
                        double ow = (ub - ua + 1) * res, oh = (vb - va + 1) * res;
                        // Regions under 0.3 m in either direction, or filling less than 60% of
                        // their box, are rejected. Example: cells u 20–37 and v 0–41 make a 0.9 ×
                        // 2.1 opening from the base, so a door.
                        if (edge || ow < 0.3 || oh < 0.3 || area < 0.6 * (ub - ua + 1) * (vb - va + 1)) continue;
                        bool door = va * res < 0.08 && oh >= 1.5;
                        w.Openings.Add(new CxOpening
                        {
                            U0 = ua * res, U1 = (ub + 1) * res,
                            Z0 = w.Base + va * res, Z1 = w.Base + (vb + 1) * res,
                            Door = door
                        });
                    }
            }
        }

        /// <summary>Does the segment between two points cross this triangle: Moller-Trumbore.</summary>
        static bool SegTri(V3 a, V3 b, CxTri t)
        {
            // Möller–Trumbore with an unnormalised direction, so dist is the fraction along the
            // segment and a hit needs 0 ≤ dist ≤ 1; a determinant near zero (a face parallel to
            // the segment) never hits.
            var dir = b - a;
            var e1 = t.B - t.A; var e2 = t.C - t.A;
            var pvec = dir.Cross(e2);
            double det = e1.Dot(pvec);
            if (Math.Abs(det) < 1e-12) return false;
            double inv = 1.0 / det;
            var tv = a - t.A;
            double u = tv.Dot(pvec) * inv;
            if (u < -1e-9 || u > 1 + 1e-9) return false;
            var q = tv.Cross(e1);
            double v = dir.Dot(q) * inv;
            if (v < -1e-9 || u + v > 1 + 1e-9) return false;
            double dist = e2.Dot(q) * inv;
            return dist >= 0 && dist <= 1;
        }

        /// <summary>
        /// Picks the wall nearest the object's centre in the normal direction. The centre must lie
        /// along the wall, within half thickness + 0.2, and between base and top, and the object's
        /// long side must be within 0.2 rad of the wall. A false result tells Analyse to keep the
        /// object as a generic piece.
        /// </summary>
        bool OpeningFromObject(CxObject o)
        {
            // only cut a wall the object actually hangs on, and only so much of it
            var c = o.Centre;
            CxWall hit = null; double best = double.MaxValue, along = 0;
            foreach (var w in Walls)
            {
                var d = new V3(c.X, c.Y, 0) - w.A;
                double a = d.Dot(w.Dir), b = Math.Abs(d.Dot(w.Nrm));
                if (a < 0 || a > w.Length || b > w.Thick / 2 + 0.2 || c.Z < w.Base || c.Z > w.Top) continue;
                if (AngDiff(o.Angle, Math.Atan2(w.Dir.Y, w.Dir.X)) > 0.2) continue;
                if (b < best) { best = b; hit = w; along = a; }
            }
            if (hit == null) return false;
            double half = o.Long / 2;
            // Width is the object's Long, centred where the centre meets the wall and clamped to
            // the wall's ends; heights are clamped to the wall's base and top.
            var op = new CxOpening { U0 = Math.Max(0, along - half), U1 = Math.Min(hit.Length, along + half),
                Z0 = Math.Max(hit.Base, o.MinZ), Z1 = Math.Min(hit.Top, o.MaxZ), FromObject = o.Name };
            op.Door = o.Role == CxRole.Door || (op.Z0 - hit.Base < 0.1 && op.Height >= 1.6);
            hit.Openings.RemoveAll(x => x.U0 < op.U1 && op.U0 < x.U1 && x.Z0 < op.Z1 && op.Z0 < x.Z1);
            hit.Openings.Add(op);
            return true;
        }

        // --------------------------------------------------------------- slabs

        void FindSlabs(CxObject o, List<CxTri> tris, bool[] used)
        {
            // Only horizontal faces that walls did not claim are grouped into layers, by centre
            // height to the centimetre.
            var shelf = new Dictionary<long, List<int>>(LongKey.Instance);
            for (int i = 0; i < tris.Count; i++)
            {
                if (used[i]) continue;
                if (Math.Abs(tris[i].N.Z) < 0.985) continue;
                long key = (long)Math.Round(tris[i].Center.Z * 100);
                List<int> l;
                if (!shelf.TryGetValue(key, out l)) shelf[key] = l = new List<int>();
                l.Add(i);
            }
            // faces a centimetre apart count as one layer
            Merge(shelf);

            // Each layer's plan shadow is computed once, because the downward search below
            // compares many pairs.
            var shadows = shelf.ToDictionary(kv => kv.Key, kv => Shadow(tris, kv.Value));
            var slabs = new List<CxSlab>();
            var done = new HashSet<long>(LongKey.Instance);

            // walk down from the top so every slab finds its own bottom
            foreach (var key in shelf.Keys.OrderByDescending(k => k))
            {
                if (done.Contains(key)) continue;
                var area = shadows[key];
                double a1 = Math.Abs(Clipper.Area(area));
                if (a1 < 1.0) continue;
                if (!Fat(area, 0.2)) continue;
                double z = key / 100.0;

                // the slab below: the one whose shadow matches this one
                long below = long.MinValue;
                // Bottom search: lower layers 2 cm to 1.2 m down, nearest first; the first that
                // shares half of either shadow is the bottom.
                foreach (var k in shelf.Keys.Where(k => k < key && !done.Contains(k) && z - k / 100.0 <= 1.2 && z - k / 100.0 >= 0.02)
                                         .OrderByDescending(k => k))
                {
                    var a = shadows[k];
                    double both = Math.Abs(Clipper.Area(Clipper.Intersect(area, a, FillRule.NonZero, 3)));
                    if (both >= 0.5 * a1 || both >= 0.5 * Math.Abs(Clipper.Area(a)))
                        { below = k; break; }
                    // a partial overlap ends the search
                    if (both > 0.05 * a1) break;
                }

                var slab = new CxSlab { Top = z, Source = o.Id, Mat = tris[shelf[key][0]].Mat };
                // With a bottom, the outline is the union of both shadows, and the bottom layer is
                // marked done so it never becomes a top. Without one, only Floor or Roof objects
                // keep layers under 4 m², as slabs 2 cm thick.
                if (below != long.MinValue)
                {
                    slab.Bottom = below / 100.0;
                    slab.Outline = Clipper.Union(area, shadows[below], FillRule.NonZero, 3);
                    foreach (int i in shelf[below]) used[i] = true;
                    done.Add(below);
                }
                else
                {
                    if (o.Role != CxRole.Floor && o.Role != CxRole.Roof && a1 < 4.0) continue;
                    slab.Bottom = z - 0.02;
                    slab.Outline = area;
                }
                slab.Outline = Clean(slab.Outline);
                // Slabs whose cleaned outline is under 0.8 m² are not kept.
                if (slab.Area < 0.8) continue;

                foreach (int i in shelf[key]) used[i] = true;
                done.Add(key);
                // side faces of the slab belong to the slab
                for (int i = 0; i < tris.Count; i++)
                {
                    if (used[i] || Math.Abs(tris[i].N.Z) > 0.2) continue;
                    var t1 = tris[i];
                    if (Math.Min(t1.A.Z, Math.Min(t1.B.Z, t1.C.Z)) >= slab.Bottom - 0.01
                        && Math.Max(t1.A.Z, Math.Max(t1.B.Z, t1.C.Z)) <= slab.Top + 0.01)
                        used[i] = true;
                }
                slabs.Add(slab);
            }

            foreach (var s1 in slabs)
            {
                // The object's Floor, Roof or Ceiling role carries over; other slabs stay Auto for
                // SlabRoles.
                s1.Role = o.Role == CxRole.Roof ? CxRole.Roof : o.Role == CxRole.Ceiling ? CxRole.Ceiling
                    : o.Role == CxRole.Floor ? CxRole.Floor : CxRole.Auto;
                Slabs.Add(s1);
            }
        }

        /// <summary>A slab that walls end just below, with no wall standing on it and
        /// no slab above it, is a roof; any other slab is a floor.</summary>
        void SlabRoles()
        {
            // Nearby walls are those whose plan box overlaps the slab's bounds. Example: a slab
            // 3.0–3.2 with near wall tops at 3.0, no wall starting above, and no higher
            // overlapping slab is a roof.
            foreach (var s in Slabs.Where(x => x.Role == CxRole.Auto))
            {
                var b = Clipper.GetBounds(s.Outline);
                double x0 = Math.Min(b.left, b.right), x1 = Math.Max(b.left, b.right);
                double y0 = Math.Min(b.top, b.bottom), y1 = Math.Max(b.top, b.bottom);
                var near = Walls.Where(w => Math.Max(w.A.X, w.B.X) > x0 && Math.Min(w.A.X, w.B.X) < x1
                                         && Math.Max(w.A.Y, w.B.Y) > y0 && Math.Min(w.A.Y, w.B.Y) < y1).ToList();
                bool walled = near.Any(w => w.Top <= s.Bottom + 0.15 && w.Top >= s.Bottom - 0.4);
                bool above = near.Any(w => w.Base >= s.Top - 0.15);
                bool slabAbove = Slabs.Any(x => !ReferenceEquals(x, s) && x.Top > s.Top + 0.1
                    && Clipper.Intersect(x.Outline, s.Outline, FillRule.NonZero, 3).Count > 0);

                s.Role = walled && !above && !slabAbove ? CxRole.Roof : CxRole.Floor;
            }
        }

        /// <summary>
        /// Keys are walked in ascending order, and a key 1 cm above the previous one takes over its
        /// faces, so a run 300, 301, 302 ends as the single key 302.
        /// </summary>
        static void Merge(Dictionary<long, List<int>> map)
        {
            var keys = map.Keys.OrderBy(k => k).ToList();
            for (int i = 1; i < keys.Count; i++)
                if (keys[i] - keys[i - 1] <= 1 && map.ContainsKey(keys[i - 1]))
                { map[keys[i]].AddRange(map[keys[i - 1]]); map.Remove(keys[i - 1]); }
        }

        /// <summary>
        /// Each face is projected to plan and made counter-clockwise; near-zero triangles are
        /// dropped, and the rest are unioned with 3 decimals of precision.
        /// </summary>
        static PathsD Shadow(List<CxTri> tris, List<int> idx)
        {
            var ps = new PathsD();
            foreach (int i in idx)
            {
                var t = tris[i];
                var p = new PathD { new PointD(t.A.X, t.A.Y), new PointD(t.B.X, t.B.Y), new PointD(t.C.X, t.C.Y) };
                if (Clipper.Area(p) < 0) p.Reverse();
                if (Math.Abs(Clipper.Area(p)) > 1e-7) ps.Add(p);
            }
            return Clipper.Union(ps, null, FillRule.NonZero, 3);
        }

        static PathsD Clean(PathsD p)
        {
            // close small gaps and then snap near-collinear vertices
            var closed = Clipper.InflatePaths(Clipper.InflatePaths(p, 0.004, JoinType.Miter, EndType.Polygon, 2.0, 3), -0.004, JoinType.Miter, EndType.Polygon, 2.0, 3);
            var outp = new PathsD();
            foreach (var poly in closed)
            {
                var s = Simplify(poly, 0.003);
                if (s.Count < 3 || Math.Abs(Clipper.Area(s)) <= 0.01) continue;
                outp.Add(s);
            }
            return outp;
        }

        /// <summary>
        /// Removes any vertex closer than tol to the line through its neighbours, repeating until
        /// nothing changes, and never going below three points. Example: a (0,0), b (1,0.002), c
        /// (2,0) give d 0.004 and len 2, so 0.002 &lt; 0.003 and b goes.
        /// </summary>
        static PathD Simplify(PathD q, double tol)
        {
            var p = new PathD(q);
            bool again = true;
            while (again && p.Count > 3)
            {
                again = false;
                for (int i = 0; i < p.Count; i++)
                {
                    if (p.Count <= 3) break;
                    var a = p[(i + p.Count - 1) % p.Count];
                    var b = p[i];
                    var c = p[(i + 1) % p.Count];
                    double d = Math.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
                    double len = Math.Sqrt((c.x - a.x) * (c.x - a.x) + (c.y - a.y) * (c.y - a.y));
                    if (len < 1e-9 || d / len < tol) { p.RemoveAt(i); again = true; i--; }
                }
            }
            return p;
        }

        // --------------------------------------------------------------- levels

        void MakeLevels()
        {
            // Floor tops, ascending, become levels when more than 0.6 above the last level.
            var bases = Slabs.Where(s => s.Role == CxRole.Floor).Select(s => s.Top).OrderBy(v => v).ToList();
            foreach (var z in bases)
                if (Levels.Count == 0 || z - Levels[Levels.Count - 1] > 0.6) Levels.Add(z);

            // wall bases add levels; with no floor and no wall, the objects' bottoms do
            var walled = new List<double>(Walls.Select(w => w.Base));
            // With no floor and no wall, the bottoms of included objects stand in for levels.
            if (Levels.Count == 0 && walled.Count == 0) walled.AddRange(Objects.Where(o => o.Include).Select(o => o.MinZ));
            // A wall base farther than 0.6 from every level adds a level, and the list is
            // re-sorted so it stays ascending.
            foreach (var z in walled.OrderBy(v => v))
                if (!Levels.Any(l => Math.Abs(l - z) <= 0.6))
                { Levels.Add(z); Levels.Sort(); }
        }

        /// <summary>
        /// Returns the highest level not more than 0.3 above z. Below every level it gives the
        /// lowest, and with none it gives 0. Example: levels 0 and 3 give 3 for z 2.8, but 0 for z
        /// 2.6.
        /// </summary>
        public double LevelFor(double z)
        {
            double best = Levels.Count > 0 ? Levels[0] : 0;
            foreach (var l in Levels) if (l <= z + 0.3) best = l;
            return best;
        }

        // --------------------------------------------------------------- report

        public string Summary()
        {
            // Doors and windows are counted only from wall openings; roofs add roof slabs and roof
            // pieces; families count distinct definition keys among included furniture and
            // planting objects.
            int doors = Walls.Sum(w => w.Openings.Count(o => o.Door));
            int wins = Walls.Sum(w => w.Openings.Count(o => !o.Door));
            var lines = new List<string>();
            lines.Add(Walls.Count + " walls");
            lines.Add(doors + " doors");
            lines.Add(wins + " windows");
            lines.Add(Slabs.Count(x => x.Role == CxRole.Floor) + " floors");
            int roofs = Slabs.Count(x => x.Role == CxRole.Roof) + Pieces.Count(p => p.Role == CxRole.Roof);
            if (roofs > 0) lines.Add(roofs + " roofs");
            int ceil = Slabs.Count(x => x.Role == CxRole.Ceiling);
            if (ceil > 0) lines.Add(ceil + " ceilings");
            int fam = Objects.Where(o => o.Include && (o.Role == CxRole.Furniture || o.Role == CxRole.Planting) && o.DefRef != null)
                .Select(o => o.Def).Distinct().Count();
            int furn = Pieces.Count(p => p.Role == CxRole.Furniture || p.Role == CxRole.Planting);
            if (furn > 0) lines.Add(furn + " furniture / objects" + (fam > 0 ? " (" + fam + " families)" : ""));
            int other = Pieces.Count(p => p.Role == CxRole.Generic || p.Role == CxRole.Column);
            if (other > 0) lines.Add(other + " other parts as Generic Models");
            lines.Add(Levels.Count + " levels");
            return string.Join(" · ", lines);
        }
    }
}
