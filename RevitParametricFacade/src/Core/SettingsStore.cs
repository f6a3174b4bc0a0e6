using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitParametricFacade.Core
{
    /// <summary>Persists the studio settings of Revit elements via Extensible Storage, so that a
    /// wall can be re-tuned — and its real creator (Facade or Fold Wall) recognized — even after
    /// the commands are re-pointed to new walls.</summary>
    public static class SettingsStore
    {
        // v2: kind-aware record. v1 (schema 6F1C…) held facade-only settings and is still read,
        // upgraded as kind "Facade", until the wall is next re-tuned.
        static readonly Guid SchemaV2 = new Guid("B3E1A7C4-5D2F-4A9B-8E6C-2F7A1D3C9E58");
        static readonly Guid SchemaV1 = new Guid("6F1C7A9E-3B2D-4E8A-9C1F-0A5D7E2B4C61");

        // ---- persistence format (name=value pairs in an Extensible Storage string field) ----
        // Fields are matched by name, so adding/removing parameters never breaks old records,
        // and long strings use Uri escaping (no extra assembly reference needed in Revit).

        public static string Serialize(object p)
        {
            // The "pelvatra" prefix is what the readers test for; anything without it is rejected
            // as a legacy or empty record.
            var sb = new System.Text.StringBuilder("pelvatra1");
            foreach (var f in p.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                sb.Append(';').Append(f.Name).Append('=').Append(Esc(Encode(f.GetValue(p)) ?? ""));
            return sb.ToString();
        }

        static string Esc(string v)
        {
            // Uri escaping caps its input at 32766 chars — and a long solver log, however
            // savage, can exceed that and throw. Escape in chunks, keeping surrogate pairs whole.
            if (v.Length < 30000) return Uri.EscapeDataString(v);
            var sb = new System.Text.StringBuilder(v.Length + v.Length / 4);
            for (int i = 0; i < v.Length; )
            {
                int n = Math.Min(30000, v.Length - i);
                if (i + n < v.Length && char.IsHighSurrogate(v[i + n - 1])) n--;
                sb.Append(Uri.EscapeDataString(v.Substring(i, n)));
                i += n;
            }
            return sb.ToString();
        }

        static string Encode(object v)
        {
            IFormatProvider inv = CultureInfo.InvariantCulture;
            if (v == null) return "";
            // Round-trip format with invariant culture always writes '.' as the decimal mark, so
            // it never collides with the ',' that separates double[] items.
            if (v is double) return ((double)v).ToString("R", inv);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is string || v is int || v is Enum) return Convert.ToString(v, inv);
            // Must precede the IList test: an array is an IList and would otherwise be written
            // with the "L:" prefix.
            if (v is double[])
            {
                var arr = (double[])v;
                var parts = new string[arr.Length];
                for (int i = 0; i < arr.Length; i++) parts[i] = arr[i].ToString("R", inv);
                return string.Join(",", parts);
            }
            if (v is System.Collections.IList)
            {
                var l = (System.Collections.IList)v;
                var parts = new string[l.Count];
                // Each item is escaped before joining, so a '|' inside an item survives. An empty
                // list encodes as just "L:".
                for (int i = 0; i < l.Count; i++) parts[i] = Esc(Encode(l[i]) ?? "");
                return "L:" + string.Join("|", parts);
            }
            // composite members (nested settings classes)
            if (v.GetType().IsClass) return Serialize(v);
            return Convert.ToString(v, inv);
        }

        static object Decode(string s, Type t)
        {
            IFormatProvider inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(double)) return double.Parse(s, inv);
            if (t == typeof(int)) return int.Parse(s, inv);
            // Any value other than "1", including an empty one, reads as false.
            if (t == typeof(bool)) return s == "1";
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(double[]))
            {
                // Without this guard an empty value would split into one empty part and fail to
                // parse.
                if (s.Length == 0) return new double[0];
                var parts = s.Split(',');
                var arr = new double[parts.Length];
                for (int i = 0; i < parts.Length; i++) arr[i] = double.Parse(parts[i], inv);
                return arr;
            }
            // Checked before IsClass, because List<> is a class and would otherwise be read as a
            // nested record.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                var elem = t.GetGenericArguments()[0];
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                // A value without the list prefix yields an empty list, not a failure.
                if (!s.StartsWith("L:")) return l;
                string body = s.Substring(2);
                if (body.Length == 0) return l;
                foreach (var part in body.Split('|'))
                    l.Add(Decode(Uri.UnescapeDataString(part), elem));
                return l;
            }
            if (t.IsClass) return DeserializeObject(t, s);
            return Convert.ChangeType(s, t, inv);
        }

        /// <summary>Backward-compatible façade parameters reader. Anything that is not an
        /// "pelvatra……" blob (null, empty, or a legacy JSON record) yields null, so a bad record
        /// can never throw — matching the old JSON-based contract.</summary>
        public static FacadeParameters Deserialize(string text) { return Deserialize<FacadeParameters>(text); }

        /// <summary>Strongly-typed reader shared by every studio settings class (façade, fold…).
        /// Unknown fields are ignored and missing ones keep their field initializers — the
        /// additive property contract that keeps old Revit models loadable.</summary>
        public static T Deserialize<T>(string text) where T : new()
        {
            // For a class T the rejected case returns null.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("pelvatra")) return default(T);
            return (T)DeserializeObject(typeof(T), text);
        }

        static object DeserializeObject(Type type, string text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith("pelvatra")) return null;
            var p = Activator.CreateInstance(type);
            foreach (var kv in text.Split(';'))
            {
                int eq = kv.IndexOf('=');
                // Skips the leading "pelvatra1" tag, which has no '=', and any piece with an empty
                // name.
                if (eq <= 0) continue;
                var f = type.GetField(kv.Substring(0, eq), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (f == null) continue;
                // A value that fails to decode leaves that field at its initializer, without
                // discarding the rest of the record.
                try { f.SetValue(p, Decode(Uri.UnescapeDataString(kv.Substring(eq + 1)), f.FieldType)); }
                catch { }
            }
            return p;
        }

        static Schema GetSchema()
        {
            // Reuses the schema if it is already registered, so building it twice in one session
            // is avoided.
            Schema s = Schema.Lookup(SchemaV2);
            if (s != null) return s;
            var b = new SchemaBuilder(SchemaV2);
            b.SetSchemaName("PelvatraRecord");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetVendorId("PELVATRA");
            // A finished schema's field set is fixed under its GUID. Changing these fields needs a
            // new GUID, as v1 to v2 did.
            b.AddSimpleField("Kind", typeof(string));      // which creator made the wall
            b.AddSimpleField("Settings", typeof(string));
            b.AddSimpleField("WallId", typeof(string));
            b.AddSimpleField("Sig", typeof(string));       // the creator's tuning signature
            return b.Finish();
        }

        public static void Save(Element e, PelvatraRecord r)
        {
            var entity = new Entity(GetSchema());
            // Nulls are stored as "", so a v2 record reads back empty strings, never null.
            entity.Set("Kind", r.Kind ?? "");
            entity.Set("Settings", r.Settings ?? "");
            entity.Set("WallId", r.WallId ?? "");
            entity.Set("Sig", r.Sig ?? "");
            // Only the v2 entity is written. A v1 entity on the same element stays, but Load reads
            // v2 first.
            e.SetEntity(entity);
        }

        /// <summary>Filter matching any wall the studio made — v2 (all creators) or v1 (façades).</summary>
        public static ElementFilter HasRecordFilter()
        {
            var filters = new System.Collections.Generic.List<ElementFilter>();
            try { if (Schema.Lookup(SchemaV2) != null) filters.Add(new ExtensibleStorageFilter(SchemaV2)); } catch { }
            try { if (Schema.Lookup(SchemaV1) != null) filters.Add(new ExtensibleStorageFilter(SchemaV1)); } catch { }
            // Null means no record schema is known in this session, so callers must handle a null
            // filter.
            if (filters.Count == 0) return null;
            return filters.Count == 1 ? filters[0] : new LogicalOrFilter(filters);
        }

        public static PelvatraRecord Load(Element e)
        {
            if (e == null) return null;
            try
            {
                Schema s = Schema.Lookup(SchemaV2);
                if (s != null)
                {
                    Entity entity = e.GetEntity(s);
                    if (entity != null && entity.IsValid())
                        return new PelvatraRecord
                        {
                            Kind = entity.Get<string>("Kind"),
                            Settings = entity.Get<string>("Settings"),
                            WallId = entity.Get<string>("WallId"),
                            Sig = entity.Get<string>("Sig")
                        };
                }
                // The v1 fallback only runs when the element carries no valid v2 entity.
                Schema s1 = Schema.Lookup(SchemaV1);
                if (s1 != null)
                {
                    Entity entity = e.GetEntity(s1);
                    if (entity != null && entity.IsValid())
                        return new PelvatraRecord
                        {
                            Kind = "Facade", // v1 was façade-only
                            Settings = entity.Get<string>("Settings"),
                            WallId = entity.Get<string>("WallId"),
                            Sig = ""
                        };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Both versions are removed, so that a stale v1 record cannot resurface through Load's
        /// fallback.
        /// </summary>
        public static void Clear(Element e)
        {
            try
            {
                Schema s = Schema.Lookup(SchemaV2);
                if (s != null) e.DeleteEntity(s);
                Schema s1 = Schema.Lookup(SchemaV1);
                if (s1 != null) e.DeleteEntity(s1);
            }
            catch { }
        }
    }
}
