using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RevitParametricFacade.Core
{
    // === what is chosen and what is drawn: spoken between the window and the drawing, so the drawing stays empty until asked ===
    public class SiteSession
    {
        /// <summary>
        /// Land, Notes and ViewCentre are metres from this origin, so changing it without Rebase
        /// shifts everything drawn.
        /// </summary>
        public double Lat0 = 31.9539, Lon0 = 35.9106;
        public string PlaceName = "";
        public List<Pt2> Land = new List<Pt2>();
        /// <summary>Notes kept where the person put them, in metres from the site - one per stroke, words roomed with
        ///  where they gather.  This is what becomes the study brief, not an internal stand-in.</summary>
        public List<SketchShape> Notes = new List<SketchShape>();
        public double North, MapFade = 0.85;
        public int MapStyle;            // SiteMapStyle
        /// <summary>
        /// Sixteen flags, one per study panel, all asked for by default.
        /// </summary>
        public bool[] Studies = { true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true };
        /// <summary>Empty - nothing has been pulled, so the drawing shows only what is already there.</summary>
        public SiteRaw Data;
        public double Radius = 500, ArrowWidth = 6;
        public string Project = "", Folder = "";
        public bool SaveJpg, SaveHtml, SaveEach, SavePdf = true, SavePng = true, BoardInRevit = true, OpenAfter = true;
        public bool RealHeights, KeepLandEmpty;
        public bool ImportTerrain = true, ImportBoundary = true, ImportBuildings = true, ImportRoads = true, ImportLocation = true, ImportTrees = true;
        /// <summary>Ground plane, streets, footpaths and the basin of water, drawn as thin real Toposolid surfaces - off leaves
        ///  only the terrain solid and the open spaces inside the site.</summary>
        public bool RoadSurfaces = true;
        /// <summary>The basin of water in the surroundings - material, centreline and land-cover polygons.  Off leaves only the
        ///  terrain solid (no flat ground plane) and the open spaces inside the site outline.</summary>
        public bool ImportWater = true;
        /// <summary>What each road family is made of, in the host project - chosen from the list the model carries, blank
        ///  where nothing suited it and the import falls back to what's there.  Ground and street are the two rows offered.</summary>
        public string MatGround = "", MatStreet = "", MatPath = "", MatBuilding = "", MatWater = "";
        /// <summary>Whether the terrain block is solid ground to that level or thin ground skinned over the surface, seen from outside.</summary>
        public int TerrainKind = 1;
        /// <summary>Where the person put the land on the map, before anything was downloaded.</summary>
        public Pt2 LandAt;
        /// <summary>The points picked on the map for the land, in the order they were laid.</summary>
        public List<Pt2> LandPicked;
        /// <summary>How thick the streets are drawn into the model - they are read onto the ground the same way as the land, and the
        ///  specs that carry overtaking and tree room scale off the same number.</summary>
        public double StreetThickness = 0.15;
        /// <summary>Metres taken around the site's own edge when the land is cut down to it - the buildings that stand around the site
        ///  go in as well, so a wall gets something to run up to.  40 keeps a block or two either side of a 200m brief.</summary>
        public double ImportMargin = 40;
        public Pt2 ViewCentre = new Pt2(0, 0);
        public double ViewScale = 0.6;

        /// <summary>Lets the land and the notes already laid be re-read from a different point as the centre of things,
        ///  without drawing them anywhere new - used when the search finds somewhere that is not what was asked for,
        ///  so nothing the man has placed moves.</summary>
        public void Rebase(double lat, double lon)
        {
            // Each point goes to latitude and longitude through the old origin, then back to
            // metres around the new one.
            Func<Pt2, Pt2> move = q =>
            {
                double[] g = Geo.ToLatLon(Lat0, Lon0, q.X, q.Y);
                return Geo.ToLocal(lat, lon, g[0], g[1]);
            };
            for (int i = 0; i < Land.Count; i++) Land[i] = move(Land[i]);
            foreach (SketchShape s in Notes)
                for (int i = 0; i < s.Count; i++)
                {
                    Pt2 q = move(s.At(i));
                    // Points are written back into P as interleaved x,y pairs, so each shape keeps
                    // its identity.
                    s.P[2 * i] = q.X; s.P[2 * i + 1] = q.Y;
                }
            // The view moves with the content, so it still looks at the same ground.
            ViewCentre = move(ViewCentre);
            // The origin has to change last: move reads Lat0 and Lon0, and setting them first
            // would send every point back onto itself.
            Lat0 = lat; Lon0 = lon;
        }
    }

    /// <summary>The vector tiles, which carry the site itself - ground, the streets on it and the buildings the study
    ///  works round.  Read at zoom 14 and kept on disk for a month, so moving the slider again
    ///  does not go back for them.</summary>
    public static class SiteTiles
    {
        /// <summary>
        /// The cache file names carry this zoom, so a changed zoom cannot pick up old tiles.
        /// </summary>
        const int Z = 14;
        const string TileJson = "https://tiles.openfreemap.org/planet";

        static string template;                // the address each tile sits under, looked up once a day

        static string Folder { get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pelvatra-vt"); } }

        /// <summary>The ground and the roads and buildings on it, as one list - read from every vector tile that
        ///  the radius around the point touches.</summary>
        public static void Read(SiteRaw r, double lat, double lon, double radius)
        {
            // every tile between the corners of the radius
            double dLat = radius / 111320, dLon = radius / (111320 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180)));
            // A degree of latitude is about 111320 m; a degree of longitude shrinks with cos(lat),
            // which is clamped at 0.05 so the divisor never reaches zero near the poles. For 500 m
            // at latitude 31.95 this gives 0.00449 degrees of latitude and 0.00529 of longitude.
            int x0 = MapTiles.TileX(lon - dLon, Z), x1 = MapTiles.TileX(lon + dLon, Z);
            // Tile rows count down from the north, so the northern edge gives the first row.
            int y0 = MapTiles.TileY(lat + dLat, Z), y1 = MapTiles.TileY(lat - dLat, Z);
            var want = new List<int[]>();
            for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) want.Add(new[] { x, y });
            // At most a 14 by 14 block of tiles is read.
            if (want.Count > 196) throw new Exception("the area is too large for the map tiles");
            // the tiles are fetched on up to eight threads at once rather than one by one
            var data = new byte[want.Count][];
            Exception last = null;
            object gate = new object();
            var run = new List<Thread>();
            // Starting at -1 makes the first Increment return 0, so each index is claimed by
            // exactly one worker.
            int next = -1;
            // Up to eight workers, fewer when there are fewer tiles.
            for (int w = Math.Min(8, want.Count); w-- > 0; )
            {
                var t = new Thread(() =>
                {
                    for (; ; )
                    {
                        int i = Interlocked.Increment(ref next);
                        if (i >= want.Count) break;
                        try { data[i] = Tile(want[i][0], want[i][1]); }
                        catch (Exception x) { lock (gate) last = x; Log.Write("vector tile " + want[i][0] + "/" + want[i][1] + ": " + SiteFetch.Deep(x)); }
                    }
                });
                // Background threads do not keep the process alive if a fetch hangs.
                t.IsBackground = true;
                t.Start();
                run.Add(t);
            }
            // wait for the workers, then retry the few tiles that are still missing one by one
            DateTime bail = DateTime.UtcNow.AddSeconds(Math.Min(300, 40 + 2.5 * Math.Max(0, want.Count - 16)));
            while (DateTime.UtcNow < bail)
            {
                bool alive = false;
                foreach (Thread t in run) if (t.IsAlive) alive = true;
                if (!alive) break;
                Thread.Sleep(50);
                Busy.Tick();
            }
            bool done = true;
            foreach (Thread t in run) if (t.IsAlive) done = false;
            int missing = 0;
            for (int i = 0; i < want.Count; i++) if (data[i] == null) missing++;
            // The retry only runs once every worker has stopped, so nothing else writes into data,
            // and only when six or fewer tiles are missing.
            if (done && missing > 0 && missing <= 6)
            {
                for (int i = 0; i < want.Count; i++)
                {
                    if (data[i] != null) continue;
                    try { data[i] = Tile(want[i][0], want[i][1]); }
                    catch (Exception x) { last = x; }
                    Busy.Tick();
                }
            }
            // One missing tile fails the whole read, so no partial area is ever decoded.
            for (int i = 0; i < want.Count; i++) if (data[i] == null) throw last ?? new Exception("the map tiles did not arrive in time");
            // Read appends to r.Ways, so the log counts only the ways this call added.
            int before = r.Ways.Count;
            for (int i = 0; i < want.Count; i++) Decode(r, data[i], want[i][0], want[i][1]);
            Log.Write("vector tiles: " + want.Count + " tiles, " + (r.Ways.Count - before) + " ways");
        }

        /// <summary>One tile from the map host, kept in the temp folder for a month so the same area is not
        ///  fetched again when the radius is changed or the run repeats.  When the host fails, the cloud
        ///  endpoint is asked instead if one is configured.</summary>
        static byte[] Tile(int x, int y)
        {
            string path = System.IO.Path.Combine(Folder, Z + "_" + x + "_" + y + ".pbf");
            // A cached tile counts for 30 days from its last write; if the read fails, the tile is
            // fetched again.
            try { if (System.IO.File.Exists(path) && (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(path)).TotalDays < 30) return System.IO.File.ReadAllBytes(path); }
            catch { }
            byte[] b = null;
            Exception mine = null;
            try { b = Get(Template().Replace("{z}", Z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString()), 15000); }
            catch (Exception e) { mine = e; }
            if (b == null)
            {
                // With no cloud endpoint, the map host's own error is what reaches the caller.
                if (!PelvatraCloud.Configured) throw mine;
                // If this fallback fails as well, its exception propagates.
                b = Get(PelvatraCloud.Endpoint + "/v1/tile/" + Z + "/" + x + "/" + y, 20000);
            }
            // Tiles are unzipped before caching, so the files on disk hold plain protobuf.
            b = Gunzip(b);
            // A failed cache write is ignored and the fetched tile is still returned.
            try { System.IO.Directory.CreateDirectory(Folder); System.IO.File.WriteAllBytes(path, b); }
            catch { }
            return b;
        }

        /// <summary>The address each tile sits under, read out of the TileJSON and kept on disk for a day,
        ///  so a move of the tile host is found without being written into the program.</summary>
        static string Template()
        {
            // Once looked up, the template is kept for the life of the process.
            if (template != null) return template;
            string hint = System.IO.Path.Combine(Folder, "tiles.txt");
            try
            {
                if (System.IO.File.Exists(hint) && (DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(hint)).TotalHours < 24)
                {
                    string t = System.IO.File.ReadAllText(hint).Trim();
                    // A cached hint is only trusted if it still contains the {z} placeholder.
                    if (t.Contains("{z}")) return template = t;
                }
            }
            catch { }
            var doc = MiniJson.Parse(Encoding.UTF8.GetString(Get(TileJson, 10000))) as Dictionary<string, object>;
            var tiles = doc != null && doc.ContainsKey("tiles") ? doc["tiles"] as List<object> : null;
            if (tiles == null || tiles.Count == 0) throw new Exception("map tile list not readable");
            // Only the first address in the TileJSON tiles list is used.
            template = Convert.ToString(tiles[0]);
            try { Directory.CreateDirectory(Folder); File.WriteAllText(hint, template); }
            catch { }
            return template;
        }

        /// <summary>One GET with the given timeout, the body returned as bytes.</summary>
        static byte[] Get(string url, int timeout)
        {
            NetTls.Setup();
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.UserAgent = SiteFetch.UserAgent;
            q.Timeout = timeout;
            q.ReadWriteTimeout = timeout;
            // This undoes HTTP content encoding only; a tile body that is itself gzipped is
            // handled by Gunzip.
            q.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            using (HttpWebResponse a = (HttpWebResponse)q.GetResponse())
            using (Stream s = a.GetResponseStream())
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        static byte[] Gunzip(byte[] b)
        {
            // Only data that starts with the gzip magic bytes is unzipped; anything else,
            // including null, is returned as is.
            if (b == null || b.Length < 2 || b[0] != 0x1f || b[1] != 0x8b) return b;
            using (MemoryStream m = new MemoryStream(b))
            using (System.IO.Compression.GZipStream z = new System.IO.Compression.GZipStream(m, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream()) { z.CopyTo(o); return o.ToArray(); }
        }

        // ---- reading Mapbox Vector Tiles: just the layers the site needs, everything else skimmed past ----
        static void Decode(SiteRaw r, byte[] tile, int tx, int ty)
        {
            var p = new Pb(tile, 0, tile.Length);
            while (p.More)
            {
                p.Next(out int field, out int type);
                // Field 3 of the tile message is a layer; every other field is skipped.
                if (field == 3 && type == 2) Layer(r, p.Sub(), tx, ty); else p.Skip(type);
            }
        }

        static void Layer(SiteRaw r, Pb p, int tx, int ty)
        {
            string name = "";
            // 4096 is the vector-tile default when a layer gives no extent.
            int extent = 4096;
            var keys = new List<string>();
            var vals = new List<object>();
            var feats = new List<Pb>();
            while (p.More)
            {
                p.Next(out int f, out int t);
                if (f == 1 && t == 2) name = p.Str();
                else if (f == 2 && t == 2) feats.Add(p.Sub());
                else if (f == 3 && t == 2) keys.Add(p.Str());
                else if (f == 4 && t == 2)
                {
                    Pb v = p.Sub();
                    object o = null;
                    while (v.More)
                    {
                        v.Next(out int vf, out int vt);
                        if (vf == 1 && vt == 2) o = v.Str();
                        else if (vf == 2 && vt == 5) o = v.F32();
                        else if (vf == 3 && vt == 1) o = v.F64();
                        else if ((vf == 4 || vf == 5) && vt == 0) o = (double)(long)v.V();
                        else if (vf == 6 && vt == 0) { ulong z = v.V(); o = (double)((long)(z >> 1) ^ -(long)(z & 1)); }
                        else if (vf == 7 && vt == 0) o = v.V() != 0;
                        else v.Skip(vt);
                    }
                    // Values are added even when unreadable, so their indices stay aligned with
                    // the feature tag pairs.
                    vals.Add(o);
                }
                else if (f == 5 && t == 0) extent = (int)p.V();
                else p.Skip(t);
            }
            // The filter runs after the whole layer is parsed, because the name need not come
            // before the features.
            if (name != "building" && name != "transportation" && name != "water" && name != "landcover" && name != "park" && name != "landuse")
                return;
            // At zoom 14 there are 16384 tiles along each side of the world.
            double n = Math.Pow(2, Z);
            Func<double, double, Pt2> place = (px, py) =>
            {
                // This is the inverse Web Mercator tile formula: tile column plus the fraction
                // within the tile, taken to degrees.
                double lo = (tx + px / extent) / n * 360 - 180;
                double la = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (ty + py / extent) / n))) * 180 / Math.PI;
                // Points are placed around r.Lat and r.Lon, not the lat and lon given to Read, so
                // the origin must be set before reading.
                return Geo.ToLocal(r.Lat, r.Lon, la, lo);
            };
            // Tiles carry a buffer past their edges; clipping to the tile's own square stops
            // neighbouring tiles from adding the same feature twice.
            var inside = new Clipper2Lib.RectD(0, 0, extent, extent);
            foreach (Pb fb in feats)
            {
                var tags = new Dictionary<string, object>();
                int type = 0;
                Pb geom = null;
                while (fb.More)
                {
                    fb.Next(out int f, out int t);
                    if (f == 2 && t == 2)
                    {
                        Pb pairs = fb.Sub();
                        while (pairs.More)
                        {
                            // Tags come as a key index then a value index; a lone trailing key is
                            // dropped, and indices out of range are ignored.
                            int k = (int)pairs.V();
                            if (!pairs.More) break;
                            int v = (int)pairs.V();
                            if (k < keys.Count && v < vals.Count) tags[keys[k]] = vals[v];
                        }
                    }
                    else if (f == 3 && t == 0) type = (int)fb.V();
                    else if (f == 4 && t == 2) geom = fb.Sub();
                    else fb.Skip(t);
                }
                if (geom == null) continue;
                // Missing or null tags read as empty; booleans come out as "True", which is why
                // the ramp test also accepts that.
                Func<string, string> s = k => !tags.ContainsKey(k) || tags[k] == null ? "" : Convert.ToString(tags[k], System.Globalization.CultureInfo.InvariantCulture);
                // Every number is stored as double in Layer, so integer tags qualify here;
                // anything else reads as 0.
                Func<string, double> d = k => tags.TryGetValue(k, out object o) && o is double ? (double)o : 0;
                List<List<Clipper2Lib.PointD>> rings = Geometry(geom);
                if (name == "transportation")
                {
                    // only lines are roads, and tunnels are left out - they do not lie on the ground
                    string brunnel = s("brunnel");
                    // Geometry type 2 is a line string.
                    if (type != 2 || brunnel == "tunnel") continue;
                    string cls = s("class"), sub = s("subclass"), kind = "road", layer;
                    switch (cls)
                    {
                        case "motorway": case "trunk": case "primary": case "secondary": case "tertiary":
                            layer = cls + (s("ramp") == "1" || s("ramp") == "True" ? "_link" : ""); break;
                        case "minor": layer = "residential"; break;
                        case "service": case "track": layer = cls; break;
                        case "busway": case "raceway": layer = "service"; break;
                        case "path":
                            kind = "path"; layer = sub.Length > 0 ? sub : "footway";
                            break;
                        case "rail": case "transit":
                            kind = "rail"; layer = cls; break;
                        // Any other class skips the whole feature: continue acts on the feature
                        // loop.
                        default: continue;
                    }
                    foreach (List<Clipper2Lib.PointD> ring in rings)
                    {
                        // Clipping can split one line into several pieces, and each becomes its
                        // own way.
                        var cut = Clipper2Lib.Clipper.RectClipLines(inside, new Clipper2Lib.PathD(ring));
                        foreach (Clipper2Lib.PathD piece in cut)
                        {
                            if (piece.Count < 2) continue;
                            var w = new OsmWay { Kind = kind, Sub = layer, Name = s("name") };
                            foreach (Clipper2Lib.PointD q in piece) w.Pts.Add(place(q.x, q.y));
                            r.Ways.Add(w);
                        }
                    }
                }
                else if (type == 3)
                {
                    string kind = "", sub = "";
                    switch (name)
                    {
                        case "building": kind = "building"; break;
                        case "water": kind = "water"; break;
                        case "park": kind = "green"; sub = "park"; break;
                        case "landcover":
                            string c = s("class"), sc = s("subclass");
                            switch (c)
                            {
                                case "wood": kind = "green"; sub = sc == "forest" ? "forest" : "wood"; break;
                                case "grass": kind = "green"; sub = sc.Length > 0 ? sc : "grass"; break;
                                case "farmland": kind = "green"; sub = sc == "orchard" || sc == "vineyard" ? "orchard" : "farmland"; break;
                                // Landcover classes not listed above are skipped.
                                default: continue;
                            }
                            break;
                        case "landuse":
                            string u = s("class");
                            if (u != "cemetery" && u != "playground" && u != "pitch" && u != "garden" && u != "stadium") continue;
                            kind = "green"; sub = u;
                            break;
                        default: continue;
                    }
                    foreach (List<Clipper2Lib.PointD> ring in rings)
                    {
                        if (ring.Count < 3) continue;
                        // the sign of the ring's area tells an outer ring from a hole
                        double signed = 0;
                        for (int i = 0; i < ring.Count; i++)
                        {
                            Clipper2Lib.PointD pr = ring[i], pn = ring[(i + 1) % ring.Count];
                            signed += pr.x * pn.y - pn.x * pr.y;
                        }
                        bool outer = signed > 0;
                        // holes are kept only in water, where they become waterholes
                        if (outer || kind == "water") foreach (Clipper2Lib.PathD loop in Clipper2Lib.Clipper.RectClip(inside, new Clipper2Lib.PathD(ring)))
                        {
                            if (loop.Count < 3) continue;
                            var w = new OsmWay { Kind = outer ? kind : "waterhole", Sub = sub, Closed = true };
                            if (kind == "building")
                            {
                                // render_min_height is where a raised part of the building starts off the ground
                                w.Height = d("render_height");
                                w.MinHeight = d("render_min_height");
                            }
                            foreach (Clipper2Lib.PointD q in loop) w.Pts.Add(place(q.x, q.y));
                            // The first point is repeated so every closed way ends where it
                            // starts.
                            w.Pts.Add(w.Pts[0]);
                            r.Ways.Add(w);
                        }
                    }
                }
            }
        }

        // the drawing commands of one feature, as rings in tile units
        static List<List<Clipper2Lib.PointD>> Geometry(Pb g)
        {
            var rings = new List<List<Clipper2Lib.PointD>>();
            List<Clipper2Lib.PointD> ring = null;
            long x = 0, y = 0;
            while (g.More)
            {
                ulong head = g.V();
                // The command id is in the low three bits and the repeat count in the rest.
                int cmd = (int)(head & 7), count = (int)(head >> 3);
                if (cmd == 1 || cmd == 2)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (!g.More) break;
                        ulong a = g.V(), b = g.V();
                        // Coordinates are zigzag deltas from a cursor that carries on across rings
                        // and commands.
                        x += (long)(a >> 1) ^ -(long)(a & 1);
                        y += (long)(b >> 1) ^ -(long)(b & 1);
                        // Every MoveTo starts a new ring, so a multipoint gives one ring per
                        // point.
                        if (cmd == 1) { ring = new List<Clipper2Lib.PointD>(); rings.Add(ring); }
                        if (ring != null) ring.Add(new Clipper2Lib.PointD(x, y));
                    }
                }
                else if (cmd == 7) { continue; }
                else break;
            }
            return rings;
        }

        // one tiny protocol-buffer reader, used for nothing but these tiles
        sealed class Pb
        {
            readonly byte[] b;
            public int P;
            readonly int end;
            public bool More { get { return P < end; } }
            public Pb(byte[] b, int start, int end) { this.b = b; this.P = start; this.end = end; }
            public ulong V()
            {
                ulong x = 0;
                // Varints hold 7 bits per byte, lowest group first; a clear top bit ends the
                // number.
                for (int shift = 0; ; shift += 7) { byte c = b[P++]; x |= (ulong)(c & 0x7f) << shift; if ((c & 0x80) == 0) break; }
                return x;
            }
            /// <summary>
            /// A key is the field number shifted left by three, with the wire type in the low three
            /// bits.
            /// </summary>
            public void Next(out int field, out int type) { ulong k = V(); field = (int)(k >> 3); type = (int)(k & 7); }
            /// <summary>
            /// A sub-reader shares the buffer and bounds itself to the embedded message, while the
            /// parent jumps past it.
            /// </summary>
            public Pb Sub() { int n = (int)V(); Pb s = new Pb(b, P, P + n); P += n; return s; }
            public string Str() { int n = (int)V(); string s = Encoding.UTF8.GetString(b, P, n); P += n; return s; }
            public double F32() { double d = BitConverter.ToSingle(b, P); P += 4; return d; }
            public double F64() { double d = BitConverter.ToDouble(b, P); P += 8; return d; }
            public void Skip(int type)
            {
                switch (type)
                {
                    case 0: V(); break;
                    case 1: P += 8; break;
                    case 2: int n = (int)V(); P += n; break;
                    case 5: P += 4; break;
                    // Group wire types and unknown types throw, which fails the decode of the tile
                    // and with it the whole Read.
                    default: throw new Exception("bad tile data");
                }
            }
        }
    }
}
