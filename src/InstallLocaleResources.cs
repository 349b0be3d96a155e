/*
 * Keeps the plugin's English resource texts in one dictionary and hands them to the localization
 * service. Install and update send the whole dictionary through one AddOrUpdate call, so a text
 * changed here reaches an installed store the next time UpdateAsync runs. Uninstall works by
 * prefix rather than by key, deleting everything under the given prefix and then under each fixed
 * prefix. A key is therefore removed only if it starts with one of those prefixes. The service is
 * resolved from the engine's container rather than injected, which lets these static methods work
 * without a constructor.
 */
using MelveVo.Plugin.Shipping.ShipStation.Helpers;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// The plugin's English resources: added on install and update, removed on uninstall.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The other prefixes the plugin's resource keys use (besides the one UnInstallAsync is given).
    /// </summary>
    private static readonly string[] ResourcePrefixes =
    {
        "MelveVo.Plugin.Shipping.ShipStation.",
        "Admin.Plugins.MelveVo.Shipping.ShipStation.",
        "Plugins.MelveVo.ShipStation.",
        "ZENDATRA.ShipStation.Admin."
    };

    /// <summary>
    /// Keys such as admin + "ApiKey" share ShipStationConnectorDefaults.ResourcesPrefix. The other
    /// keys are written out in full or taken from LocalizationHelper, so lookup and installation
    /// use the same constants. Because entries use indexer syntax, a repeated key overwrites the
    /// earlier text instead of throwing.
    /// </summary>
    private static Dictionary<string, string> GetResources()
    {
        // const requires ResourcesPrefix to be a compile-time constant; a static readonly value
        // there would not compile.
        const string admin = ShipStationConnectorDefaults.ResourcesPrefix;

        return new Dictionary<string, string>
        {
            [admin + "Enabled"] = "Enabled",
            [admin + "ApiKey"] = "API key",
            [admin + "ApiSecret"] = "API secret",
            [admin + "ApiKeyV2"] = "API key (v2)",
            [admin + "CheckedDomesticCarrierServices"] = "Domestic carrier services",
            [admin + "CheckedInternationalCarrierServices"] = "International carrier services",
            [admin + "CheckedDomesticCarrierPackages"] = "Domestic carrier packages",
            [admin + "CheckedInternationalCarrierPackages"] = "International carrier packages",
            [admin + "PackingType"] = "Packing type",
            [admin + "PackingPackageVolume"] = "Package volume",
            [admin + "PassDimensions"] = "Pass dimensions",
            [admin + "UserName"] = "User name",
            [admin + "Password"] = "Password",
            [admin + "WebhookURL"] = "Webhook URL",
            [admin + "SerialNumber"] = "Serial number",
            [admin + "StoreUrl"] = "Store URL",
            [admin + "showDebugInfo"] = "Show debug info",
            [admin + "EnableCheckingDeliveryStatus"] = "Check delivery status",
            [admin + "OverwriteShippingMethod"] = "Overwrite shipping method",
            [admin + "NotifyCustomerMode"] = "Notify customer",
            [admin + "TreatCollectionPointAsDelivered"] = "Treat collection point as delivered",
            [admin + "DeliveryCheckMaxAgeDays"] = "Delivery check maximum age (days)",
            [admin + "DeliveryCheckMinAgeDays"] = "Delivery check minimum age (days)",
            [admin + "RatesCacheTime"] = "Rates cache time (minutes)",
            [admin + "CarrierNameInDescription"] = "Carrier name in description",
            [admin + "ExportOrderStatusIds"] = "Export order statuses",
            [admin + "ExportPaymentStatusIds"] = "Export payment statuses",
            [admin + "UnpaidExceptionPaymentMethodSystemNames"] = "Unpaid exception payment methods",
            [admin + "ExcludePickupInStore"] = "Exclude pickup in store",
            [admin + "ExcludeOrdersWithoutShippableItems"] = "Exclude orders without shippable items",
            [admin + "ExcludeZeroTotalOrders"] = "Exclude zero total orders",
            [admin + "AlwaysExportCancelledOrders"] = "Always export cancelled orders",
            [admin + "MapUnpaidByPaymentStatus"] = "Map unpaid by payment status",
            [admin + "MapShippedByShippingStatus"] = "Map shipped by shipping status",
            [admin + "StatusForPending"] = "Status for pending",
            [admin + "StatusForProcessing"] = "Status for processing",
            [admin + "StatusForComplete"] = "Status for complete",
            [admin + "StatusForOther"] = "Status for other",
            [admin + "SkuSource"] = "SKU source",
            [admin + "IncludeItemOptions"] = "Include item options",
            [admin + "AppendAttributesToItemName"] = "Append attributes to item name",
            [admin + "IncludeUpc"] = "Include UPC",
            [admin + "IncludeWarehouseLocation"] = "Include warehouse location",
            [admin + "CustomerNotesSource"] = "Customer notes source",
            [admin + "CustomerNotesCheckoutAttributeId"] = "Customer notes checkout attribute",
            [admin + "IncludeAdminNotesInInternalNotes"] = "Include admin notes in internal notes",
            [admin + "IncludePaymentInfoInInternalNotes"] = "Include payment info in internal notes",
            [admin + "GiftMessageCheckoutAttributeId"] = "Gift message checkout attribute",
            [admin + "CustomField1Source"] = "Custom field 1 source",
            [admin + "CustomField2Source"] = "Custom field 2 source",
            [admin + "CustomField3Source"] = "Custom field 3 source",
            [admin + "IncludeAdjustments"] = "Include adjustments",
            [admin + "IncludeCheckoutAttributes"] = "Include checkout attributes",
            [admin + "ExportAmountsInOrderCurrency"] = "Export amounts in order currency",
            [admin + "RequestedWarehouseSource"] = "Requested warehouse source",
            [admin + "RequestedWarehouseName"] = "Requested warehouse name",

            ["MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestItemsNull"] = "No shipment items",
            ["MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestAddressNull"] = "Shipping address is not set",
            ["MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestAddressCountryNull"] = "Shipping country is not set",
            ["MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestFromCountryNull"] = "Origin country is not set",
            ["MelveVo.Plugin.Shipping.ShipStation.GetShippingOptionRequestFromZipPostalEmpty"] = "Origin zip / postal code is not set",
            ["MelveVo.Plugin.Shipping.ShipStation.ConnectionError"] = "Could not get rates from ShipStation",

            ["Admin.Plugins.MelveVo.Shipping.ShipStation.FromFile.Label"] = "From file",
            ["Plugins.MelveVo.ShipStation.Bulk.Country"] = "not in the list",
            [LocalizationHelper.Failed] = "Upload to ShipStation failed",
            [LocalizationHelper.UploadCompleted] = "Order uploaded to ShipStation",
            [LocalizationHelper.UploadCompletedWithErrorMessage] = "Order upload to ShipStation failed: {0}",

            ["ZENDATRA.ShipStation.Admin.TrialPeriodExtended"] = "Trial period extended",
            ["ZENDATRA.ShipStation.Admin.TrialPeriodExtensionFailed"] = "Trial period extension failed",
        };
    }

    /// <summary>
    /// The getter resolves from EngineContext.Current afresh on every access rather than keeping
    /// the instance.
    /// </summary>
    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    public static async Task InstallAsync()
    {
        // Keys already present get their text replaced and new keys are added, so running this
        // twice gives the same result as running it once.
        await LocalizationService.AddOrUpdateLocaleResourceAsync(GetResources());
    }

    public static async Task UpdateAsync()
    {
        // There is no separate update list; the full install set is applied again.
        await InstallAsync();
    }

    public static async Task UnInstallAsync(string prefix)
    {
        // Read once into a local so the loop below resolves the service a single time instead of
        // once per prefix.
        var localizationService = LocalizationService;

        // The given prefix is deleted first, then the four fixed ones, each awaited before the
        // next. Overlapping prefixes are harmless because a later pass simply finds nothing that
        // an earlier pass already removed. For example,
        // "ZENDATRA.ShipStation.Admin.TrialPeriodExtended" is removed by the last fixed prefix.
        foreach (var resourcePrefix in ResourcePrefixes.Prepend(prefix))
            await localizationService.DeleteLocaleResourcesAsync(resourcePrefix);
    }
}
