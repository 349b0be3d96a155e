// Stand-in for nopCommerce's Nop.Core.Domain.Customers entities the plugin reads.
namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
}

public class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public string SystemName { get; set; }
}

public class RewardPointsHistory : BaseEntity
{
    public int Points { get; set; }
    public decimal UsedAmount { get; set; }
}
