/*
 * Exercises the order export service, resolved from a host request scope, and the ShipStation API
 * app, whose in-memory order list counts uploads. Each test seeds its own order with
 * HostFixture.AddOrderAsync, often under temporarily changed ShipStationConnectorSettings. It then
 * reads either the preview (decision plus XML) or the XML feed and finds its order by
 * CustomOrderNumber with OrderOf. The filter cases compare preview and feed for the same order, so
 * both paths must keep applying one rule set.
 */
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Payments;
using ShipStationApi;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>Order export behind the licence gate: preview, upload, filters, status, SKUs.</summary>
[Collection(nameof(HostCollection))]
public class ExportTests(HostFixture fixture)
{
    private static IShipStationOrderExportService Export(IServiceProvider sp) => sp.GetRequiredService<IShipStationOrderExportService>();

    /// <summary>
    /// Reads the API app's own ShipStationApiState. Tests compare the count before and after an
    /// upload because other tests may already have added orders.
    /// </summary>
    private int Uploaded => fixture.ShipStationApi.Services.GetRequiredService<ShipStationApiState>().Orders.Count;

    /// <summary>
    /// Returns null when the order is absent from the document; the filter test relies on this to
    /// expect a null status. SingleOrDefault still throws if two orders share a number.
    /// </summary>
    private static XElement OrderOf(string xml, Order order) =>
        XDocument.Parse(xml).Root!.Elements("Order").SingleOrDefault(o => (string)o.Element("OrderNumber") == order.CustomOrderNumber);

    [Fact]
    public Task PreviewGivesDecisionAndXmlOfTheOrder() => fixture.InScopeAsync(async sp =>
    {
        // Two lines: product 1 twice and product 3 once. Only the first is expected in the export,
        // since product 3 is the one that is not shipped.
        var order = await HostFixture.AddOrderAsync(sp, null, (1, 2), (3, 1));
        var preview = await Export(sp).GetExportPreviewAsync(order);

        Assert.True(preview.Decision.Include, preview.Decision.Reason);
        var exported = OrderOf(preview.Xml, order);
        // These are the AddOrderAsync defaults for total, tax and shipping excluding tax, so the
        // XML carries the order amounts through unchanged.
        Assert.Equal(("awaiting_shipment", 150.30m, 10.40m, 9.95m),
            ((string)exported.Element("OrderStatus"), (decimal)exported.Element("OrderTotal"), (decimal)exported.Element("TaxAmount"), (decimal)exported.Element("ShippingAmount")));
        var customer = exported.Element("Customer")!;
        Assert.Equal("john.smith@demo-store.test", (string)customer.Element("CustomerCode"));
        Assert.Equal(new[] { "9400 Wilshire Blvd", "Beverly Hills", "CA", "90212", "US" },
            new[] { "Address1", "City", "State", "PostalCode", "Country" }.Select(name => (string)customer.Element("ShipTo")!.Element(name)));
        // the download (not shippable) is left out
        var item = Assert.Single(exported.Element("Items")!.Elements("Item"));
        Assert.Equal(("SHOE-TR-01", 2), ((string)item.Element("SKU"), (int)item.Element("Quantity")));
    });

    [Fact]
    public Task UploadCreatesTheOrderOnShipStation() => fixture.InScopeAsync(async sp =>
    {
        var order = await HostFixture.AddOrderAsync(sp, null, (1, 1));
        var before = Uploaded;

        // An empty string means success; on failure the same method returns the error text, as the
        // next test checks.
        Assert.Equal(string.Empty, await Export(sp).UploadOrderAsync(order));
        Assert.Equal(before + 1, Uploaded);
    });

