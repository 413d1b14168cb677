/*
 * Models the JSON body of an add-to-cart event request. KlaviyoAddToCart holds data, data holds
 * attributes, and the attributes hold the event properties, time, value, metric and profile. Each
 * constructor creates its child objects and lists, so a new root can be filled in down to its
 * leaves without null checks. It is then serialized with Newtonsoft.Json under the JsonProperty
 * names.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API;

/// <summary>
/// https://developers.klaviyo.com/en/reference/create_event
/// </summary>
public class KlaviyoAddToCart
{
    public KlaviyoAddToCart()
    {
        Data = new KlaviyoAddToCartData();
    }

    [JsonProperty("data")]
    public KlaviyoAddToCartData Data { get; set; }
}

public class KlaviyoAddToCartData
{
    public KlaviyoAddToCartData()
    {
        Attributes = new KlaviyoAddToCartAttributes();
    }

    /// <summary>
    /// No default is given here, unlike the metric type, so the caller must set it before sending.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("attributes")]
    public KlaviyoAddToCartAttributes Attributes { get; set; }
}

public class KlaviyoAddToCartAttributes
{
    public KlaviyoAddToCartAttributes()
    {
        Properties = new KlaviyoAddToCartProperties();
        Metric = new KlaviyoEventMetric();
        Profile = new KlaviyoProfile();
    }

    [JsonProperty("properties")]
    public KlaviyoAddToCartProperties Properties { get; set; }

    /// <summary>
    /// Example: 2021-08-11T16:31:18.1950739Z
    /// </summary>
    [JsonProperty("time")]
    public string Time { get; set; }

    /// <summary>
    /// This is a double, while AddedItemPrice is a decimal, so copying a price here needs an
    /// explicit conversion and can lose decimal precision.
    /// </summary>
    [JsonProperty("value")]
    public double Value { get; set; }

    [JsonProperty("metric")]
    public KlaviyoEventMetric Metric { get; set; }

    [JsonProperty("profile")]
    public KlaviyoProfile Profile { get; set; }
}


public class KlaviyoAddToCartProperties
{
    public KlaviyoAddToCartProperties()
    {
        // The lists start empty rather than null, so they serialize as [] when nothing is added.
        Categories = new List<string>();
        ItemNames = new List<string>();
        Items = new List<KlaviyoItem>();
    }

    [JsonProperty("AddedItemProductName")]
    public string AddedItemProductName { get; set; }

    [JsonProperty("AddedItemProductID")]
    public string AddedItemProductID { get; set; }

    [JsonProperty("AddedItemSKU")]
    public string AddedItemSKU { get; set; }

    /// <summary>
    /// The JSON name differs from the C# name: this property is written as AddedItemCategories.
    /// </summary>
    [JsonProperty("AddedItemCategories")]
    public List<string> Categories { get; set; }

    [JsonProperty("AddedItemImageURL")]
    public string AddedItemImageURL { get; set; }

    [JsonProperty("AddedItemURL")]
    public string AddedItemURL { get; set; }

    [JsonProperty("AddedItemPrice")]
    public decimal AddedItemPrice { get; set; }

    [JsonProperty("AddedItemQuantity")]
    public int AddedItemQuantity { get; set; }

    //The name of all items in the KlaviyoAddToCart Event
    [JsonProperty("ItemNames")]
    public List<string> ItemNames { get; set; }

    [JsonProperty("CheckoutURL")]
    public string CheckoutURL { get; set; }

    /// <summary>
    /// Holds the full cart contents as item rows, next to the flat fields for the single added item
    /// above.
    /// </summary>
    [JsonProperty("Items")]
    public List<KlaviyoItem> Items { get; set; }
 
}
