using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MelveVo.Plugin.Shipping.ShipStation.Components;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using MelveVo.Plugin.Shipping.ShipStation.Models;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers;

public partial class ShipStationConnectorController : BasePluginController
{
    [AuthorizeAdmin(false)]
    [Area(AreaNames.ADMIN)]
    public async Task<IActionResult> Configure()
    {
        IActionResult result;
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
        {
            result = AccessDeniedView();
        }
        else
        {
            await InstallLocaleResources.UpdateAsync();
            int activeStoreScopeConfigurationAsync = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            ShipStationConnectorSettings settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(activeStoreScopeConfigurationAsync);
            IWebHelper webHelper = _webHelper;
            string storeLocation = webHelper.GetStoreLocation();
            if (activeStoreScopeConfigurationAsync > 0)
            {
                storeLocation = (await _storeService.GetStoreByIdAsync(activeStoreScopeConfigurationAsync)).Url.Trim();
            }
            IShippingRateComputationMethod shippingRateComputationMethod = await _shippingPluginManager.LoadPluginBySystemNameAsync(ShipStationConnectorDefaults.SystemName);
            ConfigureModel model = new ConfigureModel
            {
                Enabled = _shippingPluginManager.IsPluginActive(shippingRateComputationMethod),
                ApiKey = settings.ApiKey,
                ApiSecret = settings.ApiSecret,
                ApiKeyV2 = settings.ApiKeyV2,
                PackingPackageVolume = settings.PackingPackageVolume,
                PackingType = Convert.ToInt32(settings.PackingType),
                PackingTypeValues = await settings.PackingType.ToSelectListAsync(),
                PassDimensions = settings.PassDimensions,
                CarrierNameInDescription = settings.CarrierNameInDescription,
                ActiveStoreScopeConfiguration = activeStoreScopeConfigurationAsync,
                UserName = settings.UserName,
                Password = settings.Password,
                WebhookURL = storeLocation.TrimEnd('/') + "/Plugins/ShipStationConnector/Webhook"
            };
            ConfigureModel configureModel4 = model;
            configureModel4.showDebugInfo = settings.showDebugInfo;
            configureModel4.SerialNumber = settings.SerialNumber;
            configureModel4.EnableCheckingDeliveryStatus = settings.EnableCheckingDeliveryStatus;
            configureModel4.OverwriteShippingMethod = settings.OverwriteShippingMethod;
            configureModel4.NotifyCustomerMode = Convert.ToInt32(settings.NotifyCustomerMode);
            configureModel4.NotifyCustomerModeValues = await settings.NotifyCustomerMode.ToSelectListAsync();
            configureModel4.TreatCollectionPointAsDelivered = settings.TreatCollectionPointAsDelivered;
            configureModel4.DeliveryCheckMaxAgeDays = ((settings.DeliveryCheckMaxAgeDays > 0) ? settings.DeliveryCheckMaxAgeDays : 30);
            configureModel4.DeliveryCheckMinAgeDays = ((settings.DeliveryCheckMinAgeDays >= 0) ? settings.DeliveryCheckMinAgeDays : 1);
            configureModel4.RatesCacheTime = (((settings.RatesCacheTime >= 0) ? (await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.RatesCacheTime))
                            : false) ? settings.RatesCacheTime : 30);
            var enumerable = settings.CarrierDomesticServicesOffered?.Split(new char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate (string idValue)
            {
                return idValue.Trim(new char[2] { '[', ']' });
            });
            List<string> list = enumerable?.ToList() ?? new List<string>();
            enumerable = settings.CarrierInternationalServicesOffered?.Split(new char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate (string idValue)
            {
                return idValue.Trim(new char[2] { '[', ']' });
            });
            List<string> availableSelectedCarrierServices = enumerable?.ToList() ?? new List<string>();
            var enumerable2 = settings.CarrierDomesticPackagesOffered?.Split(new char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate (string idValue)
            {
                return idValue.Trim(new char[2] { '[', ']' });
            });
            List<string> list2 = enumerable2?.ToList() ?? new List<string>();
            enumerable = settings.CarrierInternationalPackagesOffered?.Split(new char[1] { ':' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate (string idValue)
            {
                return idValue.Trim(new char[2] { '[', ']' });
            });
            List<string> availableSelectedCarrierPackages = enumerable?.ToList() ?? new List<string>();
            foreach (CarrierService current in await _shipStationService.GetCarrierServicesAsync(activeStoreScopeConfigurationAsync))
            {
                string value = current.CarrierCode + ".||.||.||." + current.Code;
                string text = current.CarrierName + " - " + current.Name;
                if (current.Domestic)
                {
                    configureModel4.AvailableDomesticCarrierServices.Add((new SelectListItem(text, value)
                    {
                        Selected = list.Contains(value)
                    }));
                }
                if (current.International)
                {
                    configureModel4.AvailableInternationalCarrierServices.Add((new SelectListItem(text, value)
                    {
                        Selected = availableSelectedCarrierServices.Contains(value)
                    }));
                }
            }
            foreach (CarrierPackage current2 in await _shipStationService.GetCarrierPackagesAsync(activeStoreScopeConfigurationAsync))
            {
                string value2 = current2.CarrierCode + ".||.||.||." + current2.Code;
                string text2 = current2.CarrierName + " - " + current2.Name;
                if (current2.Domestic)
                {
                    configureModel4.AvailableDomesticCarrierPackages.Add((new SelectListItem(text2, value2)
                    {
                        Selected = list2.Contains(value2)
                    }));
                }
                if (current2.International)
                {
                    configureModel4.AvailableInternationalCarrierPackages.Add((new SelectListItem(text2, value2)
                    {
                        Selected = availableSelectedCarrierPackages.Contains(value2)
                    }));
                }
            }
            await PrepareSelectedCarrierItemsAsync(configureModel4.AvailableDomesticCarrierServices, list);
            await PrepareSelectedCarrierItemsAsync(configureModel4.AvailableInternationalCarrierServices, availableSelectedCarrierServices);
            await PrepareSelectedCarrierItemsAsync(configureModel4.AvailableDomesticCarrierPackages, list2);
            await PrepareSelectedCarrierItemsAsync(configureModel4.AvailableInternationalCarrierPackages, availableSelectedCarrierPackages);
            if (activeStoreScopeConfigurationAsync > 0)
            {
                configureModel4.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.ApiKey, activeStoreScopeConfigurationAsync);
                configureModel4.ApiSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.ApiSecret, activeStoreScopeConfigurationAsync);
                configureModel4.ApiKeyV2_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.ApiKeyV2, activeStoreScopeConfigurationAsync);
                configureModel4.PackingPackageVolume_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.PackingPackageVolume, activeStoreScopeConfigurationAsync);
                configureModel4.PackingType_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.PackingType, activeStoreScopeConfigurationAsync);
                configureModel4.PassDimensions_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.PassDimensions, activeStoreScopeConfigurationAsync);
                configureModel4.Password_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.Password, activeStoreScopeConfigurationAsync);
                configureModel4.UserName_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.UserName, activeStoreScopeConfigurationAsync);
                configureModel4.EnableCheckingDeliveryStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.EnableCheckingDeliveryStatus, activeStoreScopeConfigurationAsync);
                configureModel4.OverwriteShippingMethod_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.OverwriteShippingMethod, activeStoreScopeConfigurationAsync);
                configureModel4.NotifyCustomerMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.NotifyCustomerMode, activeStoreScopeConfigurationAsync);
                configureModel4.TreatCollectionPointAsDelivered_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.TreatCollectionPointAsDelivered, activeStoreScopeConfigurationAsync);
                configureModel4.DeliveryCheckMaxAgeDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.DeliveryCheckMaxAgeDays, activeStoreScopeConfigurationAsync);
                configureModel4.DeliveryCheckMinAgeDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.DeliveryCheckMinAgeDays, activeStoreScopeConfigurationAsync);
                configureModel4.RatesCacheTime_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.RatesCacheTime, activeStoreScopeConfigurationAsync);
                configureModel4.CarrierNameInDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, (ShipStationConnectorSettings x) => x.CarrierNameInDescription, activeStoreScopeConfigurationAsync);
            }
            await GetBaseData(configureModel4, settings, activeStoreScopeConfigurationAsync);
            configureModel4.LicenseStatus = await _TestData.GetLicenseStatusAsync();
            configureModel4.TrialPeriodEnd = _TestData.GetTrialPeriodEnd();
            configureModel4.StoreUrl = await _TestData.GetStoreUrlAsync();
            await CheckLicense();
            result = View(GetViewPath("Configure"), configureModel4);
        }
        return result;
    }
}
