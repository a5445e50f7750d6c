/*
 * Makes sure a Graph external connection has a search schema, building one from the connection's
 * configuration when Graph has none. RequestSchemaRegistration reads the connection settings and
 * asks Graph for an existing schema. Only when none exists does it register a schema made of four
 * fixed properties plus one property per configured M-Files property definition, returning the
 * registration call's result. A caller that receives a non-null result can pass it as operationId
 * to WaitForSchemaRegistrationToComplete, which blocks until Graph reports the operation done.
 * Every Graph call here is awaited synchronously.
 */
using System;
using System.Collections.Generic;
using GraphConnector.Configuration;
using GraphConnector.Helpers;
using Microsoft.Graph.Models.ExternalConnectors;
using MFilesAPI;
using MFLogger = MFiles.VAF.Configuration.Logging.ILogger;
using MFLogManager = MFiles.VAF.Configuration.Logging.LogManager;

namespace GraphConnector.Services
{
    public class SchemaService : ISchemaService
    {
        private readonly IGraphService graphService;

        private readonly IConfigurationProvider configurationProvider;

        private readonly MFLogger logger;

        /// <summary>
        /// Configuration and Graph access are required, while a missing logger falls back to one
        /// created for this class.
        /// </summary>
        public SchemaService(IConfigurationProvider configurationProvider, IGraphService graphService, MFLogger logger)
        {
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));

            this.graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));

            this.logger = logger ?? MFLogManager.GetLogger(typeof(SchemaService));
        }

        /// <summary>
        /// Null means either that no settings exist for the connection or that a schema already
        /// exists, and callers cannot tell these apart from the return value. Otherwise the result
        /// is whatever RegisterSchemaAsync returns.
        /// </summary>
        public string RequestSchemaRegistration(string connectionId, Vault vault)
        {
            var connectionSettings = configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId);

            if (connectionSettings == null)
            {
                logger?.Warn($"Could not retrieve connection settings for connection {connectionId}");

                return null;
            }

            logger?.Debug($"Retrieving schema for connection {connectionId}");

            // Any non-null schema counts as existing. Its contents are not compared with the
            // current configuration, so configuration changes are never registered for a
            // connection that already has a schema.
            var existingSchema = graphService?.GetSchemaAsync(connectionId)?.GetAwaiter().GetResult();

            if (existingSchema != null)
            {
                logger?.Info($"Retrieved schema for connection {connectionId}");

                return null; // no registration needed
            }

            logger?.Debug($"Schema for connection {connectionId} does not yet exist.");

            // The schema is fully built before the registration call, so a null vault or invalid
            // property configuration throws here and nothing is sent to Graph.
            return graphService?.RegisterSchemaAsync(connectionId, ToSchema(connectionSettings, vault))
                ?.GetAwaiter()
                .GetResult();
        }

        public void WaitForSchemaRegistrationToComplete(string connectionId, string operationId)
        {
            logger?.Debug($"Waiting for schema for connection {connectionId} to be registered");

            // The success message is logged only after the wait returns without throwing.
            graphService?.WaitForOperationToCompleteAsync(connectionId, operationId)?.GetAwaiter().GetResult();

            logger?.Info($"Registered schema for connection {connectionId}");
        }

        /// <summary>
        /// The four fixed properties carry Graph labels for file name, extension, URL and icon URL.
        /// Configured properties are appended after them in the order the settings return them.
        /// </summary>
        private Schema ToSchema(ConnectionSettings connectionSettings, Vault vault)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException(nameof(connectionSettings));
            }

            if (vault == null)
            {
                throw new ArgumentNullException(nameof(vault));
            }

            var schema = new Schema
            {
                BaseType = "microsoft.graph.externalItem",
                Properties = new List<Property>
                {
                    new Property
                    {
                        Name = "filename",
                        Type = PropertyType.String,
                        IsSearchable = true,
                        IsRetrievable = true,
                        IsQueryable = false,
                        IsRefinable = false,
                        Labels = new List<Label?>
                        {
                            Label.FileName
                        }
                    },
                    new Property
                    {
                        Name = "fileextension",
                        Type = PropertyType.String,
                        IsSearchable = true,
                        IsRetrievable = true,
                        IsQueryable = false,
                        IsRefinable = false,
                        Labels = new List<Label?>
                        {
                            Label.FileExtension
                        }
                    },
                    new Property
                    {
                        Name = "url",
                        Type = PropertyType.String,
                        IsSearchable = true,
                        IsRetrievable = true,
                        IsQueryable = false,
                        IsRefinable = false,
                        Labels = new List<Label?>
                        {
                            Label.Url
                        }
                    },
                    new Property
                    {
                        Name = "iconurl",
                        Type = PropertyType.String,
                        IsSearchable = true,
                        IsRetrievable = true,
                        IsQueryable = true,
                        IsRefinable = false,
                        Labels = new List<Label?>
                        {
                            Label.IconUrl
                        }
                    }
                }
            };

            // A null property list from the settings leaves the schema with just the four fixed
            // properties.
            foreach (var propConfig in connectionSettings.GetProperties(vault) ?? new List<SchemaProperty>())
            {
                schema.Properties.Add(ToProperty(propConfig, vault));
            }

            return schema;
        }

        /// <summary>
        /// Converts one configured entry into a Graph property. It throws InvalidOperationException
        /// when the entry has no property definition set or when the vault has no definition with
        /// that ID.
        /// </summary>
        private static Property ToProperty(SchemaProperty propConfig, Vault vault)
        {
            if (propConfig == null)
            {
                throw new ArgumentNullException(nameof(propConfig));
            }

            if (vault == null)
            {
                throw new ArgumentNullException(nameof(vault));
            }

            if (propConfig.PropertyDef == null || propConfig.PropertyDef.IsEmpty)
            {
                throw new InvalidOperationException("M-Files property not set in schema configuration.");
            }

            // The message is built before the lookup so that it can name the configured property
            // if the lookup fails.
            var failureMessage = $"Invalid M-Files property {propConfig.PropertyDef} set in schema configuration.";

            // The definition is looked up in the vault by ID, and a null result means the
            // configured ID does not exist there.
            var propDef = MFilesPropertyDefOperationsHelpers.TryGetPropertyDef(vault, propConfig.PropertyDef.ID);

            if (propDef == null)
            {
                throw new InvalidOperationException(failureMessage);
            }

            var name = propDef.ToSchemaPropertyNameWithGuidFallback();

            // The Graph property type is derived from the M-Files data type of the definition, not
            // from the configuration.
            var type = SchemaHelpers.ToSchemaPropertyType(propDef.DataType);

            // The search flags and labels are copied unchanged from the configuration, so the
            // configuration alone decides how Graph indexes the value.
            return new Property
            {
                Name = name,
                Type = type,
                IsQueryable = propConfig.IsQueryable,
                IsRefinable = propConfig.IsRefinable,
                IsRetrievable = propConfig.IsRetrievable,
                IsSearchable = propConfig.IsSearchable,
                Labels = propConfig.Labels
            };
        }
    }
}
