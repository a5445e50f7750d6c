/*
 * Describes one Microsoft Graph external connection as edited in the M-Files configuration. It
 * holds the ID and display name, the object type and search conditions that pick which M-Files
 * objects are synchronized, and the schema properties sent to Graph. GetProperties builds the
 * effective schema in one of two ways: from the hand-configured ComplexProperties alone, or from
 * five built-in defaults plus the user's SimpleProperties, deduplicated by schema property name.
 * IsValid checks the scalar settings and then runs ValidateProperties on GetProperties' result,
 * with every check appending to one error list.
 */
using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Validation;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using GraphConnector.Configuration.ConditionalRequirements;
using System;
using GraphConnector.Helpers;

namespace GraphConnector.Configuration
{
    [DataContract]
    public class ConnectionSettings
    {
        /// <summary>
        /// Allows 3 to 32 ASCII letters or digits, so 'Graph01' passes and 'ab' fails. Only the
        /// last alternative of the negative lookahead is anchored by $, so an ID that merely starts
        /// with a listed word, such as 'Teams01' or 'NoneA', is rejected along with the exact
        /// words.
        /// </summary>
        private const string IdRegExMask = "^(?!Microsoft|None|Directory|Exchange|ExchangeArchive|LinkedIn|Mailbox|OneDriveBusiness|SharePoint|Teams|Yammer|Connectors|TaskFabric|PowerBI|Assistant|TopicEngine|MSFT_All_Connectors$)[A-Za-z0-9]{3,32}$";

        /// <summary>
        /// Used by both the editor's MaxLength and the length check in IsValid, so the two enforce
        /// the same 128-character limit.
        /// </summary>
        private const int NameMaxLength = 128;

        [DataMember(Order = 1, Name = nameof(Id))]
        [TextEditor(Label = "ID", IsRequired = true, RegExMask = IdRegExMask,
            HelpText = "The unique ID of the connection in the Microsoft Entra tenant. The lenght of the ID must be between 3 and 32 alphanumeric characters. " +
            "The ID cannot begin with 'Microsoft' or be one of these values: None, Directory, Exchange, ExchangeArchive, LinkedIn, Mailbox, OneDriveBusiness, SharePoint, Teams, Yammer, Connectors, TaskFabric, PowerBI, Assistant, TopicEngine, MSFT_All_Connectors.")]
        public string Id { get; set; }

        [DataMember(Order = 2, Name = nameof(Name))]
        [TextEditor(Label = "Name", IsRequired = true, MaxLength = NameMaxLength, HelpText = "The name of the connection that is shown in the Microsoft 365 admin center. The maximum length of the name is 128 characters.")]
        public string Name { get; set; }

        [DataMember(Order = 3, Name = nameof(Description))]
        [JsonConfEditor(Label = "Description", IsRequired = false, HelpText = "The description of the connection that is shown in the Microsoft 365 admin center.")]
        public string Description { get; set; }


