// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The state of a document at one moment: its element table and every field of every element
    /// and category (collections copied, so later edits do not reach the copy). Transactions take
    /// one on Start and put it back on RollBack; Commit compares against it to find what changed.
    /// </summary>
    internal sealed partial class ModelSnapshot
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
            foreach (KeyValuePair<object, object[]> kv in states)
                if (!Same(kv.Value, Read(kv.Key))) Put(kv.Key, kv.Value);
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
                if (!Same(states[was], Read(was))) modified.Add(was);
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

        // A field declared as a read-only collection is replaced on change, never changed in place, so it is kept as it is.
        static object[] Capture(object o)
        {
            FieldInfo[] f = Fields(o.GetType());
            object[] v = Read(o);
            for (int i = 0; i < v.Length; i++) if (!ReadOnly(f[i].FieldType)) v[i] = Copy(v[i]);
            return v;
        }

        static bool ReadOnly(Type t)
        {
            if (!t.IsGenericType) return false;
            Type g = t.GetGenericTypeDefinition();
            return g == typeof(IReadOnlyDictionary<,>) || g == typeof(IReadOnlyList<>);
        }

        static readonly Dictionary<Type, Func<object, object[]>> readers = new Dictionary<Type, Func<object, object[]>>();

        // All fields of the object in one compiled step (reading them one by one through reflection is slow).
        static object[] Read(object o)
        {
            Type t = o.GetType();
            Func<object, object[]> r;
            lock (readers)
                if (!readers.TryGetValue(t, out r))
                {
                    ParameterExpression p = Expression.Parameter(typeof(object), "o");
                    Expression typed = Expression.Convert(p, t);
                    List<Expression> values = new List<Expression>();
                    foreach (FieldInfo f in Fields(t)) values.Add(Expression.Convert(Expression.Field(typed, f), typeof(object)));
                    r = readers[t] = Expression.Lambda<Func<object, object[]>>(Expression.NewArrayInit(typeof(object), values), p).Compile();
                }
            return r(o);
        }

        static void Put(object o, object[] v)
        {
            FieldInfo[] f = Fields(o.GetType());
            for (int i = 0; i < f.Length; i++) f[i].SetValue(o, ReadOnly(f[i].FieldType) ? v[i] : Copy(v[i]));
        }

        static readonly Dictionary<Type, Func<object, object>> copiers = new Dictionary<Type, Func<object, object>>();

        // Lists, dictionaries and sets are copied one level deep; everything else is kept as it is.
        static object Copy(object v)
        {
            if (v == null || v is string || !(v is IEnumerable)) return v;
            Type t = v.GetType();
            Func<object, object> copy;
            lock (copiers)
                if (!copiers.TryGetValue(t, out copy))
                {
                    copy = null;
                    if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
                    {
                        // new T(source) through the constructor that takes the collection's own interface
                        Type arg = t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(SortedDictionary<,>)
                            ? typeof(IDictionary<,>).MakeGenericType(t.GetGenericArguments())
                            : typeof(IEnumerable<>).MakeGenericType(t.GetGenericArguments());
                        ConstructorInfo c = t.GetConstructor(new[] { arg });
                        ParameterExpression p = Expression.Parameter(typeof(object), "v");
                        copy = Expression.Lambda<Func<object, object>>(Expression.Convert(Expression.New(c, Expression.Convert(p, arg)), typeof(object)), p).Compile();
                    }
                    copiers[t] = copy;
                }
            return copy == null ? v : copy(v);
        }

        static bool Same(object[] a, object[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (!SameValue(a[i], b[i])) return false;
            return true;
        }

        static bool SameValue(object a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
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
