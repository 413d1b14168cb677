/*
 * Sends completed orders from a date range to Klaviyo as placed-order events, each followed by one
 * event per ordered product, and forwards shopping cart additions to add-to-cart logging. The bulk
 * upload loads a single page of completed orders capped at MaxOrdersPerBulkUpload and uploads
 * nothing if the total match count is larger. Orders are grouped by store so each store's plugin
 * settings are loaded and validated once. Events are built by GetKlaviyoOrdersAsync and posted one
 * at a time through the HTTP client. Counts and capped message lists accumulate in one
 * KlaviyoBulkUploadResult, which LogResult records before every return.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using MelveVo.Plugin.Misc.KlaviyoConnector.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Vendors;
using Nop.Services.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Nop.Services.Catalog;
using Nop.Core.Domain.Catalog;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    /// <summary>
    /// Klaviyo helper
    /// </summary>
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
        #region Methods

        /// <summary>
        /// Bulk upload historical orders to Klaviyo as "Placed Order" events, followed by their ordered products.
        /// Intended for one-off / on-demand backfill operations.
        /// </summary>
        public virtual async Task<KlaviyoBulkUploadResult> BulkUploadOrdersAsync(
            DateTime? createdFromUtc = null,
            DateTime? createdToUtc = null)
        {
            // Collects Found, Uploaded, Failed and InvalidEmails counts plus the warning and error
            // messages across all stores for the whole run.
            var uploadResult = new KlaviyoBulkUploadResult();

            if (showDebugInfo)
                await LogMessageAsync($"BulkUploadOrders started, createdFromUtc: {createdFromUtc}, createdToUtc: {createdToUtc}");

            // Only Complete orders are requested, and only page 0 sized to the limit, so at most
            // MaxOrdersPerBulkUpload orders are loaded while TotalCount still reports every match
            // in the range.
            var orders = await _orderService.SearchOrdersAsync(
                createdFromUtc: createdFromUtc,
                createdToUtc: createdToUtc,
                osIds: new List<int> { (int)OrderStatus.Complete },
                pageIndex: 0,
                pageSize: MaxOrdersPerBulkUpload);

            // This is all-or-nothing: with a limit of 500 and 730 matches, Found becomes 730, one
            // warning is added and no order is sent, so the caller must narrow the dates.
            if (orders.TotalCount > MaxOrdersPerBulkUpload)
            {
                if (showDebugInfo)
                    await LogMessageAsync($"Found {orders.TotalCount} orders, which exceeds the limit of {MaxOrdersPerBulkUpload}. Adjust date range filters and re-run.");

                uploadResult.Found = orders.TotalCount;
                uploadResult.Warnings.Add(
                    $"{orders.TotalCount} orders found, which exceeds the limit of {MaxOrdersPerBulkUpload}. " +
                    "Adjust date range filters and re-run.");

                await LogResult(uploadResult, "Orders found:", "Orders without email or phone skipped:");

                return uploadResult;
            }

            // An empty range returns early with a warning, so the per-store loop never runs on an
            // empty page.
            if (!orders.Any())
            {
                if (showDebugInfo)
                    await LogMessageAsync("No orders found for the provided date range.");

                uploadResult.Warnings.Add("No orders found for the provided date range.");
                await LogResult(uploadResult, "Orders found:", "Orders without email or phone skipped:");
                return uploadResult;
            }

            // Found is the number of orders actually loaded, which here cannot exceed the limit.
            uploadResult.Found = orders.Count;

            foreach (var storeOrders in orders.GroupBy(o => o.StoreId))
            {
                var storeId = storeOrders.Key;

                // Settings are per store, so one store with the plugin disabled or without keys
                // skips only its own orders while other stores still upload.
                var pluginSettings = await GetConfigurationAsync(storeId);
                if (!IsPluginConfigurationValid(pluginSettings))
                {
                    if (showDebugInfo)
                        await LogMessageAsync($"Bulk upload for store {storeId} skipped. Plugin disabled or misconfigured.");

                    // A disabled plugin is reported first; an enabled one that still fails
                    // validation is reported as missing keys.
                    var reason = !pluginSettings.Enabled ? "disabled" : "misconfigured (missing public/private key)";

                    uploadResult.Warnings.Add(
                        $"Store {storeId}: {storeOrders.Count()} orders in range skipped. Plugin {reason}.");
     
                    continue;
                }

                foreach (var order in storeOrders)
                {
                    var (placedOrder, orderedProducts) = await GetKlaviyoOrdersAsync(
                        order: order,
                        pluginSettings: pluginSettings,
                        orderMetric: KlaviyoConnectorDefaults.PlacedOrderMetric,
                        orderedProductMetric: KlaviyoConnectorDefaults.OrderedProductMetric);

                    // A null placed-order event is counted as an invalid email and the order is
                    // skipped without any request being sent.
                    if (placedOrder == null)
                    {
                        uploadResult.InvalidEmails++;

                        // The cap of 20 applies to the whole Warnings list, including store-level
                        // warnings added earlier, so later skipped orders are counted but not
                        // described.
                        if (uploadResult.Warnings.Count < 20)
                            uploadResult.Warnings.Add($"Store {storeId} Order {order.Id}: Invalid/empty email. Skipped.");

                        continue;
                    }

                    // NullValueHandling.Ignore leaves unset properties out of the JSON body
                    // instead of sending them as null.
                    var eventJson = JsonConvert.SerializeObject(placedOrder, Formatting.Indented,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    var result = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, pluginSettings, eventJson);

                    if (showDebugInfo)
                        await LogMessageAsync($"Bulk upload for store {storeId} order {order.Id} response: {result}");

                    // Failed counts only orders whose placed-order request was rejected;
                    // product-level failures below do not change it.
                    if (KlaviyoErrorParser.IsError(result))
                    {
                        uploadResult.Failed++;

                        // Errors is capped at 20 entries, and placed-order and product errors
                        // share that cap.
                        if (uploadResult.Errors.Count < 20)
                            uploadResult.Errors.Add(
                                $"Store {storeId} Order {order.Id}: {KlaviyoErrorParser.Describe(result)}");
                    }
                    else
                    {
                        // Ordered-product events are sent only after the order's placed-order
                        // event was accepted, so a rejected order produces no product events.
                        uploadResult.Uploaded++;

                        foreach (var orderedProduct in orderedProducts)
                        {
                            var orderedProductJson = JsonConvert.SerializeObject(orderedProduct, Formatting.Indented,
                                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                            result = await _klaviyoHttpClient.PostAsync(KlaviyoConnectorDefaults.Events, pluginSettings, orderedProductJson);

                            if (KlaviyoErrorParser.IsError(result))
                            {
                                // A rejected product event adds a message naming the product but
                                // leaves Uploaded and Failed unchanged, so an order can count as
                                // uploaded with some products missing.
                                if (uploadResult.Errors.Count < 20)
                                    uploadResult.Errors.Add(
                                        $"Store {storeId} Order {order.Id}: {orderedProduct.Data.Attributes.Properties.ProductName} {KlaviyoErrorParser.Describe(result)}");
                            }
                        }
                    }
                }
            }

            if (showDebugInfo)
                await LogMessageAsync($"BulkUploadOrders summary: uploaded={uploadResult.Uploaded} failed={uploadResult.Failed} invalidEmails={uploadResult.InvalidEmails}");

            // The summary is logged on this path as on both early returns, so every run leaves a
            // result entry.
            await LogResult(uploadResult, "Orders found:", "Orders without email or phone skipped:");

            return uploadResult;
        }

        /// <summary>
        /// Processes the addition of an item to the shopping cart and passes it on for "Added to Cart" logging.
        /// </summary>
        /// <remarks>The method does nothing if the specified item is null or is not a shopping cart item.</remarks>
        /// <param name="shoppingCartItem">Shopping cart item (can be null if not related to shopping carts).</param>
        /// <returns>Task.</returns>
        public virtual async Task ProcessAddToCartAsync(ShoppingCartItem shoppingCartItem)
        {
            if (shoppingCartItem == null)
                return;

            // Items of any other cart type, such as wishlist entries, are ignored here and never
            // logged as added to cart.
            if (shoppingCartItem.ShoppingCartType != ShoppingCartType.ShoppingCart)
                return;

            if (showDebugInfo)
                await LogMessageAsync($"ProcessAddToCart called shoppingCartItemId={shoppingCartItem.Id}");

            await LogAddToCartAsync(shoppingCartItem, true);
        }

        #endregion
    }
}
