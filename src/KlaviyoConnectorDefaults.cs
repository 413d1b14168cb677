/*
 * Gathers the connector's constants: the API base URL, the script template, endpoint and metric
 * names, and resource-key pieces for the bulk uploads.
 */
namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    public static class KlaviyoConnectorDefaults
    {
        /// <summary>
        /// Read on every access, so KLAVIYO_API_URL takes effect when set and the public base is
        /// used otherwise; the trailing slash lets Events append directly.
        /// </summary>
        public static string ApiUrl => Environment.GetEnvironmentVariable("KLAVIYO_API_URL") ?? "https://a.klaviyo.com/api/";
        /// <summary>
        /// %PUBLIC_API_KEY% is a placeholder token inside the script URL.
        /// </summary>
        public const string KlaviyoScript = "<script async src=\"https://static.klaviyo.com/onsite/js/klaviyo.js?company_id=%PUBLIC_API_KEY%\"></script>";
        public const string Events = "events/";
        public const string PlacedOrderMetric = "Placed Order";
        public const string OrderedProductMetric = "Ordered Product";

        public static class UploadAllSubscriptions
        {
            public const string ResourcePrefix = "Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadAllSubscriptions.";
            /// <summary>
            /// These are suffixes meant to follow ResourcePrefix, unlike Could, which already
            /// includes its prefix.
            /// </summary>
            public const string NoSubscribers = "NoSubscribers";
            public const string Result = "Result";
            public const string Failed = "Failed";
            public const string InvalidEmails = "InvalidEmails";
            public const string UploadLog = "UploadLog";
        }

        public static class UploadAllOrders
        {
            public const string ResourcePrefix = "Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadAllOrders.";
            public const string Could = ResourcePrefix + "Could";
        }
    }
}
