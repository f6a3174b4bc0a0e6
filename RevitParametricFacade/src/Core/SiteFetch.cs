/*
 * Gathers raw site context for the design tools from public web services: geocoding, a year of
 * climate, ground levels and OpenStreetMap features. Fetch runs its stages one after another, each
 * in its own try block, so a failed stage adds a line to Notes instead of aborting. Context
 * fetches only the map layers; it tries vector tiles first and runs two Overpass queries side by
 * side. Overpass calls race several servers on background threads, and terrain tiles download on
 * up to six workers. Answers and tiles are cached on disk, and every OSM element passes through
 * Osm into the shared SiteRaw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Has no instance state; the only mutable statics are UserAgent and the elevation-service
    /// timestamp lastMeteo.
    /// </summary>
    public static class SiteFetch
    {
        /// <summary>
        /// Sent as the User-Agent header by every request helper below; as a public writable field,
        /// a change applies to all later requests.
        /// </summary>
        public static string UserAgent = "Pelvatra-Revit-SiteAnalysis/1.0 (architecture plug-in)";

        /// <summary>
        /// Downloads url with a GET and returns the whole body as text. The timeout, in
        /// milliseconds, covers getting the response and each read of its stream, and gzip or
        /// deflate bodies are unpacked automatically. The body is decoded as UTF-8 whatever charset
        /// the server names. A non-success status surfaces as a WebException from GetResponse,
        /// which MeteoHeights inspects for its retries.
        /// </summary>
        static string Get(string url, int timeout)
        {
            // Called before every request in Get, Post, PostJson and GetBytes alike, so no caller
            // has to do it first.
            NetTls.Setup();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UserAgent;
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Same as Get, but sends form as a URL-encoded POST body; the caller must escape it, as
        /// OverpassPost does with "data=" plus the escaped query.
        /// </summary>
        static string Post(string url, string form, int timeout)
        {
            NetTls.Setup();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "POST";
            r.ContentType = "application/x-www-form-urlencoded";
            r.UserAgent = UserAgent;
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The using block closes the request stream, which finishes the body before
            // GetResponse is called below.
            byte[] body = Encoding.UTF8.GetBytes(form);
            using (Stream os = r.GetRequestStream()) os.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Same as Post but with a JSON body; used only for the prefixed host in OverpassPost,
        /// which receives the query wrapped as an object with a single "q" field.
        /// </summary>
        static string PostJson(string url, string json, int timeout)
        {
            NetTls.Setup();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = "POST";
            r.ContentType = "application/json";
            r.UserAgent = UserAgent;
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream os = r.GetRequestStream()) os.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Public Overpass endpoints that OverpassPost asks all at once. List order sets no
        /// priority: whichever server answers first wins.
        /// </summary>
        static readonly string[] OverpassServers = {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
            "https://maps.mail.ru/osm/tools/overpass/api/interpreter",
            "https://overpass.private.coffee/api/interpreter",
            "http://overpass-api.de/api/interpreter"
        };

        /// <summary>Asks every server at once and takes the first full answer; one can be down, busy or without the area.</summary>
        static string OverpassPost(string q, int timeout)
        {
            // Built fresh on each call, with the optional configured host placed ahead of the
            // public ones.
            List<string> hosts = new List<string>();
            // The "pelvatra:" prefix (9 characters, stripped with Substring(9)) marks the host that
            // takes a JSON body. If reading its configuration fails, that host is only skipped.
            try { if (PelvatraCloud.Configured) hosts.Add("pelvatra:" + PelvatraCloud.Endpoint + "/v1/osm"); }
            catch { }
            hosts.AddRange(OverpassServers);
            string result = null;
            Exception last = null;
            // Counts workers still running. Each worker decrements it in its finally block, so the
            // wait loop can stop early once all have finished without a usable answer.
            int left = hosts.Count;
            object gate = new object();
            foreach (string h in hosts)
            {
                // Copied into a local inside the loop, so each thread's delegate holds its own
                // host.
                string url = h;
                System.Threading.Thread w = new System.Threading.Thread(delegate ()
                {
                    try
                    {
                        // our own Overpass answers in seconds what the public mirrors take 15-50 to read
                        string a = url.StartsWith("pelvatra:")
                            ? PostJson(url.Substring(9), MiniJson.Write(MiniJson.Obj("q", q)), timeout)
                            : Post(url, "data=" + Uri.EscapeDataString(q), timeout);
                        // An answer whose "remark" field reports a runtime error is treated like a
                        // failure, so a complete answer from another server can still win.
                        if (a != null && a.IndexOf("\"remark\"", StringComparison.Ordinal) >= 0 && a.IndexOf("runtime error", StringComparison.OrdinalIgnoreCase) >= 0) a = null;
                        // Only a body starting with "{" counts as an answer; an HTML error page or
                        // an empty body records an exception instead.
                        if (a != null && a.TrimStart().StartsWith("{"))
                        {
                            // Under the lock only the first answer is kept. Later answers from
                            // slower servers are ignored, and their threads simply run to the end.
                            lock (gate) { if (result == null) { result = a; Log.Write("overpass: answer from " + url); } }
                        }
                        else lock (gate) { last = new Exception("no data from " + url); }
                    }
                    catch (Exception ex) { lock (gate) { last = ex; } Log.Write("overpass " + url + ": " + Deep(ex)); }
                    finally { lock (gate) left--; }
                });
                // Background threads do not keep the process alive, so workers still waiting on
                // slow servers after a return finish or time out on their own.
                w.IsBackground = true;
                w.Start();
            }
            // The overall wait uses the same timeout as each request. For example, 90000 gives
            // each server 90 s and the caller at most about 90 s, even if some servers never
            // reply.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (DateTime.UtcNow < end)
            {
                // Polled every 100 ms. A stored answer returns at once; left reaching zero means
                // every server finished without one, so waiting longer is pointless.
                lock (gate) { if (result != null) return result; if (left <= 0) break; }
                System.Threading.Thread.Sleep(100);
	                // Busy.Tick runs on the calling thread between polls while the workers wait on
	                // the network.
	                Busy.Tick();
            }
            // One last check, because an answer can arrive between the final poll and the
            // deadline.
            lock (gate) { if (result != null) return result; }
            // Rethrows whichever failure was stored last, from any host. If no server failed or
            // returned a non-JSON body, the timeout message is used instead.
            throw last ?? new Exception("OpenStreetMap did not answer in time");
        }

        /// <summary>What a closed server page actually said, not just "(400) Bad Request".</summary>
        public static string Deep(Exception ex)
        {
            // Walks the InnerException chain, joining messages as "outer -> inner -> innermost";
            // the result goes into log lines and into the Notes shown to the user.
            string s = ex.Message;
            for (Exception i = ex.InnerException; i != null; i = i.InnerException) s += " -> " + i.Message;
            return s;
        }

        /// <summary>
        /// Formats with at most five decimals and a dot separator regardless of the machine's
        /// culture, as the URLs and queries need. For example, 52.5200066 becomes "52.52001" and
        /// 350.0 becomes "350".
        /// </summary>
        static string F(double v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reads a JSON array of numbers from a parsed object. A null dictionary, a missing key or
        /// a non-list value gives an empty array. Entries that are not doubles, such as nulls,
        /// become NaN, so indexes stay aligned with the matching time list.
        /// </summary>
        public static double[] Arr(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || !(v is List<object>)) return new double[0];
            List<object> l = (List<object>)v;
            double[] a = new double[l.Count];
            for (int i = 0; i < l.Count; i++) a[i] = l[i] is double ? (double)l[i] : double.NaN;
            return a;
        }

        /// <summary>Ground levels on an n by n grid over a local rectangle.</summary>
        public static double[] Grid(double lat0, double lon0, double x0, double y0, double x1, double y1, int n, Action<double> progress)
        {
            // Points are laid out row by row, with j stepping from y0 to y1 and i from x0 to x1,
            // so column i of row j lands at index j*n+i. The edges are included: i = 0 gives x0
            // and i = n-1 gives x1.
            var pts = new List<double[]>();
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    pts.Add(Geo.ToLatLon(lat0, lon0, x0 + (x1 - x0) * i / (n - 1), y0 + (y1 - y0) * j / (n - 1)));
            // Geo.ToLatLon returns lat, lon pairs that Heights reads as [0] and [1].
            return Heights(pts, progress);
        }

        /// <summary>Ground level for every point: terrain tiles first, weather service as fallback.</summary>
        public static double[] Heights(List<double[]> pts, Action<double> progress)
        {
            // Any exception from the tile path, including one failed download, sends every point
            // to the fallback; one call never mixes the two sources.
            double[] h = null;
            try { h = TileHeights(pts, progress); }
            catch (Exception ex) { Log.Write("terrain tiles: " + ex.Message); h = null; }
            if (h != null) return h;
            return MeteoHeights(pts, progress);
        }

        /// <summary>Terrarium encoding used by the tile service.</summary>
        public static double DecodeTerrarium(Color c) { return c.R * 256.0 + c.G + c.B / 256.0 - 32768.0; }

        /// <summary>
        /// Tiles are stored here in one subfolder per zoom, named x_y.png, and later calls read
        /// them back without any expiry.
        /// </summary>
        static string TileFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvatra", "terrain"); }
        }

        /// <summary>
        /// Chooses one zoom, downloads the tiles covering all points, then interpolates each point
        /// between four pixels.
        /// </summary>
        static double[] TileHeights(List<double[]> pts, Action<double> progress)
        {
            // The bounding box of all points in degrees decides both the zoom and which tiles are
            // fetched.
            double latMin = double.MaxValue, latMax = double.MinValue, lonMin = double.MaxValue, lonMax = double.MinValue;
            foreach (double[] p in pts) { latMin = Math.Min(latMin, p[0]); latMax = Math.Max(latMax, p[0]); lonMin = Math.Min(lonMin, p[1]); lonMax = Math.Max(lonMax, p[1]); }
            // finest zoom that keeps the area within a few tiles
            int z = 15;
            // Starting at zoom 15, the zoom drops until the box spans at most 16 tiles, but never
            // below 5, so a very large box can still need more. For example, 3 by 2 tiles at zoom
            // 15 stops at once, while 6 by 5 (30 tiles) drops to zoom 14, roughly 3 by 3.
            while (z > 5)
            {
                int w = MapTiles.TileX(lonMax, z) - MapTiles.TileX(lonMin, z) + 1;
                // Tile rows grow southwards, so the northern edge latMax has the smaller row and
                // latMin the larger one.
                int h = MapTiles.TileY(latMin, z) - MapTiles.TileY(latMax, z) + 1;
                if (w * h <= 16) break;
                z--;
            }
            int tx0 = MapTiles.TileX(lonMin, z), tx1 = MapTiles.TileX(lonMax, z);
            int ty0 = MapTiles.TileY(latMax, z), ty1 = MapTiles.TileY(latMin, z);
            List<int[]> want = new List<int[]>();
            for (int tx = tx0; tx <= tx1; tx++)
                for (int ty = ty0; ty <= ty1; ty++) want.Add(new[] { tx, ty });
            // Tiles are keyed by x in the upper 32 bits and y in the lower 32; for example, x 3, y
            // 5 gives 3 * 2^32 + 5. The uint cast keeps a y value from sign-extending into the x
            // half.
            Dictionary<long, Bitmap> tiles = new Dictionary<long, Bitmap>(LongKey.Instance);
            // The matching finally disposes every bitmap in tiles on any exit, whether the result
            // is returned or an exception is thrown; only this method holds them.
            try
            {
                // The first tile is fetched on the calling thread before any worker starts, so an
                // error on it propagates straight out and no threads are created.
                tiles[(long)want[0][0] << 32 | (uint)want[0][1]] = TerrainTile(z, want[0][0], want[0][1]);
                int got = 1;
                Exception fail = null;
                object gate = new object();
                if (progress != null) { try { progress(0.9 * got / want.Count); } catch { } }
                // several at a time, so a ground box near a tile edge does not cost six round trips one after another
                List<System.Threading.Thread> hands = new List<System.Threading.Thread>();
                int next = 1;
                // Up to six workers share the remaining tiles. With a single tile none start, and
                // the wait loop below finds none alive and leaves at once.
                for (int n = 0; n < Math.Min(6, want.Count - 1); n++)
                {
                    System.Threading.Thread t = new System.Threading.Thread(delegate ()
                    {
                        while (true)
                        {
                            int i;
                            // Each worker claims the next index under the lock. It stops when none
                            // are left or once any worker has recorded a failure, so one bad tile
                            // halts further downloads.
                            lock (gate) { if (next >= want.Count || fail != null) break; i = next++; }
                            try
                            {
                                Bitmap bm = TerrainTile(z, want[i][0], want[i][1]);
                                // The dictionary is written only under the lock, since several
                                // workers add to it at once.
                                lock (gate) { tiles[(long)want[i][0] << 32 | (uint)want[i][1]] = bm; got++; }
                            }
                            catch (Exception ex) { lock (gate) { fail = ex; break; } }
                        }
                    });
                    t.IsBackground = true;
                    t.Start();
                    hands.Add(t);
                }
                // Polls every 100 ms and reports progress on a 0 to 0.9 scale; the interpolation
                // reports 1.0 when it finishes.
                while (true)
                {
                    bool alive = false;
                    foreach (System.Threading.Thread t in hands) if (t.IsAlive) alive = true;
                    int done;
                    lock (gate) done = got;
                    if (progress != null) { try { progress(0.9 * done / want.Count); } catch { } }
                    if (!alive) break;
                    System.Threading.Thread.Sleep(100);
                }
                // Any worker failure fails the whole tile path, and Heights then falls back to the
                // elevation service.
                if (fail != null) throw fail;
                double[] res = new double[pts.Count];
                // At zoom z the world is 2^z tiles of 256 pixels across. fx and fy are the point's
                // Web Mercator pixel coordinates at that zoom, shifted half a pixel so that whole
                // values fall on pixel centres.
                double nT = Math.Pow(2, z);
                for (int idx = 0; idx < pts.Count; idx++)
                {
                    double lat = pts[idx][0], lon = pts[idx][1];
                    double lr = lat * Math.PI / 180.0;
                    double fx = (lon + 180.0) / 360.0 * nT * 256.0 - 0.5;
                    double fy = (1 - Math.Log(Math.Tan(lr) + 1 / Math.Cos(lr)) / Math.PI) / 2.0 * nT * 256.0 - 0.5;
                    // ix, iy is the pixel to the upper left and dx, dy the fractions towards the
                    // next one; for example, fx 1000.3 gives ix 1000 and dx 0.3.
                    int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
                    double dx = fx - ix, dy = fy - iy;
                    // bilinear between four pixels of the elevation map
                    Func<int, int, double> px = delegate (int gx, int gy)
                    {
                        // gx >> 8 divides by 256 to find the tile; the pixel within it is what
                        // remains after subtracting tx * 256.
                        int tx = gx >> 8, ty = gy >> 8;
                        Bitmap bm;
                        if (!tiles.TryGetValue((long)tx << 32 | (uint)ty, out bm))
                        {
                            // A neighbour pixel outside the fetched block, possible for points on
                            // its border, is read from the nearest fetched tile, clamped to that
                            // tile's edge, so the lookup below cannot miss.
                            tx = Math.Max(tx0, Math.Min(tx1, tx)); ty = Math.Max(ty0, Math.Min(ty1, ty));
                            bm = tiles[(long)tx << 32 | (uint)ty];
                            gx = Math.Max(tx * 256, Math.Min(tx * 256 + 255, gx));
                            gy = Math.Max(ty * 256, Math.Min(ty * 256 + 255, gy));
                        }
                        // Terrarium packs height as R*256 + G + B/256 - 32768. For example, R 128,
                        // G 100, B 128 gives 32768 + 100 + 0.5 - 32768 = 100.5, while R 128, G 0,
                        // B 0 gives 0.
                        return DecodeTerrarium(bm.GetPixel(gx - tx * 256, gy - ty * 256));
                    };
                    double e00 = px(ix, iy), e10 = px(ix + 1, iy), e01 = px(ix, iy + 1), e11 = px(ix + 1, iy + 1);
                    // Blends the four heights along x first, then along y; with dx and dy both 0
                    // the result is exactly e00.
                    res[idx] = (e00 * (1 - dx) + e10 * dx) * (1 - dy) + (e01 * (1 - dx) + e11 * dx) * dy;
                }
                if (progress != null) { try { progress(1.0); } catch { } }
                return res;
            }
            finally { foreach (Bitmap bm in tiles.Values) bm.Dispose(); }
        }

        /// <summary>One terrain tile, cached on disk.</summary>
        static Bitmap TerrainTile(int z, int x, int y)
        {
            // The cache path is built from zoom, x and y, so every later call needing the same
            // tile reuses it.
            string file = Path.Combine(TileFolder, z + "\\" + x + "_" + y + ".png");
            byte[] img = null;
            // A cached file is used as is, with no age check.
            if (File.Exists(file)) img = File.ReadAllBytes(file);
            if (img == null)
            {
                Exception last = null;
                // Two download attempts with a 400 ms pause between them; if both fail, the last
                // exception is rethrown.
                for (int attempt = 0; attempt < 2 && img == null; attempt++)
                {
                    try { img = GetBytes("https://s3.amazonaws.com/elevation-tiles-prod/terrarium/" + z + "/" + x + "/" + y + ".png", 10000); }
                    catch (Exception wex) { last = wex; if (attempt == 0) System.Threading.Thread.Sleep(400); }
                }
                if (img == null) throw last ?? new Exception("terrain tile not read");
                // A failed cache write is ignored; the tile is still used from memory.
                try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, img); } catch { }
            }
            // The decoded image is copied into a new Bitmap so the stream and the Image can be
            // disposed here. The caller owns the returned bitmap and disposes it.
            using (MemoryStream ms = new MemoryStream(img))
            using (Image napkin = Image.FromStream(ms))
                return new Bitmap(napkin);
        }

        /// <summary>
        /// Like Get, but returns raw bytes and asks for no decompression, because the tiles are PNG
        /// images.
        /// </summary>
        static byte[] GetBytes(string url, int timeout)
        {
            NetTls.Setup();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UserAgent;
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Time of the last elevation request, shared by all calls, so request spacing holds across
        /// calls as well as within one.
        /// </summary>
        static DateTime lastMeteo = DateTime.MinValue;

        /// <summary>
        /// Fallback ground levels from the elevation service, returned in the same order as pts.
        /// </summary>
        static double[] MeteoHeights(List<double[]> pts, Action<double> progress)
        {
            double[] h = new double[pts.Count];
            // Points are sent 100 at a time as comma-separated latitude and longitude lists.
            const int batch = 100;
            for (int i0 = 0; i0 < pts.Count; i0 += batch)
            {
                var sbLat = new StringBuilder(); var sbLon = new StringBuilder();
                for (int i = i0; i < Math.Min(pts.Count, i0 + batch); i++)
                {
                    if (i > i0) { sbLat.Append(','); sbLon.Append(','); }
                    sbLat.Append(F(pts[i][0])); sbLon.Append(F(pts[i][1]));
                }
                string url = "https://api.open-meteo.com/v1/elevation?latitude=" + sbLat + "&longitude=" + sbLon;
                string resp = null;
                for (int attempt = 0; resp == null; attempt++)
                {
                    // Keeps at least 1100 ms between requests; for example, 300 ms after the
                    // previous request the thread sleeps about 800 ms first. The time is stamped
                    // before the request, so a slow answer counts towards the gap.
                    double wait = 1100 - (DateTime.Now - lastMeteo).TotalMilliseconds;
                    if (wait > 0) System.Threading.Thread.Sleep((int)wait);
                    lastMeteo = DateTime.Now;
                    try { resp = Get(url, 30000); }
                    catch (WebException wex)
                    {
                        var webResp = wex.Response as HttpWebResponse;
                        // Only a 429, a 5xx or a failure with no response at all is retried; any
                        // other HTTP error is rethrown as is.
                        if (webResp != null && (int)webResp.StatusCode != 429 && (int)webResp.StatusCode < 500) throw;
                        // After the sixth failed attempt (attempt 5) it gives up with a readable
                        // message. Before that it waits 2, 4, 8, 16 and 32 s, on top of the 1100
                        // ms spacing.
                        if (attempt >= 5) throw new Exception("the ground level service is busy (too many requests). Wait a minute and try again.");
                        System.Threading.Thread.Sleep(2000 * (1 << attempt));
                    }
                }
                // The reply's elevation array is read in the order the points were sent.
                double[] el = Arr(MiniJson.Parse(resp) as Dictionary<string, object>, "elevation");
                // Heights are placed by position within the batch. If fewer values come back, the
                // remaining entries stay 0; extra values are ignored.
                for (int i = 0; i < el.Length && i0 + i < h.Length; i++) h[i0 + i] = el[i];
                // Reports the share of points sent so far, capped at 1; for example, 250 points
                // report 0.4, 0.8 and 1.0.
                if (progress != null) { try { progress(Math.Min(1.0, (i0 + batch) / (double)pts.Count)); } catch { } }
            }
            return h;
        }

        /// <summary>
        /// Uses only the first match and returns false when nothing matches. Network or HTTP errors
        /// are not caught and propagate. Missing lat or lon parse as 0, and a missing name falls
        /// back to the query text.
        /// </summary>
        public static bool Search(string q, out double lat, out double lon, out string name)
        {
            lat = lon = 0; name = "";
            var arr = MiniJson.Parse(Get("https://nominatim.openstreetmap.org/search?format=jsonv2&limit=1&q=" + Uri.EscapeDataString(q), 20000)) as List<object>;
            // arr is also null when the response is not a JSON list.
            if (arr == null || arr.Count == 0) return false;
            var d = arr[0] as Dictionary<string, object>;
            lat = double.Parse(MiniJson.Str(d, "lat", "0"), CultureInfo.InvariantCulture);
            lon = double.Parse(MiniJson.Str(d, "lon", "0"), CultureInfo.InvariantCulture);
            name = MiniJson.Str(d, "display_name", q);
            return true;
        }

        /// <summary>
        /// Fills one SiteRaw stage by stage, reporting progress at fixed fractions between 0.02 and
        /// 1.0 along the way.
        /// </summary>
        public static SiteRaw Fetch(double lat, double lon, double radius, List<Pt2> site, Action<double, string> progress)
        {
            // Climate covers the previous calendar year, the latest one that is already complete.
            var d = new SiteRaw { Lat = lat, Lon = lon, Radius = radius, Year = DateTime.UtcNow.Year - 1 };
            if (site != null) d.Site = site;
            // Progress callbacks are wrapped so that an exception from the caller's handler cannot
            // break the fetch.
            Action<double, string> step = delegate (double p, string s) { if (progress != null) { try { progress(p, s); } catch { } } };

            step(0.02, "Address (OpenStreetMap Nominatim)");
            // Each stage has its own try block; a failure adds a line to Notes and skips the rest
            // of that stage, so Fetch still returns a SiteRaw when every service is unreachable.
            try
            {
                var r = MiniJson.Parse(Get("https://nominatim.openstreetmap.org/reverse?format=jsonv2&zoom=17&addressdetails=1&lat=" + F(lat) + "&lon=" + F(lon), 20000)) as Dictionary<string, object>;
                d.Place = MiniJson.Str(r, "display_name", "");
                var a = r != null && r.ContainsKey("address") ? r["address"] as Dictionary<string, object> : null;
                if (a != null)
                {
                    // Road falls back to pedestrian, and city to town, village, then county,
                    // taking the first one present.
                    d.Road = MiniJson.Str(a, "road", MiniJson.Str(a, "pedestrian", ""));
                    d.City = MiniJson.Str(a, "city", MiniJson.Str(a, "town", MiniJson.Str(a, "village", MiniJson.Str(a, "county", ""))));
                    d.Country = MiniJson.Str(a, "country", "");
                }
            }
            catch (Exception ex) { d.Notes.Add("Address not found: " + ex.Message); }

            step(0.12, "Climate of " + d.Year + " (Open-Meteo archive)");
            try
            {
                string u = "https://archive-api.open-meteo.com/v1/archive?latitude=" + F(lat) + "&longitude=" + F(lon) +
                    "&start_date=" + d.Year + "-01-01&end_date=" + d.Year + "-12-31" +
                    "&daily=temperature_2m_max,temperature_2m_min,temperature_2m_mean,precipitation_sum,shortwave_radiation_sum,sunshine_duration,wind_speed_10m_max" +
                    "&hourly=wind_speed_10m,wind_direction_10m,relative_humidity_2m&wind_speed_unit=ms&timezone=auto";
                // Wind speed is requested in m/s and times in the site's local time zone.
                var r = MiniJson.Parse(Get(u, 60000)) as Dictionary<string, object>;
                d.TimeZone = MiniJson.Str(r, "timezone", "");
                // The elevation the climate service reports is kept; the ground grid fills it in
                // from its centre only if it is still NaN.
                if (r.ContainsKey("elevation") && r["elevation"] is double) d.Elevation = (double)r["elevation"];
                var daily = r["daily"] as Dictionary<string, object>;
                var hourly = r["hourly"] as Dictionary<string, object>;
                object tv;
                if (daily.TryGetValue("time", out tv) && tv is List<object>)
                {
                    List<object> tt = (List<object>)tv;
                    d.Days = new string[tt.Count];
                    for (int i = 0; i < tt.Count; i++) d.Days[i] = Convert.ToString(tt[i]);
                }
                d.TMax = Arr(daily, "temperature_2m_max"); d.TMin = Arr(daily, "temperature_2m_min"); d.TMean = Arr(daily, "temperature_2m_mean");
                d.Rain = Arr(daily, "precipitation_sum"); d.Rad = Arr(daily, "shortwave_radiation_sum"); d.Sun = Arr(daily, "sunshine_duration"); d.WindMax = Arr(daily, "wind_speed_10m_max");
                d.WS = Arr(hourly, "wind_speed_10m"); d.WD = Arr(hourly, "wind_direction_10m"); d.RH = Arr(hourly, "relative_humidity_2m");
            }
            catch (Exception ex) { d.Notes.Add("Climate data not available: " + ex.Message); }

            step(0.4, "Ground levels (terrain tiles)");
            // If ground levels fail, GN is set to 0 with an empty grid, so readers can tell from
            // GN that no grid exists.
            try
            {
                // A 13 by 13 grid centred on the site, its side 1.2 times the radius clamped to
                // 120..1200. For example, radius 500 gives span 600 and step 50; radius 50 gives
                // span 120 and step 10.
                int n = 13;
                double span = Math.Max(120.0, Math.Min(radius * 1.2, 1200.0));
                double step0 = span / (n - 1);
                d.GN = n; d.GStep = step0; d.Grid = new double[n * n];
                var gp = new List<double[]>();
                // gx runs along columns and gy along rows, both from -span/2 to +span/2, matching
                // the row-major order used by Grid.
                for (int iy = 0; iy < n; iy++)
                    for (int ix = 0; ix < n; ix++)
                    { double gx = -span / 2 + ix * step0, gy = -span / 2 + iy * step0; gp.Add(Geo.ToLatLon(lat, lon, gx, gy)); }
                d.Grid = Heights(gp, null);
                // (n/2)*n + n/2 is the centre sample, index 84 for n = 13.
                if (double.IsNaN(d.Elevation)) d.Elevation = d.Grid[(n / 2) * n + n / 2];
            }
            catch (Exception ex) { d.Notes.Add("Ground levels not available: " + ex.Message); d.GN = 0; d.Grid = new double[0]; }

            step(0.6, "Buildings, roads, green and amenities (OpenStreetMap)");
            try
            {
                string near = "(around:" + F(radius) + "," + F(lat) + "," + F(lon) + ")";
                // Buildings are fetched only within 350 of the point, while every other layer uses
                // the full radius.
                string nearB = "(around:" + F(Math.Min(radius, 350.0)) + "," + F(lat) + "," + F(lon) + ")";
                // All layers go into one union. "out geom" puts each element's points inline,
                // which Osm needs, and caps the answer at 6000 elements.
                string q = "[out:json][timeout:60];(way[building]" + nearB + ";way[highway]" + near +
                    ";way[railway~\"rail|light_rail|subway|tram\"]" + near +
                    ";way[leisure~\"park|garden|pitch|playground\"]" + near +
                    ";way[landuse~\"grass|forest|meadow|recreation_ground|cemetery|farmland|orchard|residential|commercial|industrial|retail\"]" + near +
                    ";way[natural~\"water|wood|scrub\"]" + near + ";way[waterway]" + near +
                    ";node[amenity]" + near + ";node[shop]" + near + ";node[highway=bus_stop]" + near +
                    ";node[public_transport=platform]" + near + ";node[railway=station]" + near + ";);out geom qt 6000;";
                // The server race is given 90 s, longer than the 60 s timeout written into the
                // query itself.
                var top = MiniJson.Parse(OverpassPost(q, 90000)) as Dictionary<string, object>;
                foreach (object o in top["elements"] as List<object>) Osm(d, o as Dictionary<string, object>);
            }
            catch (Exception ex) { d.Notes.Add("OpenStreetMap context not available: " + ex.Message); }

            step(1.0, "Done");
            return d;
        }

        /// <summary>
        /// The same OSM layers without the weather service, as quickly as possible.
        /// Vector tiles are tried first; the buildings and roads pass stays as the
        /// fallback when the tiles cannot be reached.
        ///
        /// Trees, parks and water are a separate Overpass query. It is started first in the
        /// background, so it overlaps the buildings pass instead of following it, and once the
        /// buildings are in only a couple of seconds are waited for it.
        /// </summary>
        public static SiteRaw Context(double lat, double lon, double radius)
        {
            // Year is set even though this path reads no climate.
            var d = new SiteRaw { Lat = lat, Lon = lon, Radius = radius };
            d.Year = DateTime.UtcNow.Year - 1;
            // Uses about 111320 per degree of latitude. Longitude degrees shrink with the cosine
            // of latitude, floored at 0.05 so the box stays finite near the poles. For example,
            // radius 500 at latitude 60 gives dLat of about 0.00449 and dLon of about 0.00898.
            double dLat = radius / 111320.0;
            double dLon = radius / (111320.0 * Math.Max(0.05, Math.Cos(lat * Math.PI / 180.0)));
            // The box is written south, west, north, east, the order Overpass's bbox setting
            // expects.
            string bb = F(lat - dLat) + "," + F(lon - dLon) + "," + F(lat + dLat) + "," + F(lon + dLon);
            string qBld = "[out:json][timeout:30][bbox:" + bb + "];(way[building];relation[building];way[highway];);out geom qt 12000;";
            // the same green layers the site package reads; qt keeps the answer quick
            string qNature = "[out:json][timeout:30][bbox:" + bb + "];(node[natural=tree];way[natural=tree_row];way[leisure~\"park|garden\"];way[landuse~\"forest|orchard|grass|recreation_ground\"];way[natural~\"wood|scrub\"];way[natural=coastline];way[natural~\"^(water|bay)$\"];way[waterway=riverbank];relation[natural~\"^(water|bay)$\"];);out geom qt 8000;";

            // vector tiles where possible: seconds instead of a calm minute or a failed panel
            bool fromTiles = false;
            Exception viaTiles = null;
            // When SiteTiles.Read succeeds, the buildings query is skipped and the nature query
            // shrinks to trees only. On failure the error is kept, in case the Overpass buildings
            // query fails too.
            try { SiteTiles.Read(d, lat, lon, radius); fromTiles = true; }
            catch (Exception ex) { viaTiles = ex; Log.Write("vector tiles: " + Deep(ex)); }
            // trees come apart, because they are the easy part: they stay in the panel while the
            // heavy buildings query still runs in the background
            string qTrees = "[out:json][timeout:30][bbox:" + bb + "];(node[natural=tree];way[natural=tree_row];);out geom qt 6000;";
            // An empty string marks buildings as already handled: it is not null, so no query runs
            // for it, and the parse loop skips it.
            string cBld = fromTiles ? "" : CacheGet(qBld);
            string cNature = CacheGet(fromTiles ? qTrees : qNature);
            Exception errBld = null, errNature = null;
            string natureLate = null;
            // qN is the same query the cache lookup used, so the background thread stores its
            // answer under the matching key.
            string qN = fromTiles ? qTrees : qNature;
            System.Threading.Thread nh = null;
            // On a cache miss, nature runs on a background thread started before the buildings
            // query, so the two overlap. Buildings are then fetched on the calling thread.
            if (cNature == null)
            {
                nh = new System.Threading.Thread(delegate ()
                {
                    try { string a = OverpassPost(qN, 40000); CachePut(qN, a); natureLate = a; }
                    catch (Exception ex) { errNature = ex; }
                });
                nh.IsBackground = true;
                nh.Start();
            }
            if (cBld == null)
                try { cBld = OverpassPost(qBld, 60000); CachePut(qBld, cBld); }
                catch (Exception ex) { errBld = ex; }
            // When both the vector tiles and Overpass failed, both reasons are joined into one
            // message.
            if (cBld == null && viaTiles != null) errBld = new Exception(Deep(viaTiles) + " / " + Deep(errBld));
            // With buildings in hand, nature gets at most 2.5 s more. Without them it may take up
            // to 45 s, since it is then the only source left.
            DateTime drop = DateTime.UtcNow.AddSeconds(cBld != null ? 2.5 : 45);
            while (nh != null && nh.IsAlive && DateTime.UtcNow < drop) { System.Threading.Thread.Sleep(100); Busy.Tick(); }
            // natureLate is read after the wait; if the thread is still running it may be null,
            // and the nature layers are dropped for this call.
            if (cNature == null) cNature = natureLate;
            if (cNature == null && errNature == null) errNature = new Exception("too slow right now, skipped");
            // The call throws only when both answers are missing; one missing part only adds a
            // note.
            if (cBld == null && cNature == null) throw errBld ?? errNature ?? new Exception("OpenStreetMap did not answer");
            // Buildings are parsed before nature, so their ways come first in d.Ways.
            foreach (string ans in new[] { cBld, cNature })
            {
                if (string.IsNullOrEmpty(ans)) continue;
                var top = MiniJson.Parse(ans) as Dictionary<string, object>;
                var el = top != null && top.ContainsKey("elements") ? top["elements"] as List<object> : null;
                if (el != null)
                    foreach (object o in el) Osm(d, o as Dictionary<string, object>);
            }
            if (cBld == null) d.Notes.Add("Buildings and streets: the map servers did not answer (" + Deep(errBld) + ")");
            if (cNature == null) d.Notes.Add("Trees, green and water: the map servers did not answer (" + Deep(errNature) + ")");
            Log.Write("site context: " + d.Ways.Count + " ways, " + d.Nodes.Count + " nodes" + (cBld == null ? " (no city)" : "") + (cNature == null ? " (no nature)" : ""));
            return d;
        }

        /// <summary>Overpass's answer for one query, kept on the user's own PC for two weeks.</summary>
        static string CacheFile(string q)
        {
            // The file name is the hex SHA-1 of the query text, so any change to a query, even to
            // its box, makes a new entry. Files sit in the user's temp folder.
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
            {
                string h = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(q))).Replace("-", "");
                return Path.Combine(Path.GetTempPath(), "pelvatra-osm", h + ".json");
            }
        }

        /// <summary>
        /// Returns the cached answer for q, or null for a miss.
        /// </summary>
        static string CacheGet(string q)
        {
            try
            {
                string f = CacheFile(q);
                // Entries 14 days or older by write time are ignored but not deleted. A file not
                // starting with "{" or any I/O error also counts as a miss.
                if (File.Exists(f) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays < 14)
                {
                    string a = File.ReadAllText(f);
                    if (a.TrimStart().StartsWith("{")) { Log.Write("overpass: from this PC's cache"); return a; }
                }
            }
            catch { }
            return null;
        }

        static void CachePut(string q, string answer)
        {
            // A null answer is not stored, and write errors are swallowed, so caching never fails
            // a fetch.
            try { if (answer != null) { string f = CacheFile(q); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, answer); } }
            catch { }
        }

        /// <summary>
        /// Turns one parsed element into an OsmNode or OsmWay in local coordinates around r.Lat,
        /// r.Lon and adds it to r; anything unrecognised is skipped.
        /// </summary>
        static void Osm(SiteRaw r, Dictionary<string, object> e)
        {
            // Elements without tags are skipped, which drops untagged nodes and ways.
            if (e == null) return;
            var tags = e.ContainsKey("tags") ? e["tags"] as Dictionary<string, object> : null;
            if (tags == null) return;
            // T returns "" for a missing tag, so the tests below compare strings without null
            // checks.
            Func<string, string> T = delegate (string k) { return tags.ContainsKey(k) ? Convert.ToString(tags[k]) : ""; };
            string type = MiniJson.Str(e, "type", "");
            if (type == "node")
            {
                double la = MiniJson.Num(e, "lat", 0), lo = MiniJson.Num(e, "lon", 0);
                var n = new OsmNode { Name = T("name"), P = Geo.ToLocal(r.Lat, r.Lon, la, lo) };
                string am = T("amenity"), sh = T("shop");
                // Kinds are tested in this order and the first match wins. For example, a node
                // tagged amenity=cafe and shop=bakery becomes "food", and any node with a shop tag
                // that reaches that test becomes "shop".
                if (T("natural") == "tree") n.Kind = "tree";
                else if (T("highway") == "bus_stop" || T("public_transport") == "platform" || T("railway") == "station") n.Kind = "transport";
                else if (am == "school" || am == "kindergarten" || am == "university" || am == "college") n.Kind = "school";
                else if (am == "clinic" || am == "doctors" || am == "dentist" || am == "hospital" || am == "pharmacy") n.Kind = "health";
                else if (am == "place_of_worship") n.Kind = "worship";
                else if (am == "restaurant" || am == "cafe" || am == "fast_food" || am == "bar") n.Kind = "food";
                else if (sh.Length > 0 || am == "marketplace") n.Kind = "shop";
                else if (am == "bank" || am == "atm") n.Kind = "bank";
                else if (am == "parking") n.Kind = "parking";
                else if (am == "fuel") n.Kind = "fuel";
                else n.Kind = "other";
                r.Nodes.Add(n);
                return;
            }
            if (type == "relation")
            {
                // A building relation adds one building way per outer member that forms a closed
                // ring. Each way takes the relation's name, levels and height; inner members are
                // ignored.
                if (T("building").Length > 0 && e.ContainsKey("members"))
                {
                    double lv; bool hasLv = double.TryParse(T("building:levels"), NumberStyles.Float, CultureInfo.InvariantCulture, out lv);
                    // Every "m" is removed from the height tag before parsing, so "12 m" and "12m"
                    // both read as 12; values that still fail to parse leave Height unset.
                    double hg; bool hasH = double.TryParse(T("height").Replace("m", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hg);
                    foreach (object mo in (List<object>)e["members"])
                    {
                        var m = mo as Dictionary<string, object>;
                        if (m == null || MiniJson.Str(m, "role", "") != "outer" || !m.ContainsKey("geometry")) continue;
                        var wo = new OsmWay { Kind = "building", Name = T("name") };
                        foreach (object go in (List<object>)m["geometry"])
                        {
                            var gp = go as Dictionary<string, object>;
                            if (gp == null) continue;
                            wo.Pts.Add(Geo.ToLocal(r.Lat, r.Lon, MiniJson.Num(gp, "lat", 0), MiniJson.Num(gp, "lon", 0)));
                        }
                        wo.Closed = wo.Pts.Count > 3 && SketchModel.Dist(wo.Pts[0], wo.Pts[wo.Pts.Count - 1]) < 0.5;
                        if (!wo.Closed) continue;
                        if (hasLv) wo.Levels = lv;
                        if (hasH) wo.Height = hg;
                        r.Ways.Add(wo);
                    }
                }
                else if ((T("natural") == "water" || T("natural") == "bay") && e.ContainsKey("members"))
                {
                    // a lake or the sea with a hole in it
                    string g = "rel" + MiniJson.Str(e, "id", Convert.ToString(MiniJson.Num(e, "id", 0)));
                    // Each outer member becomes a separate waterpart sharing the group key "rel"
                    // plus the relation id. Members need only two points, open or closed.
                    foreach (object mo in (List<object>)e["members"])
                    {
                        var m = mo as Dictionary<string, object>;
                        if (m == null || MiniJson.Str(m, "role", "") != "outer" || !m.ContainsKey("geometry")) continue;
                        var wo = new OsmWay { Kind = "waterpart", Group = g, Name = T("name") };
                        foreach (object go in (List<object>)m["geometry"])
                        {
                            var gp = go as Dictionary<string, object>;
                            if (gp == null) continue;
                            wo.Pts.Add(Geo.ToLocal(r.Lat, r.Lon, MiniJson.Num(gp, "lat", 0), MiniJson.Num(gp, "lon", 0)));
                        }
                        if (wo.Pts.Count >= 2) r.Ways.Add(wo);
                    }
                }
                return;
            }
            // Other element types are ignored, as are ways without inline geometry.
            if (type != "way" || !e.ContainsKey("geometry")) return;
            var w = new OsmWay { Name = T("name") };
            foreach (object go in (List<object>)e["geometry"])
            {
                var gp = go as Dictionary<string, object>;
                if (gp == null) continue;
                w.Pts.Add(Geo.ToLocal(r.Lat, r.Lon, MiniJson.Num(gp, "lat", 0), MiniJson.Num(gp, "lon", 0)));
            }
            if (w.Pts.Count < 2) return;
            // A way counts as closed when it has more than three points and its ends lie within
            // 0.5 of each other; a closed square therefore has five points, the last repeating the
            // first.
            w.Closed = w.Pts.Count > 3 && SketchModel.Dist(w.Pts[0], w.Pts[w.Pts.Count - 1]) < 0.5;
            // Tags are tested in the order below and the first match sets the kind; for example, a
            // way with both building and highway tags is a building. Footway, path, pedestrian,
            // steps and cycleway highways become "path" and all other highways "road", with the
            // value kept in Sub. Green areas keep their leisure, landuse and natural values joined
            // in Sub. Ways matching no test are dropped.
            if (T("building").Length > 0)
            {
                w.Kind = "building";
                double lv; if (double.TryParse(T("building:levels"), NumberStyles.Float, CultureInfo.InvariantCulture, out lv)) w.Levels = lv;
                double hg; if (double.TryParse(T("height").Replace("m", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hg)) w.Height = hg;
            }
            else if (T("highway").Length > 0) { string hw = T("highway"); w.Kind = hw == "footway" || hw == "path" || hw == "pedestrian" || hw == "steps" || hw == "cycleway" ? "path" : "road"; w.Sub = hw; int ln; if (int.TryParse(T("lanes"), out ln)) w.Lanes = ln; }
            else if (T("natural") == "tree_row") w.Kind = "treerow";
            else if (T("natural") == "coastline") w.Kind = "coast";
            else if (T("natural") == "bay" || T("waterway") == "riverbank") w.Kind = "water";
            else if (T("railway").Length > 0) w.Kind = "rail";
            else if ((T("natural") == "water" || T("waterway").Length > 0)) w.Kind = "water";
            else if (T("leisure").Length > 0 || T("natural") == "wood" || T("natural") == "scrub" || "grass|forest|meadow|recreation_ground|cemetery|orchard".Contains(T("landuse")) && T("landuse").Length > 0) { w.Kind = "green"; w.Sub = T("leisure") + T("landuse") + T("natural"); }
            else if (T("landuse").Length > 0) { w.Kind = "landuse"; w.Sub = T("landuse"); }
            else return;
            r.Ways.Add(w);
        }
    }
}
