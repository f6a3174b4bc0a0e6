// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A wall laid on a planar face: the face's outline pushed inward by the type's width.</summary>
    public partial class FaceWall : HostObject
    {
        internal PlanarFace face;
        internal WallLocationLine locationLine;

        internal FaceWall() { categoryId = new ElementId(BuiltInCategory.OST_Walls); }

        /// <summary>A wall can be laid on a planar face that is not flat (roughly vertical).</summary>
        public static bool IsValidFaceReferenceForFaceWall(Document document, Reference faceReference)
        {
            PlanarFace f = faceReference == null ? null : faceReference.Target as PlanarFace;
            return f != null && Math.Abs(f.FaceNormal.Z) < 0.999;
        }

        /// <summary>A basic wall type can be laid on faces.</summary>
        public static bool IsWallTypeValidForFaceWall(Document document, ElementId wallTypeId)
        {
            WallType t = document.GetElement(wallTypeId) as WallType;
            return t != null && t.Kind == WallKind.Basic;
        }

        public static FaceWall Create(Document document, ElementId wallType, WallLocationLine locationLine, Reference faceReference)
        {
            WallType t = document.GetElement(wallType) as WallType;
            if (!IsWallTypeValidForFaceWall(document, wallType)) throw new ArgumentException("The id is not a basic wall type.", "wallType");
            if (!IsValidFaceReferenceForFaceWall(document, faceReference)) throw new ArgumentException("A wall cannot be laid on this face.", "faceReference");
            FaceWall w = new FaceWall { typeId = t.Id, face = (PlanarFace)faceReference.Target, locationLine = locationLine, name = t.Name };
            w.DefineHostParameters();
            return document.AddElement(w);
        }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            WallType t = document.GetElement(typeId) as WallType;
            double w = t == null ? 0 : t.Width;
            if (w <= 0) return list;
            // Exterior finish face on the face: the body lies behind it, away from the normal.
            double shift = locationLine == WallLocationLine.FinishFaceExterior || locationLine == WallLocationLine.CoreExterior ? 0
                : locationLine == WallLocationLine.FinishFaceInterior || locationLine == WallLocationLine.CoreInterior ? w : w / 2;
            XYZ n = face.FaceNormal;
            List<CurveLoop> loops = new List<CurveLoop>();
            foreach (CurveLoop l in face.GetEdgesAsCurveLoops())
                loops.Add(CurveLoop.CreateViaTransform(l, Transform.CreateTranslation(n.Multiply(shift))));
            if (loops.Count > 0) list.Add(GeometryCreationUtilities.CreateExtrusionGeometry(loops, n.Negate(), w));
            return list;
        }
    }
}
