using MelveVo.Plugin.Shipping.ShipStation.API;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using NopVersionAdapter = MelveVo.Plugin.Shipping.ShipStation.Infrastructure.NopVersionAdapter;

namespace MelveVo.Plugin.Shipping.ShipStation.Infrastructure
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
        /// <param name="configuration">Configuration root of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            ShipStationApiDefaults.Configure(configuration);
            services.AddScoped<NopVersionAdapter>();
            services.AddScoped<IShipStationApiClient, ShipStationApiClient>();
            services.AddScoped<IShipStationOrderExportService, ShipStationOrderExportService>();
            services.AddScoped<IShipStationService, ShipStationService>();
            services.AddScoped<IShipStationShipNotifyService, ShipStationShipNotifyService>();
            services.AddScoped<IShipStationTrackingService, ShipStationTrackingService>();

            services.AddScoped<TestDataPlugin>();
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
        public int Order => 11;
    }
}
