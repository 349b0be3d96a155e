namespace MelveVo.Plugin.Shipping.ShipStation.Enumerations
{
    /// <summary>
    /// Kind of a plugin log entry
    /// </summary>
    public enum ShipStationLogType
    {
        ExportOrder = 1
    }
}
