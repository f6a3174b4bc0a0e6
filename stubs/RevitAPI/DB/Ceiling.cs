// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A ceiling over its outline loops, its underside at the level plus the height offset.</summary>
    public partial class Ceiling : HostObject
    {
        internal List<CurveLoop> profile = new List<CurveLoop>();

        internal Ceiling() { categoryId = new ElementId(BuiltInCategory.OST_Ceilings); }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            if (document == null) throw new ArgumentNullException("document");
            // Only a null or empty outline is refused here. Revit also rejects loops that are
            // open, not horizontal or that cross, but this stub keeps them as given.
            if (profile == null || profile.Count == 0) throw new ArgumentException("The ceiling needs an outline.", "profile");
            CeilingType type = document.GetElement(ceilingTypeId) as CeilingType;
            if (type == null) throw new ArgumentException("The id is not a ceiling type of this document.", "ceilingTypeId");
            Level level = document.GetElement(levelId) as Level;
            if (level == null) throw new ArgumentException("The id is not a level of this document.", "levelId");
            Ceiling c = new Ceiling { typeId = type.Id, levelId = level.Id, profile = new List<CurveLoop>(profile), name = type.Name };
            c.DefineParameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
            c.DefineHostParameters();
            return document.AddElement(c);
        }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            double t = TypeThickness;
            Solid s = Slab(profile, LevelElevation + DoubleOf(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM) + t, t);
            if (s != null) list.Add(s);
            return list;
        }

        internal override void Move(Transform t)
        {
            base.Move(t);
            profile = profile.ConvertAll(l => CurveLoop.CreateViaTransform(l, t));
        }

        internal override void CopiedFrom(Element original) { base.CopiedFrom(original); profile = new List<CurveLoop>(profile); }
    }
}
