/*
 * Tests the ship-notice path of the store endpoint. Each test creates an order in store 2 and
 * renders a ShipNotice XML string with Notice. ProcessAsync parses and processes that string. The
 * test then reads shipments, shipment items and order notes back through repositories to check the
 * outcome. The cases cover matching items by line id or by SKU, partial notices, quantities above
 * what is left, unknown orders and stores, a notice delivered twice, and XML that is not a ship
 * notice. Every test runs inside a scoped service provider from the fixture.
 */
using Nop.Services.Common;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>Ship notices of the store endpoint behind the licence gate: parse, shipment, items by line id / SKU, once only.</summary>
[Collection(nameof(HostCollection))]
public class ShipNotifyTests(HostFixture fixture)
{
    // the orders live in store 2, so the store 1 feed of other tests never sees their (recent) shipments and notes
    private const int StoreId = 2;

    /// <summary>
    /// Values go into the XML by interpolation with no escaping, so they must stay plain text.
    /// Calling it with no items gives an empty ItemDetail element, which a later test removes with
    /// Replace. An empty LineItemId in a tuple leaves SKU as the only key for matching that item.
    /// </summary>
    private static string Notice(Order order, string tracking, params (string LineItemId, string Sku, int Quantity)[] items) =>
        $"<ShipNotice><OrderID>{order.Id}</OrderID><OrderNumber>{order.CustomOrderNumber}</OrderNumber><Carrier>UPS</Carrier>" +
        $"<Service>UPS Ground</Service><TrackingNumber>{tracking}</TrackingNumber><NotifyCustomer>false</NotifyCustomer>" +
        "<ShipDate>2024-05-01T10:00:00Z</ShipDate><ItemDetail>" +
        string.Concat(items.Select(i => $"<ItemDetailItem><LineItemID>{i.LineItemId}</LineItemID><SKU>{i.Sku}</SKU><Quantity>{i.Quantity}</Quantity></ItemDetailItem>")) +
        "</ItemDetail></ShipNotice>";

    /// <summary>
    /// Parsing is asserted before processing, so a notice that fails to parse fails the test here
    /// and never reaches the processor. The store defaults to 2; only the unknown-store case passes
    /// another value.
    /// </summary>
    private async Task<ShipNotifyResult> ProcessAsync(IServiceProvider sp, string xml, int storeId = StoreId)
    {
        var service = fixture.Get<IShipStationShipNotifyService>(sp);
        Assert.True(service.TryParseShipNotice(xml, out var notice));
        return await service.ProcessShipNoticeAsync(storeId, notice);
    }

    // an order of two shoes and a bottle, with its items
    private async Task<(Order, OrderItem, OrderItem)> AddOrderAsync(IServiceProvider sp)
    {
        // The tuples give the order's two lines. Ordering the items by Id returns them in
        // insertion order, which the tuple at the return statement relies on: the shoe line first,
        // then the bottle.
        var order = await HostFixture.AddOrderAsync(sp, o => o.StoreId = StoreId, (1, 2), (2, 1));
        var items = fixture.Get<IRepository<OrderItem>>(sp).Table.Where(i => i.OrderId == order.Id).OrderBy(i => i.Id).ToList();
        return (order, items[0], items[1]);
    }

    /// <summary>
    /// Shipments come back ordered by Id, so index 0 is the shipment from the first notice
    /// processed.
    /// </summary>
    private List<Shipment> Shipments(IServiceProvider sp, Order order) =>
        fixture.Get<IRepository<Shipment>>(sp).Table.Where(s => s.OrderId == order.Id).OrderBy(s => s.Id).ToList();

    // order item id -> quantity in the shipment
    private Dictionary<int, int> Items(IServiceProvider sp, Shipment shipment) =>
        fixture.Get<IRepository<ShipmentItem>>(sp).Table.Where(i => i.ShipmentId == shipment.Id).ToDictionary(i => i.OrderItemId, i => i.Quantity);

    /// <summary>
    /// The notes are joined into one string so a single Contains can search all of them.
    /// </summary>
    private string Notes(IServiceProvider sp, Order order) =>
        string.Join("\n", fixture.Get<IRepository<OrderNote>>(sp).Table.Where(n => n.OrderId == order.Id).Select(n => n.Note));

