using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The real map behind the site drawing: web map tiles (streets, satellite or topographic)
    /// laid on the same local-metres world the drawing uses, so what is drawn lines up with what
    /// Revit receives. Tiles are read in the background and kept in memory; Arrived is called when
    /// one comes in, so the drawing can repaint.
    /// </summary>
    public class MapTiles
    {
        /// <summary>
        /// The styles offered, in the order of the session's MapStyle index.
        /// </summary>
        public static readonly string[] StyleNames = { "Streets (OpenStreetMap)", "Satellite", "Topographic" };

        /// <summary>
        /// The tile address of each style; {z}, {x} and {y} are the tile's zoom, column and row.
        /// </summary>
        static readonly string[] Urls = {
            "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
            "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}",
            "https://tile.opentopomap.org/{z}/{x}/{y}.png"
        };

        /// <summary>
        /// Above this many tiles the view is too far out to be worth reading.
        /// </summary>
        const int MaxTiles = 64;

        public int Style;
        /// <summary>
        /// How strongly the map shows, 0 to 1; the rest is the drawing's own background.
        /// </summary>
        public float Fade = 0.85f;
        public double Lat0, Lon0;
        /// <summary>
        /// Called on a background thread when a tile has arrived.
        /// </summary>
        public Action Arrived;

        readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        readonly HashSet<string> asked = new HashSet<string>();
        readonly object gate = new object();

        /// <summary>The tile column holding a longitude at zoom z.</summary>
        public static int TileX(double lon, int z)
        {
            int n = 1 << z;
            return Math.Max(0, Math.Min(n - 1, (int)Math.Floor((lon + 180.0) / 360.0 * n)));
        }

        /// <summary>The tile row holding a latitude at zoom z (rows count down from the north).</summary>
        public static int TileY(double lat, int z)
        {
            int n = 1 << z;
            double r = lat * Math.PI / 180.0;
            return Math.Max(0, Math.Min(n - 1, (int)Math.Floor((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2.0 * n)));
        }

        static double LonOf(int x, int z) { return x / (double)(1 << z) * 360.0 - 180.0; }
        static double LatOf(int y, int z) { return Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / (1 << z)))) * 180.0 / Math.PI; }

        /// <summary>Paints the tiles that cover the view; the ones not read yet are asked for.</summary>
        public void Draw(Graphics g, Func<Pt2, PointF> toS, Func<Point, Pt2> toWorld, Size size, double pixelsPerMeter)
        {
            if (size.Width <= 0 || size.Height <= 0 || pixelsPerMeter <= 0) return;
            int style = Math.Max(0, Math.Min(Urls.Length - 1, Style));
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (Point c in new[] { new Point(0, 0), new Point(size.Width, 0), new Point(0, size.Height), new Point(size.Width, size.Height) })
            {
                Pt2 w = toWorld(c);
                x0 = Math.Min(x0, w.X); x1 = Math.Max(x1, w.X); y0 = Math.Min(y0, w.Y); y1 = Math.Max(y1, w.Y);
            }
            double[] sw = Geo.ToLatLon(Lat0, Lon0, x0, y0), ne = Geo.ToLatLon(Lat0, Lon0, x1, y1);
            // One tile pixel is 156543 m × cos(lat) / 2^z; the zoom whose pixel is nearest one
            // screen pixel is taken.
            double m0 = 156543.03392 * Math.Max(0.05, Math.Cos(Lat0 * Math.PI / 180.0));
            int z = (int)Math.Round(Math.Log(m0 * pixelsPerMeter, 2));
            z = Math.Max(1, Math.Min(19, z));
            int tx0 = TileX(sw[1], z), tx1 = TileX(ne[1], z), ty0 = TileY(ne[0], z), ty1 = TileY(sw[0], z);
            if ((tx1 - tx0 + 1) * (ty1 - ty0 + 1) > MaxTiles) return;
            using (ImageAttributes fade = new ImageAttributes())
            {
                ColorMatrix cm = new ColorMatrix { Matrix33 = Math.Max(0f, Math.Min(1f, Fade)) };
                fade.SetColorMatrix(cm);
                for (int tx = tx0; tx <= tx1; tx++)
                    for (int ty = ty0; ty <= ty1; ty++)
                    {
                        Bitmap bm = Tile(style, z, tx, ty);
                        if (bm == null) continue;
                        PointF a = toS(Geo.ToLocal(Lat0, Lon0, LatOf(ty, z), LonOf(tx, z)));
                        PointF b = toS(Geo.ToLocal(Lat0, Lon0, LatOf(ty + 1, z), LonOf(tx + 1, z)));
                        RectangleF r = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                        // Half a pixel more each way hides the seams between neighbouring tiles.
                        g.DrawImage(bm, new[] { new PointF(r.Left - 0.5f, r.Top - 0.5f), new PointF(r.Right + 0.5f, r.Top - 0.5f), new PointF(r.Left - 0.5f, r.Bottom + 0.5f) },
                                    new RectangleF(0, 0, bm.Width, bm.Height), GraphicsUnit.Pixel, fade);
                    }
            }
        }

        /// <summary>
        /// The tile when it is in memory; otherwise it is asked for once, in the background, and
        /// null is returned. A tile that failed is not asked for again.
        /// </summary>
        Bitmap Tile(int style, int z, int x, int y)
        {
            string key = style + "/" + z + "/" + x + "/" + y;
            lock (gate)
            {
                Bitmap b;
                if (cache.TryGetValue(key, out b)) return b;
                if (!asked.Add(key)) return null;
            }
            string url = Urls[style].Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            System.Threading.Thread t = SafeThreads.Make(() =>
            {
                Bitmap got = null;
                try { got = Read(url); }
                catch (Exception ex) { Log.Write("map tile " + key + ": " + SiteFetch.Deep(ex)); }
                if (got == null) return;
                lock (gate) cache[key] = got;
                Action a = Arrived;
                if (a != null) a();
            });
            t.Start();
            return null;
        }

        static Bitmap Read(string url)
        {
            NetTls.Setup();
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = SiteFetch.UserAgent;
            r.Timeout = 15000;
            r.ReadWriteTimeout = 15000;
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                ms.Position = 0;
                using (Image img = Image.FromStream(ms)) return new Bitmap(img);
            }
        }
    }
}
