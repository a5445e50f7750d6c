using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Handlers
{
    /// <summary>
    /// Logs each request sent to Microsoft Graph, with its content. Added only when UseDebugHandlers is on.
    /// </summary>
    public class DebugRequestHandler : DelegatingHandler
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DebugRequestHandler));

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var content = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync();
            _logger?.Debug($"Graph request: {request.Method} {request.RequestUri} {content}");

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
