/*
 * Sets up a web host that runs the plugin the way nopCommerce would. CreateBuilder reads
 * plugin.json from PluginFolder, loads the assembly it names and registers MVC with that assembly
 * as an application part. It then registers the Nop services and scans the assembly to run its
 * INopStartup classes in Order and to register its settings, event consumers and AutoMapper
 * profiles. Configure must come after CreateBuilder: it builds the app, points EngineContext at
 * the root provider, seeds the repositories, then maps the plugin's routes ahead of the generic
 * area route. PluginList is the singleton that carries the plugin's descriptor and type, which
 * Configure uses to find the assembly again.
 */
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

/// <summary>
/// The host example: does for the plugin what nopCommerce does (services, plugin loading, routes, events), with seeded in-memory data
/// </summary>
public static class KlaviyoHost
{
    /// <summary>
    /// Relative to AppContext.BaseDirectory; plugin.json must sit directly in this folder, or
    /// File.ReadAllText throws when the builder is created.
    /// </summary>
    public const string PluginFolder = "Plugins/PerfectCookie";

    public static WebApplicationBuilder CreateBuilder(string[] args)
    {
        // ContentRootPath is set to the binaries' folder rather than the working directory, so
        // App_Data and paths mapped by NopFileProvider land next to the built output.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(KlaviyoHost).Assembly.GetName().Name
        });
        // Removes every default logging provider, so framework and request logs are not written
        // anywhere.
        builder.Logging.ClearProviders();
        var services = builder.Services;

        //the plugin, loaded from its descriptor as nopCommerce does
        var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, PluginFolder, "plugin.json")));
        // Assembly.Load takes an assembly name, not a path: the descriptor's FileName minus its
        // extension must name an assembly the runtime can resolve from the application, or this
        // throws.
        var pluginAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
        // Single throws unless exactly one type in the assembly is assignable to IPlugin, so a
        // second plugin class, or an abstract base implementing IPlugin, would stop start-up.
        services.AddSingleton(new PluginList(descriptor, pluginAssembly.GetTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type))));
        // Without the application part, MVC would not discover the plugin's controllers or view
        // components.
        services.AddControllersWithViews().AddApplicationPart(pluginAssembly);

        //nopCommerce's services
        services.AddHttpContextAccessor();
        services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
        // One repository instance per entity type for the whole process, so rows inserted by Seed
        // stay visible to every request scope.
        services.AddSingleton(typeof(IRepository<>), typeof(Repository<>));
        services.AddSingleton<StoreContext>();
        services.AddSingleton<IStoreContext>(provider => provider.GetRequiredService<StoreContext>());
        // The concrete contexts are singletons and the interfaces forward to the same instance, so
        // setting WorkContext.CurrentCustomer in Seed changes what every IWorkContext caller sees.
        services.AddSingleton<WorkContext>();
        services.AddSingleton<IWorkContext>(provider => provider.GetRequiredService<WorkContext>());
        services.AddSingleton<NotificationService>();
        services.AddSingleton<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
        services.AddSingleton<IStaticCacheManager, NoCacheManager>();
        services.AddSingleton<INopFileProvider, NopFileProvider>();
        // From here on, services are scoped: one instance per request, or per scope created from
        // the provider.
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<IUrlRecordService, UrlRecordService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IDiscountService, DiscountService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderReportService, OrderReportService>();
        services.AddScoped<INewsLetterSubscriptionService, NewsLetterSubscriptionService>();

        //the plugin's startup, its settings loaded for the current store, its event consumers and its mapper profile
        foreach (var startup in pluginAssembly.GetTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type))
            .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order))
            startup.ConfigureServices(services, builder.Configuration);

        // Each settings type in the plugin, plus WidgetSettings (which PluginList resolves), gets
        // a scoped factory that loads it for the current store, blocking on .Result. Each loop
        // iteration captures its own settingsType, so each factory loads its own type. The
        // settings are read at most once per scope, so a change saved during a request is seen
        // from the next scope.
        foreach (var settingsType in pluginAssembly.GetTypes().Where(type => typeof(ISettings).IsAssignableFrom(type)).Append(typeof(WidgetSettings)))
            services.AddScoped(settingsType, provider => provider.GetRequiredService<ISettingService>()
                .LoadSettingAsync(settingsType, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);

        // Every concrete type in the plugin is checked; a type implementing IConsumer<A> and
        // IConsumer<B> is registered once under each closed interface.
        foreach (var consumerType in pluginAssembly.GetTypes().Where(type => !type.IsAbstract))
            foreach (var consumer in consumerType.GetInterfaces().Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, consumerType);

        // Profiles are added in ascending Order. Each one is created with its parameterless
        // constructor and cast to Profile, so an IOrderedMapperProfile that does not derive from
        // AutoMapper's Profile throws InvalidCastException. The resulting mapper is stored
        // statically in AutoMapperConfiguration.Mapper.
        AutoMapperConfiguration.Init(new MapperConfiguration(configuration =>
        {
            foreach (var profile in pluginAssembly.GetTypes().Where(type => typeof(IOrderedMapperProfile).IsAssignableFrom(type))
                .Select(type => (IOrderedMapperProfile)Activator.CreateInstance(type)).OrderBy(profile => profile.Order))
                configuration.AddProfile((Profile)profile);
        }));

        return builder;
    }

    public static WebApplication Configure(WebApplicationBuilder builder)
    {
        var app = builder.Build();
        // Must be set before Seed and before the first request, because code such as
        // TestDataPlugin.GetStoreUrlAsync resolves services through EngineContext.Current.
        EngineContext.Current.ServiceProvider = app.Services;
        // CreateDirectory does nothing when App_Data already exists.
        Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "App_Data"));
        // Seed resolves from the root provider; this works because the repositories and
        // WorkContext are singletons.
        Seed(app.Services);

        app.UseRouting();
        var pluginAssembly = app.Services.GetRequiredService<PluginList>().PluginType.Assembly;
        // Providers are created with their parameterless constructors and registered highest
        // Priority first, all before the generic area route below.
        foreach (var routeProvider in pluginAssembly.GetTypes().Where(type => typeof(IRouteProvider).IsAssignableFrom(type))
            .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        // The area route comes after the plugin routes; {area:exists} matches only area names that
        // some controller declares.
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllers();

        return app;
    }

    /// <summary>
    /// Order matters: the address is inserted before the customer reads address.Id, and the
    /// customer before the subscription copies its email. Links such as CountryId = 1 or ProductId
    /// = 2 are fixed numbers that match the order of insertion (Blue Mug first, Green Tea second).
    /// </summary>
    private static void Seed(IServiceProvider services)
    {
        // Resolves IRepository<TEntity> for the entity type and blocks until the insert finishes.
        void Insert<TEntity>(params TEntity[] entities) where TEntity : BaseEntity =>
            services.GetRequiredService<IRepository<TEntity>>().InsertAsync(entities).Wait();

        Insert(new Language { Name = "English", LanguageCulture = "en-US" });
        Insert(new Store { Name = "Your store name", Url = "http://127.0.0.1:5000/" },
            new Store { Name = "Second store", Url = "http://localhost:5000/" });
        Insert(new Country { Name = "United States", ThreeLetterIsoCode = "USA" });
        Insert(new StateProvince { Name = "New York" });

        var address = new Address
        {
            FirstName = "Jane", LastName = "Doe", Email = "jane.doe@example.com", Company = "Doe Ltd", CountryId = 1, StateProvinceId = 1,
            City = "New York", Address1 = "1 Main Street", ZipPostalCode = "10001", PhoneNumber = "(212) 555-0100"
        };
        Insert(address);
        var customer = new Customer
        {
            Email = "jane.doe@example.com", FirstName = "Jane", LastName = "Doe", CountryId = 1, BillingAddressId = address.Id,
            Active = true, LastActivityDateUtc = DateTime.UtcNow
        };
        Insert(customer);
        // Every request, from any visitor, now sees this customer as the one signed in.
        services.GetRequiredService<WorkContext>().CurrentCustomer = customer;
        Insert(new NewsLetterSubscription { Email = customer.Email, Active = true, StoreId = 1, CreatedOnUtc = DateTime.UtcNow });

        Insert(new Category { Name = "Kitchen" }, new Category { Name = "Tea" });
        Insert(new Manufacturer { Name = "Potter & Sons" });
        Insert(new Product { Name = "Blue Mug", Sku = "MUG-BLUE", Gtin = "0012345678905", ManufacturerPartNumber = "PS-MUG-1", Price = 12.50m, ProductCost = 5m },
            new Product { Name = "Green Tea", Sku = "TEA-GREEN", Gtin = "0012345678912", ManufacturerPartNumber = "GT-100", Price = 8m, ProductCost = 3m });
        Insert(new ProductCategory { ProductId = 1, CategoryId = 1 }, new ProductCategory { ProductId = 2, CategoryId = 2 });
        Insert(new ProductManufacturer { ProductId = 1, ManufacturerId = 1 });
        Insert(new Picture { ProductId = 1, SeoFilename = "blue-mug" });
    }
}

