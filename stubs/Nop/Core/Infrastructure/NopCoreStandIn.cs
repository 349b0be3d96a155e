// Stand-in wiring (not a nopCommerce type): registers the Nop.Core/Nop.Data stand-in implementations in a host's services.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Caching;
using Nop.Data;

namespace Nop.Core.Infrastructure;

public static class NopCoreStandIn
{
    public static IServiceCollection AddNopCore(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        // A singleton, so data outlives requests; nop registers its repositories scoped.
        services.TryAdd(ServiceDescriptor.Singleton(typeof(IRepository<>), typeof(MemoryRepository<>)));
        services.TryAddSingleton<MemoryStaticCacheManager>();
        services.TryAddSingleton<IStaticCacheManager>(provider => provider.GetRequiredService<MemoryStaticCacheManager>());
        services.TryAddSingleton<ILocker>(provider => provider.GetRequiredService<MemoryStaticCacheManager>());
        services.TryAddSingleton(_ => CommonHelper.DefaultFileProvider);
        services.TryAddScoped<IWebHelper, WebHelper>();
        services.TryAddScoped<IStoreContext, StoreContext>();
        services.TryAddSingleton<WorkContext>();
        services.TryAddSingleton<IWorkContext>(provider => provider.GetRequiredService<WorkContext>());
        return services;
    }
}
