namespace MelveVo.Plugin.Shipping.ShipStation.API;

/// <summary>
/// Represents the ShipStation API client
/// </summary>
public interface IShipStationApiClient
{
    /// <summary>
    /// Sends a request and returns the raw HTTP result.
    /// </summary>
    Task<ShipStationApiResponse> SendAsync(
        HttpMethod httpMethod,
        ShipStationApiVersion apiVersion,
        string path,
        string body,
        ShipStationConnectorSettings settings,
        ShipStationApiCallPriority priority = ShipStationApiCallPriority.Interactive);
}
