/*
 * Registers the connector with nopCommerce as a misc and widget plugin: it supplies the
 * configuration page URL and renders one view component in a single public widget zone. Installing
 * adds locale resources, saves default settings and puts the plugin into the active widget list,
 * while uninstalling removes the locales, settings and widget entry. Install and uninstall resolve
 * the setting service and widget settings through EngineContext at call time, so only the web
 * helper comes through the constructor.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.Components;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    /// <summary>
    /// Represents method for the plugin
    /// </summary>
    public class KlaviyoConnectorPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        #region Properties
        private readonly IWebHelper _webHelper;
        #endregion

        #region Ctor
        public KlaviyoConnectorPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;

        }


        #endregion

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        /// <returns></returns>
        public override string GetConfigurationPageUrl()
        {
            // Store location comes first, so the folder path and the action name are appended to
            // the store root to form the configure address.
            return _webHelper.GetStoreLocation() + PluginLog.Folder + "Configure";
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns></returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // Only one zone is returned, so the widget renders just before the closing body tag of
            // public pages.
            return Task.FromResult<IList<string>>(new List<string> { Nop.Web.Framework.Infrastructure.PublicWidgetZones.BodyEndHtmlTagBefore });
        }


        /// <summary>
        /// Gets a name of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component name</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            // The zone is only null-checked; every non-null zone name gets the same view
            // component.
            if (widgetZone == null)
                throw new ArgumentNullException(nameof(widgetZone));


            return typeof(KlaviyoConnectorViewComponent);
        }

        /// <summary>
        /// Hides the plugin from the admin widget list; install activates it as a widget itself.
        /// </summary>
        public bool HideInWidgetList
        {
            get { return true; }
        }


        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {


            // Install locales
            await InstallLocaleResources.InstallAsync();

            // Save settings
            var settingService = EngineContext.Current.Resolve<Nop.Services.Configuration.ISettingService>();
            // Plugin starts disabled until configured; unset properties keep the constructor
            // defaults, so TrackStartedCheckoutOnCartPage is saved as true.
            var settings = new KlaviyoConnectorSettings
            {
                Enabled = false,
                ProductKey = Domain.ProductKey.Id,
                RevenueAmount = Domain.RevenueAmount.OrderTotal,
                SerialNumber = "",
                showDebugInfo = false
            };
            await settingService.SaveSettingAsync(settings);

            //add plugin to widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The Contains check stops a duplicate system name on reinstall, and widget settings
            // are saved only when the list changed.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }

            // The base install runs last, after locales and settings are in place.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            // Resolved here rather than injected, like the install path.
            var settingService = EngineContext.Current.Resolve<Nop.Services.Configuration.ISettingService>();

            //locales
            await InstallLocaleResources.UnInstallAsync($"{typeof(KlaviyoConnectorPlugin).Namespace}.");

            //settings
            await settingService.DeleteSettingAsync<KlaviyoConnectorSettings>();

            //widget
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Mirrors install: the widget settings are saved only if the name was actually present
            // and removed.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }
            // The base uninstall runs after all plugin data has been removed.
            await base.UninstallAsync();
        }
        #endregion
    }
}
