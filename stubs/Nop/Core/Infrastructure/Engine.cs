// Stand-in for nopCommerce's Nop.Core.Infrastructure: INopStartup, EngineContext/IEngine (service lookup for code without injection).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}

public interface IEngine
{
    // the host's root provider; the host sets it once it is built
    IServiceProvider ServiceProvider { get; set; }

    T Resolve<T>() where T : class;
}

public class NopEngine : IEngine
{
    public IServiceProvider ServiceProvider { get; set; }

    // the current request's services when there is a request, else a new scope of the root provider
    private IServiceProvider GetServiceProvider()
    {
        if (ServiceProvider == null)
            throw new InvalidOperationException("The host has not set EngineContext.Current.ServiceProvider.");

        var context = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext;
        if (context?.RequestServices != null)
            return context.RequestServices;

        return ServiceProvider.CreateScope().ServiceProvider;
    }

    public T Resolve<T>() where T : class
    {
        return (T)GetServiceProvider().GetService(typeof(T));
    }
}

public static class EngineContext
{
    public static IEngine Current { get; } = new NopEngine();
}
