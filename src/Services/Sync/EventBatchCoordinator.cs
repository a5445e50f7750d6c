namespace GraphConnector.Services.Sync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using MFiles.VAF.Configuration.Logging;
    using Microsoft.Graph.Models.ExternalConnectors;

    /// <summary>
    /// Concrete implementation of IEventBatchCoordinator that manages per-connection event batching.
    /// </summary>
    public class EventBatchCoordinator : IEventBatchCoordinator
    {
        /// <summary>
        /// This is the most items sent in one batch call. Larger windows are split into several
        /// batch calls of this size.
        /// </summary>
        private const int MaxBatchSize = 20;
        /// <summary>
        /// This value is used when the setting is null or cannot be read.
        /// </summary>
        private const int DefaultWindowSeconds = 30;

        private readonly IGraphService _graphService;
        private readonly ILogger _logger;
        private readonly IConfigurationProvider _configProvider;
        /// <summary>
        /// Both dictionaries are keyed by connection ID. They are read and changed only while _lock
        /// is held.
        /// </summary>
        private readonly Dictionary<string, CollectionWindow<ExternalItem>> _upsertWindows;
        private readonly Dictionary<string, CollectionWindow<string>> _deleteWindows;
        private readonly object _lock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="EventBatchCoordinator"/> class.
        /// </summary>
        /// <param name="graphService">The Graph service.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="configProvider">The configuration provider for dynamic settings.</param>
        public EventBatchCoordinator(IGraphService graphService, ILogger logger, IConfigurationProvider configProvider)
        {
            _graphService = graphService ?? throw new ArgumentNullException(nameof(graphService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            _upsertWindows = new Dictionary<string, CollectionWindow<ExternalItem>>();
            _deleteWindows = new Dictionary<string, CollectionWindow<string>>();
        }

        /// <summary>
        /// Queues an upsert operation for batching.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="item">The item to upsert.</param>
        /// <param name="itemId">The item ID for logging purposes.</param>
        /// <exception cref="ArgumentNullException">Thrown when connectionId or item is null.</exception>
        public void QueueUpsert(string connectionId, ExternalItem item, string itemId)
        {
            if (connectionId == null)
            {
                throw new ArgumentNullException(nameof(connectionId));
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (_lock)
            {
                if (!_upsertWindows.ContainsKey(connectionId))
                {
                    // A new window is made the first time a connection is seen, and again after
                    // each flush removes the old one. Each connection has its own upsert and
                    // delete windows.
                    _upsertWindows[connectionId] = CreateUpsertWindow(connectionId);
                }

                var window = _upsertWindows[connectionId];
                // A pending delete of the same item would be sent after this upsert if its window
                // closes later, so the upsert replaces it.
                if (_deleteWindows.TryGetValue(connectionId, out var deletes))
                    deletes.Items.RemoveAll(id => id == item.Id);
                window.Items.Add(item);
                // When the count is 1, this is the first item of a new window, which decides
                // whether to arm the timer.
                var collected = window.Items.Count;

                using (var context = _logger?.BeginLoggingContext($"{connectionId}"))
                {
                    // The timer is armed only when the first item arrives. Later items do not push
                    // the deadline back, so a window closes a fixed time after its first event,
                    // however busy the connection is.
                    if (collected == 1)
                    {
                        var collectionWindowSeconds = GetCollectionWindowSeconds();
                        context?.Info($"Upsert collection started (window: {collectionWindowSeconds}s) - First itemId {itemId}");
                        // The window length is read again for each new window, so a config change
                        // applies from the next window on. Due time is in milliseconds, and the
                        // period is Infinite, so the timer fires once.
                        window.Timer.Change(collectionWindowSeconds * 1000, Timeout.Infinite);
                    }
                    else
                    {
                        context?.Debug($"Upsert item queued ({collected} total) - Item: {itemId}");
                    }
                }
            }
        }

        /// <summary>
        /// Queues a delete operation for batching.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="itemId">The item ID to delete.</param>
        /// <exception cref="ArgumentNullException">Thrown when connectionId or itemId is null.</exception>
        public void QueueDelete(string connectionId, string itemId)
        {
            if (connectionId == null)
            {
                throw new ArgumentNullException(nameof(connectionId));
            }

            if (itemId == null)
            {
                throw new ArgumentNullException(nameof(itemId));
            }

            lock (_lock)
            {
                if (!_deleteWindows.ContainsKey(connectionId))
                {
                    _deleteWindows[connectionId] = CreateDeleteWindow(connectionId);
                }

                var window = _deleteWindows[connectionId];
                // A pending upsert of the same item would recreate it if its window closes after
                // this one, so the delete replaces it.
                if (_upsertWindows.TryGetValue(connectionId, out var upserts))
                    upserts.Items.RemoveAll(i => i.Id == itemId);
                // The same ID queued twice in one window is kept twice. Duplicate IDs are not
                // removed before sending.
                window.Items.Add(itemId);
                var collected = window.Items.Count;

                using (var context = _logger?.BeginLoggingContext($"{connectionId}"))
                {
                    if (collected == 1)
                    {
                        var collectionWindowSeconds = GetCollectionWindowSeconds();
                        context?.Info($"Delete collection started (window: {collectionWindowSeconds}s) - First itemId {itemId}");
                        window.Timer.Change(collectionWindowSeconds * 1000, Timeout.Infinite);
                    }
                    else
                    {
                        context?.Debug($"Delete item queued ({collected} total) - Item: {itemId}");
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new upsert collection window.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <returns>The created window.</returns>
        private CollectionWindow<ExternalItem> CreateUpsertWindow(string connectionId)
        {
            return new CollectionWindow<ExternalItem>
            {
                ConnectionId = connectionId,
                Items = new List<ExternalItem>(),
                FirstItemAt = DateTime.UtcNow,
                Timer = new System.Threading.Timer(
                    _ => this.ProcessUpsertWindowCallback(connectionId),
                    null,
                    Timeout.Infinite,
                    Timeout.Infinite)
            };
        }

        /// <summary>
        /// Creates a new delete collection window.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <returns>The created window.</returns>
        private CollectionWindow<string> CreateDeleteWindow(string connectionId)
        {
            return new CollectionWindow<string>
            {
                ConnectionId = connectionId,
                Items = new List<string>(),
                FirstItemAt = DateTime.UtcNow,
                Timer = new System.Threading.Timer(
                    _ => this.ProcessDeleteWindowCallback(connectionId),
                    null,
                    Timeout.Infinite,
                    Timeout.Infinite)
            };
        }

        /// <summary>
        /// Processes an upsert collection window after the timer expires.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        private void ProcessUpsertWindowCallback(string connectionId)
        {
            try
            {
                // Both callbacks share _lock with the queue methods. A window can therefore never
                // be removed while another thread is adding to it.
                lock (_lock)
                {
                    // The whole send runs while _lock is held, including the blocking Graph calls.
                    // Queue calls from other threads wait until every batch of this window has
                    // finished.
                    this.ProcessWindow(_upsertWindows, connectionId, "Upsert", this.ProcessSingleUpsert, this.ProcessUpsertBatch);
                }
            }
            catch (Exception ex)
            {
                // This catch keeps an exception from escaping a thread-pool timer callback. Only
                // the error is logged, and the window's items are not retried.
                _logger?.Error(ex, $"Error in upsert timer callback for connection {connectionId}");
            }
        }

        /// <summary>
        /// Processes a delete collection window after the timer expires.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        private void ProcessDeleteWindowCallback(string connectionId)
        {
            try
            {
                lock (_lock)
                {
                    this.ProcessWindow(_deleteWindows, connectionId, "Delete", this.ProcessSingleDelete, this.ProcessDeleteBatch);
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"Error in delete timer callback for connection {connectionId}");
            }
        }

        /// <summary>
        /// Generic method to process a collection window.
        /// </summary>
        /// <typeparam name="T">The type of items in the window.</typeparam>
        /// <param name="windows">The dictionary of windows.</param>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="operationName">The operation name for logging.</param>
        /// <param name="processSingle">Action to process a single item.</param>
        /// <param name="processBatch">Action to process a batch of items.</param>
        private void ProcessWindow<T>(
            Dictionary<string, CollectionWindow<T>> windows,
            string connectionId,
            string operationName,
            Action<string, T, ILoggingContext> processSingle,
            Action<string, List<T>, ILoggingContext> processBatch)
        {
            if (!windows.TryGetValue(connectionId, out var window))
            {
                return;
            }

            // The window is taken out of the dictionary before its items are sent, so any event
            // queued during sending starts a fresh window and timer. It does not join the list
            // that is already being processed.
            windows.Remove(connectionId);
            window?.Dispose();

            // The items are copied into a new list so each batch below works from a fixed
            // snapshot. Skip/Take then slices that snapshot.
            var items = new List<T>(window.Items);
            var count = items.Count;

            // This guards against a window that has no items, so nothing is logged or sent for it.
            if (count == 0)
            {
                return;
            }

            using (var context = _logger?.BeginLoggingContext($"{connectionId}"))
            {
                // Elapsed time is measured from the window's creation, which happens on the first
                // queued item.
                var elapsed = (DateTime.UtcNow - window.FirstItemAt).TotalSeconds;
                context?.Info($"{operationName} closed - {count} items collected in {elapsed:F1}s");

                // A single item goes through the single-item Graph call instead of a batch of one.
                if (count == 1)
                {
                    processSingle(connectionId, items[0], context);
                }
                else if (count <= MaxBatchSize)
                {
                    context?.Info($"{operationName} processing single batch of {count} item(s)");
                    processBatch(connectionId, items, context);
                    // This line is logged even when the batch call failed, because
                    // ProcessUpsertBatch and ProcessDeleteBatch catch and log their own
                    // exceptions. It follows every call that returns.
                    context?.Info($"{operationName} batch succeeded {count} item(s) processed");
                }
                else
                {
                    // Example: 45 items with MaxBatchSize 20 gives Ceiling(2.25) = 3 batches of
                    // 20, 20 and 5. The loop below steps i through 0, 20 and 40.
                    var batches = (int)Math.Ceiling(count / (double)MaxBatchSize);
                    context?.Info($"{operationName} splitting {count} item(s) into {batches} batches");

                    for (var i = 0; i < count; i += MaxBatchSize)
                    {
                        var batch = items.Skip(i).Take(MaxBatchSize).ToList();
                        var batchNumber = (i / MaxBatchSize) + 1;

                        context?.Info($"{operationName} processing batch {batchNumber}/{batches} ({batch.Count} items)");
                        // A failed batch is logged inside processBatch and does not stop the loop.
                        // Later batches are still sent and the failed items are not queued again.
                        processBatch(connectionId, batch, context);
                        context?.Info($"{operationName} batch {batchNumber}/{batches} succeeded");
                    }
                }

                context?.Info($"{operationName} completed - {count} item(s) processed");
            }
        }

        /// <summary>
        /// Processes a single upsert operation.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="item">The item to upsert.</param>
        /// <param name="context">The logging context.</param>
        private void ProcessSingleUpsert(string connectionId, ExternalItem item, ILoggingContext context)
        {
            try
            {
                context?.Info($"Upsert processing single item: {item.Id}");
                // The async Graph call is blocked on synchronously because the callback and lock
                // are synchronous.
                _graphService.UpsertItemAsync(connectionId, item).GetAwaiter().GetResult();
                context?.Info($"Upsert succeeded - 1 item processed");
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Upsert failed for item: {item.Id}");
            }
        }

        /// <summary>
        /// Processes a batch upsert operation.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="items">The items to upsert.</param>
        /// <param name="context">The logging context.</param>
        private void ProcessUpsertBatch(string connectionId, List<ExternalItem> items, ILoggingContext context)
        {
            try
            {
                _graphService.UpsertItemsBatchAsync(connectionId, items).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Upsert batch failed for {items.Count} item(s)");
            }
        }

        /// <summary>
        /// Processes a single delete operation.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="itemId">The item ID to delete.</param>
        /// <param name="context">The logging context.</param>
        private void ProcessSingleDelete(string connectionId, string itemId, ILoggingContext context)
        {
            try
            {
                context?.Info($"Delete processing single item: {itemId}");
                // A failed delete is logged and dropped, and it is not queued again.
                _graphService.DeleteItemAsync(connectionId, itemId).GetAwaiter().GetResult();
                context?.Info($"Delete succeeded - 1 item processed");
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Delete failed for item: {itemId}");
            }
        }

        /// <summary>
        /// Processes a batch delete operation.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="itemIds">The item IDs to delete.</param>
        /// <param name="context">The logging context.</param>
        private void ProcessDeleteBatch(string connectionId, List<string> itemIds, ILoggingContext context)
        {
            try
            {
                _graphService.DeleteItemsBatchAsync(connectionId, itemIds).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                context?.Error(ex, $"Delete batch failed for {itemIds.Count} item(s)");
            }
        }

        /// <summary>
        /// Gets the collection window seconds from settings, or returns default if not set.
        /// </summary>
        /// <returns>The collection window in seconds.</returns>
        private int GetCollectionWindowSeconds()
        {
            try
            {
                // Any null along the config chain falls back to the default. So does an exception
                // thrown while reading it, in the catch below.
                return _configProvider?.GetCurrentConfig()?.ApplicationSettings?.EventBatchCollectionWindowSeconds ?? DefaultWindowSeconds;
            }
            catch
            {
                return DefaultWindowSeconds;
            }
        }
    }
}
