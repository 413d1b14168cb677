/*
 * Shapes for deserializing an API error body: a list under errors, where each entry has a numeric
 * status, code, title, detail and a source whose pointer locates the offending field.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API;

public class KlaviyoErrorResponse
{
    /// <summary>
    /// Stays null if the body has no errors key, because no constructor creates the list.
    /// </summary>
    [JsonProperty("errors")]
    public IList<KlaviyoError> Errors { get; set; }
}

public class KlaviyoError
{
    [JsonProperty("status")]
    public int Status { get; set; }
    [JsonProperty("code")]
    public string Code { get; set; }
    [JsonProperty("title")]
    public string Title { get; set; }
    [JsonProperty("detail")]
    public string Detail { get; set; }
    [JsonProperty("source")]
    public KlaviyoErrorSource Source { get; set; }
}

public class KlaviyoErrorSource
{
    [JsonProperty("pointer")]
    public string Pointer { get; set; }
}
