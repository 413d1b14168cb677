/*
 * Carries the plugin's admin settings page in both directions: values shown to the administrator
 * and values posted back. Most settings are paired with a _OverrideForStore flag that works with
 * ActiveStoreScopeConfiguration to scope that setting to one store. Each dropdown value has a
 * matching SelectListItem list that supplies its choices. The bulk upload section holds only
 * filter criteria for choosing which customers and orders to send.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Models;

/// <summary>
/// Represents the KlaviyoConnector plugin model
/// </summary>
public record ConfigureModel : BaseNopModel, ISettingsModel
{
    #region Ctor

    /// <summary>
    /// Each option list starts empty, so the lists are never null after construction, but a new
    /// model offers no choices until the caller fills them.
    /// </summary>
    public ConfigureModel()
    {
        AvailableProductKeys = new List<SelectListItem>();
        AvailableRevenueAmounts = new List<SelectListItem>();
        KlaviyoLists = new List<SelectListItem>();
        AvailablePurchaseFilters = new List<SelectListItem>();
        UploadTargetLists = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Identifies the store scope being edited; every _OverrideForStore flag below is read relative
    /// to this scope.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Marks whether Enabled is kept for the selected store rather than taken from the shared
    /// value; the other _OverrideForStore flags follow the same pattern for their own setting.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.PublicApiKey")]
    public string PublicApiKey { get; set; }
    public bool PublicApiKey_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.PrivateApiKey")]
    public string PrivateApiKey { get; set; }
    public bool PrivateApiKey_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.ProductKey")]
    public string ProductKey { get; set; }
    public bool ProductKey_OverrideForStore { get; set; }
    /// <summary>
    /// Supplies the choices for ProductKey; the posted value is whatever item the administrator
    /// selected.
    /// </summary>
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.RevenueAmount")]
    public string RevenueAmount { get; set; }
    public bool RevenueAmount_OverrideForStore { get; set; }
    /// <summary>
    /// Supplies the choices for RevenueAmount.
    /// </summary>
    public IList<SelectListItem> AvailableRevenueAmounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.MapNewsSubscriptionListId")]
    public string MapNewsSubscriptionListId { get; set; }
    public bool MapNewsSubscriptionListId_OverrideForStore { get; set; }
    /// <summary>
    /// Supplies the choices for MapNewsSubscriptionListId, so the mapped identifier is one of these
    /// list values.
    /// </summary>
    public IList<SelectListItem> KlaviyoLists { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.TrackStartedCheckoutOnCartPage")]
    public bool TrackStartedCheckoutOnCartPage { get; set; }
    public bool TrackStartedCheckoutOnCartPage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.SendPlacedOrderWhenOrderPlaced")]
    public bool SendPlacedOrderWhenOrderPlaced { get; set; }
    public bool SendPlacedOrderWhenOrderPlaced_OverrideForStore { get; set; }

    /// <summary>
    /// Unlike the settings above, this one has no store override flag.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /* License data */
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// Has no store override flag, unlike the settings above.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Kept as text rather than a date.
    /// </summary>
    public string TrialPeriodEnd { get; set; }
    #endregion

    #region Bulk upload data

    /// <summary>
    /// The DateNullable hint selects the editor template; null leaves this bound of the customer
    /// creation range unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadCreatedFrom"), UIHint("DateNullable")]
    public DateTime? UploadCreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadCreatedTo"), UIHint("DateNullable")]
    public DateTime? UploadCreatedTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadOnlyActiveCustomers")]
    public bool UploadOnlyActiveCustomers {  get; set; }

    /// <summary>
    /// Together with UploadLastActivityTo, this forms a second optional date range, applied to last
    /// activity instead of creation.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadLastActivityDateFrom"), UIHint("DateNullable")]
    public DateTime? UploadLastActivityFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadLastActivityDateTo"), UIHint("DateNullable")]
    public DateTime? UploadLastActivityTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadPurchaseFilter")]
    public string UploadPurchaseFilter {  get; set; }

    /// <summary>
    /// Supplies the choices for UploadPurchaseFilter.
    /// </summary>
    public IList<SelectListItem> AvailablePurchaseFilters { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadTargetListId")]
    public string UploadTargetListId {  get; set; }
    /// <summary>
    /// Supplies the choices for UploadTargetListId.
    /// </summary>
    public IList<SelectListItem> UploadTargetLists { get; set; }

    /// <summary>
    /// This order date range is separate from the customer date ranges above, so each can be set on
    /// its own.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadAllOrders.CreatedFrom"), UIHint("DateNullable")]
    public DateTime? UploadOrdersCreatedFrom {  get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.KlaviyoConnector.Settings.UploadAllOrders.CreatedTo"), UIHint("DateNullable")]
    public DateTime? UploadOrdersCreatedTo { get; set; }
    #endregion
}
