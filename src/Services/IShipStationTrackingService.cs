namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation delivery status tracking
/// </summary>
public interface IShipStationTrackingService
{
    /// <summary>
    /// Checks the shipments of every store with delivery checking on.
    /// </summary>
    Task SyncAsync();
}
