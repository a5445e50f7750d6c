using GraphConnector.Configuration;

namespace GraphConnector.Services
{
    /// <summary>
    /// Returns current configuration of the application.
    /// Configuration must be reloaded if requested after it was changed.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// Returns up to date configuration of the application.
        /// </summary>
        /// <returns></returns>
        AppConfiguration GetCurrentConfig();
    }
}
