using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitParametricFacade.Core;
using RevitParametricFacade.UI;

namespace RevitParametricFacade.Commands
{
    /// <summary>On Topography: masses, walls and floors set on the terrain with flat pads, the
    /// ground graded around them with its cut and fill. The terrain keeps the settings, so Edit
    /// reopens them and moving an element later re-grades it.</summary>
    [Transaction(TransactionMode.Manual)]
    public class TopoCommand : IExternalCommand
    {
        const double Ft = 1.0 / 0.3048;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!PelvatraCloud.Ensure(RevitOwner.Instance)) return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            try
            {
                // What is already selected: the first terrain is the terrain, the rest are the
                // elements on it. Any failure here just means nothing is preset.
                TopoParameters init = new TopoParameters();
                ElementId topoId = ElementId.InvalidElementId;
                try
                {
                    List<Element> els = new List<Element>();
                    foreach (ElementId id in uidoc.Selection.GetElementIds())
                    {
                        Element e = doc.GetElement(id);
                        if (e == null) continue;
                        string why;
                        if (TopoService.IsTopo(e)) { if (!RevitCompat.Real(topoId) && Capture(doc, e, init, out why)) topoId = e.Id; }
                        else els.Add(e);
                    }
                    foreach (TopoPad pad in TopoService.PadsOf(doc, els))
                    {
                        init.Pads.RemoveAll(x => x.ElementId == pad.ElementId);
                        init.Pads.Add(pad);
                    }
                }
                catch { }
                return Run(uidoc, init, topoId, null, ref message);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>The terrain as the grading needs it. A terrain Pelvatra graded before gives
        /// back the settings it keeps (its natural ground, pads and group); any other is sampled.</summary>
        public static bool Capture(Document doc, Element topo, TopoParameters p, out string why)
        {
            why = null;
            if (!TopoService.IsTopo(topo)) { why = "Pick a terrain (a Toposolid or a Toposurface)."; return false; }
            PelvatraRecord rec = SettingsStore.Load(topo);
            TopoParameters saved = rec != null && rec.Kind == TopoService.Kind ? SettingsStore.Deserialize<TopoParameters>(rec.Settings) : null;
            if (saved != null && saved.Z.Length > 0)
            {
                foreach (FieldInfo f in typeof(TopoParameters).GetFields()) f.SetValue(p, f.GetValue(saved));
                return true;
            }
            return TopoService.Sample(doc, topo, p, out why);
        }

        /// <summary>Shared entry: the toolbar button comes through Execute, the right-click edit
        /// comes here with the terrain it is editing.</summary>
        public static Result Run(UIDocument uidoc, TopoParameters init, ElementId topo, string title, ref string message)
        {
            Document doc = uidoc.Document;
            ElementId topoId = topo ?? ElementId.InvalidElementId;
            string note = null;
            using (TopoDialog d = new TopoDialog(init, title))
            {
                Result r = LivePreview.Run(uidoc, d, "Pelvatra - on topography",
                    () => SettingsStore.Serialize(d.Result),
                    () =>
                    {
                        Element terrain = doc.GetElement(topoId);
                        if (terrain == null) throw new InvalidOperationException("Select the terrain first.");
                        // A copy: the build clears the move once done and keeps the edit it made,
                        // and a rolled-back preview must leave the dialog's settings as they are.
                        TopoParameters p = SettingsStore.Deserialize<TopoParameters>(SettingsStore.Serialize(d.Result));
                        // The updater would re-grade for the elements moved here.
                        AutoUpdate.Suppress++;
                        try
                        {
                            using (Transaction t = new Transaction(doc, "Pelvatra - on topography"))
                            {
                                Quiet.ApplyResolve(t);
                                t.Start();
                                TopoService.Build(doc, terrain, p, out note);
                                t.Commit();
                            }
                        }
                        finally { AutoUpdate.Suppress--; }
                    }, null, () => Pick(uidoc, d, ref topoId));
                if (r != Result.Succeeded) return r;
            }
            if (!string.IsNullOrEmpty(note)) MessageBox.Show(RevitOwner.Instance, Loc.T(note), "Pelvatra");
            return Result.Succeeded;
        }

        /// <summary>What the dialog asked to pick in the model: the terrain, the elements on it,
        /// or the point they move to. Esc throws a cancel, which returns to the dialog.</summary>
        static void Pick(UIDocument uidoc, TopoDialog d, ref ElementId topoId)
        {
            Document doc = uidoc.Document;
            switch (d.PickWhat)
            {
                case "terrain":
                {
                    Element e = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, "Pelvatra: click the terrain (Toposolid or Toposurface)"));
                    TopoParameters got = new TopoParameters();
                    string why;
                    if (!Capture(doc, e, got, out why)) { MessageBox.Show(RevitOwner.Instance, Loc.T(why), "Pelvatra"); return; }
                    topoId = e.Id;
                    d.SetTerrain(got);
                    break;
                }
                case "elements":
                {
                    List<Element> els = new List<Element>();
                    foreach (Reference r in PickConfirm.Objects(uidoc, ObjectType.Element, new AnyElementFilter(), "Pelvatra: click the masses, walls, floors... that sit on the terrain, then Finish"))
                    {
                        Element e = doc.GetElement(r);
                        if (e != null && !TopoService.IsTopo(e)) els.Add(e);
                    }
                    d.AddElements(TopoService.PadsOf(doc, els));
                    break;
                }
                case "point":
                {
                    XYZ q = uidoc.Selection.PickPoint("Pelvatra: click the point on the terrain the elements go to");
                    d.SetTarget(q.X / Ft, q.Y / Ft);
                    break;
                }
            }
        }
    }
}
