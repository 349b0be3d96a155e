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

    [HttpPost]
    [AuthorizeAdmin(false)]
    [Area(AreaNames.ADMIN)]
    public async Task<IActionResult> Configure(ConfigureModel model)
    {
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
            return AccessDeniedView();

        if (!ModelState.IsValid)
            return await Configure();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var existedModel = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeScope);

        var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>();
        if (shippingSettings.ActiveShippingRateComputationMethodSystemNames == null)
        {
            shippingSettings.ActiveShippingRateComputationMethodSystemNames = new List<string>();
        }
        var activeShippingMethodSystemNames = shippingSettings.ActiveShippingRateComputationMethodSystemNames;
        var enabled = activeShippingMethodSystemNames.Contains(ShipStationConnectorDefaults.SystemName);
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
        if (existedModel.ApiKey != model.ApiKey || existedModel.ApiSecret != model.ApiSecret)
            await _staticCacheManager.RemoveByPrefixAsync(ShipStationDefaults.ShipStationTokenPrefix);
        else
            await _staticCacheManager.RemoveByPrefixAsync(ShipStationDefaults.ShipStationPrefix);

        existedModel.ApiKey = model.ApiKey;
        existedModel.ApiSecret = model.ApiSecret;
        existedModel.ApiKeyV2 = model.ApiKeyV2;
        existedModel.PackingPackageVolume = model.PackingPackageVolume;
        existedModel.PackingType = (PackingType)model.PackingType;
        existedModel.PassDimensions = model.PassDimensions;
        existedModel.Password = model.Password;
        existedModel.UserName = model.UserName;
        existedModel.showDebugInfo = model.showDebugInfo;
        existedModel.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
        existedModel.EnableCheckingDeliveryStatus = model.EnableCheckingDeliveryStatus;
        existedModel.OverwriteShippingMethod = model.OverwriteShippingMethod;
        existedModel.NotifyCustomerMode = (NotifyCustomerMode)model.NotifyCustomerMode;
        existedModel.TreatCollectionPointAsDelivered = model.TreatCollectionPointAsDelivered;
        existedModel.DeliveryCheckMaxAgeDays = model.DeliveryCheckMaxAgeDays;
        existedModel.DeliveryCheckMinAgeDays = model.DeliveryCheckMinAgeDays;
        existedModel.RatesCacheTime = model.RatesCacheTime > 0 ? model.RatesCacheTime : 0;
        existedModel.CarrierNameInDescription = model.CarrierNameInDescription;

        await _settingService.SaveSettingAsync(existedModel, x => x.showDebugInfo);
        await _settingService.SaveSettingAsync(existedModel, x => x.SerialNumber);

        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.ApiKey, model.ApiKey_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.ApiSecret, model.ApiSecret_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.ApiKeyV2, model.ApiKeyV2_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.PackingPackageVolume, model.PackingPackageVolume_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.PackingType, model.PackingType_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.PassDimensions, model.PassDimensions_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.Password, model.Password_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.UserName, model.UserName_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.EnableCheckingDeliveryStatus, model.EnableCheckingDeliveryStatus_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.OverwriteShippingMethod, model.OverwriteShippingMethod_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.NotifyCustomerMode, model.NotifyCustomerMode_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.TreatCollectionPointAsDelivered, model.TreatCollectionPointAsDelivered_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.DeliveryCheckMaxAgeDays, model.DeliveryCheckMaxAgeDays_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.DeliveryCheckMinAgeDays, model.DeliveryCheckMinAgeDays_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.RatesCacheTime, model.RatesCacheTime_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(existedModel, x => x.CarrierNameInDescription, model.CarrierNameInDescription_OverrideForStore, storeScope, false);

        await UpdateShipStationSettingsAsync(existedModel, model, storeScope);

        if (model.CheckedDomesticCarrierServices != null && model.CheckedDomesticCarrierServices.Any())
            existedModel.CarrierDomesticServicesOffered = string.Join(':', model.CheckedDomesticCarrierServices.Select(service => string.Concat("", service, "")));
        else
            existedModel.CarrierDomesticServicesOffered = "";
        await _settingService.SaveSettingAsync(existedModel, x => x.CarrierDomesticServicesOffered, storeScope, false);

        if (model.CheckedInternationalCarrierServices != null && model.CheckedInternationalCarrierServices.Any())
            existedModel.CarrierInternationalServicesOffered = string.Join(':', model.CheckedInternationalCarrierServices.Select(service => string.Concat("", service, "")));
        else
            existedModel.CarrierInternationalServicesOffered = "";
        await _settingService.SaveSettingAsync(existedModel, x => x.CarrierInternationalServicesOffered, storeScope, false);

        if (model.CheckedDomesticCarrierPackages != null && model.CheckedDomesticCarrierPackages.Any())
            existedModel.CarrierDomesticPackagesOffered = string.Join(':', model.CheckedDomesticCarrierPackages.Select(service => string.Concat("", service, "")));
        else
            existedModel.CarrierDomesticPackagesOffered = "";
        await _settingService.SaveSettingAsync(existedModel, x => x.CarrierDomesticPackagesOffered, storeScope, false);

        if (model.CheckedInternationalCarrierPackages != null && model.CheckedInternationalCarrierPackages.Any())
            existedModel.CarrierInternationalPackagesOffered = string.Join(':', model.CheckedInternationalCarrierPackages.Select(service => string.Concat("", service, "")));
        else
            existedModel.CarrierInternationalPackagesOffered = "";
        await _settingService.SaveSettingAsync(existedModel, x => x.CarrierInternationalPackagesOffered, storeScope, false);

        //now clear settings cache
        await _settingService.ClearCacheAsync();

        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        if (model.EnableCheckingDeliveryStatus)
        {
            await RunCheckingDeliveryStatusAsync();
        }

        await _TestData.RefreshRegisterAsync();

        var resource = await _localizationService.GetResourceAsync("Admin.Configuration.Updated");
        SuccessNotification(resource, true);

        return await Configure();
    }
    #endregion
}
