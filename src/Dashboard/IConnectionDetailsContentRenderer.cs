using System.Collections.Generic;
using MFiles.VAF.Extensions.Dashboards;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// Interface for connection details content renderers.
    /// </summary>
    public interface IConnectionDetailsContentRenderer
    {
        /// <summary>
        /// Renders connection details.
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="graphApiBetaVersion"></param>
        /// <returns></returns>
        DashboardPanelEx Render(IEnumerable<ConnectionDetails> connections, bool graphApiBetaVersion);
    }
}
