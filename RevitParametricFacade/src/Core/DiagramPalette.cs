/*
 * Holds the diagram view's colours as six-digit hex strings together with display flags, and can
 * fill them from presets and persist them. Preset(0) returns the field defaults, and indices 1 to
 * 5 overwrite the main roles with fixed values. Indices 6 and above pick a hue and a harmony kind
 * from the index and compute the colours in HSL. Every preset above 0 then derives the secondary
 * roles from the main ones. Type colours and materials are stored as "name=value" strings, split
 * at the last '='. Load and Save move the whole object through SettingsStore to a file under the
 * user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace RevitParametricFacade.Core
{
    // The Diagram View's colour schema.
    public class DiagramPalette
    {
        // six-digit hex colour strings, no '#'
        public string Background = "464D55";
        public string Buildings = "353B42";
        public string Floors = "6B7179";
        public string Highlight = "DFC67B";
        public string Generic = "4A5058";
        public string Lines = "2A2F35";
        public string Cut = "FFFFFF";
        public string CutFill = "2C3137";
        public string Text = "FFFFFF";
        public string Muted = "9AA0A8";

        private const int Handmade = 6;

        public string Glass = "9FB4C6";
        public string Doors = "5C626A";
        public string Windows = "7C8792";
        public string Furniture = "2C3137";
        public string Columns = "3E444C";
        public string Mullions = "4C525A";
        public string Topography = "464D55";
        public string Land = "6B7179";
        public string Streets = "2B3036";
        public string Footpaths = "5C626A";
        public string Water = "6F8FAE";
        public string Context = "565D66";

        // "uid=hex" entries
        public List<string> TypeColors = new List<string>();
        // "key=uid" entries
        public List<string> Materials = new List<string>();
        /// <summary>
        /// Linear scan where the first match wins; splitting at the last '=' lets uids contain '='.
        /// Entries with '=' at position 0, or none at all, never match. Returns null if the uid is
        /// absent.
        /// </summary>
        public string TypeColor(string uid)
        {
            foreach (string t in TypeColors)
            {
                int i = t.LastIndexOf('=');
                if (i > 0 && t.Substring(0, i) == uid) return t.Substring(i + 1);
            }
            return null;
        }
        public void SetTypeColor(string uid, string hex)
        {
            // Every existing entry for the uid is removed first, so at most one remains; a null or
            // empty hex only clears it.
            TypeColors.RemoveAll(delegate(string t) { int i = t.LastIndexOf('='); return i > 0 && t.Substring(0, i) == uid; });
            if (!string.IsNullOrEmpty(hex)) TypeColors.Add(uid + "=" + hex);
        }
        // the Material uid stored for a key, or null
        public string MaterialOf(string key)
        {
            foreach (string t in Materials)
            {
                int i = t.LastIndexOf('=');
                if (i > 0 && t.Substring(0, i) == key) return t.Substring(i + 1);
            }
            return null;
        }
        public void SetMaterial(string key, string uid)
        {
            // Works the same way as SetTypeColor: at most one entry per key, and a null or empty
            // uid removes it.
            Materials.RemoveAll(delegate(string t) { int i = t.LastIndexOf('='); return i > 0 && t.Substring(0, i) == key; });
            if (!string.IsNullOrEmpty(uid)) Materials.Add(key + "=" + uid);
        }

        public int GlassTransparency = 55;
        public bool GroundHighlight;
        public bool Flat = true;
        public bool Legend = true;
        public bool HideAnnotations = true;
        public bool Copy = true;

        public List<string> Levels = new List<string>();

        // --- preset schemas ---------------------------------------------
        // 0 the default palette, 1..5 fixed palettes; 6.. the harmony
        // hues x six kinds (analogous, complementary, triadic; dark or light)
        static readonly string[] HarmonyKinds = new string[] { "Analogous, dark", "Analogous, light", "Complementary, dark", "Complementary, light", "Triadic, dark", "Triadic, light" };
        /// <summary>
        /// Six fixed names come first, then hue by kind in loop order, so name index 6 + h*6 + k
        /// matches HarmonyPreset's j / 6 and j % 6. Example: index 15 gives j = 9, which is hue 1
        /// and kind 3, "Complementary, light".
        /// </summary>
        static string[] BuildNames()
        {
            var l = new List<string>(new string[] { "Slate + gold (like the picture)", "Night blue + cyan", "Light grey + red", "Black + white", "White + orange", "Sand + terracotta" });
            for (int h = 0; h < Harmony.Hues.Length; h++)
                foreach (string k in HarmonyKinds) l.Add("Harmony · " + Harmony.HueNames[h] + " · " + k);
            return l.ToArray();
        }
        public static readonly string[] Names = BuildNames();

        static void HarmonyPreset(DiagramPalette p, int j)
        {
            // The hue index is clamped, so a j beyond the table reuses the last hue.
            double base0 = Harmony.Hues[Math.Max(0, Math.Min(Harmony.Hues.Length - 1, j / HarmonyKinds.Length))];
            int kind = j % HarmonyKinds.Length;
            // Kinds alternate dark and light, so even kinds are dark.
            bool dark = kind % 2 == 0;
            // analogous +35, complementary +180, triadic +120
            double acc = kind == 0 || kind == 1 ? base0 + 35 : (kind == 2 || kind == 3 ? base0 + 180 : base0 + 120);
            // A local helper that shadows the static C: it turns hue, saturation and lightness
            // into hex through Harmony.
            Func<double, double, double, string> C = delegate(double hh, double ss, double ll) { return Harmony.Hex(Harmony.Hsl(hh, ss, ll)); };
            if (dark)
            {
                p.Background = C(base0, 0.18, 0.27);
                p.Buildings = C(base0, 0.16, 0.21);
                p.Floors = C(base0, 0.12, 0.42);
                p.Highlight = C(acc, 0.62, 0.62);
                p.Lines = C(base0, 0.2, 0.14);
                p.Cut = "FFFFFF"; p.CutFill = C(base0, 0.18, 0.17);
                p.Text = "FFFFFF"; p.Muted = C(base0, 0.10, 0.66);
            }
            else
            {
                p.Background = C(base0, 0.25, 0.93);
                p.Buildings = C(base0, 0.14, 0.82);
                p.Floors = C(base0, 0.12, 0.72);
                p.Highlight = C(acc, 0.66, 0.50);
                p.Lines = C(base0, 0.10, 0.55);
                p.Cut = C(base0, 0.20, 0.18); p.CutFill = C(base0, 0.10, 0.62);
                p.Text = C(base0, 0.20, 0.15); p.Muted = C(base0, 0.08, 0.45);
            }
        }
        public static DiagramPalette Preset(int i)
        {
            var p = new DiagramPalette();
            switch (i)
            {
                // Cases 1 and 3 leave Cut and Text at their default white.
                case 1: // night blue menu
                    p.Background = "1E2A3A"; p.Buildings = "2B3A4E"; p.Floors = "44566E"; p.Highlight = "4FD1E8";
                    p.Lines = "16202C"; p.CutFill = "182230"; p.Muted = "8FA3BC"; break;
                case 2: // light grey with red
                    p.Background = "E6E6E4"; p.Buildings = "C9C9C6"; p.Floors = "B4B4B0"; p.Highlight = "D7443E";
                    p.Lines = "8E8E8A"; p.Cut = "2A2A2A"; p.CutFill = "9E9E9A"; p.Text = "222222"; p.Muted = "6E6E6A"; break;
                case 3: // black and white schematic
                    p.Background = "121212"; p.Buildings = "262626"; p.Floors = "3C3C3C"; p.Highlight = "F2F2F2";
                    p.Lines = "0A0A0A"; p.CutFill = "1A1A1A"; p.Muted = "8A8A8A"; break;
                case 4: // white with orange
                    p.Background = "F7F6F2"; p.Buildings = "E2E0DA"; p.Floors = "D2CFC7"; p.Highlight = "F08A24";
                    p.Lines = "A8A49A"; p.Cut = "3A3A3A"; p.CutFill = "BEBAB0"; p.Text = "2A2A2A"; p.Muted = "7A766C"; break;
                case 5: // the earth family
                    p.Background = "E9DFCF"; p.Buildings = "D5C6AE"; p.Floors = "C4B295"; p.Highlight = "C0583A";
                    p.Lines = "9C8A6C"; p.Cut = "4A3A2A"; p.CutFill = "B09A78"; p.Text = "3A2E22"; p.Muted = "7A6A54"; break;
                default:
                    // A negative index reaches this branch but matches neither test, so it yields
                    // the plain defaults, the same as 0.
                    if (i >= 6) HarmonyPreset(p, i - 6);
                    break;
            }
            // a preset sets the secondary roles too
            if (i > 0)
            {
                // Order matters here: Context copies Generic only after Generic has been set to
                // Buildings.
                p.Generic = p.Buildings; p.Columns = p.Buildings; p.Mullions = p.Lines;
                p.Topography = p.Background; p.Doors = p.Floors; p.Windows = p.Floors;
                p.Furniture = p.CutFill; p.Land = p.Floors; p.Streets = p.Lines;
                p.Footpaths = p.Buildings; p.Context = p.Generic;
                // glass is a lightened background, water a bluish one
                System.Drawing.Color bg = C(p.Background);
                // Each channel is two thirds background plus one third white. For example,
                // background 1E2A3A gives (30*2+255)/3 = 105, then 113 and 123, which is 69717B.
                p.Glass = H(System.Drawing.Color.FromArgb((bg.R * 2 + 255) / 3, (bg.G * 2 + 255) / 3, (bg.B * 2 + 255) / 3));
                // Each channel is averaged with (90, 140, 190), so the result stays within 0..255.
                p.Water = H(System.Drawing.Color.FromArgb((bg.R + 90) / 2, (bg.G + 140) / 2, (bg.B + 190) / 2));
            }
            return p;
        }

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "diagram-view.txt"); }
        }

        public static DiagramPalette Load()
        {
            // A missing file, a read or parse error, or a null result all give a fresh default
            // palette.
            try { if (File.Exists(FilePath)) return SettingsStore.Deserialize<DiagramPalette>(File.ReadAllText(FilePath)) ?? new DiagramPalette(); }
            catch { }
            return new DiagramPalette();
        }

        public void Save()
        {
            try
            {
                // The folder is created before writing; any failure is swallowed, so a failed save
                // leaves the file unchanged and reports nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, SettingsStore.Serialize(this));
            }
            catch { }
        }

        public static Color C(string hex)
        {
            // Accepts hex with or without a leading '#'. Null becomes black, and text that cannot
            // be parsed gives Gray.
            try { return ColorTranslator.FromHtml("#" + (hex ?? "000000").TrimStart('#')); }
            catch { return Color.Gray; }
        }
        /// <summary>
        /// Writes uppercase two-digit channels with no '#' and drops alpha, matching the stored
        /// field format, so C(H(c)) returns the same RGB.
        /// </summary>
        public static string H(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
    }
}
