/*
 * Builds colour schemes from a base hue. A rule index picks a set of related hues, Hsl turns hue,
 * saturation and lightness into an sRGB Color, and Palette14 spreads fixed saturation and
 * lightness tables over those hues. Sheet and InkOn derive background and text colours from the
 * same hue, and Hex formats a colour as six hex digits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Colour harmony from a base hue. Hues are degrees, saturation/lightness 0..1, sRGB out.
    /// </summary>
    public static class Harmony
    {
        /// <summary>
        /// Entries pair by index with Hues; both arrays hold 18 entries.
        /// </summary>
        public static readonly string[] HueNames = {
            "Red", "Coral", "Orange", "Amber", "Gold", "Olive", "Lime", "Green", "Jade",
            "Teal", "Cyan", "Sky", "Blue", "Indigo", "Violet", "Purple", "Magenta", "Rose"
        };

        /// <summary>18 named points around the colour wheel.</summary>
        public static readonly double[] Hues = {
            0, 12, 28, 40, 48, 62, 85, 125, 150, 172, 188, 200, 215, 235, 258, 275, 300, 335
        };

        public static readonly string[] RuleNames = {
            "Analogous", "Complementary", "Split complementary", "Triadic", "Square", "Monochrome"
        };

        /// <summary>
        /// Rule indexes follow RuleNames. Results are not wrapped, so h = 350 under Complementary
        /// gives 530; Hsl folds that back to 170.
        /// </summary>
        public static List<double> HuesOf(int rule, double h)
        {
            switch (rule)
            {
                case 0: return new List<double> { h, h - 30, h + 30, h - 15, h + 15 };
                case 1: return new List<double> { h, h + 180 };
                case 2: return new List<double> { h, h + 150, h + 210 };
                case 3: return new List<double> { h, h + 120, h + 240 };
                case 4: return new List<double> { h, h + 90, h + 180, h + 270 };
                default: return new List<double> { h };
            }
        }

        public static Color Hsl(double h, double s, double l)
        {
            // Wraps any hue, including negative ones, into 0..1; for example, -30 becomes 330 and
            // then 0.9167.
            h = ((h % 360) + 360) % 360 / 360.0;
            s = Math.Max(0, Math.Min(1, s));
            l = Math.Max(0, Math.Min(1, l));
            Func<double, double, double, double> f = (p, q, t) =>
            {
                if (t < 0) t++;
                if (t > 1) t--;
                if (t < 1.0 / 6) return p + (q - p) * 6 * t;
                if (t < 0.5) return q;
                if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
                return p;
            };
            double r, g, b;
            if (s == 0) { r = g = b = l; }
            else
            {
                // This is the usual HSL-to-RGB step. For Hsl(0, 1, 0.5), q = 1 and p = 0, which
                // gives red = 1, green = 0 and blue = 0, that is (255, 0, 0).
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
                r = f(p, q, h + 1.0 / 3); g = f(p, q, h); b = f(p, q, h - 1.0 / 3);
            }
            return Color.FromArgb((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        /// <summary>
        /// 14 colours for the selected rule: 13 spread over the rule's hues with varied
        /// saturation and lightness (Monochrome steps lightness on the base hue), plus a
        /// near-neutral last entry.
        /// </summary>
        public static int[][] Palette14(int rule, double h)
        {
            // Any rule index outside 0..4, including 5 (Monochrome), yields just the base hue.
            var hues = HuesOf(rule, h);
            var L = new double[] { .56, .42, .7, .32, .8, .5, .62, .38, .74, .46, .66, .28, .84 };
            var S = new double[] { .62, .55, .58, .48, .52, .40, .66, .44, .36, .60, .30, .50, .40 };
            var result = new int[14][];
            for (int i = 0; i < 13; i++)
            {
                Color c;
                // Monochrome steps lightness from 0.22 to 0.84 over 13 entries and nudges odd
                // entries 6° off the base hue. For example, i = 3 gives saturation 0.30 + 0.35 × 2
                // / 12 ≈ 0.358 and lightness 0.375.
                if (rule == 5)
                    c = Hsl(h + (i % 2 == 1 ? 6 : 0), .30 + .35 * ((i * 5) % 13) / 12, .22 + .62 * i / 12);
                else
                {
                    int n = hues.Count;
                    double hh = hues[i % n];
                    // row counts completed passes through the hue list, which shifts the table
                    // lookups on each pass. For example, with Complementary (n = 2), i = 3 uses
                    // the second hue, row 1, S[4] = 0.52 and L[6] = 0.62.
                    int row = i / n;
                    c = Hsl(hh, S[(i + row) % S.Length], L[(row * 3 + i) % L.Length]);
                }
                result[i] = new int[] { c.R, c.G, c.B };
            }
            // Entry 13 is the base hue at 8% saturation and mid lightness.
            var neutral = Hsl(h, .08, .55);
            result[13] = new int[] { neutral.R, neutral.G, neutral.B };
            return result;
        }

        // Sheet and ink share the base hue at low saturation: a dark sheet with pale ink
        // in dark mode, a near-white sheet with dark ink in light mode.

        public static int[] Sheet(double h, bool dark)
        {
            // Dark mode uses a very dark sheet at lightness 0.10; light mode uses a near-white
            // sheet at 0.975.
            var c = dark ? Hsl(h, 0.22, 0.10) : Hsl(h, 0.30, 0.975);
            return new int[] { c.R, c.G, c.B };
        }

        public static int[] InkOn(double h, bool dark)
        {
            var c = dark ? Hsl(h, 0.15, 0.92) : Hsl(h, 0.25, 0.18);
            return new int[] { c.R, c.G, c.B };
        }

        /// <summary>
        /// Gives uppercase RRGGBB with no leading '#'.
        /// </summary>
        public static string Hex(Color c) => c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
    }
}
