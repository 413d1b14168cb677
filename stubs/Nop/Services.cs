// Stand-in for nopCommerce (Nop.Services.*): only the services and members that the plugin and the host example call,
// working on the in-memory repositories.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.Attributes
{
    public interface IAttributeParser
    {
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService(IRepository<Product> productRepository) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);
    }

    public interface ICategoryService
    {
        Task<Category> GetCategoryByIdAsync(int categoryId);
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId);
    }

    public class CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository) : ICategoryService
    {
        public Task<Category> GetCategoryByIdAsync(int categoryId) => categoryRepository.GetByIdAsync(categoryId);

        public Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId) =>
            Task.FromResult<IList<ProductCategory>>(productCategoryRepository.Table.Where(pc => pc.ProductId == productId).ToList());
    }

    public interface IManufacturerService
    {
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId);
    }

    public class ManufacturerService(IRepository<Manufacturer> manufacturerRepository, IRepository<ProductManufacturer> productManufacturerRepository) : IManufacturerService
    {
        public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => manufacturerRepository.GetByIdAsync(manufacturerId);

        public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId) =>
            Task.FromResult<IList<ProductManufacturer>>(productManufacturerRepository.Table.Where(pm => pm.ProductId == productId).ToList());
    }

    public interface IPriceCalculationService
    {
        Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount, List<Discount> appliedDiscounts)> GetFinalPriceAsync(
            Product product, Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1);
        Task<decimal> RoundPriceAsync(decimal value);
    }

    /// <summary>
    /// No discounts or tier prices are set up in this host: the final price is the product's price
    /// </summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// Customer, store, quantity and includeDiscounts play no part: a product priced 10 with
        /// additionalCharge 2 gives 12 for both returned prices and 0 discount.
        /// </summary>
        public Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount, List<Discount> appliedDiscounts)> GetFinalPriceAsync(
            Product product, Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1) =>
            Task.FromResult((product.Price + additionalCharge, product.Price + additionalCharge, 0m, new List<Discount>()));

        /// <summary>
        /// Always rounds to two decimals with Math.Round's default midpoint-to-even rule, so 2.345
        /// gives 2.34, whereas nopCommerce rounds by the rounding type set on the working currency.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value) => Task.FromResult(Math.Round(value, 2));
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
    }

    public class GenericAttributeService : IGenericAttributeService
    {
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> addressRepository) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// Settings are stored as "typename.propertyname" per store; a store without its own value reads the value for all stores (0)
    /// </summary>
    public class SettingService(IRepository<Setting> settingRepository) : ISettingService
    {
        private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> GetProperties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        private static string Serialize(object value) => value is List<string> list
            ? string.Join(",", list)
            : TypeDescriptor.GetConverter(value?.GetType() ?? typeof(string)).ConvertToInvariantString(value);

        private static object Deserialize(Type type, string value) => type == typeof(List<string>)
            ? value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);

        private Setting GetSetting(string key, int storeId) => settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);

        private async Task SetSettingAsync(string key, object value, int storeId)
        {
            var setting = GetSetting(key, storeId);
            if (setting == null)
                await settingRepository.InsertAsync(new Setting { Name = key, Value = Serialize(value), StoreId = storeId });
            else
                setting.Value = Serialize(value);
        }

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in GetProperties(type))
            {
                var key = GetKey(type, property.Name);
                var setting = GetSetting(key, storeId) ?? GetSetting(key, 0);
                if (setting != null)
                    property.SetValue(settings, Deserialize(property.PropertyType, setting.Value));
            }

            return Task.FromResult((ISettings)settings);
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (GetSetting(GetKey(keySelector), storeId) is Setting setting)
                await settingRepository.DeleteAsync(setting);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(GetSetting(GetKey(keySelector), storeId) != null);

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var setting in settingRepository.Table.Where(s => s.Name.StartsWith(typeof(T).Name.ToLowerInvariant() + ".")).ToList())
                await settingRepository.DeleteAsync(setting);
        }

        /// <summary>
        /// Nothing is cached in this stub, so this call and every clearCache argument have no
        /// effect; nopCommerce drops its cached settings here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsGuestAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
    }

    public class CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);

        //a guest has not registered, so it has no e-mail
        public Task<bool> IsGuestAsync(Customer customer) => Task.FromResult(string.IsNullOrEmpty(customer.Email));

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => addressRepository.GetByIdAsync(customer.BillingAddressId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public class CountryService(IRepository<Country> countryRepository) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

        public Task<Country> GetCountryByAddressAsync(Address address) => countryRepository.GetByIdAsync(address?.CountryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService(IRepository<StateProvince> stateProvinceRepository) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
    }
}

