// Stand-in for nopCommerce (Nop.Web.Framework.*, Nop.Web.Areas.Admin.*): only the types and members that the plugin and the host example call.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Here an access denial only returns a bare 403 status code, while nopCommerce redirects
        /// to its access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>
    /// This event class is empty here, while nopCommerce's version carries the HTML helper and
    /// route name of the page being rendered.
    /// </summary>
    public class PageRenderingEvent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// No proxy is set up in this host, so the client goes direct
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) => httpClientBuilder;
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    /// <summary>
    /// This class is empty here, while nopCommerce's version holds the helpers that fill grid
    /// models from paged lists.
    /// </summary>
    public static class PagedListExtensions
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resources
    /// </summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null) where TEntity : BaseEntity;
    }

    /// <summary>
    /// Generic URLs use the route named after the entity
    /// </summary>
    public class NopUrlHelper(IActionContextAccessor actionContextAccessor, IUrlHelperFactory urlHelperFactory) : INopUrlHelper
    {
        public Task<string> RouteGenericUrlAsync<TEntity>(object values = null, string protocol = null) where TEntity : BaseEntity =>
            Task.FromResult(urlHelperFactory.GetUrlHelper(actionContextAccessor.ActionContext).RouteUrl(typeof(TEntity).Name, values, protocol));
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.Admin)]
    public abstract class BaseAdminController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map<TModel>(settings);

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings) where TSettings : class, ISettings where TModel : ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map(model, settings);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
