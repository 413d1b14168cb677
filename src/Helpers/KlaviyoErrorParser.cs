using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    /// <summary>
    /// Produces concise, user-presentable descriptions of Klaviyo API failures. 
    /// Klaviyo returns JSON:API-style payloads such as
    /// { "errors": [ { "id", "code", "title", "detail", "source": { "pointer": "/data/2/attributes/email" }, ... } ] }
    /// The results are reduced to one clean line per failure with the offending record's
    /// e-mail address resolved via its JSON pointer.
    /// </summary>
    public static class KlaviyoErrorParser
    {
        private const string ErrorPrefix = "Error:";

        //keeps descriptions bounded even for unusually verbose payloads
        private const int MaxDescriptionLength = 300;

        /// <summary>
        /// Captures only the leading record index of a pointer, so "/data/2/attributes/email"
        /// yields 2, while a pointer without a numeric segment after "/data/" does not match and no
        /// e-mail is resolved.
        /// </summary>
        private static readonly Regex PointerRegex = new Regex(@"^/data/(\d+)/", RegexOptions.IgnoreCase);

        /// <summary>
        /// Determines whether the response string is a normalized error produced by the client
        /// </summary>
        public static bool IsError(string result)
        {
            // The check ignores case, so "error:" and "ERROR:" also count, and null is never
            // treated as an error.
            return result != null && result.StartsWith(ErrorPrefix, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Builds a concise description of the failure. The batch argument provides the records that
        /// were submitted, so a failing item can be referenced by its e-mail address rather than by
        /// an array index.
        /// </summary>
        public static string Describe(string result, IList<KlaviyoSubscriptionProfileData> batch = null)
        {
            // The prefix is stripped first so that "Error: {...}" is still recognised as JSON
            // below.
            var payload = (result ?? string.Empty).Trim();
            if (IsError(payload))
                payload = payload.Substring(ErrorPrefix.Length).Trim();

            if (string.IsNullOrWhiteSpace(payload))
                return "Unknown error while processing request.";

            // A deserialization failure, or JSON with no usable errors, ends in the plain-text
            // truncation below instead of an exception.
            try
            {
                //structured JSON:API error - Klaviyo's native format
                if (payload.StartsWith("{"))
                {
                    var errorResponse = JsonConvert.DeserializeObject<KlaviyoErrorResponse>(payload);
                    if (errorResponse?.Errors != null && errorResponse.Errors.Count > 0)
                    {
                        // Each failure becomes one entry in payload order, joined with "; ", so
                        // three errors give three segments.
                        var descriptions = errorResponse.Errors.Select(error => BuildDescription(error, batch)).Where(description => !string.IsNullOrWhiteSpace(description)).ToList();

                        if (descriptions.Count > 0)
                            return string.Join("; ", descriptions);
                    }
                }
            }
            catch (Exception)
            {
                //not a structured error payload - fall through to the plain-text handling below
            }

            return Truncate(payload);
        }

        private static string BuildDescription(KlaviyoError error, IList<KlaviyoSubscriptionProfileData> batch)
        {
            if (error == null)
                return null;

            var builder = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(error.Title))
                builder.Append(error.Title.Trim());

            if (!string.IsNullOrWhiteSpace(error.Detail))
            {
                if (builder.Length > 0)
                    builder.Append(' ');

                builder.Append(error.Detail.Trim());
            }

            // Code is used only when neither title nor detail is present.
            if (builder.Length == 0 && !string.IsNullOrWhiteSpace(error.Code))
                builder.Append(error.Code.Trim());

            if (builder.Length == 0)
                builder.Append("Unspecified error");

            // The e-mail suffix is added before truncation, so a very long title or detail can cut
            // it off.
            var email = ResolveEmail(error.Source?.Pointer, batch);
            if (!string.IsNullOrWhiteSpace(email))
                builder.Append($" (email: {email})");

            return Truncate(builder.ToString());
        }

        /// <summary>
        /// Resolves a positional pointer such as "/data/2/attributes/email" to the e-mail address
        /// of the matching record in the submitted batch
        /// </summary>
        private static string ResolveEmail(string pointer, IList<KlaviyoSubscriptionProfileData> batch)
        {
            if (string.IsNullOrWhiteSpace(pointer) || batch == null || batch.Count == 0)
                return null;

            var match = PointerRegex.Match(pointer);
            if (!match.Success)
                return null;

            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                return null;

            // An index outside the submitted batch, such as 5 for a three-record batch, gives no
            // e-mail and does not throw.
            if (index < 0 || index >= batch.Count)
                return null;

            return batch[index]?.Attributes?.Email;
        }

        private static string Truncate(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= MaxDescriptionLength)
                return value;

            // The ellipsis is added after the cut, so a truncated result is 303 characters long.
            return value.Substring(0, MaxDescriptionLength) + "...";
        }
    }
}
