/*
 * Holds the properties of one ordered product. The event id and value use dollar-prefixed keys,
 * while the other properties carry no attribute and serialize under their C# names, such as
 * ProductID and SKU.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoOrderedProductProperties
    {
        public KlaviyoOrderedProductProperties()
        {
            // Categories starts empty so names can be appended without a null check.
            Categories = new List<string>();
        }

        [JsonProperty("$event_id")]
        public string EventId { get; set; }
        
        [JsonProperty("$value")]
        public double Value { get; set; }

        public string OrderId { get; set; }
        public string ProductID { get; set; }
        public string SKU { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public string ProductURL { get; set; }
        public string ImageURL { get; set; }
        public List<string> Categories { get; set; }
        public string ProductBrand { get; set; }
    }
}
