/*
 * Tests delivery tracking. The scheduled sync task is run end to end, where it is expected to stop
 * at the licence refusal. The steps after that gate are invoked by reflection:
 * GetTrackingInfoAsync, then MarkShipmentAsDeliveredAsync. Each test first creates its own order
 * and an unshipped shipment with AddOrderAsync. MarkAsync then sets the notify mode, fetches the
 * tracking info, checks its status, marks the shipment and returns the order's notes.
 */
using System.Reflection;
using LicenceServer;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using NopHost;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

// The sync stops at the licence gate; the steps behind it are called by reflection. Labels at the stand-in: ...01 DE, ...03 SP.
[Collection(nameof(HostCollection))]
public class TrackingTests(HostFixture fixture)
{
    private const string Delivered = "9400100000000000000001", AtCollectionPoint = "9400100000000000000003";

    // an order of the test's own, two days old, its one item in a shipment not yet shipped
    private Task<(Order Order, Shipment Shipment)> AddOrderAsync(string trackingNumber, bool pickupInStore = false) => fixture.InScopeAsync(async sp =>
    {
        var order = await HostFixture.AddOrderAsync(sp, o => (o.CreatedOnUtc, o.PickupInStore) = (DateTime.UtcNow.AddDays(-2), pickupInStore), (2, 1));
        // No ShippedDateUtc or DeliveryDateUtc is set, so the shipment starts out unshipped.
        var shipment = new Shipment { OrderId = order.Id, TrackingNumber = trackingNumber, CreatedOnUtc = order.CreatedOnUtc };
        await fixture.Get<IRepository<Shipment>>(sp).InsertAsync(shipment);
        var item = fixture.Get<IRepository<OrderItem>>(sp).Table.Single(i => i.OrderId == order.Id);
        await fixture.Get<IRepository<ShipmentItem>>(sp).InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = 1 });
        return (order, shipment);
    });

    /// <summary>
    /// This invokes a non-public instance method by name and awaits it as a plain Task. Its Result
    /// is read by reflection because the result type is not known statically. A rename of the
    /// target method makes GetMethod return null and fails here.
    /// </summary>
    private static async Task<object> CallAsync(object service, string name, params object[] args)
    {
        var task = (Task)service.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(service, args)!;
        await task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    // the shipment's tracking info from ShipStation (its status checked), the shipment marked; the order's notes
    private Task<IList<OrderNote>> MarkAsync(Order order, Shipment shipment, string status, NotifyCustomerMode mode = NotifyCustomerMode.Always,
        bool? shipStationNotified = null) => fixture.InScopeAsync(async sp =>
    {
        if (shipStationNotified.HasValue) // as the ship notice left it
            await fixture.Get<IGenericAttributeService>(sp).SaveAttributeAsync(shipment, ShipStationShipNotifyService.ShipmentNotifyCustomerAttribute, shipStationNotified.Value);
        // The mode is changed only on this loaded object, which is then passed to the service.
        // Nothing is saved.
        var settings = await fixture.Get<ISettingService>(sp).LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);
        settings.NotifyCustomerMode = mode;
        var service = fixture.Get<IShipStationTrackingService>(sp);
        var info = await CallAsync(service, "GetTrackingInfoAsync", shipment.TrackingNumber, settings);
        Assert.Equal(status, info.GetType().GetProperty("Status")!.GetValue(info));
        // The final argument is true exactly when the status is SP, the collection-point case.
        await CallAsync(service, "MarkShipmentAsDeliveredAsync", order, shipment, settings, info, status == "SP");
        return await fixture.Get<IOrderService>(sp).GetOrderNotesByOrderIdAsync(order.Id);
    });

    [Fact]
    public async Task SyncTaskStopsAtTheLicenceGate()
    {
        var (_, shipment) = await AddOrderAsync(Delivered);
        var logs = fixture.Get<IRepository<LogRecord>>(fixture.Host.Services);
        // The count taken before the run lets Skip look only at log records written by the task.
        var before = logs.Table.Count();

        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => s.EnableCheckingDeliveryStatus = true, async sp =>
            await fixture.Get<ScheduleTaskRunner>(sp).RunTaskAsync(await fixture.Get<IScheduleTaskService>(sp).GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName)));

        Assert.Contains(logs.Table.Skip(before), log => log.Level == "Warning" && log.ShortMessage == LicenceServerApp.RefusalMessage);
        Assert.Null(shipment.ShippedDateUtc ?? shipment.DeliveryDateUtc);
    }

    /// <summary>
    /// DE means delivered. SP without in-store pickup also means delivered, with a collection-point
    /// note. SP with pickup sets only ReadyForPickupDateUtc, leaving no delivery date and the order
    /// not Delivered.
    /// </summary>
    [Theory]
    [InlineData(Delivered, false, "DE", "ShipStation: shipment was delivered.")]
    [InlineData(AtCollectionPoint, false, "SP", "ShipStation: shipment was delivered to a collection point.")]
    [InlineData(AtCollectionPoint, true, "SP", "ShipStation: shipment is ready for pickup.")]
    public async Task LabelStatusMarksTheShipment(string trackingNumber, bool pickupInStore, string status, string note)
    {
        var (order, shipment) = await AddOrderAsync(trackingNumber, pickupInStore);

        Assert.Contains(await MarkAsync(order, shipment, status), n => n.Note == note);
        Assert.Equal((pickupInStore, !pickupInStore, !pickupInStore),
            (shipment.ReadyForPickupDateUtc.HasValue, shipment.DeliveryDateUtc.HasValue, order.ShippingStatus == ShippingStatus.Delivered));
        // The shipped and delivery times are compared with the fixed times carried by the DE
        // label's tracking info.
        if (status == "DE") // the label's dates
            Assert.Equal((new DateTime(2025, 1, 6, 15, 0, 0), new DateTime(2025, 1, 8, 17, 30, 0)), (shipment.ShippedDateUtc!.Value, shipment.DeliveryDateUtc!.Value));
    }

    /// <summary>
    /// Always notifies even when ShipStation recorded false. FollowShipStation notifies when no
    /// attribute was saved and stays silent when it is false. Never stays silent even when it is
    /// true.
    /// </summary>
    [Theory]
    [InlineData(NotifyCustomerMode.Always, false, true)]
    [InlineData(NotifyCustomerMode.FollowShipStation, null, true)]
    [InlineData(NotifyCustomerMode.FollowShipStation, false, false)]
    [InlineData(NotifyCustomerMode.Never, true, false)]
    public async Task CustomerIsNotifiedPerMode(NotifyCustomerMode mode, bool? shipStationNotified, bool notified)
    {
        var (order, shipment) = await AddOrderAsync(Delivered);

        // the host's order processing notes a notification
        Assert.Equal(notified, (await MarkAsync(order, shipment, "DE", mode, shipStationNotified)).Any(n => n.Note == "The customer has been notified."));
    }
}
