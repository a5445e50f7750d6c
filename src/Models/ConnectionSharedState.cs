/*
 * Holds one connection's stored lifecycle state, last sync times and ingested item count, read
 * together as one snapshot.
 */
using System;

namespace GraphConnector.Models
{
    public class ConnectionSharedState
    {
        public ConnectionState ConnectionState { get; set; }
        public DateTime? LastFullSync { get; set; }
        public DateTime? LastQuickSync { get; set; }
        public long? IngestedItemsCount { get; set; }
    }
}
