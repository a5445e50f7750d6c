using System.Collections.Generic;
using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Dashboards;
using GraphConnector.Configuration;
using MFilesAPI;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// Interface for connection details content providers.
    /// </summary>
    public interface IConnectionDetailsContentProvider
    {
        /// <summary>
        /// Returns all available connections.
        /// </summary>
        /// <returns></returns>
        IEnumerable<ConnectionDetails> GetAllConnections();
    }
}
