/*
 * Turns one store order into a single placed-order event plus one ordered-product event per order
 * line, for sending to Klaviyo. It first resolves the customer, an address and a contact channel,
 * and stops early with a null placed order and an empty list if any of them is missing. The
 * revenue value is chosen by plugin settings. The order lines are then walked in sequence: each
 * line adds an item and deduplicated brand, name and category entries to the shared placed-order
 * properties, and also yields its own ordered-product event.
 */
using MelveVo.Plugin.Misc.KlaviyoConnector.API;
using MelveVo.Plugin.Misc.KlaviyoConnector.Domain;
using MelveVo.Plugin.Misc.KlaviyoConnector.Extentions;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Seo;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Helpers
{
    public partial class KlaviyoHelper : IKlaviyoHelper
    {
            
        /// <summary>
        /// Both events carry the same profile block built from one address, so they describe the
        /// same person. orderMetric and orderedProductMetric become the metric names of the two
        /// event kinds. A null placedOrder in the result means the order was skipped, and callers
        /// need to check for it before using it.
        /// </summary>
        public async Task<(KlaviyoPlacedOrder placedOrder, List<KlaviyoOrderedProduct> orderedProducts)> GetKlaviyoOrdersAsync(Nop.Core.Domain.Orders.Order order, KlaviyoConnectorSettings pluginSettings, string orderMetric, string orderedProductMetric)
        {
            // The customer record is only checked for existence here. None of its fields are
            // copied into the events; the profile data comes from the address instead.
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

            if (customer == null)
            {
                if (showDebugInfo)
                    await LogMessageAsync($"Klaviyo Connector - Order {order.Id} skipped due to missing customer.");

                return (null, new List<KlaviyoOrderedProduct>());
            }

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // Falls back to the shipping address when the billing one is missing. An order with no
            // shipping address passes id 0 to the lookup.
            if (billingAddress == null) billingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId ?? 0);
            if (billingAddress == null)
            {
                if (showDebugInfo)
                    await LogMessageAsync($"Klaviyo Connector - Order {order.Id} skipped due to missing address.");

                return (null, new List<KlaviyoOrderedProduct>());
            }

            var billingCountry = await _countryService.GetCountryByAddressAsync(billingAddress);
            var phone = NormalizePhone(billingAddress.PhoneNumber, billingCountry);
            var email = billingAddress.Email;
            // At least one of email or phone is required because the profile is identified only by
            // these. An order with a blank email but a usable normalized phone still goes through.
            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(phone))
            {
                if (showDebugInfo)
                    await LogMessageAsync($"Klaviyo Connector - Order {order.Id} skipped due to both email and phone are missing.");

                return (null, new List<KlaviyoOrderedProduct>());
            }

            var billingState = await _stateProvinceService.GetStateProvinceByAddressAsync(billingAddress);
            // Starts from the order total, so the default branch and any unlisted RevenueAmount
            // value keep OrderTotal.
            var value = order.OrderTotal;
            switch (pluginSettings.RevenueAmount)
            {
                case RevenueAmount.OrderTotal:
                    value = order.OrderTotal;
                    break;
                case RevenueAmount.SubTotal:
                    value = order.OrderSubtotalInclTax;
                    break;
                case RevenueAmount.NetProfit:
                    // The report service is resolved from the engine container on each call that
                    // uses NetProfit, instead of being held as a field.
                    value = await EngineContext.Current.Resolve<IOrderReportService>().ProfitReportAsync(orderId: order.Id);
                    break;
                default:
                    break;
            }

            // The event unique_id is the plain order id, so building the same order twice gives
            // the same identifier. Time uses the round-trip "O" format under the invariant
            // culture, which makes the timestamp text independent of server culture.
            KlaviyoPlacedOrder placedOrder = new()
            {
                Data = new KlaviyoPlacedOrderData
                {
                    Type = "event",
                    unique_id = order.Id.ToString(),
                    Attributes = new KlaviyoEventOrderAttributes
                    {
                        Properties = new KlaviyoEventOrderProperties() { OrderId = order.Id.ToString() },
                        Time = order.CreatedOnUtc.ToString("O", CultureInfo.InvariantCulture),
                        Value = (double)value,
                        Metric = new KlaviyoEventMetric
                        {
                            Data = new KlaviyoEventMetricData
                            {
                                Type = "metric",
                                Attributes = new KlaviyoMerticAttributes { Name = orderMetric },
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
                                    FirstName = billingAddress?.FirstName,
                                    LastName = billingAddress?.LastName,
                                    PhoneNumber = phone,
                                    Company = billingAddress?.Company,
                                    Location = new KlaviyoProfileLocation
                                    {
                                        Address1 = billingAddress?.Address1,
                                        Address2 = billingAddress?.Address2,
                                        City = billingAddress?.City,
                                        Country = billingCountry?.Name,
                                        Region = billingState?.Name,
                                        Zip = billingAddress?.ZipPostalCode
                                    }
                                }
                            }
                        }
                    }
                }
            };
            List<KlaviyoOrderedProduct> orderedProducts = new();
            // imageUrl is declared outside the loop but is assigned in both picture branches on
            // every pass, so no URL carries over from one line to the next.
            string imageUrl = "";

            // The store location is read once and reused for all picture URLs of this order.
            var storeLocation = _webHelper.GetStoreLocation();
            foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                // A line whose product no longer exists gets no item and no ordered-product event.
                // The placed-order Value above is still based on order amounts, so it can include
                // such lines.
                if (product == null) continue;

                // Only the first product picture is requested; without one, the store's default
                // picture URL is used.
                var picture = (await _pictureService.GetPicturesByProductIdAsync(orderItem.ProductId, 1)).FirstOrDefault();

                if(picture != null)
                {
                    var picFullSize = await _pictureService.GetPictureUrlAsync(picture, storeLocation: storeLocation);
                    imageUrl = picFullSize.Url;
                }
                else
                {
                    imageUrl = await _pictureService.GetDefaultPictureUrlAsync(storeLocation: storeLocation);
                }

                // Uses only the first manufacturer mapping. With no mapping, id 0 is looked up,
                // and brand stays null whenever that lookup returns null.
                var manufacturer = await _manufacturerService.GetManufacturerByIdAsync((await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id)).FirstOrDefault()?.ManufacturerId ?? 0);
                var brand = manufacturer?.Name;

                var category = await _categoryService.GetCategoryByIdAsync((await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).FirstOrDefault()?.CategoryId ?? 0);
                var categoryName = category?.Name;
                // The list holds at most one entry, the first mapped category, and it is empty
                // when that category is missing or has a blank name.
                List<string> categories;
                if (!string.IsNullOrWhiteSpace(categoryName))
                {
                    categories = new List<string>();
                    categories.Add(categoryName);
                }
                else categories = new List<string>();

                // SKU falls back to the product id as text, for example an empty Sku on product 42
                // gives "42". Prices use the tax-inclusive unit price and line total.
                KlaviyoItem klaviyoItem = new () 
                { 
                    Brand = brand, 
                    Categories = categories, 
                    SKU = string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : product.Sku,
                    ProductName = product.Name,
                    ProductID = product.GetProductId(pluginSettings.ProductKey),
                    ImageURL = imageUrl,
                    ProductURL = await _nopUrlHelper.RouteGenericUrlAsync<Product>(new { SeName = await _urlRecordService.GetSeNameAsync(product) }, GetHttpProtocol()),
                    Quantity = orderItem.Quantity,
                    ItemPrice = (double)orderItem.UnitPriceInclTax,
                    RowTotal = (double)orderItem.PriceInclTax,
                };

                // The unique_id joins order id, order-item id and SKU, for example order 1001,
                // item 7, SKU "ABC" gives "1001-7-ABC". Including the item id keeps two lines of
                // the same product in one order distinct. Value is the unit price, not the line
                // total, and quantity is sent separately.
                KlaviyoOrderedProduct klaviyoOrderedProduct = new KlaviyoOrderedProduct
                {
                    Data = new KlaviyoOrderedProductData
                    {
                        type = "event",
                        unique_id = order.Id + "-" + orderItem.Id + "-" + (string.IsNullOrEmpty(product.Sku) ? product.Id.ToString() : product.Sku),
                        Attributes = new KlaviyoEventOrderedProductAttributes
                        {
                            Properties = new KlaviyoEventOrderedProductProperties
                            {
                                OrderId = order.Id.ToString(),
                                ProductID = klaviyoItem.ProductID,
                                SKU = klaviyoItem.SKU,
                                ProductName = product.Name,
                                Quantity = orderItem.Quantity,
                                ProductURL = klaviyoItem.ProductURL,
                                ImageURL = imageUrl,
                                Categories = klaviyoItem.Categories,
                                ProductBrand = klaviyoItem.Brand,
                            },
                            Time = order.CreatedOnUtc.ToString("O", CultureInfo.InvariantCulture),
                            Value = (double)orderItem.UnitPriceInclTax,
                            Metric = new KlaviyoEventMetric
                            {
                                Data = new KlaviyoEventMetricData
                                {
                                    Type = "metric",
                                    Attributes = new KlaviyoMerticAttributes { Name = orderedProductMetric },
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
                                        FirstName = billingAddress?.FirstName,
                                        LastName = billingAddress?.LastName,
                                        PhoneNumber = phone,
                                        Company = billingAddress?.Company,
                                        Location = new KlaviyoProfileLocation
                                        {
                                            Address1 = billingAddress?.Address1,
                                            Address2 = billingAddress?.Address2,
                                            City = billingAddress?.City,
                                            Country = billingCountry?.Name,
                                            Region = billingState?.Name,
                                            Zip = billingAddress?.ZipPostalCode
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                // Items gets one entry per processed line with no deduplication, so repeated
                // products appear repeatedly.
                placedOrder.Data.Attributes.Properties.Items.Add(klaviyoItem);

                // Brands is kept distinct with List.Contains, which compares strings exactly, so
                // "Acme" and "acme" would both be added.
                if (!string.IsNullOrWhiteSpace(brand) && !placedOrder.Data.Attributes.Properties.Brands.Contains(brand)) placedOrder.Data.Attributes.Properties.Brands.Add(brand);

                // ItemNames follows the same rule: blank names are dropped and exact duplicates
                // across lines are added once.
                if (!string.IsNullOrWhiteSpace(product.Name) && !placedOrder.Data.Attributes.Properties.ItemNames.Contains(product.Name)) placedOrder.Data.Attributes.Properties.ItemNames.Add(product.Name);

                // Merges this line's categories into the order-level list with the same blank and
                // exact-duplicate filtering.
                foreach (var itemCategory in categories)
                    if (!string.IsNullOrWhiteSpace(itemCategory) && !placedOrder.Data.Attributes.Properties.Categories.Contains(itemCategory)) placedOrder.Data.Attributes.Properties.Categories.Add(itemCategory);

                // Ordered-product events keep the order of the order items as returned by the
                // order service, minus lines skipped for missing products.
                orderedProducts.Add(klaviyoOrderedProduct);
            }

            // An order whose lines all have missing products still returns a placed order, with
            // empty item lists, together with an empty ordered-product list.
            return (placedOrder, orderedProducts);
        }
    }
}
