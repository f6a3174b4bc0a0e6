/*
 * Holds a fixed table of forty named dome presets. Each Entry pairs a group label, an empty
 * reference number and a display name with a filled-in DomeParameters set. Entries of the same
 * group sit next to each other. Collections walks All once and keeps each group label the first
 * time it appears, so it yields the seven group labels in table order for tab grouping. Label
 * gives the text shown for a single preset. Nothing here computes from the parameter values; they
 * are only carried in Entry.P.
 */
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// Static holder whose only state is All. readonly fixes only which list the field refers to,
    /// so other code can still add, remove or reorder entries. Collections would reflect such
    /// changes on its next call, because it reads All afresh each time.
    /// </summary>
    public static class DomeCatalog
    {
        // List order == table order: #1 Islamic Domes, #2 Structural Grids,
        // #3 Glass Gridshells, #4 Parametric Patterns, #5 Polygonal & Faceted,
        // #6 Twisted & Free Forms, #7 Pavilions & Roofs.
        public static readonly List<Entry> All = new List<Entry>
        {
            // === #1 Islamic Domes ===
            new Entry("Islamic domes", "", "Grand onion dome", new DomeParameters { Profile = DomeProfile.Onion, Radius = 9, Height = 16, Shell = .20, Drum = 4,     Bulge = .28, Pattern = DomePattern.RibsAndRings,    Ribs = 32, Rings = 10, MullionWidth = .14, MullionDepth = .20, ShellMaterial = "Pelvatra - Copper Patina", MullionMaterial = "Pelvatra - Brass" }),
            new Entry("Islamic domes", "", "Persian ogee - Islamic stars", new DomeParameters { Profile = DomeProfile.PersianOgee, Radius = 9, Height = 15, Shell = .20, Drum = 3,               Pattern = DomePattern.IslamicStar,    Ribs = 24, Rings = 9,  MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Copper Patina", MullionMaterial = "Pelvatra - Brass" }),
            new Entry("Islamic domes", "", "Mughal tomb dome", new DomeParameters { Profile = DomeProfile.Mughal, Radius = 9, Height = 14, Shell = .20, Drum = 5, Bulge = .22, Pattern = DomePattern.RibsAndRings,    Ribs = 32, Rings = 10, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - White Composite", MullionMaterial = "Pelvatra - Brass" }),
            new Entry("Islamic domes", "", "Ottoman lantern dome", new DomeParameters { Profile = DomeProfile.Crowned, Radius = 11, Height = 10, Shell = .20, Drum = 3,               Pattern = DomePattern.RibsOnly,       Ribs = 24, Rings = 4,  MullionWidth = .18, MullionDepth = .26, ShellMaterial = "Pelvatra - Copper Patina", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Islamic domes", "", "Fatimid ribbed dome", new DomeParameters { Profile = DomeProfile.PointedGothic, Radius = 7, Height = 10, Shell = .20, Drum = 2,              Pattern = DomePattern.RibsOnly,       Ribs = 16, Rings = 4,  MullionWidth = .20, MullionDepth = .25, ShellMaterial = "Pelvatra - Limestone",       MullionMaterial = "Pelvatra - GRC Stone" }),
            new Entry("Islamic domes", "", "Mamluk star dome", new DomeParameters { Profile = DomeProfile.PointedGothic, Radius = 7, Height = 11, Shell = .20, Drum = 2.5,            Pattern = DomePattern.RadialStar,     Ribs = 16, Rings = 7,  MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - GRC Stone",       MullionMaterial = "Pelvatra - Bronze" }),

            // === #2 Structural Grids ===
            new Entry("Structural grids", "", "Schwedler steel dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 14, Height = 14, Shell = .05, Oculus = .08, Pattern = DomePattern.Schwedler,    Ribs = 24, Rings = 8, MullionWidth = .20, MullionDepth = .20, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Galvanised Steel" }),
            new Entry("Structural grids", "", "Kiewitt stadium roof", new DomeParameters { Profile = DomeProfile.Saucer, Radius = 30, Height = 8, Shell = .05, Pattern = DomePattern.Kiewitt,                        Ribs = 36, Rings = 8, MullionWidth = .30, MullionDepth = .50, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Structural grids", "", "Lamella concrete dome (Nervi)", new DomeParameters { Profile = DomeProfile.Elliptical, Radius = 20, Height = 8, Shell = .05, Twist = 60, Pattern = DomePattern.Lamella, Ribs = 36, Rings = 10, MullionWidth = .25, MullionDepth = .45, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Structural grids", "", "Geodesic sphere dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .05, Pattern = DomePattern.Geodesic, Ribs = 24, Rings = 9, MullionWidth = .16, MullionDepth = .16, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Structural grids", "", "Ribs and rings dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .05, Drum = 2, Pattern = DomePattern.RibsAndRings, Ribs = 24, Rings = 8, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Bronze" }),
            new Entry("Structural grids", "", "Pantheon coffered dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 16, Height = 16, Shell = .20, Oculus = .18, Pattern = DomePattern.RibsAndRings, Ribs = 28, Rings = 5, MullionWidth = .40, MullionDepth = .60, ShellMaterial = "Pelvatra - GRC Stone", MullionMaterial = "Pelvatra - GRC Stone" }),

            // === #3 Glass Gridshells ===
            new Entry("Glass gridshells", "", "Diagrid glass dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .05, Twist = 90, Pattern = DomePattern.Diagrid, Ribs = 28, Rings = 10, MullionWidth = .12, MullionDepth = .22, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Glass gridshells", "", "Triaxial glass dome", new DomeParameters { Profile = DomeProfile.Catenary, Radius = 11, Height = 12, Shell = .05, Pattern = DomePattern.Triaxial, Ribs = 24, Rings = 9, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Glass gridshells", "", "Cable-net diamond dome", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 10, Height = 10, Shell = .05, Twist = 80, Pattern = DomePattern.Diamond, Ribs = 32, Rings = 12, MullionWidth = .05, MullionDepth = .05, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Stainless Steel" }),
            new Entry("Glass gridshells", "", "Kagome glass dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 11, Height = 11, Shell = .05, Pattern = DomePattern.Kagome, Ribs = 24, Rings = 8, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Glass gridshells", "", "Honeycomb biodome", new DomeParameters { Profile = DomeProfile.Catenary, Radius = 14, Height = 16, Shell = .05, Pattern = DomePattern.Hexagonal, Ribs = 30, Rings = 10, MullionWidth = .18, MullionDepth = .18, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Polycarbonate", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Glass gridshells", "", "Oval courtyard roof", new DomeParameters { Profile = DomeProfile.Lens, Radius = 16, Height = 6, Shell = .05, Ellipse = .62, Pattern = DomePattern.Triaxial, Ribs = 36, Rings = 10, MullionWidth = .10, MullionDepth = .25, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),

            // === #4 Parametric Patterns ===
            new Entry("Parametric patterns", "", "Sunflower phyllotaxis dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .05, Pattern = DomePattern.Phyllotaxis, Ribs = 34, Rings = 10, MullionWidth = .12, MullionDepth = .20, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Parametric patterns", "", "Voronoi pavilion", new DomeParameters { Profile = DomeProfile.Elliptical, Radius = 11, Height = 7, Shell = .05, Seed = 12, Pattern = DomePattern.Voronoi,          Ribs = 26, Rings = 10, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Bronze" }),
            new Entry("Parametric patterns", "", "Spiral lamella dome", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 10, Height = 14, Shell = .05, Twist = 120, Pattern = DomePattern.Spiral, Ribs = 28, Rings = 6, MullionWidth = .14, MullionDepth = .30, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Warm Timber" }),
            new Entry("Parametric patterns", "", "Wave-rib pavilion", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 10, Height = 12, Shell = .05, Twist = 40, Pattern = DomePattern.WaveRibs, Ribs = 28, Rings = 9, MullionWidth = .12, MullionDepth = .20, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Warm Timber" }),
            new Entry("Parametric patterns", "", "Fish-scale shell", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .20, Pattern = DomePattern.FishScale, Ribs = 26, Rings = 10, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - White Composite", MullionMaterial = "Pelvatra - Champagne Aluminium" }),
            new Entry("Parametric patterns", "", "Radial star rings", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 10, Height = 10, Shell = .05, Pattern = DomePattern.RadialStar, Ribs = 28, Rings = 9, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Brass" }),

            // === #5 Polygonal & Faceted ===
            new Entry("Polygonal & faceted", "", "Octagonal ribbed dome (Florence)", new DomeParameters { Profile = DomeProfile.PointedGothic, Radius = 12, Height = 16, Shell = .20, Drum = 4,   Sides = 8,  Pattern = DomePattern.RibsAndRings, Ribs = 16, Rings = 6, MullionWidth = .35, MullionDepth = .40, ShellMaterial = "Pelvatra - Terracotta", MullionMaterial = "Pelvatra - Limestone" }),
            new Entry("Polygonal & faceted", "", "Hexagonal glass dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 10, Height = 10, Shell = .05, Sides = 6,  Pattern = DomePattern.Triaxial, Ribs = 24, Rings = 8, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass",       MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Polygonal & faceted", "", "Octagonal glass dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 10, Height = 10, Shell = .05, Sides = 8,  Pattern = DomePattern.RibsAndRings, Ribs = 16, Rings = 6, MullionWidth = .16, MullionDepth = .30, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Polygonal & faceted", "", "Pentagonal geodesic", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 10, Height = 10, Shell = .05, Sides = 5,  Pattern = DomePattern.Geodesic, Ribs = 25, Rings = 9, MullionWidth = .12, MullionDepth = .20, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Polygonal & faceted", "", "Dodecagon lantern dome", new DomeParameters { Profile = DomeProfile.Crowned, Radius = 12, Height = 11, Shell = .20, Drum = 3, Sides = 12, Pattern = DomePattern.RibsOnly,       Ribs = 24, Rings = 4, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Copper Patina", MullionMaterial = "Pelvatra - Brass" }),
            new Entry("Polygonal & faceted", "", "Decagon diamond dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 11, Height = 11, Shell = .05, Twist = 60, Sides = 10, Pattern = DomePattern.Diamond, Ribs = 30, Rings = 10, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Champagne Aluminium" }),

            // === #6 Twisted & Free Forms ===
            new Entry("Twisted & free forms", "", "Twisted lamella dome", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 10, Height = 13, Shell = .05, Twist = 70, ShellTwist = 45, Pattern = DomePattern.Lamella,    Ribs = 28, Rings = 9, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Twisted & free forms", "", "Twisted hexagon dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 10, Height = 10, Shell = .05, Twist = 60, ShellTwist = 30, Sides = 6, Pattern = DomePattern.Triaxial,    Ribs = 24, Rings = 9, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Twisted & free forms", "", "Oval stadium (Kiewitt)", new DomeParameters { Profile = DomeProfile.Saucer, Radius = 34, Height = 9, Shell = .05, Ellipse = .68, Pattern = DomePattern.Kiewitt, Ribs = 36, Rings = 8, MullionWidth = .30, MullionDepth = .50, ShellMaterial = "Pelvatra - Polycarbonate", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Twisted & free forms", "", "Lotus petal dome", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 12, Height = 12, Shell = .20, LobeDepth = .12, Lobes = 8, Pattern = DomePattern.RibsOnly, Ribs = 16, Rings = 5, MullionWidth = .25, MullionDepth = .35, ShellMaterial = "Pelvatra - White Composite", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Twisted & free forms", "", "Pleated fan dome", new DomeParameters { Profile = DomeProfile.Hemisphere, Radius = 12, Height = 12, Shell = .05, PleatDepth = .07, Pleats = 16, Pattern = DomePattern.RibsOnly, Ribs = 32, Rings = 4, MullionWidth = .18, MullionDepth = .35, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Twisted & free forms", "", "Bulb kiosk geodesic", new DomeParameters { Profile = DomeProfile.Bulb, Radius = 5, Height = 8, Shell = .05, Bulge = .22, Pattern = DomePattern.Geodesic, Ribs = 18, Rings = 8, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Tinted Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),

            // === #7 Pavilions & Roofs ===
            new Entry("Pavilions & roofs", "", "Saucer glass roof", new DomeParameters { Profile = DomeProfile.Elliptical, Radius = 18, Height = 5, Shell = .05, Twist = 50, Pattern = DomePattern.Lamella, Ribs = 40, Rings = 8, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Champagne Aluminium" }),
            new Entry("Pavilions & roofs", "", "ETFE cushion lens", new DomeParameters { Profile = DomeProfile.Lens, Radius = 14, Height = 6, Shell = .05, Pattern = DomePattern.Hexagonal, Ribs = 30, Rings = 8, MullionWidth = .12, MullionDepth = .20, Section = MullionShape.Round, ShellMaterial = "Pelvatra - Polycarbonate", MullionMaterial = "Pelvatra - White Composite" }),
            new Entry("Pavilions & roofs", "", "Observatory dome", new DomeParameters { Profile = DomeProfile.Parabolic, Radius = 9, Height = 9, Shell = .05, Oculus = .12, Pattern = DomePattern.Schwedler, Ribs = 24, Rings = 7, MullionWidth = .12, MullionDepth = .20, ShellMaterial = "Pelvatra - Glass", MullionMaterial = "Pelvatra - Charcoal Metal" }),
            new Entry("Pavilions & roofs", "", "Catenary brick vault", new DomeParameters { Profile = DomeProfile.Catenary, Radius = 10, Height = 11, Shell = .20, Pattern = DomePattern.Brick, Ribs = 30, Rings = 12, MullionWidth = .20, MullionDepth = .15, ShellMaterial = "Pelvatra - Terracotta", MullionMaterial = "Pelvatra - Terracotta" }),
        };

        /// <summary>
        /// One preset row. All four fields are public and settable. The constructor stores its
        /// arguments without checking them, so a null name or parameter set is kept as given.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Holds the group label text itself, for example "Islamic domes", rather than a
            /// number. Collections compares these strings exactly, so a label that differs only in
            /// case or spacing starts a separate group.
            /// </summary>
            public string Collection;   // #1..#7, for tab grouping
            public string Id;           // reference number; empty when unnumbered
            /// <summary>
            /// Display name, which Label returns on its own whenever Id is null or empty.
            /// </summary>
            public string Name;
            /// <summary>
            /// Built by the object initializer in each table row. Properties a row leaves out keep
            /// whatever defaults DomeParameters declares; for example, most presets set no Oculus,
            /// Sides or Twist. DomeModel methods take this type to compute profile radius, surface
            /// points and mullion segments.
            /// </summary>
            public DomeParameters P;
            /// <summary>
            /// Null or empty Id gives just Name. Otherwise Id, two spaces and Name are joined: Id
            /// "12" with Name "Mughal tomb dome" gives "12  Mughal tomb dome".
            /// </summary>
            public string Label { get { return string.IsNullOrEmpty(Id) ? Name : Id + "  " + Name; } }
            /// <summary>
            /// Argument order is group, id, name, parameters, the same column order the table rows
            /// use.
            /// </summary>
            public Entry(string c, string id, string n, DomeParameters p) { Collection = c; Id = id; Name = n; P = p; }
        }

        /// <summary>Table order without duplicates.</summary>
        public static List<string> Collections()
        {
            // A new list is built on every call, so callers may sort or edit the result without
            // touching All.
            List<string> l = new List<string>();
            // Single pass with a List.Contains check per entry. Contains uses default string
            // equality, which is ordinal and case-sensitive. The result follows first appearance,
            // which equals table order only while each group's entries stay contiguous. If a group
            // reappeared later in All, it would keep its earlier position and not be added twice.
            foreach (Entry e in All)
                if (!l.Contains(e.Collection)) l.Add(e.Collection);
            // For the table as it stands, returns exactly seven labels, from "Islamic domes" to
            // "Pavilions & roofs". An empty All returns an empty list.
            return l;
        }
    }
}
