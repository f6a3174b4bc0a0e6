/*
 * Loads a catalogue of icons from a text resource bundled in the assembly, lets callers search and
 * group it, and turns an icon's path data into cached polygons. The All property reads the
 * resource once, on first use, and Find, Categories and Outline all read through it, so they share
 * one list. Matches combines the icon's label, key, category and a fixed synonym table. Outline
 * parses the path, rescales it, unions it with Clipper and caches the result per key, and one lock
 * guards both caches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Clipper2Lib;

namespace RevitParametricFacade.Core
{
    // The icons from the app's material-symbols set (Pelvatra.icons.txt):
    // key | category | label | svg-path. They travel as an embedded resource so
    // they render on the user's machine with no files and no internet.
    public static class ZoningIcons
    {
        /// <summary>
        /// One catalogue entry, whose fields hold the matching text fields of one resource line,
        /// untrimmed.
        /// </summary>
        public sealed class Icon
        {
            public string Key, Category, Label, Path;
        }

        /// <summary>
        /// Single lock for both the icon list and the outline cache. Outline calls Find, which
        /// reads All and takes this lock again on the same thread, which Monitor-based locks allow.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Outline results per key, including empty lists for unknown keys and failed parses, so
        /// neither is retried.
        /// </summary>
        static readonly Dictionary<string, List<List<Pt2>>> shapes =
            new Dictionary<string, List<List<Pt2>>>();

        // Every icon can be found by more than its own spelling - people ask for
        // "emissions" when the icon is "co2" - so common synonyms are listed.
        static readonly Dictionary<string, string> words =
            new Dictionary<string, string>
            {
                { "park", "tree trees green landscape" },
                { "forest", "tree trees woods green" },
                { "nature", "tree plant green" },
                { "grass", "lawn turf green" },
                { "yard", "plant planting landscape" },
                { "potted_plant", "plant tree pot planting" },
                { "local_florist", "plant planting flower" },
                { "eco", "green sustainable leaf" },
                { "nature_people", "tree people park" },
                { "psychiatry", "plant green" },
                { "agriculture", "farm crops tractor" },
                { "water", "lake pond river" },
                { "waves", "sea river coast" },
                { "pool", "swimming water" },
                { "beach_access", "sea coast umbrella" },
                { "directions_car", "vehicle traffic road auto" },
                { "local_parking", "car park vehicle" },
                { "garage", "car parking" },
                { "traffic", "lights road signal" },
                { "directions_bus", "transit public transport stop" },
                { "train", "rail station transit" },
                { "directions_subway", "rail station transit underground" },
                { "tram", "light rail transit" },
                { "pedal_bike", "bike cycle cycling" },
                { "directions_bike", "bike cycle cycling" },
                { "bike_lane", "bike cycle cycling" },
                { "directions_walk", "walk walking people pedestrian footpath" },
                { "person", "people human user" },
                { "groups", "people crowd community" },
                { "group", "people" },
                { "accessible", "disabled accessibility handicap" },
                { "child_friendly", "kids children family" },
                { "sunny", "solar sun summer" },
                { "clear_day", "sun summer" },
                { "wb_sunny", "sun solar" },
                { "air", "breeze wind ventilation airflow" },
                { "wind_power", "energy renewable" },
                { "solar_power", "energy renewable pv" },
                { "thermostat", "hot heat temperature summer" },
                { "ac_unit", "cold winter cooling" },
                { "rainy", "rain water" },
                { "noise_aware", "sound acoustic" },
                { "volume_up", "sound acoustic loud" },
                { "hearing", "sound listen acoustic" },
                { "home", "residential housing residence" },
                { "house", "residential housing villa" },
                { "apartment", "residential housing flats tower" },
                { "villa", "residential housing" },
                { "domain", "office commercial work" },
                { "corporate_fare", "office commercial" },
                { "location_city", "urban town skyline" },
                { "store", "retail shop commercial" },
                { "storefront", "retail shop market" },
                { "local_mall", "retail shopping" },
                { "shopping_cart", "supermarket retail" },
                { "restaurant", "food dining eat" },
                { "local_cafe", "coffee food" },
                { "fastfood", "food" },
                { "bakery_dining", "food bread" },
                { "school", "education university college" },
                { "local_library", "education books reading" },
                { "museum", "culture gallery" },
                { "theater_comedy", "culture performance" },
                { "local_hospital", "health clinic medical" },
                { "medical_services", "health clinic" },
                { "local_pharmacy", "health medicine" },
                { "mosque", "religious prayer masjid" },
                { "church", "religious prayer" },
                { "account_balance", "government public civic municipality" },
                { "factory", "industrial industry" },
                { "warehouse", "industrial storage logistics" },
                { "construction", "works crane building site" },
                { "wc", "toilet restroom bathroom" },
                { "family_restroom", "toilet restroom bathroom" },
                { "visibility", "view vista eye sight" },
                { "photo_camera", "view vista" },
                { "star", "landmark monument" },
                { "navigation", "north orientation" },
                { "explore", "north orientation compass" },
                { "emoji_objects", "lamp lighting street" },
                { "light", "lamp lighting" },
                { "playground", "children kids play" },
                { "fitness_center", "sport gym exercise" },
                { "sports_soccer", "sport football" },
                { "stadium", "sport arena" },
                { "local_police", "security safety" },
                { "local_fire_department", "fire safety" },
                { "warning", "danger risk" },
                { "block", "forbidden closed" },
                { "location_on", "place marker point" },
                { "my_location", "you are here" },
                { "elevator", "lift" },
                { "stairs", "steps" },
                { "ramp_right", "accessible slope" },
                { "delete", "rubbish garbage waste trash" },
                { "recycling", "waste rubbish" },
                { "co2", "carbon emissions pollution" },
                { "mist", "fog haze" }
            };

        /// <summary>
        /// Null until the first read of All; once set it is never replaced.
        /// </summary>
        static List<Icon> all;
        public static List<Icon> All
        {
            get
            {
                lock (gate)
                {
                    if (all != null) return all;
                    all = new List<Icon>();
                    // If anything throws, such as the resource not being found and the reader
                    // getting a null stream, the catch keeps whatever entries were read before the
                    // error. Because all is already non-null, later calls return that list without
                    // reading again.
                    try
                    {
                        var asm = Assembly.GetExecutingAssembly();
                        using (var stream = asm.GetManifestResourceStream("Pelvatra.icons.txt"))
                        using (var reader = new StreamReader(stream))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Fields after the fourth are ignored, and shorter lines,
                                // including blank ones, are skipped.
                                string[] f = line.Split('|');
                                if (f.Length < 4) continue;
                                all.Add(new Icon
                                {
                                    Key = f[0],
                                    Category = f[1],
                                    Label = f[2],
                                    Path = f[3]
                                });
                            }
                        }
                    }
                    catch
                    {
                    }
                    return all;
                }
            }
        }

        /// <summary>
        /// True when the query is empty or appears in the label, key or category, or starts a
        /// synonym word. The query is trimmed and lowercased, as are the label and category. The
        /// key only has underscores turned to spaces, so "parking" finds "local_parking".
        /// </summary>
        public static bool Matches(Icon ic, string q)
        {
            q = (q ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            if (ic.Label.ToLowerInvariant().Contains(q)) return true;
            if (ic.Key.Replace('_', ' ').Contains(q)) return true;
            if (ic.Category.ToLowerInvariant().Contains(q)) return true;
            string w;
            // Padding with spaces makes this a word-prefix match. "emi" finds co2 through
            // "emissions" and "tree" also hits "trees", but "ree" matches nothing through this
            // list. Multi-word queries work when the words are adjacent in the list, as "you are"
            // for my_location.
            return words.TryGetValue(ic.Key, out w) && (" " + w + " ").Contains(" " + q);
        }

        /// <summary>
        /// Exact, case-sensitive key comparison over the list in resource order. The first entry
        /// wins if keys repeat, and null comes back when none match.
        /// </summary>
        public static Icon Find(string key)
        {
            foreach (Icon ic in All)
                if (ic.Key == key) return ic;
            return null;
        }

        /// <summary>
        /// Distinct categories in the order they first appear in the resource. The comparison is
        /// case-sensitive, so differently cased spellings stay separate.
        /// </summary>
        public static List<string> Categories()
        {
            var cats = new List<string>();
            foreach (Icon ic in All)
                if (!cats.Contains(ic.Category)) cats.Add(ic.Category);
            return cats;
        }

        // The icon's outline scaled to the unit square, x to the right and y
        // growing upward. The shapes are unioned with a non-zero fill, so a path
        // that crosses itself or fills a hole of another still comes out as the
        // shape the designer sees, and each figure comes back on its own.
        public static List<List<Pt2>> Outline(string key)
        {
            lock (gate)
            {
                List<List<Pt2>> done;
                // A null key is stored under the empty string, so it gets one cached empty result.
                if (shapes.TryGetValue(key ?? "", out done)) return done;
                done = new List<List<Pt2>>();
                Icon ic = Find(key);
                if (ic != null)
                {
                    try
                    {
                        List<List<Pt2>> polys = Svg.Parse(ic.Path, 6);
                        PathsD src = new PathsD();
                        foreach (List<Pt2> p in polys)
                        {
                            // Point lists with fewer than three points enclose no area and are
                            // dropped before clipping.
                            if (p.Count < 3) continue;
                            PathD q = new PathD(p.Count);
                            // Dividing by 960 and negating y flips the path's coordinates to y-up.
                            // For example, a point at (480, -480) becomes (0.5, 0.5).
                            foreach (Pt2 v in p) q.Add(new PointD(v.X / 960.0, -v.Y / 960.0));
                            src.Add(q);
                        }
                        // An empty clip set means the union only merges the subject paths among
                        // themselves. The final 5 is the number of decimal places Clipper rounds
                        // coordinates to.
                        PathsD u = Clipper.BooleanOp(ClipType.Union, src,
                            new PathsD(), FillRule.NonZero, 5);
                        foreach (PathD q in u)
                        {
                            // The union can yield degenerate pieces, so those are dropped again.
                            if (q.Count < 3) continue;
                            List<Pt2> poly = new List<Pt2>(q.Count);
                            foreach (PointD v in q) poly.Add(new Pt2(v.x, v.y));
                            done.Add(poly);
                        }
                    }
                    catch
                    {
                        // A failure anywhere in parsing or clipping yields an empty outline rather
                        // than a partial one, and that empty result is cached.
                        done.Clear();
                    }
                }
                // Callers receive the cached list itself, so later calls with this key return the
                // same instance.
                shapes[key ?? ""] = done;
                return done;
            }
        }
    }
}
