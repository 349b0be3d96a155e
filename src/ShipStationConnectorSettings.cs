/*
 * Holds the connector's configuration as a nopCommerce ISettings class, so the platform's settings
 * service stores and loads each public property as one setting. The properties fall into groups:
 * API credentials, carrier and packing options, delivery-status checking, and the rules for which
 * orders are exported and how their fields are filled. A new instance leaves each string null,
 * each number zero, each bool false and each enum at its zero value until values are loaded or
 * set.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Shipping.ShipStation;
public class ShipStationConnectorSettings : ISettings
{
    public string ApiKey { get; set; }
    public string ApiSecret { get; set; }

    public string ApiKeyV2 { get; set; }
    public string CarrierDomesticServicesOffered { get; set; }
    public string CarrierInternationalServicesOffered { get; set; }
    public string CarrierDomesticPackagesOffered { get; set; }
    public string CarrierInternationalPackagesOffered { get; set; }
    public bool PassDimensions { get; set; }
    /// <summary>
    /// Paired with PackingPackageVolume below, and both are plain stored values with no range check
    /// in this class.
    /// </summary>
    public PackingType PackingType { get; set; }
    public int PackingPackageVolume { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }

    public bool showDebugInfo { get; set; }
    public bool UseStoreValues { get; set; }
    public string SerialNumber { get; set; }
    public int Version { get; set; }

    public bool EnableCheckingDeliveryStatus { get; set; }
    public bool OverwriteShippingMethod { get; set; }
    public bool TreatCollectionPointAsDelivered { get; set; }
    /// <summary>
    /// Both age limits are plain integers, and this class enforces no bound on either of them.
    /// </summary>
    public int DeliveryCheckMaxAgeDays { get; set; }
    public int DeliveryCheckMinAgeDays { get; set; }
    public NotifyCustomerMode NotifyCustomerMode { get; set; }

    /// <summary>
    /// Each status and payment-method selection is held as one string rather than a collection, so
    /// any list has to be encoded within that string.
    /// </summary>
    public string ExportOrderStatusIds { get; set; }
    public string ExportPaymentStatusIds { get; set; }
    public string UnpaidExceptionPaymentMethodSystemNames { get; set; }
    public bool ExcludePickupInStore { get; set; }
    public bool ExcludeOrdersWithoutShippableItems { get; set; }
    public bool ExcludeZeroTotalOrders { get; set; }
    public bool AlwaysExportCancelledOrders { get; set; }
    public bool MapUnpaidByPaymentStatus { get; set; }
    public bool MapShippedByShippingStatus { get; set; }
    public ShipStationOrderStatus StatusForPending { get; set; }
    public ShipStationOrderStatus StatusForProcessing { get; set; }
    public ShipStationOrderStatus StatusForComplete { get; set; }
    public ShipStationOrderStatus StatusForOther { get; set; }
    public SkuSource SkuSource { get; set; }
    public bool IncludeItemOptions { get; set; }
    public bool AppendAttributesToItemName { get; set; }
    public bool IncludeUpc { get; set; }
    public bool IncludeWarehouseLocation { get; set; }
    public CustomerNotesSource CustomerNotesSource { get; set; }
    /// <summary>
    /// This is an int id, so zero is the value left when no checkout attribute has been chosen.
    /// </summary>
    public int CustomerNotesCheckoutAttributeId { get; set; }
    public bool IncludeAdminNotesInInternalNotes { get; set; }
    public bool IncludePaymentInfoInInternalNotes { get; set; }
    public int GiftMessageCheckoutAttributeId { get; set; }
    public CustomFieldSource CustomField1Source { get; set; }
    public CustomFieldSource CustomField2Source { get; set; }
    public CustomFieldSource CustomField3Source { get; set; }
    public bool IncludeAdjustments { get; set; }
    public bool IncludeCheckoutAttributes { get; set; }
    public bool ExportAmountsInOrderCurrency { get; set; }
    public RequestedWarehouseSource RequestedWarehouseSource { get; set; }
    public string RequestedWarehouseName { get; set; }
    /// <summary>
    /// Stored as a plain int, and this class does not fix its unit.
    /// </summary>
    public int RatesCacheTime { get; set; }
    public bool CarrierNameInDescription { get; set; }

}
