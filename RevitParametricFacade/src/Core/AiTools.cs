using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The tools Pelvatra AI may call: their definitions for the model, the scene it is shown
    /// with each request, running a call on the document thread and the line the chat shows for it.
    /// </summary>
    public static class AiTools
    {
        private const double Ft = 3.280839895013123;            // metres -> Revit feet

        /// <summary>Claude tool definitions (Anthropic API format).</summary>
        public static List<object> Definitions()
        {
            return AiBuild.Definitions();
        }

        /// <summary>Deleting the user's elements needs the user's OK first.</summary>
        public static bool IsDestructive(string name)
        {
            return name == "delete_elements";
        }

        /// <summary>Run one tool call (on Revit's thread).</summary>
        public static object Run(UIApplication app, string name, Dictionary<string, object> a)
        {
            if (AiBuild.Owns(name)) return AiBuild.Run(app.ActiveUIDocument, name, a);
            throw new InvalidOperationException("Unknown tool " + name + ".");
        }

        /// <summary>The current model in metres: document, view, levels, what is in it, the selection.</summary>
        public static Dictionary<string, object> Context(UIApplication app)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null) return MiniJson.Obj("error", "No Revit project is open.");
            Document doc = ui.Document;
            var levels = new List<object>();
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
                levels.Add(MiniJson.Obj("name", l.Name, "id", RevitCompat.Value(l.Id), "elevation_m", Math.Round(l.Elevation / Ft, 3)));
            // element counts per model category, largest first (at most 40)
            var counts = new Dictionary<string, int>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null || e is View || e is Level) continue;
                string c = e.Category.Name ?? "";
                counts[c] = counts.ContainsKey(c) ? counts[c] + 1 : 1;
            }
            var cats = MiniJson.Obj();
            foreach (var kv in counts.OrderByDescending(x => x.Value).Take(40)) cats[kv.Key] = kv.Value;
            var sel = new List<object>();
            foreach (ElementId id in ui.Selection.GetElementIds())
            {
                Element e = doc.GetElement(id);
                if (e != null && sel.Count < 50)
                    sel.Add(MiniJson.Obj("id", RevitCompat.Value(id), "category", e.Category != null ? e.Category.Name : "", "name", e.Name));
            }
            return MiniJson.Obj(
                "project", doc.Title,
                "active_view", doc.ActiveView != null ? doc.ActiveView.Name : "",
                "levels", levels,
                "elements", cats,
                "selection", sel);
        }

        /// <summary>One-line description of a finished call for the chat panel.</summary>
        public static string Describe(string name, Dictionary<string, object> input, string res, bool err)
        {
            if (err)
            {
                string why = (res ?? "").Split('\n')[0];
                return "Failed  ·  " + name.Replace('_', ' ') + "  ·  " + (why.Length > 120 ? why.Substring(0, 120) + "…" : why);
            }
            if (AiBuild.Owns(name)) return AiBuild.Describe(name, input, MiniJson.Parse(res) as Dictionary<string, object>);
            return name.Replace('_', ' ');
        }
    }
}
