using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    /// <summary>
    /// Represents plugin settings
    /// </summary>
    public class KlaviyoConnectorSettings : ISettings
    {
        public KlaviyoConnectorSettings()
        {
            TrackStartedCheckoutOnCartPage = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether plugin is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the public API key
        /// </summary>
        public string PublicApiKey { get; set; }

        /// <summary>
        /// Gets or sets the private API key
        /// </summary>
        public string PrivateApiKey { get; set; }

        /// <summary>
        /// Gets or sets the product key
        /// </summary>
        public Domain.ProductKey ProductKey { get; set; }

        /// <summary>
        /// Gets or sets the revenue amount
        /// </summary>
        public Domain.RevenueAmount RevenueAmount { get; set; }


        /// <summary>
        /// Gets or sets a value indicating list that customers are subscribed to by default
        /// </summary>
        public string MapNewsSubscriptionListId { get; set; }



        /// <summary>
        /// Gets or sets a value indicating whether send all orders to Klaviyo and send placed order
        /// </summary>
        public bool SendPlacedOrderWhenOrderPlaced { get; set; }


        /// <summary>
        /// Gets or sets track started checkout on cart page or checkout process
        /// </summary>
        public bool TrackStartedCheckoutOnCartPage { get; set; }

        /// <summary>
        /// Serial
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// showDebugInfo
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the store uses its own e-mail or SMS activity tracking settings
        /// </summary>
        public bool UseStoreEmailOrSmsActivityTrackingSettings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether newsletter subscriptions use the private API
        /// </summary>
        public bool NewsLetterUsePrivateApi { get; set; }

        /// <summary>
        /// Gets or sets the newsletter list identifier
        /// </summary>
        public string NewsListId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to track analytics
        /// </summary>
        public bool TrackAnalytics { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to track identify analytics
        /// </summary>
        public bool TrackIdentifyAnalytics { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to track unsubscribes
        /// </summary>
        public bool TrackUnsubscribes { get; set; }
    }
}
