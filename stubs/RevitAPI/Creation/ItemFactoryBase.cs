// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>What both a project and a family document can make: instances, model curves, dimensions.</summary>
    public partial class ItemFactoryBase
    {
        internal readonly DB.Document document;

        internal ItemFactoryBase(DB.Document document) { this.document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return FamilyInstance.Place(document, location, symbol, null, null, structuralType);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            return FamilyInstance.Place(document, location, symbol, null, level, structuralType);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            return FamilyInstance.Place(document, location, symbol, host, level, structuralType);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            if (geometryCurve == null) throw new ArgumentNullException("geometryCurve");
            if (sketchPlane == null) throw new ArgumentNullException("sketchPlane");
            return document.AddElement(new ModelCurve { locationCurve = geometryCurve, sketchPlaneId = sketchPlane.Id });
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            return NewDimension(view, line, references, null);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            return Dimension.Create(document, view, line, references, dimensionType);
        }
    }
}
