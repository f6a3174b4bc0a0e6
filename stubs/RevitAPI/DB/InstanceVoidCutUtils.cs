// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Records which instances' voids cut which hosts (the body itself is not cut).</summary>
    public static partial class InstanceVoidCutUtils
    {
        public static bool CanBeCutWithVoid(Element element) { return element is HostObject; }

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            HostObject h = element as HostObject;
            if (h == null) throw new ArgumentException("The element cannot be cut with a void.", "element");
            if (!(cuttingInstance is FamilyInstance)) throw new ArgumentException("Only a family instance cuts with its voids.", "cuttingInstance");
            if (!h.voidCuts.Contains(cuttingInstance.Id)) h.voidCuts.Add(cuttingInstance.Id);
        }
    }
}
