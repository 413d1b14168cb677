/*
 * Builds Klaviyo event payloads from nopCommerce data. A private method turns a placed order into
 * a placed-order record plus one product record per order line. A public method turns the current
 * customer's shopping cart in the current store into an add-to-cart record. Both methods look up
 * each product's first picture URL, its first manufacturer name and its comma-joined category
 * names. Both form product URLs by appending the product's SE name to the store location, and both
 * copy the two caller-supplied event strings unchanged into the result.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;
using Nop.Services.Catalog;
using Nop.Core.Domain.Catalog;
using Nop.Services.Orders;
using Nop.Core.Domain.Orders;
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using Nop.Services.Media;
using Nop.Web.Framework;
using Microsoft.AspNetCore.Http.Extensions;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Media;
using MelveVo.Plugin.Misc.KlaviyoConnector;
using System.Collections.Generic;
using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;

public partial class KlaviyoHelper : IKlaviyoHelper
{
    #region Methods

    /// <summary>
    /// Build the placed order properties and the ordered products
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="pluginSettings">Plugin settings</param>
    /// <param name="nameEvent">Event</param>
    /// <param name="nameEvent2">Event name</param>
    /// <returns>Placed order and ordered items</returns>
    private async Task<(KlaviyoPlacedOrder PlaceOrder, List<KlaviyoOrderedProduct> OrderedItems)> BuildOrderProperties(Order order, KlaviyoConnectorSettings pluginSettings, string nameEvent, string nameEvent2)
{
    // The null check runs before any lookup, so a null order never reaches the address or order
    // services.
    if (order == null)
        throw new ArgumentNullException(nameof(order));

    // The billing address may be null. Each billing field below falls back to string.Empty when
    // its source is null, and the same possibly-null address is passed to the country and state
    // lookups.
    var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    var billingCountry = await _countryService.GetCountryByAddressAsync(billingAddress);
    var billingCity = billingAddress?.City;
    var billingState = await _stateProvinceService.GetStateProvinceByAddressAsync(billingAddress);

    // Value and OrderTotal both carry order.OrderTotal. TotalItems sums quantities across order
    // lines, so lines with quantities 2 and 3 give 5. CheckoutID holds the authorization
    // transaction code.
    var placeOrder = new KlaviyoPlacedOrder
    {
        CheckoutID = order.AuthorizationTransactionCode,
        Event = nameEvent,
        EventName = nameEvent2,
        Value = order.OrderTotal,
        CurrencyCode = order.CustomerCurrencyCode,
        ShippingCost = order.OrderShippingInclTax,
        TotalItems = (await _orderService.GetOrderItemsAsync(order.Id)).Sum(item => item.Quantity),
        SubTotal = order.OrderSubtotalInclTax,
        OrderTotal = order.OrderTotal,
        TotalDiscounts = order.OrderDiscount,
        OrderID = order.Id,
        BillingFirstName = billingAddress != null ? billingAddress.FirstName : string.Empty,
        BillingLastName = billingAddress != null ? billingAddress.LastName : string.Empty,
        BillingAddress = billingAddress != null ? billingAddress.Address1 : string.Empty,
        BillingEmail = billingAddress != null ? billingAddress.Email : string.Empty,
        BillingPhoneNumber = billingAddress != null ? billingAddress.PhoneNumber : string.Empty,
        BillingCity = billingCity != null ? billingCity : string.Empty,
        BillingCountry = billingCountry != null ? billingCountry.Name : string.Empty,
        BillingProvince = billingState != null ? billingState.Name : string.Empty,
        BillingZip = billingAddress != null ? billingAddress.ZipPostalCode : string.Empty
    };

    // Order items are fetched a second time here, and one ordered-product record is added per item
    // in the order the service returns them.
    var orderedItems = new List<KlaviyoOrderedProduct>();
    var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
    foreach (var orderItem in orderItems)
    {
        var productItem = await _productService.GetProductByIdAsync(orderItem.ProductId);
        // The category and manufacturer services are resolved from the engine container on each
        // loop pass instead of being taken from fields.
        var categoryService = EngineContext.Current.Resolve<ICategoryService>();
        var manufacturerService = EngineContext.Current.Resolve<IManufacturerService>();

        var imageLink = string.Empty;
        var category = string.Empty;
        var manufacturer = string.Empty;

        var productManufacturers = await manufacturerService.GetProductManufacturersByProductIdAsync(productItem.Id);
        var productCategories = await categoryService.GetProductCategoriesByProductIdAsync(productItem.Id);

        // At most one picture is requested, and its URL is asked for with FirstOrDefault.
        // imageLink stays empty when the returned URL is null or empty.
        var pictures = await _pictureService.GetPicturesByProductIdAsync(productItem.Id, 1);
        var (getImageUrl, _) = await _pictureService.GetPictureUrlAsync(pictures.FirstOrDefault());
        if (!string.IsNullOrEmpty(getImageUrl))
            imageLink = getImageUrl;

        // Only the first product-manufacturer mapping supplies the brand. The brand stays empty
        // when there is no mapping, no manufacturer, or a null name.
        var productManufacturer = productManufacturers.FirstOrDefault();
        if (productManufacturer != null)
        {
            var manufacturerItem = await manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);
            manufacturer = manufacturerItem != null && manufacturerItem.Name != null ? manufacturerItem.Name : manufacturer;
        }

        // Categories with a missing record or null name are skipped. The rest are joined with
        // commas and no spaces, for example "Shoes,Sale", and an empty list gives an empty string.
        var categoryes = new List<string>();
        foreach (var category1 in productCategories)
        {
            var categoryItem = await categoryService.GetCategoryByIdAsync(category1.CategoryId);
            if (categoryItem != null && categoryItem.Name != null)
                categoryes.Add(categoryItem.Name);
        }
        category = string.Join(",", categoryes);

        // ItemPrice is the unit price including tax as recorded on the order line, not the current
        // catalog price.
        orderedItems.Add(new KlaviyoOrderedProduct
        {
            ProductID = productItem.Id,
            SKU = productItem.Sku,
            ProductName = productItem.Name,
            Quantity = orderItem.Quantity,
            ItemPrice = orderItem.UnitPriceInclTax,
            ProductURL = productItem != null ? _webHelper.GetStoreLocation(false) + await _urlRecordService.GetSeNameAsync(productItem) : string.Empty,
            ImageURL = imageLink,
            ProductCategories = category,
            ProductBrand = manufacturer
        });
    }

    // The tuple pairs the order-level record with the per-line records built above.
    return (placeOrder, orderedItems);
}
    


    /// <summary>
    /// Build the visitor’s cart contents
    /// </summary>
    /// <returns>Item list</returns>
    public async Task<KlaviyoAddToCart> BuildAddToCartPropertiesAsync(string nameEvent, string nameEvent2)
    {
        //load cart
        var cart = await _workContext.GetCurrentCustomerAsync();
        // The store id limits the cart lookup to items saved for the current store.
        var store = await _storeContext.GetCurrentStoreAsync();
        // Only the ShoppingCart type is read, so wishlist entries are excluded.
        var cartProducts = await _shoppingCartService.GetShoppingCartAsync(cart, ShoppingCartType.ShoppingCart, store.Id);

        //items collection
        var items = new List<KlaviyoItem>();

        //total
        decimal value = 0;
        //items
        foreach (var item in cartProducts)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);

            //no cart items are reported if some downloadable product is in the cart
            if (product.IsDownload)
            {
                // Clearing the list and zeroing the total before breaking means any downloadable
                // product yields an empty item list and zero totals. This includes items already
                // processed before it.
                items.Clear();
                value = 0;
                break;
            }

            // These defaults stay empty when the matching lookup finds nothing.
            var sku = string.Empty;
            var link = string.Empty;
            var imageLink = string.Empty;
            var category = string.Empty;
            var manufacturer = string.Empty;


            var productManufacturers = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id);
            var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id);
            var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, 1);
            var (getImageUrl, _) = await _pictureService.GetPictureUrlAsync(pictures.FirstOrDefault());
            if (!string.IsNullOrEmpty(getImageUrl))
                imageLink = getImageUrl;


            // The SKU falls back to an empty string when the product's SKU is null or empty.
            if (!string.IsNullOrEmpty(product.Sku))
                sku = product.Sku;
            // As with orders, only the first manufacturer mapping sets the brand.
            if (productManufacturers.FirstOrDefault() != null)
                manufacturer = _manufacturerService.GetManufacturerByIdAsync(productManufacturers.FirstOrDefault().ManufacturerId).Result.Name;

            // With no category mappings, the category string remains empty. Otherwise names are
            // comma-joined in mapping order.
            if (productCategories.Count != 0)
            {
                var categoryes = new List<string>();
                foreach (var category1 in productCategories)
                {
                    var categoryName = _categoryService.GetCategoryByIdAsync(category1.CategoryId).Result.Name;
                    categoryes.Add(categoryName);
                }

                category = string.Join(",", categoryes);
            }

            link = await _urlRecordService.GetSeNameAsync(product);

            // ItemPrice uses the catalog product.Price rather than a cart-computed price. RowTotal
            // is price times quantity, so 12.50 × 2 gives 25.00.
            items.Add(new KlaviyoItem
            {
                ProductID = product.Id,
                SKU = sku,
                ProductName = product.Name,
                Quantity = item.Quantity,
                ItemPrice = product.Price,
                RowTotal = product.Price * item.Quantity,
                ProductURL = product != null ? _webHelper.GetStoreLocation(false) + link : string.Empty,
                ImageURL = imageLink,
                ProductCategories = category,
                ProductBrand = manufacturer,
            });

            // The running total is the sum of row totals. The same figure is later used for Value,
            // CartSubtotal and CartTotal, so no tax, shipping or discount is separated out.
            value = value + product.Price * item.Quantity;
        }

        // The "added item" is simply the last item in the list. It is null for an empty or cleared
        // cart, which gives null names and URLs and zero price and quantity.
        var addedItem = items.LastOrDefault();

        // CheckoutURL is the store location with "cart" appended. ItemNames lists product names in
        // the same order as Items.
        return new KlaviyoAddToCart
        {
            Event = nameEvent,
            EventName = nameEvent2,
            AddedItemProductName = addedItem?.ProductName,
            AddedItemProductURL = addedItem?.ProductURL,
            AddedItemPrice = addedItem?.ItemPrice ?? 0,
            AddedItemQuantity = addedItem?.Quantity ?? 0,
            AddedItemImageURL = addedItem?.ImageURL,
            AddedItemCategories = addedItem?.ProductCategories,
            ItemNames = items.Select(y => y.ProductName).ToList(),
            CheckoutURL = _webHelper.GetStoreLocation(false) + "cart",
            Items = items,
            Value = value,
            CartSubtotal = value,
            CartTotal = value
        };
    }
    #endregion
}
