// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A 3D view: an eye, up and forward direction, and perhaps a section box.</summary>
    public partial class View3D : View
    {
        internal XYZ eye = new XYZ(100, -100, 100);
        internal BoundingBoxXYZ sectionBox;
        internal bool sectionBoxActive, locked;

        internal View3D() { DefineParameter(BuiltInParameter.VIEW_SHOW_SHADOWS, StorageType.Integer, 0); }

        /// <summary>A new isometric view from the south-east, looking down.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType t = ViewFamilyType.Of(document, viewFamilyTypeId, ViewFamily.ThreeDimensional);
            View3D v = new View3D { viewType = ViewType.ThreeD, typeId = t.Id };
            XYZ forward = new XYZ(-1, 1, -1).Normalize();
            v.SetOrientation(new ViewOrientation3D(v.eye, forward.CrossProduct(XYZ.BasisZ).CrossProduct(forward).Normalize(), forward));
            document.AddElement(v);
            v.NameFree("3D View");
            return v;
        }

        public bool IsLocked { get { return locked; } }
        /// <summary>
        /// Only sets the flag here; Revit also saves the current orientation, which
        /// RestoreOrientationAndLock can bring back.
        /// </summary>
        public void SaveOrientationAndLock() { locked = true; }

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (newViewOrientation3D == null) throw new ArgumentNullException("newViewOrientation3D");
            eye = newViewOrientation3D.EyePosition;
            XYZ toward = newViewOrientation3D.ForwardDirection.Negate();
            XYZ up = newViewOrientation3D.UpDirection;
            Frame(eye, up.CrossProduct(toward), up, toward);
        }

        public bool IsSectionBoxActive { get { return sectionBoxActive; } set { sectionBoxActive = value; } }
        public BoundingBoxXYZ GetSectionBox() { return Copy(sectionBox); }

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            sectionBox = Copy(boundingBoxXYZ);
            sectionBoxActive = boundingBoxXYZ != null;
        }
    }
}
