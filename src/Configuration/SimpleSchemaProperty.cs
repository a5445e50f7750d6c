/*
 * Represents one vault property chosen for a Graph connection's schema, which only vault admins
 * can view or change. IsValid checks that the property is set and still exists in the vault.
 * ToFullSchemaProperty then expands it into a SchemaProperty that is always retrievable and
 * queryable, and searchable only for text, multi-line text, lookup and multi-select lookup types.
 * Equality looks only at the PropertyDef identifiers.
 */
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GraphConnector.Helpers;

namespace GraphConnector.Configuration
{
    [DataContract,
     JsonConfEditor(NameMember = nameof(PropertyDef))]
    public class SimpleSchemaProperty : System.IEquatable<SimpleSchemaProperty>
    {
        [DataMember(Order = 1, Name = nameof(PropertyDef))]
        [MFPropertyDef(Required = true, AllowEmpty = false)]
        [JsonConfEditor(Label = "Property", IsRequired = true, HelpText = "A property that is added to data schema.")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public MFIdentifier PropertyDef { get; set; }

        /// <summary>
        /// Configuration validation.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="connectionName"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool IsValid(Vault vault, string connectionName, out List<string> errors)
        {
            // errors is assigned on every path, success included, so callers can read it without a
            // null check.
            errors = new List<string>();

            // Property is empty.
            if (PropertyDef == null || PropertyDef.IsEmpty)
            {
                // Returns at once, because the existence lookup below needs an ID.
                errors.Add("Please set the M-Files property for " + connectionName + ".");
                return false;
            }

            // Make sure the property definition still exists.
            var propertyDef = vault.TryGetPropertyDef(PropertyDef.ID); 
            // A missing definition adds an error but falls through to the shared return, which
            // then yields false.
            if (propertyDef == null)
            {
                errors.Add($"Something went wrong with the property {PropertyDef} in {connectionName}. " +
                             "Please destroy the connection and configure a new one.");
            }

            return !errors.Any();
        }

        /// <summary>
        /// Convert simple schema to full schema.
        /// </summary>
        /// <param name="vault"></param>
        public SchemaProperty ToFullSchemaProperty(Vault vault)
        {
            // PropertyDef must be non-null here. A property missing from the vault gives a null
            // definition, which the searchable check treats as not searchable.
            var propertyDef = vault.TryGetPropertyDef(PropertyDef.ID);

            return new SchemaProperty
            {
                PropertyDef = PropertyDef,
                IsSearchable = CanSchemaPropertyBeSearchable(propertyDef),
                IsRetrievable = true,
                IsQueryable = true
            };
        }

        /// <summary>
        /// Only text, multi-line text, lookup and multi-select lookup properties can be searchable.
        /// https://docs.microsoft.com/en-us/graph/connecting-external-content-schema?tabs=http#searchable-properties
        /// </summary>
        /// <param name="propertyDef"></param>
        /// <returns></returns>
        protected static bool CanSchemaPropertyBeSearchable(PropertyDef propertyDef)
        {
            // The null-conditional makes every comparison false for a null definition, so a
            // missing property is never searchable.
            return propertyDef?.DataType == MFDataType.MFDatatypeText ||
                   propertyDef?.DataType == MFDataType.MFDatatypeMultiLineText ||
                   propertyDef?.DataType == MFDataType.MFDatatypeLookup ||
                   propertyDef?.DataType == MFDataType.MFDatatypeMultiSelectLookup;
        }

        public bool Equals(SimpleSchemaProperty other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Resolves to the static MFIdentifier overload below, not to object.Equals.
            return Equals(PropertyDef, other.PropertyDef);
        }

        /// <summary>
        /// Checks in order: null, emptiness, resolved state, then a match on ID, alias or GUID.
        /// </summary>
        protected static bool Equals(MFIdentifier current, MFIdentifier other)
        {
            if (current is null && other is null)
            {
                return true;
            }

            if (current is null || other is null)
            {
                return false;
            }

            // Two empty identifiers are equal, whatever else they hold.
            if (current.IsEmpty && other.IsEmpty)
            {
                return true;
            }

            if (current.IsEmpty != other.IsEmpty)
            {
                return false;
            }

            // A resolved and an unresolved identifier never match, even when they share an alias.
            if (current.IsResolved != other.IsResolved)
            {
                return false;
            }

            // A match on any one of ID, alias or GUID counts as equal, so two identifiers sharing
            // only an alias are equal. An unset ID, alias or GUID matches nothing.
            return (current.IsResolved && current.ID == other.ID) ||
                   (!string.IsNullOrEmpty(current.Alias) && current.Alias == other.Alias) ||
                   (!string.IsNullOrEmpty(current.Guid) && current.Guid == other.Guid);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check stops a subclass instance from equaling a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals(obj as SimpleSchemaProperty);
        }

        public override int GetHashCode()
        {
            return PropertyDef?.GetHashCode() ?? 0;
        }

        public static bool operator ==(SimpleSchemaProperty left, SimpleSchemaProperty right)
        {
            // No overload in this class takes two SimpleSchemaProperty values, so this calls the
            // static object.Equals. That handles nulls on both sides and then calls the
            // Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(SimpleSchemaProperty left, SimpleSchemaProperty right)
        {
            // Negates the same object.Equals path that == uses.
            return !Equals(left, right);
        }
    }
}
