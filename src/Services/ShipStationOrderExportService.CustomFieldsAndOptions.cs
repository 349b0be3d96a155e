/*
 * Supplies three helpers for the order conversion: the value of a configured custom field, the
 * name/value options of an order item's attributes, and the last-modified time of each order.
 * Custom fields and options use data already loaded into the export context or returned by the
 * version adapter and customer service. The modification dates query order notes and shipments
 * directly.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    /// <summary>
    /// Most sources are truncated to 100 characters. Customer id, order GUID and affiliate id are
    /// written as-is, and unknown sources return an empty string.
    /// </summary>
    private async Task<string> ExportCustomFieldAsync(CustomFieldSource source, Order order, Customer customer, Store store, OrderExportContext context, string paymentMethodName)
    {
        switch (source)
        {
            case CustomFieldSource.CouponCodes:
                // Each applied discount contributes its coupon code or, lacking one, its name, and
                // empties and repeats are removed. For example, codes SAVE10 and SAVE10 plus an
                // uncoded discount named Spring give "SAVE10, Spring".
                return Truncate(string.Join(", ",
                        context.OrderDiscounts[order.Id]
                        .Select(d => string.IsNullOrEmpty(d.Item1.CouponCode) ? d.Item1.Name : d.Item1.CouponCode)
                        .Where(code => !string.IsNullOrEmpty(code))
                        .Distinct()), 100);

            case CustomFieldSource.PaymentMethod:
                return Truncate(paymentMethodName, 100);
            case CustomFieldSource.PaymentTransactionId:
                return Truncate(order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, 100);
            case CustomFieldSource.ShippingMethod:
                return Truncate(order.ShippingMethod, 100);
            case CustomFieldSource.CustomerId:
                return order.CustomerId.ToString(CultureInfo.InvariantCulture);
            case CustomFieldSource.CustomerEmail:
                return Truncate(customer?.Email ?? string.Empty, 100);
            case CustomFieldSource.CustomerRoles:
                // Without a customer no roles are looked up and the field is empty.
                if (customer != null)
                {
                    var roles = await _customerService.GetCustomerRolesAsync(customer);
                    return Truncate(string.Join(", ", roles.Select(role => role.Name)), 100);
                }
                return string.Empty;

            case CustomFieldSource.StoreName:
                return Truncate(store?.Name ?? string.Empty, 100);
            case CustomFieldSource.OrderGuid:
                return order.OrderGuid.ToString();
            case CustomFieldSource.CheckoutAttributes:
                return string.IsNullOrEmpty(order.CheckoutAttributesXml) ? string.Empty : Truncate(CleanText(await _nopVersionAdapter.FormatCheckoutAttributesAsync(order.CheckoutAttributesXml, customer, ", ")), 100);
            case CustomFieldSource.VatNumber:
                return Truncate(order.VatNumber, 100);
            case CustomFieldSource.AffiliateId:
                // An affiliate id of 0 or less exports as an empty string.
                return order.AffiliateId > 0 ? order.AffiliateId.ToString(CultureInfo.InvariantCulture) : string.Empty;
            default:
                return string.Empty;
        }
    }

    private async Task<IList<ShipStationOrderItemOption>> GetOptionsAsync(OrderItem orderItem, Customer customer, Store store, Product product)
    {
        var options = new List<ShipStationOrderItemOption>();

        // Formatting needs the attributes plus a customer and a store; if any is missing, the list
        // stays empty.
        if (!string.IsNullOrEmpty(orderItem.AttributesXml) && customer != null && store != null) //order line item with attributes
        {
            // Attributes are formatted one per line with "\n" so each line can be split into an
            // option. Blank lines are dropped by the split.
            var formattedAttributes = await _nopVersionAdapter.FormatProductAttributesAsync(product, orderItem.AttributesXml, customer, store, "\n");
            var lines = (formattedAttributes ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines) //attribute lines
            {
                // Splits at the first ": ", so "Color: Red" gives Name "Color" and Value "Red". A
                // line without the separator, or starting with it, keeps its whole text as the
                // value under a placeholder name.
                var delimiterLocation = line.IndexOf(": ", StringComparison.Ordinal);
                var option = delimiterLocation > 0 ? new ShipStationOrderItemOption
                {
                    Name = CleanText(line[..delimiterLocation]),
                    Value = CleanText(line[(delimiterLocation + 2)..])
                }
                : new ShipStationOrderItemOption
                {
                    Name = "attribute empty name",
                    Value = CleanText(line)
                };

                // Options whose cleaned value is empty are skipped.
                if (!string.IsNullOrEmpty(option.Value)) //option must have value
                    options.Add(option);
            }
        }

        return options;
    }

    /// <summary>
    /// Get the last modified date of each order
    /// </summary>
    /// <param name="orders">Collection of orders</param>
    /// <returns>Collection pair of order Id and date</returns>
    private async Task<Dictionary<int, DateTime>> GetOrderLastModifiedDatesAsync(IList<Order> orders)
    {
        // Starts from the paid date when it is later than creation, else from the creation date.
        // ToDictionary throws if the same order id appears twice.
        var result = orders.ToDictionary(o => o.Id, o => o.PaidDateUtc.HasValue && o.PaidDateUtc.Value > o.CreatedOnUtc
                ? o.PaidDateUtc.Value : o.CreatedOnUtc);

        if (!orders.Any())
            return result;

        var orderIds = orders.Select(o => o.Id).ToArray();

        // The latest note per order is computed in the database by grouping on order id. A later
        // note raises the order's date.
        var notes = await _orderNoteRepository.Table
            .Where(note => orderIds.Contains(note.OrderId)).GroupBy(note => note.OrderId).Select(group => new { OrderId = group.Key, Date = group.Max(note => note.CreatedOnUtc) }).ToListAsync();

        foreach (var note in notes)
            if (note.Date > result[note.OrderId])
                result[note.OrderId] = note.Date;

        var shipments = await _shipmentRepository.Table.Where(shipment => orderIds.Contains(shipment.OrderId)).ToListAsync();
        foreach (var shipment in shipments)
        {
            // A shipment counts by the latest of its created, shipped and delivered dates. Missing
            // dates use DateTime.MinValue so they never win. For example, created day 1, paid day
            // 2, shipped day 4 and a note on day 5 give the day-5 note time.
            var date = new[]
                {
                    shipment.CreatedOnUtc,
                    shipment.ShippedDateUtc ?? DateTime.MinValue,
                    shipment.DeliveryDateUtc ?? DateTime.MinValue
                }.Max();

            if (date > result[shipment.OrderId])
                result[shipment.OrderId] = date;
        }

        return result;
    }
}
