using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Attributes;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// Represents the ShipStation order exporter plugin
/// </summary>
public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Utilities

    /// <summary>
    /// Determines whether the order should be exported and returns a decision containing the resolved status and export flag.
    /// </summary>
    /// <param name="order">The order to evaluate.</param>
    /// <param name="settings">Shipstation settings.</param>
    /// <returns>
    /// A <see cref="ShipStationExportDecision"/> indicating whether the order passes all filter checks
    /// and the resolved ShipStation status to export with.
    /// </returns>
    /// <remarks>
    /// Deleted orders are rejected first.
    /// After that, each filter is checked in order: 
    /// by default order status, payment status, custom payment method rule override (bypasses both previous checks),
    /// pickup in store, zero-total orders, and shippable items.
    /// </remarks>
    private async Task<ShipStationExportDecision> ShouldExportOrderAsync(Order order, ShipStationConnectorSettings settings)
    {
        var decision = new ShipStationExportDecision
        {
            Include = true,
            Status = ResolveStatus(order, settings)
        };

        if (order.Deleted)
        {
            Reject("Order deleted");
            return decision;
        }

        var forceExport = WantsCancelledExport(order, settings);

        var allowedOrderStatusIds = ParseIdList(settings.ExportOrderStatusIds);
        if (allowedOrderStatusIds.Any() && !allowedOrderStatusIds.Contains(order.OrderStatusId) && !forceExport)
        {
            Reject($"Order status '{order.OrderStatus}' not in export list");
            return decision;
        }

        var allowedPaymentStatusIds = ParseIdList(settings.ExportPaymentStatusIds);
        if (allowedPaymentStatusIds.Any() && !allowedPaymentStatusIds.Contains(order.PaymentStatusId)
            && !IsExceptionPayment(order, settings) && !forceExport)
        {
            Reject($"Payment status '{order.PaymentStatus}/{order.PaymentMethodSystemName}' not in export list");
            return decision;
        }

        if (settings.ExcludePickupInStore && order.PickupInStore)
        {
            Reject("Excluded pickup in store order");
            return decision;
        }

        if (settings.ExcludeZeroTotalOrders && order.OrderTotal == decimal.Zero)
        {
            Reject("Excluded zero total order");
            return decision;
        }

        if (settings.ExcludeOrdersWithoutShippableItems)
        {
            var productIds = await _orderItemRepository.Table
                .Where(item => item.OrderId == order.Id)
                .Select(item => item.ProductId)
                .ToListAsync();
            var hasShippableItems = await _productRepository.Table
                .AnyAsync(product => productIds.Contains(product.Id) && product.IsShipEnabled);
            if (!hasShippableItems)
            {
                Reject("Order has no shippable items");
                return decision;
            }
        }

        return decision;

        // Rejects the order with the given reason.
        void Reject(string reason)
        {
            decision.Include = false;
            decision.Reason = reason;
        }
    }

    /// <summary>
    /// Gets the adjustment items of an order
    /// </summary>
    /// <param name="context">Export context</param>
    /// <param name="order">Order</param>
    /// <param name="currencyRate">Currency rate</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the list of adjustment items
    /// </returns>
    private async Task<IList<ShipStationOrderItemData>> GetAdjustmentItemsAsync(OrderExportContext context, Order order,
        decimal currencyRate)
    {
        var items = new List<ShipStationOrderItemData>();
        var settings = context.Settings;
        var buildContext = new OrderBuildContext { context = context, order = order, currencyRate = currencyRate };

        if (settings.IncludeAdjustments)
        {
            if (order.OrderSubTotalDiscountExclTax > decimal.Zero)
            {
                items.Add(CreateAdjustmentItem("Subtotal-Discount", AppendDiscountUsageNames("Discount type: order sub total", DiscountType.AssignedToOrderSubTotal, ref buildContext),
                    -order.OrderSubTotalDiscountExclTax, ref buildContext));
            }

            if (order.OrderDiscount > decimal.Zero)
            {
                items.Add(CreateAdjustmentItem("Order-Discount", AppendDiscountUsageNames("Discount type: assigned to order total", DiscountType.AssignedToOrderTotal, ref buildContext),
                    -order.OrderDiscount, ref buildContext));
            }

            foreach (var (giftCardUsageHistory, giftCard) in context.GiftCardUsageHistoriesByOrder[order.Id])
            {
                if (giftCardUsageHistory.UsedValue <= decimal.Zero)
                    continue;

                var couponCode = giftCard?.GiftCardCouponCode ?? string.Empty;
                var couponCodeShow = couponCode.Length > 4 ? "#" + couponCode[^4..] : couponCode;
                items.Add(CreateAdjustmentItem("GiftCard-Credit", $"Gift Card - {couponCodeShow}".Trim(), -giftCardUsageHistory.UsedValue, ref buildContext));
            }

            if (order.RedeemedRewardPointsEntryId is not null && context.RewardPointsHistoryToOrders.TryGetValue(order.RedeemedRewardPointsEntryId.Value, out var rewardPointEntry) && rewardPointEntry.UsedAmount > decimal.Zero)
            {
                items.Add(CreateAdjustmentItem("Reward-Points", $"Redeemed {Math.Abs(rewardPointEntry.Points)} points", -rewardPointEntry.UsedAmount, ref buildContext));
            }

            if (order.PaymentMethodAdditionalFeeExclTax > decimal.Zero)
            {
                items.Add(CreateAdjustmentItem("Handling", "Transaction Fees", order.PaymentMethodAdditionalFeeExclTax, ref buildContext));
            }
        }

        if (settings.IncludeCheckoutAttributes && !string.IsNullOrEmpty(order.CheckoutAttributesXml))
        {
            var selectedAttributes = await _nopVersionAdapter.GetCheckoutAttributeSelectionsAsync(order.CheckoutAttributesXml);
            foreach (var selectedAttribute in selectedAttributes)
            {
                items.Add(CreateAdjustmentItem("ChargeAttributes", $"{selectedAttribute.AttributeName}: {selectedAttribute.Value}".Trim(':', ' '),
                    selectedAttribute.PriceAdjustment, ref buildContext));
            }
        }

        return items;
    }

    /// <summary>
    /// Get checkout attributes
    /// </summary>
    /// <param name="attributeId">Attribute identifier</param>
    /// <param name="attributesXml">Attributes in XML format</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the checkout attributes
    /// </returns>
    private async Task<string> GetCheckoutAttributesAsync(int attributeId, string attributesXml)
    {
        if (attributeId > 0 && !string.IsNullOrEmpty(attributesXml))
        {
            var selections = await _nopVersionAdapter.GetCheckoutAttributeSelectionsAsync(attributesXml);
            var selectedAttributes = selections.Where(selection => selection.AttributeId == attributeId).Select(selection => selection.Value.Trim());

            return string.Join(",", selectedAttributes);
        }

        return string.Empty;
    }

    #endregion
}
