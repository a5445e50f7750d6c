namespace GraphConnector.Services.Sync
{
    /// <summary>
    /// Coordinates batching and throttling of Graph API operations triggered by M-Files events.
    /// </summary>
    public interface IEventBatchCoordinator
    {
        /// <summary>
        /// Queues an upsert operation for batching.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="item">The item to upsert.</param>
        /// <param name="itemId">The item ID for logging purposes.</param>
        void QueueUpsert(string connectionId, Microsoft.Graph.Models.ExternalConnectors.ExternalItem item, string itemId);

        /// <summary>
        /// Queues a delete operation for batching.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        /// <param name="itemId">The item ID to delete.</param>
        void QueueDelete(string connectionId, string itemId);
    }
}
