using System.Net;
using LanroLia.Common.Log;
using LanroLia.Utils.Extensions;
using NLog;
using RestSharp;

namespace LanroLia.Utils.Communication
{
    /// <summary>Thrown when a REST call does not succeed.</summary>
    public class RestApiException : Exception
    {
        public RestApiException(HttpStatusCode statusCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>Base of the REST clients: checks the responses and reads their JSON results.</summary>
    public abstract class RestClient
    {
        protected static readonly ILogger Logger = PlatformLogManager.GetDefaultLogger("RestClient");

        /// <summary>Throws <see cref="RestApiException" /> when the request failed.</summary>
        protected static void CheckRequestResult(RestResponse response)
        {
            if (response == null)
            {
                throw new RestApiException(0, "No response received");
            }

            if (response.IsSuccessful)
            {
                return;
            }

            var description = response.Content?.Replace("\n", "").Replace("\r", "");
            var message = response.ErrorMessage
                          ?? $"REST error: HTTP StatusCode:'{response.StatusCode}', Description:'{description ?? "undefined"}'";
            Logger.Debug($"Request '{response.ResponseUri}' failed: {message}");

            throw new RestApiException(response.StatusCode, message, response.ErrorException);
        }

        /// <summary>Checks the response and returns its JSON result.</summary>
        protected static TResult TryGetResultFromRequest<TResult>(RestResponse response) where TResult : class
        {
            CheckRequestResult(response);
            return response.GetResult<TResult>();
        }
    }
}
