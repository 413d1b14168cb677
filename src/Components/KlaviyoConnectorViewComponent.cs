/*
 * Renders the storefront tracking script for a widget zone. InvokeAsync returns empty content
 * unless the plugin is enabled with both API keys and a zone is given. It then asks the license
 * service for a status, and an expired status gets only a console message. Otherwise it stores the
 * route's controller and action in fields for IsCurrentControllerAndAction to compare and builds
 * one script: fixed opening lines with the public key, the helper's identify script, then either
 * the checkout-started script or, on a matching product route, the viewed-product script, and
 * finally fixed closing lines.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Plugins;
using Nop.Web.Framework.Components;
using System.Text;
using Nop.Services.Logging;
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Components
{
    [ViewComponent(Name = "KlaviyoConnector")]
    public class KlaviyoConnectorViewComponent : NopViewComponent 
    {
        private readonly IKlaviyoHelper _klaviyoHelper;
        private readonly IWebHelper _webHelper;
        private readonly KlaviyoConnectorSettings _settings;
        private readonly ILogger _logger;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Read once from settings in the constructor, so a later change to the setting is seen
        /// only by instances created after it.
        /// </summary>
        private bool _showDebugInfo;

        /// <summary>
        /// InvokeAsync sets these from route data before IsCurrentControllerAndAction reads them.
        /// They must be non-null by then, or the Equals calls throw.
        /// </summary>
        private string _actionName, _controllerName;

        public KlaviyoConnectorViewComponent(
            IKlaviyoHelper klaviyoHelper,
            IWebHelper webHelper,
            KlaviyoConnectorSettings pluginSettings, 
            ILogger logger,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger 
        )
        {
            _klaviyoHelper = klaviyoHelper;
            _webHelper = webHelper;
            _settings = pluginSettings;
            _logger = logger;
            _testDataPlugin = vsn;
            _showDebugInfo = _settings.showDebugInfo ;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// An empty or whitespace controllerName matches any controller, but the action must always
        /// match. The comparison ignores case, so a current action "Edit" matches a call with ("",
        /// "edit").
        /// </summary>
        private bool IsCurrentControllerAndAction(string controllerName, string actionName)
        {
            return ((string.IsNullOrWhiteSpace(controllerName))
                            || _controllerName
                                .Equals(controllerName, StringComparison.InvariantCultureIgnoreCase)
                          )
                          && _actionName
                            .Equals(actionName, StringComparison.InvariantCultureIgnoreCase);
         
        }

        private async Task Log(string message)
        {
            if (!_showDebugInfo)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }


        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            
            
            // Returns empty content rather than an error when the plugin is disabled or either key
            // is blank, so the page still renders, just without tracking.
            if (!_settings.Enabled || string.IsNullOrWhiteSpace(_settings.PublicApiKey) || string.IsNullOrWhiteSpace(_settings.PrivateApiKey))
                return Content("");        
            
            
            if(string.IsNullOrWhiteSpace(widgetZone))
                return Content("");

            LicenseStatus licenceStatus;
            
            try
            {
                licenceStatus = await _testDataPlugin.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                // The logging call has its own guard, so a failing logger cannot turn a failed
                // license lookup into a page error. In both cases no script is rendered.
                try
                {
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch { }
                return Content("");
            }           
            
            if (licenceStatus == LicenseStatus.Expired || licenceStatus == LicenseStatus.TrialExpired)
            {
                // Expired and trial-expired licenses get only this console message and no tracking
                // script.
                var msg=await _testDataPlugin.GetMessageAboutLicenceAsync();
                return new HtmlContentViewComponentResult(new HtmlString($"<script> console.log('{msg}');</script>"));
            }

            var routeData = ViewContext.RouteData;

            // If a route value is not a string, the cast throws and the component renders nothing.
            try
            {
                _controllerName = (string)routeData.Values[a.aes("", 61503)];
                _actionName = (string)routeData.Values[a.aes("", 62707)];
            }
            catch
            {
                return Content("");
            }


            if (string.IsNullOrEmpty(_controllerName) || string.IsNullOrEmpty(_actionName))
                return Content("");

            await Log($"Controller : {_controllerName}. Action : {_actionName}");

            var result = new StringBuilder();

            // The opening line has a placeholder that is replaced with the public key; only the
            // public key is inserted here.
            result.AppendLine(
              a.aes("", 62494).Replace(a.aes("", 61324), _settings.PublicApiKey)
            );
            result.AppendLine(await _klaviyoHelper.IdentifyScriptAsync());
            result.AppendLine(a.aes("", 57847));
            result.AppendLine(a.aes("", 57844));
                  

            

            // Built with string.Format from the store's base location; it feeds the URL prefix
            // test below.
            var storeLocation = string.Format(a.aes("", 58645), _webHelper.GetStoreLocation());

            // Checkout-started tracking takes priority. The product branch is tried only when none
            // of these routes match and the page URL, without its query string, does not start
            // with storeLocation. One of the route pairs counts only when
            // TrackStartedCheckoutOnCartPage is on.
            if (IsCurrentControllerAndAction(a.aes("", 58328), a.aes("", 62632))
              || (_settings.TrackStartedCheckoutOnCartPage && IsCurrentControllerAndAction(a.aes("", 59193), a.aes("", 60882)))
              || IsCurrentControllerAndAction(a.aes("", 58328), a.aes("", 63616))
              || IsCurrentControllerAndAction(a.aes("", 58328), a.aes("", 59927))
              || IsCurrentControllerAndAction( a.aes("", 60739),  a.aes("", 60739))
              || IsCurrentControllerAndAction( a.aes("", 60739),  a.aes("", 62632))
              || IsCurrentControllerAndAction( a.aes("", 61721),  a.aes("", 61721))              
              // Fallback just in case those checks fail above
              || _webHelper.GetThisPageUrl(false).StartsWith(storeLocation, StringComparison.InvariantCultureIgnoreCase))
            {
                result.AppendLine(await _klaviyoHelper.GetCheckoutStartedScriptAsync());
            }
            else if
            (
                IsCurrentControllerAndAction(a.aes("", 58450), a.aes("", 57924))
            )
            {
                // If the route value is missing or is not a boxed int, the cast throws, productId
                // stays 0 and no viewed-product script is added.
                var productId = 0;
                try
                {
                    productId = (int)routeData.Values[a.aes("", 61626)];
                }
                catch { }

                if (productId > 0)
                {
                    result.AppendLine(await _klaviyoHelper.GetViewedProductScriptAsync(productId));
                }
            }

            // Closing lines are appended on every path that reaches this point, matching the
            // opening lines above.
            result.AppendLine(a.aes("", 60515));

            result.AppendLine(a.aes("", 63091));

            var script = result.ToString();

            

            await Log($"Script : {script}");

            if (string.IsNullOrEmpty(script))
                return Content("");


            return new HtmlContentViewComponentResult(new HtmlString(script));            

        }



    }
}
