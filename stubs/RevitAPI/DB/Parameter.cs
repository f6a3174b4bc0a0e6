// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A view onto one parameter of an element: reads and writes its value there.</summary>
    public partial class Parameter
    {
        readonly Element element;
        readonly ParameterDefinition definition;

        internal Parameter(Element element, ParameterDefinition definition)
        {
            this.element = element;
            this.definition = definition;
        }

        internal Element Element { get { return element; } }
        internal string Key { get { return definition.Key; } }

        public Definition Definition { get { return new Definition(definition.Name); } }
        public StorageType StorageType { get { return definition.Storage; } }
        public bool IsReadOnly { get { return definition.ReadOnly; } }
        public bool HasValue { get { return Value != null; } }

        object Value
        {
            get
            {
                object v = definition.BuiltIn == BuiltInParameter.INVALID ? null : element.Computed(definition.BuiltIn);
                if (v == null) element.parameterValues.TryGetValue(definition.Key, out v);
                return v;
            }
        }

        public double AsDouble() { object v = Value; return v is double ? (double)v : 0; }
        public int AsInteger() { object v = Value; return v is int ? (int)v : 0; }
        public string AsString() { return definition.Storage == StorageType.String ? Value as string : null; }
        public ElementId AsElementId() { return Value as ElementId ?? ElementId.InvalidElementId; }

        public bool Set(double value) { return Put(StorageType.Double, value); }
        public bool Set(int value) { return Put(StorageType.Integer, value); }
        public bool Set(string value) { return Put(StorageType.String, value); }
        public bool Set(ElementId value) { return Put(StorageType.ElementId, value); }

        bool Put(StorageType storage, object value)
        {
            if (definition.ReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (storage != definition.Storage) return false;
            element.SetValue(definition.Key, value);
            element.ParameterChanged(definition.BuiltIn);
            return true;
        }
    }
}
