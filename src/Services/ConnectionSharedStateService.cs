/*
 * Persists each Graph connection's lifecycle state, schema registration operation id, sync
 * timestamps and ingested item count as vault shared settings, and reads them back. Every key is
 * the connection id, a dot and a setting name, all under the default namespace, so settings for
 * different connections are kept apart. The SetStateOn methods each write one fixed
 * ConnectionState or operation id for a stage of a create, schema registration or delete request,
 * and GetConnectionState supplies the value that the ConnectionStateHelpers checks test. All
 * writes go through SetSharedSetting, which also logs the key and value.
 */
using GraphConnector.Models;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using System;
using ExternalConnection = Microsoft.Graph.Models.ExternalConnectors.ExternalConnection;

namespace GraphConnector.Services
{
    public class ConnectionSharedStateService : IConnectionSharedStateService
    {
        /// <summary>
        /// May be null: SetSharedSetting logs through a null-conditional call, so the test
        /// constructor can pass null to turn logging off.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Called by VAF
        /// </summary>
        public ConnectionSharedStateService()
        {
            logger = LogManager.GetLogger(typeof(ConnectionSharedStateService));
        }

        /// <summary>
        /// For unit testing
        /// </summary>
        public ConnectionSharedStateService(
            ILogger logger)
        {
            this.logger = logger;
        }

        public void SetIngestedItemsCount(ExternalConnection connection, Vault vault)
        {
            // A null connection leaves the stored count untouched rather than clearing it.
            if (connection == null)
                return;

            // The count comes from the untyped AdditionalData entry ingestedItemsCount, parsed
            // through its string form; e.g. an entry of 42 stores 42L, while a missing or
            // non-numeric entry stores null, overwriting any earlier count.
            SetSharedSetting(
                vault,
                connection.Id + "." + Constants.SharedSettings.IngestedItemsCount,
                connection.AdditionalData.TryGetValue("ingestedItemsCount", out var ingestedItemsCount) &&
                long.TryParse(ingestedItemsCount?.ToString(), out var parsedIngestedItemsCount) ?
                    parsedIngestedItemsCount : (long?)null);
        }

        public void SetStateOnConnectionRetrievalError(string connectionId, Vault vault)
        {
            // Retrieval failure is recorded as ErrorInCreation, which AllowsConnectionCreation and
            // AllowsConnectionDetailsChange accept, so creation can be attempted again.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.ErrorInCreation);
        }

        public void SetStateOnCreateRequestStart(string connectionId, Vault vault)
        {
            // CreatingConnection blocks AllowsConnectionCreation and AllowsConnectionDeletion
            // until a success or error state is written.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.CreatingConnection);
        }

        public void SetStateOnConnectionCreateRequestError(string connectionId, Vault vault)
        {
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.ErrorInCreation);
        }

        public void SetStateOnCreateRequestSuccess(string connectionId, Vault vault)
        {
            // Create request is asynchronous and we don't know when the creation started and ended exactly.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.ConnectionCreated);
        }

        public void SetStateOnSchemaRegistrationRequest(string connectionId, Vault vault)
        {
            // RegisteringSchema keeps AllowsSchemaRegistration true, while AllowsSchemaChange is
            // false from here on.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.RegisteringSchema);
        }

        public void SetStateOnSchemaRegistrationRequestStart(string connectionId, string operationId, Vault vault)
        {
            // Only the operation id is stored here; the connection state is not touched.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.SchemaRegistrationOperation, operationId);
        }

        public void SetStateOnSchemaRegistrationSuccess(string connectionId, Vault vault)
        {
            // Active is the only state in which AllowsSync and AllowsPurge return true; the
            // operation id is left in place here, unlike on failure.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.Active);
        }

        public void SetStateOnSchemaRegistrationFailure(string connectionId, Vault vault)
        {
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.ErrorInSchemaRegistration);
            // The failed operation is forgotten, so the next registration sends the schema anew
            // instead of resuming it.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.SchemaRegistrationOperation, null);
        }

        public void SetStateOnConnectionDeleteRequestSuccess(string connectionId, Vault vault)
        {
            // Deletion request is asynchronous and we don't know when the deletion started and ended exactly.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.Deleted);
        }

        public void SetStateOnConnectionDeleteRequestError(string connectionId, Vault vault)
        {
            // ErrorInDeletion still passes AllowsConnectionDeletion, so deletion can be retried.
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.ConnectionState, ConnectionState.ErrorInDeletion);
        }

        public void SetStateAfterFullSync(string connectionId, Vault vault, DateTime timestamp)
        {
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.FullSyncTimestampUtc, timestamp);
        }

        public void SetStateAfterQuickSync(string connectionId, Vault vault, DateTime timestamp)
        {
            SetSharedSetting(vault, connectionId + "." + Constants.SharedSettings.QuickSyncTimestampUtc, timestamp);
        }

        public ConnectionSharedState GetConnectionSharedState(string connectionId, Vault vault)
        {
            // Each field is read by a separate call, so the four values are not read as one unit.
            return new ConnectionSharedState()
            {
                ConnectionState = GetConnectionState(connectionId, vault),
                LastFullSync = GetLastFullSyncTimestamp(connectionId, vault),
                LastQuickSync = GetLastQuickSyncTimestamp(connectionId, vault),
                IngestedItemsCount = GetConnectionIngestedItemsCount(connectionId, vault)
            };
        }

        public ConnectionState GetConnectionState(string connectionId, Vault vault)
        {
            return SharedSettingsHelper.Get<ConnectionState>(vault, Constants.Namespaces.Default, connectionId + "." + Constants.SharedSettings.ConnectionState);
        }

        public string GetSchemaRegistrationOperationId(string connectionId, Vault vault)
        {
            return SharedSettingsHelper.Get<string>(vault, Constants.Namespaces.Default, connectionId + "." + Constants.SharedSettings.SchemaRegistrationOperation);
        }

        private static long? GetConnectionIngestedItemsCount(string connectionId, Vault vault)
        {
            return SharedSettingsHelper.Get<long?>(vault, Constants.Namespaces.Default, connectionId + "." + Constants.SharedSettings.IngestedItemsCount);
        }

        public DateTime? GetLastFullSyncTimestamp(string connectionId, Vault vault)
        {
            return SharedSettingsHelper.Get<DateTime?>(vault, Constants.Namespaces.Default, connectionId + "." + Constants.SharedSettings.FullSyncTimestampUtc);
        }

        public DateTime? GetLastQuickSyncTimestamp(string connectionId, Vault vault)
        {
            return SharedSettingsHelper.Get<DateTime?>(vault, Constants.Namespaces.Default, connectionId + "." + Constants.SharedSettings.QuickSyncTimestampUtc);
        }

        private void SetSharedSetting(Vault vault, string key, object value)
        {
            // Values are written as object, so enum, string, long, DateTime and null all share
            // this path; the getters read each key back with a matching type, e.g. long? for the
            // item count and DateTime? for timestamps.
            SharedSettingsHelper.Set<object>(vault, Constants.Namespaces.Default, key, value);
            // Logging happens only after Set returns, so a write that throws is not logged here.
            logger?.Debug($"Set shared setting {key} to: {value}");
        }
    }
}