    [Theory]
    [InlineData("wrong-secret", "authentication failed")]
    [InlineData("", "not configured")]
    public Task UploadReportsErrors(string apiSecret, string error) => fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => s.ApiSecret = apiSecret, async sp =>
    {
        var order = await HostFixture.AddOrderAsync(sp, null, (1, 1));
        var before = Uploaded;

        Assert.Contains(error, await Export(sp).UploadOrderAsync(order));
        Assert.Equal(before, Uploaded);
    });

    // exempt: paid by a method exempt from the payment filter; paid: has a paid date
    [Theory]
    [InlineData(20, 30, false, false, 1, 50, true, null, "awaiting_shipment")]
    [InlineData(10, 10, false, false, 1, 50, false, "Payment status", null)]
    [InlineData(10, 10, true, false, 1, 50, false, null, "awaiting_payment")]
    [InlineData(40, 40, false, false, 1, 50, true, null, "cancelled")]
    [InlineData(40, 10, false, false, 1, 50, false, "Order status", null)]
    [InlineData(20, 30, false, true, 1, 50, true, "Excluded pickup", null)]
    [InlineData(20, 30, false, false, 3, 50, true, "Order has no shippable", null)]
    [InlineData(20, 30, false, false, 1, 0, true, "Excluded zero total", null)]
    public async Task FeedAndPreviewApplyTheSameFilters(int orderStatusId, int paymentStatusId, bool exempt, bool pickup,
        int productId, int total, bool paid, string reason, string xmlStatus)
    {
        // Only order statuses 10, 20 and 30 are exported, one payment method is exempt from the
        // payment filter, and zero totals are excluded. WithSettingsAsync saves the old settings
        // back after the work.
        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s =>
        {
            s.ExportOrderStatusIds = "10,20,30";
            s.UnpaidExceptionPaymentMethodSystemNames = "Payments.Exempt";
            s.ExcludeZeroTotalOrders = true;
        }, async sp =>
        {
            var order = await HostFixture.AddOrderAsync(sp, o =>
            {
                (o.OrderStatusId, o.PaymentStatusId, o.PickupInStore, o.OrderTotal) = (orderStatusId, paymentStatusId, pickup, total);
                o.PaymentMethodSystemName = exempt ? "Payments.Exempt" : o.PaymentMethodSystemName;
                // Traced through the rows: an unpaid order with payment status 10 is skipped for
                // its payment status unless its method is exempt, in which case it is exported as
                // awaiting_payment.
                o.PaidDateUtc = paid ? o.CreatedOnUtc : null;
            }, (productId, 1));

            var decision = (await Export(sp).GetExportPreviewAsync(order)).Decision;
            // The date range brackets the creation date AddOrderAsync sets, so an order that
            // passes the filters is in the feed; excluded orders are missing, and OrderOf then
            // yields null.
            var feed = OrderOf(await Export(sp).GetXmlOrdersAsync(1, new DateTime(2003, 1, 1), new DateTime(2004, 1, 1), 0, 0), order);

            Assert.Equal(reason == null, decision.Include);
            // With no expected reason, the empty prefix always matches, so only Include is
            // checked; a null Reason becomes an empty string first.
            Assert.StartsWith(reason ?? string.Empty, decision.Reason ?? string.Empty);
            // An excluded order must also be absent from the feed. For example, the pickup row
            // expects reason Excluded pickup and a null feed status.
            Assert.Equal(xmlStatus, (string)feed?.Element("OrderStatus"));
        });
    }

    [Theory]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 30, 30, ShipStationOrderStatus.Shipped, "completed")]
    [InlineData(false, true, ShipStationOrderStatus.Paid, 30, 30, ShipStationOrderStatus.Paid, "processing")]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 50, 20, ShipStationOrderStatus.Cancelled, "refunded")]
    [InlineData(true, true, ShipStationOrderStatus.Paid, 10, 20, ShipStationOrderStatus.Unpaid, "pending")]
    [InlineData(true, false, ShipStationOrderStatus.Paid, 10, 20, ShipStationOrderStatus.Paid, "processing")]
    [InlineData(true, true, ShipStationOrderStatus.OnHold, 30, 20, ShipStationOrderStatus.OnHold, "pending")]
    [InlineData(true, true, ShipStationOrderStatus.None, 30, 20, ShipStationOrderStatus.Paid, "processing")]
    public async Task StatusFollowsTheMappingSettings(bool mapShipped, bool mapUnpaid, ShipStationOrderStatus forProcessing,
        int paymentStatusId, int shippingStatusId, ShipStationOrderStatus expected, string apiStatus)
    {
        // The order keeps the Processing order status set by AddOrderAsync, so StatusForProcessing
        // applies: OnHold gives OnHold with pending, while None falls back to Paid with
        // processing.
        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => (s.MapShippedByShippingStatus, s.MapUnpaidByPaymentStatus, s.StatusForProcessing) = (mapShipped, mapUnpaid, forProcessing), async sp =>
        {
            var order = await HostFixture.AddOrderAsync(sp, o => (o.PaymentStatusId, o.ShippingStatusId) = (paymentStatusId, shippingStatusId), (1, 1));
            var preview = await Export(sp).GetExportPreviewAsync(order);

            // The decision and the exported order must report the same status. For example, with
            // mapShipped off, shipping status 30 no longer yields Shipped, so the paid order stays
            // Paid with API status processing.
            Assert.Equal((expected, expected, apiStatus), (preview.Decision.Status, preview.Order.Status, preview.Order.ApiOrderStatus));
        });
    }

    // each product attribute of an item is an option of its own
    [Fact]
    public Task ItemOptionsArePerAttribute() => fixture.InScopeAsync(async sp =>
    {
        var attributes = new[] { new ProductAttribute { Name = "Color" }, new ProductAttribute { Name = "Size" } };
        foreach (var attribute in attributes)
            await sp.GetRequiredService<IRepository<ProductAttribute>>().InsertAsync(attribute);
        var order = await HostFixture.AddOrderAsync(sp, null);
        // Zip pairs each attribute with its value in order, Color with Red and Size with XL, using
        // the ids assigned on insert above, giving one ProductAttribute element per attribute.
        await sp.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = 1, Quantity = 1,
            AttributesXml = "<Attributes>" + string.Concat(attributes.Zip(new[] { "Red", "XL" }, (attribute, value) =>
                $"<ProductAttribute ID=\"{attribute.Id}\"><ProductAttributeValue><Value>{value}</Value></ProductAttributeValue></ProductAttribute>")) + "</Attributes>" });

        var options = OrderOf((await Export(sp).GetExportPreviewAsync(order)).Xml, order).Element("Items")!.Element("Item")!.Element("Options")!.Elements("Option");
        Assert.Equal(new[] { "Color: Red", "Size: XL" }, options.Select(option => $"{(string)option.Element("Name")}: {(string)option.Element("Value")}"));
    });

    [Theory]
    [InlineData(SkuSource.CombinationThenProduct, "C-SKU|P-SKU|P-MPN|C-GTIN")]
    [InlineData(SkuSource.ProductSku, "P-SKU|C-SKU|P-MPN|C-GTIN")]
    [InlineData(SkuSource.ManufacturerPartNumber, "P-MPN|C-SKU|P-SKU|C-GTIN")]
    [InlineData(SkuSource.Gtin, "C-GTIN|C-SKU|P-SKU|P-MPN")]
    [InlineData(SkuSource.OrderItemId, "#|C-SKU|P-SKU|P-MPN|C-GTIN")]
    public async Task SkuComesFromTheSkuSource(SkuSource skuSource, string candidates)
    {
        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => s.SkuSource = skuSource, async sp =>
        {
            // The same attributes XML goes on the combination and on the order item, so the item
            // is expected to resolve to this combination and its C-SKU and C-GTIN.
            const string attributes = "<Attributes><ProductAttribute ID=\"1\"><ProductAttributeValue><Value>Red</Value></ProductAttributeValue></ProductAttribute></Attributes>";
            var product = new Product { Name = "T2 shirt", Sku = "P-SKU", ManufacturerPartNumber = "P-MPN", Gtin = "P-GTIN", IsShipEnabled = true, Weight = 1 };
            await sp.GetRequiredService<IRepository<Product>>().InsertAsync(product);
            // The combination's MPN is empty, and the expected lists carry P-MPN instead. P-GTIN
            // appears in no list; the combination's C-GTIN takes its place.
            await sp.GetRequiredService<IRepository<ProductAttributeCombination>>().InsertAsync(new ProductAttributeCombination
                { ProductId = product.Id, AttributesXml = attributes, Sku = "C-SKU", ManufacturerPartNumber = "", Gtin = "C-GTIN" });
            var order = await HostFixture.AddOrderAsync(sp, null);
            var item = new OrderItem { OrderItemGuid = Guid.NewGuid(), OrderId = order.Id, ProductId = product.Id, Quantity = 1, AttributesXml = attributes };
            await sp.GetRequiredService<IRepository<OrderItem>>().InsertAsync(item);
            // Candidates are pipe-separated in priority order; "#" becomes the order item id,
            // which only exists after the insert above.
            var expected = candidates.Replace("#", item.Id.ToString()).Split('|');

            var exported = OrderOf((await Export(sp).GetExportPreviewAsync(order)).Xml, order);
            // The exported SKU is the first candidate. The rest follow in the order C-SKU, P-SKU,
            // P-MPN, C-GTIN minus the chosen one; for Gtin the list is C-GTIN, C-SKU, P-SKU,
            // P-MPN.
            Assert.Equal(expected[0], (string)exported.Element("Items")!.Element("Item")!.Element("SKU"));
            Assert.Equal(expected, await Export(sp).GetShipStationSkuCandidatesAsync(item, product));
        });
    }
}
