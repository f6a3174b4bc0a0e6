// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The types and parameters of a family document.</summary>
    public partial class FamilyManager
    {
        readonly Document document;
        internal readonly List<FamilyType> types = new List<FamilyType>();
        internal readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        // Element parameters bound to family parameters: (element id, parameter key) -> family parameter.
        internal readonly Dictionary<string, FamilyParameter> associations = new Dictionary<string, FamilyParameter>();

        internal FamilyManager(Document document) { this.document = document; }

        /// <summary>
        /// CurrentType has a private setter in this stub, so only NewType (and CopyFrom) can change
        /// it; Revit lets callers set the current type directly.
        /// </summary>
        public FamilyType CurrentType { get; private set; }

        internal void CopyFrom(FamilyManager other)
        {
            foreach (FamilyType t in other.types)
            {
                FamilyType c = new FamilyType(t.Name);
                foreach (KeyValuePair<string, object> kv in t.values) c.values[kv.Key] = kv.Value;
                types.Add(c);
                if (ReferenceEquals(t, other.CurrentType)) CurrentType = c;
            }
            parameters.AddRange(other.parameters);
            foreach (KeyValuePair<string, FamilyParameter> kv in other.associations) associations[kv.Key] = kv.Value;
        }

        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName) || types.Exists(t => t.Name == typeName)) throw new ArgumentException("The type name is empty or in use.", "typeName");
            FamilyType t = new FamilyType(typeName);
            types.Add(t);
            return CurrentType = t;
        }

        /// <summary>A new family parameter; a material spec makes an element-id parameter, any other a number.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (string.IsNullOrEmpty(parameterName) || parameters.Exists(p => p.Name == parameterName))
                throw new ArgumentException("The parameter name is empty or in use.", "parameterName");
            // In this stub, any spec other than material gives a Double parameter. In Revit, the
            // spec decides the storage type: a text spec gives a String parameter and an integer
            // spec gives an Integer one.
            StorageType st = specTypeId != null && specTypeId.TypeId == SpecTypeId.Reference.Material.TypeId ? StorageType.ElementId : StorageType.Double;
            FamilyParameter fp = new FamilyParameter(parameterName, st, isInstance);
            parameters.Add(fp);
            return fp;
        }

        /// <summary>Sets the current type's value of the parameter.</summary>
        public void Set(FamilyParameter familyParameter, ElementId value)
        {
            if (CurrentType == null) throw new InvalidOperationException("The family has no current type.");
            if (familyParameter == null || familyParameter.StorageType != StorageType.ElementId) throw new ArgumentException("The value does not suit the parameter.");
            CurrentType.values[familyParameter.Name] = value;
        }

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            if (elementParameter == null) throw new ArgumentNullException("elementParameter");
            string key = elementParameter.Element.Id.Value + "|" + elementParameter.Key;
            if (familyParameter == null) associations.Remove(key); else associations[key] = familyParameter;
        }
    }
}
