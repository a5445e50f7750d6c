/*
 * Reads VaultApplication's static configuration on each call, so callers see whichever
 * configuration is current.
 */
using GraphConnector.Configuration;

namespace GraphConnector.Services
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        public AppConfiguration GetCurrentConfig()
        {
            return VaultApplication.ApplicationConfiguration;
        }
    }
}
