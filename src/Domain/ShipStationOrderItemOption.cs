/*
 * Name and value strings of one item option, both null until set.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipStationOrderItemOption
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
