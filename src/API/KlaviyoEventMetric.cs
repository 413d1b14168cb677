/*
 * Wraps an event's metric reference as data with a type and attributes. The constructors fill in
 * the type "metric" and an empty attributes object, so a caller only needs to set the attribute
 * fields.
 */
using System;
using Newtonsoft.Json;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API;

/// <summary>
/// https://developers.klaviyo.com/en/reference/create_event_action
/// </summary>
public class KlaviyoEventMetric
{
    public KlaviyoEventMetric()
    {
        Data = new KlaviyoEventMetricData();
    }

    [JsonProperty("data")]
    public KlaviyoEventMetricData Data { get; set; }
}

public class KlaviyoEventMetricData
{
    public KlaviyoEventMetricData()
    {
        Type = "metric";
        Attributes = new KlaviyoMerticAttributes();
    }
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("attributes")]
    public KlaviyoMerticAttributes Attributes { get; set; }
}
