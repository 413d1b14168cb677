// Stand-in for nopCommerce (Nop.Core): only the types and members that the plugin and the host example call.
using System.Net.Mail;
using System.Text.RegularExpressions;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize)
        {
            TotalCount = source.Count;
            AddRange(source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalCount { get; }
    }

    public static class MimeTypes
    {
        public const string ApplicationJson = "application/json";
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || email != email.Trim())
                return false;

            return MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');
        }

        public static string ConvertEnum(string str) => Regex.Replace(str, "(?<=[a-z])([A-Z])", " $1");
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);
        string GetCurrentRequestProtocol();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        private HttpRequest Request => httpContextAccessor.HttpContext?.Request;

        /// <summary>
        /// useSsl is ignored here and the scheme always comes from the request; nopCommerce's
        /// WebHelper uses useSsl to choose the protocol.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null) =>
            Request == null ? "/" : $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";

        /// <summary>
        /// useSsl and lowercaseUrl are ignored, so the URL keeps its case; nopCommerce lower-cases
        /// it when lowercaseUrl is true.
        /// </summary>
        public string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false) =>
            Request == null ? "" : $"{Request.Scheme}://{Request.Host}{Request.PathBase}{Request.Path}{(includeQueryString ? Request.QueryString.Value : "")}";

        public string GetCurrentRequestProtocol() => Request?.Scheme ?? Uri.UriSchemeHttp;
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// The current store is the one whose URL has the request's host; the admin's store scope is kept here
    /// </summary>
    public class StoreContext(IRepository<Store> storeRepository, IHttpContextAccessor httpContextAccessor) : IStoreContext
    {
        public int ActiveStoreScopeConfiguration { get; set; }

        public Task<Store> GetCurrentStoreAsync()
        {
            var host = httpContextAccessor.HttpContext?.Request.Host.Value;
            var stores = storeRepository.Table.OrderBy(s => s.Id).ToList();
            return Task.FromResult(stores.FirstOrDefault(s => host != null && new Uri(s.Url).Authority == host) ?? stores.First());
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync() =>
            Task.FromResult(storeRepository.Table.Count() < 2 ? 0 : ActiveStoreScopeConfiguration);
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    /// <summary>
    /// The customer signed in to the storefront (sign-in is not rebuilt: the host sets it)
    /// </summary>
    public class WorkContext : IWorkContext
    {
        public Customer CurrentCustomer { get; set; }

        /// <summary>
        /// Returns whatever the host set, or null if nothing was set; nopCommerce's WorkContext
        /// finds the customer from the request and creates a guest when there is none.
        /// </summary>
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult(CurrentCustomer);
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey(string key)
    {
        public string Key { get; } = key;
    }

    public interface IStaticCacheManager
    {
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>
    /// Nothing is cached in this stand-in, so there is nothing to remove
    /// </summary>
    public class NoCacheManager : IStaticCacheManager
    {
        /// <summary>
        /// Removes nothing, whereas nopCommerce's cache managers drop the entry under the key.
        /// </summary>
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => Task.CompletedTask;
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Infrastructure
{
    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Resolves from the current request's scope, else from the root
        /// </summary>
        public T Resolve<T>() where T : class =>
            (ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool includeSubDirectories = false);
        string GetFileName(string path);
    }

    /// <summary>
    /// Paths are mapped under the host's content root
    /// </summary>
    public class NopFileProvider(IWebHostEnvironment environment) : INopFileProvider
    {
        public string MapPath(string path) =>
            Path.Combine(environment.ContentRootPath, path.Replace('\\', '/').TrimStart('~', '/'));

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool includeSubDirectories = false) =>
            Directory.Exists(directoryPath)
                ? Directory.EnumerateFiles(directoryPath, searchPattern, includeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                : [];

        public string GetFileName(string path) => Path.GetFileName(path);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static IMapper Mapper { get; private set; }

        public static void Init(MapperConfiguration config) => Mapper = config.CreateMapper();
    }
}
