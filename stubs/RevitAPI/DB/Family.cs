// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A loadable family: its types (symbols) in the same document, the geometry its instances
    /// place (copied from the family document when it was loaded, in family coordinates) and the
    /// instance parameters each new instance gets.
    /// </summary>
    public partial class Family : Element
    {
        internal ElementId familyCategoryId;
        internal List<GeometryObject> symbolGeometry = new List<GeometryObject>();
        // Instance parameters: name, kind of value, starting value.
        internal List<FamilyParameter> instanceParameters = new List<FamilyParameter>();
        internal Dictionary<string, object> instanceDefaults = new Dictionary<string, object>();
        // The family document it was loaded from, for editing it again (none for a family that came without one).
        internal Document source;

        internal Family() { }

        public Category FamilyCategory
        {
            get { return document == null ? null : document.Settings.Categories.Find(familyCategoryId); }
            set { if (value != null) familyCategoryId = value.Id; }
        }

        public FamilyPlacementType FamilyPlacementType { get { return FamilyPlacementType.OneLevelBased; } }
        public bool IsEditable { get { return true; } }
        public bool IsInPlace { get { return false; } }

        public ISet<ElementId> GetFamilySymbolIds()
        {
            HashSet<ElementId> ids = new HashSet<ElementId>();
            foreach (Element e in document.elements.Values)
                if (e is FamilySymbol && ((FamilySymbol)e).familyId == id) ids.Add(e.Id);
            return ids;
        }

        internal override bool DependsOn(long elementId) { return false; }

        /// <summary>
        /// Loads a family document (or, with none, an empty family) into a document under a name.
        /// A family of that name already there takes the new geometry and any new types.
        /// </summary>
        internal static Family Load(Document source, Document target, string name)
        {
            Family f = target.First<Family>(x => x.name == name);
            if (f == null)
            {
                f = new Family { name = name };
                f.familyCategoryId = source != null && source.OwnerFamily != null ? source.OwnerFamily.familyCategoryId : new ElementId(BuiltInCategory.OST_GenericModel);
                f.categoryId = f.familyCategoryId;
                target.AddElement(f);
            }
            f.source = source;
            f.symbolGeometry = new List<GeometryObject>();
            f.instanceParameters = new List<FamilyParameter>();
            f.instanceDefaults = new Dictionary<string, object>();
            List<FamilyType> types = new List<FamilyType>();
            if (source != null)
            {
                foreach (Element e in source.elements.Values)
                {
                    if (e is ElementType || e is Family || e.IntOf(BuiltInParameter.ELEMENT_IS_CUTTING) == 1 || (e is GenericForm && !((GenericForm)e).IsSolid)) continue;
                    GeometryElement ge = e.get_Geometry(new Options());
                    if (ge != null) foreach (GeometryObject o in ge) f.symbolGeometry.Add(o);
                }
                FamilyManager fm = source.FamilyManager;
                types.AddRange(fm.types);
                foreach (FamilyParameter p in fm.parameters)
                    if (p.IsInstance)
                    {
                        f.instanceParameters.Add(p);
                        if (fm.CurrentType != null) f.instanceDefaults[p.Name] = fm.CurrentType.Value(p);
                    }
            }
            if (types.Count == 0) types.Add(new FamilyType(name));
            foreach (FamilyType t in types)
            {
                FamilySymbol s = target.First<FamilySymbol>(x => x.familyId == f.id && x.name == t.Name);
                if (s == null) s = target.AddElement(new FamilySymbol(f, t.Name));
                if (source != null)
                    foreach (FamilyParameter p in source.FamilyManager.parameters)
                        if (!p.IsInstance) s.DefineParameter(p.Name, p.StorageType, t.Value(p));
            }
            return f;
        }
    }
}
