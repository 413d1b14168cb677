/*
 * Builds the JSON envelope for an ordered-product payload, where a wrapper holds a data object
 * whose type, attributes and unique_id map to lowercase keys. The constructors create Data and
 * Attributes, so callers can set nested fields without null checks.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoOrderedProduct
    {
        public KlaviyoOrderedProduct()
        {
            Data = new KlaviyoOrderedProductData();
        }

        [JsonProperty("data")]
        public KlaviyoOrderedProductData Data { get; set; }
    }

    public class KlaviyoOrderedProductData
    {
        public KlaviyoOrderedProductData()
        {
            Attributes = new KlaviyoEventOrderedProductAttributes();    
        }
        
        [JsonProperty("type")]
        public string type { get; set; }
        
        [JsonProperty("attributes")]
        public KlaviyoEventOrderedProductAttributes Attributes { get; set; }
        
        [JsonProperty("unique_id")]
        public string unique_id { get; set; }
    }
}
