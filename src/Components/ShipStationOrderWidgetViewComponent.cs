/*
 * Renders the ShipStation button widget in the admin order details button zone. It returns empty
 * content unless the user holds the ManageOrders permission, is not a vendor, the zone matches,
 * and additionalData is an OrderModel for an existing order. It then loads the plugin settings for
 * that order's store and tells the view whether to show the shipping order update.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Shipping.ShipStation.Components;

[ViewComponent(Name = "ShipStationOrderWidget")]
public class ShipStationOrderWidgetViewComponent : NopViewComponent
{
    #region Fields

    private readonly IOrderService _orderService;
    private readonly ISettingService _settingService;
    private readonly NopVersionAdapter _nopVersionAdapter;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public ShipStationOrderWidgetViewComponent(
        ISettingService settingService,
        NopVersionAdapter nopVersionAdapter,
        IOrderService orderService,
        IWorkContext workContext)
    {
        _settingService = settingService;
        _nopVersionAdapter = nopVersionAdapter;
        _orderService = orderService;
        _workContext = workContext;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageOrders))
            return Content("");

        var vendor = await _workContext.GetCurrentVendorAsync();
        if (vendor is not null)
            return Content("");

        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
            return Content("");

        if (additionalData is not Nop.Web.Areas.Admin.Models.Orders.OrderModel model)
            return Content("");

        // An Id of 0 is treated as no order and ends the widget without a lookup.
        if (model.Id == 0)
            return Content("");

        var order = await _orderService.GetOrderByIdAsync(model.Id);

        if (order is null)
            return Content("");

        // Settings are loaded for the order's own store, so multi-store setups use that store's
        // credentials.
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);
        // Only the V1 key and secret are checked here; a configured ApiKeyV2 alone does not enable
        // the update option.
        ViewData["ShowShippingOrderUpdate"] = !string.IsNullOrEmpty(settings.ApiKey) && !string.IsNullOrEmpty(settings.ApiSecret);
        return View(model);
    }

    #endregion
}
