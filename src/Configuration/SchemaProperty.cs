/*
 * Describes one fully configured Graph schema property: the property definition inherited from
 * SimpleSchemaProperty, plus the searchable, retrievable, queryable and refinable flags and the
 * semantic labels. IsValid adds type and flag-combination rules to the base checks, and
 * ConnectionSettings calls it for each property of the effective schema. Two instances count as
 * equal, for both equality and hashing, when their definition and flags match and their labels
 * form the same set. Clone gives GetProperties independent copies of the defaults.
 */
using Microsoft.Graph.Models.ExternalConnectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFilesAPI;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace GraphConnector.Configuration
{
    [DataContract]
    [JsonConfEditor(NameMember = "PropertyDef")]
    public sealed class SchemaProperty : SimpleSchemaProperty, IEquatable<SchemaProperty>
    {
        [DataMember(Order = 2, Name = nameof(IsSearchable))]
        [JsonConfEditor(Label = "Is Searchable", IsRequired = false, DefaultValue = false,
            HelpText = "Specifies if the property is searchable. Only text and value list-based properties can be searchable. " +
            "If you add other types of properties, they are not added to the search index. When a user does a search, a result is returned if there is a match in one of the searchable fields or its content.")]
        [Security(ChangeBy = UserLevel.SCAdmin, ViewBy = UserLevel.SCAdmin)]
        public bool IsSearchable { get; set; }

        [DataMember(Order = 3, Name = nameof(IsRetrievable))]
        [JsonConfEditor(Label = "Is Retrievable", IsRequired = false, DefaultValue = false,
             HelpText = "Specifies if the property is retrievable. If a property is retrievable, its value can be returned in search results. " +
             "Only retrievable properties can be added to the display template, and be returned from the query and be relevant in search results. " +
             "It is recommended that you set only the necessary properties as retrievable. " +
             "If you set too large or many properties as retrievable, the search latency increases.")]
        [Security(ChangeBy = UserLevel.SCAdmin, ViewBy = UserLevel.SCAdmin)]
        public bool IsRetrievable { get; set; }

        [DataMember(Order = 4, Name = nameof(IsQueryable))]
        [JsonConfEditor(Label = "Is Queryable", IsRequired = false, DefaultValue = false,
             HelpText = "Specifies if the property is queryable. Queryable properties can be used in Keyword Query Language (KQL) queries.")]
        [Security(ChangeBy = UserLevel.SCAdmin, ViewBy = UserLevel.SCAdmin)]
        public bool IsQueryable { get; set; }

        [DataMember(Order = 5, Name = nameof(IsRefinable))]
        [JsonConfEditor(Label = "Is Refinable", IsRequired = false, DefaultValue = false,
            HelpText = "Specifies if the property is refinable. If a property is refinable, an admin can configure it as a custom filter in the Microsoft Search results page. " +
            "If you set a property as refinable, the property can't be searchable.")]
        [Security(ChangeBy = UserLevel.SCAdmin, ViewBy = UserLevel.SCAdmin)]
        public bool IsRefinable { get; set; }

        /// <summary>
        /// Null entries are allowed, and equality and hashing ignore them.
        /// </summary>
        [DataMember(Order = 6, Name = nameof(Labels))]
        [JsonConfEditor(Label = "Labels", IsRequired = false, DefaultValue = false, ChildName = "Label",
            HelpText = "Sepcifies the semantic labels that are assigned to the property." +
            "Semantic labels give a semantic meaning to a property. All properties that are mapped to labels must be retrievable.")]
        [Security(ChangeBy = UserLevel.SCAdmin, ViewBy = UserLevel.SCAdmin)]
        public List<Label?> Labels { get; set; }

        /// <summary>
        /// Appends to the base class's error list, so the result is false if either the base checks
        /// or these fail. The searchable-type check is skipped when the definition cannot be found
        /// in the vault. The searchable-and-refinable conflict is checked regardless.
        /// </summary>
        public override bool IsValid(MFilesAPI.Vault vault, string connectionName, out List<string> errors)
        {
            base.IsValid(vault, connectionName, out errors);

            PropertyDef propertyDef = Helpers.MFilesPropertyDefOperationsHelpers.TryGetPropertyDef(vault, PropertyDef.ID);
            if (propertyDef != null)
            {
                if (IsSearchable && !CanSchemaPropertyBeSearchable(propertyDef))
                {
                    errors.Add($"Please change the property {PropertyDef}. Only text and value list-based " +
                        "properties can be searchable.");
                }
            }

            if (IsRefinable && IsSearchable)
            {
                errors.Add($"Please change the property {PropertyDef}. A property can't be both " +
                    "searchable and refinable.");
            }
            return !errors.Any();
        }

        /// <summary>
        /// PropertyDef is compared through SimpleSchemaProperty.Equals and the labels as sets, so
        /// [Title, null, Title] equals [Title] and a null list equals an empty one.
        /// </summary>
        public bool Equals(SchemaProperty other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return SimpleSchemaProperty.Equals(PropertyDef, other.PropertyDef) &&
                IsSearchable == other.IsSearchable &&
                IsRetrievable == other.IsRetrievable &&
                IsQueryable == other.IsQueryable &&
                IsRefinable == other.IsRefinable &&
                Equals(Labels, other.Labels);
        }

        /// <summary>
        /// With two List&lt;Label?&gt; arguments, the Equals call in the method above binds to this
        /// overload rather than to object.Equals(object, object).
        /// </summary>
        private static bool Equals(List<Label?> current, List<Label?> other)
        {
            return LabelSet(current).SetEquals(LabelSet(other));
        }

        /// <summary>The labels as the set of integers that equality and the hash code work on.</summary>
        private static HashSet<int> LabelSet(List<Label?> labels) =>
            new HashSet<int>(labels?.Where(l => l.HasValue).Select(l => (int)l.Value) ?? new List<int>());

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

            // An exact type match is required, so only a SchemaProperty can compare equal to this
            // one.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals(obj as SchemaProperty);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor steps wrap on overflow instead of throwing in a
            // checked build. The odd multiplier 397 spreads each field across the bits.
            unchecked
            {
                var hashCode = (PropertyDef != null ? PropertyDef.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IsSearchable.GetHashCode();
                hashCode = (hashCode * 397) ^ IsRetrievable.GetHashCode();
                hashCode = (hashCode * 397) ^ IsQueryable.GetHashCode();
                hashCode = (hashCode * 397) ^ IsRefinable.GetHashCode();
                // Labels are hashed as the set that Equals compares, so order, duplicates and nulls
                // don't change the hash, and a null list hashes as an empty one.
                hashCode = (hashCode * 397) ^ LabelSet(Labels).Aggregate(0, (h, l) => h ^ l);
                return hashCode;
            }
        }

        /// <summary>
        /// object.Equals handles nulls first, so two nulls are equal and one null is not, and then
        /// calls the overridden Equals. The operator therefore never recurses into itself.
        /// </summary>
        public static bool operator ==(SchemaProperty left, SchemaProperty right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(SchemaProperty left, SchemaProperty right)
        {
            return !object.Equals(left, right);
        }

        /// <summary>
        /// Copies the flags by value and gives the copy its own Labels list, so adding or removing
        /// labels on the copy leaves this instance unchanged. PropertyDef is assigned as it is, not
        /// copied.
        /// </summary>
        public SchemaProperty Clone()
        {
            return new SchemaProperty
            {
                PropertyDef = this.PropertyDef,
                IsSearchable = this.IsSearchable,
                IsRetrievable = this.IsRetrievable,
                IsQueryable = this.IsQueryable,
                IsRefinable = this.IsRefinable,
                Labels = this.Labels != null ? new List<Label?>(this.Labels) : null
            };
        }
    }
}
