using GraphConnector.Configuration;
using GraphConnector.Helpers;
using GraphConnector.Models;
using GraphConnector.Services.Convert;
using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Common;
using MFiles.VAF.Extensions;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Graph.Models.ODataErrors;

namespace GraphConnector.Services.Sync
{
    /// <summary>
    /// Service to sync or remove data to or from the external connections.
    /// </summary>
    public class ExternalItemSyncService : IExternalItemSyncService
    {
        private readonly IGraphService _graphService;
        private readonly IExternalItemConvertService _itemConvertService;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly ILogger _logger;
        private readonly IEventBatchCoordinator _batchCoordinator;

        /// <summary>
        /// Maximum batch size for Graph API operations (20 requests per batch limit).
        /// </summary>
        private const int MaxBatchSize = 20;

        /// <summary>
        /// Whether Graph API batching is enabled in the current application settings.
        /// </summary>
        private bool IsGraphApiBatchingEnabled =>
            _configurationProvider?.GetCurrentConfig()?.ApplicationSettings?.UseGraphApiBatchMode ?? true;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ExternalItemSyncService"/> class.
        /// </summary>
        /// <param name="configurationProvider"></param>
        /// <param name="graphService"></param>
        /// <param name="itemConvertService"></param>
        /// <param name="batchCoordinator"></param>
        /// <param name="logger"></param>
        public ExternalItemSyncService(
            IConfigurationProvider configurationProvider,
            IGraphService graphService,
            IExternalItemConvertService itemConvertService,
            IEventBatchCoordinator batchCoordinator,
            ILogger logger)
        {
            // The logger alone falls back to a default. Every other dependency is required and
            // throws when null.
            _logger = logger ?? LogManager.GetLogger(typeof(ExternalItemSyncService));
            _itemConvertService = itemConvertService ?? throw new ArgumentNullException(nameof(itemConvertService));
            _configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
            _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
            _batchCoordinator = batchCoordinator ?? throw new ArgumentNullException(nameof(batchCoordinator));
        }
        #endregion Constructor

        #region IExternalItemSyncService implementation

        /// <inheritdoc />
        public bool DeleteAllItems(string connectionId, Vault vault)
        {
            // Full removal pages the vault in segments of 1,000 objects.
            return DeleteItems(connectionId, vault, batchSize: 1_000);
        }

        /// <inheritdoc />
        public bool SyncAllItems(string connectionId, Vault vault, bool onlyUpdateMatchingObjects)
        {
            // A full sync passes no timestamp, so both passes search without a modification
            // filter.
            return SyncItems(
                connectionId,
                vault,
                batchSize: 1_000,
                onlyUpdateMatchingObjects: onlyUpdateMatchingObjects);
        }

        /// <inheritdoc />
        public bool SyncItemsModifiedSince(string connectionId, Vault vault, DateTime timestamp, bool onlyUpdateMatchingObjects)
        {
            // The timestamp only filters when onlyUpdateMatchingObjects is true. Otherwise this
            // behaves as a full sync.
            return SyncItems(
                connectionId,
                vault,
                modifiedAfter: timestamp,
                batchSize: 1_000,
                onlyUpdateMatchingObjects: onlyUpdateMatchingObjects);
        }

        /// <inheritdoc />
        public GraphAction GetActionOnUpdate(string connectionId, ObjVerEx obj)
        {
            // obj is the new updated ObjVerEx object
            var shouldBeSynced = ShouldUpdatedObjectBeSynced(connectionId, obj);
            // Sync is checked first, so an object that matches now is always upserted even if it
            // also matched before. Remove is only considered when it no longer matches.
            if (shouldBeSynced)
                return GraphAction.Sync;

            var shouldBeRemoved = ShouldUpdatedObjectBeRemoved(connectionId, obj);
            if (shouldBeRemoved)
                return GraphAction.Remove;

            return GraphAction.DoNothing;
        }

        /// <inheritdoc />
        public GraphAction GetActionOnDelete(string connectionId, ObjVerEx obj)
        {
            // obj is the obj being deleted
            var shouldBeDeleted = ShouldDeletedObjectBeSynced(connectionId, obj);
            // Deletion leads to Remove only when the object still matched the type and conditions
            // at that point.
            if (shouldBeDeleted)
                return GraphAction.Remove;

            return GraphAction.DoNothing;
        }

        /// <inheritdoc />
        public GraphAction GetActionOnDestroy(string connectionId, ObjVerEx obj)
        {
            // obj is the obj that is being destroyed
            var shouldBeDeleted = ShouldDestroyedObjectBeSynced(connectionId, obj);
            if (shouldBeDeleted)
                return GraphAction.Remove;

            return GraphAction.DoNothing;
        }

