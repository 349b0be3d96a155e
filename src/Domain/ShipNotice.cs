/*
 * Carries one shipment notification for an order: carrier, service, tracking number, dates and
 * cost, plus an optional list of shipped line items. The nullable fields may be absent from a
 * notice.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipNotice
    {
        /// <summary>
        /// Items starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public ShipNotice()
        {
            Items = new List<ShipNoticeItem>();
        }

        public string OrderId { get; set; }

        public string OrderNumber { get; set; }

        public string Carrier { get; set; }

        public string Service { get; set; }

        public string TrackingNumber { get; set; }

        public bool? NotifyCustomer { get; set; }

        public DateTime? ShipDateUtc { get; set; }

        public DateTime? LabelCreateDateUtc { get; set; }

        public decimal? ShippingCost { get; set; }

        public bool HasItemDetail { get; set; }

        public IList<ShipNoticeItem> Items { get; set; }
    }
}
