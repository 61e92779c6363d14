using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace WorkflowHost.Client
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Like EnsureSuccessStatusCode, but the exception carries the error text the host sent:
        /// the exception message (or message) of a Web API error, else the body as it is.
        /// </summary>
        public static async Task EnsureSuccessStatusCodeAsync(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            string message = await response.Content.ReadAsStringAsync();
            if (message.TrimStart().StartsWith("{"))
            {
                var error = JObject.Parse(message);
                message = (string)(error["ExceptionMessage"] ?? error["Message"]) ?? message;
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Response status code does not indicate success: " + (int)response.StatusCode + " (" + response.ReasonPhrase + ").";
            }

            throw new HttpRequestException(message);
        }
    }
}
