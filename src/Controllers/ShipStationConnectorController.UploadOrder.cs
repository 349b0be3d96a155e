/*
 * Handles an admin request to push one order to ShipStation and answers with JSON. Permission,
 * vendor, license, order id and order existence are checked in that order, and each failing check
 * returns success false with a message. Only after all checks pass is the order handed to the
 * export service. The export outcome is reported through a notification kept for the next request,
 * and the JSON then always carries success true.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Shipping.ShipStation.Helpers;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers;

public partial class ShipStationConnectorController : BasePluginController
{
    [HttpPost]
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public async Task<IActionResult> UploadOrder(int orderId = 0)
    {
        // A vendor account is refused even if it holds the ManageOrders permission.
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageOrders) ||
            await IsCurrentVendorAsync())
        {
            var localizedText = await _localizationService.GetResourceAsync(LocalizationHelper.Failed);

            return Json(new { success = false, message = localizedText });
        }

        var licenseStatus = await _TestData.GetLicenseStatusAsync();
        if (licenseStatus == LicenseStatus.Expired ||
            licenseStatus == LicenseStatus.TrialExpired)
        {
            var msg = await _TestData.GetMessageAboutLicenceAsync();

            return Json(new { success = false, message = msg });
        }

        // orderId defaults to 0 when the request does not carry it, so a missing id lands here.
        if (orderId == 0)
        {
            return Json(new { success = false, message = "Invalid order Id" });
        }

        var order = await _orderService.GetOrderByIdAsync(orderId);

        // An order marked Deleted is treated the same as one that does not exist.
        if (order == null || order.Deleted)
        {
            return Json(new { success = false, message = "Order not found" });
        }

        // A null, empty or whitespace-only result means the upload succeeded. Any other text is
        // the error, which is inserted at {0} in the localized failure message.
        var errorMessage = await _shipStationOrderExportService.UploadOrderAsync(order);

        if (string.IsNullOrWhiteSpace(errorMessage))
        {
            var msg = await _localizationService.GetResourceAsync(LocalizationHelper.UploadCompleted);
            SuccessNotification(msg, true);
        }
        else
        {
            var msg = await _localizationService.GetResourceAsync(LocalizationHelper.UploadCompletedWithErrorMessage);
            ErrorNotification(string.Format(msg, errorMessage), true);
        }

        // success true only means the request was handled; whether the upload worked is shown in
        // the notification.
        return Json(new { success = true, message = "" });
    }

    private static readonly string[] s_allowedProxyRequestHeaders =
    {
        LocalizationHelper.St, "User-Agent", "Accept", "Accept-Language", "Accept-Datetime",
        "Origin", "Cache-Control", "Accept-Encoding", "DNT"
    };
}
