/*
 * Fills the order-export part of the configuration model from ShipStationConnectorSettings. Stored
 * id and name lists are parsed into the model's selections. The matching option lists come from
 * nopCommerce enums, the loaded payment plugins and the checkout attributes returned by
 * _nopVersionAdapter. Each enum-backed setting goes to the view as an int plus a select list built
 * from its enum type. When a single store is in scope, an override flag is set for each setting;
 * Configure calls this method after setting its own fields and flags.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShipStation.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers;

public partial class ShipStationConnectorController : BasePluginController
{
    #region Methods

    /// <summary>
    /// Prepare base data of the configuration model
    /// </summary>
    /// <param name="model">Model</param>
    /// <param name="settings">settings</param>
    /// <param name="storeScope">storeScope</param>
    protected virtual async Task GetBaseData(ConfigureModel model, ShipStationConnectorSettings settings, int storeScope)
    {
        // The stored export order status ids are parsed by ParseIds into the model's selection,
        // while the option list below covers every OrderStatus value.
        model.ExportOrderStatusIds = ParseIds(settings.ExportOrderStatusIds);
        // Pending only fixes the enum type; passing false means the list marks no option as
        // selected, leaving the selection to ExportOrderStatusIds.
        foreach (var item in await OrderStatus.Pending.ToSelectListAsync(false))
            model.AvailableOrderStatuses.Add(item);


        // Payment statuses follow the same pattern, with ExportPaymentStatusIds as the selection.
        model.ExportPaymentStatusIds = ParseIds(settings.ExportPaymentStatusIds);
        foreach (var item in await PaymentStatus.Pending.ToSelectListAsync(false))
            model.AvailablePaymentStatuses.Add(item);

        // ParseValues turns the stored system names into a list; the options start with every
        // payment plugin the manager loads, labelled with its friendly name.
        model.UnpaidExceptionPaymentMethodSystemNames = ParseValues(settings.UnpaidExceptionPaymentMethodSystemNames);
        foreach (var item in await _paymentPluginManager.LoadAllPluginsAsync())
            model.AvailablePaymentMethods.Add(new SelectListItem { Text = item.PluginDescriptor.FriendlyName, Value = item.PluginDescriptor.SystemName });

        //keep selected payment methods that are not available as loaded plugins
        foreach (string systemName in model.UnpaidExceptionPaymentMethodSystemNames)
        {
            // The comparison ignores case, so a stored name that differs from a loaded plugin only
            // in letter case adds no duplicate option. Only unmatched names get an option, and its
            // text and value are both the system name.
            if (!model.AvailablePaymentMethods.Any(item => item.Value.Equals(systemName, StringComparison.OrdinalIgnoreCase)))
            {
                model.AvailablePaymentMethods.Add(new SelectListItem { Text = systemName, Value = systemName });
            }
        }

        // The boolean export filters and mapping switches are copied straight from settings.
        model.ExcludePickupInStore = settings.ExcludePickupInStore;
        model.ExcludeOrdersWithoutShippableItems = settings.ExcludeOrdersWithoutShippableItems;
        model.ExcludeZeroTotalOrders = settings.ExcludeZeroTotalOrders;
        model.AlwaysExportCancelledOrders = settings.AlwaysExportCancelledOrders;
        model.MapUnpaidByPaymentStatus = settings.MapUnpaidByPaymentStatus;
        model.MapShippedByShippingStatus = settings.MapShippedByShippingStatus;

        // The four status mappings are stored as ShipStationOrderStatus values and are shown as
        // ints.
        model.StatusForPending = (int)settings.StatusForPending;
        model.StatusForProcessing = (int)settings.StatusForProcessing;
        model.StatusForComplete = (int)settings.StatusForComplete;
        model.StatusForOther = (int)settings.StatusForOther;

        // One select list, built from the enum type of StatusForPending, serves all four mapping
        // dropdowns; passing false leaves every option unselected.
        model.ShipStationOrderStatusValues = await settings.StatusForPending.ToSelectListAsync(false);
        // The view receives the five status names as one semicolon-separated string in this fixed
        // order: Unpaid, Paid, Cancelled, OnHold, Shipped.
        model.StatusStringsForShipStation = $"{ShipStationOrderStatus.Unpaid};{ShipStationOrderStatus.Paid};{ShipStationOrderStatus.Cancelled};{ShipStationOrderStatus.OnHold};{ShipStationOrderStatus.Shipped}";

        // SkuSource goes to the view as its int value together with an unselected option list
        // built from its enum type.
        model.SkuSource = (int)settings.SkuSource;
        model.SkuSourceValues = await settings.SkuSource.ToSelectListAsync(false);

        model.IncludeItemOptions = settings.IncludeItemOptions;
        model.AppendAttributesToItemName = settings.AppendAttributesToItemName;
        model.IncludeUpc = settings.IncludeUpc;
        model.IncludeWarehouseLocation = settings.IncludeWarehouseLocation;

        model.CustomerNotesSource = (int)settings.CustomerNotesSource;
        model.CustomerNotesSourceValues = await settings.CustomerNotesSource.ToSelectListAsync(false);
        // Both checkout attribute ids are copied as stored, without checking them against the
        // attributes listed below.
        model.CustomerNotesCheckoutAttributeId = settings.CustomerNotesCheckoutAttributeId;
        model.IncludeAdminNotesInInternalNotes = settings.IncludeAdminNotesInInternalNotes;
        model.IncludePaymentInfoInInternalNotes = settings.IncludePaymentInfoInInternalNotes;
        model.GiftMessageCheckoutAttributeId = settings.GiftMessageCheckoutAttributeId;

        model.CustomField1Source = (int)settings.CustomField1Source;
        model.CustomField2Source = (int)settings.CustomField2Source;
        model.CustomField3Source = (int)settings.CustomField3Source;
        // The option list is built once from the enum type of CustomField1Source and shared by the
        // three custom-field dropdowns.
        model.CustomFieldSourceValues = await settings.CustomField1Source.ToSelectListAsync(false);
        model.IncludeAdjustments = settings.IncludeAdjustments;
        model.IncludeCheckoutAttributes = settings.IncludeCheckoutAttributes;

        model.ExportAmountsInOrderCurrency = settings.ExportAmountsInOrderCurrency;

        // RequestedWarehouseSource is an enum shown with its own option list, while
        // RequestedWarehouseName is passed as plain text.
        model.RequestedWarehouseSource = (int)settings.RequestedWarehouseSource;
        model.RequestedWarehouseSourceValues = await settings.RequestedWarehouseSource.ToSelectListAsync(false);
        model.RequestedWarehouseName = settings.RequestedWarehouseName;

        // The first checkout-attribute option has the value "-1" and a localized label; the real
        // attributes follow with their numeric ids.
        model.AvailableCheckoutAttributes.Add(new SelectListItem { Text = await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.Shipping.ShipStation.FromFile.Label"), Value = "-1" });

        // Each attribute arrives as an id and name pair, and the id is formatted as a string for
        // the option value.
        foreach ((int Id, string Name) checkoutAttr in await _nopVersionAdapter.GetAllCheckoutAttributesAsync())
        {
            model.AvailableCheckoutAttributes.Add(new SelectListItem { Text = checkoutAttr.Name, Value = $"{checkoutAttr.Id}" });
        }

        // Override flags apply only at a single-store scope; at scope 0 they are not set here.
        if (storeScope > 0)
        {
            // Each flag reports whether a value exists for this store id; false means the store
            // uses the all-stores value.
            model.ExportOrderStatusIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportOrderStatusIds, storeScope);
            model.ExportPaymentStatusIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportPaymentStatusIds, storeScope);
            model.UnpaidExceptionPaymentMethodSystemNames_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnpaidExceptionPaymentMethodSystemNames, storeScope);
            model.ExcludePickupInStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludePickupInStore, storeScope);
            model.ExcludeOrdersWithoutShippableItems_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludeOrdersWithoutShippableItems, storeScope);
            model.ExcludeZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludeZeroTotalOrders, storeScope);
            model.AlwaysExportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AlwaysExportCancelledOrders, storeScope);
            model.MapUnpaidByPaymentStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapUnpaidByPaymentStatus, storeScope);
            model.MapShippedByShippingStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapShippedByShippingStatus, storeScope);

            model.StatusForPending_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StatusForPending, storeScope);
            model.StatusForProcessing_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StatusForProcessing, storeScope);
            model.StatusForComplete_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StatusForComplete, storeScope);
            model.StatusForOther_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StatusForOther, storeScope);

            model.SkuSource_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkuSource, storeScope);

            model.IncludeItemOptions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeItemOptions, storeScope);
            model.AppendAttributesToItemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AppendAttributesToItemName, storeScope);
            model.IncludeUpc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeUpc, storeScope);
            model.IncludeWarehouseLocation_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeWarehouseLocation, storeScope);

            model.CustomerNotesSource_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerNotesSource, storeScope);
            model.CustomerNotesCheckoutAttributeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerNotesCheckoutAttributeId, storeScope);
            model.IncludeAdminNotesInInternalNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeAdminNotesInInternalNotes, storeScope);
            model.IncludePaymentInfoInInternalNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludePaymentInfoInInternalNotes, storeScope);
            model.GiftMessageCheckoutAttributeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GiftMessageCheckoutAttributeId, storeScope);

            model.CustomField1Source_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomField1Source, storeScope);
            model.CustomField2Source_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomField2Source, storeScope);
            model.CustomField3Source_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomField3Source, storeScope);

            model.IncludeAdjustments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeAdjustments, storeScope);
            model.IncludeCheckoutAttributes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IncludeCheckoutAttributes, storeScope);

            model.ExportAmountsInOrderCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportAmountsInOrderCurrency, storeScope);

            model.RequestedWarehouseSource_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestedWarehouseSource, storeScope);
            model.RequestedWarehouseName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestedWarehouseName, storeScope);
        }
    }
    #endregion

}
