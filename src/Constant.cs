/*
 * Fixed strings: the lists endpoint path relative to the API base, JSON:API member names such as
 * data, attributes and links.next, and a User-Agent value.
 */
namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    /// <summary>
    /// Names of Klaviyo's JSON:API documents and requests
    /// </summary>
    public static class Constant
    {
        public const string KlaviyoListsUrl = "lists/";
        public const string Data = "data";
        public const string JsonId = "id";
        public const string Attributes = "attributes";
        public const string Name = "name";
        public const string Links = "links";
        public const string Next = "next";
        public const string UserAgent = "nopCommerce-KlaviyoConnector/1.0";
    }
}