        [DataMember(Order = 4, Name = nameof(ObjectType))]
        [MFObjType(Required = true, AllowEmpty = false)]
        [JsonConfEditor(Label = "Object Type", IsRequired = true, HelpText = "Specifies the object type that is synchronized with Microsoft Graph.")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        public MFIdentifier ObjectType { get; set; }

        [DataMember(Order = 5, Name = nameof(AdditionalSearchConditions))]
        [JsonConfSearchConditionsJAEditor(IsFilter = false, Label = "Additional Conditions", IsRequired = true,
            HelpText = "Specifies the additional conditions that the object must meet to be synchronized with Microsoft Graph.")]
        public SearchConditionsJA AdditionalSearchConditions { get; set; }

        /// <summary>
        /// Switches GetProperties between the defaults-plus-SimpleProperties schema (true) and
        /// ComplexProperties alone (false). The editor's HideWhen and ShowWhen conditions on the
        /// two property lists test this key.
        /// </summary>
        [DataMember(Order = 6, Name = nameof(UseSchemaDefaults))]
        [JsonConfEditor(Label = "Use Default Schema", DefaultValue = true,
            HelpText = "Use default schema. \nIf set to Yes, these properties are added to the schema with the necessary attributes and semantic labels: Name, Created, Last Modified, Created By, and Last Modified By. " +
            "\nIf set to No, you must manually configure all schema properties, necessary attributes, and semantic labels.")]
        public bool UseSchemaDefaults { get; set; } = true;

        /// <summary>
        /// Read only when UseSchemaDefaults is true. Each entry is expanded with
        /// ToFullSchemaProperty in GetProperties, and the editor hides this list when
        /// UseSchemaDefaults is false.
        /// </summary>
        [DataMember(Order = 7, Name = nameof(SimpleProperties))]
        [JsonConfEditor(Label = "Additional Schema Properties", IsRequired = false, ChildName = "Additional Schema Property",
            HelpText = "Specifies the additional schema properties that are synchronized with Microsoft Graph.", Hidden = false,
            HideWhen = ".parent{._children{ .key == 'UseSchemaDefaults' && .value == false }}")]

        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        public IEnumerable<SimpleSchemaProperty> SimpleProperties { get; set; }

        /// <summary>
        /// The five built-in properties used when UseSchemaDefaults is true. Name carries the Title
        /// label and is searchable, Created By and Last Modified By are searchable, and the two
        /// date properties are not. All five are retrievable and queryable, and none is refinable.
        /// Each instance owns its own list, and GetProperties hands out clones rather than these
        /// objects.
        /// </summary>
        private readonly List<SchemaProperty> _defaultSchemaProperties = new List<SchemaProperty> {
                                                            new SchemaProperty {
                                                                PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefName,
                                                                Labels = new List<Label?>{Label.Title},
                                                                IsSearchable = true,
                                                                IsRetrievable = true,
                                                                IsQueryable = true,
                                                                IsRefinable = false
                                                            },
                                                            new SchemaProperty {
                                                                PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy,
                                                                Labels = new List<Label?>{Label.CreatedBy},
                                                                IsSearchable = true,
                                                                IsRetrievable = true,
                                                                IsQueryable = true,
                                                                IsRefinable = false
                                                            },
                                                            new SchemaProperty {
                                                                PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy,
                                                                Labels = new List<Label?>{Label.LastModifiedBy},
                                                                IsSearchable = true,
                                                                IsRetrievable = true,
                                                                IsQueryable = true,
                                                                IsRefinable = false
                                                            },
                                                            new SchemaProperty {
                                                                PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated,
                                                                Labels = new List<Label?>{Label.CreatedDateTime},
                                                                IsSearchable = false,
                                                                IsRetrievable = true,
                                                                IsQueryable = true,
                                                                IsRefinable = false
                                                            },
                                                            new SchemaProperty {
                                                                PropertyDef = (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified,
                                                                Labels = new List<Label?>{Label.LastModifiedDateTime},
                                                                IsSearchable = false,
                                                                IsRetrievable = true,
                                                                IsQueryable = true,
                                                                IsRefinable = false
                                                            }
                                                        };

        /// <summary>
        /// Stored under the key 'Properties' and shown only when UseSchemaDefaults is false. In
        /// that case GetProperties returns this list as it is, without defaults, cloning or
        /// deduplication. RequiredIfUseSchemaDefaultsDisabled decides when it is required.
        /// </summary>
        [DataMember(Order = 7, Name = "Properties")]
        [JsonConfEditor(Label = "Schema Properties", IsRequired = false, ChildName = "Schema Property",
            HelpText = "Specifies the schema properties that are synchronized with Microsoft Graph.", Hidden = true,
            ShowWhen = ".parent{._children{ .key == 'UseSchemaDefaults' && .value == false }}")]

        [RequireWhen(typeof(RequiredIfUseSchemaDefaultsDisabled))]
        [Security(ChangeBy = SecurityAttribute.UserLevel.SCAdmin, ViewBy = SecurityAttribute.UserLevel.SCAdmin)]
        public IEnumerable<SchemaProperty> ComplexProperties { get; set; }

        /// <summary>
        /// Returns the effective schema and never returns null, since a null ComplexProperties
        /// becomes an empty sequence. The vault is needed to expand SimpleProperties and to resolve
        /// the names used for deduplication.
        /// </summary>
        public IEnumerable<SchemaProperty> GetProperties(MFilesAPI.Vault vault)
        {
            if (!UseSchemaDefaults)
            {
                return ComplexProperties ?? Enumerable.Empty<SchemaProperty>();
            }

            var properties = new List<SchemaProperty>(_defaultSchemaProperties.Select(p => p.Clone())); //clone to avoid modifying original
            if (SimpleProperties != null)
            {
                foreach (var simpleSchemaProperty in SimpleProperties)
                {
                    // Null entries, and entries whose expansion yields null, are skipped so that
                    // one bad entry does not drop the rest.
                    var connectorProperty = simpleSchemaProperty?.ToFullSchemaProperty(vault);
                    if (connectorProperty != null)
                    {
                        properties.Add(connectorProperty);
                    }
                }
            }

            // Remove duplicates by schema property name (case-insensitive)
            // This handles cases where user configures a property that's already in default properties
            // Only remove duplicates, preserving legitimate user selections
            var seenNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var uniqueProperties = new List<SchemaProperty>();
            
            // The defaults come first in the list, so the first occurrence of a name wins. For
            // example, if a user adds Name again, the default Name with its Title label is kept
            // and the user's entry is dropped. Entries with a null PropertyDef are dropped without
            // a name lookup.
            foreach (var prop in properties)
            {
                if (prop?.PropertyDef != null)
                {
                    // A property whose definition cannot be found is still kept, keyed by its ID
                    // string, so it reaches validation, where ValidatePropertyDefinition reports
                    // it.
                    var propertyDef = Helpers.MFilesPropertyDefOperationsHelpers.TryGetPropertyDef(vault, prop.PropertyDef.ID);
                    var schemaPropertyName = propertyDef?.ToSchemaPropertyNameWithGuidFallback();
                    // fallback to schema property name with property def id if name is null.
                    schemaPropertyName = schemaPropertyName ?? prop.PropertyDef.ID.ToString();
                    // The set ignores case, so 'Name' and 'NAME' count as the same schema
                    // property.
                    if (seenNames.Add(schemaPropertyName))
                    {
                        uniqueProperties.Add(prop);
                    }
                }
            }

            return uniqueProperties;
        }

        /// <summary>
        /// Runs every check rather than stopping at the first failure, so the caller gets all
        /// messages at once. It returns true only when the list stays empty. The messages embed
        /// Name, which concatenates as empty text when null.
        /// </summary>
        public bool IsValid(MFilesAPI.Vault vault, out List<string> errors)
        {
            errors = new List<string>();
            // A blank ID fails before the regex runs, and the two-second timeout bounds how long
            // the match may take.
            if (string.IsNullOrWhiteSpace(this.Id) || !Regex.IsMatch(this.Id, IdRegExMask, RegexOptions.None, System.TimeSpan.FromSeconds(2)))
            {
                errors.Add("The ID of " + this.Name + " is not correctly configured. For information on how " +
                    "to configure the ID correctly, " +
                    "see the Info tab of the ID setting.");
            }

            if (string.IsNullOrWhiteSpace(this.Name) || this.Name.Length > NameMaxLength)
            {
                errors.Add("The name of " + this.Name + " is not correctly configured. For information on how " +
                     "to configure the name correctly, " +
                     "see the Info tab of the Name setting.");
            }

            if (ObjectType == null || ObjectType.IsEmpty)
            {
                errors.Add("Please configure the object type for " + this.Name + ".");
            }

            if (AdditionalSearchConditions == null || AdditionalSearchConditions.Count == 0)
            {
                errors.Add("Please configure at least one search condition for " + this.Name + ".");
            }

            // The schema checks run even after earlier failures and add to the same list.
            ValidateProperties(vault, errors);

            return !errors.Any();
        }

        /// <summary>
        /// The checks run in a fixed order. The schema must be non-empty before anything else is
        /// checked. A property whose definition cannot be resolved is left out of the content
        /// checks. The searchability and Title rules run last, over the counts gathered in the
        /// loop.
        /// </summary>
        private void ValidateProperties(MFilesAPI.Vault vault, List<string> errors)
        {
            try
            {
                // IsValid always passes a list here, and the reassignment only changes this
                // method's own reference.
                errors = errors ?? new List<string>();
                var schemaProperties = GetProperties(vault)?.ToList();

                if (!ValidateSchemaPresence(schemaProperties, errors))
                    return;

                var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Counted rather than flagged because exactly one Title label is required. With
                // defaults on, the Name default alone brings this to 1.
                var titleLabelCount = 0;
                var anySearchable = false;

                foreach (var property in schemaProperties)
                {
                    if (property == null) continue;

                    if (!ValidatePropertyDefinition(vault, property, propertyNames, errors))
                        continue;

                    ValidatePropertyContent(vault, property, errors, ref anySearchable, ref titleLabelCount);
                }

                ValidateSearchabilityAndLabels(anySearchable, titleLabelCount, errors);
            }
            catch (Exception ex)
            {
                // Suppress vault access exceptions to allow show schema button to work even when vault is not connected.
                // Add error to list so Save button is disabled when property validation fails.
                errors.Add($"Unable to validate schema properties due to vault connectivity issues. Please ensure the vault is accessible and try again. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false ends ValidateProperties early. Without this, an empty schema would also
        /// produce the 'at least one searchable' and 'Title' messages from the final check.
        /// </summary>
        private bool ValidateSchemaPresence(List<SchemaProperty> schemaProperties, List<string> errors)
        {
            if (schemaProperties == null || !schemaProperties.Any())
            {
                errors.Add("Please configure the necessary properties for the schema. For more information, refer to Configuring M-Files Copilot Connector in M-Files Support Portal.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when the vault has no such definition, which makes the caller skip
        /// the content checks for that property. A duplicate name adds an error but still returns
        /// true, so that property is content-checked as well. The names set is shared across the
        /// whole loop.
        /// </summary>
        private bool ValidatePropertyDefinition(MFilesAPI.Vault vault, SchemaProperty property, HashSet<string> names, List<string> errors)
        {
            var propertyDef = Helpers.MFilesPropertyDefOperationsHelpers.TryGetPropertyDef(vault, property.PropertyDef.ID);
            if (propertyDef == null)
            {
                errors.Add($"Something went wrong with the property {property.PropertyDef.ID} in {this.Name}. " +
                    "Please destroy the connection and configure a new one.");
                return false;
            }

            string schemaPropertyName = propertyDef.ToSchemaPropertyNameWithGuidFallback();

            if (!names.Add(schemaPropertyName))
                errors.Add("The schema contains two properties with the name '" + schemaPropertyName + "'. Please edit the property names.");

            return true;
        }

        /// <summary>
        /// Adds the property's own errors and updates the running flags through ref parameters so
        /// the final check can see them. A property adds one to the Title count however many times
        /// the label appears in its list.
        /// </summary>
        private void ValidatePropertyContent(MFilesAPI.Vault vault, SchemaProperty property, List<string> errors, ref bool anySearchable, ref int titleLabelCount)
        {
            if (!property.IsValid(vault, this.Name, out var propertyErrors))
                errors.AddRange(propertyErrors ?? new List<string>());

            if (property.IsSearchable)
                anySearchable = true;

            if (property.Labels?.Exists(l => l == Label.Title) ?? false)
                titleLabelCount++;
        }

        /// <summary>
        /// Applies the rules for the schema as a whole. For example, two properties labelled Title
        /// give a count of 2 and the 'one property only' message.
        /// </summary>
        private void ValidateSearchabilityAndLabels(bool anySearchable, int titleLabelCount, List<string> errors)
        {
            if (!anySearchable)
                errors.Add("You must set at least one property as searchable.");

            if (titleLabelCount == 0)
                errors.Add("You must set the semantic label 'Title' for a property.");

            if (titleLabelCount > 1)
                errors.Add("You can set the semantic label 'Title' for one property only.");
        }
    }
}
