using MelveVo.Plugin.Shipping.ShipStation.API;
using Microsoft.Extensions.Configuration;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// ShipStation API defaults: user agent and the base address of each API version (from host configuration).
/// </summary>
public static class ShipStationApiDefaults
{
    public const string UserAgent = "MelveVo.ShipStation/1.2.2";

    public const string ApiV1BaseUrlKey = "ShipStation:ApiV1BaseUrl";
    public const string ApiV2BaseUrlKey = "ShipStation:ApiV2BaseUrl";

    /// <summary>
    /// Base address per API version; set by <see cref="Configure"/> at startup.
    /// </summary>
    public static IDictionary<ShipStationApiVersion, string> BaseUrls { get; } = new Dictionary<ShipStationApiVersion, string>();

    public static void Configure(IConfiguration configuration)
    {
        BaseUrls[ShipStationApiVersion.V1] = configuration[ApiV1BaseUrlKey];
        BaseUrls[ShipStationApiVersion.V2] = configuration[ApiV2BaseUrlKey];
    }

    /// <summary>
    /// Base address of an API version (ends with '/'), or null when the host configured none.
    /// </summary>
    public static Uri GetBaseAddress(ShipStationApiVersion apiVersion)
    {
        if (!BaseUrls.TryGetValue(apiVersion, out var url) || string.IsNullOrWhiteSpace(url))
            return null;

        return new Uri(url.EndsWith('/') ? url : url + "/");
    }
}
