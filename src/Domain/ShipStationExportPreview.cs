namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    /// <summary>
    /// What an export would send for one order, without sending it
    /// </summary>
    public class ShipStationExportPreview
    {
        public ShipStationExportDecision Decision { get; set; }

        public ShipStationOrderData Order { get; set; }

        public string Xml { get; set; }

        public string Json { get; set; }
    }
}
