/*
 * Passes each Graph request down the pipeline first, then logs a debug line with the response's
 * status code, its reason phrase, the request's method and URI, and the response body as text.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Handlers
{
    /// <summary>
    /// Logs each response from Microsoft Graph, with its content. Added only when UseDebugHandlers is on.
    /// </summary>
    public class DebugResponseHandler : DelegatingHandler
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DebugResponseHandler));

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            // ReadAsStringAsync buffers the content, so the caller can still read the body after
            // it has been logged.
            var content = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
            _logger?.Debug($"Graph response: {(int)response.StatusCode} {response.ReasonPhrase} for {request.Method} {request.RequestUri} {content}");

            return response;
        }
    }
}
