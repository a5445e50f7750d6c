/*
 * Turns a Graph OData error into a single line, "Code: X; Message: Y", followed by the inner
 * error's request ids, its date and any extra inner-error data as key=value pairs.
 */
using System.Linq;
using Microsoft.Graph.Models.ODataErrors;

namespace GraphConnector.Helpers
{
    public static class ODataErrorHelpers
    {
        /// <summary>
        /// The error's code and message, with the details of its inner error when Graph gives them.
        /// </summary>
        public static string GetDetailedMessage(this ODataError error)
        {
            if (error == null)
                return string.Empty;

            // When Error or its Message is missing, the exception's own Message is used instead,
            // and the code part is left empty if Error is missing.
            var message = $"Code: {error.Error?.Code}; Message: {error.Error?.Message ?? error.Message}";

            var innerError = error.Error?.InnerError;
            if (innerError != null)
            {
                var details = innerError.AdditionalData?
                    .Select(d => $"{d.Key}={d.Value}")
                    .ToList();

                message += $"; Inner error: request-id={innerError.RequestId}, client-request-id={innerError.ClientRequestId}, date={innerError.Date}";
                // Extra data is appended only when present, so an inner error without any ends
                // after the date.
                if (details?.Any() == true)
                    message += ", " + string.Join(", ", details);
            }

            return message;
        }
    }
}
