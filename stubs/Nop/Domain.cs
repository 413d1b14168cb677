// Stand-in for nopCommerce (Nop.Core.Domain.*): only the entities and members that the plugin and the host example use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public decimal Price { get; set; }
        public decimal ProductCost { get; set; }
        public bool CallForPrice { get; set; }
        public bool HasTierPrices { get; set; }
    }

    public class Category : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
    }

    public class Manufacturer : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string Phone { get; set; }
        public int CountryId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool Active { get; set; }
        public bool Deleted { get; set; }
        public DateTime LastActivityDateUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    /// <summary>
    /// Empty in this stub, unlike the nopCommerce entity, which holds the discount's name, type,
    /// amount and rules.
    /// </summary>
    public class Discount : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// nopCommerce also defines Fatal = 50, which this stub lacks, so a level of 50 has no named
    /// member here.
    /// </summary>
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40
    }

    public class Log : BaseEntity
    {
        /// <summary>
        /// Held as the enum itself here; nopCommerce keeps a LogLevelId integer and maps this
        /// property onto it.
        /// </summary>
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public int ProductId { get; set; }
        public string SeoFilename { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class NewsLetterSubscription : BaseEntity
    {
        public string Email { get; set; }
        public bool Active { get; set; }
        public int StoreId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class EmailSubscribedEvent(NewsLetterSubscription subscription)
    {
        public NewsLetterSubscription Subscription { get; } = subscription;
    }

    public class EmailUnsubscribedEvent(NewsLetterSubscription subscription)
    {
        public NewsLetterSubscription Subscription { get; } = subscription;
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int OrderStatusId { get; set; }
        /// <summary>
        /// A plain auto-property here; in nopCommerce it maps onto a PaymentStatusId integer, the
        /// same way OrderStatus maps onto OrderStatusId below.
        /// </summary>
        public Payments.PaymentStatus PaymentStatus { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderTotal { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public decimal OriginalProductCost { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        public Order Order { get; } = order;
        public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// nopCommerce also has PartiallyRefunded = 35, Refunded = 40 and Voided = 50, which this stub
    /// leaves out.
    /// </summary>
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30
    }
}

namespace Nop.Core.Domain.Seo
{
    public class UrlRecord : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class Shipment : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Tax
{
    public class TaxCategory : BaseEntity
    {
    }
}
