// Stand-in for nopCommerce's Nop.Services.Security (IPermissionService, StandardPermissionProvider): the current
// customer is authorized when one of its roles is "Administrators" or was granted the permission.
using Nop.Core;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>A permission granted to a customer role (nop keeps it as PermissionRecordCustomerRoleMapping).</summary>
public class PermissionGrant : BaseEntity
{
    public string PermissionSystemName { get; set; }
    public int CustomerRoleId { get; set; }
}

public static class StandardPermissionProvider
{
    public const string AdministratorsRoleName = "Administrators";

    public static readonly PermissionRecord AccessAdminPanel = new() { SystemName = "AccessAdminPanel" };

    public static readonly PermissionRecord ManageOrders = new() { SystemName = "ManageOrders" };

    public static readonly PermissionRecord ManageShippingSettings = new() { SystemName = "ManageShippingSettings" };
}

public interface IPermissionService
{
    Task<bool> AuthorizeAsync(PermissionRecord permission);
}

public class PermissionService : IPermissionService
{
    private readonly ICustomerService _customerService;
    private readonly IRepository<PermissionGrant> _permissionGrantRepository;
    private readonly IWorkContext _workContext;

    public PermissionService(ICustomerService customerService, IRepository<PermissionGrant> permissionGrantRepository, IWorkContext workContext)
    {
        _customerService = customerService;
        _permissionGrantRepository = permissionGrantRepository;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(PermissionRecord permission)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (permission == null || customer == null)
            return false;

        var roles = await _customerService.GetCustomerRolesAsync(customer);
        if (roles.Any(r => string.Equals(r.SystemName, StandardPermissionProvider.AdministratorsRoleName, StringComparison.OrdinalIgnoreCase)))
            return true;

        var roleIds = roles.Select(r => r.Id).ToList();
        return _permissionGrantRepository.Table.Any(g => roleIds.Contains(g.CustomerRoleId)
            && string.Equals(g.PermissionSystemName, permission.SystemName, StringComparison.OrdinalIgnoreCase));
    }
}
