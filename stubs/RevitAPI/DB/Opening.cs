// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>An opening cut in a host: a rectangle in a wall between two corners, or an outline through a floor or roof.</summary>
    public partial class Opening : Element
    {
        internal ElementId hostId = ElementId.InvalidElementId;
        internal List<Curve> boundary = new List<Curve>();

        internal Opening() { }

        internal static Opening Create(Document document, Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            if (wall == null) throw new ArgumentNullException("wall");
            if (pntStart == null || pntEnd == null) throw new ArgumentNullException("pntStart");
            // Both Create methods give the opening the host's category, which differs from Revit.
            // In Revit, openings have categories of their own, such as the one for rectangular
            // wall openings or for floor openings.
            Opening o = new Opening { hostId = wall.Id, categoryId = wall.categoryId, levelId = wall.levelId, name = "Rectangular Straight Wall Opening" };
            XYZ a = pntStart, c = pntEnd, b = new XYZ(c.X, c.Y, a.Z), d = new XYZ(a.X, a.Y, c.Z);
            foreach (XYZ[] s in new[] { new[] { a, b }, new[] { b, c }, new[] { c, d }, new[] { d, a } })
                if (s[0].DistanceTo(s[1]) > 1e-9) o.boundary.Add(Line.CreateBound(s[0], s[1]));
            return document.AddElement(o);
        }

        internal static Opening Create(Document document, Element host, CurveArray profile)
        {
            if (!(host is HostObject)) throw new ArgumentException("The host cannot take an opening.", "hostElement");
            if (profile == null || profile.Size < 3) throw new ArgumentException("The outline needs at least three curves.", "profile");
            Opening o = new Opening { hostId = host.Id, categoryId = host.categoryId, levelId = host.levelId, name = "Opening" };
            foreach (Curve c in profile) o.boundary.Add(c);
            return document.AddElement(o);
        }

        public Element Host { get { return document == null ? null : document.GetElement(hostId); } }

        internal override bool DependsOn(long elementId) { return base.DependsOn(elementId) || hostId.Value == elementId; }
        internal override void CopiedFrom(Element original) { boundary = new List<Curve>(boundary); }
    }
}
