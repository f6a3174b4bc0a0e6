using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace RevitParametricFacade.UI
{
    // Every window of this addin opens at a size fitted to the screen the
    // pointer is on (at most 80% of its width and 84% of its height), in one
    // place. Size is remembered per window, keyed by the form's type name.
    public static class UiFit
    {
        private static string File_
        {
            // One file per Windows user, under the roaming application data folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "windows.ini"); }
        }

        public static void Apply(Form f, int w, int h)
        {
            f.FormBorderStyle = FormBorderStyle.Sizable;
            f.MaximizeBox = true; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            Rectangle area;
            // If the screen query throws, the window is fitted to a 1280x720 area instead.
            try { area = Screen.FromPoint(Cursor.Position).WorkingArea; }
            catch { area = new Rectangle(0, 0, 1280, 720); }
            // Saved sizes are found through this suffix. Changing it orphans every stored size.
            string key = f.GetType().Name + "@4";
            Size last;
            // Sizes are stored unscaled (divided by HiDpi.K on close); P()
            // lifts them back into device pixels.
            if (Load(key, out last)) { w = HiDpi.P(last.Width); h = HiDpi.P(last.Height); }
            // On a 1920x1040 working area, a request of 2000x1000 opens at 1536x873. The 560x420
            // floor applies even when 80% of the screen is smaller.
            int cw = Math.Max(560, Math.Min(w, (int)(area.Width * 0.8)));
            int ch = Math.Max(420, Math.Min(h, (int)(area.Height * 0.84)));
            // The minimum never exceeds the size actually opened with.
            f.MinimumSize = new Size(Math.Min(620, cw), Math.Min(440, ch));
            f.Size = new Size(cw, ch);
            KeepPlace(f);
            // The size is saved only in the Normal state, so a maximised size is never stored.
            f.FormClosing += (a, b) => { try { if (f.WindowState == FormWindowState.Normal)
                Save(key, new Size((int)(f.Width / Math.Max(1f, HiDpi.K)), (int)(f.Height / Math.Max(1f, HiDpi.K)))); } catch { } };
        }

        // Positions are kept per form type, keyed "<FormName>@pos".
        private static readonly Dictionary<string, Point> pos = new Dictionary<string, Point>();
        private static readonly ConditionalWeakTable<Form, object> kept = new ConditionalWeakTable<Form, object>();

        public static void KeepPlace(Form f)
        {
            if (f == null) return;
            // A form is wired only once. The weak table does not keep a closed form alive.
            if (kept.TryGetValue(f, out _)) return;
            kept.Add(f, new object());
            string key = f.GetType().Name + "@pos";
            Point? target = null;
            f.Load += (a, b) => { try {
                // The file is read only once per key in each process. After that, the cached point
                // is used.
                if (!pos.TryGetValue(key, out Point w))
                {
                    // The overload with a third argument has no 300 limit, so negative coordinates
                    // for monitors left of or above the primary one are accepted.
                    if (!Load(key, out Size s, 0)) return;
                    w = new Point(s.Width, s.Height); pos[key] = w;
                }
                var r = new Rectangle(w, f.Size);
                // The position is restored only when a strip of the title bar overlaps some
                // screen's working area. That strip is inset 40 px on each side and 40 px tall.
                // Otherwise the form keeps its start position.
                foreach (var sc in Screen.AllScreens)
                    if (sc.WorkingArea.IntersectsWith(new Rectangle(r.X + 40, r.Y + 10, Math.Max(10, r.Width - 80), 40)))
                    { f.StartPosition = FormStartPosition.Manual; f.Location = w; target = w; break; }
            } catch { } };
            // Shown applies the restored position again, and once more after
            // pending messages, in case Load's write did not hold.
            f.Shown += (a, b) => { f.StartPosition = FormStartPosition.Manual;
                if (target != null && f.WindowState == FormWindowState.Normal)
                {
                    var tp = target.Value;
                    try { f.Location = tp;
                        f.BeginInvoke(new Action(() => { try { if (f.Location != tp && f.WindowState == FormWindowState.Normal) f.Location = tp; } catch { } }));
                    } catch { }
                }
                // Clearing target makes the restore happen only on the first Shown.
                target = null; };
            // Moves count only after the window has been shown and while it is
            // visible, so the window landing in place during load is not
            // remembered as a drag.
            bool live = false;
            // live turns on only after the messages queued at Shown have run.
            f.Shown += (a, b) => { f.BeginInvoke(new Action(() => live = true)); };
            f.VisibleChanged += (a, b) => { if (!f.Visible) live = false; };
            f.Move += (a, b) => { try { if (live && f.Visible && f.WindowState == FormWindowState.Normal) pos[key] = f.Location; } catch { } };
            // A position is written only if one was restored or recorded by a move.
            f.FormClosed += (a, b) => { try { if (pos.TryGetValue(key, out Point p)) Save(key, p.X + "x" + p.Y); } catch { } };
        }

        private static bool Load(string key, out Size s, int min)
        {
            s = Size.Empty;
            try { if (!File.Exists(File_)) return false;
                foreach (var line in File.ReadAllLines(File_)) { var kv = line.Split('=');
                    if (kv.Length != 2 || kv[0] != key) continue;
                    var sz = kv[1].Split('x'); int w, h;
                    if (sz.Length == 2 && int.TryParse(sz[0], out w) && int.TryParse(sz[1], out h)) { s = new Size(w, h); return true; } } }
            catch { }
            return false;
        }

        private static bool Load(string key, out Size s)
        {
            s = Size.Empty;
            try { if (!File.Exists(File_)) return false;
                foreach (var line in File.ReadAllLines(File_)) { var kv = line.Split('=');
                    if (kv.Length != 2 || kv[0] != key) continue;
                    var sz = kv[1].Split('x'); int w, h;
                    if (sz.Length == 2 && int.TryParse(sz[0], out w) && int.TryParse(sz[1], out h) && w > 300 && h > 300) { s = new Size(w, h); return true; } } }
            catch { }
            return false;
        }

        private static void Save(string key, Size s) { Save(key, s.Width + "x" + s.Height); }

        private static void Save(string key, string value)
        {
            try
            {
                var map = new Dictionary<string, string>();
                // The file is rewritten whole. Lines without exactly one '=' are dropped, and for
                // a repeated key the last value wins.
                if (File.Exists(File_)) foreach (var line in File.ReadAllLines(File_)) { var kv = line.Split('='); if (kv.Length == 2) map[kv[0]] = kv[1]; }
                map[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(File_));
                var lines = new List<string>();
                foreach (var kv in map) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(File_, lines.ToArray());
            }
            catch { }
        }
    }
}
