using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation delivery status tracking
/// </summary>
public interface IShipStationTrackingService
{
    /// <summary>
    /// Checks the delivery status of a shipment and marks it delivered (or ready for pickup).
    /// </summary>
    Task<bool> CheckingDeliveryStatusShipmentAsync(Shipment shipment, Order order = null);

    /// <summary>
    /// Checks the shipments of every store with delivery checking on.
    /// </summary>
    Task SyncAsync();
}
