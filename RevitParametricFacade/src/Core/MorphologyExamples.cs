/*
 * Supplies a fixed catalogue of sample massing scripts as plain strings and does no parsing or
 * geometry of its own. Each entry pairs a title with a semicolon-separated list of steps. In every
 * entry the first step is a volume command that names a shape and gives three numbers. Later steps
 * apply operations such as stack, twist, taper, carve or split, and some of them carry an on=
 * option or a trailing quoted label. Every element is built only from constant literals, so the
 * whole table is fixed once the type initializes.
 */
namespace RevitParametricFacade.Core;

/// <summary>
/// Static holder with no instance state; its single member is the shared array below, so callers
/// reach the samples only through MorphologyExamples.All.
/// </summary>
public static class MorphologyExamples
{
    /// <summary>
    /// Each element is a title and a script joined by a single '|', and the title is written as
    /// category, ' · ', name. For example, 'Tower · Smooth twist' is paired with 'volume box 24 24
    /// 90;stack 18 0.4;twist 90;taper 0.75', which is four steps. An entry spread over several
    /// literals becomes one string through + concatenation, so every piece except the last must end
    /// with ';' or two steps would run together, as the six pieces of 'Sail tower (6 steps)' show.
    /// A quoted label such as "Floors" or an option such as on=top belongs to the step it follows.
    /// </summary>
    public static readonly string[] All = new[]
    {
        // ---------- Towers ----------
        "Tower · Smooth twist|" +
            "volume box 24 24 90;stack 18 0.4;twist 90;taper 0.75",

        "Tower · Twisting cylinder|" +
            "volume cylinder 26 26 110;stack 24 0.5;twist 120",

        "Tower · Pinched waist|" +
            "volume rounded 28 28 100;stack 20 0.4;bulge 0.7",

        "Tower · Bulging lantern|" +
            "volume cylinder 30 30 80;stack 16 0.4;bulge 1.35",

        "Tower · Leaning tower|" +
            "volume box 22 22 80;stack 16 0.4;lean 14 x",

        "Tower · Tapered obelisk|" +
            "volume box 30 30 120;taper 0.35;round 2",

        "Tower · Spiral of floors|" +
            "volume box 30 14 80;stack 20 0.6;spiral 9",

        "Tower · Jenga stack|" +
            "volume box 30 16 70;stack 14 0.5;jenga 14",

        "Tower · Setback skyscraper|" +
            "volume box 40 40 140;ziggurat 6 3;round 2",

        "Tower · Podium and slim tower|" +
            "volume box 60 45 110;podium 18 30;round 3 on=top",

        "Tower · Twin towers with bridge|" +
            "volume box 70 24 120;bridge 0.4;round 2",

        "Tower · Notched corners|" +
            "volume box 32 32 100;notch 0.3 1;notch 0.3 3;stack 20 0.4",

        "Tower · Sky gardens|" +
            "volume box 30 30 100;stack 25 0.3;gardens 6",

        "Tower · Chamfered prism|" +
            "volume box 34 34 110;chamfer 7;stack 22 0.4",

        "Tower · Hexagon twist|" +
            "volume hexagon 34 30 100;stack 20 0.4;twist 60;taper 0.8",

        "Tower · Triangular twist|" +
            "volume triangle 40 36 110;round 4;stack 22 0.4;twist 120",

        "Tower · Rotating bars|" +
            "volume box 36 12 90;stack 15 1.2;spiral 12",

        "Tower · Hollow tube|" +
            "volume rounded 36 36 120;shell 8;stack 24 0.4",

        "Tower · Eroded crown|" +
            "volume box 30 30 110;stack 22 0.4;erode 30 on=top",

        "Tower · Split shafts|" +
            "volume box 36 24 110;split 3 2;wave 12 1;round 2",

        "Tower · Leaning pair|" +
            "volume box 50 20 90;split 2 10;lean 10 x on=first;lean -10 x on=last",

        "Tower · Faceted taper|" +
            "volume octagon 36 36 120;stack 24 0.4;taper 0.6;twist 30",

        "Tower · Stepped crown|" +
            "volume box 32 32 120;stack 4 1;ziggurat 3 2 on=top",

        "Tower · Bent slab tower|" +
            "volume box 60 14 70;bend 50;stack 14 0.4;taper 0.85",

        "Tower · Leaning ellipse|" +
            "volume ellipse 40 26 95;stack 19 0.4;lean 12 y",

        "Tower · Cantilevered top|" +
            "volume box 30 22 90;stack 6 0.8;cantilever 8 x on=top",

        "Tower · Corkscrew|" +
            "volume cross 36 36 100;round 3;stack 25 0.3;twist 180",

        "Tower · Slim needle|" +
            "volume cylinder 18 18 150;taper 0.4;stack 30 0.3",

        // ---------- Towers with labelled steps ----------
        "Tower · Sail tower (6 steps)|" +
            "volume ellipse 50 24 140;" +
            "slice 25 1 \"Sail cut\";" +
            "bend 25 \"Curve the plan\";" +
            "stack 28 0.3 \"Floors\";" +
            "taper 0.55 \"Taper to the mast\";" +
            "lean 8 y \"Lean into the wind\";" +
            "round 2 \"Soft edges\"",

        "Tower · Triangular sail|" +
            "volume triangle 44 30 140;" +
            "round 8 \"Soft edges\";" +
            "slice 25 1 \"Sail cut\";" +
            "bend 30 \"Curve the plan\";" +
            "stack 28 0.3 \"Floors\";" +
            "taper 0.5 \"Taper to the mast\";" +
            "lean 8 y \"Lean into the wind\"",

        "Tower · Twisting sail|" +
            "volume ellipse 48 20 130;" +
            "slice 30 1 \"Sail cut\";" +
            "stack 26 0.3 \"Floors\";" +
            "taper 0.5 \"Taper\";" +
            "twist 35 \"Twist\";" +
            "lean 6 x \"Lean\"",

        "Tower · Sky garden twist|" +
            "volume rounded 30 30 120;" +
            "stack 30 0.3 \"Floors\";" +
            "gardens 8 \"Sky gardens\";" +
            "twist 90 \"Twist\";" +
            "taper 0.8 \"Taper\"",

        "Tower · Carved spiral (cut corner)|" +
            "volume box 32 32 120;" +
            "notch 0.35 1 \"Cut the corner\";" +
            "stack 30 0.3 \"Floors\";" +
            "twist 120 \"Twist\"",

        "Tower · Offset stacked terraces|" +
            // Stack the floors, shift alternate ones, then carve terraces at the top.
            "volume box 34 24 90;" +
            "stack 9 0.6 \"Blocks\";" +
            "shift 6 \"Shift alternate\";" +
            "terrace 2 3 on=top \"Terraces\"",

        // ---------- Blocky buildings ----------
        "Block · Split and shift|" +
            "volume box 40 18 24;split 3 2;shift 5;pushpull 0.35",

        "Block · Stacked boxes|" +
            "volume box 30 16 36;stack 4 0.6;rotate 90;cantilever 8",

        "Block · Interlocking bars|" +
            "volume box 46 46 30;interlock;lift 6;cantilever 6",

        "Block · Lifted slab|" +
            "volume box 50 22 14;lift 7;carve 0.4;notch 0.25",

        "Block · Shifted floors|" +
            "volume box 44 20 30;stack 6 0.5;shift 3",

        "Block · Jenga office|" +
            "volume box 50 18 32;stack 8 0.5;jenga 6",

        "Block · Rounded office|" +
            "volume rounded 48 26 28;stack 7 0.4;round 6",

        "Block · Gate building|" +
            "volume box 70 20 30;gate 14 12;chamfer 2",

        "Block · Sliced corner|" +
            "volume box 40 30 32;slice 35 1;stack 8 0.4",

        "Block · Split wedge|" +
            "volume box 50 30 24;slice 60 3;pushpull 0.3",

        "Block · Bar with light wells|" +
            "volume box 60 16 24;hole 8 3 x",

        "Block · Offset terraces|" +
            "volume box 40 30 30;terrace 5 4;round 2",

        "Block · Mirrored L|" +
            "volume l 30 30 24;mirror 8 x",

        "Block · Pixel office|" +
            "volume box 40 24 30;pixelate 4 20",

        "Block · Merge after shift|" +
            "volume box 40 24 24;split 4 0;shift 3;fuse",

        "Block · Ziggurat office|" +
            "volume box 50 40 30;ziggurat 4 4",

        "Block · Rotated top|" +
            "volume box 40 20 36;stack 2 0.6;rotate 35",

        "Block · Waving roofline|" +
            "volume box 70 18 24;split 10 1;wave 6 1 x",

        "Block · Atrium headquarters|" +
            "volume box 50 40 36;atrium 0.4;stack 8 0.4",

        "Block · Chamfered T|" +
            "volume t 50 40 24;chamfer 4;stack 6 0.4",

        "Block · Cross office|" +
            "volume cross 50 50 24;round 3;stack 6 0.4;jenga 4",

        "Block · Lifted courtyard|" +
            "volume box 44 44 18;carve 0.45;lift 6",

        "Courtyard · Classic courtyard block|" +
            "volume box 48 48 18;carve 0.45;notch 0.3;pushpull 0.4",

        "Courtyard · Arabic house (hosh)|" +
            "volume box 30 30 9;carve 0.4;stack 2 0.3;notch 0.25 2 on=top",

        "Courtyard · Ring courtyard|" +
            "volume courtyard 50 50 16;round 4",

        "Courtyard · Circular riyadh|" +
            "volume cylinder 50 50 14;carve 0.5;gate 6 5",

        "Courtyard · Courtyard with gate|" +
            "volume box 50 40 12;carve 0.5;gate 8 6 y",

        "Courtyard · Mashrabiya cube|" +
            "volume box 30 30 30;carve 0.35;pixelate 3 15",

        "Courtyard · Souq cluster|" +
            "volume box 60 40 8;grid 5 2;pushpull 0.5",

        "Courtyard · Stepped courtyard|" +
            "volume box 50 50 20;carve 0.4;terrace 4 4",

        "Courtyard · U-shaped palace|" +
            "volume u 60 40 14;stack 2 0.4;round 2",

        "Courtyard · Octagon court|" +
            "volume octagon 50 50 14;carve 0.45;stack 3 0.4",

        "Courtyard · Twin courts|" +
            "volume box 70 34 12;split 2 2;carve 0.4",

        "Courtyard · Diagonal half court|" +
            "volume box 36 36 10;carve 0.4;slice 45 1",

        "Courtyard · Medina blocks|" +
            "volume box 70 50 10;grid 4 3;pushpull 0.6;carve 0.5",

        "Courtyard · Hexagonal court|" +
            "volume hexagon 50 44 15;carve 0.5;round 2",

        "Courtyard · Courtyard tower|" +
            "volume box 40 40 60;carve 0.45;stack 12 0.4;twist 20",

        "Courtyard · Shell courtyard|" +
            "volume rounded 50 40 18;shell 7;gate 8 6",

        "Courtyard · Wind-tower house|" +
            "volume box 32 32 9;carve 0.35;notch 0.2 1;mirror 4 x",

        "Courtyard · Khan (caravanserai)|" +
            "volume box 60 60 10;carve 0.55;gate 8 7;stack 2 0.3",

        "Museum · Floating box|" +
           "volume box 60 30 14;lift 8;carve 0.3",

       "Museum · Stacked galleries|" +
           "volume box 36 24 30;stack 4 0.5;shift 6;rotate 15",

       "Museum · Spiral galleries|" +
           "volume cylinder 50 50 30;stack 5 0.5;spiral 15;scale 0.95 on=top",

       "Museum · Cantilever wings|" +
           "volume cross 60 60 14;lift 5;cantilever 4",

       "Museum · Curved gallery|" +
           "volume arc 80 30 12;stack 2 0.5;round 1",

       "Museum · Theatre drum|" +
           "volume cylinder 50 50 24;podium 8 70;shell 5 on=top",

       "Museum · Library terraces|" +
           "volume box 50 40 24;terrace 6 4 x;round 1",

       "Museum · Opera shells|" +
           "volume ellipse 70 40 26;slice 30 3;bulge 1.2",

       "Museum · Cube with void|" +
           "volume box 36 36 36;atrium 0.4;gate 10 8",

       "Museum · Fragmented pavilion|" +
           "volume box 50 30 12;split 4 1.5;rotate 8;pushpull 0.3",

       "Museum · Ribbon museum|" +
           "volume box 90 16 10;bend 140;lift 4",

       "Museum · Pyramid court|" +
           "volume box 50 50 30;taper 0.1;carve 0.3",

       "Museum · Exhibition blocks|" +
           "volume box 60 40 16;grid 3 4;pushpull 0.5;rotate 10 on=random",

       "Museum · Lantern on podium|" +
           "volume box 60 50 30;podium 10 40;bulge 1.2 on=top",

       "Museum · Sunken court|" +
           "volume box 60 60 12;carve 0.5;terrace 3 3",

       "Museum · Leaning galleries|" +
           "volume box 60 24 20;split 3 3;lean 4 y on=odd",

       // Housing
       "Housing · Village of blocks|" +
           "volume box 60 40 12;grid 4 3;pushpull 0.6;shift 2",

       "Housing · Stepped housing|" +
           "volume box 60 24 24;split 5 0.5;terrace 4 4;pushpull 0.2",

       "Housing · Stacked villas|" +
           "volume box 24 12 24;stack 4 0.4;jenga 25",

       "Housing · Habitat pixels|" +
           "volume box 50 30 30;pixelate 6 40",

       "Housing · Row houses|" +
           "volume box 70 12 9;split 8 0.4;wave 3 2 x",

       "Housing · Courtyard cluster|" +
           "volume box 60 60 10;grid 3 4;carve 0.4",

       "Housing · Terraced slope|" +
           "volume box 40 30 20;terrace 5 5 y;split 4 0.6 x",

       "Housing · Radial cluster|" +
           "volume box 16 10 12;radial 6 18",

       "Housing · Mirrored L blocks|" +
           "volume l 30 30 18;mirror 10 x;stack 5 0.3",

       "Housing · Perimeter block|" +
           "volume courtyard 60 50 20;notch 0.2 2;stack 6 0.3",

       "Housing · Ziggurat housing|" +
           "volume box 50 50 24;ziggurat 6 3;split 3 1 x",

       "Housing · Bar with gardens|" +
           "volume box 60 14 30;stack 10 0.3;gardens 4",

       "Housing · Shifted bars|" +
           "volume box 60 12 18;array 3 8 y;shift 6",

       "Housing · Pixel terraces|" +
           "volume box 40 30 24;terrace 6 4;pixelate 4 10",

       "Housing · Curved crescent|" +
           "volume arc 90 30 18;stack 6 0.3;split 6 1",

       "Housing · Twin slabs and bridge|" +
           "volume box 60 18 30;bridge 0.3;round 2",

       "Housing · Hillside steps|" +
           "volume box 50 20 15;array 3 2 y;wave 5 1 y",

       // Landmarks
       "Landmark · Gate arch|" +
           "volume box 60 16 60;gate 24 40;round 3",

       "Landmark · Twisted ring|" +
           "volume courtyard 40 40 60;stack 15 0.4;twist 90",

       "Landmark · Leaning cylinder|" +
           "volume cylinder 30 30 70;stack 14 0.4;lean 15 x",

       "Landmark · Hourglass|" +
           "volume cylinder 40 40 90;bulge 0.45",

       "Landmark · Spiral minaret|" +
           "volume octagon 16 16 70;stack 14 0.3;twist 180;taper 0.6",

       "Landmark · Crystal|" +
           "volume hexagon 40 36 60;slice 25 1;slice 115 2;taper 0.5",

       "Landmark · Floating ring|" +
           "volume cylinder 70 70 20;shell 12;lift 10",

       "Landmark · Cube with a hole|" +
           "volume box 50 50 50;hole 30 1;round 2",

       "Landmark · Great gate|" +
           "volume box 80 30 50;gate 40 34",

       "Landmark · Star tower|" +
           "volume cross 40 40 90;round 4;stack 18 0.4;twist 45",

       "Landmark · Folded slab|" +
           "volume box 80 20 12;bend 90;lean 20 y",

       "Landmark · Ribbon tower|" +
           "volume box 30 8 100;stack 25 0.3;twist 270",

       "Landmark · Stepped pyramid|" +
           "volume box 60 60 36;ziggurat 9 3",

       "Landmark · Leaning duo|" +
           "volume box 60 20 80;split 2 14;lean 12 x on=last",

       "Landmark · Inverted pyramid|" +
           "volume box 24 24 30;taper 2.2;lift 6",

       "Landmark · Twisting triangle spire|" +
           "volume triangle 30 28 120;stack 30 0.3;twist 150;taper 0.3",

       // Stepped forms
       "Stepped · Terraced hill|" +
           "volume box 40 34 30;terrace 4 6;split 2 3 x",

       "Stepped · Double terraces|" +
           "volume box 50 40 30;terrace 5 5 x;mirror 4 x",

       "Stepped · Amphitheatre|" +
           "volume cylinder 70 70 20;slice 0 1;ziggurat 5 4",

       "Stepped · Rice terraces|" +
           "volume ellipse 70 50 18;ziggurat 6 3;round 2",

       "Stepped · Stepped tower|" +
           "volume box 40 40 100;ziggurat 6 4",

       "Stepped · Cascading roofline|" +
           "volume box 60 16 24;split 4 1;wave 8 1 x",

       "Stepped · Terraced courtyard|" +
           "volume courtyard 60 60 24;terrace 4 4 y",

       "Stepped · Stepped L|" +
           "volume l 50 50 30;terrace 5 5;round 1",

       "Stepped · Hillside village|" +
           "volume box 60 40 18;grid 4 2;terrace 4 3 y",

       "Stepped · Ziggurat twist|" +
           "volume box 40 40 40;ziggurat 6 2.5;twist 30",

       "Stepped · Wedding cake|" +
           "volume cylinder 50 50 40;ziggurat 5 4;round 1",

       "Stepped · Terraced wedge|" +
           "volume trapezoid 60 40 30;terrace 5 4",

       // Connectors
       "Bridge · Bridge towers|" +
           "volume box 50 20 70;bridge 0.35;stack 6 0.6;taper 0.85",

       "Bridge · Skybridge pair|" +
           "volume box 70 18 50;bridge 0.45;round 2",

       "Bridge · Gate block|" +
           "volume box 50 24 24;gate 12 10;carve 0.3 on=top",

       "Bridge · Tunnel bar|" +
           "volume box 80 14 18;gate 20 9;chamfer 2",

       "Bridge · Pixel arch|" +
           "volume box 60 20 30;gate 30 20;pixelate 3 15",

       "Bridge · Portal frame|" +
           "volume box 40 14 40;gate 24 30;stack 4 0.3",

       "Bridge · Lifted bridge building|" +
           "volume box 80 16 12;lift 14;hole 6 4 x",

       "Bridge · Twin gate towers|" +
           "volume box 60 30 60;gate 20 40;taper 0.8",

       // Curved forms
       "Curved · Smooth twist ellipse|" +
           "volume ellipse 40 24 60;twist 90",

       "Curved · Banana bar|" +
           "volume box 70 16 18;bend 80;round 3",

       "Curved · Crescent tower|" +
           "volume arc 50 24 60;stack 12 0.4;taper 0.8",

       "Curved · Pebble|" +
           "volume ellipse 50 34 14;round 8;bulge 1.15",

       "Curved · Soft cube|" +
           "volume rounded 40 40 40;round 10;stack 8 0.4",

       "Curved · Rounded courtyard|" +
           "volume courtyard 50 50 16;round 8",

       "Curved · Wavy roofs|" +
           "volume ellipse 70 40 12;split 7 1;wave 5 1 x",

       "Curved · Swirl|" +
           "volume rounded 30 30 80;stack 16 0.5;spiral 6;bulge 1.2",

       "Curved · Arc terraces|" +
           "volume arc 80 30 24;terrace 4 4 y",

       "Curved · Rounded bars|" +
           "volume box 60 30 20;split 3 3 y;round 4",

       "Curved · Curved slab lifted|" +
           "volume box 70 18 10;bend 60;lift 6",

       "Curved · Ring of towers|" +
           "volume cylinder 12 12 40;radial 8 24;wave 10 1",

       "Curved · Oval drum|" +
           "volume ellipse 60 40 20;shell 6;taper 0.85",

       "Curved · Bulging cylinder|" +
           "volume cylinder 40 40 40;stack 8 0.4;bulge 1.25",

       "Curved · Leaning twisted ellipse|" +
           "volume ellipse 40 24 50;lean 10 y;twist 30",

       "Curved · Twisting triangle|" +
           "volume triangle 40 36 70;round 6;twist 90",

       "Curved · Horseshoe|" +
           "volume u 50 40 16;round 10",

       // Pixel and voxel forms
       "Pixel · Pixel cloud|" +
           "volume box 30 30 40;pixelate 5 30;erode 25",

       "Pixel · Eroded cube|" +
           "volume box 36 36 36;erode 30",

       "Pixel · Voxel tower|" +
           "volume box 24 24 80;pixelate 4 35",

       "Pixel · Carved corner tower|" +
           "volume box 26 26 70;notch 0.35;stack 10 0.4;erode 20",

       "Pixel · Eroded courtyard|" +
           "volume courtyard 50 50 16;pixelate 4 25",

       "Pixel · Pixel cylinder|" +
           "volume cylinder 40 40 30;pixelate 4 30",

       "Pixel · Village grid|" +
           "volume box 60 60 10;grid 6 2;pushpull 0.7",

       "Pixel · Random setbacks|" +
           "volume box 40 30 40;stack 10 0.4;jenga 4;erode 15",

       "Pixel · Digital wave|" +
           "volume box 60 20 20;grid 8 0.6;wave 8 1 x",

       "Pixel · Pixel stairs|" +
           "volume box 40 40 30;ziggurat 6 3;pixelate 3 10",

       // Pavilions
       "Pavilion · Floating roof|" +
           "volume box 40 30 3;lift 4;round 3",

       "Pavilion · Folded plates|" +
           "volume box 40 20 6;split 5 0.5;wave 2 2 x",

       "Pavilion · Ring pavilion|" +
           "volume cylinder 30 30 5;shell 4;lift 3",

       "Pavilion · Cross pavilion|" +
           "volume cross 30 30 6;round 2;lift 3",

       "Pavilion · Kiosk cluster|" +
           "volume box 8 8 4;radial 5 10",

       "Pavilion · Canopy slabs|" +
           "volume box 30 10 1.5;array 3 3 y;lift 4;shift 3",

       "Pavilion · Roof with skylights|" +
           "volume box 40 30 4;hole 5 4 x;lift 3",

       "Pavilion · Stepped pavilion|" +
           "volume octagon 30 30 8;ziggurat 4 2;round 1",

       "Pavilion · Hexagon cluster|" +
           "volume hexagon 12 10 5;radial 6 12;pushpull 0.3",

       "Pavilion · Pebble pavilions|" +
           "volume ellipse 16 10 5;array 4 4 x;round 2;wave 2 1 x",

       // Campuses and bigger massings
       "Campus · Podium with three towers|" +
           "volume box 90 40 80;podium 14 100;split 3 12 on=top;taper 0.8 on=top",

       "Campus · Twin T fused|" +
           "volume t 80 50 16;mirror 0 y;fuse;round 2",

       "Campus · Linked pavilions|" +
           "volume box 80 20 10;split 4 6;bridge 0.2 on=first",

       "Campus · Tower and slab|" +
           "volume l 70 50 40;stack 2 0.5;extend 50 on=largest",

       "Campus · Radial wings|" +
           "volume box 40 12 18;radial 5 0",

       "Campus · Twin twisting towers|" +
           "volume box 70 24 100;split 2 20;stack 20 0.4;twist 45",

       "Campus · Stepped mall|" +
           "volume box 80 50 24;ziggurat 3 6;carve 0.3",

       "Campus · Cluster on podium|" +
           "volume box 70 50 50;podium 10 100;grid 3 6 on=top;wave 10 1 on=top",

       "Campus · Hotel with atrium|" +
           "volume box 60 40 40;atrium 0.45;stack 10 0.4;notch 0.2 1",

       "Campus · Stadium bowl|" +
           "volume ellipse 120 90 24;shell 22;terrace 4 4",
    };
}
