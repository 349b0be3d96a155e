using LicenceServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NopHost;
using ShipStationApi;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>
/// The host as it starts for a run (stubs/NopHost), pointed at the ShipStation and licence stand-ins on loopback.
/// One host per test run: the host keeps its state in memory and in statics (EngineContext), as nopCommerce does.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public WebApplication LicenceServer { get; private set; }
    public WebApplication ShipStationApi { get; private set; }
    public WebApplication Host { get; private set; }
    public HttpClient Client { get; private set; }

    public async Task InitializeAsync()
    {
        LicenceServer = LicenceServerApp.Create(["--Port=0"]);
        await LicenceServer.StartAsync();
        ShipStationApi = ShipStationApiApp.Create(["--Port=0"]);
        await ShipStationApi.StartAsync();

        var shipStationUrl = ShipStationApi.Urls.First() + "/";
        Host = NopHostApp.Create(["--Port=0",
            $"--ShipStation:ApiV1BaseUrl={shipStationUrl}",
            $"--ShipStation:ApiV2BaseUrl={shipStationUrl}",
            $"--Licence:ServerUrl={LicenceServer.Urls.First()}/licence"]);
        await Host.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri(Host.Urls.First() + "/") };
    }

    /// <summary>Runs a piece of work in a DI scope of the host, as a request would.</summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    public T Get<T>(IServiceProvider provider) => provider.GetRequiredService<T>();

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        foreach (var app in new[] { Host, ShipStationApi, LicenceServer })
            if (app != null)
                await app.DisposeAsync();
    }
}

[CollectionDefinition(nameof(HostCollection))]
public class HostCollection : ICollectionFixture<HostFixture>;
