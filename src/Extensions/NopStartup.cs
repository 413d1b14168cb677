using MelveVo.Plugin.Misc.KlaviyoConnector.Helpers;
using MelveVo.Plugin.Misc.KlaviyoConnector.Logger;
using MelveVo.Plugin.Misc.KlaviyoConnector.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Register services for Klaviyo
            services.AddScoped<IKlaviyoHelper, KlaviyoHelper>();
            // Http client
            services.AddHttpClient<KlaviyoHttpClient>().WithProxy();
            // TestData
            services.AddScoped<TestDataPlugin>();
            //ZENDATRALogger
            services.AddScoped(_ => new ZENDATRALogger(true));
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        { 
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 10;
    }
}
