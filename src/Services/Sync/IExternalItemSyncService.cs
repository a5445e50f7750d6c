using MFiles.VAF.Common;
using System;
using GraphConnector.Configuration;
using GraphConnector.Models;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace GraphConnector.Services.Sync
{
    /// <summary>
    /// Used to manage items in the Graph.
    /// </summary>
    public interface IExternalItemSyncService
    {
        /// <summary>
        /// Synchronizes all items in the connection fulfilling the connection's filter.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <param name="onlyUpdateMatchingObjects">
        ///     If set to <c>true</c>, objects will not be added to the connection, hence only matching 
        ///     (eg. materialized) objects will be updated which is far less time consuming for large connections.
        /// </param>
        /// <returns></returns>
        bool SyncAllItems(string connectionId, Vault vault, bool onlyUpdateMatchingObjects);

        /// <summary>
        /// Synchronizes all items in the connection matching the connection's filter that have been modified since the given timestamp.
        /// Retrieves items from the given connection based on defined filter, converts them to the Graph data model and ingests them.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <param name="timestamp"></param>
        /// <param name="onlyUpdateMatchingObjects">
        ///     If set to <c>true</c>, objects will not be added to the connection, hence only matching 
        ///     (eg. materialized) objects will be updated which is far less time consuming for large connections.
        /// </param>
        /// <returns><c>false</c> is there were any errors, otherwise <c>true</c>.</returns>
        bool SyncItemsModifiedSince(string connectionId, Vault vault, DateTime timestamp, bool onlyUpdateMatchingObjects);

        /// <summary>
        /// Deletes all items that match the connection's filter from the Graph.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <returns></returns>
        bool DeleteAllItems(string connectionId, Vault vault);

        /// <summary>
        /// Deletes additional search objects from the previous configuration that would fail to get updated again 
        /// due to change in the newer configuration.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="vault">Vault reference.</param>
        /// <param name="oldConnectionSettings">Connection configuration before the change</param>
        /// <param name="batchSize">Number of items to be loaded to memory per single loop cycle</param>
        /// <returns></returns>
        bool DeleteNonMatchingAdditionalSearchItems(string connectionId, Vault vault, ConnectionSettings oldConnectionSettings, int batchSize = 1000);

        /// <summary>
        /// Ingests or updates item in the Graph if it should still be ingested, 
        /// otherwise deletes it from the Graph.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="obj">Object found by the Vault's event handler.</param>
        /// <returns></returns>
        bool UpsertItem(string connectionId, ObjVerEx obj);

        /// <summary>
        /// Deletes item from the Graph.
        /// </summary>
        /// <param name="connectionId">Connection identifier.</param>
        /// <param name="obj">Object found by the Vault's event handler.</param>
        /// <returns></returns>
        bool DeleteItem(string connectionId, ObjVer obj, ILoggingContext parentLoggingContext);
        
        /// <summary>
        /// Determines action on update for given object for given connection.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        GraphAction GetActionOnUpdate(string connectionId, ObjVerEx obj);
        
        /// <summary>
        /// Determines action on delete for given object for given connection.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        GraphAction GetActionOnDelete(string connectionId, ObjVerEx obj);

        /// <summary>
        /// Determines action on destroy of given object for given connection.
        /// </summary>
        /// <param name="connectionId"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        GraphAction GetActionOnDestroy(string connectionId, ObjVerEx obj);
    }
}
