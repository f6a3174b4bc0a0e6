// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.Creation
{
    /// <summary>What a project document can make (doc.Create).</summary>
    public partial class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }

        public ICollection<ElementId> NewFamilyInstances2(List<FamilyInstanceCreationData> dataList)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (FamilyInstanceCreationData d in dataList)
                ids.Add(FamilyInstance.Place(document, d.Location, d.Symbol, null, d.Level, d.StructuralType).Id);
            return ids;
        }

        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            return FootPrintRoof.Create(document, footPrint, level, roofType, out footPrintToModelCurvesMapping);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (geometryCurve == null) throw new ArgumentNullException("geometryCurve");
            return document.AddElement(new DetailCurve { locationCurve = geometryCurve, ownerViewId = view.Id });
        }

        public Room NewRoom(Level level, UV point)
        {
            return Room.Create(document, level, point);
        }

        /// <summary>A room in each closed region of the level's room-bounding walls that has none yet.</summary>
        public ICollection<ElementId> NewRooms2(Level level)
        {
            return Room.FillLevel(document, level);
        }

        /// <summary>
        /// This stub ignores bend, end, refPt and hasLeader, while Revit uses them to lay out the
        /// leader and text.
        /// </summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            return SpotDimension.Create(document, view, reference, origin);
        }

        public ICollection<ElementId> NewCurtainSystem2(ReferenceArray faces, CurtainSystemType curtainSystemType)
        {
            return CurtainSystem.Create(document, faces, curtainSystemType);
        }

        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            return Opening.Create(document, wall, pntStart, pntEnd);
        }

        /// <summary>
        /// This stub ignores bPerpendicularFace, which in Revit decides whether the cut runs
        /// perpendicular to the host face.
        /// </summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            return Opening.Create(document, hostElement, profile);
        }
    }
}
