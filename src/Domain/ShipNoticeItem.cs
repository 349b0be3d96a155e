/*
 * Holds one shipped line of a ship notice: its identifier, SKU, name and quantity.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public class ShipNoticeItem
    {
        public string LineItemId { get; set; }

        public string Sku { get; set; }

        public string Name { get; set; }

        public int Quantity { get; set; }
    }
}
