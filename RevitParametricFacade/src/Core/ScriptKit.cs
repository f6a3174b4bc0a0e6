using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Handed to the model's script (see <see cref="AiScript"/>).  Everything
    /// it makes is recorded in <see cref="Made"/>.</summary>
    public class ScriptKit
    {
        private const double Ft = 1.0 / 0.3048;

        /// <summary>
        /// Per thread, so StartClock must run on the script's own thread; otherwise started stays
        /// at DateTime.MinValue and the 90 s check fires on the first test.
        /// </summary>
        [ThreadStatic]
        private static long ticks;
        [ThreadStatic]
        private static DateTime started;
        internal static void StartClock() { ticks = 0; started = DateTime.UtcNow; }

        /// <summary>A model that writes `while (true)`, or pathologically slow Boolean
        /// geometry, must not hang the whole application - the user's only way out
        /// would otherwise be Task Manager.  Called from the model
        /// code's own loops, so it can only ever fire on the script's thread.</summary>
        public static void Tick()
        {
            // The clock is read only on every 4096th call; the limits are 200,000,000 calls or 90
            // seconds.
            if ((++ticks % 4096) != 0) return;
            if (ticks > 200000000 || (DateTime.UtcNow - started).TotalSeconds > 90)
                throw new InvalidOperationException("The script ran too long (an endless loop?) and was stopped. Nothing was changed.");
        }
        internal Document Doc;
        internal Transaction Tx;
        internal string TxName;
        internal readonly List<string> Lines = new List<string>();
        internal readonly List<long> Made = new List<long>();
        private static TransactionStatus Started { get { return AiScript.Started; } }

        /// <summary>
        /// Metres to feet: 2 m gives about 6.56 ft.
        /// </summary>
        public double M(double meters) { return meters * Ft; }
        public XYZ P(double x, double y, double z) { return new XYZ(x * Ft, y * Ft, z * Ft); }

        public void Log(string text)
        {
            // The log stops at 200 lines, and a null entry is kept as an empty line.
            if (Lines.Count < 200) Lines.Add(text ?? "");
        }

        public void Keep(Element e)
        {
            if (e != null) Made.Add(RevitCompat.Value(e.Id));
        }

        /// A material by name, created (with colour and transparency) when missing.
        public ElementId Material(string name, string hex = "#DDDDDD", int transparency = 0)
        {
            foreach (Element e in new FilteredElementCollector(Doc).OfClass(typeof(Material)))
                if (e.Name == name) return e.Id;
            ElementId id = RevitNames.CreateMaterial(Doc, name);
            Material m = Doc.GetElement(id) as Material;
            string h = (hex ?? "").TrimStart('#');
            // Colour is set only for exactly six characters after '#'; Convert.ToByte throws on
            // anything that is not hex.
            if (m != null && h.Length == 6)
                m.Color = new Color(Convert.ToByte(h.Substring(0, 2), 16),
                                    Convert.ToByte(h.Substring(2, 2), 16),
                                    Convert.ToByte(h.Substring(4, 2), 16));
            if (m != null && transparency > 0)
                try { m.Transparency = transparency; } catch { }
            return id;
        }

        /// <summary>An existing level (by name), or a NEW level created at
        /// <paramref name="createAtM"/> metres when none exists.</summary>
        public Level Level(string name = null, double createAtM = double.NaN)
        {
            var all = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            // A null name gives the lowest level, or null in a project without levels.
            if (name == null) return all.FirstOrDefault();
            Level hit = all.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            // An unknown name with no createAtM gives null.
            if (hit != null || double.IsNaN(createAtM)) return hit;
            Level made = RevitCompat.CreateLevelAt(Doc, createAtM * Ft);
            // If renaming fails, the new level keeps the name it was created with.
            try { made.Name = name; } catch { }
            return made;
        }

        public DirectShape Shape(IList<GeometryObject> geometry, string name = "Pelvatra AI shape", string materialName = null, string hex = "#DDDDDD")
        {
            DirectShape ds = DirectShape.CreateElement(Doc, new ElementId(RevitEnums.GenericModelCategory));
            ds.ApplicationId = "PelvatraAI";
            ds.ApplicationDataId = "Script|" + name;
            ds.SetShape(geometry);
            if (materialName != null)
                try
                {
                    Parameter mp = ds.get_Parameter(RevitEnums.MaterialIdParam);
                    if (mp != null && !mp.IsReadOnly) mp.Set(Material(materialName, hex, 0));
                }
                catch { }
            Keep(ds);
            return ds;
        }

        public FamilyInstance Mass(string name, Action<Document> build)
        {
            return Family(true, name, build);
        }

        public FamilyInstance GenericFamily(string name, Action<Document> build)
        {
            return Family(false, name, build);
        }

        private FamilyInstance Family(bool mass, string name, Action<Document> build)
        {
            // SAVE before yielding to the family editor and reopen afterwards - otherwise
            // anything the script already did in this transaction is rolled back by Revit.
            if (Tx != null && Tx.GetStatus() == Started) Tx.Commit();
            var fam = FamilyKit.BuildWith(Doc, mass, "Pelvatra AI - " + FamilyKit.Sanitize(name ?? "Form") + " - " + FamilyKit.Stamp(), build);
            // Later script work runs in this new transaction of the same name, left started for
            // the caller to finish.
            Tx = new Transaction(Doc, TxName);
            Quiet.Apply(Tx);
            Tx.Start();
            FamilyInstance fi = FamilyKit.PlaceAtOrigin(Doc, fam);
            Keep(fi);
            return fi;
        }
    }
}
