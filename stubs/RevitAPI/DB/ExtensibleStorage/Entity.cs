// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Values for a schema's fields; an element keeps a copy of the one set on it.</summary>
    public partial class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>An entity of no schema: not valid.</summary>
        public Entity() { }

        public Entity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException("schema");
            Schema = schema;
        }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            values = new Dictionary<string, object>(other.values);
        }

        public Schema Schema { get; }

        public bool IsValid() { return Schema != null; }

        public void Set<FieldType>(string fieldName, FieldType value)
        {
            Field f = Schema == null ? null : Schema.GetField(fieldName);
            if (f == null) throw new ArgumentException("The schema has no field " + fieldName, "fieldName");
            if (!f.ValueType.IsAssignableFrom(typeof(FieldType))) throw new ArgumentException("The field " + fieldName + " holds " + f.ValueType.Name, "value");
            values[fieldName] = value;
        }

        public FieldType Get<FieldType>(string fieldName)
        {
            Field f = Schema == null ? null : Schema.GetField(fieldName);
            if (f == null) throw new ArgumentException("The schema has no field " + fieldName, "fieldName");
            object v;
            return values.TryGetValue(fieldName, out v) && v is FieldType ? (FieldType)v : default(FieldType);
        }
    }
}
