// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Puts a schema together; Finish registers it under its GUID.</summary>
    public partial class SchemaBuilder
    {
        readonly Guid guid;
        string name = "";
        readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { return this; }
        public SchemaBuilder SetVendorId(string vendorId) { return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (fields.ContainsKey(fieldName)) throw new ArgumentException("The field already exists: " + fieldName);
            fields[fieldName] = new Field(fieldName, fieldType);
            return new FieldBuilder();
        }

        public Schema Finish() { return Schema.Register(new Schema(guid, name, fields)); }
    }
}
