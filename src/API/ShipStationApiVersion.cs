namespace MelveVo.Plugin.Shipping.ShipStation.API;

/// <summary>
/// ShipStation API version
/// </summary>
public enum ShipStationApiVersion
{
    V1,
    V2
}