/// <summary>
/// The host's plugin list: the plugin's descriptor, and its widget where it is installed and active
/// </summary>
public class PluginList(PluginDescriptor descriptor, Type pluginType)
{
    public PluginDescriptor Descriptor { get; } = descriptor;

    public Type PluginType { get; } = pluginType;

    /// <summary>
    /// Each call builds a new plugin instance, with its constructor arguments resolved from the
    /// given provider, and attaches the shared descriptor.
    /// </summary>
    public IPlugin Create(IServiceProvider services)
    {
        var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, PluginType);
        plugin.PluginDescriptor = Descriptor;
        return plugin;
    }

    /// <summary>
    /// Returns an empty list unless all four conditions hold in this order: the descriptor is
    /// Installed, WidgetSettings lists its SystemName as active, the plugin implements
    /// IWidgetPlugin, and its zones include widgetZone. The checks short-circuit, so the plugin is
    /// not created when it is uninstalled or inactive. For example, an installed, active widget
    /// whose zones lack the requested zone still gives [].
    /// </summary>
    public async Task<IList<Type>> GetWidgetViewComponentsAsync(string widgetZone, IServiceProvider services)
    {
        if (!Descriptor.Installed || !services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames.Contains(Descriptor.SystemName) ||
            Create(services) is not IWidgetPlugin widget || !(await widget.GetWidgetZonesAsync()).Contains(widgetZone))
            return [];

        return [widget.GetWidgetViewComponent(widgetZone)];
    }
}