        private bool ShouldUpdatedObjectBeSynced(string connectionId, ObjVerEx obj)
        {
            // should sync if the obj satisifes the conditions
            return ObjectMatchesConnectionConditions(connectionId, obj);
        }

        private bool ShouldUpdatedObjectBeRemoved(string connectionId, ObjVerEx obj)
        {
            // If no previous version then nothing to do
            if (obj?.PreviousVersion == null)
                return false;

            // should remove if the previous obj satisfied the conditions but the new one does not 
            return ObjectMatchesConnectionConditions(connectionId, GetPreviousVersion(obj)) && !ObjectMatchesConnectionConditions(connectionId, obj);
        }

        /// <summary>
        /// If obj is in a transition state. Try to walk the tree of previous versions until we find a version that isn't a transition state.
        /// </summary>
        /// <param name="obj"></param>
        private static ObjVerEx GetPreviousVersion(ObjVerEx obj)
        {
            // A version that is not entering a state compares directly against its immediate
            // predecessor, with no walk.
            if (!obj.IsEnteringState)
                return obj.PreviousVersion;

            var prev = obj;
            // Walks back while the version is entering a state, stopping early if a version has no
            // predecessor, so the result is never null when obj has a previous version. If every
            // older version is also entering a state, the oldest one reached is returned.
            while (prev?.PreviousVersion != null && prev.IsEnteringState)
                prev = prev.PreviousVersion;
            return prev;
        }

        private bool ShouldDeletedObjectBeSynced(string connectionId, ObjVerEx obj)
        {
            // When someone logically deletes an obj we should sync that change if the obj
            // satisfies the conditions
            return ObjectMatchesConnectionConditions(connectionId, obj);
        }

        private bool ShouldDestroyedObjectBeSynced(string connectionId, ObjVerEx obj)
        {
            // When someone destroys an object we check to see if the object is of the right type.
            // If it is then we attempt to sync that change. We can't check search conditions as the obj
            // won't exist by this point.
            return ObjectMatchesConnectionType(connectionId, obj);
        }

        private bool ObjectMatchesConnectionType(string connectionId, ObjVerEx obj)
        {
            if (connectionId == null)
                throw new ArgumentNullException(nameof(connectionId));
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return obj.Type == (int)(_configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId)?.ObjectType);
        }

