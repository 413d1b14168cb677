/*
 * Forwards a cart item removal to the add-to-cart logging routine, but only for real shopping cart
 * items removed during a request routed to a shopping-cart controller; wishlist items and other
 * callers are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
        public virtual async Task ProcessRemoveFromCartAsync(ShoppingCartItem shoppingCartItem)
        {
            if (shoppingCartItem == null)
                return;

            if (shoppingCartItem.ShoppingCartType != ShoppingCartType.ShoppingCart)
                return;

            try
            {
                // A null or non-string controller value or a missing action context throws, and
                // the catch treats that as not a cart request.
                if (!((string)GetUrlHelper().ActionContext.RouteData.Values["controller"]).Contains("ShoppingCart", StringComparison.InvariantCultureIgnoreCase))
                    return;
            }
            catch
            {
                return;
            }

            if (showDebugInfo)
                await LogMessageAsync($"Cart item action for {shoppingCartItem.Id}");

            // Reuses the add-to-cart routine for the removal, passing false as its second
            // argument.
            await LogAddToCartAsync(shoppingCartItem, false);
        }
    }
}
