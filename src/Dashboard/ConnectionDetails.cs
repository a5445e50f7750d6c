using System;
using System.Collections.Generic;
using GraphConnector.Models;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// Settings, status to display for each connection.
    /// </summary>
    public class ConnectionDetails
    {
        /// <summary>
        /// Id of the connection.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Friendly name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Change state, i.e, draft/on/off. Indicates that settings have been saved but hasn't been applied (on).
        /// </summary>
        public ConnectionState State { get; set; }

        /// <summary>
        /// Last full sync.
        /// </summary>
        public DateTime? LastFullSync { get; set; }

        /// <summary>
        /// Last quick sync.
        /// </summary>
        public DateTime? LastQuickSync { get; set; }

        /// <summary>
        /// Errors introduced by validations.
        /// </summary>
        public IEnumerable<string> Errors { get; set; }

        /// <summary>
        /// Number of items that has been sent to the connection.
        /// </summary>
        public long? IngestedItemsCount { get; set; }
    }
}
