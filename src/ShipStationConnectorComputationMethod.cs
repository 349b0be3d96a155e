/*
 * Connects the platform's shipping-rate, widget and plugin lifecycle hooks to the ShipStation
 * integration. At checkout, GetShippingOptionsAsync validates the request, loads settings for the
 * store and turns each rate from IShipStationService into a ShippingOption; any failure is logged
 * and becomes one generic error. Install, uninstall and update keep three pieces of shared state
 * in step: the ShipStationConnectorSettings record, this plugin's name in the active widget list,
 * and a daily status-sync schedule task. UpdateAsync writes only setting keys that do not exist
 * yet, then stamps the settings version so later updates skip that migration.
 */
using MelveVo.Plugin.Shipping.ShipStation.Components;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// Rate provider plugin.
/// </summary>
public class ShipStationConnectorComputationMethod : BasePlugin, IShippingRateComputationMethod, IMiscPlugin, IWidgetPlugin
{
    private readonly ILogger _logger;
    private readonly ISettingService _settingService;
    private readonly IShipStationService _shipStationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWebHelper _webHelper;
    private readonly IStoreContext _storeContext;

    /// <summary>
    /// Read once from the settings object injected at construction, so a change to the debug option
    /// reaches only instances built after the change; unlike the carrier-name option, it is not
    /// reloaded per store on each call.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    /// <summary>
    /// Only stores dependencies; the injected settings object is used just to read the debug flag
    /// and is not kept as a field.
    /// </summary>
    public ShipStationConnectorComputationMethod(ILogger logger,
        ISettingService settingService,
        IShipStationService shipStationService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        IStoreContext storeContext,
        ZENDATRALogger zendatraLogger,
        ShipStationConnectorSettings shipStationSettings)
    {
        _logger = logger;
        _storeContext = storeContext;
        _settingService = settingService;
        _shipStationService = shipStationService;
        _scheduleTaskService = scheduleTaskService;
        _webHelper = webHelper;

        _showDebugInfo = shipStationSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Debug messages in request for live rates.
    /// </summary>
    /// <param name="message">  message</param>
    private async Task LogDebugMessageAsync(string message)
    {
        // Both the flag and a non-null logger are required; when either is missing the message is
        // dropped without any error, so debug logging can never break a rate request.
        if (_showDebugInfo)
        {
            if (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }
    }

    /// <summary>
    /// Gets available shipping options.
    /// </summary>
    /// <param name="getShippingOptionRequest">A request for getting shipping options</param>
    /// <returns>Represents a response of getting shipping rate options</returns>
    public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest)
    {
        // A null request throws, unlike the missing fields below, which are reported as errors on
        // the response instead.
        if (getShippingOptionRequest is null)
        {
            throw new ArgumentNullException(nameof(getShippingOptionRequest));
        }

        // Validation errors collect on this single response, so the caller gets every problem with
        // the request at once rather than only the first.
        var response = new GetShippingOptionResponse();

        // Ensure request has the necessary information.
        if (getShippingOptionRequest.Items is null)
        {
            response.AddError("MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestItemsNull");
        }
        if (getShippingOptionRequest.ShippingAddress is null)
        {
            response.AddError("MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestAddressNull");
        }
        // Because of the null-conditional and the ?? 0, a missing address also counts as a missing
        // country, so a null address yields two errors: this one and the one above.
        if ((getShippingOptionRequest.ShippingAddress?.CountryId ?? 0) == 0)
        {
            response.AddError("MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestAddressCountryNull");
        }
        if (getShippingOptionRequest.CountryFrom is null)
        {
            response.AddError("MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestFromCountryNull");
        }
        else
        {
            // The origin postal code is checked only when an origin country exists, so a request
            // lacking both gets only the country error.
            if (string.IsNullOrWhiteSpace(getShippingOptionRequest.ZipPostalCodeFrom))
            {
                response.AddError("MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestFromZipPostalEmpty");
            }
        }
        // Returns before any settings load or remote call once any check above has recorded an
        // error; only a request with items, a destination country and a full origin reaches the
        // rate lookup.
        if (!response.Success)
        {
            return response;
        }

        try
        {
            // A request store id of 0 or less falls back to the current store; for example,
            // StoreId 0 while the current store has Id 3 loads store 3's settings.
            int storeId = getShippingOptionRequest.StoreId > 0
                ? getShippingOptionRequest.StoreId
                : (await _storeContext.GetCurrentStoreAsync()).Id;
            // Loaded on each call for the resolved store, so store-level overrides of
            // CarrierNameInDescription apply per request.
            var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeId);

            // Get the shipping options.
            var serviceRates = await _shipStationService.GetAllRatesAsync(getShippingOptionRequest);
            // Each returned rate becomes one option, in the order the service returned them; an
            // empty result leaves the list empty with no error added, unlike the exception path
            // below.
            foreach (var serviceRate in serviceRates)
            {
                // With CarrierNameInDescription off the description is null, so only the service
                // name and TotalCost are shown for the option.
                response.ShippingOptions.Add(new ShippingOption
                {
                    Description = settings.CarrierNameInDescription ? serviceRate.CarrierName : null,
                    Name = serviceRate.ServiceName,
                    Rate = serviceRate.TotalCost
                });
            }
        }
        catch (Exception ex)
        {
            // Log the message.
            if (_showDebugInfo)
            {
                // Debug output is written only with the flag on, while the error log entry below
                // is written for every exception.
                await LogDebugMessageAsync("Exception: " + ex.Message + " \n\n  JSON:");
            }
            // The entry is prefixed with the plugin system name and carries the full exception, so
            // details stay in the log while the response gets only the generic key below.
            await _logger.ErrorAsync($"{ShipStationConnectorDefaults.SystemName}: {ex.Message}", ex);

            // The exception text never reaches the response; any options already added before the
            // throw stay in the list next to this error.
            response.AddError("MelveVo.Plugin.Shipping.ShipStation.ConnectionError");
        }

        return response;
    }

