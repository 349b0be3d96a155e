namespace MelveVo.Plugin.Shipping.ShipStation.Constants;

/// <summary>
/// Route of the ShipStation custom store endpoint.
/// </summary>
public static class ShipStationConst
{
    public const string PUBLIC_STORE_ROUTE = "Plugin.Shipping.ShipStation.StoreConnector";
    public const string ROUTE_PATH = "Plugins/ShipStationConnector/Webhook";
}
