/*
 * Holds the ordered list of sheet themes, with the handmade themes first and then themes generated
 * from Harmony; lookups clamp any index into range. The static constructor adds the handmade
 * themes and records their count in Handmade. It then appends a day theme for every Harmony rule
 * and anchor hue, plus a dark night theme for every even-indexed hue under the first four rules.
 * Rgb resolves a stored colour value to RGB through the theme chosen by index.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The whole-sheet temperament: one choice that re-skins every sheet at
    /// once — back ground, ink, fill opacity and the 14 zone colours together.
    /// Theme 0 is the classic palette. A custom colour stays literal
    /// under a theme (ZoningModel.IsCustom), so a chosen colour never shifts.
    /// </summary>
    public static class ZoningThemes
    {
        /// <summary>
        /// Themes are addressed purely by position through Get and Rgb, so inserting a handmade
        /// theme shifts the index of every theme after it.
        /// </summary>
        public static readonly List<ZoneTheme> All = new List<ZoneTheme>();

        /// <summary>
        /// Properties a theme does not set (Back, Ink, Fill, Wash, Dark) keep ZoneTheme's own
        /// defaults. Classic sets only Name and Pal, reusing ZoningModel.Palette itself.
        /// </summary>
        static ZoningThemes()
        {
            // 0 — the classic palette
            All.Add(new ZoneTheme { Name = "Classic", Pal = ZoningModel.Palette });
            // 1 — pastel studio
            All.Add(new ZoneTheme { Name = "Pastel studio", Fill = 70, Back = new[] { 252, 250, 246 },
                Pal = C(240,150,140, 247,183,140, 246,208,146, 245,228,150, 198,224,160, 160,210,170,
                        140,206,196, 150,210,232, 152,180,226, 170,166,222, 198,166,222, 240,170,200,
                        200,170,140, 180,180,184) });
            // 2 — watercolour
            All.Add(new ZoneTheme { Name = "Watercolour", Wash = true, Fill = 55,
                Back = new[] { 250, 247, 240 }, Ink = new[] { 70, 62, 54 },
                Pal = C(214,108,96, 226,150,96, 224,186,104, 226,210,120, 170,196,110, 120,170,120,
                        96,160,156, 110,176,206, 100,136,196, 124,118,182, 160,120,180, 214,140,170,
                        166,128,96, 150,150,150) });
            // 3 — monochrome graphite
            All.Add(new ZoneTheme { Name = "Monochrome", Fill = 40, Ink = new[] { 20, 20, 20 },
                Pal = C(60,60,60, 85,85,85, 110,110,110, 135,135,135, 160,160,160, 185,185,185,
                        70,70,70, 95,95,95, 120,120,120, 145,145,145, 170,170,170, 195,195,195,
                        100,100,100, 150,150,150) });
            // 4 — blueprint
            All.Add(new ZoneTheme { Name = "Blueprint", Dark = true, Fill = 35,
                Back = new[] { 22, 48, 86 }, Ink = new[] { 236, 242, 250 },
                Pal = C(255,140,120, 255,190,120, 255,220,140, 250,240,170, 190,235,170, 150,220,180,
                        130,220,210, 150,215,250, 170,200,250, 190,190,250, 220,190,250, 250,190,220,
                        220,200,170, 220,228,236) });
            // 5 — earth and landscape
            All.Add(new ZoneTheme { Name = "Earth and landscape", Fill = 50,
                Back = new[] { 248, 245, 238 }, Ink = new[] { 60, 52, 40 },
                Pal = C(176,84,62, 198,120,70, 204,160,82, 214,194,120, 160,170,90, 110,136,80,
                        90,130,110, 120,150,160, 96,116,140, 110,100,130, 140,100,120, 190,130,120,
                        140,100,70, 150,140,128) });
            // 6 — vivid
            All.Add(new ZoneTheme { Name = "Vivid", Fill = 55,
                Pal = C(255,59,48, 255,149,0, 255,204,0, 255,230,32, 150,220,0, 52,199,89,
                        0,190,170, 50,173,230, 0,122,255, 88,86,214, 175,82,222, 255,45,135,
                        162,132,94, 142,142,147) });
            // 7 — nordic
            All.Add(new ZoneTheme { Name = "Nordic", Fill = 55,
                Back = new[] { 246, 246, 244 }, Ink = new[] { 50, 56, 62 },
                Pal = C(196,120,110, 208,154,118, 214,186,140, 222,212,170, 176,190,150, 140,170,140,
                        120,160,160, 150,182,200, 120,144,176, 130,130,160, 160,160,140, 170,160,170,
                        200,160,170, 168,148,128, 170,172,176) });
            // 8 — sunset
            All.Add(new ZoneTheme { Name = "Sunset", Fill = 55, Back = new[] { 253, 248, 244 },
                Pal = C(232,80,90, 246,120,80, 250,166,80, 252,206,110, 240,140,140, 200,100,140,
                        150,80,140, 120,90,170, 90,90,160, 70,70,130, 180,90,170, 240,110,150,
                        170,100,80, 160,140,150) });
            // 9 — ocean
            All.Add(new ZoneTheme { Name = "Ocean", Fill = 50, Back = new[] { 246, 250, 252 },
                Ink = new[] { 28, 50, 66 },
                Pal = C(230,120,110, 240,170,120, 240,210,150, 230,230,170, 150,210,180, 90,180,160,
                        40,150,150, 60,170,200, 40,110,170, 50,80,140, 110,100,170, 200,140,180,
                        150,130,110, 140,160,170) });
            // 10 — black and red
            All.Add(new ZoneTheme { Name = "Black and red accent", Fill = 30,
                Ink = new[] { 20, 20, 20 },
                Pal = C(214,40,40, 230,90,60, 120,120,120, 150,150,150, 100,100,100, 80,80,80,
                        60,60,60, 140,140,140, 40,40,40, 90,90,90, 170,170,170, 200,60,80,
                        110,100,90, 128,128,128) });
            // 11 — kraft paper
            All.Add(new ZoneTheme { Name = "Kraft paper", Wash = true, Fill = 50,
                Back = new[] { 232, 218, 192 }, Ink = new[] { 64, 46, 30 },
                Pal = C(176,70,50, 196,110,50, 200,150,60, 210,186,100, 150,160,80, 100,130,70,
                        70,120,110, 90,140,160, 70,100,140, 90,80,120, 130,80,110, 180,110,110,
                        120,80,50, 120,110,96) });
            // 12 — pelvatra night (deep, not pure black)
            All.Add(new ZoneTheme { Name = "Pelvatra night", Dark = true, Fill = 82,
                Back = new[] { 16, 16, 18 }, Ink = new[] { 236, 232, 222 },
                Pal = C(196,124,104, 214,158,110, 214,186,120, 222,206,140, 168,190,128, 132,170,120,
                        120,170,164, 140,184,212, 126,150,196, 150,140,200, 156,120,200, 178,140,196,
                        214,144,170, 156,120,96, 150,148,146) });

            // Taken before any generated theme is added, so it equals the 13 handmade themes
            // above. Indices below it are handmade, and indices from it upward are generated.
            Handmade = All.Count;
            // Harmony themes: every rule on every anchor hue, as day sheets.
            for (int r = 0; r < Harmony.RuleNames.Length; r++)
                for (int h = 0; h < Harmony.Hues.Length; h++)
                {
                    // Day themes are added rule by rule, with all hues for rule 0 first, so a day
                    // theme sits at Handmade + r·Hues.Length + h. For example, rule 1 with hue 2
                    // is at Handmade + Hues.Length + 2. HueNames must be at least as long as Hues.
                    double anchor = Harmony.Hues[h];
                    All.Add(new ZoneTheme
                    {
                        Name = "Harmony · " + Harmony.RuleNames[r] + " · " + Harmony.HueNames[h],
                        Fill = 55,
                        Back = Harmony.Sheet(anchor, false),
                        Ink = Harmony.InkOn(anchor, false),
                        Pal = Harmony.Palette14(r, anchor),
                    });
                }
            // The night choice, too — every other hue as a dark sheet with a
            // pale ink, for the first 4 rules.
            for (int r = 0; r < 4; r++)
                for (int h = 0; h < Harmony.Hues.Length; h += 2)
                {
                    // Night themes follow all day themes. For r from 0 to 3, h steps 0, 2, 4, …,
                    // so each rule adds one theme per even index, half of Hues rounded up.
                    // RuleNames must hold at least four entries.
                    double hue = Harmony.Hues[h];
                    All.Add(new ZoneTheme
                    {
                        Name = "Harmony night · " + Harmony.RuleNames[r] + " · " + Harmony.HueNames[h],
                        Dark = true, Fill = 75,
                        Back = Harmony.Sheet(hue, true), Ink = Harmony.InkOn(hue, true),
                        Pal = Harmony.Palette14(r, hue),
                    });
                }
        }

        /// <summary>
        /// Groups a flat argument list into RGB triples, so C(1,2,3,4,5,6) gives [[1,2,3],[4,5,6]].
        /// Integer division drops any leftover values when the count is not a multiple of 3.
        /// </summary>
        static int[][] C(params int[] v)
        {
            var list = new int[v.Length / 3][];
            for (int i = 0; i < list.Length; i++)
                list[i] = new[] { v[3 * i], v[3 * i + 1], v[3 * i + 2] };
            return list;
        }

        /// <summary>
        /// Assigned once in the static constructor, which runs after the All initialiser.
        /// </summary>
        public static readonly int Handmade;

        /// <summary>
        /// Clamps instead of throwing. A negative index gives theme 0 (Classic) and an index past
        /// the end gives the last generated theme, so Get(−5) is Classic.
        /// </summary>
        public static ZoneTheme Get(int i)
        {
            return All[System.Math.Max(0, System.Math.Min(All.Count - 1, i))];
        }
        /// <summary>active theme + a colour index -> sheet RGB (custom colours stay literal)</summary>
        public static int[] Rgb(int theme, int color)
        {
            if (ZoningModel.IsCustom(color)) return ZoningModel.RgbOf(color);
            // The theme index is clamped by Get, and the colour index is clamped into the
            // palette's own length. Colour 20 on a 14-entry palette reads entry 13, and −1 reads
            // entry 0. The array returned is the palette's stored entry itself, so changing it
            // changes the theme.
            var pal = Get(theme).Pal;
            return pal[System.Math.Max(0, System.Math.Min(pal.Length - 1, color))];
        }
    }
}
