using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.Configuration.Logging;

namespace GraphConnector.Handlers
{
    /// <summary>
    /// Base class for retry handlers.
    /// </summary>
    public abstract class RetryHandler : DelegatingHandler
    {
        private readonly int _baseDelayMilliseconds;
        private readonly int _maxRetries;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryHandler"/> class.
        /// </summary>
        /// <param name="innerHandler">Inner message handler.</param>
        /// <param name="maxRetries">Maximum number of retries.</param>
        /// <param name="baseDelayMilliseconds">Base delay in milliseconds.</param>
        /// <param name="logger">Logger.</param>
        protected RetryHandler(HttpMessageHandler innerHandler, int maxRetries, int baseDelayMilliseconds, ILogger logger) : base(innerHandler)
        {
            this._maxRetries = maxRetries;
            this._baseDelayMilliseconds = baseDelayMilliseconds;
            this._logger = logger;
        }

        /// <summary>
        /// Calculates the delay in milliseconds based on retry number and response. If not known, calculated with exponential backoff.
        /// </summary>
        /// <param name="retryNo">Retry number.</param>
        /// <param name="response">HTTP response.</param>
        /// <returns>Delay in milliseconds.</returns>
        protected abstract int GetDelay(int retryNo, HttpResponseMessage response = null);

        /// <summary>
        /// Returns exponential backoff delay in milliseconds.
        /// </summary>
        /// <param name="retryNo">Current retry number.</param>
        /// <returns>Delay in milliseconds.</returns>
        protected int ExponentialBackoffDelayInMilliseconds(int retryNo)
        {
            // The delay doubles with each retry. With the 1000 ms default, retries 1 to 5 wait 2,
            // 4, 8, 16 and 32 seconds. Large retry numbers or base delays overflow the int cast.
            return (int)(Math.Pow(2, retryNo) * this._baseDelayMilliseconds);
        }

        /// <summary>
        /// Delegates the action to the inner handler and sends the request. Retries if necessary and the HTTP status code is the one for the given problem.
        /// Maximum retries and delay between attempts are configurable.
        /// Throws a <see cref="HttpRequestException"/> in case it fails after the set amount of attempts.
        /// </summary>
        /// <param name="action">Action.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="statusCode">HTTP status code.</param>
        /// <param name="errorMessage">HTTP error message.</param>
        /// <returns>HTTP response message.</returns>
        protected async Task<HttpResponseMessage> SendWithRetriesAsync(Func<Task<HttpResponseMessage>> action, CancellationToken cancellationToken, HttpStatusCode statusCode, string errorMessage)
        {
            var numberOfRetries = 0;
            while (true)
            {
                // Each retry invokes the action again, so the same request is sent more than once.
                var response = await action();

                if (response == null)
                {
                    var message = $"Failed calling <{errorMessage}> for status code <{statusCode}> after {numberOfRetries} attempts. No response.";
                    this._logger.Error(message);
                    throw new HttpRequestException(message);
                }

                // Only the one status code given by the subclass triggers a retry. Every other
                // response, success or error, is returned to the caller as it is.
                if (response.StatusCode != statusCode)
                {
                    return response;
                }

                // The check comes before the increment, so there are up to maxRetries retries
                // after the first attempt, which is maxRetries plus one sends in total. With
                // maxRetries 0 the first matching response throws.
                if (numberOfRetries >= this._maxRetries)
                {
                    var message = $"Failed calling <{errorMessage}> for status code <{statusCode}> after {numberOfRetries} attempts. Response code <{statusCode}>.";
                    this._logger.Error(message);
                    response.Dispose();
                    throw new HttpRequestException(message);
                }

                // The retry number starts at 1 for the first delay, so backoff never uses 2^0.
                numberOfRetries++;
                var delayInMilliseconds = this.GetDelay(numberOfRetries, response);
                response.Dispose();
                // Cancellation during the wait throws TaskCanceledException instead of returning
                // the last response.
                await Task.Delay(delayInMilliseconds, cancellationToken);
            }
        }
    }
}