    /// <summary>
    /// Gets fixed shipping rate (if shipping rate computation method allows it and rate can be calculated before checkout).
    /// </summary>
    /// <param name="getShippingOptionRequest">Request</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the fixed shipping rate
    /// </returns>
    public Task<decimal?> GetFixedRateAsync(GetShippingOptionRequest getShippingOptionRequest)
    {
        // The argument is validated although it is otherwise unused, keeping the same null
        // contract as GetShippingOptionsAsync.
        if (getShippingOptionRequest is null)
        {
            throw new ArgumentNullException(nameof(getShippingOptionRequest));
        }

        // This shipping method can't return fixed rates as it needs a shipping address to work.
        return Task.FromResult((decimal?)null);
    }

    /// <summary>
    /// Gets a shipment tracker
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the shipment tracker
    /// </returns>
    public Task<IShipmentTracker> GetShipmentTrackerAsync()
    {
        // Returns no tracker, so shipment tracking is not offered through this plugin.
        return Task.FromResult<IShipmentTracker>(null);
    }

    /// <summary>
    /// Gets the URL used to connect to the external provider for configuration.
    /// </summary>
    /// <returns>
    /// The URL used to connect for configuration
    /// </returns>
    public override string GetConfigurationPageUrl()
    {
        // The path is appended directly, so this expects the store location to end with a slash; a
        // location ending in / yields .../Admin/ShipStationConnector/Configure.
        return $"{_webHelper.GetStoreLocation()}Admin/ShipStationConnector/Configure";
    }

