using Microsoft.Graph.Models.ExternalConnectors;

namespace GraphConnector.Services.Sync;

/// <summary>
/// Coordinates batching and throttling of Graph API operations triggered by M-Files events.
/// </summary>
public interface IEventBatchCoordinator
{
    /// <summary>
    /// Queues an item for batch ingestion with configured throttling delay.
    /// </summary>
    /// <param name="connectionId">Connection identifier.</param>
    /// <param name="item">Document item to ingest.</param>
    /// <param name="itemId">Document identifier for drift prevention.</param>
    void QueueUpsert(string connectionId, ExternalItem item, string itemId);

    /// <summary>
    /// Queues an item for batch deletion with configured throttling delay.
    /// </summary>
    /// <param name="connectionId">Connection identifier.</param>
    /// <param name="itemId">Document identifier to delete.</param>
    void QueueDelete(string connectionId, string itemId);
}
