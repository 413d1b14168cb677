/*
 * Maps integer keys to fixed strings through a single switch, grouped by use: JSON and script
 * escapes, storefront route values, script lines, subscription job names and log prefixes.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector;

/// <summary>
/// Represents the plugin's string table
/// </summary>
public static class a
{
    /// <summary>
    /// Each key gives one string, and some keys share one: 62127 or 61781 gives profile, and 63616
    /// and 60739 both give OnePageCheckout. 60591 is a regular expression matching a comma and
    /// whitespace before } or ], with that bracket captured as group 1, which 62589's $1 refers to.
    /// Any key not listed throws ArgumentOutOfRangeException naming k.
    /// </summary>
    public static string aes(string s, int k) => k switch
    {
        //JavaScript and JSON text
        61138 => "\"",
        58760 => "\\\"",
        58627 => "\\",
        58482 => "\\'",
        63576 => "'",
        60591 => @",\s*([}\]])",
        62589 => "$1",

        //route values, controllers and actions of the storefront pages
        61503 => "controller",
        62707 => "action",
        61626 => "productid",
        58450 => "Product",
        57924 => "ProductDetails",
        58328 => "Checkout",
        62632 => "Index",
        63616 => "OnePageCheckout",
        59927 => "Confirm",
        60739 => "OnePageCheckout",
        61721 => "QuickCheckout",
        59193 => "ShoppingCart",
        60882 => "Cart",
        58645 => "{0}checkout",

        //script lines
        62494 => KlaviyoConnectorDefaults.KlaviyoScript,
        61324 => "%PUBLIC_API_KEY%",
        57847 => "<script type=\"text/javascript\">",
        57844 => "try {",
        60515 => "} catch (e) { console.log(e); }",
        63091 => "</script>",

        //subscription jobs
        58758 => "profile-subscription-bulk-create-job",
        59197 => "profile-subscription-bulk-create-jobs/",
        63650 => "profile-subscription-bulk-delete-job",
        60500 => "profile-subscription-bulk-delete-jobs/",
        62127 or 61781 => "profile",
        58108 or 60717 => "list",
        61890 => "SUBSCRIBED",
        58035 => "UNSUBSCRIBED",
        59469 or 63701 => "None",

        //log prefixes
        61032 => "Klaviyo subscribe: ",
        61384 => "Klaviyo unsubscribe: ",
        62450 or 58118 => "Response: ",

        _ => throw new ArgumentOutOfRangeException(nameof(k))
    };
}
