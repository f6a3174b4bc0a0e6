using System;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Reference catalogue of embedded-anchor / bracket values.
    /// They are reference only and must be confirmed for the actual project.
    /// </summary>
    public static class AnchorCatalogue
    {
        // Index 0 is the "custom" sentinel: when selected, the caller should
        // read the user's entered N/V values instead of catalogue values.
        // Allowable loads are in kN per anchor.
        public static readonly string[] Names = new[]
        {
            "Your own values (from the manufacturer)",
            "Cast-in anchor channel 28/15 · M12 T-bolt  (≈ 12 kN tension / 10 kN shear)",
            "Cast-in anchor channel 38/17 · M16 T-bolt  (≈ 20 / 16 kN)",
            "Cast-in anchor channel 50/30 · M20 T-bolt  (≈ 35 / 28 kN)",
            "Cast-in anchor channel 72/48 · M24 T-bolt  (≈ 60 / 45 kN)",
            "Post-installed expansion anchor M12, cracked concrete  (≈ 9 / 12 kN)",
            "Post-installed expansion anchor M16, cracked concrete  (≈ 16 / 22 kN)",
            "Post-installed undercut anchor M16  (≈ 20 / 24 kN)",
            "Bonded (chemical) anchor M16, 125 mm embedment  (≈ 22 / 25 kN)",
            "Bonded (chemical) anchor M20, 170 mm embedment  (≈ 34 / 38 kN)",
            "Cast-in steel plate with 2 × M16 headed studs  (≈ 40 / 40 kN)",
            "Cast-in steel plate with 4 × M16 headed studs  (≈ 75 / 80 kN)",
            "Halfen-type serrated channel 40/22 · M16 (lock against shear)  (≈ 24 / 24 kN)",
            "Stainless bracket on serrated channel 50/30 · M20  (≈ 35 / 32 kN)"
        };

        // Per-anchor allowable tension and shear (kN). Row order matches Names.
        // Index 0 is the "custom" sentinel and must be ignored.
        public static readonly double[] Tension = new double[]
        {
              0,   // placeholder for the custom sentinel
             12, 20, 35, 60, 9, 16, 20, 22, 34, 40, 75, 24, 35
        };

        /// <summary>
        /// Each array holds 14 entries, one per Name, and the label text repeats the same figures,
        /// so a changed value needs its label changed too. For example, Names[5] reads "≈ 9 / 12
        /// kN" and maps to Tension[5] = 9, Shear[5] = 12. Shear can exceed tension, as in the
        /// post-installed and bonded rows, so neither array bounds the other.
        /// </summary>
        public static readonly double[] Shear = new double[]
        {
              0,   // placeholder for the custom sentinel
             10, 16, 28, 45, 12, 22, 24, 25, 38, 40, 80, 24, 32
        };
    }
}
