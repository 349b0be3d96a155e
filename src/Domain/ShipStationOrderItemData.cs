/*
 * Describes one order line or adjustment line sent to ShipStation. Its weight is read in the
 * order's WeightUnits, and its options are held in a list.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipStationOrderItemData
    {
        /// <summary>
        /// Options starts empty, so an item with no options still has a list to enumerate.
        /// </summary>
        public ShipStationOrderItemData()
        {
            Options = new List<ShipStationOrderItemOption>();
        }

        public int LineItemId { get; set; }

        public string Sku { get; set; }

        public string Name { get; set; }

        public int Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>
        /// The weight is measured using the weight units set on
        /// the order.
        /// </summary>
        public decimal Weight { get; set; }

        public string Upc { get; set; }

        public string Location { get; set; }

        public IList<ShipStationOrderItemOption> Options { get; set; }

        /// <summary>
        /// Marks a line as an adjustment rather than a product line. Both kinds share this type.
        /// </summary>
        public bool Adjustment { get; set; }
    }
}
