using System;
using System.Collections.Generic;
using GraphConnector.Configuration;
using GraphConnector.Services;
using MFilesAPI;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// Provider of data for the dashboards. Provides extra information about each connection.
    /// </summary>
    public class ConnectionDetailsContentProvider : IConnectionDetailsContentProvider
    {
        private readonly Vault _vault;
        private readonly GraphConnector.Configuration.AppConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDetailsContentProvider"/> class.
        /// </summary>
        /// <param name="vault">Connected vault.</param>
        /// <param name="configuration">Configuration to use.</param>
        /// <exception cref="ArgumentNullException">If vault is null.</exception>
        /// <exception cref="ArgumentNullException">If config is null.</exception>
        public ConnectionDetailsContentProvider(Vault vault, GraphConnector.Configuration.AppConfiguration configuration)
        {
            _vault = vault ?? throw new ArgumentNullException(nameof(vault));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <summary>
        /// Gets all connections.
        /// </summary>
        /// <returns>Connection details.</returns>
        public IEnumerable<ConnectionDetails> GetAllConnections()
        {
            var result = new List<ConnectionDetails>();
            // Never true after the constructor's null check. It only guards against the field
            // being used before construction.
            if (_configuration == null)
            {
                return result;
            }

            // A null settings list yields an empty dashboard, and null entries are skipped instead
            // of failing the whole list.
            foreach (var conn in _configuration.GetConnectionSettings() ?? new List<ConnectionSettings>())
            {
                if (conn == null)
                {
                    continue;
                }

                // Validation
                conn.IsValid(this._vault, out var valErrors);

                // State
                var sharedState = new ConnectionSharedStateService().GetConnectionSharedState(conn.Id, this._vault);
                result.Add(new ConnectionDetails()
                {
                    Id = conn.Id,
                    Name = conn.Name,
                    Description = conn.Description,
                    State = sharedState?.ConnectionState ?? Models.ConnectionState.Draft, 
                    LastFullSync = sharedState?.LastFullSync,
                    LastQuickSync = sharedState?.LastQuickSync,
                    IngestedItemsCount = sharedState?.IngestedItemsCount,
                    Errors = valErrors
                });
            }

            return result;
        }
    }
}
