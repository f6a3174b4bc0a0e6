using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// The run_csharp and save_dynamo_graph tools. The model's C# is the body of
    /// static object Run(Document doc, UIDocument uidoc, ScriptKit kit); PelvatraScripting
    /// compiles it (no files, network, processes, reflection or threads, every loop guarded) and
    /// it runs on its own thread inside one transaction that is undone when it throws.
    /// </summary>
    public static class AiScript
    {
        /// <summary>
        /// A running transaction's status, by name like RevitEnums; ScriptKit compares with it.
        /// </summary>
        internal static TransactionStatus Started { get { return RevitEnums.Get<TransactionStatus>("Started"); } }

        // What comes before the model's code; errors are given back in the code's own lines.
        private const string Head =
            "using System;\n" +
            "using System.Collections.Generic;\n" +
            "using System.Linq;\n" +
            "using Autodesk.Revit.DB;\n" +
            "using Autodesk.Revit.DB.Architecture;\n" +
            "using Autodesk.Revit.DB.Structure;\n" +
            "using Autodesk.Revit.UI;\n" +
            "using RevitParametricFacade.Core;\n" +
            "public static class PelvatraScript\n" +
            "{\n" +
            "public static object Run(Document doc, UIDocument uidoc, ScriptKit kit)\n" +
            "{\n";

        /// <summary>The scripts' stack: deep recursion in a script should not end Revit.</summary>
        private const int Stack = 64 * 1024 * 1024;

        /// <summary>Tool run_csharp: compile, run inside a transaction, report what was made.</summary>
        public static object Run(UIDocument ui, Dictionary<string, object> a)
        {
            Document doc = ui.Document;
            string title = MiniJson.Str(a, "title", "Script");
            string code = MiniJson.Str(a, "code", "");
            string members = MiniJson.Str(a, "members", "");
            if (code.Trim().Length == 0) throw new InvalidOperationException("No code to run: 'code' is the body of Run(doc, uidoc, kit).");

            int head = Head.Count(c => c == '\n');
            int lines = code.Count(c => c == '\n') + 1;
            string source = Head + code + "\nreturn null;\n}\n" + members + "\n}\n";
            string errors;
            byte[] dll = PelvatraScripting.Compiler.Compile(source, References(), out errors);
            if (dll == null)
                throw new InvalidOperationException("The script was not run, nothing was changed.\n" + Place(errors, head, lines));
            MethodInfo entry = Assembly.Load(dll).GetType("PelvatraScript").GetMethod("Run");

            var kit = new ScriptKit { Doc = doc, TxName = "Pelvatra AI - " + title };
            var before = new HashSet<long>(Ids(doc));
            object ret = null;
            Exception fault = null;
            var tg = new TransactionGroup(doc, kit.TxName);
            tg.Start();
            try
            {
                kit.Tx = new Transaction(doc, kit.TxName);
                Quiet.Apply(kit.Tx);
                kit.Tx.Start();
                // Its own thread, so the loop guard's clock (per thread) is the script's alone.
                var th = new Thread(() =>
                {
                    ScriptKit.StartClock();
                    try { ret = entry.Invoke(null, new object[] { doc, ui, kit }); }
                    catch (TargetInvocationException e) { fault = e.InnerException ?? e; }
                    catch (Exception e) { fault = e; }
                }, Stack);
                th.Start();
                th.Join();
                if (fault != null) throw fault;
                if (kit.Tx.GetStatus() == Started) kit.Tx.Commit();
                tg.Assimilate();
            }
            catch (Exception e)
            {
                // Everything is undone, the work of kit.Mass / kit.GenericFamily included.
                if (kit.Tx != null && kit.Tx.GetStatus() == Started) kit.Tx.RollBack();
                if (tg.GetStatus() == Started) tg.RollBack();
                throw new InvalidOperationException("The script stopped with " + e.GetType().Name + ": " + e.Message
                    + "\nEverything it did was undone." + (kit.Lines.Count > 0 ? "\nLog:\n" + string.Join("\n", kit.Lines.ToArray()) : ""));
            }

            // what the script made: the kept elements and whatever is new in the document
            var made = new List<object>();
            foreach (long id in kit.Made.Concat(Ids(doc).Where(i => !before.Contains(i))).Distinct())
                if (doc.GetElement(RevitCompat.Id(id)) != null) made.Add(id);
            var res = new Dictionary<string, object>
            {
                { "ok", true }, { "title", title },
                { "new_elements", made.Count }, { "element_ids", made.Take(500).ToList() }
            };
            if (kit.Lines.Count > 0) res["log"] = kit.Lines.Cast<object>().ToList();
            if (ret != null) res["result"] = Report(ret, 0);
            return res;
        }

        /// <summary>The add-in's, Revit's and the framework's assemblies.</summary>
        private static string[] References()
        {
            var refs = new List<string>();
            foreach (Type t in new[] { typeof(AiScript), typeof(Document), typeof(UIDocument), typeof(object), typeof(Enumerable), typeof(Uri) })
                refs.Add(t.Assembly.Location);
            // the facades the framework's own assemblies are built against (missing ones are skipped)
            string fw = Path.GetDirectoryName(typeof(object).Assembly.Location);
            foreach (string n in new[] { "System.Runtime.dll", "netstandard.dll", "System.Collections.dll", "System.Linq.dll" })
            {
                refs.Add(Path.Combine(fw, n));
                refs.Add(Path.Combine(fw, "Facades", n));
            }
            return refs.ToArray();
        }

        /// <summary>"line N:" of the wrapped source as a line of the code, or of the members.</summary>
        private static string Place(string errors, int head, int lines)
        {
            return Regex.Replace(errors ?? "", @"(?m)^line (\d+):", m =>
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (n > head && n <= head + lines) return "line " + (n - head) + ":";
                if (n > head + lines + 2) return "members line " + (n - head - lines - 2) + ":";
                return m.Value;
            });
        }

        private static IEnumerable<long> Ids(Document doc)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds().Select(RevitCompat.Value);
        }

        /// <summary>The script's return value as JSON: elements as their ids, lists as lists.</summary>
        private static object Report(object v, int depth)
        {
            if (v == null || v is string || v is bool || v is decimal || v.GetType().IsPrimitive) return v;
            if (v is Element) return RevitCompat.Value(((Element)v).Id);
            if (v is ElementId) return RevitCompat.Value((ElementId)v);
            var list = v as IEnumerable;
            if (list != null && !(v is IDictionary) && depth < 3)
            {
                var outl = new List<object>();
                foreach (object x in list)
                {
                    if (outl.Count >= 200) break;
                    outl.Add(Report(x, depth + 1));
                }
                return outl;
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Tool save_dynamo_graph: a .dyn with one CPython3 node in Documents\Pelvatra\Dynamo.</summary>
        public static object SaveDynamo(Dictionary<string, object> a)
        {
            string name = MiniJson.Str(a, "name", "Pelvatra AI graph");
            string python = MiniJson.Str(a, "python", "");
            if (python.Trim().Length == 0) throw new InvalidOperationException("No Python code for the graph.");
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelvatra", "Dynamo");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, FamilyKit.Sanitize(name) + ".dyn");

            string node = Guid.NewGuid().ToString("N");
            Func<string, string, object> port = (n, d) => MiniJson.Obj(
                "Id", Guid.NewGuid().ToString("N"), "Name", n, "Description", d,
                "UsingDefaultValue", false, "Level", 2, "UseLevels", false, "KeepListStructure", false);
            var graph = MiniJson.Obj(
                "Uuid", Guid.NewGuid().ToString(),
                "IsCustomNode", false,
                "Description", MiniJson.Str(a, "description", ""),
                "Name", name,
                "ElementResolver", MiniJson.Obj("ResolutionMap", MiniJson.Obj()),
                "Inputs", new List<object>(),
                "Outputs", new List<object>(),
                "Nodes", new List<object> { MiniJson.Obj(
                    "ConcreteType", "PythonNodeModels.PythonNode, PythonNodeModels",
                    "NodeType", "PythonScriptNode",
                    "Code", python,
                    "Engine", "CPython3",
                    "VariableInputPorts", true,
                    "Id", node,
                    "Inputs", new List<object> { port("IN[0]", "Input #0") },
                    "Outputs", new List<object> { port("OUT", "Result of the python script") },
                    "Replication", "Disabled",
                    "Description", "Runs an embedded Python script.") },
                "Connectors", new List<object>(),
                "Dependencies", new List<object>(),
                "Bindings", new List<object>(),
                "View", MiniJson.Obj(
                    "Dynamo", MiniJson.Obj("ScaleFactor", 1.0, "HasRunWithoutCrash", false, "IsVisibleInDynamoLibrary", true,
                        "Version", "2.16", "RunType", "Manual", "RunPeriod", "1000"),
                    "NodeViews", new List<object> { MiniJson.Obj(
                        "Id", node, "Name", "Python Script", "IsSetAsInput", false, "IsSetAsOutput", false,
                        "Excluded", false, "ShowGeometry", true, "X", 0.0, "Y", 0.0) },
                    "Annotations", new List<object>(),
                    "X", 0.0, "Y", 0.0, "Zoom", 1.0));
            File.WriteAllText(path, MiniJson.Write(graph), new UTF8Encoding(false));
            return MiniJson.Obj("ok", true, "path", path, "name", name);
        }
    }
}
