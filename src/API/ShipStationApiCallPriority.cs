namespace MelveVo.Plugin.Shipping.ShipStation.API;

/// <summary>
/// Priority of a ShipStation API call (timeout and attempts)
/// </summary>
public enum ShipStationApiCallPriority
{
    Interactive,
    Background
}