    [Fact]
    public Task ShipNoticeShipsTheOrderOnce() => fixture.InScopeAsync(async sp =>
    {
        var (order, shoes, bottle) = await AddOrderAsync(sp);
        // The shoes are matched by line item id with an empty SKU, and the bottle by SKU with an
        // empty line id. The order id in the tracking number keeps it unique between tests.
        var xml = Notice(order, $"T2-TRACK-{order.Id}", (shoes.Id.ToString(), "", 2), ("", "bottle-750", 1));

        Assert.Equal(ShipNotifyResult.Success, await ProcessAsync(sp, xml));

        var shipment = Assert.Single(Shipments(sp, order));
        // The ship date must come back as the notice's timestamp with DateTimeKind.Utc.
        Assert.Equal(($"T2-TRACK-{order.Id}", (DateTime?)new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), ShippingStatus.Shipped),
            (shipment.TrackingNumber, shipment.ShippedDateUtc, order.ShippingStatus));
        // Dictionary equality compares every entry, so both quantities must match exactly and the
        // shipment may hold no other item.
        Assert.Equal(new Dictionary<int, int> { [shoes.Id] = 2, [bottle.Id] = 1 }, Items(sp, shipment));
        Assert.Contains("Carrier: UPS, Service: UPS Ground", shipment.AdminComment);
        var attributes = fixture.Get<IGenericAttributeService>(sp);
        Assert.Equal("UPS", await attributes.GetAttributeAsync<string>(shipment, ShipStationShipNotifyService.ShipmentCarrierAttribute));
        // A default of true means the assertion passes only if the attribute was actually saved as
        // false from NotifyCustomer.
        Assert.False(await attributes.GetAttributeAsync<bool>(shipment, ShipStationShipNotifyService.ShipmentNotifyCustomerAttribute, defaultValue: true));

        // the same notice again (a redelivery) changes nothing
        Assert.Equal(ShipNotifyResult.AlreadyProcessed, await ProcessAsync(sp, xml));
        Assert.Single(Shipments(sp, order));
    });

    /// <summary>
    /// The first notice ships 1 of the 2 shoes, which gives PartiallyShipped. The unmatched NOPE
    /// item is noted with an empty line id, hence "line )". The second notice asks for 5 shoes when
    /// 1 is left: 1 ships and 5 - 1 = 4 are noted as excess. The bottle then matches its SKU in
    /// upper case, and the order becomes Shipped.
    /// </summary>
    [Fact]
    public Task PartialNoticesShipWhatTheyListAndNoteTheRest() => fixture.InScopeAsync(async sp =>
    {
        var (order, shoes, bottle) = await AddOrderAsync(sp);

        // one shoe by a fallback SKU (the manufacturer part number, in another case), an item the order does not hold
        Assert.Equal(ShipNotifyResult.Success, await ProcessAsync(sp, Notice(order, $"T2-P1-{order.Id}", ("", "tr-01", 1), ("", "NOPE", 1))));
        Assert.Equal(new Dictionary<int, int> { [shoes.Id] = 1 }, Items(sp, Shipments(sp, order)[0]));
        Assert.Equal(ShippingStatus.PartiallyShipped, order.ShippingStatus);
        Assert.Contains("(NOPE, line ) has 1 unshipped item(s) not found on the order", Notes(sp, order));

        // the rest: more shoes than are left, and the bottle
        Assert.Equal(ShipNotifyResult.Success, await ProcessAsync(sp, Notice(order, $"T2-P2-{order.Id}", (shoes.Id.ToString(), "", 5), ("", "BOTTLE-750", 1))));
        var shipments = Shipments(sp, order);
        Assert.Equal(2, shipments.Count);
        Assert.Equal(new Dictionary<int, int> { [shoes.Id] = 1, [bottle.Id] = 1 }, Items(sp, shipments[1]));
        Assert.Equal(ShippingStatus.Shipped, order.ShippingStatus);
        Assert.Contains("has 4 unshipped item(s) exceeds the order quantity", Notes(sp, order));
    });

    [Fact]
    public Task NoticeOfAnUnknownOrderOrItemShipsNothing() => fixture.InScopeAsync(async sp =>
    {
        var (order, _, _) = await AddOrderAsync(sp);
        // Id 0 with an unused custom number matches no order.
        var unknown = new Order { Id = 0, CustomOrderNumber = "T2-NO-SUCH-ORDER" };

        Assert.Equal(ShipNotifyResult.OrderNotFound, await ProcessAsync(sp, Notice(unknown, "T2-U", ("", "SHOE-TR-01", 1))));
        // The order exists but in store 2, so the lookup for store 1 does not find it.
        Assert.Equal(ShipNotifyResult.OrderNotFound, await ProcessAsync(sp, Notice(order, $"T2-S-{order.Id}", ("", "SHOE-TR-01", 1)), storeId: 1));
        // The order is found, but its only item matches nothing, so no shipment is made and a note
        // records that.
        Assert.Equal(ShipNotifyResult.NothingShipped, await ProcessAsync(sp, Notice(order, $"T2-N-{order.Id}", ("", "NOPE", 1))));
        Assert.Empty(Shipments(sp, order));
        Assert.Contains("ShipStation ship-notify created no shipment.", Notes(sp, order));
    });

    // an empty item detail ships nothing; a notice without one ships what is left of the order
    [Fact]
    public Task NoticeWithoutItemDetailShipsTheWholeOrder() => fixture.InScopeAsync(async sp =>
    {
        var (order, shoes, bottle) = await AddOrderAsync(sp);
        var xml = Notice(order, $"T2-W-{order.Id}");

        // The notice with an empty item detail returns NothingShipped and is not recorded as
        // processed. That is why the same tracking number succeeds on the next call.
        Assert.Equal(ShipNotifyResult.NothingShipped, await ProcessAsync(sp, xml));
        // Without the element, every quantity still unshipped goes into one shipment: 2 shoes and
        // 1 bottle.
        Assert.Equal(ShipNotifyResult.Success, await ProcessAsync(sp, xml.Replace("<ItemDetail></ItemDetail>", "")));
        Assert.Equal(new Dictionary<int, int> { [shoes.Id] = 2, [bottle.Id] = 1 }, Items(sp, Assert.Single(Shipments(sp, order))));
        Assert.Equal(ShippingStatus.Shipped, order.ShippingStatus);
    });

    /// <summary>
    /// The inputs are whitespace only, a root element that is never closed, and a well-formed
    /// document with the wrong root. Each must make TryParseShipNotice return false.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("<ShipNotice><OrderID>1</OrderID>")]
    [InlineData("<Order><OrderID>1</OrderID></Order>")]
    public async Task BadXmlIsNoShipNotice(string xml) =>
        Assert.False(await fixture.InScopeAsync(sp => Task.FromResult(fixture.Get<IShipStationShipNotifyService>(sp).TryParseShipNotice(xml, out _))));
}
