// Stand-in for the Revit API: only what the add-in calls, written from its callers.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// What a new project holds before anything is drawn, as a project template would give it: one
    /// type of each kind the add-in builds with, a door and a window family, the solid fill, a few
    /// line patterns and the line styles.
    /// </summary>
    internal static partial class DefaultTypes
    {
        const double Mm = 1 / 304.8;

        internal static void Seed(Document doc)
        {
            doc.AddElement(new ProjectInfo());
            doc.AddElement(new SiteLocation());
            doc.AddElement(new ProjectLocation());
            doc.AddElement(new WallType("Generic - 200mm", WallKind.Basic, 200 * Mm));
            doc.AddElement(new WallType("Curtain Wall", WallKind.Curtain, 0));
            doc.AddElement(new FloorType("Generic 150mm", 150 * Mm));
            doc.AddElement(new RoofType("Generic - 300mm", 300 * Mm));
            doc.AddElement(new CeilingType("Generic", 50 * Mm));
            doc.AddElement(new ViewFamilyType("3D View", ViewFamily.ThreeDimensional));
            doc.AddElement(new ViewFamilyType("Floor Plan", ViewFamily.FloorPlan));
            doc.AddElement(new ViewFamilyType("Ceiling Plan", ViewFamily.CeilingPlan));
            doc.AddElement(new ViewFamilyType("Section", ViewFamily.Section));
            doc.AddElement(new ViewFamilyType("Drafting View", ViewFamily.Drafting));
            doc.AddElement(new TextNoteType("2.5mm Arial", 2.5 * Mm));
            doc.AddElement(new DimensionType("Linear - 2.5mm Arial", DimensionStyleType.Linear));
            doc.AddElement(new DimensionType("Spot Elevations", DimensionStyleType.SpotElevation));
            doc.AddElement(new FilledRegionType("Solid Black"));
            doc.AddElement(new FillPatternElement(new FillPattern("<Solid fill>", FillPatternTarget.Drafting, true)));
            foreach (string n in new[] { "Dash", "Dot", "Dash dot" }) doc.AddElement(new LinePatternElement(n));
            doc.AddElement(new CurtainSystemType("Curtain System"));
            doc.AddElement(new MullionType("Rectangular Mullion", "50 x 150mm", 50 * Mm, 150 * Mm));
            Category lines = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            foreach (string n in new[] { "<Invisible lines>", "Thin Lines", "Medium Lines", "Wide Lines" })
                doc.Settings.Categories.NewSubcategory(lines, n);
            Opening(doc, "Single-Flush", "0915 x 2134mm", BuiltInCategory.OST_Doors, 915 * Mm, 2134 * Mm);
            Opening(doc, "Fixed", "0915 x 1220mm", BuiltInCategory.OST_Windows, 915 * Mm, 1220 * Mm);
        }

        // A door or window family with one type, its width and height as type parameters.
        static void Opening(Document doc, string family, string type, BuiltInCategory category, double width, double height)
        {
            Family f = doc.AddElement(new Family());
            f.name = family;
            f.familyCategoryId = f.categoryId = new ElementId(category);
            FamilySymbol s = doc.AddElement(new FamilySymbol(f, type));
            s.DefineParameter("Width", StorageType.Double, width);
            s.DefineParameter("Height", StorageType.Double, height);
        }
    }
}
