namespace MelveVo.Plugin.Shipping.ShipStation.API;

/// <summary>
/// Represents the raw result of a ShipStation API call
/// </summary>
public class ShipStationApiResponse
{
    public bool Success { get; set; }

    public int StatusCode { get; set; }

    public string Body { get; set; }

    public string ErrorMessage { get; set; }

    public bool RateLimited { get; set; }
}
