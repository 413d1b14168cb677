using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using System;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
        /// <summary>
        /// Sends the order-level event and then one event per ordered product, once the store's
        /// settings are loaded and valid; when the order is not yet paid and
        /// SendPlacedOrderWhenOrderPlaced is off, it returns without sending anything.
        /// </summary>
        public async Task OrderPlacedLogic(Order order)
        {
            if (order == null)
                return;

            //get settings
            var settings = await GetConfigurationAsync(order.StoreId);

            if (!IsPluginConfigurationValid(settings))
                return;

            //if not to send event when order is placed and order was not paid with payment gateway 
            //order will have a status "pending" and the event will be sent when the order get paid
            if ((order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Paid) && !settings.SendPlacedOrderWhenOrderPlaced)
                return;

            if (showDebugInfo)
                await LogMessageAsync($"Klaviyo Connector - OrderPlacedLogic() called for order ID: {order.Id}");

            //klaviyo recommends sending the KPI event "Placed Order" server-side for the most accurate reporting
            var (placedOrder, orderedProductList) = await GetKlaviyoOrdersAsync(order, settings, KlaviyoConnectorDefaults.PlacedOrderMetric, KlaviyoConnectorDefaults.OrderedProductMetric);
            // When no order event is built, the product events are not sent either, since the loop
            // sits inside this branch.
            if (placedOrder != null)
            {
                // Collects the debug lines so they are written as a single log entry after all
                // posts finish, not one entry per request.
                var str = new StringBuilder();

                // send "Placed Order"
                var placedOrderSerialized = JsonConvert.SerializeObject(placedOrder, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // The string returned by the post is only used as the reported duration in the
                // debug output.
                var postOrderPlacedString = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, placedOrderSerialized);
                if (showDebugInfo)
                    str.AppendLine($"Place Order -> Duration: " + postOrderPlacedString);

                if (showDebugInfo)
                    str.AppendLine("Ordered Product(s) =================================");

                // send Ordered Products - create an ordered product event for every product contained in the order
                foreach (var currentItem in orderedProductList)
                {
                    var orderedProductSerialized = JsonConvert.SerializeObject(currentItem, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    var postEventString = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, orderedProductSerialized);
                    if (showDebugInfo)
                        str.AppendLine($"{currentItem.Data.Attributes.Properties.ProductName}: Duration: " + postEventString);
                }

                if (showDebugInfo)
                    await LogMessageAsync($"{str}");
            }
        }

        /// <summary>
        /// Sends the same events as OrderPlacedLogic, but only for the call whose orderPaid flag
        /// differs from the store's SendPlacedOrderWhenOrderPlaced setting.
        /// </summary>
        public async Task ProcessPlacedOrderAsync(Order order, bool orderPaid)
        {
            if (order == null)
                return;

            //get settings
            var settings = await GetConfigurationAsync(order.StoreId);

            if (!IsPluginConfigurationValid(settings))
                return;

            //only a valid use case, if the setting "SendPlacedOrderWhenOrderPlaced" is diffrent to the OrderPaid value
            if (settings.SendPlacedOrderWhenOrderPlaced == orderPaid)
                return;

            if (showDebugInfo)
                await LogMessageAsync($"Klaviyo Connector - OrderPaidLogic() called for order ID: {order.Id}, OrderPaid = {orderPaid}");

            //klaviyo recommends sending the KPI event "Placed Order" server-side for the most accurate reporting
            var (placedOrder, orderedProductList) = await GetKlaviyoOrdersAsync(order, settings, KlaviyoConnectorDefaults.PlacedOrderMetric, KlaviyoConnectorDefaults.OrderedProductMetric);
            // As in OrderPlacedLogic, a null order event also skips every product event.
            if (placedOrder != null)
            {
                var str = new StringBuilder();

                // send "Placed Order"
                var placedOrderSerialized = JsonConvert.SerializeObject(placedOrder, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                var postOrderPlacedString = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, placedOrderSerialized);
                if (showDebugInfo)
                    str.AppendLine($"Place Order -> Duration: " + postOrderPlacedString);

                if (showDebugInfo)
                    str.AppendLine("Ordered Product(s) =================================");

                // send Ordered Products - create an ordered product event for every product contained in the order
                foreach (var currentItem in orderedProductList)
                {
                    var orderedProductSerialized = JsonConvert.SerializeObject(currentItem, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    var postEventString = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, orderedProductSerialized);
                    if (showDebugInfo)
                        str.AppendLine($"{currentItem.Data.Attributes.Properties.ProductName}: Duration: " + postEventString);
                }

                if (showDebugInfo)
                    await LogMessageAsync($"{str}");
            }
        }

        /// <summary>
        /// Sends one cancellation event for the order and no per-product events, after the same
        /// null and configuration checks as the other methods.
        /// </summary>
        public async Task ProcessCanceledOrderAsync(Order order)
        {
            if (order == null)
                return;

            //get settings
            var settings = await GetConfigurationAsync(order.StoreId);

            if (!IsPluginConfigurationValid(settings))
                return;

            if (showDebugInfo)
                await LogMessageAsync($"Klaviyo Connector - ProcessCanceledOrderAsync() called for order ID: {order.Id}");

            // The metric name is given as a literal here, and the product list built alongside the
            // order event is discarded.
            var (canceledOrder, _) = await GetKlaviyoOrdersAsync(order, settings, "Cancelled Order", KlaviyoConnectorDefaults.OrderedProductMetric);
            if (canceledOrder != null)
            {
                // send "Cancelled Order"
                var canceledOrderSerialized = JsonConvert.SerializeObject(canceledOrder, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                // The returned string is logged at once as the duration, since only one request is
                // made here.
                var postCanceledOrderString = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, canceledOrderSerialized);
                if (showDebugInfo)
                    await LogMessageAsync($"Cancelled Order -> Duration: " + postCanceledOrderString);
            }
        }
    }
}
