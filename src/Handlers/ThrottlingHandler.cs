using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Handlers
{
    /// <summary>
    /// Retry handler for HTTP 429 error.
    /// </summary>
    /// <example>
    /// 
    /// This sample shows how to use the <see cref="ThrottlingHandler"/>.
    /// 
    /// <code>
    /// var httpClient = GraphClientFactory.Create(new List&lt;DelegatingHandler&gt;()
    ///{
    ///     new ThrottlingHandler()
    ///};
    /// </code>
    /// </example>
    public class ThrottlingHandler : RetryHandler
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThrottlingHandler"/> class.
        /// </summary>
        /// <param name="innerHandler">Inner message handler.</param>
        /// <param name="maxRetries">Maximum number of retries.</param>
        /// <param name="baseDelayMilliseconds">Base delay in milliseconds.</param>
        public ThrottlingHandler(HttpMessageHandler innerHandler, int maxRetries = 5, int baseDelayMilliseconds = 1000) : base(innerHandler, maxRetries, baseDelayMilliseconds, LogManager.GetLogger(typeof(ThrottlingHandler)))
        {
        }

        /// <summary>
        /// Delegates the action to the inner handler and sends the request.
        /// Retries if necessary and the HTTP status code is the one for the given problem.
        /// Considers the headers from the request. Falls back to an exponential backoff.
        /// </summary>
        /// <param name="request">HTTP request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>HTTP response.</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return await this.SendWithRetriesAsync(() => base.SendAsync(request, cancellationToken), cancellationToken, HttpStatusCode.TooManyRequests, "Request was throttled.");
        }

        /// <summary>
        /// Calculates the waiting time by considering the given HTTP response. Defaults to exponential backoff.
        /// </summary>
        /// <param name="retryNo">Retry number.</param>
        /// <param name="response">HTTP response.</param>
        /// <returns>Delay in milliseconds.</returns>
        protected override int GetDelay(int retryNo, HttpResponseMessage response = null)
        {
            const string retryHeader = "Retry-After";
            IEnumerable<string> headerValues = null;
            if (response != null &&
                (response.Headers?.TryGetValues(retryHeader, out headerValues) ?? false) &&
                headerValues != null)
            {
                var delayValue = headerValues.FirstOrDefault();
                if (int.TryParse(delayValue, out var delayInSeconds))
                {
                    // The integer form of Retry-After is in seconds, for example "30" waits 30000
                    // ms. Negative values are not rejected, and a very large value overflows.
                    return delayInSeconds * 1000;
                }

                // The date form is parsed with the invariant culture as UTC, so an HTTP-date such
                // as "Wed, 21 Oct 2015 07:28:00 GMT" gives an absolute time to wait for.
                if (DateTime.TryParse(delayValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var delayUntil))
                {
                    var delaySpan = delayUntil - DateTime.UtcNow;
                    // A date already in the past gives no wait instead of a negative delay, which
                    // Task.Delay would reject.
                    return Math.Max(0, (int)delaySpan.TotalMilliseconds);
                }
            }

            // Fallback
            return this.ExponentialBackoffDelayInMilliseconds(retryNo);
        }
    }
}
