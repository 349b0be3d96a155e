/*
 * Holds the data for one order as it is exported to ShipStation: totals, customer and notes,
 * addresses, line items and adjustments. The single Status value is turned into two different
 * status strings, one for XML output and one for API output. Item weights are read in the units
 * named by WeightUnits.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipStationOrderData
    {
        /// <summary>
        /// Only the two lists are created here. BillTo, ShipTo and every string property stay null
        /// until they are set.
        /// </summary>
        public ShipStationOrderData()
        {
            Items = new List<ShipStationOrderItemData>();
            Adjustments = new List<ShipStationOrderItemData>();
        }

        public int OrderId { get; set; }

        public int StoreId { get; set; }

        public string OrderNumber { get; set; }

        public DateTime OrderDateUtc { get; set; }

        public DateTime LastModifiedUtc { get; set; }

        public ShipStationOrderStatus Status { get; set; }

        /// <summary>
        /// Status string for XML output. For example, Paid gives "awaiting_shipment". Any status
        /// other than the four listed falls back to "pending_payment".
        /// </summary>
        public string XmlOrderStatus => Status switch
        {
            ShipStationOrderStatus.Unpaid => "awaiting_payment",
            ShipStationOrderStatus.Paid => "awaiting_shipment",
            ShipStationOrderStatus.Shipped => "shipped",
            ShipStationOrderStatus.Cancelled => "cancelled",
            _ => "pending_payment",
        };

        /// <summary>
        /// Status string for API output, mapped separately from the XML one. For example, Paid
        /// gives "processing" and Cancelled gives "refunded". Any other status gives "pending", the
        /// same value as Unpaid.
        /// </summary>
        public string ApiOrderStatus => Status switch
        {
            ShipStationOrderStatus.Unpaid => "pending",
            ShipStationOrderStatus.Paid => "processing",
            ShipStationOrderStatus.Shipped => "completed",
            ShipStationOrderStatus.Cancelled => "refunded",
            _ => "pending"
        };

        public string ShippingMethod { get; set; }

        public string PaymentMethod { get; set; }

        public string CurrencyCode { get; set; }

        public decimal OrderTotal { get; set; }

        public decimal TaxAmount { get; set; }

        public decimal ShippingAmount { get; set; }

        public decimal AmountPaid { get; set; }

        public DateTime? PaymentDateUtc { get; set; }

        public string CustomerEmail { get; set; }

        public string CustomerNotes { get; set; }

        public string InternalNotes { get; set; }

        public bool Gift { get; set; }

        public string GiftMessage { get; set; }

        public string CustomField1 { get; set; }

        public string CustomField2 { get; set; }

        public string CustomField3 { get; set; }

        public string RequestedWarehouse { get; set; }

        public string Source { get; set; }

        public string PackageCode { get; set; }

        public ShipStationAddressData BillTo { get; set; }

        public ShipStationAddressData ShipTo { get; set; }

        /// <summary>
        /// The weight units to use (lbs or kg)
        /// </summary>
        public string WeightUnits { get; set; }

        public IList<ShipStationOrderItemData> Items { get; set; }

        /// <summary>
        /// Uses the same item type as Items, so adjustment entries have the same fields, including
        /// weight, options and the Adjustment flag.
        /// </summary>
        public IList<ShipStationOrderItemData> Adjustments { get; set; }
    }
}
