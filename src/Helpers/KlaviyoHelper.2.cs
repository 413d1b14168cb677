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
        public async Task OrderPlacedLogic(Order order)
        {
            if (order == null)
                return;

            //get settings
            var settings = await GetKlaviyoConnectorSettingsAsync(order.StoreId);

            if (!EnableConnector(settings))
                return;

            //if not to send event when order is placed and order was not paid with payment gateway 
            //order will have a status "pending" and the event will be sent when the order get paid
            if ((order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Paid) && !settings.SendPlacedOrderWhenOrderPlaced)
                return;

            if (EnableDebugLogging)
                await LogInformationAsync($"Klaviyo Connector - OrderPlacedLogic() called for order ID: {order.Id}");

            //klaviyo recommends sending the KPI event "Placed Order" server-side for the most accurate reporting
            var (placedOrder, orderedProductList) = await PlacedOrderAndOrderedProductsAsync(order, KlaviyoConnectorDefaults.TriggerKlaviyoEvent, KlaviyoConnectorDefaults.OrderPlacedKlaviyoKpi, settings);
            if (placedOrder != null)
            {
                var str = new StringBuilder();

                // send "Placed Order"
                var placedOrderSerialized = JsonConvert.SerializeObject(placedOrder, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                var postOrderPlacedString = await _httpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, placedOrderSerialized);
                if (EnableDebugLogging)
                    str.AppendLine($"Place Order -> Duration: " + postOrderPlacedString);

                if (EnableDebugLogging)
                    str.AppendLine("Ordered Product(s) =================================");

                // send Ordered Products - create an ordered product event for every product contained in the order
                foreach (var currentItem in orderedProductList)
                {
                    var currentAmount = JsonConvert.SerializeObject(currentItem, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    var postEventString = await _httpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, currentAmount);
                    if (EnableDebugLogging)
                        str.AppendLine($"{currentItem.Data.Attributes.Properties.ProductName}: Duration: " + postEventString);
                }

                if (EnableDebugLogging)
                    await LogInformationAsync($"{str}");
            }
        }

        public async Task OrderPaidLogic(Order order, bool orderPaid)
        {
            if (order == null)
                return;

            //get settings
            var settings = await GetKlaviyoConnectorSettingsAsync(order.StoreId);

            if (!EnableConnector(settings))
                return;

            //only a valid use case, if the setting "SendPlacedOrderWhenOrderPlaced" is diffrent to the OrderPaid value
            if (settings.SendPlacedOrderWhenOrderPlaced == orderPaid)
                return;

            if (EnableDebugLogging)
                await LogInformationAsync($"Klaviyo Connector - OrderPaidLogic() called for order ID: {order.Id}, OrderPaid = {orderPaid}");

            //klaviyo recommends sending the KPI event "Placed Order" server-side for the most accurate reporting
            var (placedOrder, orderedProductList) = await PlacedOrderAndOrderedProductsAsync(order, KlaviyoConnectorDefaults.TriggerKlaviyoEvent, KlaviyoConnectorDefaults.OrderPlacedKlaviyoKpi, settings);
            if (placedOrder != null)
            {
                var str = new StringBuilder();

                // send "Placed Order"
                var placedOrderSerialized = JsonConvert.SerializeObject(placedOrder, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                var postOrderPlacedString = await _httpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, placedOrderSerialized);
                if (EnableDebugLogging)
                    str.AppendLine($"Place Order -> Duration: " + postOrderPlacedString);

                if (EnableDebugLogging)
                    str.AppendLine("Ordered Product(s) =================================");

                // send Ordered Products - create an ordered product event for every product contained in the order
                foreach (var currentItem in orderedProductList)
                {
                    var currentAmount = JsonConvert.SerializeObject(currentItem, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                    var postEventString = await _httpClient.PostAsync(KlaviyoConnectorDefaults.Events, settings, currentAmount);
                    if (EnableDebugLogging)
                        str.AppendLine($"{currentItem.Data.Attributes.Properties.ProductName}: Duration: " + postEventString);
                }

                if (EnableDebugLogging)
                    await LogInformationAsync($"{str}");
            }
        }
    }
}
