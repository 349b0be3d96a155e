global using Xunit;
global using Microsoft.Extensions.DependencyInjection;
global using Nop.Data;
global using Nop.Services.Configuration;
global using Nop.Core.Domain.Orders;
global using Nop.Core.Domain.Shipping;
global using MelveVo.Plugin.Shipping.ShipStation.Services;
using LicenceServer;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;
using NopHost;
using ShipStationApi;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

// The host as a run starts it (stubs/NopHost), on the ShipStation and licence stand-ins on loopback; one host per test run
// (its state lives in memory and statics, as nopCommerce's does). Below it, the few helpers the test classes share.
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

    // work in a DI scope of the host, as a request does it
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> work) => InScopeAsync(async sp => { await work(sp); return 0; });

    public T Get<T>(IServiceProvider provider) => provider.GetRequiredService<T>();

    // work in a scope with changed settings (store 0), then the old ones saved back
    public Task WithSettingsAsync<T>(Action<T> change, Func<IServiceProvider, Task> work) where T : ISettings, new() => InScopeAsync(async sp =>
    {
        var settingService = Get<ISettingService>(sp);
        var original = await settingService.LoadSettingAsync<T>();
        var changed = await settingService.LoadSettingAsync<T>();
        change(changed);
        await settingService.SaveSettingAsync(changed);
        try { await work(sp); }
        finally { await settingService.SaveSettingAsync(original); }
    });

    // a form of the configuration page posted with its antiforgery token (the client keeps the cookie)
    public async Task<HttpResponseMessage> PostFormAsync(string action, params (string Key, string Value)[] fields)
    {
        var page = await Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await Client.PostAsync("Admin/ShipStationConnector/" + action, new FormUrlEncodedContent(
            fields.Append(("__RequestVerificationToken", token)).Select(field => KeyValuePair.Create(field.Item1, field.Item2))));
    }

    // an order of the test's own (store 1, processing, paid, created in 2003) with items (product id, quantity)
    public static async Task<Order> AddOrderAsync(IServiceProvider sp, Action<Order> setup, params (int ProductId, int Quantity)[] items)
    {
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = 2, BillingAddressId = 1, ShippingAddressId = 2,
            OrderStatus = OrderStatus.Processing, PaymentStatus = PaymentStatus.Paid, ShippingStatus = ShippingStatus.NotYetShipped,
            PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerCurrencyCode = "USD", CurrencyRate = 1,
            OrderTotal = 150.30m, OrderTax = 10.40m, OrderShippingExclTax = 9.95m, ShippingMethod = "Ground",
            CreatedOnUtc = new DateTime(2003, 3, 3, 0, 0, 0, DateTimeKind.Utc)
        };
        setup?.Invoke(order);
        await sp.GetRequiredService<IRepository<Order>>().InsertAsync(order);
        order.CustomOrderNumber ??= $"T2-{order.Id}";
        foreach (var (productId, quantity) in items)
            await sp.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem
                { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = productId, Quantity = quantity, UnitPriceExclTax = 10m, ItemWeight = 1m });
        return order;
    }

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
