using Microsoft.Graph.Models.ExternalConnectors;
using ConnectionState = GraphConnector.Models.ConnectionState;
using MFilesAPI;
using System;

namespace GraphConnector.Services
{
    /// <summary>
    /// Keeps each connection's state in the vault so the on-demand, scheduled and event queues all
    /// see the same lifecycle. ConnectionState values are not in lifecycle order: ConnectionCreated
    /// is 5 yet comes after CreatingConnection, which is 1. Compare states by name, never by
    /// numeric range. The timestamp getters return null when no sync of that kind has been
    /// recorded, so a caller has to choose between a full sync and a fallback timestamp. The
    /// quick-sync timestamp marks the point from which changed objects and versions were covered,
    /// and the full-sync timestamp marks the point from which all matching items were covered. A
    /// schema registration runs through SetStateOnSchemaRegistrationRequest, then
    /// SetStateOnSchemaRegistrationRequestStart with the operation id, then either the Success or
    /// the Failure call. The stored operation id is what GetSchemaRegistrationOperationId returns,
    /// so polling can resume. The creation and deletion setters likewise pair a start with a
    /// success or an error outcome.
    /// </summary>
    public interface IConnectionSharedStateService
    {
        /// <summary>
        /// Gets the state of the given connection.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        ConnectionState GetConnectionState(string connectionId, Vault vault);

        /// <summary>
        /// Gets the id of the Schema registration operation.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        string GetSchemaRegistrationOperationId(string connectionId, Vault vault);

        /// <summary>
        /// Returns the timestamp of the last Full syncing (synced all item modified at least since the timestamp).
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        DateTime? GetLastFullSyncTimestamp(string connectionId, Vault vault);

        /// <summary>
        /// Returns the timestamp of the last Quick syncing (synced objects/versions modified at least since the timestamp).
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <returns></returns>
        DateTime? GetLastQuickSyncTimestamp(string connectionId, Vault vault);

        /// <summary>
        /// Sets item count for the connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="vault"></param>
        void SetIngestedItemsCount(ExternalConnection connection, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files when identified an error during the request.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnConnectionRetrievalError(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files when Create request was started.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnCreateRequestStart(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files after the request was fulfilled successfully.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnCreateRequestSuccess(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files when identified an error during the request.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnConnectionCreateRequestError(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files before Schema Registration request.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnSchemaRegistrationRequest(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files after Schema Registration request was started.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="operationId"></param>
        /// <param name="vault"></param>
        void SetStateOnSchemaRegistrationRequestStart(string connectionId, string operationId, Vault vault);

        /// <summary>
        /// Sets connection states when schema registration has completed successfully.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnSchemaRegistrationSuccess(string connectionId, Vault vault);

        /// <summary>
        /// Sets connection states when schema registration has failed.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnSchemaRegistrationFailure(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files after the connection was deleted successfully.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnConnectionDeleteRequestSuccess(string connectionId, Vault vault);

        /// <summary>
        /// Sets the states of the connection and Graph's connection in M-Files when identified an error during connection deletion.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        void SetStateOnConnectionDeleteRequestError(string connectionId, Vault vault);

        /// <summary>
        /// Sets the timestamp of the last Full syncing (synced all items modified at least since the timestamp).
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <param name="timestamp"></param>
        void SetStateAfterFullSync(string connectionId, Vault vault, DateTime timestamp);

        /// <summary>
        /// Sets the timestamp of the last Quick syncing (synced objects/versions modified at least since the timestamp).
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="vault"></param>
        /// <param name="timestamp"></param>
        void SetStateAfterQuickSync(string connectionId, Vault vault, DateTime timestamp);
    }
}
