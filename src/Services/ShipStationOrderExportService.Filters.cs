/*
 * Narrows an order query to the orders the connector settings allow for export. Each status list
 * applies only when it is non-empty. The pickup, zero-total and shippable-item exclusions are
 * added as further Where clauses, so an order must meet every active condition together.
 */
using System.Linq.Expressions;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// Represents implementation of order export service
/// </summary>
public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Methods

    private IQueryable<Order> ApplyFilters(IQueryable<Order> query, ShipStationConnectorSettings settings)
    {
        var cancelledId = (int)OrderStatus.Cancelled;
        var voidedId = (int)PaymentStatus.Voided;
        var refundedId = (int)PaymentStatus.Refunded;
        var authorisedOrPaidIds = AuthorisedOrPaidStatusIds;
        var passCancelled = settings.AlwaysExportCancelledOrders;
        var exceptionMethods = ParseNameList(settings.UnpaidExceptionPaymentMethodSystemNames);

        var orderStatusIds = ParseIdList(settings.ExportOrderStatusIds);
        // Example: with statuses {20} and AlwaysExportCancelledOrders on, a cancelled order with
        // PaidDateUtc set still passes. An unpaid cancelled order whose payment method is outside
        // the exception list is dropped.
        if (orderStatusIds.Any())
            query = query.Where(o => orderStatusIds.Contains(o.OrderStatusId) || (passCancelled && (o.OrderStatusId == cancelledId || o.PaymentStatusId == voidedId || o.PaymentStatusId == refundedId) && (o.PaidDateUtc != null || authorisedOrPaidIds.Contains(o.PaymentStatusId) || exceptionMethods.Contains(o.PaymentMethodSystemName))));

        var paymentStatusIds = ParseIdList(settings.ExportPaymentStatusIds);
        // Unlike the order-status clause, a payment method in the exception list passes here
        // whether or not the order was cancelled.
        if (paymentStatusIds.Any())
            query = query.Where(o => paymentStatusIds.Contains(o.PaymentStatusId) || exceptionMethods.Contains(o.PaymentMethodSystemName) || (passCancelled && (o.OrderStatusId == cancelledId || o.PaymentStatusId == voidedId || o.PaymentStatusId == refundedId) && (o.PaidDateUtc != null || authorisedOrPaidIds.Contains(o.PaymentStatusId))));

        if (settings.ExcludePickupInStore)
            query = query.Where(o => !o.PickupInStore);
        if (settings.ExcludeZeroTotalOrders)
            query = query.Where(o => o.OrderTotal > decimal.Zero);

        if (settings.ExcludeOrdersWithoutShippableItems)
        {
            var items = _orderItemRepository.Table;
            var products = _productRepository.Table;
            // A kept order needs at least one item whose product is ship-enabled. The check runs
            // as a subquery in the same database query rather than as a separate load.
            query = query.Where(o =>
                items.Any(oi => oi.OrderId == o.Id && products.Any(p => p.Id == oi.ProductId && p.IsShipEnabled))
            );
        }

        return query;
    }

    #endregion
}
