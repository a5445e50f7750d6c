using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Handlers
{
    /// <summary>
    /// Retry handler for HTTP 503 error.
    /// </summary>
    /// <example>
    /// 
    /// This sample shows how to use the <see cref="ServiceUnavailableHandler"/>.
    /// 
    /// <code>
    /// var httpClient = GraphClientFactory.Create(new List&lt;DelegatingHandler&gt;()
    ///{
    ///    new ServiceUnavailableHandler()
    ///};
    /// </code>
    /// </example>
    public class ServiceUnavailableHandler : RetryHandler
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceUnavailableHandler"/> class.
        /// </summary>
        /// <param name="innerHandler">Inner message handler.</param>
        /// <param name="maxRetries">Maximum number of retries.</param>
        /// <param name="baseDelayMilliseconds">Base delay in milliseconds.</param>
        public ServiceUnavailableHandler(HttpMessageHandler innerHandler, int maxRetries = 5, int baseDelayMilliseconds = 1000) : base(innerHandler, maxRetries, baseDelayMilliseconds, LogManager.GetLogger(typeof(ServiceUnavailableHandler)))
        {
        }

        /// <summary>
        /// Delegates the action to the inner handler and sends the request.
        /// Retries if necessary and the HTTP status code is the one for the given problem.
        /// Uses exponential backoff for int delay.
        /// </summary>
        /// <param name="request">HTTP request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>HTTP response.</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Retries only on 503. Nothing in this class limits the total elapsed time beyond the
            // retry count and backoff.
            return await this.SendWithRetriesAsync(() => base.SendAsync(request, cancellationToken), cancellationToken, HttpStatusCode.ServiceUnavailable, "Graph API is currently unavailable.");
        }

        /// <summary>
        /// Calculates the waiting time by considering the given HTTP response. Defaults to exponential backoff.
        /// </summary>
        /// <param name="retryNo">Retry number.</param>
        /// <param name="response">HTTP response.</param>
        /// <returns>Delay in milliseconds.</returns>
        protected override int GetDelay(int retryNo, HttpResponseMessage response = null)
        {
            // The response is ignored here. A 503 Retry-After header does not affect the delay,
            // unlike the 429 handler.
            return this.ExponentialBackoffDelayInMilliseconds(retryNo);
        }
    }
}
