// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A roof over a footprint: each footprint edge keeps whether it defines a slope, its slope and
    /// its overhang. Its body is a plain slab over the footprint at the level plus the base offset
    /// (the stand-in does not raise the sloped planes).
    /// </summary>
    public partial class FootPrintRoof : RoofBase
    {
        internal List<Curve> footprint = new List<Curve>();
        internal List<bool> definesSlope = new List<bool>();
        internal List<double> slopeAngle = new List<double>();
        internal List<double> overhang = new List<double>();

        internal FootPrintRoof() { }

        internal static FootPrintRoof Create(Document document, CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            if (footPrint == null || footPrint.Size < 3) throw new ArgumentException("The footprint needs at least three curves.", "footPrint");
            if (level == null) throw new ArgumentNullException("level");
            if (roofType == null) throw new ArgumentNullException("roofType");
            FootPrintRoof r = new FootPrintRoof { typeId = roofType.Id, levelId = level.Id, name = roofType.Name };
            foreach (Curve c in footPrint) { r.footprint.Add(c); r.definesSlope.Add(false); r.slopeAngle.Add(0); r.overhang.Add(0); }
            r.DefineParameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM, StorageType.ElementId, level.Id);
            r.DefineParameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
            r.DefineHostParameters();
            document.AddElement(r);
            footPrintToModelCurvesMapping = r.Sketch();
            return r;
        }

        ModelCurveArray Sketch()
        {
            ModelCurveArray a = new ModelCurveArray();
            for (int i = 0; i < footprint.Count; i++) a.Append(new ModelCurve(this, i, footprint[i]));
            return a;
        }

        public ModelCurveArrArray GetProfiles()
        {
            ModelCurveArrArray p = new ModelCurveArrArray();
            p.Append(Sketch());
            return p;
        }

        int Edge(ModelCurve curve)
        {
            if (curve == null || !ReferenceEquals(curve.sketchOwner, this) || curve.sketchIndex >= footprint.Count)
                throw new ArgumentException("The curve is not a footprint curve of this roof.", "curve");
            return curve.sketchIndex;
        }

        public bool get_DefinesSlope(ModelCurve curve) { return definesSlope[Edge(curve)]; }
        public void set_DefinesSlope(ModelCurve curve, bool value) { definesSlope[Edge(curve)] = value; }
        public double get_SlopeAngle(ModelCurve curve) { return slopeAngle[Edge(curve)]; }
        public void set_SlopeAngle(ModelCurve curve, double value) { slopeAngle[Edge(curve)] = value; }
        public double get_Overhang(ModelCurve curve) { return overhang[Edge(curve)]; }
        public void set_Overhang(ModelCurve curve, double value) { overhang[Edge(curve)] = value; }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            CurveLoop loop = new CurveLoop();
            foreach (Curve c in footprint) loop.Append(c);
            double t = TypeThickness;
            Solid s = Slab(new List<CurveLoop> { loop }, LevelElevation + DoubleOf(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM) + t, t);
            if (s != null) list.Add(s);
            return list;
        }

        internal override void Move(Transform t)
        {
            base.Move(t);
            footprint = footprint.ConvertAll(c => c.CreateTransformed(t));
        }

        internal override void CopiedFrom(Element original)
        {
            base.CopiedFrom(original);
            footprint = new List<Curve>(footprint); definesSlope = new List<bool>(definesSlope);
            slopeAngle = new List<double>(slopeAngle); overhang = new List<double>(overhang);
        }
    }
}
