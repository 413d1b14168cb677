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
                string controllerKey = "ControllerName";
                if (!((string)GetUrlHelper().ActionContext.RouteData.Values[controllerKey]).Contains("ShoppingCart", StringComparison.InvariantCultureIgnoreCase))
                    return;
            }
            catch
            {
                return;
            }

            if (ab)
                await LogDebugAsync($"Cart item action for {shoppingCartItem.Id}");

            await ProcessCartEventAsync(shoppingCartItem, false);
        }

        public virtual async Task<IList<KlaviyoList>> GetListsAsync(int storeId)
        {
            KlaviyoConnectorSettings settings = await _settingService.LoadStoreSettingAsync<KlaviyoConnectorSettings>(storeId, clearCache: false);
            IList<KlaviyoList> klaviyoLists = await _apiHelper.GetListDataAsync(settings);
            return klaviyoLists;
        }
    }
}
