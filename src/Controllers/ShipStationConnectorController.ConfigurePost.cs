/*
 * Saves the posted configuration form and then re-renders the page through the GET Configure
 * action. It toggles the plugin in the all-stores list of active shipping rate methods and clears
 * cached ShipStation data. It then copies the model onto the settings loaded for the active store
 * scope and saves them field by field, clearing the settings cache only once every save is done.
 * Carrier service and package selections are stored as colon-separated strings, which Configure
 * later splits back into lists. When delivery-status checking is enabled, that check runs before
 * the success notice is set.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using MelveVo.Plugin.Shipping.ShipStation.Models;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers;

public partial class ShipStationConnectorController : BasePluginController
{
    #region Reconfiguration

    /// <summary>
    /// Handles the posted form; both the admin attribute and the permission check below must pass
    /// before anything is saved.
    /// </summary>
    [HttpPost]
    [AuthorizeAdmin(false)]
    [Area(AreaNames.ADMIN)]
    public async Task<IActionResult> Configure(ConfigureModel model)
    {
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
            return AccessDeniedView();

        // An invalid model is not saved. The GET action rebuilds the page from the stored
        // settings, so the posted values are not shown back.
        if (!ModelState.IsValid)
            return await Configure();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeScope);

        // ShippingSettings are loaded without a store id, so enabling or disabling the plugin
        // changes the all-stores list, whatever scope is selected.
        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>();
        // A null list is replaced so that the Contains and Add calls below can run.
        if (shippingSettings.ActiveShippingRateComputationMethodSystemNames == null)
        {
            shippingSettings.ActiveShippingRateComputationMethodSystemNames = new List<string>();
        }
        var activeShippingMethodSystemNames = shippingSettings.ActiveShippingRateComputationMethodSystemNames;
        var enabled = activeShippingMethodSystemNames.Contains(ShipStationConnectorDefaults.SystemName);
        // The setting is written only when the posted checkbox differs from the current state;
        // RemoveAll drops every copy of the system name, so no duplicate entry can keep the plugin
        // active.
        if (model.Enabled != enabled)
        {
            if (model.Enabled)
            {
                activeShippingMethodSystemNames.Add(ShipStationConnectorDefaults.SystemName);
            }
            else
            {
                activeShippingMethodSystemNames.RemoveAll(name => name == ShipStationConnectorDefaults.SystemName);
            }

            await _settingService.SaveSettingAsync(shippingSettings, x => x.ActiveShippingRateComputationMethodSystemNames);
        }

        // clear the token cache when changing credentials
        if (settings.ApiKey != model.ApiKey || settings.ApiSecret != model.ApiSecret)
            await _staticCacheManager.RemoveByPrefixAsync(ShipStationDefaults.ShipStationTokenPrefix);
        else
            await _staticCacheManager.RemoveByPrefixAsync(ShipStationDefaults.ShipStationPrefix);

        // Values are copied onto the scoped settings object first; nothing reaches storage until
        // the save calls below.
        settings.ApiKey = model.ApiKey;
        settings.ApiSecret = model.ApiSecret;
        settings.ApiKeyV2 = model.ApiKeyV2;
        settings.PackingPackageVolume = model.PackingPackageVolume;
        settings.PackingType = (PackingType)model.PackingType;
        settings.PassDimensions = model.PassDimensions;
        settings.Password = model.Password;
        settings.UserName = model.UserName;
        settings.showDebugInfo = model.showDebugInfo;
        // A null or empty serial number is stored as an empty string; any other value has its
        // surrounding whitespace removed.
        settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
        settings.EnableCheckingDeliveryStatus = model.EnableCheckingDeliveryStatus;
        settings.OverwriteShippingMethod = model.OverwriteShippingMethod;
        settings.NotifyCustomerMode = (NotifyCustomerMode)model.NotifyCustomerMode;
        settings.TreatCollectionPointAsDelivered = model.TreatCollectionPointAsDelivered;
        settings.DeliveryCheckMaxAgeDays = model.DeliveryCheckMaxAgeDays;
        settings.DeliveryCheckMinAgeDays = model.DeliveryCheckMinAgeDays;
        // Zero or negative cache times are stored as 0, so -5 becomes 0 while 15 stays 15.
        settings.RatesCacheTime = model.RatesCacheTime > 0 ? model.RatesCacheTime : 0;
        settings.CarrierNameInDescription = model.CarrierNameInDescription;

        // These two settings are saved without a store id, so all stores share them regardless of
        // the selected scope.
        await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo);
        await _settingService.SaveSettingAsync(settings, x => x.SerialNumber);

        // Depending on the override checkbox and the scope, each call either writes the value or
        // removes the store-specific one. The final false skips clearing the settings cache on
        // every single save.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiSecret, model.ApiSecret_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKeyV2, model.ApiKeyV2_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PackingPackageVolume, model.PackingPackageVolume_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PackingType, model.PackingType_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PassDimensions, model.PassDimensions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Password, model.Password_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UserName, model.UserName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableCheckingDeliveryStatus, model.EnableCheckingDeliveryStatus_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OverwriteShippingMethod, model.OverwriteShippingMethod_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.NotifyCustomerMode, model.NotifyCustomerMode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TreatCollectionPointAsDelivered, model.TreatCollectionPointAsDelivered_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DeliveryCheckMaxAgeDays, model.DeliveryCheckMaxAgeDays_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DeliveryCheckMinAgeDays, model.DeliveryCheckMinAgeDays_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RatesCacheTime, model.RatesCacheTime_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CarrierNameInDescription, model.CarrierNameInDescription_OverrideForStore, storeScope, false);

        // Called after the per-store saves and before the carrier selections, using the same
        // settings object and scope.
        await UpdateShipStationSettingsAsync(settings, model, storeScope);

        // Checked values are joined with ':', so ["A","B"] is stored as "A:B"; a null or empty
        // selection stores an empty string, which Configure reads back as no selections.
        if (model.CheckedDomesticCarrierServices != null && model.CheckedDomesticCarrierServices.Any())
            settings.CarrierDomesticServicesOffered = string.Join(':', model.CheckedDomesticCarrierServices.Select(service => string.Concat("", service, "")));
        else
            settings.CarrierDomesticServicesOffered = "";
        // Carrier lists are always written for the active scope with no override checkbox, so at a
        // single-store scope a store-specific value is created.
        await _settingService.SaveSettingAsync(settings, x => x.CarrierDomesticServicesOffered, storeScope, false);

        if (model.CheckedInternationalCarrierServices != null && model.CheckedInternationalCarrierServices.Any())
            settings.CarrierInternationalServicesOffered = string.Join(':', model.CheckedInternationalCarrierServices.Select(service => string.Concat("", service, "")));
        else
            settings.CarrierInternationalServicesOffered = "";
        await _settingService.SaveSettingAsync(settings, x => x.CarrierInternationalServicesOffered, storeScope, false);

        if (model.CheckedDomesticCarrierPackages != null && model.CheckedDomesticCarrierPackages.Any())
            settings.CarrierDomesticPackagesOffered = string.Join(':', model.CheckedDomesticCarrierPackages.Select(service => string.Concat("", service, "")));
        else
            settings.CarrierDomesticPackagesOffered = "";
        await _settingService.SaveSettingAsync(settings, x => x.CarrierDomesticPackagesOffered, storeScope, false);

        if (model.CheckedInternationalCarrierPackages != null && model.CheckedInternationalCarrierPackages.Any())
            settings.CarrierInternationalPackagesOffered = string.Join(':', model.CheckedInternationalCarrierPackages.Select(service => string.Concat("", service, "")));
        else
            settings.CarrierInternationalPackagesOffered = "";
        await _settingService.SaveSettingAsync(settings, x => x.CarrierInternationalPackagesOffered, storeScope, false);

        //now clear settings cache
        await _settingService.ClearCacheAsync();

        // The cached dictionary of all settings is removed as well, so later reads see the values
        // saved above.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // The delivery status check runs only when the posted option is on; turning the option off
        // starts nothing here.
        if (model.EnableCheckingDeliveryStatus)
        {
            await RunCheckingDeliveryStatusAsync();
        }

        // _TestData refreshes its registration after the settings, including the serial number,
        // have been saved.
        await _TestData.RefreshRegisterAsync();

        var resource = await _localizationService.GetResourceAsync("Admin.Configuration.Updated");
        // Passing true keeps the notification for the next request as well as the current one.
        SuccessNotification(resource, true);

        // The GET action rebuilds the model from the saved settings, so the page shows the stored
        // values, including adjusted ones such as a cache time of 0.
        return await Configure();
    }
    #endregion
}
