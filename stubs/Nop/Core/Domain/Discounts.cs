// Stand-in for nopCommerce's Nop.Core.Domain.Discounts entities and enum the plugin reads.
namespace Nop.Core.Domain.Discounts;

public enum DiscountType
{
    AssignedToOrderTotal = 1,
    AssignedToOrderSubTotal = 20
}

public class Discount : BaseEntity
{
    public string Name { get; set; }
    public string CouponCode { get; set; }
    public DiscountType DiscountType { get; set; }
}

public class DiscountUsageHistory : BaseEntity
{
    public int DiscountId { get; set; }
    public int OrderId { get; set; }
}
