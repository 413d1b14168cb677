/*
 * Models a profile payload as nested data, type and attributes objects, with Newtonsoft mapping
 * each property to a snake_case key. The constructors chain down, so a new KlaviyoProfile already
 * holds Data, Attributes and an empty Location. A property left unset is still written, as null,
 * under default serializer settings.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoProfile
    {
        public KlaviyoProfile()
        {
            Data = new KlaviyoProfileData();
        }

        [JsonProperty("data")]
        public KlaviyoProfileData Data { get; set; }
    }

    public class KlaviyoProfileData
    {
        public KlaviyoProfileData()
        {
            Attributes = new KlaviyoProfileAttributes();
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public KlaviyoProfileAttributes Attributes { get; set; }
    }

    public class KlaviyoProfileAttributes
    {
        public KlaviyoProfileAttributes()
        {
            // Location is created up front so address fields can be set through
            // Attributes.Location directly.
            Location = new KlaviyoProfileLocation();
        }

        [JsonProperty("email")]
        public string Email { get; set; }
        
        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }
        
        [JsonProperty("external_id")]
        public string ExternalId { get; set; }
        
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        
        /// <summary>
        /// Company is sent under the key "organization", not "company".
        /// </summary>
        [JsonProperty("organization")]
        public string Company { get; set; }

        [JsonProperty("location")]
        public KlaviyoProfileLocation Location { get; set; }
    }

    /// <summary>
    /// All address fields are plain strings, and nothing here validates or formats zip, region or
    /// country.
    /// </summary>
    public class KlaviyoProfileLocation
    {
        [JsonProperty("address1")] 
        public string Address1 { get; set; }
        
        [JsonProperty("address2")] 
        public string Address2 { get; set; }
        
        [JsonProperty("city")] 
        public string City { get; set; }
        
        [JsonProperty("zip")] 
        public string Zip { get; set; }
        
        [JsonProperty("region")] 
        public string Region { get; set; }
        
        [JsonProperty("country")] 
        public string Country { get; set; }
    }
}
