// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A finished schema: its GUID, name and fields. Schemas live for the session, across documents.</summary>
    public partial class Schema
    {
        static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();

        internal readonly Dictionary<string, Field> fields;

        internal Schema(Guid guid, string name, Dictionary<string, Field> fields)
        {
            GUID = guid;
            this.fields = fields;
            foreach (Field f in fields.Values) f.Schema = this;
        }

        public Guid GUID { get; }

        internal Field GetField(string fieldName)
        {
            Field f;
            return fieldName != null && fields.TryGetValue(fieldName, out f) ? f : null;
        }

        public static Schema Lookup(Guid guid)
        {
            lock (registered) { Schema s; return registered.TryGetValue(guid, out s) ? s : null; }
        }

        internal static Schema Register(Schema schema)
        {
            lock (registered)
            {
                if (registered.ContainsKey(schema.GUID)) throw new InvalidOperationException("A schema with this GUID already exists.");
                registered[schema.GUID] = schema;
                return schema;
            }
        }
    }
}
