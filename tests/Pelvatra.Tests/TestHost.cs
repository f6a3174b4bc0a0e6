using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;

// The add-in's windows are modal and share one WinForms driver under Mono: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pelvatra.Tests
{
    /// <summary>
    /// The stand-in Revit as the tests drive it: the host's own starter project, picks answered as
    /// the host would answer them, and a window answered once it shows.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>The host's starter project: two levels, four walls around a room (a door in the back one), a floor, a plan and a 3D view.
        /// A new starter also ends the answerers an earlier test left waiting for a window that never showed.</summary>
        public static UIDocument Starter() { Interlocked.Increment(ref generation); return RevitHost.Starter.Open(); }

        static int generation;

        /// <summary>Changes with each new starter: an answerer that outlives its test stops when it does.</summary>
        public static int Generation { get { return Volatile.Read(ref generation); } }

        public static ExternalCommandData Command(UIDocument uidoc) { return new ExternalCommandData(new UIApplication(uidoc)); }

        public static T First<T>(Document doc) where T : Element
        {
            return new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().First();
        }

        public static List<Element> All(Document doc) { return RevitHost.Starter.Elements(doc); }

        /// <summary>Every pick is answered with these elements (the ones the filter lets through); a point pick with the point.</summary>
        public static void AnswerPicks(UIDocument uidoc, IEnumerable<Element> elements, XYZ point = null)
        {
            uidoc.Selection.Picker = (type, filter, prompt, many) =>
                elements.Where(e => filter == null || filter.AllowElement(e)).Select(e => new Reference(e)).ToList();
            uidoc.Selection.PointPicker = prompt => point ?? XYZ.Zero;
        }

        /// <summary>
        /// Runs <paramref name="answer"/> on the first window of type T that shows (on its own
        /// thread, through BeginInvoke), as a user would answer it; gives up after the timeout.
        /// </summary>
        public static Thread OnShown<T>(Action<T> answer, int timeoutMs = 60000) where T : Form
        {
            int gen = generation;
            var th = new Thread(() =>
            {
                var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < end && gen == Generation)
                {
                    T f = null;
                    try { f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.IsHandleCreated); } catch { }
                    if (f != null) { Thread.Sleep(300); f.BeginInvoke(new Action(() => answer(f))); return; }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true };
            th.Start();
            return th;
        }

        /// <summary>The window's own OK button (DialogBase.Go: OnGo, OnAccept, then OK), as the user presses it.</summary>
        public static void Ok(RevitParametricFacade.UI.DialogBase f)
        {
            typeof(RevitParametricFacade.UI.DialogBase).GetMethod("Go", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, null);
        }

        /// <summary>
        /// For a window that closes to pick: answers its first showing with <paramref name="first"/>, and each
        /// later showing with OK once the host has answered a pick, or with Cancel when it came back without one.
        /// Call after AnswerPicks.
        /// </summary>
        public static void OkAfterPick<T>(UIDocument uidoc, Action<T> first) where T : RevitParametricFacade.UI.DialogBase
        {
            bool picked = false;
            var answer = uidoc.Selection.Picker;
            uidoc.Selection.Picker = (type, filter, prompt, many) => { picked = true; return answer(type, filter, prompt, many); };
            OnShown<T>(f =>
            {
                f.VisibleChanged += delegate { if (f.Visible) f.BeginInvoke(new Action(() => { if (picked) Ok(f); else Close(f, DialogResult.Cancel); })); };
                first(f);
            });
        }

        /// <summary>Closes a window with the result given, as its button would.</summary>
        public static void Close(Form f, DialogResult result) { f.DialogResult = result; }
    }
}
