// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An imported CAD file: its lines and polylines, in feet, as one instance at the origin.
    /// Revit's importer is not rebuilt: only an ASCII DXF's model-space LINE and LWPOLYLINE
    /// entities are read; a binary DWG is refused.
    /// </summary>
    public partial class ImportInstance : Instance
    {
        internal ImportInstance() { }

        internal static ImportInstance Read(string file, DWGImportOptions options)
        {
            string[] lines = File.ReadAllLines(file);
            if (lines.Length < 2 || lines[0].Trim() != "0" && !lines[0].Trim().StartsWith("999"))
                throw new InvalidOperationException("Only ASCII DXF files are read here.");
            var pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
                pairs.Add(new KeyValuePair<int, string>(int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].Trim()));

            int insunits = 0;
            var geometry = new List<GeometryObject>();
            var raw = new List<List<double[]>>();
            string section = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                var p = pairs[i];
                if (p.Key == 2 && i > 0 && pairs[i - 1].Key == 0 && pairs[i - 1].Value == "SECTION") section = p.Value;
                else if (section == "HEADER" && p.Key == 9 && p.Value == "$INSUNITS" && i + 1 < pairs.Count) insunits = int.Parse(pairs[i + 1].Value, CultureInfo.InvariantCulture);
                else if (section == "ENTITIES" && p.Key == 0 && (p.Value == "LINE" || p.Value == "LWPOLYLINE"))
                {
                    // the entity's codes, up to the next entity
                    var pts = new List<double[]>();
                    double x = 0, ex = 0, ey = 0;
                    bool closed = false;
                    for (i++; i < pairs.Count && pairs[i].Key != 0; i++)
                    {
                        double v;
                        double.TryParse(pairs[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                        switch (pairs[i].Key)
                        {
                            case 10: x = v; break;
                            case 20: pts.Add(new[] { x, v }); break;
                            case 11: ex = v; break;
                            case 21: ey = v; break;
                            case 70: closed = ((int)v & 1) != 0; break;
                        }
                    }
                    i--;
                    if (p.Value == "LINE") pts.Add(new[] { ex, ey });
                    else if (closed && pts.Count > 2) pts.Add(pts[0]);
                    raw.Add(pts);
                }
            }

            double k = Feet(options.Unit, insunits);
            foreach (List<double[]> pts in raw)
            {
                var xyz = pts.ConvertAll(q => new XYZ(q[0] * k, q[1] * k, 0));
                if (pts.Count == 2) { if (xyz[0].DistanceTo(xyz[1]) >= 1.0 / 256) geometry.Add(Line.CreateBound(xyz[0], xyz[1])); }
                else if (pts.Count > 2) geometry.Add(new PolyLine(xyz));
            }
            var inst = new ImportInstance { name = Path.GetFileName(file) };
            inst.shape = new List<GeometryObject> { new GeometryInstance(new GeometryElement(geometry), Transform.Identity) };
            return inst;
        }

        /// <summary>Feet in one drawing unit: the asked unit, else the file's $INSUNITS (unitless is read as feet).</summary>
        static double Feet(ImportUnit unit, int insunits)
        {
            if (unit == ImportUnit.Default)
                switch (insunits)
                {
                    case 1: unit = ImportUnit.Inch; break;
                    case 4: unit = ImportUnit.Millimeter; break;
                    case 5: unit = ImportUnit.Centimeter; break;
                    case 6: unit = ImportUnit.Meter; break;
                    case 14: unit = ImportUnit.Decimeter; break;
                    default: unit = ImportUnit.Foot; break;
                }
            switch (unit)
            {
                case ImportUnit.Millimeter: return 1 / 304.8;
                case ImportUnit.Centimeter: return 1 / 30.48;
                case ImportUnit.Decimeter: return 1 / 3.048;
                case ImportUnit.Meter: return 1 / 0.3048;
                case ImportUnit.Inch: return 1 / 12.0;
                default: return 1;
            }
        }
    }
}
