using System.Xml.Linq;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using ShipStationApi;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>Order export behind the licence gate: preview (J6), upload (J7), store feed XML (J9), filters, status, SKUs.</summary>
[Collection(nameof(HostCollection))]
public class ExportTests(HostFixture fixture)
{
    /// <summary>Inserts an order of its own (store 1, processing, paid, created in 2003) with items (product id, quantity).</summary>
    internal static async Task<Order> AddOrderAsync(IServiceProvider sp, Action<Order> setup, params (int ProductId, int Quantity)[] items)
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

    /// <summary>Runs work with changed plugin settings (store 0) and puts the old ones back.</summary>
    private Task WithSettingsAsync(Action<ShipStationConnectorSettings> change, Func<IServiceProvider, Task> work) =>
        fixture.InScopeAsync(async sp =>
        {
            var settingService = sp.GetRequiredService<ISettingService>();
            var saved = await settingService.LoadSettingAsync<ShipStationConnectorSettings>();
            var changed = await settingService.LoadSettingAsync<ShipStationConnectorSettings>();
            change(changed);
            await settingService.SaveSettingAsync(changed);
            try { await work(sp); }
            finally { await settingService.SaveSettingAsync(saved); }
            return 0;
        });

    private static IShipStationOrderExportService Export(IServiceProvider sp) => sp.GetRequiredService<IShipStationOrderExportService>();

    private static XElement OrderOf(string xml, Order order) =>
        XDocument.Parse(xml).Root!.Elements("Order").SingleOrDefault(o => (string)o.Element("OrderNumber") == order.CustomOrderNumber);

    [Fact]
    public async Task PreviewGivesDecisionAndXmlOfTheOrder()
    {
        await fixture.InScopeAsync(async sp =>
        {
            var order = await AddOrderAsync(sp, null, (1, 2), (3, 1));
            var preview = await Export(sp).GetExportPreviewAsync(order);

            Assert.True(preview.Decision.Include, preview.Decision.Reason);
            Assert.Equal(ShipStationOrderStatus.Paid, preview.Decision.Status);
            var xml = OrderOf(preview.Xml, order);
            Assert.Equal("awaiting_shipment", (string)xml.Element("OrderStatus"));
            Assert.Equal(150.30m, (decimal)xml.Element("OrderTotal"));
            Assert.Equal(10.40m, (decimal)xml.Element("TaxAmount"));
            Assert.Equal(9.95m, (decimal)xml.Element("ShippingAmount"));
            var customer = xml.Element("Customer")!;
            Assert.Equal("john.smith@demo-store.test", (string)customer.Element("CustomerCode"));
            Assert.Equal("John Smith", (string)customer.Element("BillTo")!.Element("Name"));
            var shipTo = customer.Element("ShipTo")!;
            Assert.Equal(new[] { "9400 Wilshire Blvd", "Beverly Hills", "CA", "90212", "US" },
                new[] { "Address1", "City", "State", "PostalCode", "Country" }.Select(name => (string)shipTo.Element(name)));
            // the download (not shippable) is left out
            var item = Assert.Single(xml.Element("Items")!.Elements("Item"));
            Assert.Equal("SHOE-TR-01", (string)item.Element("SKU"));
            Assert.Equal(2, (int)item.Element("Quantity"));
            Assert.False(string.IsNullOrEmpty(preview.Json));
            return 0;
        });
    }

    [Fact]
    public async Task UploadCreatesTheOrderOnShipStation()
    {
        var state = fixture.ShipStationApi.Services.GetRequiredService<ShipStationApiState>();
        await fixture.InScopeAsync(async sp =>
        {
            var order = await AddOrderAsync(sp, null, (1, 1));
            var before = state.Orders.Count;

            Assert.Equal(string.Empty, await Export(sp).UploadOrderAsync(order));
            Assert.Equal(before + 1, state.Orders.Count);
            Assert.NotEmpty(state.Orders[^1].Body);
            return 0;
        });
    }

