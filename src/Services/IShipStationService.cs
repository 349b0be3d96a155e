using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// Represents ShipStation service
/// </summary>
public interface IShipStationService
{
    /// <summary>
    /// Gets all carrier services offered in the account
    /// </summary>
    Task<IList<CarrierService>> GetCarrierServicesAsync(int storeId);

    /// <summary>
    /// Gets all carrier packages offered in the account
    /// </summary>
    Task<IList<CarrierPackage>> GetCarrierPackagesAsync(int storeId);

    /// <summary>
    /// Gets all rates offered for a shipment
    /// </summary>
    Task<IList<ShipStationServiceRate>> GetAllRatesAsync(GetShippingOptionRequest shippingOptionRequest);
}
