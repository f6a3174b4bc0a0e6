// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A curtain system over faces: it keeps the faces it was laid on (no panels or mullions are built).</summary>
    public partial class CurtainSystem : HostObject
    {
        internal List<Face> faces = new List<Face>();

        internal CurtainSystem() { categoryId = new ElementId(BuiltInCategory.OST_CurtaSystem); }

        internal static ICollection<ElementId> Create(Document document, ReferenceArray faces, CurtainSystemType type)
        {
            if (type == null) throw new ArgumentNullException("curtainSystemType");
            CurtainSystem s = new CurtainSystem { typeId = type.Id, name = type.Name };
            foreach (Reference r in faces) if (r != null && r.Target is Face) s.faces.Add((Face)r.Target);
            if (s.faces.Count == 0) throw new ArgumentException("No face to lay a curtain system on.", "faces");
            document.AddElement(s);
            return new List<ElementId> { s.Id };
        }

        internal override void CopiedFrom(Element original) { base.CopiedFrom(original); faces = new List<Face>(faces); }
    }
}
