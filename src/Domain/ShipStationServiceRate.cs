/*
 * Rate for one carrier service; TotalCost is recomputed on each read as ShipmentCost plus
 * OtherCost, e.g. 7.50 + 1.25 = 8.75.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipStationServiceRate
    {
        public string CarrierCode { get; set; }

        public string CarrierName { get; set; }

        public string ServiceName { get; set; }

        public string ServiceCode { get; set; }

        public decimal ShipmentCost { get; set; }

        public decimal OtherCost { get; set; }

        public decimal TotalCost => ShipmentCost + OtherCost;
    }
}
