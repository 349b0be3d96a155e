using MelveVo.Plugin.Shipping.ShipStation.Infrastructure.Cache;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// Plugin identity (the SystemName of plugin.json).
/// </summary>
public static class ShipStationConnectorDefaults
{
    public const string SystemName = "MelveVo.Shipping.ShipStation";

    /// <summary>
    /// Prefix of the plugin's admin resources (the others are removed with it, see InstallLocaleResources).
    /// </summary>
    public const string ResourcesPrefix = "Admin.MelveVo.Plugin.Shipping.ShipStation.";
}

/// <summary>
/// Cache keys and prefixes (under ModelCacheEventConsumer.ShipStation_Pattern_PrefixCacheKey).
/// </summary>
public static class ShipStationDefaults
{
    public const string ShipStationPrefix = ModelCacheEventConsumer.ShipStation_Pattern_PrefixCacheKey;

    /// <summary>
    /// Every cached ShipStation answer depends on the credentials, so a credential change clears them all.
    /// </summary>
    public const string ShipStationTokenPrefix = ShipStationPrefix;

    public static CacheKey ShipStationStoresCacheKey => new(ShipStationPrefix + "Stores");
}

public static class ShipStationOrderWidgetDefaults
{
    public const string ViewComponentName = "ShipStationOrderWidget";
}

/// <summary>
/// The delivery-status sync schedule task.
/// </summary>
public static class ShipStationSyncShippingStatusTask
{
    public const string Name = "ShipStation delivery status sync";

    public static string TypeName => typeof(ShipStationConnectorTask).FullName;
}

/// <summary>
/// Query names and action values of the ShipStation custom store endpoint.
/// </summary>
public static class StoreConnectorQuery
{
    public const string Action = "action";
    public const string ShipNotify = "shipnotify";
    public const string Export = "export";
    public const string StartDate = "start_date";
    public const string EndDate = "end_date";
    public const string Page = "page";
}
