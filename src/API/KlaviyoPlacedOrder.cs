/*
 * Uses the same data, attributes and unique_id envelope as the ordered-product payload, but for a
 * placed order with order-level attributes. Each constructor creates its nested object, so a new
 * instance serializes with data and attributes present.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoPlacedOrder
    {
        public KlaviyoPlacedOrder()
        {
            Data = new KlaviyoPlacedOrderData();
        }

        [JsonProperty("data")]
        public KlaviyoPlacedOrderData Data { get; set; }
    }

    public class KlaviyoPlacedOrderData
    {
        public KlaviyoPlacedOrderData()
        {
            Attributes = new KlaviyoEventOrderAttributes();
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public KlaviyoEventOrderAttributes Attributes { get; set; }

        [JsonProperty("unique_id")]
        public string unique_id { get; set; }
    }
}
