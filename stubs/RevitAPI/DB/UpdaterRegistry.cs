// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The registered updaters and their triggers. After each committed transaction every updater
    /// whose triggers match an added, changed or deleted element runs once with those elements.
    /// </summary>
    public static partial class UpdaterRegistry
    {
        sealed class Entry
        {
            internal IUpdater Updater;
            internal readonly List<KeyValuePair<ElementFilter, ChangeType>> Triggers = new List<KeyValuePair<ElementFilter, ChangeType>>();
        }

        static readonly List<Entry> entries = new List<Entry>();

        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            if (updater == null) throw new ArgumentNullException("updater");
            lock (entries)
            {
                if (entries.Exists(x => x.Updater.GetUpdaterId().Equals(updater.GetUpdaterId())))
                    throw new InvalidOperationException("The updater is already registered.");
                entries.Add(new Entry { Updater = updater });
            }
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            lock (entries)
            {
                Entry e = entries.Find(x => x.Updater.GetUpdaterId().Equals(id));
                if (e == null) throw new ArgumentException("The updater is not registered.", "id");
                e.Triggers.Add(new KeyValuePair<ElementFilter, ChangeType>(filter, change));
            }
        }

        internal static void Run(Document document, List<Element> added, List<Element> modified, List<Element> deleted)
        {
            List<Entry> now;
            lock (entries) now = new List<Entry>(entries);
            foreach (Entry e in now)
            {
                List<ElementId> a = Matching(e, added, ChangeType.Kinds.Addition);
                List<ElementId> m = Matching(e, modified, ChangeType.Kinds.Any);
                List<ElementId> d = Matching(e, deleted, ChangeType.Kinds.Deletion);
                if (a.Count + m.Count + d.Count == 0) continue;
                e.Updater.Execute(new UpdaterData(document, a, m, d));
            }
        }

        // A change to an element counts for an "any" and a "geometry" trigger alike.
        static List<ElementId> Matching(Entry e, List<Element> elements, ChangeType.Kinds kind)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (Element el in elements)
                foreach (KeyValuePair<ElementFilter, ChangeType> t in e.Triggers)
                {
                    ChangeType.Kinds k = t.Value.Kind == ChangeType.Kinds.Geometry ? ChangeType.Kinds.Any : t.Value.Kind;
                    if (k == kind && t.Key.Passes(el)) { ids.Add(el.Id); break; }
                }
            return ids;
        }
    }
}
