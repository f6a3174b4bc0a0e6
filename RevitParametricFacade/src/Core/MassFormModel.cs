/*
 * Builds libraries of named example mass-form parameter sets, lists the organic kinds offered for
 * selection, and maps a category name to a family index by its prefix. Lib drives generation: for
 * each attempt it seeds a Random from the category, attempt index and salt, fills shared defaults,
 * then runs the category's make callback, an optional finish callback and a sanity filter before
 * naming and registering the result. TowerOk and TowerFinish are such filter and finish callbacks
 * for towers. Categories and Examples call Init before handing out their shared collections.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class MassFormModel
    {
        public const string TowersPrefix = "Towers — ";
        public const string OrganicPrefix = "Organic — ";
        public const string BoxesPrefix = "Boxes — ";
        public const int MaxSkinMembers = 1000;
        public const int MaxPanels = 1400;
        public const string MassThemeMaterial = "Pelvatra - Mass";
        /// <summary>
        /// Each thread keeps its own copy of these cached keys and values; the examples and
        /// categories below are shared by all threads.
        /// </summary>
        [ThreadStatic] static FacadeParameters fieldP;
        [ThreadStatic] static string fieldKey;
        [ThreadStatic] static double fieldAspect;
        [ThreadStatic] static double fieldHigh;
        [ThreadStatic] static string worldKey;
        [ThreadStatic] static OrgMass worldMass;
        [ThreadStatic] static string measKey;
        [ThreadStatic] static double[] meas;
        static Dictionary<string, MassFormParameters> examples;
        static List<string> categories;
        const double BkCore = 13, BkWing = 60, BkHalfW = 14;
        /// <summary>
        /// Builds a new array on every get: house kinds, retired kinds and icons of family 2 are
        /// skipped.
        /// </summary>
        public static WorldOrganic[] OfferedKinds
        {
            get
            {
                var o = new List<WorldOrganic>();
                foreach (WorldOrganic k in WorldMassModel.Kinds)
                {
                    if (WorldMassModel.IsHouse(k) || Retired.Contains(k)) continue;
                    if (WorldMassModel.IsIcon(k) && WorldMassModel.IconFamily(k) == 2) continue;
                    o.Add(k);
                }
                return o.ToArray();
            }
        }

        public static List<string> Categories { get { Init(); return categories; } }
        public static Dictionary<string, MassFormParameters> Examples { get { Init(); return examples; } }

        /// <summary>
        /// Null or empty names and names without the Organic or Boxes prefix, including Towers,
        /// give 0.
        /// </summary>
        public static int FamilyIndex(string cat)
        {
            if (string.IsNullOrEmpty(cat)) return 0;
            if (cat.StartsWith(OrganicPrefix)) return 1;
            if (cat.StartsWith(BoxesPrefix)) return 2;
            return 0;
        }

        /// <summary>
        /// Makes at most target entries in at most target*4 attempts, so a strict sane filter can
        /// leave the category short. Seeds depend only on the inputs, so each run yields the same
        /// library.
        /// </summary>
        static void Lib(string cat, string[] words, int target, int salt, Action<MassFormParameters, int, Random> make,
            Func<MassFormParameters, bool> sane, Action<MassFormParameters, int, Random> finish = null)
        {
            var used = new HashSet<string>();
            int made = 0;
            for (int i = 0; i < target * 4 && made < target; i++)
            {
                var r = new Random(cat.Length * 7919 + i * 104729 + salt);
                var p = new MassFormParameters();
                p.Seed = 3 + i * 7;
                p.FloorHeight = Math.Round(V(r, 3.5, 4.1), 1);
                p.MassFloors = true;
                p.MassMaterial = Pick(r, Glassy);
                p.SkinMaterial = Pick(r, SkinMats);
                p.Podium = MassPodium.None;
                p.Crown = MassCrown.None;
                make(p, i, r);
                if (finish != null) finish(p, i, r);
                // Snaps non-organic heights to whole floors, at least two: FloorHeight 3.8 and
                // Height 100 give round(26.3)=26 floors, so 98.8 m.
                if (p.FloorHeight > 0.5 && p.Organic == WorldOrganic.Off)
                    p.Height = Math.Max(p.FloorHeight * 2, Math.Round(p.Height / p.FloorHeight) * p.FloorHeight);
                if (!sane(p)) continue;
                string n = words[made % words.Length];
                // The name shows total height including any crown; 98.8 prints as "99 m".
                double H = p.Height + (p.Crown != MassCrown.None ? p.CrownHeight : 0);
                string name = n + " · " + H.ToString("0") + " m";
                int k = 2;
                while (used.Contains(name)) name = n + " " + k++ + " · " + H.ToString("0") + " m";
                used.Add(name);
                MassFormParameters q = p;
                // The lambda captures this attempt's parameter object.
                E(cat, name, x => Copy(q, x));
                made++;
            }
        }

        static void Foot(MassFormParameters p, double w, double d) { p.Width = w; p.Depth = d; }
        static void Hgt(MassFormParameters p, double h) { p.Height = h; }

        static void CurtainOn(MassFormParameters p, Random r)
        {
            p.CurtainWall = true;
            p.MullionSpacing = Math.Round(V(r, 1.35, 1.8), 2);
            p.TransomSpacing = p.FloorHeight;
            p.MullionWidth = 0.06; p.MullionDepth = 0.16; p.MullionsOnPodium = true;
        }

        /// <summary>
        /// Rejects leaning or rippled forms, non-rectangular bases whose height is under 2.2 times
        /// the smaller side (height counts as at least 1), bullets tapering below 0.3, hourglasses
        /// and bulges wider than 1.08.
        /// </summary>
        static bool TowerOk(MassFormParameters p)
        {
            if (!Sane(p)) return false;
            if (Math.Abs(p.LeanX) > 0.01 || Math.Abs(p.LeanY) > 0.01) return false;
            if (p.Ripple > 0 || p.WaveAmp > 0.001) return false;
            double small = Math.Min(p.Width, p.Depth), H = Math.Max(1, p.Height);
            if (p.Base != MassBase.Rectangle && p.Base != MassBase.RoundedRectangle && H / small < 2.2) return false;
            if (p.Profile == MassProfile.Bullet && p.TopScale < 0.3) return false;
            if (p.Profile == MassProfile.Hourglass || (p.Profile == MassProfile.Bulge && p.MidScale > 1.08)) return false;
            return true;
        }

        static void TowerFinish(MassFormParameters p, int i, Random r)
        {
            // Adds a podium on attempts 1, 4, 7 and so on, only for single-copy masses without
            // one; its height is a rounded count of floors.
            if (p.Podium == MassPodium.None && i % 3 == 1 && p.Copies <= 1)
            {
                p.Podium = Pick(r, new[] { MassPodium.Rectangle, MassPodium.Rounded, MassPodium.SameShape });
                p.PodiumHeight = Math.Round(V(r, 3, 5)) * p.FloorHeight;
                p.PodiumScale = Math.Round(V(r, 1.5, 2.1), 2);
            }
            // Crowns only masses over 280 m on even attempts; crown height is rounded to whole
            // metres.
            if (p.Crown == MassCrown.None && p.Height > 280 && i % 2 == 0)
            {
                p.Crown = Pick(r, new[] { MassCrown.Spire, MassCrown.LanternAndSpire, MassCrown.CrownRing });
                p.CrownHeight = Math.Round(p.Height * V(r, 0.08, 0.15));
            }
        }
    }
}
