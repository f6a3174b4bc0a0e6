// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>An element placed by a transform.</summary>
    public partial class Instance : Element
    {
        internal Instance() { }

        /// <summary>Move to the location point, turned by the rotation about the vertical.</summary>
        public Transform GetTransform()
        {
            XYZ o = locationPoint ?? XYZ.Zero;
            return Transform.CreateTranslation(o).Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, locationRotation, XYZ.Zero));
        }
    }
}