    /// <summary>
    /// Gets the widget zones.
    /// </summary>
    /// <returns>
    /// A list of zones to add to 
    /// </returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Only the admin order-details buttons zone is registered, which is why the two
        // view-component methods below can ignore the zone value.
        return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.OrderDetailsButtons });
    }

    /// <summary>
    /// Gets the type of the view component used for displaying widget on public store
    /// </summary>
    /// <returns>Type of the view component</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // The zone is checked for null but otherwise unused; every non-null zone maps to the same
        // component type.
        if (widgetZone is null)
        {
            throw new ArgumentNullException(nameof(widgetZone));
        }

        return typeof(ShipStationOrderWidgetViewComponent);
    }

    /// <summary>
    /// Mirrors GetWidgetViewComponent: a null zone throws and any other zone returns the one
    /// component name.
    /// </summary>
    public string GetWidgetViewComponentName(string widgetZone)
    {
        if (widgetZone is null)
        {
            throw new ArgumentNullException(nameof(widgetZone));
        }

        return ShipStationOrderWidgetDefaults.ViewComponentName;
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Ensures the plugin is listed among the active widgets.
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// </returns>
    private async Task EnsureWidgetActiveAsync()
    {
        // Resolved from the engine container at call time rather than injected through the
        // constructor; its list of active widget system names holds entries for other widgets too,
        // so this code only adds or removes its own name.
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();

        // The Contains check keeps the name from being added twice, so calling this from both
        // install and update repeats safely and saves only when the list actually changes.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(widgetSettings);
        }
    }

    /// <summary>
    /// Install the plugin.
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// </returns>
    public override async Task InstallAsync()
    {
        // Locale resources are installed first, then settings, the widget entry and the schedule
        // task, with the base install call left for last.
        await InstallLocaleResources.InstallAsync();

        // Defaults for a fresh install. Several differ from what UpdateAsync writes for a missing
        // key on an existing install; for example NotifyCustomerMode is FollowShipStation here but
        // Always there, and ExcludePickupInStore is true here but false there. Version is set to
        // 122, the migration threshold in UpdateAsync, so a fresh install never enters those
        // blocks.
        var settings = new ShipStationConnectorSettings
        {
            PackingPackageVolume = 5184,
            SerialNumber = "",
            Version = 122,
            showDebugInfo = false,
            EnableCheckingDeliveryStatus = false,
            OverwriteShippingMethod = false,
            TreatCollectionPointAsDelivered = true,
            DeliveryCheckMaxAgeDays = 30,
            DeliveryCheckMinAgeDays = 1,
            RatesCacheTime = 30,
            NotifyCustomerMode = NotifyCustomerMode.FollowShipStation,
            ExportOrderStatusIds = "",
            ExportPaymentStatusIds = ((int)PaymentStatus.Paid).ToString(),
            UnpaidExceptionPaymentMethodSystemNames = "",
            ExcludePickupInStore = true,
            ExcludeOrdersWithoutShippableItems = true,
            ExcludeZeroTotalOrders = false,
            AlwaysExportCancelledOrders = true,
            MapUnpaidByPaymentStatus = true,
            MapShippedByShippingStatus = true,
            StatusForPending = ShipStationOrderStatus.Unpaid,
            StatusForProcessing = ShipStationOrderStatus.Paid,
            StatusForComplete = ShipStationOrderStatus.Shipped,
            StatusForOther = ShipStationOrderStatus.OnHold,
            SkuSource = SkuSource.CombinationThenProduct,
            IncludeItemOptions = true,
            AppendAttributesToItemName = false,
            IncludeUpc = true,
            IncludeWarehouseLocation = true,
            CustomerNotesSource = CustomerNotesSource.CustomerVisibleOrderNotes,
            IncludeAdminNotesInInternalNotes = false,
            IncludePaymentInfoInInternalNotes = false,
            CustomField1Source = CustomFieldSource.CouponCodes,
            CustomField2Source = CustomFieldSource.PaymentMethod,
            CustomField3Source = CustomFieldSource.None,
            IncludeAdjustments = true,
            IncludeCheckoutAttributes = true,
            ExportAmountsInOrderCurrency = false,
            RequestedWarehouseSource = RequestedWarehouseSource.None,
            RequestedWarehouseName = ""
        };

        // Writes every property of the new object in one call.
        await _settingService.SaveSettingAsync(settings);

        await EnsureWidgetActiveAsync();

        // The task is created only when none of its type exists, so a reinstall keeps an existing
        // task and its schedule. It starts disabled and runs only after being enabled; with
        // StopOnError off, a failing run does not stop the task.
        if (await _scheduleTaskService.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName) is null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = ShipStationSyncShippingStatusTask.Name,
                Seconds = 60 * 60 * 24, // 24 hours
                Type = ShipStationSyncShippingStatusTask.TypeName,
                Enabled = false,
                StopOnError = false
            });
        }

        // The base install runs last, after the settings, widget entry and task are in place.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin.
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// </returns>
    public override async Task UninstallAsync()
    {
        // Removes only locale resources under the plugin's resource prefix.
        await InstallLocaleResources.UnInstallAsync(ShipStationConnectorDefaults.ResourcesPrefix);

        // Widget settings.
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // List.Remove reports whether the name was present, so the widget settings are saved only
        // when the list actually changed.
        if (widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName))
        {
            await _settingService.SaveSettingAsync(widgetSettings);
        }

        // Delete the settings.
        await _settingService.DeleteSettingAsync<ShipStationConnectorSettings>();

        // Delete any scheduled tasks.
        var syncTask = await _scheduleTaskService.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName);
        // A missing task is skipped, so uninstall succeeds whether or not the sync task exists.
        if (syncTask is not null)
        {
            await _scheduleTaskService.DeleteTaskAsync(syncTask);
        }

        // The base uninstall runs last, after the plugin's own data is removed.
        await base.UninstallAsync();
    }

    /// <summary>
    /// Update the plugin.
    /// </summary>
    /// <param name="currentVersion">The plugin version that is currently installed</param>
    /// <param name="targetVersion">The plugin version to upgrade to</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Upgrade locale resources.
        await InstallLocaleResources.UpdateAsync();

        // Check if there is already a task to update pending shipments for deliver.
        if (await _scheduleTaskService.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName) is null)
        {
            // Same task definition as in InstallAsync, so an install without the task gains it,
            // disabled, on update; one that already has it is left as is, including whether it is
            // enabled.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = ShipStationSyncShippingStatusTask.Name,
                Seconds = 60 * 60 * 24, // 24 hours
                Type = ShipStationSyncShippingStatusTask.TypeName,
                Enabled = false,
                StopOnError = false
            });
        }

        // Puts the plugin back in the active widget list if it is missing; the Contains check
        // makes this a no-op otherwise.
        await EnsureWidgetActiveAsync();

        // Loaded without a store id, unlike the per-store load in GetShippingOptionsAsync, so the
        // existence checks and writes below act on the settings at that scope.
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>();

        // Upgrade to 1.2.2.
        if (settings.Version < 122)
        {
            // Add CollectionPointTreatedAsDelivered setting.
            if (!await _settingService.SettingExistsAsync(settings, s => s.TreatCollectionPointAsDelivered))
            {
                // Each migrated key is saved on its own and only when absent, so values an
                // administrator already saved are kept; these four keys get the same defaults as
                // InstallAsync.
                settings.TreatCollectionPointAsDelivered = true;

                await _settingService.SaveSettingAsync(settings, s => s.TreatCollectionPointAsDelivered);
            }

            // Add DeliveryCheckMaxAgeDays setting.
            if (!await _settingService.SettingExistsAsync(settings, s => s.DeliveryCheckMaxAgeDays))
            {
                settings.DeliveryCheckMaxAgeDays = 30;

                await _settingService.SaveSettingAsync(settings, s => s.DeliveryCheckMaxAgeDays);
            }

            // Add DeliveryCheckMinAgeDays setting.
            if (!await _settingService.SettingExistsAsync(settings, s => s.DeliveryCheckMinAgeDays))
            {
                settings.DeliveryCheckMinAgeDays = 1;

                await _settingService.SaveSettingAsync(settings, s => s.DeliveryCheckMinAgeDays);
            }

            // Add OverwriteShippingMethod setting.
            if (!await _settingService.SettingExistsAsync(settings, s => s.OverwriteShippingMethod))
            {
                settings.OverwriteShippingMethod = false;

                await _settingService.SaveSettingAsync(settings, s => s.OverwriteShippingMethod);
            }
        }

        // The version stays below 122 until the final block stamps it, so each of these separate
        // checks sees the same old version and all of them run in one update.
        if (settings.Version < 122)
        {
            if (!await _settingService.SettingExistsAsync(settings, s => s.RatesCacheTime))
            {
                settings.RatesCacheTime = 30;

                await _settingService.SaveSettingAsync(settings, s => s.RatesCacheTime);
            }
        }

        if (settings.Version < 122)
        {
            if (!await _settingService.SettingExistsAsync(settings, s => s.NotifyCustomerMode))
            {
                // An existing install missing this key gets Always, while a fresh install gets
                // FollowShipStation.
                settings.NotifyCustomerMode = NotifyCustomerMode.Always;

                await _settingService.SaveSettingAsync(settings, s => s.NotifyCustomerMode);
            }
        }

        if (settings.Version < 122)
        {
            if (!await _settingService.SettingExistsAsync(settings, s => s.ExportOrderStatusIds))
            {
                settings.ExportOrderStatusIds = "";
                await _settingService.SaveSettingAsync(settings, s => s.ExportOrderStatusIds);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.ExportPaymentStatusIds))
            {
                // A missing key becomes empty here, whereas a fresh install stores the Paid
                // payment status id.
                settings.ExportPaymentStatusIds = "";
                await _settingService.SaveSettingAsync(settings, s => s.ExportPaymentStatusIds);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.UnpaidExceptionPaymentMethodSystemNames))
            {
                settings.UnpaidExceptionPaymentMethodSystemNames = "";
                await _settingService.SaveSettingAsync(settings, s => s.UnpaidExceptionPaymentMethodSystemNames);
            }

            // This key and several below (ExcludeOrdersWithoutShippableItems,
            // MapUnpaidByPaymentStatus, MapShippedByShippingStatus, IncludeItemOptions,
            // IncludeUpc, IncludeWarehouseLocation, CustomerNotesSource, CustomField1Source,
            // CustomField2Source, IncludeAdjustments, IncludeCheckoutAttributes) get false or None
            // on update, while InstallAsync sets them to true or picks a named source.
            if (!await _settingService.SettingExistsAsync(settings, s => s.ExcludePickupInStore))
            {
                settings.ExcludePickupInStore = false;
                await _settingService.SaveSettingAsync(settings, s => s.ExcludePickupInStore);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.ExcludeOrdersWithoutShippableItems))
            {
                settings.ExcludeOrdersWithoutShippableItems = false;
                await _settingService.SaveSettingAsync(settings, s => s.ExcludeOrdersWithoutShippableItems);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.ExcludeZeroTotalOrders))
            {
                settings.ExcludeZeroTotalOrders = false;
                await _settingService.SaveSettingAsync(settings, s => s.ExcludeZeroTotalOrders);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.AlwaysExportCancelledOrders))
            {
                settings.AlwaysExportCancelledOrders = true;
                await _settingService.SaveSettingAsync(settings, s => s.AlwaysExportCancelledOrders);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.MapUnpaidByPaymentStatus))
            {
                settings.MapUnpaidByPaymentStatus = false;
                await _settingService.SaveSettingAsync(settings, s => s.MapUnpaidByPaymentStatus);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.MapShippedByShippingStatus))
            {
                settings.MapShippedByShippingStatus = false;
                await _settingService.SaveSettingAsync(settings, s => s.MapShippedByShippingStatus);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.StatusForPending))
            {
                settings.StatusForPending = ShipStationOrderStatus.Unpaid;
                await _settingService.SaveSettingAsync(settings, s => s.StatusForPending);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.StatusForProcessing))
            {
                settings.StatusForProcessing = ShipStationOrderStatus.Paid;
                await _settingService.SaveSettingAsync(settings, s => s.StatusForProcessing);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.StatusForComplete))
            {
                settings.StatusForComplete = ShipStationOrderStatus.Shipped;
                await _settingService.SaveSettingAsync(settings, s => s.StatusForComplete);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.StatusForOther))
            {
                settings.StatusForOther = ShipStationOrderStatus.OnHold;
                await _settingService.SaveSettingAsync(settings, s => s.StatusForOther);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.SkuSource))
            {
                settings.SkuSource = SkuSource.CombinationThenProduct;
                await _settingService.SaveSettingAsync(settings, s => s.SkuSource);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeItemOptions))
            {
                settings.IncludeItemOptions = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeItemOptions);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.AppendAttributesToItemName))
            {
                settings.AppendAttributesToItemName = false;
                await _settingService.SaveSettingAsync(settings, s => s.AppendAttributesToItemName);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeUpc))
            {
                settings.IncludeUpc = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeUpc);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeWarehouseLocation))
            {
                settings.IncludeWarehouseLocation = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeWarehouseLocation);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.CustomerNotesSource))
            {
                settings.CustomerNotesSource = CustomerNotesSource.None;
                await _settingService.SaveSettingAsync(settings, s => s.CustomerNotesSource);
            }

            // This key is not set in InstallAsync's initializer; here it gets 0 when absent.
            if (!await _settingService.SettingExistsAsync(settings, s => s.CustomerNotesCheckoutAttributeId))
            {
                settings.CustomerNotesCheckoutAttributeId = 0;
                await _settingService.SaveSettingAsync(settings, s => s.CustomerNotesCheckoutAttributeId);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeAdminNotesInInternalNotes))
            {
                settings.IncludeAdminNotesInInternalNotes = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeAdminNotesInInternalNotes);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludePaymentInfoInInternalNotes))
            {
                settings.IncludePaymentInfoInInternalNotes = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludePaymentInfoInInternalNotes);
            }

            // Like CustomerNotesCheckoutAttributeId, this key is not set in InstallAsync's
            // initializer and gets 0 when absent.
            if (!await _settingService.SettingExistsAsync(settings, s => s.GiftMessageCheckoutAttributeId))
            {
                settings.GiftMessageCheckoutAttributeId = 0;
                await _settingService.SaveSettingAsync(settings, s => s.GiftMessageCheckoutAttributeId);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.CustomField1Source))
            {
                settings.CustomField1Source = CustomFieldSource.None;
                await _settingService.SaveSettingAsync(settings, s => s.CustomField1Source);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.CustomField2Source))
            {
                settings.CustomField2Source = CustomFieldSource.None;
                await _settingService.SaveSettingAsync(settings, s => s.CustomField2Source);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.CustomField3Source))
            {
                settings.CustomField3Source = CustomFieldSource.None;
                await _settingService.SaveSettingAsync(settings, s => s.CustomField3Source);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeAdjustments))
            {
                settings.IncludeAdjustments = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeAdjustments);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.IncludeCheckoutAttributes))
            {
                settings.IncludeCheckoutAttributes = false;
                await _settingService.SaveSettingAsync(settings, s => s.IncludeCheckoutAttributes);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.ExportAmountsInOrderCurrency))
            {
                settings.ExportAmountsInOrderCurrency = false;
                await _settingService.SaveSettingAsync(settings, s => s.ExportAmountsInOrderCurrency);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.RequestedWarehouseSource))
            {
                settings.RequestedWarehouseSource = RequestedWarehouseSource.None;
                await _settingService.SaveSettingAsync(settings, s => s.RequestedWarehouseSource);
            }

            if (!await _settingService.SettingExistsAsync(settings, s => s.RequestedWarehouseName))
            {
                settings.RequestedWarehouseName = "";
                await _settingService.SaveSettingAsync(settings, s => s.RequestedWarehouseName);
            }

            // Add new locale resources.
            await InstallLocaleResources.InstallAsync();
            // The version is stamped only after every key above is handled and the resources are
            // reinstalled, so an update that throws partway leaves it below 122 and the block runs
            // again next time; the existence checks then skip keys already written.
            settings.Version = 122;
            await _settingService.SaveSettingAsync(settings, s => s.Version);

            // Clears the settings cache so later loads read the keys just written rather than
            // cached copies.
            await _settingService.ClearCacheAsync();
        }
    }

}
