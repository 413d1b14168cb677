/*
 * Builds the Klaviyo tracking snippets for a shopper starting checkout and for viewing a product
 * page. Each method reads the current customer and store, looks up products, category, picture and
 * price data through the injected services, and joins the JSON payload together by hand. The
 * result is a line of JavaScript that pushes a 'track' event onto the _learnq queue. The store's
 * configured ProductKey decides the ProductID value in both events. An empty string comes back
 * when there is nothing to track.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;
using System.Globalization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

public partial class KlaviyoHelper : IKlaviyoHelper
{
    #region Method

    /// <summary>
    /// Returns an empty string when no cart line has a product that exists and is not
    /// call-for-price; otherwise returns one 'Checkout Started' event that lists every such line.
    /// </summary>
    public virtual async Task<string> GetCheckoutStartedScriptAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var productKey = (await GetConfigurationAsync(store.Id)).ProductKey;
        var cart = await _shoppingCartService.GetShoppingCartAsync(
            customer,
            ShoppingCartType.ShoppingCart, store.Id);
        var storeLocation = _webHelper.GetStoreLocation();

        // Running total of the tax-adjusted line subtotals, which becomes the event's $value.
        var orderTotal = 0m;
        var items = new List<string>();
        var itemNames = new List<string>();
        var itemCategories = new List<string>();
        var script = "";
        var imageUrl = string.Empty;

        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            // Missing products and call-for-price products are skipped entirely, so they add
            // nothing to the total, names, categories or items.
            if (product != null && !product.CallForPrice)
            {
                // Only the product's first category mapping is used; with no mapping, id 0 is
                // looked up, and a null result leaves category null.
                var category = (await _categoryService.GetCategoryByIdAsync((await _categoryService
                    .GetProductCategoriesByProductIdAsync(product.Id)).FirstOrDefault()?.CategoryId ?? 0))?.Name;
                var productUrl = GetUrlHelper().RouteUrl(nameof(Product), new { SeName = await _urlRecordService.GetSeNameAsync(product) },
                        GetHttpProtocol());
                var picture = (await _pictureService.GetPicturesByProductIdAsync(product.Id, 1)).FirstOrDefault();
                // A product without pictures still gets an image URL, from the default picture at
                // full size.
                if (picture != null)
                    imageUrl = (await _pictureService.GetPictureUrlAsync(picture, targetSize: 0, showDefaultPicture: true, storeLocation)).Url;
                else
                {
                    imageUrl = await _pictureService.GetDefaultPictureUrlAsync(0, storeLocation: storeLocation);
                }

                // The discounted unit price is passed through the tax service so ItemPrice follows
                // the same tax display as RowTotal.
                var shoppingCartUnitPriceWithDiscount = (await _taxService
                        .GetProductPriceAsync(product, (await _shoppingCartService
                            .GetUnitPriceAsync(sci, true))
                            .unitPrice)).price;

                var sliSubTotal = (await _shoppingCartService.GetSubTotalAsync(sci, true)).subTotal;

                var subTotal = (await _taxService
                    .GetProductPriceAsync(product,
                        sliSubTotal)).price;

                orderTotal += subTotal;

                // An empty Sku falls back to the numeric product id written without quotes, while
                // a real Sku goes through ToJsonString.
                items.Add("{\"ProductID\":" + ToJsonString(product.GetProductId(productKey))
                    + ",\"SKU\":"
                    + (string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : ToJsonString(product.Sku))
                    + ",\"ProductName\":"
                    + ToJsonString(product.Name)
                    + ",\"Quantity\":"
                    + sci.Quantity.ToString()
                    + ",\"ItemPrice\":"
                    + shoppingCartUnitPriceWithDiscount.ToString(CultureInfo.InvariantCulture)
                    + ",\"RowTotal\":"
                    + subTotal.ToString(CultureInfo.InvariantCulture)
                    + ",\"ProductURL\":"
                    + ToJsonString(productUrl)
                    + ",\"ImageURL\":"
                    + ToJsonString(imageUrl)
                    + ",\"Categories\":"
                    + ToJsonString(category) + "}");

                itemNames.Add(ToJsonString(product.Name));

                itemCategories.Add(ToJsonString(category));
            }
        }

        // Checked before building the cart id, so cart.Max never runs here on an empty cart.
        if (!items.Any())
            return script;

        // The newest update time is taken over every cart line, skipped lines included, so any
        // cart change produces a new event id.
        var updatedAtMax = cart.Max(sci => sci.UpdatedOnUtc);
        // Marking the value as UTC makes DateTimeOffset use a zero offset instead of treating it
        // as local time. Without this, the Unix seconds would shift by the server's offset.
        updatedAtMax = DateTime.SpecifyKind(updatedAtMax, DateTimeKind.Utc);
        // For customer 42 and a latest update of T Unix seconds, this gives "42-T", so repeated
        // calls on an unchanged cart send the same $event_id.
        var cartId = customer.Id.ToString() + "-" + new DateTimeOffset(updatedAtMax).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        script = "var _learnq = _learnq || []; _learnq.push(['track', 'Checkout Started', " +
               "{" +
               "\"$event_id\": " + ToJsonString(cartId) + ","
               + "\"$value\":" + orderTotal.ToString(CultureInfo.InvariantCulture)
               + ",\"ItemNames\": ["
               + string.Join(",", itemNames) + "]"
               + ",\"CheckoutURL\":"
               + ToJsonString(GetUrlHelper().RouteUrl("ShoppingCart", new { }, GetHttpProtocol())) + ",\"Categories\":["
               + string.Join(",", itemCategories)
               + "],\"Items\":["
               + string.Join(",", items)
               + "]}]);";

        return script;
    }

    /// <summary>
    /// Returns an empty string for an unknown product id; otherwise returns one 'Viewed Product'
    /// event for that product.
    /// </summary>
    public virtual async Task<string> GetViewedProductScriptAsync(int productId)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        var product = await _productService.GetProductByIdAsync(productId);
        if (product is null)
        {
            return "";
        }

        var category = (await _categoryService.GetCategoryByIdAsync((await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).FirstOrDefault()?.CategoryId ?? 0))?.Name;

        // Here the URL comes from the generic route helper, while the checkout method uses the MVC
        // route helper.
        var productUrl = await _nopUrlHelper.RouteGenericUrlAsync<Product>(new { SeName = await _urlRecordService.GetSeNameAsync(product) }, GetHttpProtocol());

        var storeLocation = _webHelper.GetStoreLocation();
        var picture = (await _pictureService.GetPicturesByProductIdAsync(product.Id, 1)).FirstOrDefault();
        var imageUrl = "";
        if (picture != null)
            imageUrl = (await _pictureService.GetPictureUrlAsync(picture, storeLocation: storeLocation)).Url;
        else
            imageUrl = await _pictureService
                .GetDefaultPictureUrlAsync(storeLocation: storeLocation);

        // Final price for a quantity of one, with the true flag passed through to the price
        // calculation.
        var (_, minPossiblePrice, _, _) = await _priceCalculationService.GetFinalPriceAsync(product, customer, store, decimal.Zero, true, 1);

        if (product.HasTierPrices)
        {
            // Asking for the largest possible quantity gives the price of the deepest tier, and
            // the lower of the two prices is kept.
            var (_, lowestPrice, _, _) = await _priceCalculationService.GetFinalPriceAsync(product, customer, store, decimal.Zero, true, int.MaxValue);

            minPossiblePrice = Math.Min(minPossiblePrice, lowestPrice);
        }

        // Tax adjustment is applied first and rounding second, and only to the displayed Price.
        var (discountedPrice, _) = await _taxService.GetProductPriceAsync(product, minPossiblePrice);
        // CompareAtPrice uses the product's raw Price, with no tax adjustment, discount or
        // rounding.
        var priceBefore = product.Price;
        discountedPrice = await _priceCalculationService.RoundPriceAsync(discountedPrice);

        // As with category, only the first manufacturer mapping counts, and a missing one becomes
        // an empty Brand.
        var manufacturer = (await _manufacturerService.GetManufacturerByIdAsync((await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id)).FirstOrDefault()?.ManufacturerId ?? 0))?.Name;

        var script = "var _learnq = _learnq || [];_learnq.push(['track', 'Viewed Product', " +
            "{" +
            "\"ProductName\": " + ToJsonString(product.Name) + ","
            + "\"ProductID\": " + ToJsonString(product.GetProductId((await GetConfigurationAsync(store.Id)).ProductKey)) + ","
            + "\"SKU\": "
            + (string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : ToJsonString(product.Sku)) + ","
            + "\"Categories\": " + ToJsonString(category) + ","
            + "\"ImageURL\": " + ToJsonString(imageUrl) + ","
            + "\"URL\": " + ToJsonString(productUrl) + ","
            + "\"Brand\": " + ToJsonString(manufacturer ?? "") + ","
            + "\"Price\": " + discountedPrice.ToString(CultureInfo.InvariantCulture)
            + ",\"CompareAtPrice\":" + priceBefore.ToString(CultureInfo.InvariantCulture)
            + "}]);";

        return script;
    }

    #endregion
}
