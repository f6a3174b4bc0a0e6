/*
 * Holds a fixed, in-code list of named colour materials and a lookup by name over it. Each entry
 * is a MaterialInfo with RGB bytes, an optional transparency and a flag marking it as catalogue
 * material. The list is built once, when the static class is first used. FindPelvatra scans that
 * list, so callers must pass the exact display name, such as one taken from an entry's ToString.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    // Built-in materials catalogue: a fixed set of named building colours, some with
    // transparency, offered next to "By Category".
    public static class MaterialCatalog
    {
        // Panels and frames.
        public static readonly List<MaterialInfo> Pelvatra = new List<MaterialInfo> {
            new MaterialInfo("Pelvatra - Bronze",            138, 102, 62, true),
            new MaterialInfo("Pelvatra - Champagne Aluminium", 206, 193, 166, true),
            new MaterialInfo("Pelvatra - Charcoal Metal",    58, 60, 62, true),
            new MaterialInfo("Pelvatra - White Composite",   238, 236, 230, true),
            new MaterialInfo("Pelvatra - Mass",              232, 226, 214, true),
            // Metals, timber and stone.
            new MaterialInfo("Pelvatra - Brushed Aluminium", 192, 194, 196, true),
            new MaterialInfo("Pelvatra - Copper",            184, 115, 60, true),
            new MaterialInfo("Pelvatra - Corten Steel",      146, 78, 46, true),
            new MaterialInfo("Pelvatra - Warm Timber",       172, 124, 80, true),
            new MaterialInfo("Pelvatra - Copper Patina",     112, 170, 150, true),
            new MaterialInfo("Pelvatra - GRC Stone",         200, 192, 178, true),
            new MaterialInfo("Pelvatra - Brass",             181, 150, 86, true),
            new MaterialInfo("Pelvatra - Terracotta",        188, 104, 72, true),
            new MaterialInfo("Pelvatra - Green Roof",        98, 138, 70, true),
            new MaterialInfo("Pelvatra - Fair-faced Concrete", 176, 174, 168, true),
            // Glass, membranes, solar and LED.
            new MaterialInfo("Pelvatra - Glass",             170, 205, 215, true){Transparency=70},
            new MaterialInfo("Pelvatra - Tinted Glass",      70, 100, 110, true){Transparency=55},
            new MaterialInfo("Pelvatra - Polycarbonate",     226, 232, 236, true){Transparency=45},
            new MaterialInfo("Pelvatra - PTFE Membrane",     246, 244, 238, true){Transparency=15},
            new MaterialInfo("Pelvatra - Solar PV",          28, 40, 70, true),
            new MaterialInfo("Pelvatra - Media LED",         20, 22, 28, true),
            // Structure.
            new MaterialInfo("Pelvatra - Galvanised Steel",  168, 172, 176, true),
            new MaterialInfo("Pelvatra - Stainless Steel",   196, 199, 202, true),
            new MaterialInfo("Pelvatra - Limestone",         222, 212, 190, true),
            new MaterialInfo("Pelvatra - Sandstone",         214, 190, 150, true),
            new MaterialInfo("Pelvatra - Travertine",        226, 214, 192, true),
            new MaterialInfo("Pelvatra - White Marble",      236, 236, 232, true),
            new MaterialInfo("Pelvatra - Black Marble",      38, 38, 40, true),
            new MaterialInfo("Pelvatra - Grey Granite",      128, 128, 126, true),
            new MaterialInfo("Pelvatra - Dark Steel",        58, 60, 64, true),
            // Landscape.
            new MaterialInfo("Pelvatra - Grass",             108, 150, 80, true),
            new MaterialInfo("Pelvatra - Soil",              122, 96, 70, true),
            new MaterialInfo("Pelvatra - Gravel",            164, 160, 150, true),
            new MaterialInfo("Pelvatra - Water",             70, 130, 160, true){Transparency=40},
            new MaterialInfo("Pelvatra - Sand",              222, 204, 160, true),
            new MaterialInfo("Pelvatra - Asphalt",           70, 72, 74, true),
            new MaterialInfo("Pelvatra - Rubber Play Surface", 196, 92, 70, true),
        };

        // "By Category" - no material at all (the default).
        public const string ByCategory = "By Category (default)";

        /// <summary>
        /// Scans the list in catalogue order and returns the first entry whose name equals the
        /// argument. String == is ordinal and case-sensitive, so "pelvatra - glass" finds nothing.
        /// A null or unknown name returns null, so callers must handle a missing entry.
        /// </summary>
        public static MaterialInfo FindPelvatra(string name)
        {
            foreach (MaterialInfo m in Pelvatra) if (m.Name == name) return m;
            return null;
        }
    }

    /// <summary>
    /// Mutable data holder for one material choice; every field is public. FindPelvatra hands out
    /// the list's own instances, so changing a returned object changes the catalogue entry for
    /// every later caller.
    /// </summary>
    public class MaterialInfo
    {
        public string Name;
        /// <summary>
        /// Colour channels from 0 to 255; the byte type rejects out-of-range constants at compile
        /// time.
        /// </summary>
        public byte R, G, B;
        public bool IsPelvatra;
        public bool InProject;
        /// <summary>
        /// Set only through object initialisers on the glass, tinted glass, polycarbonate, membrane
        /// and water entries; every other entry keeps the default 0.
        /// </summary>
        public int Transparency;
        /// <summary>
        /// Starts at -1 on every instance because the constructor does not set it, and the
        /// catalogue never assigns it.
        /// </summary>
        public double Gloss = -1;
        public string Kind;
        /// <summary>
        /// Sets only the name, colour and catalogue flag; InProject, Kind, Transparency and Gloss
        /// keep their field defaults until assigned.
        /// </summary>
        public MaterialInfo(string name, byte r, byte g, byte b, bool pelvatra)
        {
            Name = name; R = r; G = g; B = b; IsPelvatra = pelvatra;
        }
        /// <summary>
        /// Returning Name lets any control or string conversion that relies on ToString show the
        /// material's display name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
