using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Seo;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    /// <summary>
    /// Plugin operations for storefront scripts, order, cart and newsletter events, list lookup and
    /// bulk uploads. All members are asynchronous. Script methods return markup as a string.
    /// ProcessPlacedOrderAsync takes the paid state separately from the order. Every bulk upload
    /// argument is optional: the dates and targetListId default to null, onlyActiveCustomers to
    /// false, and purchaseFilter to Any. The date arguments end in Utc, so callers should pass UTC
    /// times. GetListsAsync is scoped by storeId, while the bulk uploads take no store argument.
    /// </summary>
    public interface IKlaviyoHelper
    {
        /// <summary>
        /// Creates identify script
        /// </summary>
        /// <returns>String of script</returns>
        Task<string> IdentifyScriptAsync();

        /// <summary>
        /// Creates viewed product script
        /// </summary>
        /// <returns>String of script</returns>
        Task<string> GetViewedProductScriptAsync(int productId);

        /// <summary>
        /// Creates checkout started script
        /// </summary>
        /// <returns>String of script</returns>
        Task<string> GetCheckoutStartedScriptAsync();
        
        /// <summary>
        /// Process placed order
        /// </summary>
        /// <param name="order">Order</param>
        /// <param name="orderPaid">Order was paid</param>
        Task ProcessPlacedOrderAsync(Order order, bool orderPaid);
        
        /// <summary>
        /// Process canceled order
        /// </summary>
        /// <param name="order">Order</param>
        Task ProcessCanceledOrderAsync(Order order);
        
        /// <summary>
        /// Process subscription
        /// </summary>
        /// <param name="subscription">Subscription</param>
        Task ProcessSubscriptionAsync(NewsLetterSubscription subscription);
        
        /// <summary>
        /// Process unsubscription
        /// </summary>
        /// <param name="subscription">Subscription</param>
        Task ProcessUnSubscriptionAsync(NewsLetterSubscription subscription);

        /// <summary>
        /// Process adding product to cart
        /// </summary>
        /// <param name="shoppingCartItem">ShoppingCartItem</param>
        Task ProcessAddToCartAsync(ShoppingCartItem shoppingCartItem);
        
        /// <summary>
        /// Process removing product from cart
        /// </summary>
        /// <param name="shoppingCartItem">ShoppingCartItem</param>
        Task ProcessRemoveFromCartAsync(ShoppingCartItem shoppingCartItem);
        
        /// <summary>
        /// Gets a subscriber lists
        /// </summary>
        Task<IList<KlaviyoList>> GetListsAsync(int storeId);
        
        /// <summary>
        /// Upload subscribed unsubscribed customers.
        /// </summary>
        Task<KlaviyoBulkUploadResult> BulkUploadSubscriptionsAsync(
            DateTime? createdFromUtc = null,
            DateTime? createdToUtc = null,
            bool onlyActiveCustomers = false,
            DateTime? lastActivityFromUtc = null,
            DateTime? lastActivityToUtc = null,
            SubscriberPurchaseFilter purchaseFilter = SubscriberPurchaseFilter.Any,
            string targetListId = null
            );

        /// <summary>
        /// Upload orders to klaviyo.
        /// </summary>
        /// <param name="createdFromUtc">Order created from.</param>
        /// <param name="createdToUtc">Order created to.</param>
        Task<KlaviyoBulkUploadResult> BulkUploadOrdersAsync(DateTime? createdFromUtc = null,
            DateTime? createdToUtc = null);
    }
}
