/*
 * Models a subscription request in which data carries a type, attributes holding a custom source
 * and a collection of profiles, and a relationships block that points at one list by type and id.
 * Each profile has its own email and phone, plus a subscriptions.email.marketing.consent chain.
 * Every constructor creates its child objects, so a new KlaviyoSubscription serializes the full
 * tree with null leaves and an empty profile list. Callers fill it by walking the pre-built path
 * and adding profile entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.API
{
    public class KlaviyoSubscription
    {
        public KlaviyoSubscription()
        {
            Data = new KlaviyoSubscriptionData();
        }

        [JsonProperty("data")]
        public KlaviyoSubscriptionData Data { get; set; }
    }

    public class KlaviyoSubscriptionData
    {
        public KlaviyoSubscriptionData()
        {
            Attributes = new KlaviyoSubscriptionAttributes();
            Relationships = new KlaviyoSubscriptionRelationships();
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public KlaviyoSubscriptionAttributes Attributes { get; set; }

        [JsonProperty("relationships")]
        public KlaviyoSubscriptionRelationships Relationships { get; set; }
    }

    public class KlaviyoSubscriptionAttributes
    {
        public KlaviyoSubscriptionAttributes()
        {
            // Profiles is an object that wraps a data array rather than a bare array, matching the
            // nested JSON shape.
            Profiles = new KlaviyoSubscriptionProfile();
        }

        [JsonProperty("custom_source")]
        public string CustomSource { get; set; }

        [JsonProperty("profiles")]
        public KlaviyoSubscriptionProfile Profiles { get; set; }
    }

    public class KlaviyoSubscriptionProfile
    {
        public KlaviyoSubscriptionProfile()
        {
            // Starts empty, and each subscriber is added as its own entry; an empty list
            // serializes as [].
            Data = new List<KlaviyoSubscriptionProfileData>();
        }

        [JsonProperty("data")]
        public IList<KlaviyoSubscriptionProfileData> Data { get; set; }
    }

    /// <summary>
    /// One subscriber entry, whose Type the caller must set because the constructor leaves it null.
    /// </summary>
    public class KlaviyoSubscriptionProfileData
    {
        public KlaviyoSubscriptionProfileData()
        {
            Attributes = new KlaviyoSubscriptionProfileAttributes();
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attributes")]
        public KlaviyoSubscriptionProfileAttributes Attributes { get; set; }
    }

    public class KlaviyoSubscriptionProfileAttributes
    {
        public KlaviyoSubscriptionProfileAttributes()
        {
            Subscriptions = new KlaviyoSubscriptionProfileSubscriptions();
        }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }
        
        [JsonProperty("subscriptions")]
        public KlaviyoSubscriptionProfileSubscriptions Subscriptions { get; set; }
    }

    public class KlaviyoSubscriptionProfileMarketing
    {
        /// <summary>
        /// Consent is a free-form string, and no values are checked here.
        /// </summary>
        [JsonProperty("consent")]
        public string Consent { get; set; }
    }
    
    public class KlaviyoSubscriptionProfileSubscriptionType
    {
        public KlaviyoSubscriptionProfileSubscriptionType()
        {
            Marketing = new KlaviyoSubscriptionProfileMarketing();    
        }
        
        [JsonProperty("marketing")]
        public KlaviyoSubscriptionProfileMarketing Marketing { get; set; }
    }
    
    public class KlaviyoSubscriptionProfileSubscriptions
    {
        public KlaviyoSubscriptionProfileSubscriptions()
        {
            // Only an email subscription object is built, and the phone number has no matching
            // consent object here.
            Email = new KlaviyoSubscriptionProfileSubscriptionType();
        }
        
        [JsonProperty("email")]
        public KlaviyoSubscriptionProfileSubscriptionType Email { get; set; }
    }
    
    public class KlaviyoSubscriptionRelationships
    {
        public KlaviyoSubscriptionRelationships()
        {
            // Builds list.data so that only the target list's Type and Id need setting.
            List = new KlaviyoSubscriptionRelationshipsList();
        }
        
        [JsonProperty("list")]
        public KlaviyoSubscriptionRelationshipsList List { get; set; }
    }
    
    public class KlaviyoSubscriptionRelationshipsList
    {
        public KlaviyoSubscriptionRelationshipsList()
        {
            Data = new KlaviyoSubscriptionRelationshipsData();
        }
        
        [JsonProperty("data")]
        public KlaviyoSubscriptionRelationshipsData Data { get; set; }
    }
    
    /// <summary>
    /// Identifies the list the profiles are subscribed to, and both fields start null.
    /// </summary>
    public class KlaviyoSubscriptionRelationshipsData
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
