/*
 * Models the attributes of an event for one product of an order. It has the same shape as the
 * order event: properties, time, value, metric and profile. Its properties carry the order id
 * together with one product's id, SKU, name, quantity, links, categories and brand.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.KlaviyoConnector.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoEventOrderedProductAttributes
    {
        public KlaviyoEventOrderedProductAttributes()
        {
            Properties = new KlaviyoEventOrderedProductProperties();
            Metric = new KlaviyoEventMetric();
            Profile = new KlaviyoProfile();
        }

        [JsonProperty("properties")]
        public KlaviyoEventOrderedProductProperties Properties { get; set; }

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

    public class KlaviyoEventOrderedProductProperties
    {
        public KlaviyoEventOrderedProductProperties()
        {
            // Only Categories is created here; the string fields start as null and Quantity as 0
            // until they are set.
            Categories = new List<string>();
        }

        /// <summary>
        /// Apart from the two URL fields, these have no JsonProperty attribute, so their JSON names
        /// follow the serializer settings.
        /// </summary>
        public string OrderId { get; set; }
        public string ProductID { get; set; }
        public string SKU { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }

        [JsonProperty("ProductURL")]
        public string ProductURL { get; set; }

        [JsonProperty("ImageURL")]
        public string ImageURL { get; set; }

        public List<string> Categories { get; set; }
        /// <summary>
        /// Brand is a single string here, while the order properties collect brands in a list.
        /// </summary>
        public string ProductBrand { get; set; }
    }
}
