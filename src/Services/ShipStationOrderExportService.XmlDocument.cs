/*
 * Writes converted orders as a ShipStation custom-store XML document: an Orders root with a pages
 * attribute, then one Order element per order with header fields, a Customer block with bill-to
 * and ship-to addresses, and an Items block holding product lines followed by adjustment lines.
 * Free-text fields go into CDATA sections after characters invalid in XML are removed, while
 * numbers are written with the invariant culture and dates with a fixed en-US pattern. The result
 * comes back as a string whose declaration says UTF-8.
 */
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
            // A fixed en-US culture keeps the "/" and ":" separators of the date pattern
            // regardless of the server culture.
            var ci = new CultureInfo("en-US", false);
            // The unit is title-cased once and passed to every item line, e.g. "ounces" becomes
            // "Ounces"; a null unit becomes "N/A".
            var weightUnitShortName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(order.WeightUnits ?? "N/A");

            await writer.WriteStartElementAsync(null, "Order", null);
            await WriteElementValueAsync(writer, "OrderID", order.OrderId.ToString(CultureInfo.InvariantCulture));
            await WriteElementValueAsync(writer, "OrderNumber", order.OrderNumber);
            await WriteElementValueAsync(writer, "OrderDate", order.OrderDateUtc.ToString("MM/dd/yyyy HH:mm:ss", ci));
            await WriteElementValueAsync(writer, "OrderStatus", order.XmlOrderStatus);
            await WriteElementValueAsync(writer, "LastModified", order.LastModifiedUtc.ToString("MM/dd/yyyy HH:mm:ss", ci));
            await WriteElementValueAsync(writer, "ShippingMethod", order.ShippingMethod);
            await WriteCDataElement(writer, "PaymentMethod", order.PaymentMethod);
            await WriteCDataElement(writer, "CurrencyCode", order.CurrencyCode);
            // Invariant formatting keeps the decimal separator a dot whatever the server culture.
            await WriteElementValueAsync(writer, "OrderTotal", order.OrderTotal.ToString(CultureInfo.InvariantCulture));
            await WriteElementValueAsync(writer, "TaxAmount", order.TaxAmount.ToString(CultureInfo.InvariantCulture));
            await WriteElementValueAsync(writer, "ShippingAmount", order.ShippingAmount.ToString(CultureInfo.InvariantCulture));
            await WriteCDataElement(writer, "CustomerNotes", order.CustomerNotes);
            await WriteCDataElement(writer, "InternalNotes", order.InternalNotes);
            // Gift and GiftMessage are written only for gift orders.
            if (order.Gift)
            {
                await WriteElementValueAsync(writer, "Gift", "true");
                await WriteCDataElement(writer, "GiftMessage", order.GiftMessage);
            }
            await WriteCDataElement(writer, "CustomField1", order.CustomField1);
            await WriteCDataElement(writer, "CustomField2", order.CustomField2);
            await WriteCDataElement(writer, "CustomField3", order.CustomField3);
            await WriteCDataElement(writer, "RequestedWarehouse", order.RequestedWarehouse);
            await WriteCDataElement(writer, "Source", order.Source);
            await writer.WriteStartElementAsync(null, "Customer", null);
            // CustomerCode carries the customer email.
            await WriteElementValueAsync(writer, "CustomerCode", order.CustomerEmail);
            await writer.WriteStartElementAsync(null, "BillTo", null);
            // The BillTo and ShipTo wrapper elements are opened and closed here; WriteAddress
            // writes only their contents.
            await WriteAddress(writer, "BillTo", order.BillTo, true);
            await writer.WriteEndElementAsync();
            await writer.WriteStartElementAsync(null, "ShipTo", null);
            await WriteAddress(writer, "ShipTo", order.ShipTo, false);
            await writer.WriteEndElementAsync();
            await writer.WriteEndElementAsync();
            await writer.WriteStartElementAsync(null, "Items", null);
            foreach (var item in order.Items)
            {
                await WriteElementValueAsync(writer, item, weightUnitShortName);
            }
            // Adjustment lines go into the same Items element after the product items, through the
            // same item writer.
            foreach (var item in order.Adjustments)
            {
                await WriteElementValueAsync(writer, item, weightUnitShortName);
            }
            await writer.WriteEndElementAsync();
            // Closes Order; the first end above closes Items.
            await writer.WriteEndElementAsync();
        }

        /// <summary>
        /// Invalid characters are removed first because raw CDATA text is not escaped and would
        /// otherwise make the document unloadable.
        /// </summary>
        private static async Task WriteCDataElement(XmlWriter writer, string name, string value)
        {
            await writer.WriteStartElementAsync(null, name, null);
            await writer.WriteCDataAsync(RemoveInvalidXmlLoadChars(value));
            await writer.WriteEndElementAsync();
        }

        /// <summary>
        /// Writes the orders as one ShipStation XML document
        /// </summary>
        /// <param name="orders">Orders</param>
        /// <param name="pages">Total number of pages</param>
        /// <returns>The XML</returns>
        private static async Task<string> GetXmlOrdersDataAsync(IList<ShipStationOrderData> orders, int pages)
        {
            // The XmlWriter must be disposed, at the end of the await using block, before ToString
            // so its buffered output reaches the StringWriter.
            using var stringWriter = new NoBomUtf8StringWriter();
            await using (var writer = XmlWriter.Create(stringWriter, new XmlWriterSettings { Async = true }))
            {
                await writer.WriteStartDocumentAsync();
                await writer.WriteStartElementAsync(null, "Orders", null);
                // The caller passes the page count; a preview passes 1.
                await writer.WriteAttributeStringAsync(null, "pages", null, pages.ToString(CultureInfo.InvariantCulture));
                foreach (var order in orders)
                {
                    await WriteOrderElement(writer, order);
                }
                await writer.WriteEndElementAsync();
                await writer.WriteEndDocumentAsync();
            }

            return stringWriter.ToString();
        }
    }
}
