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
}
