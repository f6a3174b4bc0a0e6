// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A placed family symbol: at its location point, turned by its rotation, perhaps on a host.
    /// Its geometry is the family's, placed by its transform. Its height follows its offset
    /// parameters (from its level, or the sill height on a host).
    /// </summary>
    public partial class FamilyInstance : Instance
    {
        internal ElementId hostId = ElementId.InvalidElementId;
        internal ElementId superComponentId = ElementId.InvalidElementId;
        internal bool facingFlipped, handFlipped;
        internal StructuralType structuralType;

        internal FamilyInstance() { }

        /// <summary>Places a symbol: on a level and/or a host, at the point given.</summary>
        internal static FamilyInstance Place(Document document, XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (location == null) throw new ArgumentNullException("location");
            if (symbol == null) throw new ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            if (!ReferenceEquals(symbol.Document, document)) throw new ArgumentException("The symbol is not in this document.", "symbol");
            if (level == null && host != null) level = document.GetElement(host.levelId) as Level;
            FamilyInstance fi = new FamilyInstance { typeId = symbol.Id, categoryId = symbol.categoryId, name = symbol.Name, structuralType = structuralType };
            fi.locationPoint = location;
            fi.levelId = level != null ? level.Id : ElementId.InvalidElementId;
            Wall wall = host as Wall;
            if (host != null) fi.hostId = host.Id;
            if (wall != null && wall.locationCurve != null)
            {
                // Facing the wall's exterior: the local Y axis along the wall's orientation.
                XYZ o = wall.Orientation;
                fi.locationRotation = Math.Atan2(o.Y, o.X) - Math.PI / 2;
            }
            double levelZ = level != null ? level.Elevation : 0;
            fi.DefineParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            fi.DefineParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            if (host != null) fi.DefineParameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, StorageType.Double, location.Z - levelZ);
            else if (structuralType == StructuralType.Column)
            {
                // A column stands from its level (plus the base offset) to its top level (plus the top offset).
                fi.DefineParameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, location.Z - levelZ);
                fi.DefineParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, fi.levelId);
                fi.DefineParameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 10.0);
            }
            else fi.DefineParameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, StorageType.Double, location.Z - levelZ);
            Family family = symbol.Family;
            if (family != null)
                foreach (FamilyParameter p in family.instanceParameters)
                {
                    object v;
                    family.instanceDefaults.TryGetValue(p.Name, out v);
                    fi.DefineParameter(p.Name, p.StorageType, v);
                }
            return document.AddElement(fi);
        }

        public FamilySymbol Symbol { get { return document == null ? null : document.GetElement(typeId) as FamilySymbol; } }

        public Element Host { get { return document == null ? null : document.GetElement(hostId); } }
        public Element SuperComponent { get { return document == null ? null : document.GetElement(superComponentId); } }
        public bool FacingFlipped { get { return facingFlipped; } }
        public bool HandFlipped { get { return handFlipped; } }
        public bool Mirrored { get { return facingFlipped != handFlipped; } }

        /// <summary>The local Y axis, turned round when the facing is flipped.</summary>
        public XYZ FacingOrientation
        {
            get { XYZ y = GetTransform().BasisY; return facingFlipped ? y.Negate() : y; }
        }

        public bool flipFacing() { facingFlipped = !facingFlipped; return true; }
        public bool flipHand() { handFlipped = !handFlipped; return true; }

        /// <summary>The family's named references; the stand-in's families carry none.</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) { return new List<Reference>(); }

        internal override List<GeometryObject> Build(Options options)
        {
            List<GeometryObject> list = base.Build(options);
            FamilySymbol s = Symbol;
            Family f = s == null ? null : s.Family;
            if (f != null && f.symbolGeometry.Count > 0)
                list.Add(new GeometryInstance(new GeometryElement(f.symbolGeometry), GetTransform()));
            return list;
        }

        internal override void ParameterChanged(BuiltInParameter parameterId)
        {
            if (parameterId != BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM && parameterId != BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM && parameterId != BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) return;
            Level l = document == null ? null : document.GetElement(levelId) as Level;
            double z = (l != null ? l.Elevation : 0) + DoubleOf(parameterId);
            if (locationPoint != null) locationPoint = new XYZ(locationPoint.X, locationPoint.Y, z);
        }

        internal override bool DependsOn(long elementId)
        {
            return base.DependsOn(elementId) || hostId.Value == elementId || superComponentId.Value == elementId;
        }

        internal override void Move(Transform t)
        {
            base.Move(t);
            XYZ x = t.OfVector(XYZ.BasisX);
            locationRotation += Math.Atan2(x.Y, x.X);
        }
    }
}
