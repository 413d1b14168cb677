/*
 * Shows and saves the Klaviyo connector's admin settings, and runs bulk uploads of newsletter
 * subscriptions and orders. The GET Configure builds a ConfigureModel from settings loaded for the
 * active store scope, fills its dropdowns from enums and from lists fetched through
 * _klaviyoHelper, and marks which values a store overrides. The POST Configure writes the fields
 * back, clears the settings caches and then re-renders by calling the GET action. Each action
 * first checks the ManageSettings permission and reports its outcome through admin notifications,
 * and DisplayUploadResultAsync turns a bulk upload result into one notification.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using MelveVo.Plugin.Misc.KlaviyoConnector.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using System;
using System.Linq;
using System.Threading.Tasks;
using IStoreContext = Nop.Core.IStoreContext;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Controllers;

/// <summary>
/// Each public action returns AccessDeniedView before doing any work when the current user lacks
/// ManageSettings.
/// </summary>
public class KlaviyoConnectorSettingsController : BaseAdminController
{
    private readonly IKlaviyoHelper _klaviyoHelper;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IPermissionService _permissionService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreContext _storeContext;
    private readonly INopFileProvider _fileProvider;
    private readonly TestDataPlugin _licenseService;
    /// <summary>
    /// Read once from the injected settings when the controller is built, so saving a new value
    /// during the same request does not change logging in that request.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _logger;

    #region Ctor

    public KlaviyoConnectorSettingsController(
        IKlaviyoHelper klaviyoHelper,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IPermissionService permissionService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        INopFileProvider fileProvider,
        KlaviyoConnectorSettings pluginSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _klaviyoHelper = klaviyoHelper;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _permissionService = permissionService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _fileProvider = fileProvider;
        _licenseService = vsn;
        _showDebugInfo = pluginSettings.showDebugInfo;
        _logger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// These three wrappers forward to the notification service with HTML encoding on by default;
    /// pass encode false only for text that is meant to render as markup.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true)
    {
        _notificationService.ErrorNotification(message, encode);
    }

    private void SuccessNotification(string message, bool encode = true)
    {
        _notificationService.SuccessNotification(message, encode);
    }

    private void WarningNotification(string message, bool encode = true)
    {
        _notificationService.WarningNotification(message, encode);
    }

    /// <summary>
    /// Builds one message from localized templates looked up as resourcePrefix plus a fixed suffix,
    /// so subscriptions and orders share this code with different texts. For example, Found 10,
    /// Uploaded 8, Failed 2 and no errors or warnings gives the Result line formatted with 8 and
    /// 10, then the Failed line with 2, shown as a success.
    /// </summary>
    private async Task DisplayUploadResultAsync(
        KlaviyoBulkUploadResult uploadResult,
        string resourcePrefix = KlaviyoConnectorDefaults.UploadAllSubscriptions.ResourcePrefix)
    {
        // With nothing found, only the no-subscribers text is shown and none of the counts are
        // reported.
        if (uploadResult.Found == 0)
            WarningNotification(await _localizationService.GetResourceAsync(resourcePrefix + KlaviyoConnectorDefaults.UploadAllSubscriptions.NoSubscribers));
        else
        {
            var result = string.Format(
                await _localizationService.GetResourceAsync(resourcePrefix + KlaviyoConnectorDefaults.UploadAllSubscriptions.Result),
                uploadResult.Uploaded,
                uploadResult.Found);

            if (uploadResult.Failed > 0)
            {
                result = result + Environment.NewLine + string.Format(
                    await _localizationService.GetResourceAsync(resourcePrefix + KlaviyoConnectorDefaults.UploadAllSubscriptions.Failed),
                    uploadResult.Failed);
            }

            if (uploadResult.InvalidEmails > 0)
            {
                result = result + Environment.NewLine + string.Format(
                    await _localizationService.GetResourceAsync(resourcePrefix + KlaviyoConnectorDefaults.UploadAllSubscriptions.InvalidEmails),
                    uploadResult.InvalidEmails);
            }

            // Only one detail message is added: the first error if there is one, otherwise the
            // first warning.
            var resultMessage = uploadResult.Errors.FirstOrDefault() ?? uploadResult.Warnings.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(resultMessage))
                result = result + Environment.NewLine + resultMessage;

            // The pointer to the upload log is appended whenever any error or warning exists, even
            // if the detail line above was blank.
            if (uploadResult.Errors.Any() || uploadResult.Warnings.Any())
                result = result + Environment.NewLine + await _localizationService.GetResourceAsync(resourcePrefix + KlaviyoConnectorDefaults.UploadAllSubscriptions.UploadLog);

            // The level depends only on Errors, Warnings and Uploaded: any error wins, then any
            // warning or zero uploads gives a warning, and only otherwise a success.
            if (uploadResult.Errors.Any())
                ErrorNotification(result);
            else if (uploadResult.Warnings.Any() || uploadResult.Uploaded == 0)
                WarningNotification(result);
            else
                SuccessNotification(result);
        }
    }

    /// <summary>
    /// For "Configure" this yields "~/" followed by PluginLog.Folder and "Views/Configure.cshtml";
    /// the folder value is inserted as is, with no separator added.
    /// </summary>
    private string GetViewPath(string viewName)
        => "~/" + PluginLog.Folder + "Views/" + viewName + ".cshtml";

    /// <summary>
    /// Writes to the plugin log only when debug info was enabled at construction; otherwise the
    /// message is dropped.
    /// </summary>
    private async Task WriteLogMessageAsync(string message)
    {
        if (_showDebugInfo)
            await _logger.LogMessageAsync(message);
    }

    /// <summary>
    /// An empty or null message means there is nothing to report, so no notification is added.
    /// </summary>
    private async Task ShowMessageAboutLicenceAsync()
    {
        string messageForm = await _licenseService.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(messageForm))
            ErrorNotification(messageForm);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Renders the settings page; the POST action and the validation failure path both reuse this
    /// method to rebuild the model.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Configure()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        // Runs before any resource lookup below, so the texts this page and the notifications use
        // are in place.
        await InstallLocaleResources.UpdateAsync();

        // A scope of 0 means settings shared by all stores; a positive value is a single store's
        // id.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var klaviyoConnectorSettings = await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>(storeScope);

        var model = klaviyoConnectorSettings.ToSettingsModel<ConfigureModel>();
        model.ActiveStoreScopeConfiguration = storeScope;
        model.LicenseStatus = await _licenseService.GetLicenseStatusAsync();
        model.StoreUrl = await _licenseService.GetStoreUrlAsync();
        model.TrialPeriodEnd = _licenseService.GetTrialPeriodEnd();
        // Enum names are used as option values so the POST action can turn them back with
        // Enum.Parse; the text is the converted display form.
        foreach (ProductKey value in Enum.GetValues(typeof(ProductKey)))
        {
            model.AvailableProductKeys.Add(new SelectListItem { Text = CommonHelper.ConvertEnum(value.ToString()), Value = value.ToString(), Selected = (value == klaviyoConnectorSettings.ProductKey) });
        }
        foreach (RevenueAmount value in Enum.GetValues(typeof(RevenueAmount)))
        {
            model.AvailableRevenueAmounts.Add(new SelectListItem { Text = CommonHelper.ConvertEnum(value.ToString()), Value = value.ToString(), Selected = (value == klaviyoConnectorSettings.RevenueAmount) });
        }
        // The lists are fetched once and feed both the mapping dropdown and the upload target
        // dropdown.
        var lists = await _klaviyoHelper.GetListsAsync(storeScope);
        // The "None" entry is selected when the stored list id is the string "None", and lets the
        // mapping be turned off.
        model.KlaviyoLists.Add(new SelectListItem { Text = "None", Value = "None", Selected = "None" == model.MapNewsSubscriptionListId });
        foreach (KlaviyoList list in lists)
        {
            model.KlaviyoLists.Add(new SelectListItem { Text = list.Name, Value = list.Id, Selected = list.Id == model.MapNewsSubscriptionListId });
        }
        // This placeholder has an empty value and starts selected, so posting without choosing a
        // list sends an empty UploadTargetListId.
        var sItem = new SelectListItem()
        {
            Text = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadAllSubscriptions.SelectALIst"),
            Value = "",
            Selected = true
        };
        model.UploadTargetLists.Add(sItem);
        foreach (KlaviyoList list in lists)
        {
            model.UploadTargetLists.Add(new SelectListItem { Text = list.Name, Value = list.Id });
        }
        // The purchase filter is not a stored setting; it always starts at Any when the page
        // opens.
        foreach (SubscriberPurchaseFilter value in Enum.GetValues(typeof(SubscriberPurchaseFilter)))
        {
            model.AvailablePurchaseFilters.Add(new SelectListItem { Text = CommonHelper.ConvertEnum(value.ToString()), Value = value.ToString(), Selected = value == SubscriberPurchaseFilter.Any });
        }
        // Override flags only make sense for a single store; at scope 0 they stay at their default
        // values.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.Enabled, storeScope);
            model.PublicApiKey_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.PublicApiKey, storeScope);
            model.PrivateApiKey_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.PrivateApiKey, storeScope);
            model.ProductKey_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.ProductKey, storeScope);
            model.RevenueAmount_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.RevenueAmount, storeScope);
            model.MapNewsSubscriptionListId_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.MapNewsSubscriptionListId, storeScope);
            model.TrackStartedCheckoutOnCartPage_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.TrackStartedCheckoutOnCartPage, storeScope);
            model.SendPlacedOrderWhenOrderPlaced_OverrideForStore = await _settingService.SettingExistsAsync(klaviyoConnectorSettings, x => x.SendPlacedOrderWhenOrderPlaced, storeScope);
        }

        // Runs after the model is built, so a licence message is added even when everything else
        // loaded.
        await ShowMessageAboutLicenceAsync();

        return View(GetViewPath("Configure"), model);
    }

    /// <summary>
    /// Saves the posted settings for the active store scope and answers with the freshly built
    /// settings page.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Configure(ConfigureModel model, IFormCollection form)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        // An invalid post returns the GET page built from the stored settings, and nothing is
        // saved.
        if (!ModelState.IsValid)
            return await Configure();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var klaviyoConnectorSettings = await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>(storeScope);

        // The posted values are copied onto settings loaded for the same scope, so fields the
        // model does not carry keep their stored values.
        klaviyoConnectorSettings = model.ToSettings(klaviyoConnectorSettings);
        // Null or empty becomes an empty string; otherwise surrounding spaces are removed before
        // saving.
        klaviyoConnectorSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
        // An empty choice falls back to Sku; a name that matches no ProductKey member makes
        // Enum.Parse throw, which is not caught here.
        var productKey = ProductKey.Sku;
        if (!string.IsNullOrEmpty(model.ProductKey))
        {
            productKey = (ProductKey)Enum.Parse(typeof(ProductKey), model.ProductKey);
        }
        klaviyoConnectorSettings.ProductKey = productKey;

        // These two are saved through SaveSettingAsync with its default store id rather than the
        // active scope, so they are not overridable per store.
        await _settingService.SaveSettingAsync(klaviyoConnectorSettings, x => x.showDebugInfo, clearCache: false);
        await _settingService.SaveSettingAsync(klaviyoConnectorSettings, x => x.SerialNumber, clearCache: false);
        // In nopCommerce this saves the value for the scope when the override box is ticked or the
        // scope is 0, and otherwise removes the store-specific value so the shared one applies.
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.PublicApiKey, model.PublicApiKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.PrivateApiKey, model.PrivateApiKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.ProductKey, model.ProductKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.RevenueAmount, model.RevenueAmount_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.MapNewsSubscriptionListId, model.MapNewsSubscriptionListId_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.TrackStartedCheckoutOnCartPage, model.TrackStartedCheckoutOnCartPage_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(klaviyoConnectorSettings, x => x.SendPlacedOrderWhenOrderPlaced, model.SendPlacedOrderWhenOrderPlaced_OverrideForStore, storeScope, false);

        // Every save above passes clearCache false, so the caches are cleared once here after all
        // writes; without this the shop could keep serving the old values.
        await _settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Runs only after the new settings are saved and the caches cleared.
        await _licenseService.RefreshRegisterAsync();

        var message = await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.Saved");
        SuccessNotification(message);

        // Returns the view directly instead of redirecting, so the page reflects the saved values
        // and the success notification appears on it.
        return await Configure();
    }

    /// <summary>
    /// Empties the plugin log and goes back to the settings page.
    /// </summary>
    public async Task<IActionResult> ClearLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        _logger.ClearLogFile();
        return RedirectToAction(nameof(Configure), new { area = AreaNames.Admin });
    }

    public async Task<IActionResult> GetLogFile()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        // A null result means there is no log to send, so the user is sent back to the settings
        // page instead of receiving a file.
        var bytes = await _logger.ReadAllBytesAsync();
        if (bytes is not null)
            return File(bytes, "text/plain", _fileProvider.GetFileName(_logger.GetLogFilePath()));

        return RedirectToAction(nameof(Configure), new { area = AreaNames.Admin });
    }

    public async Task<IActionResult> ExtendTrial()
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        // On failure the debug text is logged only when debug info is on, and each reported error
        // becomes its own notification; a failure with no errors shows nothing.
        bool ok = await _licenseService.RenewTrialPeriodAsync();
        if (!ok)
        {
            await WriteLogMessageAsync(_licenseService.GetDebug());
            if (_licenseService.HasErrors())
            {
                foreach (string error in _licenseService.GetErrors())
                {
                    ErrorNotification(error);
                }
            }
        }
        else
        {
            // This text is fixed English rather than a localized resource.
            SuccessNotification("Your trial period has been extended");
        }

        return RedirectToAction(nameof(Configure), new { area = AreaNames.Admin });
    }

    [HttpPost]
    public async Task<IActionResult> UploadAllSubscriptions(ConfigureModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        try
        {
            // The date helper is resolved from the engine container here instead of being injected
            // in the constructor.
            var dateTimeHelper = EngineContext.Current.Resolve<IDateTimeHelper>();
            var timeZone = await dateTimeHelper.GetCurrentTimeZoneAsync();

            // Dates are entered in the user's time zone and converted to UTC before filtering.
            var createdFromUtc = model.UploadCreatedFrom.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadCreatedFrom.Value, timeZone) : null as DateTime?;
            // One day is added so the To date is inclusive: a To date of day N becomes midnight at
            // the start of day N+1 in UTC.
            var createdToUtc = model.UploadCreatedTo.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadCreatedTo.Value, timeZone).AddDays(1) : null as DateTime?;

            var lastActivityFromUtc = model.UploadLastActivityFrom.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadLastActivityFrom.Value, timeZone) : null as DateTime?;
            var lastActivityToUtc = model.UploadLastActivityTo.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadLastActivityTo.Value, timeZone).AddDays(1) : null as DateTime?;

            // Any is used when no filter was posted; an unknown name makes Enum.Parse throw, which
            // the catch below turns into an error notification.
            var purchaseFilter = SubscriberPurchaseFilter.Any;
            if (!string.IsNullOrEmpty(model.UploadPurchaseFilter))
            {
                purchaseFilter = (SubscriberPurchaseFilter)Enum.Parse(typeof(SubscriberPurchaseFilter), model.UploadPurchaseFilter);
            }

            // All filters and the chosen list id are passed as posted, including an empty list id
            // when the placeholder was left selected.
            var uploadResult = await _klaviyoHelper.BulkUploadSubscriptionsAsync(createdFromUtc, createdToUtc, model.UploadOnlyActiveCustomers, lastActivityFromUtc, lastActivityToUtc, purchaseFilter, model.UploadTargetListId);

            await DisplayUploadResultAsync(uploadResult, KlaviyoConnectorDefaults.UploadAllSubscriptions.ResourcePrefix);
        }
        catch (Exception ex)
        {
            // Any failure during conversion, parsing or upload is shown as its message, and the
            // action still redirects.
            ErrorNotification(ex.Message);
        }

        // Redirects to Configure, where the notifications queued above are shown on the next
        // request.
        return RedirectToAction(nameof(Configure), new { area = AreaNames.Admin });
    }

    [HttpPost]
    public async Task<IActionResult> UploadAllOrders(ConfigureModel model)
    {
        if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
            return AccessDeniedView();

        try
        {
            var dateTimeHelper = EngineContext.Current.Resolve<IDateTimeHelper>();
            var timeZone = await dateTimeHelper.GetCurrentTimeZoneAsync();
            var createdFromUtc = model.UploadOrdersCreatedFrom.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadOrdersCreatedFrom.Value, timeZone) : null as DateTime?;
            var createdToUtc = model.UploadOrdersCreatedTo.HasValue ? dateTimeHelper.ConvertToUtcTime(model.UploadOrdersCreatedTo.Value, timeZone).AddDays(1) : null as DateTime?;

            // Only the creation date range filters orders; an empty bound leaves that side open.
            var uploadResult = await _klaviyoHelper.BulkUploadOrdersAsync(createdFromUtc, createdToUtc);
            // When more orders are found than KlaviyoHelper.MaxOrdersPerBulkUpload, only a warning
            // with the limit and the found count is shown instead of the usual upload summary.
            if (uploadResult.Found > KlaviyoHelper.MaxOrdersPerBulkUpload)
            {
                WarningNotification(string.Format(await _localizationService.GetResourceAsync(KlaviyoConnectorDefaults.UploadAllOrders.Could), KlaviyoHelper.MaxOrdersPerBulkUpload, uploadResult.Found));
            }
            else
            {
                await DisplayUploadResultAsync(uploadResult, KlaviyoConnectorDefaults.UploadAllOrders.ResourcePrefix);
            }
        }
        catch (Exception ex)
        {
            ErrorNotification(ex.Message);
        }

        return RedirectToAction(nameof(Configure), new { area = AreaNames.Admin });
    }

    #endregion
}
