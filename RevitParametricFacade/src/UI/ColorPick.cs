using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using RevitParametricFacade.Commands;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>The colour picker: a popup swatch grid, recently used colours and the Windows
    /// colour dialog ("More colours..."). A picked colour is kept as an exact custom code;
    /// the recents outlive the session.</summary>
    public static class ColorPick
    {
        /// <summary>The 48 Color dialog basic colours.</summary>
        public static readonly int[] Basic48 = new int[] {
            0xFF8080,0xFFFF80,0x80FF80,0x00FF80,0x80FFFF,0x0080FF,
            0xFF80C0,0xFF80FF,0xFF0000,0xFFFF00,0x80FF00,0x00FF40,
            0x00FFFF,0x0080C0,0x8080C0,0xFF00FF,0x804040,0xFF8040,
            0x00FF00,0x008080,0x004080,0x8080FF,0x800040,0xFF0080,
            0x800000,0xFF8000,0x008000,0x008040,0x0000FF,0x0000A0,
            0x800080,0x8000FF,0x400000,0x804000,0x004000,0x004040,
            0x000080,0x000040,0x400040,0x400080,0x000000,0x808000,
            0x808040,0x808080,0x408080,0xC0C0C0,0x404040,0xFFFFFF };

        /// <summary>
        /// Null until Recent is first read; from then on the one in-memory list that Remember keeps
        /// in step with the file.
        /// </summary>
        static List<int> recent;

        static string RecentPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Pelvatra", "recent-colours.txt");
            }
        }

        /// <summary>
        /// Loaded once from the file. Tokens may be separated by commas, semicolons, spaces or line
        /// breaks, and each is read as hex and stored as 0x1000000 plus its low 24 bits: "FF8000"
        /// gives 0x1FF8000. Unparseable tokens are skipped. A read failure keeps whatever was added
        /// before it.
        /// </summary>
        public static List<int> Recent
        {
            get
            {
                if (recent != null) return recent;
                recent = new List<int>();
                try
                {
                    if (File.Exists(RecentPath))
                        foreach (string s in File.ReadAllText(RecentPath).Split(
                            new char[] { ',', ';', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int c;
                            // HexNumber accepts no "0x" or "#" prefix, so such tokens are skipped.
                            if (int.TryParse(s, NumberStyles.HexNumber, null, out c))
                                recent.Add(0x1000000 + (c & 0xFFFFFF));
                        }
                }
                catch { }
                return recent;
            }
        }

        /// <summary>Put the picked colour first; the 16 latest colours, stored exact.</summary>
        public static void Remember(int code)
        {
            // Non-custom codes change nothing, neither the list nor the file.
            if (!ZoningModel.IsCustom(code)) return;
            // Removing before inserting keeps the list free of duplicates, so a re-picked colour
            // only moves to the front.
            Recent.Remove(code);
            Recent.Insert(0, code);
            while (Recent.Count > 16) Recent.RemoveAt(Recent.Count - 1);
            // Write failures are swallowed; the in-memory list stays updated for this session.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentPath));
                List<string> hex = new List<string>();
                // The inverse of the load: 0x1FF8000 is written as "FF8000".
                foreach (int c in Recent) hex.Add((c - 0x1000000).ToString("X6"));
                File.WriteAllText(RecentPath, string.Join(",", hex.ToArray()));
            }
            catch { }
        }

        /// <summary>
        /// Alpha is always 255.
        /// </summary>
        public static Color ColorOf(int code)
        {
            int[] rgb = ZoningModel.RgbOf(code);
            return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>
        /// Alpha is dropped; only R, G and B reach the code.
        /// </summary>
        public static int CodeOf(Color c)
        {
            return ZoningModel.Custom(c.R, c.G, c.B);
        }

        /// <summary>The modal Windows colour dialog (free picking + full custom colours), with
        /// this app's recents as its custom colours. Returns the picked colour code, or null
        /// when cancelled (the recents are left untouched then).</summary>
        public static int? Dialog(IWin32Window owner, int current)
        {
            using (ColorDialog cd = new ColorDialog())
            {
                cd.FullOpen = true;
                cd.AnyColor = true;
                cd.SolidColorOnly = true;
                cd.Color = ColorOf(current);
                List<int> custom = new List<int>();
                foreach (int c in Recent)
                {
                    int[] rgb = ZoningModel.RgbOf(c);
                    // For example, RGB 255,128,0 becomes 0x0080FF.
                    custom.Add(rgb[0] + (rgb[1] << 8) + (rgb[2] << 16)); // BGR dword, as the dialog likes
                }
                while (custom.Count < 16) custom.Add(0xFFFFFF);
                // The dialog shows 16 custom slots, so unused ones are filled with white.
                cd.CustomColors = custom.ToArray();
                if (cd.ShowDialog(owner) != DialogResult.OK) return null;
                int code = CodeOf(cd.Color);
                // A dialog pick heads the recents just as a swatch pick does.
                Remember(code);
                return code;
            }
        }

        /// <summary>Show the picker as a popup of its own and hand the pick to <paramref name="picked"/>
        /// after it closes: a swatch pick or "More colours...". Escape / outside click to drop it.</summary>
        public static void Popup(Control anchor, Point at, int current, bool withNamed, Action<int> picked, Action cancelled = null)
        {
            ColorGrid g = new ColorGrid(current, withNamed);
            ToolStripDropDown dd = new ToolStripDropDown { Padding = Padding.Empty };
            dd.BackColor = ColorGrid.Back;
            ToolStripControlHost host = new ToolStripControlHost(g);
            host.Padding = Padding.Empty; host.Margin = Padding.Empty; host.AutoSize = false;
            host.Size = g.Size;
            dd.Items.Add(host);
            // Closed fires after a pick too, so this flag keeps cancelled for a dismissal only.
            bool done = false;
            g.Picked += c => { done = true; dd.Close(); Remember(c); if (picked != null) picked(c); };
            g.More += delegate
            {
                // The flag is set before Close so that the Closed handler does not report a
                // cancel.
                done = true; dd.Close();
                // The dialog opens only after the popup has closed, owned by the anchor's form.
                // Cancelling it reports through cancelled.
                int? c = Dialog(anchor.FindForm(), current);
                if (c.HasValue) { if (picked != null) picked(c.Value); }
                else if (cancelled != null) cancelled();
            };
            // dispose the menu window once it has closed (the dropdown frame is freed, not
            // orphaned): Control.Dispose works on the UI thread, so it is posted to it
            dd.Closed += delegate
            {
                if (!done && cancelled != null) cancelled();
                try
                {
                    anchor.BeginInvoke((Action)(() => { try { dd.Dispose(); } catch { } }));
                }
                catch { }
            };
            // The point is in the anchor's client coordinates.
            dd.Show(anchor, at);
        }

        /// <summary>"More colours..." as a context-menu item: a rainbow swatch opening the
        /// colour popup at the cursor; the pick goes to <paramref name="picked"/>.</summary>
        public static ToolStripMenuItem MenuItem(Control anchor, int current, Action<int> picked)
        {
            ToolStripMenuItem more = new ToolStripMenuItem(Loc.T("More colours..."));
            more.Image = Rainbow(22, 14);
            more.Click += delegate
            {
                // The popup is placed relative to the anchor, so the screen cursor position is
                // converted first.
                Point p = anchor.PointToClient(Cursor.Position);
                Popup(anchor, p, current, false, picked);
            };
            return more;
        }
        /// <summary>A smooth hue sweep (for the "More colours..." rainbow swatch).</summary>
        public static Bitmap Rainbow(int w, int h)
        {
            // The caller owns the returned bitmap.
            Bitmap b = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int x = 0; x < w; x++)
                    for (int y = 0; y < h; y++)
                    {
                        // Hue runs 0 to 360 across the width, lightness 0.75 at the top down to
                        // 0.30 at the bottom. Math.Max avoids a division by zero when h is 1. With
                        // w = 22, column 11 has hue 180.
                        Color col = Harmony.Hsl(360.0 * x / w, 0.85, 0.75 - 0.45 * y / Math.Max(1, h - 1));
                        b.SetPixel(x, y, col);
                    }
                return b;
            }
        }
    }
}
