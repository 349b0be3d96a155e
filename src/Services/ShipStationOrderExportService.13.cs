using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    public partial class ShipStationOrderExportService : IShipStationOrderExportService
    {
        private static async Task WriteOrderElement(XmlWriter writer, ShipStationOrderData order)
        {
            var ci = new CultureInfo("en-US", false);
            var weightUnitShortName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(order.WeightUnits ?? "N/A");

            await writer.WriteStartElementAsync(null, "Order", null);
            await WriteElementString(writer, "OrderID", order.OrderId.ToString(CultureInfo.InvariantCulture));
            await WriteElementString(writer, "OrderNumber", order.OrderNumber);
            await WriteElementString(writer, "OrderDate", order.OrderDateUtc.ToString("MM/dd/yyyy HH:mm:ss", ci));
            await WriteElementString(writer, "OrderStatus", order.XmlOrderStatus);
            await WriteElementString(writer, "LastModified", order.LastModifiedUtc.ToString("MM/dd/yyyy HH:mm:ss", ci));
            await WriteElementString(writer, "ShippingMethod", order.ShippingMethod);
            await WriteCDataElement(writer, "PaymentMethod", order.PaymentMethod);
            await WriteCDataElement(writer, "CurrencyCode", order.CurrencyCode);
            await WriteElementString(writer, "OrderTotal", order.OrderTotal.ToString(CultureInfo.InvariantCulture));
            await WriteElementString(writer, "TaxAmount", order.TaxAmount.ToString(CultureInfo.InvariantCulture));
            await WriteElementString(writer, "ShippingAmount", order.ShippingAmount.ToString(CultureInfo.InvariantCulture));
            await WriteCDataElement(writer, "CustomerNotes", order.CustomerNotes);
            await WriteCDataElement(writer, "InternalNotes", order.InternalNotes);
            if (order.Gift)
            {
                await WriteElementString(writer, "Gift", "true");
                await WriteCDataElement(writer, "GiftMessage", order.GiftMessage);
            }
            await WriteCDataElement(writer, "CustomField1", order.CustomField1);
            await WriteCDataElement(writer, "CustomField2", order.CustomField2);
            await WriteCDataElement(writer, "CustomField3", order.CustomField3);
            await WriteCDataElement(writer, "RequestedWarehouse", order.RequestedWarehouse);
            await WriteCDataElement(writer, "Source", order.Source);
            await writer.WriteStartElementAsync(null, "Customer", null);
            await WriteElementString(writer, "CustomerCode", order.CustomerEmail);
            await writer.WriteStartElementAsync(null, "BillTo", null);
            await WriteAddress(writer, true, order.BillTo);
            await writer.WriteEndElementAsync();
            await writer.WriteStartElementAsync(null, "ShipTo", null);
            await WriteAddress(writer, false, order.ShipTo);
            await writer.WriteEndElementAsync();
            await writer.WriteEndElementAsync();
            await writer.WriteStartElementAsync(null, "Items", null);
            foreach (var item in order.Items)
            {
                await WriteItemElement(writer, item, weightUnitShortName);
            }
            foreach (var item in order.Adjustments)
            {
                await WriteItemElement(writer, item, weightUnitShortName);
            }
            await writer.WriteEndElementAsync();
            await writer.WriteEndElementAsync();
        }
    }
}
