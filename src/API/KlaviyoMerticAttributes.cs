/*
 * Carries one name, serialized under the lowercase JSON key "name".
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoMerticAttributes
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
