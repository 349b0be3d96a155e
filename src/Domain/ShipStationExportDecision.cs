namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    /// <summary>
    /// Whether an order goes to ShipStation, and with which status
    /// </summary>
    public class ShipStationExportDecision
    {
        public bool Include { get; set; }

        public ShipStationOrderStatus Status { get; set; }

        /// <summary>
        /// The reason why the order is not exported
        /// </summary>
        public string Reason { get; set; }
    }
}
