/*
 * Holds customer fields keyed with a leading dollar sign ("$email", "$first_name", "$last_name"),
 * unlike the snake_case keys in the payload classes.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoOrderedProductCustomerProperties
    {
        [JsonProperty("$email")]
        public string Email { get; set; }

        [JsonProperty("$first_name")]
        public string FirstName { get; set; }

        [JsonProperty("$last_name")]
        public string LastName { get; set; }
    }
}
