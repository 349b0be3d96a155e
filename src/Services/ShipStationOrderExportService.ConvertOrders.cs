/*
 * Converts platform orders into ShipStation order data, one entry per input order, in input order.
 * Lookups shared by all orders are loaded once by PrepareOrderExportDataAsync into a context, and
 * each order reads from it. Per order the method builds addresses, amounts, notes, gift and custom
 * fields, then the shippable line items, then adjustment lines, and last the requested warehouse,
 * which depends on the item loop. Amounts pass through ConvertToOrderCurrency with one rate chosen
 * per order.
 */
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// Order Export Service implementation
    /// </summary>
    public partial class ShipStationOrderExportService : IShipStationOrderExportService
    {
        /// <summary>
        /// Convert NopCommerce Resource Orders to lite weight ShipStation orders
        /// </summary>
        /// <param name="orders">NopCommerce Orders</param>
        /// <param name="settings"></param>
        /// <param name="allowOrderCurrency"></param>
        /// <returns>the OrdersResponse formatted orders</returns>
        public async Task<IList<ShipStationOrderData>> ConvertOrders(IList<Order> orders,
            ShipStationConnectorSettings settings, bool allowOrderCurrency)
        {
            var ordersData = new List<ShipStationOrderData>();

            // Empty input returns an empty list before the context is prepared, so no lookups run.
            if (!orders.Any())
                return ordersData;

            var context = await PrepareOrderExportDataAsync(orders, settings);

            foreach (var o in orders)
            {
                var store = await GetStoreAsync(o.StoreId, context);
                var storeUrl = context.StoreUrls[o.StoreId];

                context.Addresses.TryGetValue(o.BillingAddressId, out var billingAddress);
                // An order without a shipping address id ships to its billing address. An id
                // missing from the context leaves the address null, which GetAddressDataAsync
                // turns into empty data.
                context.Addresses.TryGetValue(o.ShippingAddressId ?? o.BillingAddressId, out var shippingAddress);
                context.Customers.TryGetValue(o.CustomerId, out var customer);

                var shipTo = await GetAddressDataAsync(shippingAddress);

                // For pickup-in-store orders whose pickup address is known, the ship-to becomes
                // the pickup location. It keeps the recipient's name, phone and email from the
                // shipping address, and takes the company from it only when the pickup address has
                // none.
                if (o.PickupInStore && o.PickupAddressId.HasValue &&
                    context.Addresses.TryGetValue(o.PickupAddressId.Value, out var pickupAddress))
                {
                    var pickupAddressData = await GetAddressDataAsync(pickupAddress);
                    pickupAddressData.Name = shipTo.Name;
                    pickupAddressData.Phone = shipTo.Phone;
                    pickupAddressData.Email = shipTo.Email;

                    if (string.IsNullOrEmpty(pickupAddressData.Company))
                        pickupAddressData.Company = shipTo.Company;

                    shipTo = pickupAddressData;
                }

                var customerEmail = customer?.Email;
                // Falls back to the billing address email when the customer is missing or has no
                // email.
                if (string.IsNullOrWhiteSpace(customerEmail))
                    customerEmail = billingAddress?.Email;
                // Partially refunded orders still count as paid, and AmountPaid then subtracts the
                // refund. For example, a total of 100 with 20 refunded gives 80 before conversion.
                var paid = o.PaymentStatus == PaymentStatus.Paid || o.PaymentStatus == PaymentStatus.PartiallyRefunded;
                // Order currency is used only when the caller allows it, the setting is on, the
                // stored rate is positive and a currency code exists. Otherwise the rate is 1 and
                // the primary store currency code is sent. For example, a rate of 0 with code EUR
                // falls back to rate 1 and the store currency.
                var useOrderCurrency = allowOrderCurrency && settings.ExportAmountsInOrderCurrency && o.CurrencyRate > 0.00M && !String.IsNullOrEmpty(o.CustomerCurrencyCode);

                var currencyRate = useOrderCurrency
                    ? o.CurrencyRate
                    : 1M;

                var paymentMethod = await GetPaymentMethodFriendlyNameAsync(o.PaymentMethodSystemName, context);

                var internalNotes = context.OrderNotes[o.Id].ToList();

                var newOrder = new ShipStationOrderData
                {
                    OrderId = o.Id,
                    StoreId = o.StoreId,
                    OrderNumber = o.CustomOrderNumber,
                    OrderDateUtc = o.CreatedOnUtc,
                    LastModifiedUtc = context.OrderLastModifiedDate[o.Id],
                    Status = this.ResolveStatus(o, settings),
                    ShippingMethod = Truncate(o.ShippingMethod, 100),
                    PaymentMethod = Truncate(paymentMethod, 50),
                    CurrencyCode = useOrderCurrency ? o.CustomerCurrencyCode : context.PrimaryStoreCurrencyCode,
                    OrderTotal = ConvertToOrderCurrency(o.OrderTotal, ref currencyRate),
                    TaxAmount = ConvertToOrderCurrency(o.OrderTax, ref currencyRate),
                    ShippingAmount = ConvertToOrderCurrency(o.OrderShippingExclTax, ref currencyRate),
                    AmountPaid = paid ? ConvertToOrderCurrency(o.OrderTotal - o.RefundedAmount, ref currencyRate) : 0M,
                    PaymentDateUtc = paid ? o.PaidDateUtc : null,
                    CustomerEmail = customerEmail,
                    BillTo = await GetAddressDataAsync(billingAddress),
                    ShipTo = shipTo,
                    WeightUnits = context.ShippingBaseWeightIn,
                    Source = Truncate($"MelveVo.ShipStation.NopCommerce {store?.Name}".Trim(), 50)
                };

                // Customer notes come either from customer-visible order notes, filtered and
                // combined, or from one checkout attribute truncated to 1000 characters. Any other
                // setting sends an empty string.
                newOrder.CustomerNotes = settings.CustomerNotesSource switch
                {
                    CustomerNotesSource.CustomerVisibleOrderNotes => GetCombinedOrderNotes(GetNonShipStationOrderNotes(internalNotes.Where(n => n.DisplayToCustomer))),
                    CustomerNotesSource.CheckoutAttribute => Truncate(await GetCheckoutAttributesAsync(settings.CustomerNotesCheckoutAttributeId, o.CheckoutAttributesXml), 1000),
                    _ => string.Empty,
                };

                var notes = new List<string>();
                // Internal notes are built as a list: an optional payment line, then admin-only
                // notes, joined at the end. The payment line prefers the capture transaction id
                // over the authorization id and leaves out the transaction part when both are
                // empty.
                if (settings.IncludePaymentInfoInInternalNotes)
                {
                    var paymentTransactionInfo = o.CaptureTransactionId ?? o.AuthorizationTransactionId;

                    notes.Add($"Payment method: {paymentMethod}, status: {o.PaymentStatus}" +
                              $"{(string.IsNullOrEmpty(paymentTransactionInfo) ? string.Empty : $" (transaction: {paymentTransactionInfo})")}");
                }

                if (settings.IncludeAdminNotesInInternalNotes)
                {
                    notes.AddRange(GetNonShipStationOrderNotes(internalNotes.Where(n => !n.DisplayToCustomer)));
                }

                newOrder.InternalNotes = GetCombinedOrderNotes(notes);

                // Gift fields are set only when a gift message attribute is configured. Gift is
                // true only if the truncated message is non-empty.
                if (settings.GiftMessageCheckoutAttributeId > 0)
                {
                    var giftMessage = await GetCheckoutAttributesAsync(settings.GiftMessageCheckoutAttributeId, o.CheckoutAttributesXml);

                    newOrder.GiftMessage = Truncate(giftMessage, 1000);
                    newOrder.Gift = !string.IsNullOrEmpty(newOrder.GiftMessage);
                }

                newOrder.CustomField1 = await ExportCustomFieldAsync(settings.CustomField1Source, o, customer,
                    store, context, paymentMethod);
                newOrder.CustomField2 = await ExportCustomFieldAsync(settings.CustomField2Source, o, customer,
                    store, context, paymentMethod);
                newOrder.CustomField3 = await ExportCustomFieldAsync(settings.CustomField3Source, o, customer,
                    store, context, paymentMethod);

                // Holds the first non-empty warehouse name found among the order's items. It is
                // filled inside the item loop and read after it.
                var requestedWarehouse = string.Empty;

                foreach (var item in context.OrderItems[o.Id])
                {
                    // Items whose product is missing from the context or is not shipping-enabled
                    // are left out of the export entirely.
                    if (!context.Products.TryGetValue(item.ProductId, out var product) || !product.IsShipEnabled)
                        continue;

                    var productAttributeCombination = await FindProductAttributeCombinationAsync(item, product);
                    var itemWeight = item.ItemWeight ?? product.Weight;

                    // Options are fetched when either setting needs them, but they are attached to
                    // the item only if IncludeItemOptions is on. Appending to the name alone does
                    // not export them as options.
                    var options = settings.IncludeItemOptions || settings.AppendAttributesToItemName
                        ? await GetOrderItemOptionsAsync(product, item, customer, store)
                        : new List<ShipStationOrderItemOption>();

                    var name = product.Name;

                    if (settings.AppendAttributesToItemName && options.Any())
                    {
                        // For example, "Shirt" with options Color Red and Size L becomes "Shirt
                        // (Color:Red, Size:L)" before truncation to 200.
                        name += $" ({string.Join(", ", options.Select(o => $"{o.Name}:{o.Value}"))})";
                    }

                    string warehouseName = string.Empty;

                    // The warehouse name is looked up only for products tied to a single
                    // warehouse. Products using multiple warehouses leave it empty.
                    if (settings.IncludeWarehouseLocation || settings.RequestedWarehouseSource == RequestedWarehouseSource.ProductWarehouse)
                    {
                        if (!product.UseMultipleWarehouses && product.WarehouseId > 0)
                        {
                            _ = context.Warehouses.TryGetValue(product.WarehouseId, out warehouseName);
                        }
                    }

                    // Once set, the first warehouse found is kept, so later items with other
                    // warehouses do not change it.
                    requestedWarehouse = !string.IsNullOrEmpty(requestedWarehouse) ? requestedWarehouse : warehouseName ?? string.Empty;

                    // The weight stored on the order item wins over the product weight. It is
                    // scaled by ShippingBaseWeightOut and rounded to 2 decimals away from zero,
                    // and non-positive weights become 0, which the XML writer then omits. UPC
                    // prefers the combination GTIN over the product GTIN.
                    var newItem = new ShipStationOrderItemData
                    {
                        LineItemId = item.Id,
                        Sku = GetOrderItemSku(item, product, productAttributeCombination, settings.SkuSource),
                        Name = Truncate(name, 200),
                        ImageUrl = await GetProductImageUrlAsync(product, item.AttributesXml, o.StoreId,
                            storeUrl),
                        Quantity = item.Quantity,
                        UnitPrice = ConvertToOrderCurrency(item.UnitPriceExclTax, ref currencyRate),
                        Weight = itemWeight > 0 ? Math.Round(itemWeight * context.ShippingBaseWeightOut, 2, MidpointRounding.AwayFromZero) : 0,
                        Upc = settings.IncludeUpc ? Truncate(productAttributeCombination?.Gtin ?? product.Gtin, 50) : string.Empty,
                        Location = settings.IncludeWarehouseLocation ? Truncate(warehouseName, 50) : string.Empty,
                        Options = settings.IncludeItemOptions ? options : new List<ShipStationOrderItemOption>()
                    };

                    newOrder.Items.Add(newItem);
                }

                // Adjustment lines get the same rate as the items, so all amounts of one order
                // stay in one currency.
                var adjustments = await GetAdjustmentItemsAsync(context, o, currencyRate);

                foreach (var adjustment in adjustments)
                {
                    newOrder.Adjustments.Add(adjustment);
                }

                // The requested warehouse is the collected product warehouse, a fixed name from
                // settings, or empty. The first two are truncated to 50 characters.
                newOrder.RequestedWarehouse = settings.RequestedWarehouseSource switch
                {
                    RequestedWarehouseSource.ProductWarehouse => Truncate(requestedWarehouse, 50),
                    RequestedWarehouseSource.FixedName => Truncate(settings.RequestedWarehouseName, 50),
                    _ => string.Empty,
                };

                ordersData.Add(newOrder);
            }

            return ordersData;
        }
    }
}
