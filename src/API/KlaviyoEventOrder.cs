/*
 * Models the attributes of an order event: properties, time, value, metric and profile. It is
 * built the same way as the add-to-cart attributes, with every child object and list created by
 * the constructors. The property class carries the order id, categories, item names, brands and
 * the item rows for the whole order.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoEventOrderAttributes
    {
        public KlaviyoEventOrderAttributes()
        {
            Properties = new KlaviyoEventOrderProperties();
            Metric = new KlaviyoEventMetric();
            Profile = new KlaviyoProfile();
        }

        [JsonProperty("properties")]
        public KlaviyoEventOrderProperties Properties { get; set; }

        /// <summary>
        /// Example: 2021-08-11T16:31:18.1950739Z
        /// </summary>
        [JsonProperty("time")]
        public string Time { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("metric")]
        public KlaviyoEventMetric Metric { get; set; }

        [JsonProperty("profile")]
        public KlaviyoProfile Profile { get; set; }
    }


    public class KlaviyoEventOrderProperties
    {
        public KlaviyoEventOrderProperties()
        {
            Categories = new List<string>();
            ItemNames = new List<string>();
            Brands = new List<string>();
            Items = new List<KlaviyoItem>();
        }

        /// <summary>
        /// These properties have no JsonProperty attribute, so their JSON names come from the
        /// serializer settings in use. Under Newtonsoft defaults those are the C# names unchanged.
        /// </summary>
        public string OrderId { get; set; }
        public List<string> Categories { get; set; }
        //The name of all items in the KlaviyoOrderPlaced Event
        public List<string> ItemNames { get; set; }
        public List<string> Brands { get; set; }
        public List<KlaviyoItem> Items { get; set; }
    }


}
