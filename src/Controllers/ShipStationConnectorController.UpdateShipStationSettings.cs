/*
 * Copies the plugin's order-export options from the submitted configuration model onto the
 * settings object, then saves each one for the store scope being edited. Both list fields pass
 * through FormatIds or FormatValues before assignment, several form values are cast to their enum
 * types, and the warehouse name is trimmed. All assignments run before any save, because each save
 * reads its value back from the settings object through the key selector. Every save passes false
 * for clearCache, so the settings cache is left untouched here and clearing it is up to the
 * caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Shipping.ShipStation.Models;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers
{
    public partial class ShipStationConnectorController : BasePluginController
    {
        /// <summary>
        /// storeScope is 0 for the all-stores configuration or the identifier of one store. In each
        /// save call below, this value decides whether a store-specific value is written or
        /// removed.
        /// </summary>
        protected virtual async Task UpdateShipStationSettingsAsync(ShipStationConnectorSettings settings, ConfigureModel model, int storeScope)
        {
            // The selected status identifiers and payment method system names are turned into
            // their stored form by FormatIds and FormatValues rather than assigned as they arrive.
            settings.ExportOrderStatusIds = FormatIds(model.ExportOrderStatusIds);
            settings.ExportPaymentStatusIds = FormatIds(model.ExportPaymentStatusIds);
            settings.UnpaidExceptionPaymentMethodSystemNames = FormatValues(model.UnpaidExceptionPaymentMethodSystemNames);
            settings.ExcludePickupInStore = model.ExcludePickupInStore;
            settings.ExcludeOrdersWithoutShippableItems = model.ExcludeOrdersWithoutShippableItems;
            settings.ExcludeZeroTotalOrders = model.ExcludeZeroTotalOrders;
            settings.AlwaysExportCancelledOrders = model.AlwaysExportCancelledOrders;
            settings.MapUnpaidByPaymentStatus = model.MapUnpaidByPaymentStatus;
            settings.MapShippedByShippingStatus = model.MapShippedByShippingStatus;
            // If these model values are integers, the cast accepts any number without throwing,
            // even one that matches no named member of the enum. The range of values that reach
            // the settings therefore depends on what the form can post.
            settings.StatusForPending = (ShipStationOrderStatus)model.StatusForPending;
            settings.StatusForProcessing = (ShipStationOrderStatus)model.StatusForProcessing;
            settings.StatusForComplete = (ShipStationOrderStatus)model.StatusForComplete;
            settings.StatusForOther = (ShipStationOrderStatus)model.StatusForOther;
            settings.SkuSource = (SkuSource)model.SkuSource;
            settings.IncludeItemOptions = model.IncludeItemOptions;
            settings.AppendAttributesToItemName = model.AppendAttributesToItemName;
            settings.IncludeUpc = model.IncludeUpc;
            settings.IncludeWarehouseLocation = model.IncludeWarehouseLocation;
            settings.CustomerNotesSource = (CustomerNotesSource)model.CustomerNotesSource;
            settings.CustomerNotesCheckoutAttributeId = model.CustomerNotesCheckoutAttributeId;
            settings.IncludeAdminNotesInInternalNotes = model.IncludeAdminNotesInInternalNotes;
            settings.IncludePaymentInfoInInternalNotes = model.IncludePaymentInfoInInternalNotes;
            settings.GiftMessageCheckoutAttributeId = model.GiftMessageCheckoutAttributeId;
            // The three custom field sources are set independently. Nothing here stops the same
            // CustomFieldSource from being chosen for more than one field.
            settings.CustomField1Source = (CustomFieldSource)model.CustomField1Source;
            settings.CustomField2Source = (CustomFieldSource)model.CustomField2Source;
            settings.CustomField3Source = (CustomFieldSource)model.CustomField3Source;
            // A new option needs both an assignment in this block and a matching save call below.
            // An assignment without a save only changes the in-memory object.
            settings.IncludeAdjustments = model.IncludeAdjustments;
            settings.IncludeCheckoutAttributes = model.IncludeCheckoutAttributes;
            settings.ExportAmountsInOrderCurrency = model.ExportAmountsInOrderCurrency;
            settings.RequestedWarehouseSource = (RequestedWarehouseSource)model.RequestedWarehouseSource;
            // Null becomes an empty string and surrounding spaces are dropped, so "  Main  " is
            // stored as "Main" and an unset name is stored as "" rather than null.
            settings.RequestedWarehouseName = model.RequestedWarehouseName?.Trim() ?? string.Empty;

            // In nopCommerce's setting service, a save writes the value under the given scope when
            // the override flag is set or storeScope is 0. A save for a store with the flag
            // cleared deletes that store's own value instead. Example: storeScope 3 with
            // ExportOrderStatusIds_OverrideForStore false removes store 3's value, so store 3
            // falls back to the all-stores value.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportOrderStatusIds, model.ExportOrderStatusIds_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportPaymentStatusIds, model.ExportPaymentStatusIds_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UnpaidExceptionPaymentMethodSystemNames, model.UnpaidExceptionPaymentMethodSystemNames_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExcludePickupInStore, model.ExcludePickupInStore_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExcludeOrdersWithoutShippableItems, model.ExcludeOrdersWithoutShippableItems_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExcludeZeroTotalOrders, model.ExcludeZeroTotalOrders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AlwaysExportCancelledOrders, model.AlwaysExportCancelledOrders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MapUnpaidByPaymentStatus, model.MapUnpaidByPaymentStatus_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MapShippedByShippingStatus, model.MapShippedByShippingStatus_OverrideForStore, storeScope, false);
            // Each setting has its own override flag on the model, so one store can override only
            // some options. For example, a store can keep its own StatusForPending while
            // inheriting StatusForComplete from the all-stores configuration.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StatusForPending, model.StatusForPending_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StatusForProcessing, model.StatusForProcessing_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StatusForComplete, model.StatusForComplete_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StatusForOther, model.StatusForOther_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkuSource, model.SkuSource_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeItemOptions, model.IncludeItemOptions_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AppendAttributesToItemName, model.AppendAttributesToItemName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeUpc, model.IncludeUpc_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeWarehouseLocation, model.IncludeWarehouseLocation_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomerNotesSource, model.CustomerNotesSource_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomerNotesCheckoutAttributeId, model.CustomerNotesCheckoutAttributeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeAdminNotesInInternalNotes, model.IncludeAdminNotesInInternalNotes_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludePaymentInfoInInternalNotes, model.IncludePaymentInfoInInternalNotes_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GiftMessageCheckoutAttributeId, model.GiftMessageCheckoutAttributeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomField1Source, model.CustomField1Source_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomField2Source, model.CustomField2Source_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomField3Source, model.CustomField3Source_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeAdjustments, model.IncludeAdjustments_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeCheckoutAttributes, model.IncludeCheckoutAttributes_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportAmountsInOrderCurrency, model.ExportAmountsInOrderCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RequestedWarehouseSource, model.RequestedWarehouseSource_OverrideForStore, storeScope, false);
            // The trimmed name assigned above is the value saved here, so surrounding whitespace
            // typed into the form is not stored.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RequestedWarehouseName, model.RequestedWarehouseName_OverrideForStore, storeScope, false);
        }
    }
}
