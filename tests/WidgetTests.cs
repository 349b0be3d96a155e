/*
 * Tests the ShipStation widget on the admin order page. Through the HTTP client, the upload form
 * and the export preview must appear only when the API keys are set. Invoked directly with a work
 * context that has a current vendor, the view component must return empty content.
 */
using MelveVo.Plugin.Shipping.ShipStation.Components;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Vendors;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class WidgetTests(HostFixture fixture)
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public Task OrderPageShowsUploadButtonOnlyWithApiKeys(bool withKeys) => fixture.WithSettingsAsync<ShipStationConnectorSettings>(s =>
    {
        // Blanking the secret alone is enough to make the widget hide both the form and the
        // preview.
        if (!withKeys)
            s.ApiSecret = "";
    }, async _ =>
    {
        var page = await fixture.Client.GetStringAsync("Admin/Order/Edit/1");

        Assert.Equal(withKeys, page.Contains("action=\"/Admin/ShipStationConnector/UploadOrder\""));
        Assert.Equal(withKeys, page.Contains("ShipStation export preview"));
    });

    [Fact]
    public Task NothingForVendors() => fixture.InScopeAsync(async sp =>
    {
        // The work context passed to ActivatorUtilities replaces the registered IWorkContext for
        // this one instance.
        var component = ActivatorUtilities.CreateInstance<ShipStationOrderWidgetViewComponent>(sp, new VendorWorkContext());
        var result = await component.InvokeAsync(AdminWidgetZones.OrderDetailsButtons, new OrderModel { Id = 1 });
        Assert.Equal("", Assert.IsType<ContentViewComponentResult>(result).Content);
    });

    /// <summary>
    /// Returns a non-null vendor and no customer, which makes the component see a vendor user.
    /// </summary>
    private class VendorWorkContext : IWorkContext
    {
        public Task<Customer> GetCurrentCustomerAsync() => Task.FromResult<Customer>(null);
        public Task SetCurrentCustomerAsync(Customer customer = null) => Task.CompletedTask;
        public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult(new Vendor());
    }
}
