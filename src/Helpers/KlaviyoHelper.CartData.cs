/*
 * Builds a Klaviyo event payload for one shopping cart item, named "Added to Cart" or "Checkout
 * Started" depending on the flag passed in. It first resolves who the shopper is: customer, then
 * an address (billing before shipping), country, phone and email. It stops with null when there is
 * no customer, no way to contact them, or no product. It then gathers product details, links and
 * tax-adjusted prices, and nests them with the shopper's profile in the event object it returns.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;
using MelveVo.Plugin.Misc.KlaviyoConnector.Models;
using MelveVo.Plugin.Misc.KlaviyoConnector.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Web.Framework.Events;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

/// <summary>
/// Represents the Klaviyo Connector plugin helper implementation
/// </summary>
public partial class KlaviyoHelper : IKlaviyoHelper
{
    /// <summary>
    /// Returns null in three cases: the customer is not found, neither email nor phone is
    /// available, or the product is not found. Otherwise it always returns a fully built event.
    /// </summary>
    public async Task<KlaviyoAddToCart> GetCartDataForKlaviyo(ShoppingCartItem shoppingCartItem, bool addToCart = true)
    {
        var customer = await _customerService.GetCustomerByIdAsync(shoppingCartItem.CustomerId);
        if (customer == null)
            return null;

        // The shipping address is tried only when the billing lookup yields null. A missing
        // address id is sent to the lookup as 0.
        var address = await _addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0) ?? await _addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0);

        // With no address, the country comes from the customer record instead, so phone
        // normalization can still use a country.
        var country = address != null
            ? await _countryService.GetCountryByAddressAsync(address)
            : await _countryService.GetCountryByIdAsync(customer.CountryId);

        // The phone and email are chosen independently. An address with a phone but an empty email
        // gives the address phone together with the customer email.
        var phone = NormalizePhone(!string.IsNullOrWhiteSpace(address?.PhoneNumber) ? address.PhoneNumber : customer.Phone,
            country);

        var email = !string.IsNullOrWhiteSpace(address?.Email) ? address.Email : customer.Email;

        // Without either contact value no event is built. The reason is logged only when
        // showDebugInfo is set.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(phone))
        {
            if (showDebugInfo)
                await LogMessageAsync($"ShoppingCartItem with id = {shoppingCartItem.Id} didn't have a phone number or email address available and Viewed Product and Added to Client events will not fire.");
            return null;
        }

        // The state is used only for the Region of the profile location.
        var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

        var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
        if (product == null)
            return null;

        // Which product identifier is sent depends on the ProductKey configured for the cart
        // item's store.
        var productId = product.GetProductId((await GetConfigurationAsync(shoppingCartItem.StoreId)).ProductKey);

        var imageUrl = "";
        var storeLocation = _webHelper.GetStoreLocation();

        // Only the first picture is used. A product with no pictures gets the default picture URL,
        // so ImageURL is still filled.
        var allPictures = await _pictureService.GetPicturesByProductIdAsync(shoppingCartItem.ProductId, 1);
        var picture = allPictures.FirstOrDefault();

        if (picture != null)
            (imageUrl, _) = await _pictureService.GetPictureUrlAsync(picture, storeLocation: storeLocation);
        else
            imageUrl = await _pictureService.GetDefaultPictureUrlAsync(storeLocation: storeLocation);

        // Only the first manufacturer mapping counts. With none, id 0 is looked up and the brand
        // stays null when that lookup finds nothing.
        var productManufacturers = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id);
        var manufacturer =
            await _manufacturerService.GetManufacturerByIdAsync(productManufacturers.FirstOrDefault()?.ManufacturerId ?? 0);
        var brand = manufacturer?.Name;

        var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id);
        var category = await _categoryService.GetCategoryByIdAsync(productCategories.FirstOrDefault()?.CategoryId ?? 0);
        var categoryName = category?.Name;

        // The list holds either no names or exactly one category name, never more.
        var categories = !string.IsNullOrWhiteSpace(categoryName) ? new List<string>() { categoryName } : new List<string>();

        var urlHelper = GetUrlHelper();
        // Both links are built with the current request's protocol. The checkout link points at
        // the shopping cart route.
        var url = urlHelper.RouteUrl("Product",
            new { SeName = await _urlRecordService.GetSeNameAsync(product) },
            _webHelper.GetCurrentRequestProtocol());
        var checkoutURL = GetUrlHelper().RouteUrl("ShoppingCart", null, _webHelper.GetCurrentRequestProtocol());

        // Unit price and subtotal each pass through the tax service, and its price field is kept.
        // For 3 units at 10.00 with no discounts, ItemPrice is 10 and RowTotal is 30.
        var productPrice = await _shoppingCartService.GetUnitPriceAsync(shoppingCartItem, true);
        var unitPrice = await _taxService.GetProductPriceAsync(product, productPrice.unitPrice);

        var unitPriceValue = unitPrice.price;
        var subTotals = await _shoppingCartService.GetSubTotalAsync(shoppingCartItem, true);
        var subTotalPrice = await _taxService.GetProductPriceAsync(product, subTotals.subTotal);
        var rowTotal = subTotalPrice.price;

        // SKU falls back to the product id as text when the product has no SKU, and the event
        // properties use the same rule.
        var klaviyoItem = new KlaviyoItem
        {
            Brand = brand,
            Categories = categories,
            SKU = string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : product.Sku,
            ProductName = product.Name,
            ProductID = productId,
            ImageURL = imageUrl,
            ProductURL = url,
            Quantity = shoppingCartItem.Quantity,
            ItemPrice = (double)unitPriceValue,
            RowTotal = (double)rowTotal
        };

        // The event Value is the unit price, not the row total, so quantity does not change it.
        // Time is the item's creation time in UTC, formatted with the invariant culture. Profile
        // names and company fall back to the customer's values only when the address is null, so
        // empty address fields are kept as they are. Location is sent only when an address was
        // found.
        var klaviyoCartData = new KlaviyoAddToCart
        {
            Data = new KlaviyoAddToCartData
            {
                Type = "event",
                Attributes = new KlaviyoAddToCartAttributes
                {
                    Properties = new KlaviyoAddToCartProperties
                    {
                        AddedItemProductName = product.Name,
                        AddedItemProductID = productId,
                        AddedItemSKU = string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : product.Sku,
                        Categories = categories,
                        AddedItemImageURL = imageUrl,
                        AddedItemQuantity = shoppingCartItem.Quantity,
                        ItemNames = new List<string> { product.Name },
                        CheckoutURL = checkoutURL,
                        Items = new List<KlaviyoItem> { klaviyoItem }
                    },
                    Time = shoppingCartItem.CreatedOnUtc.ToString("yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture),
                    Value = (double)unitPriceValue,
                    Metric = new KlaviyoEventMetric
                    {
                        Data = new KlaviyoEventMetricData
                        {
                            Type = "metric",
                            Attributes = new KlaviyoMerticAttributes
                            {
                                Name = addToCart ? "Added to Cart" : "Checkout Started"
                            }
                        }
                    },

                    Profile = new KlaviyoProfile
                    {
                        Data = new KlaviyoProfileData
                        {
                            Type = "profile",
                            Attributes = new KlaviyoProfileAttributes
                            {
                                Email = email,
                                FirstName = address?.FirstName ?? customer.FirstName,
                                LastName = address?.LastName ?? customer.LastName,
                                PhoneNumber = phone,
                                Company = address?.Company ?? customer.Company,
                                Location = address != null
                                    ? new KlaviyoProfileLocation
                                    {
                                        Address1 = address?.Address1,
                                        Address2 = address?.Address2,
                                        City = address?.City,
                                        Country = country?.Name,
                                        Region = state?.Name,
                                        Zip = address?.ZipPostalCode
                                    }
                                    : null
                            }
                        }
                    }
                }
            }
        };

        // The caller gets the assembled event object.
        return klaviyoCartData;
    }
}
