/*
 * Loads one page of orders for a store, optionally limited to orders with activity in a UTC time
 * window, then narrows them with ApplyFilters and sorts them newest first. An order counts as
 * active in the window if any of these happened in it: the order was created or paid, it got an
 * order note, or one of its shipments was created, shipped or delivered.
 */
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Models;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data.Extensions;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// Represents a ShipStation order export service implementation
    /// </summary>
    public partial class ShipStationOrderExportService : IShipStationOrderExportService
    {
        #region Methods

        /// <summary>
        /// Gets orders
        /// </summary>
        /// <param name="storeId">Store identifier</param>
        /// <param name="updatedFromUtc">Updated from date (UTC); pass null to load all orders</param>
        /// <param name="updatedToUtc">Updated to date (UTC); pass null to load all orders</param>
        /// <param name="settings">ShipStation settings</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>Orders</returns>
        public virtual async Task<IPagedList<Order>> GetOrdersAsync(int storeId,
            DateTime? updatedFromUtc, DateTime? updatedToUtc, ShipStationConnectorSettings settings, int pageIndex, int pageSize)
        {
            // Soft-deleted orders are never returned. A storeId of zero or below keeps orders from
            // every store.
            var query = _orderRepository.Table.Where(order => !order.Deleted);

            //filter by store
            if (storeId > 0)
                query = query.Where(o => o.StoreId == storeId);

            if (updatedFromUtc.HasValue || updatedToUtc.HasValue)
            {
                // A missing bound becomes a far past or far future date, so passing only one end
                // still gives an open-ended window. The window includes from and excludes to.
                var from = updatedFromUtc ?? new DateTime(1900, 1, 1);
                var to = updatedToUtc ?? new DateTime(9999, 1, 1);

                var notes = _orderNoteRepository.Table;
                var shipments = _shipmentRepository.Table;

                // Nullable dates such as PaidDateUtc compare false when null, so such orders can
                // match only through another clause.
                query = query.Where(order => (order.CreatedOnUtc >= from && order.CreatedOnUtc < to)
                    || (order.PaidDateUtc >= from && order.PaidDateUtc < to)
                    || notes.Any(note => note.OrderId == order.Id && (note.CreatedOnUtc >= from && note.CreatedOnUtc < to))
                    || shipments.Any(shipment => shipment.OrderId == order.Id && ((shipment.CreatedOnUtc >= from && shipment.CreatedOnUtc < to)
                        || (shipment.ShippedDateUtc >= from && shipment.ShippedDateUtc < to)
                        || (shipment.DeliveryDateUtc >= from && shipment.DeliveryDateUtc < to))));
            }

            query = ApplyFilters(query, settings);
            // Order Id breaks ties between equal creation times, so page boundaries stay
            // consistent between requests.
            query = query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id);

            return await query.ToPagedListAsync(pageIndex, pageSize);
        }
        #endregion
    }
}