        private bool ObjectMatchesConnectionConditions(string connectionId, ObjVerEx obj)
        {
            if (connectionId == null)
                throw new ArgumentNullException(nameof(connectionId));
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            if (!ObjectMatchesConnectionType(connectionId, obj))
                return false;

            // Type is checked before the search conditions. A missing config, connection or
            // condition set yields false, so such objects are never synced.
            return _configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId)?.AdditionalSearchConditions?.IsMatch(obj) ?? false;
        }

        /// <inheritdoc />
        public bool UpsertItem(string connectionId, ObjVerEx obj)
        {
            if (connectionId == null)
                throw new ArgumentNullException(nameof(connectionId));
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            // Get the current schema from Graph Api
            var schema = _graphService?.GetSchemaAsync(connectionId)?.GetAwaiter().GetResult();
            if (schema is null)
            {
                _logger?.Warn($"Could not retrieve schema for connection {connectionId}");
                return false;
            }

            // Index item ids take the form "type-id", for example type 0 and ID 42 give "0-42".
            // Delete paths build the same form, and upserts and deletes must agree on it to
            // address the same index item.
            var objId = $"{obj.Type}-{obj.ID}";

            // Check if batch processing is enabled
            if (!IsGraphApiBatchingEnabled)
            {
                // Use individual processing when batching is disabled
                using var loggingContext = _logger?.BeginLoggingContext($"{connectionId}");
                loggingContext?.Debug($"Batch processing disabled. Processing item {objId} individually.");
                
                return UpsertExistingItem(schema, obj, connectionId, loggingContext);
            }

            // Create a new logging context for the item to be processed
            using var logger = _logger?.BeginLoggingContext($"{connectionId}");
            try
            {
                // Convert the ObjVerEx to an ExternalItem
                var item = _itemConvertService?.ConvertObjectToExternalItem(
                    obj,
                    connectionId,
                    schema,
                    overrideMFilesAdminReadOption: false);

                // Don't bother uploading an ExternalItem if it has no Acl - items must have ACLs
                if (item?.Acl == null || !item.Acl.Any())
                {
                    logger?.Info($"Skipping item {objId} - no valid ACL entries");
                    return false;
                }

                // Queue item for event-driven batch processing
                logger?.Debug($"Queueing item {objId} for event-driven batch processing");
                // Queueing hands the item to the coordinator, and any later send failure is not
                // reported through this return value.
                _batchCoordinator?.QueueUpsert(connectionId, item, objId);
                
                return true;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"Error queuing item {objId} for batch processing");
                return false;
            }
        }

        /// <inheritdoc />
        public bool DeleteItem(string connectionId, MFilesAPI.ObjVer objVer, ILoggingContext parentLoggingContext)
        {
            if (connectionId == null)
                throw new System.ArgumentNullException(nameof(connectionId));
            if (objVer == null)
                throw new System.ArgumentNullException(nameof(objVer));

            var itemId = $"{objVer.Type}-{objVer.ID}";

            // Check if batch processing is enabled
            if (!IsGraphApiBatchingEnabled)
            {
                // Use individual processing when batching is disabled
                using var loggingContext = _logger?.BeginLoggingContext(parentLoggingContext, $"{itemId}");
                return DeleteItemIndividually(itemId, connectionId, loggingContext);
            }

            // Create a new logging context for the deletion operation with item identification
            using var deleteLoggingContext = _logger?.BeginLoggingContext(parentLoggingContext, $"{itemId}");
            
            try
            {
                // Queue deletion for event-driven batch processing
                deleteLoggingContext?.Debug($"Queueing item {itemId} for event-driven batch deletion");
                // True here means the deletion was queued, not that the index item was removed.
                _batchCoordinator?.QueueDelete(connectionId, itemId);
                
                return true;
            }
            catch (Exception ex)
            {
                deleteLoggingContext?.Error(ex, $"Error queuing item {itemId} for deletion batch processing");
                return false;
            }
        }

        /// <inheritdoc />
        public bool DeleteNonMatchingAdditionalSearchItems(string connectionId, Vault vault, ConnectionSettings oldConnectionSettings, int batchSize = 1_000)
        {
            if (connectionId == null)
                throw new System.ArgumentNullException(nameof(connectionId));
            if (vault == null)
                throw new System.ArgumentNullException(nameof(vault));

            var connectionSettings = _configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId);
            if (connectionSettings == null)
            {
                _logger?.Warn($"Could not retrieve connection settings for connection {connectionId}");
                return false;
            }

            var success = true;
            // The search reruns with the previous conditions, so objects that matched under the
            // old settings are found. Object type and id still come from the current settings, and
            // objects that also match the current conditions stay.
            var additionalConditions = oldConnectionSettings.AdditionalSearchConditions?.ToApiObject(vault);

            // We don't want to have to load the entire external index in to memory.
            // Thus, perform a search by query time and page through the results.
            using var loggingContext = _logger?.BeginLoggingContext($"{connectionId}");
            ExecuteActionForSearch(
                vault,
                (int)connectionSettings.ObjectType,
                obj => success = (ObjectMatchesConnectionConditions(connectionSettings.Id, obj) || DeleteItem(connectionSettings.Id, obj.ObjVer, loggingContext)) && success,
                segmentSize: batchSize,
                additionalSearchConditions: additionalConditions); // rerun the search based on the old search conditions

            return success;
        }

        #endregion IExternalItemSyncService implementation

        #region Private methods
        /// <summary>
        /// Deletes all ExternalItems from the external connection.
        /// </summary>
        /// <param name="connectionId">The connection to delete the ExternalItems from.</param>
        /// <param name="vault">The Vault.</param>
        /// <param name="batchSize">The batch size.</param>
        /// <returns>False if the operation was not successful.</returns>
        private bool DeleteItems(string connectionId, Vault vault, int batchSize = 1_000)
        {
            if (connectionId == null)
                throw new System.ArgumentNullException(nameof(connectionId));
            if (vault == null)
                throw new System.ArgumentNullException(nameof(vault));

            var connectionSettings = _configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId);
            if (connectionSettings == null)
            {
                _logger?.Warn($"Could not retrieve connection settings for connection {connectionId}");
                return false;
            }

            // Get the current schema from Graph Api
            var schema = _graphService?.GetSchemaAsync(connectionId)?.GetAwaiter().GetResult();
            if (schema is null)
            {
                _logger?.Warn($"Could not retrieve schema for connection {connectionId}");
                return false;
            }

            // Live items are removed first, then deleted ones, so both logically deleted and
            // existing objects leave the index. Both passes always run even if the first one
            // fails.
            var success = DeleteExistingItems(
                connectionSettings,
                vault,
                batchSize: batchSize);
            success = DeleteDeletedItems(
                connectionSettings,
                vault,
                batchSize: batchSize) && success;
            return success;
        }

        /// <summary>
        /// Syncs the obj from M-Files to the external connection.
        /// </summary>
        /// <param name="connectionId">The connection to sync objects to.</param>
        /// <param name="vault">The Vault.</param>
        /// <param name="modifiedAfter">Modified after timestamp.</param>
        /// <param name="batchSize">The batch size.</param>
        /// <param name="onlyUpdateMatchingObjects">Boolean flag indicating whether it should update only matching objects.</param>
        /// <returns>False if the operation was not successful.</returns>
        private bool SyncItems(
            string connectionId,
            Vault vault,
            DateTime? modifiedAfter = null,
            int batchSize = 1_000,
            bool onlyUpdateMatchingObjects = true)
        {
            if (connectionId == null)
                throw new System.ArgumentNullException(nameof(connectionId));
            if (vault == null)
                throw new System.ArgumentNullException(nameof(vault));

            var connectionSettings = _configurationProvider?.GetCurrentConfig()?.GetConnectionSettings(connectionId);
            using (var loggingContext = _logger?.BeginLoggingContext($"{connectionId}"))
            {
                if (connectionSettings == null)
                {
                    loggingContext?.Warn($"Could not retrieve connection settings for connection");
                    return false;
                }

                // Get the current schema from Graph Api
                var schema = _graphService?.GetSchemaAsync(connectionId)?.GetAwaiter().GetResult();
                if (schema is null)
                {
                    loggingContext?.Warn($"Could not retrieve schema");
                    return false;
                }

                loggingContext?.Info("Syncing vault deleted items that match search conditions");
                // Deleted items are handled before live ones, so an object that is deleted in the
                // vault is removed before the live pass runs.
                var success = SyncDeletedItems(
                    connectionSettings,
                    vault,
                    deletedAfter: onlyUpdateMatchingObjects ? modifiedAfter : null,
                    batchSize: batchSize);

                loggingContext?.Info("Synced deleted items. Now syncing vault items that match search conditions that are not deleted");

                success = SyncExistingItems(
                    connectionSettings,
                    schema,
                    vault,
                    loggingContext,
                    modifiedAfter: onlyUpdateMatchingObjects ? modifiedAfter : null,
                    batchSize: batchSize) && success;
                loggingContext?.Info("Synced vault items that are not deleted");

                return success;
            }
        }

        /// <summary>
        /// Deletes items.
        /// </summary>
        /// <param name="connectionSettings">Connection settings.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="batchSize">Batch size.</param>
        /// <returns>True if all items deleted.</returns>
        private bool DeleteExistingItems(
            ConnectionSettings connectionSettings,
            Vault vault,
            int batchSize = 1_000)
        {
            if (connectionSettings == null)
                throw new System.ArgumentNullException(nameof(connectionSettings));
            if (vault == null)
                throw new System.ArgumentNullException(nameof(vault));

            var success = true;
            var additionalConditions = connectionSettings.AdditionalSearchConditions?.ToApiObject(vault);
            
            // Check if batch processing is enabled
            var useGraphApiBatching = IsGraphApiBatchingEnabled;

            using var loggingContext = _logger?.BeginLoggingContext($"{connectionSettings.Id}");
            if (useGraphApiBatching)
            {
                // Batch processing approach - collect items and process in batches of 20
                var itemIdsToDelete = new List<string>();
                
                loggingContext?.Info("Using batch processing mode for optimal performance and rate limit prevention.");
                
                // All objects of the type that match the current search conditions are targeted,
                // regardless of modification time.
                ExecuteActionForSearch(
                    vault,
                    objectType: (int)connectionSettings.ObjectType,
                    action: obj =>
                    {
                        var itemId = $"{obj.Type}-{obj.ID}";
                        // Ids build up until MaxBatchSize is reached. For example, 45 matches give
                        // batches of 20, 20 and a final flush of 5.
                        itemIdsToDelete.Add(itemId);
                        
                        // Process batch when we reach the batch limit
                        if (itemIdsToDelete.Count >= MaxBatchSize)
                        {
                            success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                            // The list is cleared after each send whether or not the batch
                            // succeeded. Failed ids are not retried and only show up in the
                            // returned flag.
                            itemIdsToDelete.Clear();
                        }
                    },
                    segmentSize: batchSize,
                    additionalSearchConditions: additionalConditions);

                // Process any remaining items in the final batch
                if (itemIdsToDelete.Count > 0)
                {
                    success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                }
            }
            else
            {
                // Individual processing approach - process items one by one
                loggingContext?.Info("Using individual processing mode (batch processing disabled in configuration).");
                
                // In individual mode no additional search conditions are passed, so every object
                // of the type is deleted.
                ExecuteActionForSearch(
                    vault,
                    objectType: (int)connectionSettings.ObjectType,
                    action: obj => success = DeleteItem(connectionSettings.Id, obj.ObjVer, loggingContext) && success,
                    segmentSize: batchSize);
            }

            return success;
        }

        /// <summary>
        /// Deletes items that are deleted in the vault.
        /// </summary>
        /// <param name="connectionSettings">Connection settings.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="batchSize">Batch Size.</param>
        /// <returns>True if all items deleted.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502", Justification = "Required.")]
        private bool DeleteDeletedItems(
            ConnectionSettings connectionSettings,
            Vault vault,
            int batchSize = 1_000)
        {
            if (connectionSettings == null)
                throw new System.ArgumentNullException(nameof(connectionSettings));
            if (vault == null)
                throw new System.ArgumentNullException(nameof(vault));

            var success = true;
            
            // Check if batch processing is enabled
            var useGraphApiBatching = IsGraphApiBatchingEnabled;
            
            using (var loggingContext = _logger?.BeginLoggingContext($"{connectionSettings.Id}"))
            {
                if (useGraphApiBatching)
                {
                    // Batch processing approach - collect items and process in batches of 20
                    var itemIdsToDelete = new List<string>();
                    
                    loggingContext?.Info("Processing deleted items using batch mode for improved efficiency.");
                    
                    // Only objects flagged as deleted in the vault are searched for, with no time
                    // limit and no extra conditions.
                    ExecuteActionForSearch(
                        vault,
                        objectType: (int)connectionSettings.ObjectType,
                        action: obj =>
                        {
                            var itemId = $"{obj.Type}-{obj.ID}";
                            itemIdsToDelete.Add(itemId);
                            
                            // Process batch when we reach the batch limit
                            if (itemIdsToDelete.Count >= MaxBatchSize)
                            {
                                success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                                itemIdsToDelete.Clear();
                            }
                        },
                        deleted: true,
                        segmentSize: batchSize);

                    // Process any remaining items in the final batch
                    if (itemIdsToDelete.Count > 0)
                    {
                        success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                    }
                }
                else
                {
                    // Individual processing approach - process items one by one
                    ExecuteActionForSearch(
                        vault,
                        objectType: (int)connectionSettings.ObjectType,
                        action: obj => success = DeleteItem(connectionSettings.Id, obj.ObjVer, loggingContext) && success,
                        deleted: true,
                        segmentSize: batchSize);
                }
            }

            return success;
        }

        internal bool SyncExistingItems(
            ConnectionSettings connectionSettings,
            Schema schema,
            Vault vault,
            ILoggingContext parentLoggingContext,
            DateTime? modifiedAfter = null,
            int batchSize = 1_000)
        {
            if (connectionSettings == null)
                throw new ArgumentNullException(nameof(connectionSettings));
            if (schema == null)
                throw new ArgumentNullException(nameof(schema));
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            var success = true;
            var count = 0;
            var itemsProcessed = 0;
            
            // Check if batch processing is enabled
            var useGraphApiBatching = IsGraphApiBatchingEnabled;
            
            // With no configured conditions an empty collection is used, so the search still
            // restricts by type, modification time and non-deleted state.
            var additionalConditions = connectionSettings.AdditionalSearchConditions?.ToApiObject() ?? new MFilesAPI.SearchConditionsClass();
            parentLoggingContext?.Debug($"{additionalConditions.Count} search conditions.");
            var searchBuilder = ConstructSearchBuilder(
                vault,
                (int)connectionSettings.ObjectType,
                modifiedAfter,
                deleted: false,
                sfd: null,
                additionalConditions: additionalConditions);

            if (useGraphApiBatching)
            {
                // Batch processing approach - collect items and process in batches of 20
                var itemsToUpsert = new List<ExternalItem>();

                parentLoggingContext?.Info("Using batch processing mode for improved performance and rate limit prevention.");
                parentLoggingContext?.Info("Collecting items for batch processing.");
                
                searchBuilder.ForEachEx(obj =>
                {
                    if (obj == null)
                    {
                        parentLoggingContext?.Trace("Skipping null search result.");
                        return;
                    }

                    // The search results are checked again against the full connection conditions
                    // before conversion. Objects that fail are skipped without counting toward
                    // count.
                    if (ObjectMatchesConnectionConditions(connectionSettings.Id, obj))
                    {
                        ExternalItem item;
                        try
                        {
                            item = _itemConvertService?.ConvertObjectToExternalItem(
                                obj,
                                connectionSettings.Id,
                                schema,
                                overrideMFilesAdminReadOption: false);
                        }
                        catch (Exception e)
                        {
                            // A failed conversion fails the sync but not the search, so the other
                            // objects and the pending batch are still sent.
                            parentLoggingContext?.Error(e, $"Sync failed for object {obj.Type}-{obj.ID}.");
                            success = false;
                            return;
                        }

                        // Don't bother uploading an ExternalItem if it has no Acl - items must have ACLs
                        if (item?.Acl == null || !item.Acl.Any())
                        {
                            // A skip for a missing ACL returns before count is incremented, so the
                            // progress log counts only queued items.
                            parentLoggingContext?.Info("Skipping object: no valid ACL entries found.");
                            return;
                        }

                        itemsToUpsert.Add(item);
                        itemsProcessed++;
                        
                        // Process batch when we reach the batch limit
                        if (itemsToUpsert.Count >= MaxBatchSize)
                        {
                            // Each full batch of 20 is sent synchronously inside the search
                            // callback, so memory holds at most one batch.
                            success = ProcessUpsertBatch(itemsToUpsert, connectionSettings.Id, parentLoggingContext) && success;
                            itemsToUpsert.Clear();
                        }
                    }
                    else
                    {
                        parentLoggingContext?.Trace("Object does not match connection conditions.");
                        return;
                    }

                    count++;
                    if (count % 1_000 == 0)
                    {
                        parentLoggingContext?.Debug($"Collected {count} items for batch processing...");
                    }
                }, segmentSize: batchSize);

                // Process any remaining items in the final batch
                if (itemsToUpsert.Count > 0)
                {
                    success = ProcessUpsertBatch(itemsToUpsert, connectionSettings.Id, parentLoggingContext) && success;
                }
            }
            else
            {
                // Individual processing approach - process items one by one (fallback)
                parentLoggingContext?.Info("Using individual processing mode (batch processing disabled in configuration).");
                
                searchBuilder.ForEachEx(obj =>
                {
                    if (obj == null)
                        return;

                    var perItemSuccess = true;
                    if (ObjectMatchesConnectionConditions(connectionSettings.Id, obj))
                    {
                        perItemSuccess = UpsertExistingItem(schema, obj, connectionSettings.Id, parentLoggingContext);
                        if (perItemSuccess)
                            itemsProcessed++;
                    }

                    // Non-matching objects keep perItemSuccess true, so only failed uploads turn
                    // the overall result false.
                    success &= perItemSuccess;

                    count++;
                    if (count % 1_000 == 0)
                    {
                        parentLoggingContext?.Debug($"Processed {count} items...");
                    }
                }, segmentSize: batchSize);
            }
            
            // itemsProcessed counts items queued or uploaded successfully, not the number of
            // search hits.
            if (itemsProcessed == 0)
            {
                // If no items were found in the search, provide guidance
                parentLoggingContext?.Info($"No items found matching the search conditions");
            }
            else
            {
                parentLoggingContext?.Info($"Successfully processed {itemsProcessed} items from search results");
            }
            
            var successFinish = $"SyncExistingItems completed - Success: {success}, ";
            successFinish += $"Items processed: {itemsProcessed}";
            parentLoggingContext?.Info($"{successFinish}");
            
            return success;
        }

        /// <summary>
        /// Sync deleted items.
        /// </summary>
        /// <param name="connectionSettings">Connection settings.</param>
        /// <param name="vault">Vault.</param>
        /// <param name="deletedAfter">Deleted after timestamp.</param>
        /// <param name="batchSize">Batch Size.</param>
        /// <returns>True if items synced.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502", Justification = "Required.")]
        private bool SyncDeletedItems(ConnectionSettings connectionSettings, Vault vault, DateTime? deletedAfter = null, int batchSize = 1_000)
        {
            if (connectionSettings == null)
                throw new ArgumentNullException(nameof(connectionSettings));
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            var success = true;
            var additionalConditions = connectionSettings.AdditionalSearchConditions?.ToApiObject(vault);
            
            // Check if batch processing is enabled
            var useGraphApiBatching = IsGraphApiBatchingEnabled;

            // Create a logging context for the deleted items sync operation
            using var loggingContext = _logger?.BeginLoggingContext($"{connectionSettings.Id}");

            if (useGraphApiBatching)
            {
                // Batch processing approach - collect deleted items and process in batches of 20
                var itemIdsToDelete = new List<string>();
                
                loggingContext?.Info("Using batch processing for deleted items synchronization.");
                
                ExecuteActionForSearch(
                    vault,
                    objectType: (int)connectionSettings.ObjectType,
                    action: obj =>
                    {
                        var itemId = $"{obj.Type}-{obj.ID}";
                        itemIdsToDelete.Add(itemId);
                        
                        // Process batch when we reach the batch limit
                        if (itemIdsToDelete.Count >= MaxBatchSize)
                        {
                            success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                            itemIdsToDelete.Clear();
                        }
                    },
                    modifiedAfter: deletedAfter, // When modifiedAfter is null, it will be a full sync
                    deleted: true,
                    segmentSize: batchSize,
                    additionalSearchConditions: additionalConditions);

                // Process any remaining items in the final batch
                if (itemIdsToDelete.Count > 0)
                {
                    success = ProcessDeleteBatch(itemIdsToDelete, connectionSettings.Id, loggingContext) && success;
                }
            }
            else
            {
                // Individual processing approach - process items one by one (fallback)
                ExecuteActionForSearch(
                    vault,
                    objectType: (int)connectionSettings.ObjectType,
                    action: obj => success = DeleteItem(connectionSettings.Id, obj.ObjVer, loggingContext) && success,
                    modifiedAfter: deletedAfter, // When modifiedAfter is null, it will be a full sync
                    deleted: true,
                    segmentSize: batchSize,
                    additionalSearchConditions: additionalConditions);
            }

            return success;
        }

        private bool UpsertExistingItem(
            Schema schema,
            ObjVerEx obj,
            string connectionId,
            ILoggingContext parentLoggingContext)
        {
            if (schema == null)
                throw new ArgumentNullException(nameof(schema));
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            if (connectionId == null)
                throw new ArgumentNullException(nameof(connectionId));

            var objId = $"{obj.Type}-{obj.ID}";
            // Each item gets its own logging context nested under the caller's, so log lines carry
            // the "type-id" key.
            using var logger = _logger?.BeginLoggingContext(parentLoggingContext, $"{objId}");
            try
            {
                // Convert the ObjVerEx to an ExternalItem
                var item = _itemConvertService?.ConvertObjectToExternalItem(
                    obj, 
                    connectionId, 
                    schema, 
                    overrideMFilesAdminReadOption: false);

                // Don't bother uploading an ExternalItem if it has no Acl - items must have ACLs
                if (item?.Acl == null || !item.Acl.Any())
                {
                    var message = $"Not uploading object to connection because there are no users or groups in the resulting ACL";
                    logger?.Info($"{message}");
                    return false;
                }

                logger?.Debug($"Uploading object as item with {item.Activities.Count} activities.");
                // The upload is awaited synchronously, so every Graph call in this class finishes
                // before the next object is handled.
                _graphService?.UpsertItemAsync(connectionId, item)?.GetAwaiter().GetResult();
                logger?.Info($"Uploaded object as item {item.Id} with {item.Activities.Count} activities.");

                return true;
            }
            catch (ODataError e)
            {
                logger?.Error(e, $"Error uploading item: {e.GetDetailedMessage()}");
                return false;
            }
            catch (Exception e)
            {
                logger?.Error(e, $"Sync failed.");
                return false;
            }
        }

        /// <summary>
        /// Executes an action for the given segment of a search.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="objectType">Object type.</param>
        /// <param name="action">Method to call for each search result.</param>
        /// <param name="modifiedAfter">If defined then only objects modified after the date are searched for.</param>
        /// <param name="deleted">Whether to return deleted objects.</param>
        /// <param name="sfd">Whether to return single file documents.</param>
        /// <param name="segment">The search segment to load.</param>
        /// <param name="segmentSize">The segment size.</param>
        /// <param name="additionalSearchConditions">Additional search conditions to apply.</param>
        private void ExecuteActionForSearch(
            Vault vault,
            int objectType,            
            Action<ObjVerEx> action,
            DateTime? modifiedAfter = null,
            bool deleted = false,
            bool? sfd = null,
            int segment = 0,
            int segmentSize = 1_000,
            SearchConditions additionalSearchConditions = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var searchBuilder = ConstructSearchBuilder(vault, objectType, modifiedAfter, deleted, sfd, additionalSearchConditions);
            // ForEachEx pages through the results segment by segment, which keeps the full result
            // set out of memory.
            searchBuilder.ForEachEx(action, segment, segmentSize: segmentSize);
        }

        /// <summary>
        /// Construct a search builder based on the provided conditions.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="objectType">Object type.</param>
        /// <param name="modifiedAfter">If defined then only objects modified after the date are searched for.</param>
        /// <param name="deleted">Whether to return deleted objects.</param>
        /// <param name="sfd">Whether to return single file documents.</param>
        /// <param name="additionalConditions">Additional search conditions to apply.</param>
        /// <returns></returns>
        private static MFSearchBuilder ConstructSearchBuilder(
            Vault vault,
            int objectType,
            DateTime? modifiedAfter,
            bool deleted,
            bool? sfd,
            SearchConditions additionalConditions = null)
        {
            if (vault == null)
                throw new ArgumentNullException(nameof(vault));

            var searchBuilder = new MFSearchBuilder(vault)
                .ObjType(objectType)
                .Deleted(deleted);

            // The single-file filter is added only when a value is given. Null means both
            // single-file and multi-file documents are returned.
            if (sfd.HasValue)
                searchBuilder.Property((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFDataType.MFDatatypeBoolean, sfd.Value);

            if (modifiedAfter != null)
            {
                searchBuilder.Conditions?.Add(
                    -1,
                    MFilesSearchHelpers.ConstructSearchCondition(
                        propertyDef: MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified,
                        conditionType: MFConditionType.MFConditionTypeGreaterThanOrEqual,
                        modifiedAfter.Value.ToLocalTime()));
            }

            if (additionalConditions != null)
            {
                foreach (SearchCondition condition in additionalConditions)
                {
                    // An index of -1 appends each condition at the end. All conditions are
                    // combined with the type and deleted filters set above.
                    searchBuilder.Conditions?.Add(-1, condition);
                }
            }

            return searchBuilder;
        }

        /// <summary>
        /// Processes a batch of item deletions.
        /// </summary>
        /// <param name="items">List of item IDs to delete.</param>
        /// <param name="connectionId">Connection ID.</param>
        /// <param name="context">Logging context.</param>
        /// <returns>True if successful.</returns>
        private bool ProcessDeleteBatch(List<string> items, string connectionId, ILoggingContext context)
        {
            // An empty list returns true without a Graph call.
            if (items.Count == 0)
                return true;

            try
            {
                context?.Info($"Processing deletion batch of {items.Count} items.");
                // The whole batch succeeds or fails as one. Any exception marks all ids in it as
                // failed, and nothing is rethrown.
                _graphService?.DeleteItemsBatchAsync(connectionId, items)?.GetAwaiter().GetResult();
                context?.Info($"Successfully processed {items.Count} deletions.");
                return true;
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Failed to process deletion batch of {items.Count} items.");
                return false;
            }
        }

        /// <summary>
        /// Processes a batch of item upserts.
        /// </summary>
        /// <param name="items">List of ExternalItems to upsert.</param>
        /// <param name="connectionId">Connection ID.</param>
        /// <param name="context">Logging context.</param>
        /// <returns>True if successful.</returns>
        private bool ProcessUpsertBatch(List<ExternalItem> items, string connectionId, ILoggingContext context)
        {
            if (items.Count == 0)
                return true;

            try
            {
                context?.Info($"Processing upsert batch of {items.Count} items.");
                // Same all-or-nothing rule as deletion batches: an exception fails every item in
                // this call.
                _graphService?.UpsertItemsBatchAsync(connectionId, items)?.GetAwaiter().GetResult();
                context?.Info($"Successfully processed {items.Count} upserts.");
                return true;
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Failed to process upsert batch of {items.Count} items.");
                return false;
            }
        }

        /// <summary>
        /// Deletes an item from Graph API individually.
        /// </summary>
        /// <param name="itemId">Item ID to delete.</param>
        /// <param name="connectionId">Connection ID.</param>
        /// <param name="loggingContext">Logging context.</param>
        /// <returns>True if successful, false otherwise.</returns>
        private bool DeleteItemIndividually(string itemId, string connectionId, ILoggingContext loggingContext)
        {
            try
            {
                loggingContext?.Debug("Deleting item individually (batching disabled)");
                _graphService?.DeleteItemAsync(connectionId, itemId)?.GetAwaiter().GetResult();
                loggingContext?.Debug("Successfully deleted item individually");
                return true;
            }
            catch (ODataError oEx)
            {
                // Ignore deleting items that don't exist
                if (oEx.Error?.Code == "ItemNotFound")
                {
                    loggingContext?.Debug("Item does not exist in graph");
                    return true;
                }
                // Other Graph errors are logged with their code and message and return false
                // without rethrowing.
                var message = "Graph error - code: " + oEx.Error?.Code + ", reason: " + oEx.Error?.Message;
                loggingContext?.Error($"{oEx}, {message}");
                return false;
            }
            catch (Exception e)
            {
                loggingContext?.Error(e, "Error deleting item individually");
                return false;
            }
        }

        #endregion Private methods
    }
}
