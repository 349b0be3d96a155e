/*
 * Sends one order to the ShipStation create-order endpoint and reports the outcome as a string: an
 * empty string means success, and any other text is the error to show. The order goes through the
 * same ConvertOrders path used for batches. It is serialized together with the store's ShipStation
 * store id and posted at interactive priority. The request payload and the response body are
 * gathered into one log entry written through LogStepAsync. WriteAddress writes an address as XML
 * child elements to a writer supplied by the caller.
 */
using System.Text;
using System.Xml;
using MelveVo.Plugin.Shipping.ShipStation.API;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Date;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Public methods

    #region Export orders

    /// <summary>
    /// Export an order to ShipStation by API
    /// </summary>
    async Task<string> IShipStationOrderExportService.ExportOrderAsync(Order order)
    {
        // A null order or missing credentials returns early with a message and writes no step log,
        // so the caller sees only the returned text.
        if (order is null)
            return "Order was null";

        //get connector settings
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);
        // Credentials come from the settings of the order's own store, so a store without a key or
        // secret cannot export even when another store is configured.
        if (string.IsNullOrEmpty(settings.ApiKey) || string.IsNullOrEmpty(settings.ApiSecret))
        {
            return "ShipStation API key or secret is not configured";
        }

        StringBuilder sbLogs = new StringBuilder();
        sbLogs.AppendLine($"Exporting to ShipStation API: /orders/createorder, order #{order.Id}");

        try
        {
            // ConvertOrders takes a list, so the order is wrapped in a one-element list and the
            // single result is taken with First.
            var shipStationOrdersData = await ConvertOrders(new List<Order> { order }, settings, false);

            var payload = GetOrderJson(shipStationOrdersData.First(), await GetShipStationStoreIdAsync(settings, order.StoreId));

            var apiResponse = await _shipStationApiClient.SendAsync(HttpMethod.Post, ShipStationApiVersion.V1,
                "/orders/createorder", payload, settings, ShipStationApiCallPriority.Interactive);

            sbLogs.AppendLine("Sending data to api");
            sbLogs.AppendLine(payload);

            sbLogs.AppendLine("Response from api:");
            sbLogs.AppendLine(apiResponse.Body);

            // On failure the API's error message is returned. On success the empty string at the
            // end tells the caller nothing went wrong.
            if (!apiResponse.Success)
            {
                sbLogs.AppendLine($"Error: {apiResponse.ErrorMessage}");
                await LogStepAsync(settings, sbLogs.ToString());
                return apiResponse.ErrorMessage;
            }

            await LogStepAsync(settings, sbLogs.ToString());
            return string.Empty;

        }
        catch (Exception e)
        {
            // Any exception from conversion, serialization or the call becomes the returned
            // message. It is recorded both in the step log and in the error log with the exception
            // attached.
            sbLogs.AppendLine($"Error: {e.Message}");
            await LogStepAsync(settings, sbLogs.ToString());

            await _logger.ErrorAsync($"Failed to export order #{order.Id} to ShipStation by API: {e.Message}", e);

            return e.Message;
        }

    }

    private static async Task WriteAddress(XmlWriter writer, string name, ShipStationAddressData address, bool isBillingAddress)
    {
        await WriteElementValueAsync(writer, "Name", address.Name);
        await WriteElementValueAsync(writer, "Company", address.Company);
        await WriteElementValueAsync(writer, "Phone", address.Phone);

        // A billing address carries only the email after name, company and phone. A shipping
        // address carries street, city, state, postal code and country instead, so the two never
        // share those fields.
        if (isBillingAddress)
        {
            await WriteElementValueAsync(writer, "Email", address.Email);
        }
        else
        {
            await WriteElementValueAsync(writer, "Address1", address.Address1);
            await WriteElementValueAsync(writer, "Address2", address.Address2);
            await WriteElementValueAsync(writer, "City", address.City);
            await WriteElementValueAsync(writer, "State", address.State);
            await WriteElementValueAsync(writer, "PostalCode", address.PostalCode);
            await WriteElementValueAsync(writer, "Country", address.Country);
        }
    }

    #endregion

    #endregion
}