namespace Nop.Services.Discounts
{
    public interface IDiscountService
    {
    }

    public class DiscountService : IDiscountService
    {
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>
    /// Hands an event to every consumer registered for it; a failing consumer is logged and does not stop the others
    /// </summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
    }

    /// <summary>
    /// The admin of this host works in UTC
    /// </summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
    {
        /// <summary>
        /// showHidden is ignored and languages come back in insertion order; nopCommerce leaves out
        /// unpublished languages unless showHidden is true and sorts by display order.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) => Task.FromResult<IList<Language>>(languageRepository.Table.ToList());
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
    }

    /// <summary>
    /// Resources of the working language (the store's first language); a missing resource shows its key
    /// </summary>
    public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<Language> languageRepository) : ILocalizationService
    {
        public Task<string> GetResourceAsync(string resourceKey)
        {
            var languageId = languageRepository.Table.Min(l => l.Id);
            var resource = resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(resourceKey, StringComparison.InvariantCultureIgnoreCase));
            return Task.FromResult(resource?.ResourceValue ?? resourceKey);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger(IRepository<Log> logRepository) : ILogger
    {
        /// <summary>
        /// The customer argument is dropped; nopCommerce also records the customer, IP address and
        /// page URL with each log entry.
        /// </summary>
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null) =>
            logRepository.InsertAsync(new Log { LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow });

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? "", customer);
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
        Task<string> GetDefaultPictureUrlAsync(int targetSize = 0, string storeLocation = null);
    }

    public class PictureService(IRepository<Picture> pictureRepository) : IPictureService
    {
        /// <summary>
        /// Take(0) gives an empty list here, whereas nopCommerce treats 0 as no limit and orders
        /// the product's pictures by display order.
        /// </summary>
        public Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn) =>
            Task.FromResult<IList<Picture>>(pictureRepository.Table.Where(p => p.ProductId == productId).Take(recordsToReturn).ToList());

        /// <summary>
        /// targetSize and showDefaultPicture are ignored: Id 42 with SeoFilename red-shoe and
        /// storeLocation / gives /images/thumbs/0000042_red-shoe.jpeg for any size, while
        /// nopCommerce appends _size to the file name, takes the extension from the MIME type and
        /// returns the default picture URL for a null picture, which throws here.
        /// </summary>
        public Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null) =>
            Task.FromResult(($"{storeLocation}images/thumbs/{picture.Id:0000000}_{picture.SeoFilename}.jpeg", picture));

        public Task<string> GetDefaultPictureUrlAsync(int targetSize = 0, string storeLocation = null) =>
            Task.FromResult($"{storeLocation}images/thumbs/default-image.png");
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Keeps the notifications until the next admin page shows them
    /// </summary>
    public class NotificationService : INotificationService
    {
        private readonly ConcurrentQueue<(string Type, string Message, bool Encode)> _notifications = new();

        public void SuccessNotification(string message, bool encode = true) => _notifications.Enqueue(("success", message, encode));

        public void WarningNotification(string message, bool encode = true) => _notifications.Enqueue(("warning", message, encode));

        public void ErrorNotification(string message, bool encode = true) => _notifications.Enqueue(("error", message, encode));

        public IList<(string Type, string Message, bool Encode)> TakeAll()
        {
            var notifications = new List<(string Type, string Message, bool Encode)>();
            while (_notifications.TryDequeue(out var notification))
                notifications.Add(notification);

            return notifications;
        }
    }

    public interface INewsLetterSubscriptionService
    {
        Task<IPagedList<NewsLetterSubscription>> GetAllNewsLetterSubscriptionsAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            bool? isActive = null, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public class NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository) : INewsLetterSubscriptionService
    {
        public Task<IPagedList<NewsLetterSubscription>> GetAllNewsLetterSubscriptionsAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            bool? isActive = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var subscriptions = subscriptionRepository.Table.Where(s =>
                (!createdFromUtc.HasValue || s.CreatedOnUtc >= createdFromUtc.Value) &&
                (!createdToUtc.HasValue || s.CreatedOnUtc < createdToUtc.Value) &&
                (!isActive.HasValue || s.Active == isActive.Value));
            return Task.FromResult<IPagedList<NewsLetterSubscription>>(new PagedList<NewsLetterSubscription>(subscriptions.OrderBy(s => s.Email).ToList(), pageIndex, pageSize));
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IPagedList<Order>> SearchOrdersAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> osIds = null, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository) : IOrderService
    {
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            Task.FromResult<IList<OrderItem>>(orderItemRepository.Table.Where(oi => oi.OrderId == orderId).ToList());

        public Task<IPagedList<Order>> SearchOrdersAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> osIds = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var orders = orderRepository.Table.Where(o => !o.Deleted &&
                (!createdFromUtc.HasValue || o.CreatedOnUtc >= createdFromUtc.Value) &&
                (!createdToUtc.HasValue || o.CreatedOnUtc <= createdToUtc.Value) &&
                (osIds == null || osIds.Contains(o.OrderStatusId)));
            return Task.FromResult<IPagedList<Order>>(new PagedList<Order>(orders.OrderByDescending(o => o.CreatedOnUtc).ToList(), pageIndex, pageSize));
        }
    }

    public interface IOrderReportService
    {
        Task<decimal> ProfitReportAsync(int orderId);
    }

    public class OrderReportService(IRepository<OrderItem> orderItemRepository) : IOrderReportService
    {
        public Task<decimal> ProfitReportAsync(int orderId) =>
            Task.FromResult(orderItemRepository.Table.Where(oi => oi.OrderId == orderId).Sum(oi => oi.PriceExclTax - oi.OriginalProductCost * oi.Quantity));
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId);
        Task<(decimal unitPrice, decimal discountAmount)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IRepository<Product> productRepository) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType shoppingCartType, int storeId) =>
            Task.FromResult<IList<ShoppingCartItem>>(cartRepository.Table.Where(sci => sci.CustomerId == customer.Id &&
                sci.ShoppingCartType == shoppingCartType && sci.StoreId == storeId).ToList());

        /// <summary>
        /// The unit price is the product's stored Price, or 0 when no product has that id, and the
        /// discount is always 0; nopCommerce works it out through price calculation with
        /// attributes, tier prices and discounts.
        /// </summary>
        public async Task<(decimal unitPrice, decimal discountAmount)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts) =>
            ((await productRepository.GetByIdAsync(shoppingCartItem.ProductId))?.Price ?? 0, 0);

        public async Task<(decimal subTotal, decimal discountAmount)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts) =>
            ((await GetUnitPriceAsync(shoppingCartItem, includeDiscounts)).unitPrice * shoppingCartItem.Quantity, 0);
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
    }

    public interface IMiscPlugin : IPlugin
    {
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string ManageSettings = "ManageSettings";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permission);
    }

    /// <summary>
    /// Sign-in is not rebuilt: the one user of this host is its administrator
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permission) => Task.FromResult(true);
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync(Product product);
    }

    public class UrlRecordService : IUrlRecordService
    {
        /// <summary>
        /// Derives the slug from the name on each call, so Red Shoe (42) becomes red-shoe-42 and a
        /// null Name throws; nopCommerce reads the slug stored in the product's UrlRecord instead.
        /// </summary>
        public Task<string> GetSeNameAsync(Product product) => Task.FromResult(Regex.Replace(product.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-'));
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> storeRepository) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price);
    }

    /// <summary>
    /// Prices in this host include tax and no tax rate is set up
    /// </summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price) => Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Vendors
{
    public interface IVendorService
    {
    }
}
