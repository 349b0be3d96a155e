/*
 * Turns a platform address into the ShipStation address data used for an order's bill-to and
 * ship-to blocks, looking up state and country through the directory services. It also offers a
 * debug log hook. Each call is independent and shares no state beyond the injected services.
 */
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Shipping;
using System;
using System.Runtime;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// Represents a implementation of service for order exporting
    /// </summary>
    public partial class ShipStationOrderExportService : IShipStationOrderExportService
    {
        #region Methods

        /// <summary>
        /// Log messages
        /// </summary>
        /// <param name="settings">ShipStation settings</param>
        /// <param name="message">Message</param>
        private async Task LogToFileAsync(ShipStationConnectorSettings settings, string message)
        {
            // Nothing is written unless debug info is turned on in the settings and
            // _zendatraLogger is present, so a missing logger is silently skipped.
            if (settings.showDebugInfo && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Generate address data node
        /// </summary>
        /// <param name="address">Address</param>
        /// <returns>Address Data</returns>
        private async Task<ShipStationAddressData> GetAddressDataAsync(Address address)
        {
            // A null address yields an empty data object rather than null, so callers can set
            // properties on the result without a check.
            if (address == null)
                return new ShipStationAddressData();

            var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);

            // First and last name are joined with a space and then trimmed, so a missing last name
            // gives "Ann" and not "Ann ". State prefers the abbreviation, then the name, then an
            // empty string.
            var addressData = new ShipStationAddressData
            {
                Name = $"{address.FirstName} {address.LastName}".Trim(),
                Company = address.Company,
                Phone = address.PhoneNumber,
                Email = address.Email,
                Address1 = address.Address1,
                Address2 = address.Address2 ?? string.Empty,
                City = address.City,
                State = state?.Abbreviation ?? state?.Name ?? string.Empty, 
                PostalCode = address.ZipPostalCode
            };

            var country = await _countryService.GetCountryByAddressAsync(address);

            addressData.Country = country?.TwoLetterIsoCode ?? string.Empty;

            return addressData;
        }

        #endregion
    }
}
