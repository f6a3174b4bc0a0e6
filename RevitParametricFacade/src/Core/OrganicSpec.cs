using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>One adjustable parameter of an organic kind: label, range, default, decimals and step.</summary>
    public class OrgOption
    {
        public string Label;
        public double Min, Max, Def;
        public int Dec;
        public double Inc;
        /// <summary>
        /// The constructor stores values as given and doesn't check Min &lt;= Def &lt;= Max.
        /// </summary>
        public OrgOption(string label, double min, double max, double def, int dec, double inc)
        { Label = label; Min = min; Max = max; Def = def; Dec = dec; Inc = inc; }
    }

    public class OrgSpec
    {
        public WorldOrganic Kind;
        public string Name;
        public string Place;
        public string About;                              // one-line description
        public double Width, Depth, Height;               // nominal size
        /// <summary>
        /// The four slots stay null until a kind fills them.
        /// </summary>
        public OrgOption[] Opt = new OrgOption[4];        // per-kind parameter menu
        public OrgOption Count;                           // member / seed count, or null
        public string BaseLabel;                          // base menu label, or null
        public string SkinLabel;                          // skin menu label, or null
        public double MemberW = 0.4, MemberD = 0.4;       // nominal member cross-section
        public string Material = "Pelvatra - White Composite";
        public string SkinMaterial = "Pelvatra - Stainless Steel";
        public string BaseMaterial = "Pelvatra - Grey Granite";
        public bool UsesSeed;
        public int Grid;
    }

    /// <summary>One cross-section of an <see cref="OrgLoft"/>: a chain of curves. <c>Closed</c> marks a closed section.</summary>
    public class OrgSection
    {
        public bool Closed;                                     // Closed vs open
        public List<OrgCurve> Curves = new List<OrgCurve>();
        /// <summary>All points of the section's curves in order; unless Closed, each curve's last point is skipped.</summary>
        public List<P3> Points()
        {
            var l = new List<P3>();
            foreach (var c in Curves)
                for (int i = 0; i < c.Pts.Count; i++) if (Closed || i != c.Pts.Count - 1) l.Add(c.Pts[i]);
            return l;
        }
    }

    /// <summary>One loft: stacked sections, a wrap flag, material index and stage.</summary>
    public class OrgLoft
    {
        public bool Wrap;                                // Wrap mode
        public int Mat;                                  // material index
        public int Stage;                                // which stage this loft belongs to
        public bool Roof;
        public List<OrgSection> Secs = new List<OrgSection>();
    }

    /// <summary>A revolve: a profile of curves turned about an axis at (Cx, Cy).</summary>
    public class OrgRevolve
    {
        public int Mat, Stage;
        public double Cx, Cy;                            // axis position
        public List<OrgCurve> Profile = new List<OrgCurve>();
    }

    public class OrgCurve
    {
        public List<P3> Pts;
        public bool Smooth;
        /// <summary>
        /// This stores the given list itself, so later changes to that list show up in Pts.
        /// </summary>
        public OrgCurve(List<P3> pts, bool smooth) { Pts = pts; Smooth = smooth; }
    }

    /// <summary>A parsed organic mass: its lofts, revolves and frame members.</summary>
    public class OrgMass
    {
        public List<OrgLoft> Lofts = new List<OrgLoft>();
        public List<OrgRevolve> Revolves = new List<OrgRevolve>();
        public List<Seg3> Members = new List<Seg3>();     // point to point members
        public string Note;                              // a warning shown by the caller
        /// <summary>
        /// Each instance gets a fresh array, so renaming stages on one mass doesn't affect another.
        /// </summary>
        public string[] StageNames = { "MASS" };          // one name per stage
    }
}
