namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// How the package dimensions of a rate request are computed.
/// </summary>
public enum PackingType
{
    PackByDimensions = 0,
    PackByVolume = 1
}

/// <summary>
/// When the customer is notified of a shipment or delivery.
/// </summary>
public enum NotifyCustomerMode
{
    Always = 0,
    FollowShipStation = 1,
    Never = 2
}

/// <summary>
/// ShipStation order status an order is exported with.
/// </summary>
public enum ShipStationOrderStatus
{
    None = 0,
    Unpaid = 1,
    Paid = 2,
    Shipped = 3,
    Cancelled = 4,
    OnHold = 5
}

/// <summary>
/// Where the exported item SKU comes from.
/// </summary>
public enum SkuSource
{
    CombinationThenProduct = 0,
    ProductSku = 1,
    ManufacturerPartNumber = 2,
    Gtin = 3,
    OrderItemId = 4
}

/// <summary>
/// Where the exported customer notes come from.
/// </summary>
public enum CustomerNotesSource
{
    None = 0,
    CustomerVisibleOrderNotes = 1,
    CheckoutAttribute = 2
}

/// <summary>
/// What an exported custom field holds.
/// </summary>
public enum CustomFieldSource
{
    None = 0,
    CouponCodes = 1,
    PaymentMethod = 2,
    PaymentTransactionId = 3,
    ShippingMethod = 4,
    CustomerId = 5,
    CustomerEmail = 6,
    CustomerRoles = 7,
    StoreName = 8,
    OrderGuid = 9,
    CheckoutAttributes = 10,
    VatNumber = 11,
    AffiliateId = 12
}

/// <summary>
/// Where the requested warehouse of an exported order comes from.
/// </summary>
public enum RequestedWarehouseSource
{
    None = 0,
    ProductWarehouse = 1,
    FixedName = 2
}

/// <summary>
/// Licence state reported by the licence manager.
/// </summary>
public enum LicenseStatus
{
    Expired = 0,
    TrialExpired = 1,
    NotFound = 2,
    Development = 3,
    Valid = 4
}

/// <summary>
/// Outcome of a ShipStation ship notice.
/// </summary>
public enum ShipNotifyResult
{
    Success,
    AlreadyProcessed,
    OrderNotFound,
    NothingShipped,
    InvalidRequest,
    Error
}

/// <summary>
/// Permissions the plugin checks.
/// </summary>
public enum ShipStationPermission
{
    ManageShippingSettings,
    ManageOrders,
    ViewOrders
}
