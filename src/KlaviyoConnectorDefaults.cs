namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    public static class KlaviyoConnectorDefaults
    {
        public const string UrlTrack = "https://a.klaviyo.com/api/";
        public const string KlaviyoScript = "<script async src=\"https://static.klaviyo.com/onsite/js/klaviyo.js?company_id=%PUBLIC_API_KEY%\"></script>";
    }
}
