// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A floor over its outline loops (the first the outline, the rest holes): its top at the level plus the offset, as thick as its type.</summary>
    public partial class Floor : HostObject
    {
        internal List<CurveLoop> profile = new List<CurveLoop>();

        internal Floor() { categoryId = new ElementId(BuiltInCategory.OST_Floors); }

        public FloorType FloorType { get { return document == null ? null : document.GetElement(typeId) as FloorType; } }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (profile == null || profile.Count == 0) throw new ArgumentException("The floor needs an outline.", "profile");
            FloorType type = document.GetElement(floorTypeId) as FloorType;
            if (type == null) throw new ArgumentException("The id is not a floor type of this document.", "floorTypeId");
            Level level = document.GetElement(levelId) as Level;
            if (level == null) throw new ArgumentException("The id is not a level of this document.", "levelId");
            Floor f = new Floor { typeId = type.Id, levelId = level.Id, profile = new List<CurveLoop>(profile), name = type.Name };
            f.DefineParameter(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, level.Id);
            f.DefineParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            f.DefineParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, 0);
            f.DefineHostParameters();
            return document.AddElement(f);
        }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            Solid s = Slab(profile, LevelElevation + DoubleOf(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM), TypeThickness);
            if (s != null) list.Add(s);
            return list;
        }

        internal override void ParameterChanged(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.LEVEL_PARAM) levelId = IdOf(BuiltInParameter.LEVEL_PARAM);
        }

        internal override void CopiedFrom(Element original) { base.CopiedFrom(original); profile = new List<CurveLoop>(profile); }

        /// <summary>A move up or down is a change of the height offset from the level, as in Revit.</summary>
        internal override void Move(Transform t)
        {
            base.Move(t);
            double dz = t.Origin.Z;
            Transform plan = Transform.CreateTranslation(new XYZ(0, 0, -dz)).Multiply(t);
            profile = profile.ConvertAll(l => CurveLoop.CreateViaTransform(l, plan));
            if (Math.Abs(dz) > 1e-9) SetValue(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, DoubleOf(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) + dz);
        }
    }
}
