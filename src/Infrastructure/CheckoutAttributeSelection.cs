/*
 * Holds one chosen checkout attribute value, with its attribute id, attribute name and price
 * adjustment.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Infrastructure
{
	public class CheckoutAttributeSelection
	{
		public int AttributeId { get; set; }

		public string AttributeName { get; set; }

		public string Value { get; set; }

		/// <summary>
		/// Stays 0 for text-entry attributes, because only predefined values set it.
		/// </summary>
		public decimal PriceAdjustment { get; set; }
	}
}
