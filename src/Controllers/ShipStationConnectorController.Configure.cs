/*
 * Builds the admin configuration page for the ShipStation connector at the active store scope.
 * Settings are loaded for that scope and copied into a ConfigureModel, with fallback defaults for
 * the delivery-check window and the rate cache time. Carrier services and packages fetched through
 * _shipStationService become domestic and international select lists whose checked state comes
 * from colon-separated settings strings. When a single store is in scope, per-store override flags
 * are set from SettingExistsAsync. GetBaseData then fills the export options, and license data is
 * added before the view is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MelveVo.Plugin.Shipping.ShipStation.Components;
using MelveVo.Plugin.Shipping.ShipStation.Constants;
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
        // Callers without the shipping-settings permission get the access-denied view, and nothing
        // is loaded or updated.
        if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
        {
            result = AccessDeniedView();
        }
        else
        {
            // Locale resources are updated on every visit to the page, before any localized select
            // lists are built below.
            await InstallLocaleResources.UpdateAsync();
            // In nopCommerce a scope of 0 means all stores, while a positive value is a store id;
            // with a store id, the loaded settings include that store's overrides.
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            ShipStationConnectorSettings settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeScope);
            // The webhook base defaults to the current store location and is replaced by the
            // chosen store's own URL when one store is in scope.
            string storeLocation = _webHelper.GetStoreLocation();
            if (storeScope > 0)
            {
                storeLocation = (await _storeService.GetStoreByIdAsync(storeScope)).Url.Trim();
            }
            // Enabled reflects whether the shipping plugin manager currently treats this plugin as
            // active, rather than a value from ShipStationConnectorSettings.
            IShippingRateComputationMethod shippingRateComputationMethod = await _shippingPluginManager.LoadPluginBySystemNameAsync(ShipStationConnectorDefaults.SystemName);
            // WebhookURL trims trailing slashes before adding one, so a store URL with or without
            // a trailing slash gives exactly one slash before ROUTE_PATH.
            ConfigureModel model = new ConfigureModel
            {
                Enabled = _shippingPluginManager.IsPluginActive(shippingRateComputationMethod),
                ApiKey = settings.ApiKey,
                ApiSecret = settings.ApiSecret,
                ApiKeyV2 = settings.ApiKeyV2,
                PackingPackageVolume = settings.PackingPackageVolume,
                PackingType = (int)settings.PackingType,
                PackingTypeValues = await settings.PackingType.ToSelectListAsync(),
                PassDimensions = settings.PassDimensions,
                CarrierNameInDescription = settings.CarrierNameInDescription,
                ActiveStoreScopeConfiguration = storeScope,
                UserName = settings.UserName,
                Password = settings.Password,
                WebhookURL = storeLocation.TrimEnd('/') + "/" + ShipStationConst.ROUTE_PATH
            };
            // The remaining fields are copied after the initializer; NotifyCustomerMode is stored
            // as an enum and is sent to the view as its int value plus a select list built from
            // that enum.
            model.showDebugInfo = settings.showDebugInfo;
            model.SerialNumber = settings.SerialNumber;
            model.EnableCheckingDeliveryStatus = settings.EnableCheckingDeliveryStatus;
            model.OverwriteShippingMethod = settings.OverwriteShippingMethod;
            model.NotifyCustomerMode = (int)settings.NotifyCustomerMode;
            model.NotifyCustomerModeValues = await settings.NotifyCustomerMode.ToSelectListAsync();
            model.TreatCollectionPointAsDelivered = settings.TreatCollectionPointAsDelivered;
            // A stored maximum of 0 or less is shown as 30 days. A stored minimum is kept when it
            // is 0 or more, so 0 stays 0 while -1 is shown as 1.
            model.DeliveryCheckMaxAgeDays = settings.DeliveryCheckMaxAgeDays > 0 ? settings.DeliveryCheckMaxAgeDays : 30;
            model.DeliveryCheckMinAgeDays = settings.DeliveryCheckMinAgeDays >= 0 ? settings.DeliveryCheckMinAgeDays : 1;
            // RatesCacheTime shows 30 when the stored value is negative or when no all-stores
            // setting row exists for it, so an unsaved default is replaced while a saved 0 is
            // kept.
            model.RatesCacheTime = settings.RatesCacheTime >= 0 && await _settingService.SettingExistsAsync(settings, x => x.RatesCacheTime)
                            ? settings.RatesCacheTime : 30;
            // Each stored list is a colon-separated string with surrounding square brackets
            // trimmed from each entry, so "[A]:B" gives A and B; a null setting gives an empty
            // list.
            List<string> selectedDomesticServices = settings.CarrierDomesticServicesOffered?.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(idValue => idValue.Trim('[', ']')).ToList() ?? new List<string>();
            List<string> selectedInternationalServices = settings.CarrierInternationalServicesOffered?.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(idValue => idValue.Trim('[', ']')).ToList() ?? new List<string>();
            List<string> selectedDomesticPackages = settings.CarrierDomesticPackagesOffered?.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(idValue => idValue.Trim('[', ']')).ToList() ?? new List<string>();
            List<string> selectedInternationalPackages = settings.CarrierInternationalPackagesOffered?.Split(':', StringSplitOptions.RemoveEmptyEntries).Select(idValue => idValue.Trim('[', ']')).ToList() ?? new List<string>();
            // Services are fetched for the current scope; a service flagged both domestic and
            // international appears in both lists.
            foreach (CarrierService service in await _shipStationService.GetCarrierServicesAsync(storeScope))
            {
                // The option value joins the carrier code and the service code with a fixed
                // separator. This exact string is what the form posts back and what is compared
                // with the stored entries, so both sides must use the same format.
                string value = service.CarrierCode + ".||.||.||." + service.Code;
                string text = service.CarrierName + " - " + service.Name;
                // Selected is true only when the exact value string is among the stored entries; a
                // stored entry for a carrier that is not returned here gets no option in this
                // loop.
                if (service.Domestic)
                {
                    model.AvailableDomesticCarrierServices.Add(new SelectListItem(text, value)
                    {
                        Selected = selectedDomesticServices.Contains(value)
                    });
                }
                if (service.International)
                {
                    model.AvailableInternationalCarrierServices.Add(new SelectListItem(text, value)
                    {
                        Selected = selectedInternationalServices.Contains(value)
                    });
                }
            }
            // Packages use the same value format and the same domestic and international split as
            // services.
            foreach (CarrierPackage package in await _shipStationService.GetCarrierPackagesAsync(storeScope))
            {
                string value = package.CarrierCode + ".||.||.||." + package.Code;
                string text = package.CarrierName + " - " + package.Name;
                if (package.Domestic)
                {
                    model.AvailableDomesticCarrierPackages.Add(new SelectListItem(text, value)
                    {
                        Selected = selectedDomesticPackages.Contains(value)
                    });
                }
                if (package.International)
                {
                    model.AvailableInternationalCarrierPackages.Add(new SelectListItem(text, value)
                    {
                        Selected = selectedInternationalPackages.Contains(value)
                    });
                }
            }
            // Each list is passed along with its stored selections, after all carrier options
            // fetched above have been added.
            await PrepareSelectedCarrierItemsAsync(model.AvailableDomesticCarrierServices, selectedDomesticServices);
            await PrepareSelectedCarrierItemsAsync(model.AvailableInternationalCarrierServices, selectedInternationalServices);
            await PrepareSelectedCarrierItemsAsync(model.AvailableDomesticCarrierPackages, selectedDomesticPackages);
            await PrepareSelectedCarrierItemsAsync(model.AvailableInternationalCarrierPackages, selectedInternationalPackages);
            // Override flags are set only at a single-store scope; at the all-stores scope they
            // are not set here.
            if (storeScope > 0)
            {
                model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiKey, storeScope);
                model.ApiSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiSecret, storeScope);
                model.ApiKeyV2_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiKeyV2, storeScope);
                model.PackingPackageVolume_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PackingPackageVolume, storeScope);
                model.PackingType_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PackingType, storeScope);
                model.PassDimensions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PassDimensions, storeScope);
                model.Password_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Password, storeScope);
                model.UserName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UserName, storeScope);
                model.EnableCheckingDeliveryStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableCheckingDeliveryStatus, storeScope);
                model.OverwriteShippingMethod_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteShippingMethod, storeScope);
                model.NotifyCustomerMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.NotifyCustomerMode, storeScope);
                model.TreatCollectionPointAsDelivered_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TreatCollectionPointAsDelivered, storeScope);
                model.DeliveryCheckMaxAgeDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DeliveryCheckMaxAgeDays, storeScope);
                model.DeliveryCheckMinAgeDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DeliveryCheckMinAgeDays, storeScope);
                model.RatesCacheTime_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RatesCacheTime, storeScope);
                model.CarrierNameInDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CarrierNameInDescription, storeScope);
            }
            // GetBaseData adds the order-export options and their override flags using the same
            // settings and scope.
            await GetBaseData(model, settings, storeScope);
            // License status, trial end and store URL come from _TestData and are shown on the
            // page; CheckLicense is awaited before the view is returned.
            model.LicenseStatus = await _TestData.GetLicenseStatusAsync();
            model.TrialPeriodEnd = _TestData.GetTrialPeriodEnd();
            model.StoreUrl = await _TestData.GetStoreUrlAsync();
            await CheckLicense();
            // The view path is resolved through GetViewPath, and the model built above is the only
            // data passed to it.
            result = View(GetViewPath("Configure"), model);
        }
        return result;
    }
}
