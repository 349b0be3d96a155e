using MelveVo.Plugin.Shipping.ShipStation.Domain;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation ship-notify event notifications
/// </summary>
public interface IShipStationShipNotifyService
{
    /// <summary>
    /// Parses a ShipNotice XML document.
    /// </summary>
    bool TryParseShipNotice(string xml, out ShipNotice shipNotice);

    /// <summary>
    /// Applies a ShipNotice to its order in the given store.
    /// </summary>
    Task<ShipNotifyResult> ProcessShipNoticeAsync(int storeId, ShipNotice shipNotice);
}
