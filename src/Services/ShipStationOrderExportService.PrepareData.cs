/*
 * Builds an OrderExportContext for a batch of orders by loading every related record in bulk
 * queries up front. The results are handed over as lookups and dictionaries keyed by order,
 * product, address or customer id. Optional data such as notes, discounts, gift cards, reward
 * points and warehouses is queried only when a setting needs it. When it is not needed, the
 * context gets an empty lookup or dictionary, so consumers can read it without null checks. The
 * weight conversion and the primary currency code are also resolved once per batch.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation order export service
/// </summary>
public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    /// <summary>
    /// Prepares all data needed to export orders to ShipStation
    /// </summary>
    /// <param name="orders">Orders.</param>
    /// <param name="settings">Settings.</param>
    /// <returns>All necessary data for ShipStation orders export</returns>
    private async Task<OrderExportContext> PrepareOrderExportDataAsync(IList<Order> orders, ShipStationConnectorSettings settings)
    {
        //pre-load all necessary data to avoid multiple database calls
        var orderIds = orders.Select(o => o.Id).ToArray();
        // Items are sorted by Id so each order's group in the lookup keeps a stable line order.
        var orderItems = await _orderItemRepository.Table.Where(oi => orderIds.Contains(oi.OrderId)).OrderBy(oi => oi.Id).ToListAsync();
        var ordersItemLookup = orderItems.ToLookup(oi => oi.OrderId);

        var productIds = ordersItemLookup.SelectMany(group => group).Select(oi => oi.ProductId).Distinct().ToArray();
        var products = await _productRepository.Table.Where(p => productIds.Contains(p.Id)).ToListAsync();
        var productsList = products.ToDictionary(p => p.Id);

        // The address set joins every billing address, any shipping address, and the pickup
        // address only for pickup-in-store orders. Distinct keeps shared ids from being requested
        // twice.
        var addressesIds = orders.Select(o => o.BillingAddressId).Concat(orders.Where(o => o.ShippingAddressId.HasValue).Select(o => o.ShippingAddressId.Value))
            .Concat(orders.Where(o => o.PickupInStore && o.PickupAddressId.HasValue).Select(o => o.PickupAddressId.Value)).Distinct().ToList();
        var ordersAddresses = await _addressRepository.GetByIdsAsync(addressesIds);
        var addresses = ordersAddresses.ToDictionary(a => a.Id);

        var customers = await _customerRepository.GetByIdsAsync(orders.Select(o => o.CustomerId).Distinct().ToList());
        var customersList = customers.ToDictionary(c => c.Id);

        // Notes are needed when customer notes come from customer-visible order notes or when
        // admin notes go into internal notes. They are sorted by creation time, so each order's
        // group reads oldest first.
        var orderNotesLookup = settings.CustomerNotesSource == CustomerNotesSource.CustomerVisibleOrderNotes || settings.IncludeAdminNotesInInternalNotes
            ? (await _orderNoteRepository.Table.Where(n => orderIds.Contains(n.OrderId)).OrderBy(n => n.CreatedOnUtc).ToListAsync()).ToLookup(n => n.OrderId)
            : Enumerable.Empty<OrderNote>().ToLookup(n => n.OrderId);

        // Discounts feed both adjustments and any custom field set to coupon codes, so any one of
        // these four settings triggers the load.
        var loadDiscounts = settings.IncludeAdjustments || settings.CustomField1Source == CustomFieldSource.CouponCodes
            || settings.CustomField2Source == CustomFieldSource.CouponCodes || settings.CustomField3Source == CustomFieldSource.CouponCodes;
        var orderDiscountsLookup = Enumerable.Empty<(Discount discount, int orderId)>().ToLookup(d => d.orderId);
        if (loadDiscounts)
        {
            var discountUsages = await _discountUsageHistoryRepository.Table.Where(u => orderIds.Contains(u.OrderId)).ToListAsync();
            var discountIds = discountUsages.Select(u => u.DiscountId).Distinct().ToArray();
            var discounts = await _discountRepository.GetByIdsAsync(discountIds);
            var discountList = discounts.ToDictionary(d => d.Id);
            // Usages whose discount was not found are dropped. An order with several usages gets
            // one entry per usage.
            orderDiscountsLookup = discountUsages.Where(u => discountList.ContainsKey(u.DiscountId))
                .Select(u => (discountList[u.DiscountId], u.OrderId)).ToLookup(d => d.Item2);
        }

        var orderGiftCardsLookup = Enumerable.Empty<(GiftCardUsageHistory giftCardUsageHistory, GiftCard giftCard)>().ToLookup(g => g.giftCardUsageHistory.UsedWithOrderId);
        var rewardPointsList = new Dictionary<int, RewardPointsHistory>();

        //include adjustments?
        if (settings.IncludeAdjustments)
        {
            var giftCardUsages = await _giftCardUsageHistoryRepository.Table.Where(u => orderIds.Contains(u.UsedWithOrderId)).ToListAsync();
            var giftCards = await _giftCardRepository.GetByIdsAsync(giftCardUsages.Select(u => u.GiftCardId).Distinct().ToList());
            var giftCardList = giftCards.ToDictionary(g => g.Id);
            // GetValueOrDefault keeps a usage even when its gift card was not loaded, pairing it
            // with a null gift card.
            orderGiftCardsLookup = giftCardUsages.Select(u => (u, giftCardList.GetValueOrDefault(u.GiftCardId)))
                .ToLookup(g => g.Item1.UsedWithOrderId);

            // Reward points are keyed by the history entry id each order redeemed, not by order
            // id.
            var rewardPointsIds = orders.Where(o => o.RedeemedRewardPointsEntryId.HasValue).Select(o => o.RedeemedRewardPointsEntryId.Value).Distinct().ToList();
            var rewardPoints = await _rewardPointsHistoryRepository.GetByIdsAsync(rewardPointsIds);
            rewardPointsList = rewardPoints.ToDictionary(r => r.Id);
        }

        var warehouses = new Dictionary<int, string>();
        // Warehouse names are loaded when they are included as a location or used as the requested
        // warehouse source. They map warehouse id to name.
        if (settings.IncludeWarehouseLocation || settings.RequestedWarehouseSource == RequestedWarehouseSource.ProductWarehouse)
        {
            var allWarehouses = await _nopVersionAdapter.GetAllWarehousesAsync();
            warehouses = allWarehouses.ToDictionary(w => w.Id, w => w.Name);
        }

        var (weightUnits, weightRatio) = await GetMeasureWeightRatioAsync();
        // If the primary currency cannot be found, the currency code in the context falls back to
        // an empty string.
        var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        return new OrderExportContext
        {
            Settings = settings,
            OrderItems = ordersItemLookup,
            Products = productsList,
            Addresses = addresses,
            Customers = customersList,
            OrderLastModifiedDate = await GetOrderLastModifiedDatesAsync(orders),
            OrderNotes = orderNotesLookup,
            OrderDiscounts = orderDiscountsLookup,
            GiftCardUsageHistoriesByOrder = orderGiftCardsLookup,
            RewardPointsHistoryToOrders = rewardPointsList,
            Warehouses = warehouses,
            PrimaryStoreCurrencyCode = primaryStoreCurrency?.CurrencyCode ?? string.Empty,
            ShippingBaseWeightIn = weightUnits,
            ShippingBaseWeightOut = weightRatio
        };
    }
}
