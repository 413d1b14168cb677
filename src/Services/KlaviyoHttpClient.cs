/*
 * Sends authenticated JSON GET and POST requests to the Klaviyo API through one HttpClient and
 * returns each result as a plain string. The constructor sets a 20-second timeout and the Accept
 * and User-Agent headers once. Each request then replaces the Authorization header on that same
 * client, using the key from the settings passed to the call. Non-success statuses and thrown
 * exceptions are written to the platform's ILogger and returned as text starting with "Error: "
 * rather than rethrown. When showDebugInfo is on, a request and response trace is also written
 * through ZENDATRALogger.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using Microsoft.Net.Http.Headers;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Services
{
    /// <summary>
    /// Http client for the Klaviyo API
    /// </summary>
    public class KlaviyoHttpClient
    {
        /// <summary>
        /// Both request methods share this client, so its default headers carry the Authorization
        /// value of whichever call set it last.
        /// </summary>
        private readonly HttpClient klaviyoHttpClient;
        private readonly ZENDATRALogger zendatraLogger;
        /// <summary>
        /// This is read once at construction, so changing the setting later affects only clients
        /// created afterwards.
        /// </summary>
        private readonly bool showDebugInfo;

        /// <summary>
        /// The injected HttpClient is configured in place, so its timeout and default headers
        /// change on that instance itself.
        /// </summary>
        public KlaviyoHttpClient(
            HttpClient httpClient,
            KlaviyoConnectorSettings pluginSettings,
            ZENDATRALogger zendatraLogger
        )
        {
            // This value also supplies the seconds reported in the timeout error text.
            httpClient.Timeout = TimeSpan.FromSeconds(20);
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson));
            httpClient.DefaultRequestHeaders.Add(HeaderNames.UserAgent, MelveVo.Plugin.Misc.KlaviyoConnector.Constant.UserAgent);
            klaviyoHttpClient = httpClient;
            showDebugInfo = pluginSettings.showDebugInfo;
            this.zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes the trace only when showDebugInfo is set, and both request methods check the same
        /// flag before calling it.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (showDebugInfo)
            {
                await zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Send an Http Post request and get the response as string.
        /// </summary>
        /// <param name="method">The subUrl to make the request.</param>
        /// <param name="pluginSettings">The plugin settings.</param>
        /// <param name="jsonRequest">The request payload as json.</param>
        /// <returns>Request results as string</returns>
        public async Task<string> PostAsync(string method, KlaviyoConnectorSettings pluginSettings, string jsonRequest)
        {
            // The method argument is appended directly to the base address, so it must include any
            // path separator and query string itself.
            var url = $"{KlaviyoConnectorDefaults.ApiUrl}{method}";
            var response = "";
            StringBuilder debugStr = new StringBuilder();

            // Removing any earlier value first leaves a single Authorization entry, holding the
            // private key from the settings passed to this call.
            if (klaviyoHttpClient.DefaultRequestHeaders.Contains(HeaderNames.Authorization))
            {
                klaviyoHttpClient.DefaultRequestHeaders.Remove(HeaderNames.Authorization);
            }
            klaviyoHttpClient.DefaultRequestHeaders.Add(HeaderNames.Authorization, $"Klaviyo-API-Key {pluginSettings.PrivateApiKey}");

            if (showDebugInfo)
            {
                debugStr.AppendLine($"Calling URL: {url}");
                debugStr.AppendLine("Headers:");
                foreach (var header in klaviyoHttpClient.DefaultRequestHeaders)
                {
                    // The Authorization value is masked as "***" in the trace so the key is not
                    // logged; other header values are joined with commas.
                    var headerValue = string.Equals(header.Key, HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase) ? "***" : string.Join(',', header.Value);
                    debugStr.AppendLine($"Header Key: {header.Key}, Value: {headerValue}");
                }
                debugStr.AppendLine("Payload:");
                debugStr.AppendLine($"{jsonRequest}");
            }

            try
            {
                var requestContent = new StringContent(jsonRequest, Encoding.UTF8, MimeTypes.ApplicationJson);
                var msg = await klaviyoHttpClient.PostAsync(url, requestContent);
                response = await msg.Content.ReadAsStringAsync();
                debugStr.AppendLine($"Response:");
                debugStr.AppendLine($"{response}");

                // Any status outside 200–299 is treated as an error, even when a body was read.
                if (msg == null || !msg.IsSuccessStatusCode)
                {
                    // A non-blank response body is used as the error text; only a blank body
                    // produces a status line, e.g. "Invalid HTTP status code (404): Not Found".
                    var customExceptionMessage = !String.IsNullOrWhiteSpace(response) ? response : $"Invalid HTTP status code ({(int)msg.StatusCode}): {msg.ReasonPhrase}";
                    if (showDebugInfo)
                    {
                        debugStr.AppendLine($"Error: {customExceptionMessage}");
                    }
                    // The log title carries the numeric status, so a 401 is logged as "KLAVIYO URI
                    // ResponseStatus - 401".
                    await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(LogLevel.Error, $"KLAVIYO URI ResponseStatus - {(int)msg.StatusCode}", customExceptionMessage);
                    response = $"Error: {customExceptionMessage}";
                }
                else
                {
                    // A blank success body is replaced by a fixed confirmation, so a successful
                    // call does not return an empty string.
                    if (String.IsNullOrWhiteSpace(response))
                    {
                        response = "Request successfull.";
                    }
                }

            }
            catch (Exception ex)
            {
                // HttpClient reports its timeout as an OperationCanceledException. That case gets
                // a message naming the configured timeout in whole seconds, 20 with the
                // constructor's setting. Any other exception keeps its own message.
                var exceptionMessage = ex is OperationCanceledException
                    ? $"Error: Method timed out {(int)klaviyoHttpClient.Timeout.TotalSeconds} seconds)"
                    : ex.Message;

                await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(LogLevel.Error, "KLAVIYO URI Error, POST Method", exceptionMessage);

                if (showDebugInfo)
                {
                    debugStr.AppendLine($"Exception: {exceptionMessage}");
                }

                // Callers can tell failures from successes by this "Error: " prefix.
                response = $"Error: {exceptionMessage}";
            }

            // The trace is written once, after both the success and failure paths, so one log
            // entry holds the request, the response and any error.
            if (showDebugInfo)
            {
                await LogDebugAsync(debugStr.ToString());
            }

            return response;
        }

        /// <summary>
        /// Send an Http Get request and get the response as string.
        /// </summary>
        /// <param name="method">The subUrl to make the request.</param>
        /// <param name="pluginSettings">The plugin settings.</param>
        /// <returns>Request results as string</returns>
        public async Task<string> GetAsync(string method, KlaviyoConnectorSettings pluginSettings)
        {
            // Follows the same steps as PostAsync but sends no payload, so the trace lists only
            // the URL and headers.
            var url = $"{KlaviyoConnectorDefaults.ApiUrl}{method}";
            var response = "";
            StringBuilder debugStr = new StringBuilder();

            // Performs the same Authorization swap as PostAsync, so the key from these settings
            // replaces any earlier one.
            if (klaviyoHttpClient.DefaultRequestHeaders.Contains(HeaderNames.Authorization))
            {
                klaviyoHttpClient.DefaultRequestHeaders.Remove(HeaderNames.Authorization);
            }
            klaviyoHttpClient.DefaultRequestHeaders.Add(HeaderNames.Authorization, $"Klaviyo-API-Key {pluginSettings.PrivateApiKey}");

            if (showDebugInfo)
            {
                debugStr.AppendLine($"Calling URL: {url}");
                debugStr.AppendLine("Headers:");
                foreach (var header in klaviyoHttpClient.DefaultRequestHeaders)
                {
                    var headerValue = string.Equals(header.Key, HeaderNames.Authorization, StringComparison.OrdinalIgnoreCase) ? "***" : string.Join(',', header.Value);
                    debugStr.AppendLine($"Header Key: {header.Key}, Value: {headerValue}");
                }
            }

            try
            {
                var msg = await klaviyoHttpClient.GetAsync(url);
                response = await msg.Content.ReadAsStringAsync();
                debugStr.AppendLine($"Response:");
                debugStr.AppendLine($"{response}");

                // Uses the same status handling as PostAsync, including the body-or-status-line
                // error text.
                if (msg == null || !msg.IsSuccessStatusCode)
                {
                    var customExceptionMessage = !String.IsNullOrWhiteSpace(response) ? response : $"Invalid HTTP status code ({(int)msg.StatusCode}): {msg.ReasonPhrase}";
                    if (showDebugInfo)
                    {
                        debugStr.AppendLine($"Error: {customExceptionMessage}");
                    }
                    await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(LogLevel.Error, $"KLAVIYO URI ResponseStatus - {(int)msg.StatusCode}", customExceptionMessage);
                    response = $"Error: {customExceptionMessage}";
                }
                else
                {
                    if (String.IsNullOrWhiteSpace(response))
                    {
                        response = "Request successfull.";
                    }
                }

            }
            catch (Exception ex)
            {
                var exceptionMessage = ex is OperationCanceledException
                    ? $"Error: Method timed out {(int)klaviyoHttpClient.Timeout.TotalSeconds} seconds)"
                    : ex.Message;

                // This title is the only difference from the POST exception path, so log entries
                // show which verb failed.
                await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(LogLevel.Error, "KLAVIYO URI Error, GET Method", exceptionMessage);

                if (showDebugInfo)
                {
                    debugStr.AppendLine($"Exception: {exceptionMessage}");
                }

                response = $"Error: {exceptionMessage}";
            }

            if (showDebugInfo)
            {
                await LogDebugAsync(debugStr.ToString());
            }

            // The result is the response body, the fixed success text, or an "Error: " message.
            return response;
        }


    }
}
