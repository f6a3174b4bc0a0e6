// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A level at a height (feet). The project base point sits at zero, so the project elevation is the elevation.</summary>
    public partial class Level : Element
    {
        internal double elevation;

        internal Level() { categoryId = new ElementId(BuiltInCategory.OST_Levels); }

        public double Elevation { get { return elevation; } set { elevation = value; } }
        public double ProjectElevation { get { return elevation; } }

        public static Level Create(Document document, double elevation)
        {
            if (document == null) throw new ArgumentNullException("document");
            Level l = document.AddElement(new Level { elevation = elevation });
            int n = 1;
            while (document.First<Level>(x => x != l && x.name == "Level " + n) != null) n++;
            l.name = "Level " + n;
            return l;
        }
    }
}