    [Theory]
    [InlineData("wrong-secret", "authentication failed")]
    [InlineData("", "not configured")]
    public async Task UploadReportsErrors(string apiSecret, string error)
    {
        var state = fixture.ShipStationApi.Services.GetRequiredService<ShipStationApiState>();
        await WithSettingsAsync(s => s.ApiSecret = apiSecret, async sp =>
        {
            var order = await AddOrderAsync(sp, null, (1, 1));
            var before = state.Orders.Count;

            Assert.Contains(error, await Export(sp).UploadOrderAsync(order));
            Assert.Equal(before, state.Orders.Count);
        });
    }

    [Fact]
    public async Task StoreFeedListsTheOrdersOfTheDateRange()
    {
        await fixture.InScopeAsync(async sp =>
        {
            DateTime Day(int month, int day) => new(2005, month, day, 12, 0, 0, DateTimeKind.Utc);
            var inRange = await AddOrderAsync(sp, o => o.CreatedOnUtc = Day(6, 10), (1, 1));
            await AddOrderAsync(sp, o => (o.CreatedOnUtc, o.PaidDateUtc) = (Day(5, 10), Day(5, 11)), (1, 1));
            var paidInRange = await AddOrderAsync(sp, o => (o.CreatedOnUtc, o.PaidDateUtc) = (Day(5, 10), Day(6, 5)), (1, 1));
            await AddOrderAsync(sp, o => (o.CreatedOnUtc, o.Deleted) = (Day(6, 12), true), (1, 1));

            var numbers = async (int page, int size) =>
            {
                var root = XDocument.Parse(await Export(sp).GetXmlOrdersAsync(1, Day(6, 1), Day(7, 1), page, size)).Root!;
                return $"{(string)root.Attribute("pages")}: {string.Join(",", root.Elements("Order").Select(o => (string)o.Element("OrderNumber")))}";
            };

            Assert.Equal($"1: {inRange.CustomOrderNumber},{paidInRange.CustomOrderNumber}", await numbers(0, 0));
            Assert.Equal($"2: {paidInRange.CustomOrderNumber}", await numbers(1, 1));
            return 0;
        });
    }

    [Theory]
    [InlineData(20, 30, "Payments.CheckMoneyOrder", false, 1, 50, true, null, "awaiting_shipment")]
    [InlineData(10, 10, "Payments.CheckMoneyOrder", false, 1, 50, false, "Payment status", null)]
    [InlineData(10, 10, "Payments.Exempt", false, 1, 50, false, null, "awaiting_payment")]
    [InlineData(40, 40, "Payments.CheckMoneyOrder", false, 1, 50, true, null, "cancelled")]
    [InlineData(40, 10, "Payments.CheckMoneyOrder", false, 1, 50, false, "Order status", null)]
    [InlineData(20, 30, "Payments.CheckMoneyOrder", true, 1, 50, true, "Excluded pickup", null)]
    [InlineData(20, 30, "Payments.CheckMoneyOrder", false, 3, 50, true, "Order has no shippable", null)]
    [InlineData(20, 30, "Payments.CheckMoneyOrder", false, 1, 0, true, "Excluded zero total", null)]
    public async Task FeedAndPreviewApplyTheSameFilters(int orderStatusId, int paymentStatusId, string paymentMethod, bool pickup,
        int productId, int total, bool paid, string reason, string xmlStatus)
    {
        await WithSettingsAsync(s =>
        {
            s.ExportOrderStatusIds = "10,20,30";
            s.UnpaidExceptionPaymentMethodSystemNames = "Payments.Exempt";
            s.ExcludeZeroTotalOrders = true;
        }, async sp =>
        {
            var order = await AddOrderAsync(sp, o =>
            {
                (o.OrderStatusId, o.PaymentStatusId, o.PaymentMethodSystemName, o.PickupInStore, o.OrderTotal) = (orderStatusId, paymentStatusId, paymentMethod, pickup, total);
                o.PaidDateUtc = paid ? o.CreatedOnUtc : null;
            }, (productId, 1));

            var decision = (await Export(sp).GetExportPreviewAsync(order)).Decision;
            var feed = OrderOf(await Export(sp).GetXmlOrdersAsync(1, new DateTime(2003, 1, 1), new DateTime(2004, 1, 1), 0, 0), order);

            Assert.Equal(reason == null, decision.Include);
            Assert.StartsWith(reason ?? string.Empty, decision.Reason ?? string.Empty);
            Assert.Equal(xmlStatus, (string)feed?.Element("OrderStatus"));
        });
    }

