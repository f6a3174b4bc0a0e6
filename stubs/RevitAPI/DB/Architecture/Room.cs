// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room: a name and a number, placed at a point of its level.</summary>
    public partial class Room : SpatialElement
    {
        internal Room() { categoryId = new ElementId(BuiltInCategory.OST_Rooms); }

        /// <summary>Name and number, as Revit shows them; setting it sets the name.</summary>
        public override string Name
        {
            get { return (ValueOf(BuiltInParameter.ROOM_NAME) as string) + " " + (ValueOf(BuiltInParameter.ROOM_NUMBER) as string); }
            set { SetValue(BuiltInParameter.ROOM_NAME, value ?? ""); }
        }

        /// <summary>
        /// Unlike Revit, which tests the point against the room's computed volume, this stub checks
        /// only the plan outline (Inside) and a band that runs from the level's elevation (0 when
        /// there is no level) up by ROOM_HEIGHT.
        /// </summary>
        public bool IsPointInRoom(XYZ point)
        {
            Level l = document.GetElement(levelId) as Level;
            double z0 = l == null ? 0 : l.Elevation;
            return point != null && point.Z >= z0 - 1e-6 && point.Z <= z0 + DoubleOf(BuiltInParameter.ROOM_HEIGHT) && Inside(point);
        }

        /// <summary>Area, perimeter and volume (area by the room's height) from its boundary.</summary>
        internal override object Computed(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.ROOM_AREA) return Area;
            // In this stub, volume is the area times ROOM_HEIGHT, not a value derived from the
            // room's bounded 3D shape as in Revit.
            if (parameterId == BuiltInParameter.ROOM_VOLUME) return Area * DoubleOf(BuiltInParameter.ROOM_HEIGHT);
            if (parameterId != BuiltInParameter.ROOM_PERIMETER) return null;
            double p = 0;
            foreach (IList<BoundarySegment> loop in GetBoundarySegments(null))
                foreach (BoundarySegment s in loop) p += s.GetCurve().Length;
            return p;
        }

        internal static Room Create(Document document, Level level, UV point)
        {
            if (level == null) throw new ArgumentNullException("level");
            if (point == null) throw new ArgumentNullException("point");
            int n = 1;
            foreach (Element e in document.elements.Values) if (e is Room) n++;
            Room r = new Room { levelId = level.Id, locationPoint = new XYZ(point.U, point.V, level.Elevation) };
            r.DefineParameter(BuiltInParameter.ROOM_NAME, StorageType.String, "Room");
            r.DefineParameter(BuiltInParameter.ROOM_NUMBER, StorageType.String, n.ToString());
            r.DefineParameter(BuiltInParameter.ROOM_HEIGHT, StorageType.Double, 8.0);
            r.DefineParameter(BuiltInParameter.ROOM_DEPARTMENT, StorageType.String, "");
            foreach (BuiltInParameter p in new[] { BuiltInParameter.ROOM_FINISH_FLOOR, BuiltInParameter.ROOM_FINISH_WALL, BuiltInParameter.ROOM_FINISH_CEILING, BuiltInParameter.ROOM_FINISH_BASE })
                r.DefineParameter(p, StorageType.String, "");
            foreach (BuiltInParameter p in new[] { BuiltInParameter.ROOM_AREA, BuiltInParameter.ROOM_PERIMETER, BuiltInParameter.ROOM_VOLUME })
                r.DefineParameter(p, StorageType.Double, 0.0, true);
            r.DefineParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            return document.AddElement(r);
        }

        internal static ICollection<ElementId> FillLevel(Document document, Level level)
        {
            List<ElementId> ids = new List<ElementId>();
            List<List<KeyValuePair<XYZ, ElementId>>> faces = Faces(document, level);
            foreach (List<KeyValuePair<XYZ, ElementId>> f in faces)
            {
                if (Signed(f) <= 1e-6) continue;
                XYZ p = InnerPoint(f, faces);
                if (p == null) continue;
                bool taken = false;
                foreach (Element e in document.elements.Values)
                    if (e is Room && e.levelId.Value == level.Id.Value && ((Room)e).Inside(p)) { taken = true; break; }
                if (!taken) ids.Add(Create(document, level, new UV(p.X, p.Y)).Id);
            }
            return ids;
        }

        // A point of the face that lies in no smaller face: a triangle's centroid, tried corner by corner.
        static XYZ InnerPoint(List<KeyValuePair<XYZ, ElementId>> f, List<List<KeyValuePair<XYZ, ElementId>>> faces)
        {
            for (int i = 0; i < f.Count; i++)
            {
                XYZ a = f[(i + f.Count - 1) % f.Count].Key, b = f[i].Key, c = f[(i + 1) % f.Count].Key;
                XYZ m = new XYZ((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, b.Z);
                if (ReferenceEquals(SmallestFaceAround(faces, m.X, m.Y), f)) return m;
            }
            return null;
        }
    }
}
