// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A wall along its location curve: from its level plus the base offset, up by its height (or
    /// to its top level plus the top offset), as wide as its type. The location line parameter
    /// says which side of the curve the body lies on.
    /// </summary>
    public partial class Wall : HostObject
    {
        internal bool flipped;
        internal CurtainGrid curtainGrid;

        internal Wall() { categoryId = new ElementId(BuiltInCategory.OST_Walls); }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (curve == null) throw new ArgumentNullException("curve");
            WallType type = document.GetElement(wallTypeId) as WallType;
            if (type == null) throw new ArgumentException("The id is not a wall type of this document.", "wallTypeId");
            Level level = document.GetElement(levelId) as Level;
            if (level == null) throw new ArgumentException("The id is not a level of this document.", "levelId");
            Wall w = new Wall { typeId = type.Id, levelId = level.Id, flipped = flip };
            w.name = type.Name;
            // The location curve lies at the level.
            w.locationCurve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, level.Elevation - curve.GetEndPoint(0).Z)));
            w.DefineParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, level.Id);
            w.DefineParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset);
            w.DefineParameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
            w.DefineParameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0);
            w.DefineParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height);
            w.DefineParameter(BuiltInParameter.WALL_KEY_REF_PARAM, StorageType.Integer, 0);
            w.DefineParameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, StorageType.Integer, 1);
            w.DefineParameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, structural ? 1 : 0);
            w.DefineHostParameters();
            if (type.Kind == WallKind.Curtain) w.curtainGrid = new CurtainGrid();
            return document.AddElement(w);
        }

        public WallType WallType { get { return document == null ? null : document.GetElement(typeId) as WallType; } }
        public double Width { get { WallType t = WallType; return t == null ? 0 : t.Width; } }
        public bool Flipped { get { return flipped; } }
        public CurtainGrid CurtainGrid { get { return curtainGrid; } }

        /// <summary>The exterior side: to the left of the curve's direction (turned round when flipped).</summary>
        public XYZ Orientation
        {
            get
            {
                XYZ d = locationCurve.ComputeDerivatives(0.5, true).BasisX;
                XYZ o = XYZ.BasisZ.CrossProduct(new XYZ(d.X, d.Y, 0)).Normalize();
                return flipped ? o.Negate() : o;
            }
        }

        internal double BaseZ { get { return LevelElevation + DoubleOf(BuiltInParameter.WALL_BASE_OFFSET); } }

        internal double Height
        {
            get
            {
                Level top = document == null ? null : document.GetElement(IdOf(BuiltInParameter.WALL_HEIGHT_TYPE)) as Level;
                if (top != null) return top.Elevation + DoubleOf(BuiltInParameter.WALL_TOP_OFFSET) - BaseZ;
                return DoubleOf(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            }
        }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            double w = Width, h = Height;
            if (locationCurve == null || w <= 0 || h <= 0) return list;
            // The body spans [a, b] across the curve, measured towards the exterior.
            double a = -w / 2, b = w / 2;
            int key = IntOf(BuiltInParameter.WALL_KEY_REF_PARAM);
            if (key == 2 || key == 4) { a = -w; b = 0; }
            else if (key == 3 || key == 5) { a = 0; b = w; }
            IList<XYZ> pts = locationCurve.Tessellate();
            List<XYZ> outer = new List<XYZ>(), inner = new List<XYZ>();
            double z = BaseZ;
            for (int i = 0; i < pts.Count; i++)
            {
                double t = pts.Count == 1 ? 0 : (double)i / (pts.Count - 1);
                XYZ d = locationCurve.ComputeDerivatives(t, true).BasisX;
                XYZ n = XYZ.BasisZ.CrossProduct(new XYZ(d.X, d.Y, 0)).Normalize();
                if (flipped) n = n.Negate();
                XYZ p = new XYZ(pts[i].X, pts[i].Y, z);
                outer.Add(p.Add(n.Multiply(b)));
                inner.Add(p.Add(n.Multiply(a)));
            }
            inner.Reverse();
            outer.AddRange(inner);
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < outer.Count; i++) loop.Append(Line.CreateBound(outer[i], outer[(i + 1) % outer.Count]));
            list.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h));
            return list;
        }

        /// <summary>A move up or down is a change of the base offset, as in Revit: the curve stays at the level, an unconnected height is kept and a top tied to a level stays.</summary>
        internal override void Move(Transform t)
        {
            double dz = t.Origin.Z;
            base.Move(Transform.CreateTranslation(new XYZ(0, 0, -dz)).Multiply(t));
            if (Math.Abs(dz) > 1e-9) SetValue(BuiltInParameter.WALL_BASE_OFFSET, DoubleOf(BuiltInParameter.WALL_BASE_OFFSET) + dz);
        }

        internal override void ParameterChanged(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.WALL_BASE_CONSTRAINT) levelId = IdOf(BuiltInParameter.WALL_BASE_CONSTRAINT);
        }
    }
}
