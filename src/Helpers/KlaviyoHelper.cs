/*
 * Builds the data the storefront and sync code send to Klaviyo: it works out the plugin settings
 * for a store, checks that they can be used, normalizes phone numbers, escapes text for inline
 * scripts and JSON, and renders the identify script for a signed-in customer. The constructor
 * takes its services from dependency injection and copies one debug flag out of the settings it is
 * given. The small private helpers are used inside the class, and the public identify method reads
 * the current customer from the work context. Logging of rate-limit backoff goes to a separate
 * debug logger as a JSON event rather than to the nopCommerce log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using MelveVo.Plugin.Misc.KlaviyoConnector.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

/// <summary>
/// Represents the Klaviyo helper
/// </summary>
public partial class KlaviyoHelper : IKlaviyoHelper
{
    #region Fields

    private readonly ITaxService _taxService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderService _orderService;
    private readonly IStoreService _storeService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IDiscountService _discountService;
    private readonly IProductService _productService;
    private readonly ICategoryService _categoryService;
    private readonly IManufacturerService _manufacturerService;
    private readonly ICustomerService _customerService;
    private readonly IPictureService _pictureService;
    private readonly IUrlRecordService _urlRecordService;
    private readonly ISettingService _settingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IActionContextAccessor _actionContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly IUrlHelperFactory _urlHelperFactory;
    private readonly KlaviyoHttpClient _klaviyoHttpClient;
    private readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    private readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Set once in the constructor from the injected settings instance, so a later change to the
    /// stored settings does not update it for this object.
    /// </summary>
    private bool showDebugInfo;

    public const int MaxOrdersPerBulkUpload = 500;

    #endregion Fields

    #region Ctor

    public KlaviyoHelper(ITaxService taxService,
        IPriceCalculationService priceCalculationService,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        IStoreService storeService,
        IAddressService addressService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IDiscountService discountService,
        IProductService productService,
        ICategoryService categoryService,
        IManufacturerService manufacturerService,
        ICustomerService customerService,
        IPictureService pictureService,
        IUrlRecordService urlRecordService,
        ISettingService settingService,
        IShoppingCartService shoppingCartService,
        IActionContextAccessor actionContextAccessor,
        INopUrlHelper nopUrlHelper,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        IUrlHelperFactory urlHelperFactory,
        KlaviyoHttpClient klaviyoHttpClient,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        KlaviyoConnectorSettings pluginSettings,
        ZENDATRALogger zendatraLogger)
    {
        _taxService = taxService;
        _priceCalculationService = priceCalculationService;
        _genericAttributeService = genericAttributeService;
        _orderService = orderService;
        _storeService = storeService;
        _addressService = addressService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _discountService = discountService;
        _productService = productService;
        _categoryService = categoryService;
        _manufacturerService = manufacturerService;
        _customerService = customerService;
        _pictureService = pictureService;
        _urlRecordService = urlRecordService;
        _settingService = settingService;
        _shoppingCartService = shoppingCartService;
        _actionContextAccessor = actionContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _urlHelperFactory = urlHelperFactory;
        _klaviyoHttpClient = klaviyoHttpClient;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        showDebugInfo = pluginSettings.showDebugInfo;

        _zendatraLogger = zendatraLogger;
    }

    #endregion Ctor

    #region Utils

    private Task LogBurstLimitBackoffAsync(string message)
    {
        // The event type and both tags are fixed, so every backoff entry can be filtered the same
        // way, and only the message differs between calls.
        var payload = new
        {
            event_type = "burst_limit_backoff",
            tags = new object[]
            {
                "klaviyo_connector",
                "newsletter_sync"
            },
            message
        };

        // The payload is serialized and written synchronously, so the method hands back an already
        // completed task.
        _zendatraLogger.ScriptingDebugLogger.Debug(JsonConvert.SerializeObject(payload));
        return Task.CompletedTask;
    }

    private string BuildSkippedEmailValues(IList<string> skippedEmails)
    {
        // Blank or null entries appear as "[blank]" and the others are trimmed; at most the first
        // five addresses are shown.
        var preview = string.Join("; ", skippedEmails.Take(5).Select(email => string.IsNullOrWhiteSpace(email) ? "[blank]" : email.Trim()));

        // With exactly five or fewer, the preview is the whole list; for example, seven addresses
        // give the first five followed by "; +2 more".
        if (skippedEmails.Count <= 5)
            return preview;

        return $"{preview}; +{skippedEmails.Count - 5} more";
    }

    private async Task<KlaviyoConnectorSettings> GetPluginSettingsAsync(int storeId)
    {
        var allStoresScope = 0;
        // Scope 0 holds the all-stores values, which are the base that any store-level values are
        // layered onto.
        var settings = await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>(allStoresScope);

        if (storeId != allStoresScope)
        {
            var storeSettings = await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>(storeId);

            // The store's own values replace only these seven fields when that store opts in, so
            // PublicApiKey and every other setting still come from the all-stores scope.
            if (storeSettings.UseStoreEmailOrSmsActivityTrackingSettings)
            {
                settings.Enabled = storeSettings.Enabled;
                settings.PrivateApiKey = storeSettings.PrivateApiKey;
                settings.NewsLetterUsePrivateApi = storeSettings.NewsLetterUsePrivateApi;
                settings.NewsListId = storeSettings.NewsListId;
                settings.TrackAnalytics = storeSettings.TrackAnalytics;
                settings.TrackIdentifyAnalytics = storeSettings.TrackIdentifyAnalytics;
                settings.TrackUnsubscribes = storeSettings.TrackUnsubscribes;
            }
        }

        return settings;
    }

    private bool IsPluginConfigurationValid(KlaviyoConnectorSettings pluginSettings)
    {
        // Both the enabled flag and both API keys are required; a blank or whitespace key counts
        // as missing.
        if (!pluginSettings.Enabled)
            return false;

        if (string.IsNullOrWhiteSpace(pluginSettings.PublicApiKey) ||
            string.IsNullOrWhiteSpace(pluginSettings.PrivateApiKey))
            return false;

        return true;
    }

    /// <summary>
    /// Returns the number as "+" followed by 11 digits, or null if it cannot be brought into that
    /// shape.
    /// </summary>
    private string NormalizePhone(string phone, Country country)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;

        // Remove formatting characters.
        phone = phone.Replace(" ", "")
            .Replace("(", "")
            .Replace(")", "")
            .Replace("-", "")
            .Replace("+", "")
            .Trim();


        // Only attempt prefix logic for a 10-digit US number.
        if (phone.Length == 10 && country != null &&
            country.ThreeLetterIsoCode.Equals("USA", StringComparison.OrdinalIgnoreCase))
        {
            phone = "1" + phone; // Insert '1' at the start (before area code)
        }

        // Must be exactly 11 digits at this point (1 + 10)
        if (phone.Length != 11)
            return null;

        // All characters must be numeric
        if (!phone.All(char.IsDigit))
            return null;

        // The leading "+" removed earlier is always added back, so the output carries it whether
        // or not the input did.
        return "+" + phone;
    }


    protected virtual IUrlHelper GetUrlHelper()
    {
        // Depends on an action context being present for the current request.
        return _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
    }

    protected string GetHttpProtocol()
    {
        // Always reports https, whatever scheme the current request actually used.
        return Uri.UriSchemeHttps;
    }

    private string EscapeQuotes(string str)
    {
        // Null, empty and whitespace-only strings come back unchanged, without escaping.
        if (string.IsNullOrWhiteSpace(str))
            return str;

        return str.FixIllegalJavaScriptChars();
    }

    private static string ToJsonString(string value)
    {
        // Null becomes an empty string, and the result includes its surrounding double quotes,
        // with HTML-sensitive characters escaped so the text can sit inside a script block.
        return JsonConvert.ToString(value ?? "", '"', StringEscapeHandling.EscapeHtml);
    }

    public virtual async Task<string> IdentifyScriptAsync()
    {
        var script = new StringBuilder();
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Guests get an empty string, so the caller can add the result to the page without
        // checking it.
        if (!await _customerService.IsGuestAsync(customer))
        {
            var address = await _customerService.GetCustomerBillingAddressAsync(customer);

            // The billing address email is used when it is filled in; otherwise the account email
            // is used, and if both are blank no script is produced.
            var username = string.IsNullOrWhiteSpace(address?.Email) ? customer.Email : address.Email;

            if (!string.IsNullOrWhiteSpace(username))
            {
                // Each value is escaped and placed inside a double-quoted JavaScript string. A
                // name falls back to the customer's own field when there is no billing address or
                // when that address has no name.
                script.AppendLine(
                    "<script type=\"text/javascript\">" +
                          $"klaviyo.identify({{\"$email\":\"{EscapeQuotes(username)}\",\"$first_name\": \"{EscapeQuotes(address?.FirstName ?? customer.FirstName)}\", \"$last_name\": \"{EscapeQuotes(address?.LastName ?? customer.LastName)}\" }});" +
                    "</script>");

            }
        }

        return script.ToString();
    }



    #endregion Utils
}
