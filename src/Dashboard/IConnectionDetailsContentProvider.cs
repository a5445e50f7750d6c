using System.Collections.Generic;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// Provider of data for the dashboards.
    /// </summary>
    public interface IConnectionDetailsContentProvider
    {
        /// <summary>
        /// Gets all connections.
        /// </summary>
        /// <returns>Connection details.</returns>
        IEnumerable<ConnectionDetails> GetAllConnections();
    }
}