    [Theory]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 30, 30, ShipStationOrderStatus.Shipped)]
    [InlineData(false, true, ShipStationOrderStatus.Paid, 30, 30, ShipStationOrderStatus.Paid)]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 50, 20, ShipStationOrderStatus.Cancelled)]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 10, 20, ShipStationOrderStatus.Unpaid)]
    [InlineData(true, false, ShipStationOrderStatus.Paid, 10, 20, ShipStationOrderStatus.Paid)]
    [InlineData(true, true, ShipStationOrderStatus.OnHold, 30, 20, ShipStationOrderStatus.OnHold)]
    [InlineData(true, true, ShipStationOrderStatus.None, 30, 20, ShipStationOrderStatus.Paid)]
    public async Task StatusFollowsTheMappingSettings(bool mapShipped, bool mapUnpaid, ShipStationOrderStatus forProcessing,
        int paymentStatusId, int shippingStatusId, ShipStationOrderStatus expected)
    {
        await WithSettingsAsync(s => (s.MapShippedByShippingStatus, s.MapUnpaidByPaymentStatus, s.StatusForProcessing) = (mapShipped, mapUnpaid, forProcessing), async sp =>
        {
            var order = await AddOrderAsync(sp, o => (o.PaymentStatusId, o.ShippingStatusId) = (paymentStatusId, shippingStatusId), (1, 1));
            var preview = await Export(sp).GetExportPreviewAsync(order);

            Assert.Equal(expected, preview.Decision.Status);
            Assert.Equal(expected, preview.Order.Status);
        });
    }

    [Theory]
    [InlineData(SkuSource.CombinationThenProduct, "C-SKU|P-SKU|P-MPN|C-GTIN")]
    [InlineData(SkuSource.ProductSku, "P-SKU|C-SKU|P-MPN|C-GTIN")]
    [InlineData(SkuSource.ManufacturerPartNumber, "P-MPN|C-SKU|P-SKU|C-GTIN")]
    [InlineData(SkuSource.Gtin, "C-GTIN|C-SKU|P-SKU|P-MPN")]
    [InlineData(SkuSource.OrderItemId, "#|C-SKU|P-SKU|P-MPN|C-GTIN")]
    public async Task SkuComesFromTheSkuSource(SkuSource skuSource, string candidates)
    {
        await WithSettingsAsync(s => s.SkuSource = skuSource, async sp =>
        {
            const string attributes = "<Attributes><ProductAttribute ID=\"1\"><ProductAttributeValue><Value>Red</Value></ProductAttributeValue></ProductAttribute></Attributes>";
            var product = new Product { Name = "T2 shirt", Sku = "P-SKU", ManufacturerPartNumber = "P-MPN", Gtin = "P-GTIN", IsShipEnabled = true, Weight = 1 };
            await sp.GetRequiredService<IRepository<Product>>().InsertAsync(product);
            await sp.GetRequiredService<IRepository<ProductAttributeCombination>>().InsertAsync(new ProductAttributeCombination
                { ProductId = product.Id, AttributesXml = attributes, Sku = "C-SKU", ManufacturerPartNumber = "", Gtin = "C-GTIN" });
            var order = await AddOrderAsync(sp, null);
            var item = new OrderItem { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = product.Id, Quantity = 1, AttributesXml = attributes };
            await sp.GetRequiredService<IRepository<OrderItem>>().InsertAsync(item);
            var expected = candidates.Replace("#", item.Id.ToString()).Split('|');

            var xml = OrderOf((await Export(sp).GetExportPreviewAsync(order)).Xml, order);
            Assert.Equal(expected[0], (string)xml.Element("Items")!.Element("Item")!.Element("SKU"));
            Assert.Equal(expected, await Export(sp).GetShipStationSkuCandidatesAsync(item, product));
        });
    }
}
