using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitParametricFacade.Core
{
    // Site + tall-tower briefing.
    //
    // TopoSite holds the site boundary and pad levels and caches the pad and wall
    // outlines grown from that boundary.
    //
    // TowerBrief is the arithmetic a brief has to do by hand: floor count and height,
    // gross/core/net per floor and in total, efficiency, FAR / site coverage when a site
    // area is given, lifts per zone, escape stair counts, and unit counts from the net
    // area. It reads the same parameters the build uses, so the brief and the model agree.

    public class TopoSite
    {
        /// <summary>Cached pad/wall outlines, rebuilt when the offset changes.</summary>
        internal List<List<Pt2>> PadPoly;
        internal List<List<Pt2>> WallPoly;

        public List<Pt2> Loop;                       // site boundary
        public double Ffl;                           // building finished floor level
        public double Pad;                           // pad depth
        public double Bottom;                        // pad bottom below FFL

        public double X0, Y0, X1, Y1;                // boundary box

        /// <summary>Pad outline, grown past the boundary by the given margin.</summary>
        internal List<List<Pt2>> PadEdge(double margin)
        {
            // The cache is keyed on the margin only. A changed Loop is not seen while PadPoly is
            // set.
            if (PadPoly == null || Math.Abs(PadAt - margin) > 1e-9)
            {
                // A margin of 1e-6 or less returns a list holding Loop itself.
                PadPoly = margin > 1e-6 ? HeightField.Offset(new List<List<Pt2>> { Loop }, margin)
                                        : new List<List<Pt2>> { Loop };
                PadAt = margin;
            }
            return PadPoly;
        }

        /// <summary>The wall face: site outline pushed outward by the component depth.</summary>
        internal List<List<Pt2>> WallFace(double d)
        {
            if (WallPoly == null || Math.Abs(WallAt - d) > 1e-9)
            {
                WallPoly = HeightField.Offset(new List<List<Pt2>> { Loop }, d);
                WallAt = d;
            }
            return WallPoly;
        }
        internal double PadAt = double.NaN, WallAt = double.NaN;

        /// <summary>Indices of the pads.</summary>
        public List<int> Pads = new List<int>();
    }

    public class TowerBrief
    {
        public static readonly string[] Uses = { "Office", "Residential", "Hotel", "Mixed use (offices below, homes above)" };

        public List<TowerFloor> Floors = new List<TowerFloor>();
        public int Towers = 1;
        public double Gfa, CoreArea, Nia, Efficiency, Far, Coverage;
        public double Footprint, Height;
        public int Lifts;            // lift shafts over the tower
        public int Zones;            // lift zones: one per 20 floors
        public int Stairs;           // fire-escape stairs
        public int Units;            // homes or rooms, from the net area
        public double CoreW, CoreD;  // lift/stair core footprint on the lowest floor
        public List<string> Warnings = new List<string>();
        public string UnitName = "";

        const double Shaft = 2.8 * 2.8;      // 2.8 m square lift shaft
        const double StairCore = 17.98;      // stair + landing + lift lobby

        /// <summary>Fit the height, in whole floor heights, so the floors add up to the
        /// target gross floor area. Returns the height; p.Height is left as it was.</summary>
        public static double FitHeight(MassFormParameters p)
        {
            if (p.TargetGfa <= 0) return p.Height;
            // This uses the same 1.5 m floor minimum as Of, so fitted heights match the brief's
            // floor count.
            double measure = Math.Max(1.5, p.FloorHeight);   // heights round to whole floors
            double keep = p.Height;
            double lo = measure, hi = Math.Max(measure * 2, p.MaxHeight > 0 ? p.MaxHeight : 1200);
            double best = keep, bestErr = double.MaxValue;
            int loops;
            for (int it = 0; it < 40; it++)
            {
                // Midpoints snap to whole floor heights. For example, with lo 4, hi 100 and 4 m
                // floors, the midpoint is 52.
                double h = Math.Round((lo + hi) / 2 / measure) * measure;
                p.Height = Math.Max(measure, h);
                double area = MassFormModel.GrossArea(p, out loops);
                double err = Math.Abs(area - p.TargetGfa);
                if (err < bestErr) { bestErr = err; best = p.Height; }
                // Once the bracket is one floor wide, more halving only repeats the same heights.
                if (hi - lo <= measure) break;
                // This assumes gross area grows with height. If it does not, the bisection can
                // settle away from the target.
                if (area < p.TargetGfa) lo = h; else hi = h;
            }
            // try the neighbouring steps as well
            foreach (double h in new[] { best - measure, best, best + measure })
                if (h >= measure && (p.MaxHeight <= 0 || h <= p.MaxHeight))
                {
                    p.Height = h;
                    double area = MassFormModel.GrossArea(p, out loops);
                    if (Math.Abs(area - p.TargetGfa) < bestErr) { bestErr = Math.Abs(area - p.TargetGfa); best = h; }
                }
            // GrossArea reads p.Height, so the search changes it and then restores it. Callers
            // only see the returned height.
            p.Height = keep;
            return best;
        }

        /// <summary>Compute the brief from the same parameters the build uses.</summary>
        public static TowerBrief Of(MassFormParameters p)
        {
            var b = new TowerBrief();
            var plates = MassFormModel.FloorPlates(p);
            double fh = Math.Max(1.5, p.FloorHeight);
            int floors = plates.Count;
            b.Towers = Math.Max(1, Math.Min(4, p.Copies));
            b.Footprint = MassFormModel.FootprintArea(p);
            // Height is never below the floor count times the floor height.
            b.Height = Math.Max(p.Height, floors * fh);
            int use = Math.Max(0, Math.Min(3, p.Use));

            // lift zones: one per 20 floors
            b.Zones = Math.Max(1, (int)Math.Ceiling((double)floors / 20));
            int[] liftsPerZone = new int[b.Zones];
            for (int z = 0; z < b.Zones; z++)
            {
                // Integer division splits the floors into contiguous zones with no gap or overlap.
                // For example, 50 floors in 3 zones gives floors 0–15, 16–32 and 33–49.
                int f0 = z * floors / b.Zones, f1 = (z + 1) * floors / b.Zones;
                double g = 0; for (int f = f0; f < f1; f++) g += plates[f];
                // Residential, hotel and the upper zones of mixed use are sized by population.
                // Homes take 80% of gross at 90 m² per home and 80 per lift. Rooms take 72% at 40
                // m² per room and 90 per lift. For example, a residential zone of 20 000 m² gives
                // 20000·0.8/90/80 = 2.2, so 3 lifts. Mixed use only counts zones with z ≥ Zones/2,
                // so a single zone uses the office rule.
                int need = use == 1 || use == 2 || (use == 3 && z >= b.Zones / 2.0)
                    ? (use == 2 ? (int)Math.Ceiling(g * 0.72 / 40.0 / 90.0) : (int)Math.Ceiling(g * 0.8 / 90.0 / 80.0))
                    // offices: one lift per 4,500 m² gross
                    : (int)Math.Ceiling(g / 4500);
                // The minimum of two comes before the cap of one. The two never overlap, because
                // the cap only applies up to 3 floors.
                if (floors > 6) need = Math.Max(need, 2);     // a group of two per zone minimum
                if (floors <= 3) need = Math.Min(need, 1);
                liftsPerZone[z] = Math.Max(floors > 2 ? 1 : 0, need);
            }
            int baseLifts = floors > 15 ? 2 : floors > 6 ? 1 : 0;
            b.Lifts = baseLifts;
            foreach (int l in liftsPerZone) b.Lifts += l;
            // One stair up to 2 floors, three above 150 m, otherwise two.
            b.Stairs = floors <= 2 ? 1 : b.Height > 150 ? 3 : 2;

            // core share of gross on top of the lift/stair footprint
            double corePerLift = Shaft;
            double stairD = StairCore;
            double coreShare = use == 0 ? 0.06 : 0.035;

            for (int f = 0; f < floors; f++)
            {
                var fl = new TowerFloor { Number = f + 1, Z = f * fh, Gross = plates[f] };
                if (plates[f] > 0)
                {
                    int atZone = baseLifts;
                    // Counts base lifts plus every zone whose top lies above this floor, so low
                    // floors carry the shafts of all the zones running through them. With 3 zones,
                    // a floor in zone 0 counts the lifts of all three.
                    for (int z = 0; z < b.Zones; z++) if (f < (z + 1) * floors / b.Zones) atZone += liftsPerZone[z];
                    fl.LiftShafts = atZone;
                    int inZone = 0;
                    // The zone ranges partition the floors, so this is 1 for every floor.
                    for (int z = 0; z < b.Zones; z++) if (f >= z * floors / b.Zones && f < (z + 1) * floors / b.Zones) inZone++;
                    double rows = Math.Ceiling(liftsPerZone[Math.Min(b.Zones - 1, f * b.Zones / Math.Max(1, floors))] / 2.0);
                    double coreByType = inZone * 3.0 * Math.Max(2.8, rows * 2.8);
                    // Core area is the shafts passing through, plus the lobby, plus 17.98 m² per
                    // stair, plus 6% of gross for offices or 3.5% otherwise. Without p.Core the
                    // core is zero and net is 97% of gross.
                    double coreArea = p.Core ? atZone * corePerLift + coreByType + b.Stairs * stairD + plates[f] * coreShare : 0;
                    // core never eats more than 45% of a footprint
                    fl.Core = Math.Min(coreArea, plates[f] * 0.45);
                    double coreNow = fl.Core;
                    fl.Net = Math.Max(0, (plates[f] - coreNow) * 0.97);
                }
                b.Floors.Add(fl);
            }

            foreach (var fl in b.Floors) { b.Gfa += fl.Gross; b.CoreArea += fl.Core; b.Nia += fl.Net; }
            // Per-floor rows stay single-tower, while the totals cover every tower.
            b.Gfa *= b.Towers; b.CoreArea *= b.Towers; b.Nia *= b.Towers;
            b.Efficiency = b.Gfa > 0 ? b.Nia / b.Gfa : 0;
            if (p.SiteArea > 0)
            {
                b.Far = b.Gfa / p.SiteArea;
                // Coverage uses the lowest floor plate, or the footprint when there are no floors,
                // capped at 100%.
                b.Coverage = Math.Min(1, (floors > 0 ? b.Floors[0].Gross : b.Footprint) * b.Towers / p.SiteArea);
            }

            // units from the net area
            if (use == 1 || use == 3)
            {
                // Mixed use counts half of the net area as homes.
                double housingNia = b.Nia * (use == 3 ? 0.5 : 1);
                b.Units = (int)Math.Round(housingNia / 90);
                b.UnitName = "homes";
            }
            if (use == 2) { b.Units = (int)Math.Round(b.Nia / 40); b.UnitName = "rooms"; }
            if (use == 0) { b.Units = (int)Math.Round(b.Nia / 10); b.UnitName = "workplaces"; }

            // footprint of the core for the build: a slab so the brief and the model agree
            double coreArea0 = floors > 0 ? b.Floors[0].Core : 0;
            if (coreArea0 > 0)
            {
                // The core keeps the plan's width/depth ratio, clamped to 0.4–2.5. For example,
                // 100 m² at a ratio of 1.6 gives 12.6 × 7.9 m.
                double aspect = Math.Max(0.4, Math.Min(2.5, Math.Max(1, p.Width) / Math.Max(1, p.Depth)));
                b.CoreW = Math.Sqrt(coreArea0 * aspect);
                b.CoreD = coreArea0 / b.CoreW;

                if (b.Floors[0].Gross > 0 && coreArea0 / b.Floors[0].Gross > 0.3)
                    b.Warnings.Add("The core takes " + Math.Round(100 * coreArea0 / b.Floors[0].Gross) + " % of the lowest floor: a bigger floor plate or fewer floors.");
                // This assumes a centred core, and measures across the narrow side of the plan.
                double facadeDepth = (Math.Min(p.Width, p.Depth) - b.CoreD) / 2;
                if (use == 0 && facadeDepth > 13.5)
                    b.Warnings.Add("Core to facade " + facadeDepth.ToString("0.0") + " m: more than about 13.5 m is dark for offices.");
                if (use != 0 && facadeDepth > 10)
                    b.Warnings.Add("Core to facade " + facadeDepth.ToString("0.0") + " m: deep for homes / rooms (about 7 to 10 m is usual).");
            }
            if (p.MaxHeight > 0 && b.Height > p.MaxHeight + 0.01)
                b.Warnings.Add("Height " + b.Height.ToString("0") + " m is over the limit of " + p.MaxHeight.ToString("0") + " m.");
            if (p.TargetGfa > 0)
            {
                double err = b.Gfa - p.TargetGfa;
                // Differences within 2% of the target raise no warning.
                if (Math.Abs(err) > p.TargetGfa * 0.02)
                    b.Warnings.Add("GFA " + (err > 0 ? "over" : "under") + " the target by " + Math.Abs(err).ToString("#,0")
                        + " m² (" + (100 * err / p.TargetGfa).ToString("+0;-0") + " %).");
            }
            double slender = b.Height / Math.Max(1, Math.Min(p.Width, p.Depth));
            if (slender > 10)
                b.Warnings.Add("Slenderness " + slender.ToString("0.0") + " : 1 (height to the narrow side): above about 10 : 1 needs special structure and damping.");
            return b;
        }

        /// <summary>Per-floor schedule as CSV.</summary>
        public string Csv()
        {
            var s = new StringBuilder();
            // Invariant culture keeps the decimal point a full stop, whatever the Windows locale.
            s.AppendLine("Floor,Level (m),Gross (m2),Core (m2),Net (m2),Lift shafts");
            foreach (var f in Floors)
                s.AppendLine(f.Number + "," + f.Z.ToString("0.00", CultureInfo.InvariantCulture)
                    + "," + f.Gross.ToString("0.0", CultureInfo.InvariantCulture)
                    + "," + f.Core.ToString("0.0", CultureInfo.InvariantCulture)
                    + "," + f.Net.ToString("0.0", CultureInfo.InvariantCulture)
                    + "," + f.LiftShafts);
            s.AppendLine("Total (" + Towers + " tower" + (Towers > 1 ? "s" : "") + ")"
                + ",," + Gfa.ToString("0", CultureInfo.InvariantCulture)
                + "," + CoreArea.ToString("0", CultureInfo.InvariantCulture)
                + "," + Nia.ToString("0", CultureInfo.InvariantCulture) + ",");
            return s.ToString();
        }
    }

    public class TowerFloor
    {
        public int Number;
        public double Z;
        public double Gross, Core, Net;
        public int LiftShafts;
    }
}
