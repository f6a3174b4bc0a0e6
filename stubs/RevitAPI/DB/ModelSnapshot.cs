// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The state of a document at one moment: its element table and every field of every element
    /// and category (collections copied, so later edits do not reach the copy). Transactions take
    /// one on Start and put it back on RollBack; Commit compares against it to find what changed.
    /// </summary>
    internal sealed class ModelSnapshot
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();

        readonly Document doc;
        readonly SortedDictionary<long, Element> elements;
        readonly Dictionary<object, object[]> states = new Dictionary<object, object[]>(ReferenceComparer.Instance);

        internal ModelSnapshot(Document doc)
        {
            this.doc = doc;
            elements = new SortedDictionary<long, Element>(doc.elements);
            foreach (Element e in elements.Values) states[e] = Capture(e);
            foreach (Category c in doc.categories.Values) states[c] = Capture(c);
        }

        internal void Restore()
        {
            doc.elements.Clear();
            foreach (KeyValuePair<long, Element> kv in elements) doc.elements[kv.Key] = kv.Value;
            foreach (KeyValuePair<object, object[]> kv in states) Put(kv.Key, kv.Value);
            foreach (long k in new List<long>(doc.categories.Keys))
                if (!states.ContainsKey(doc.categories[k])) doc.categories.Remove(k);
        }

        /// <summary>The elements added, changed and removed since this snapshot was taken.</summary>
        internal void Changes(List<Element> added, List<Element> modified, List<Element> deleted)
        {
            foreach (KeyValuePair<long, Element> kv in doc.elements)
            {
                Element was;
                if (!elements.TryGetValue(kv.Key, out was) || !ReferenceEquals(was, kv.Value)) { added.Add(kv.Value); continue; }
                if (!Same(states[was], Capture(was))) modified.Add(was);
            }
            foreach (KeyValuePair<long, Element> kv in elements)
                if (!doc.elements.ContainsKey(kv.Key)) deleted.Add(kv.Value);
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (fieldsOf)
            {
                FieldInfo[] f;
                if (fieldsOf.TryGetValue(t, out f)) return f;
                List<FieldInfo> all = new List<FieldInfo>();
                for (Type k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (FieldInfo fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!fi.IsLiteral) all.Add(fi);
                return fieldsOf[t] = all.ToArray();
            }
        }

        static object[] Capture(object o)
        {
            FieldInfo[] f = Fields(o.GetType());
            object[] v = new object[f.Length];
            for (int i = 0; i < f.Length; i++) v[i] = Copy(f[i].GetValue(o));
            return v;
        }

        static void Put(object o, object[] v)
        {
            FieldInfo[] f = Fields(o.GetType());
            for (int i = 0; i < f.Length; i++) f[i].SetValue(o, Copy(v[i]));
        }

        // Lists, dictionaries and sets are copied one level deep; everything else is kept as it is.
        static object Copy(object v)
        {
            if (v == null || v is string || v.GetType().IsValueType || !(v is IEnumerable)) return v;
            Type t = v.GetType();
            if (!t.IsGenericType || t.Namespace != "System.Collections.Generic") return v;
            return Activator.CreateInstance(t, v);
        }

        static bool Same(object[] a, object[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (!SameValue(a[i], b[i])) return false;
            return true;
        }

        static bool SameValue(object a, object b)
        {
            if (a == null || b == null) return a == b;
            if (a is IDictionary && b is IDictionary)
            {
                IDictionary da = (IDictionary)a, db = (IDictionary)b;
                if (da.Count != db.Count) return false;
                foreach (DictionaryEntry de in da)
                    if (!db.Contains(de.Key) || !SameValue(de.Value, db[de.Key])) return false;
                return true;
            }
            if (a is IEnumerable && b is IEnumerable && !(a is string))
            {
                IEnumerator ea = ((IEnumerable)a).GetEnumerator(), eb = ((IEnumerable)b).GetEnumerator();
                while (true)
                {
                    bool na = ea.MoveNext(), nb = eb.MoveNext();
                    if (na != nb) return false;
                    if (!na) return true;
                    if (!SameValue(ea.Current, eb.Current)) return false;
                }
            }
            return a.GetType().IsValueType || a is string || a is ElementId ? a.Equals(b) : ReferenceEquals(a, b);
        }

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
