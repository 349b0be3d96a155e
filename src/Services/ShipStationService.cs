/*
 * Fetches ShipStation carriers, carrier services, carrier packages and shipping rates for a store,
 * and caches what it fetches. Each public method first reloads the per-store settings into shared
 * instance fields, so those fields always hold the settings of the most recent call.
 * GetAllRatesAsync parses the configured carrier/service and carrier/package lists, builds one
 * base rates request from the cart's weight and dimensions, sends one rates call per carrier and
 * package, and reduces the results to the cheapest rate per carrier and service. Carriers,
 * services and packages are cached under a key derived from the API credentials, and rates under a
 * request hash that changes every hour; API failures are logged and become empty or partial lists.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Shipping.ShipStation.API;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure.Cache;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// Represents ShipStation service
/// </summary>
public class ShipStationService : IShipStationService
{
    #region Consts

    /// <summary>
    /// Paths relative to the API base used by the client; the services and packages templates take
    /// the URL-escaped carrier code as {0}.
    /// </summary>
    private const string GetCarriersUrlTemplate = "carriers";
    private const string GetServicesUrlTemplate = "carriers/listservices?carrierCode={0}";
    private const string GetPackagesUrlTemplate = "carriers/listpackages?carrierCode={0}";
    private const string GetRatesUrlTemplate = "shipments/getrates";

    #endregion

    #region Fields

    private readonly ICountryService _countryService;
    private readonly ILogger _logger;
    private readonly IMeasureService _measureService;
    private readonly IShippingService _shippingService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly NopVersionAdapter _nopVersionAdapter;
    private readonly IStoreContext _storeContext;
    private readonly MeasureSettings _measureSettings;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Not readonly: LoadSettingsAsync replaces it with the settings of the requested store, so any
    /// method that reads it must run after a LoadSettingsAsync call for the right store.
    /// </summary>
    private ShipStationConnectorSettings _shipStationSettings;
    private readonly IShipStationApiClient _shipStationApiClient;
    /// <summary>
    /// Copied from the settings and refreshed together with them, so debug logging follows the
    /// store last loaded.
    /// </summary>
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Private Methods

    /// <summary>
    /// Every debug write goes through here, so callers may call it unconditionally; nothing is
    /// written unless debug info is on and a logger was injected.
    /// </summary>
    private async Task LogDebugMessageAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }
    #endregion

    #region Ctor

    /// <summary>
    /// The injected settings are only a starting value; every public method reloads them for its
    /// own store before use.
    /// </summary>
    public ShipStationService(ICountryService countryService,
        ILogger logger,
        IMeasureService measureService,
        IShippingService shippingService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        NopVersionAdapter nopVersionAdapter,
        IStoreContext storeContext,
        ISettingService settingService,
        IShipStationApiClient shipStationApiClient,
        ZENDATRALogger zendatraLogger,
        MeasureSettings measureSettings,
        ShipStationConnectorSettings shipStationSettings)
    {
        _countryService = countryService;
        _logger = logger;
        _measureService = measureService;
        _shippingService = shippingService;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _nopVersionAdapter = nopVersionAdapter;
        _storeContext = storeContext;
        _measureSettings = measureSettings;
        _shipStationSettings = shipStationSettings;
        _settingService = settingService;
        _shipStationApiClient = shipStationApiClient;
        // Kept in a separate field so the debug check does not have to read through the settings
        // object on every call.
        _showDebugInfo = shipStationSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Convert a package dimension to needed value
    /// </summary>
    /// <param name="dimension">Package dimension</param>
    /// <param name="multiplier">Converting multiplier</param>
    /// <returns>Result</returns>
    private int PackDimension(decimal dimension, decimal multiplier)
    {
        // Rounds up, so a package is never reported smaller than it is; e.g. 25 mm with multiplier
        // 0.1 gives Ceiling(2.5) = 3 cm.
        return Convert.ToInt32(Math.Ceiling(dimension * multiplier));
    }

    /// <summary>
    /// Convert the package weight to needed value
    /// </summary>
    /// <param name="weight">Package weight</param>
    /// <param name="multiplier">Converting multiplier</param>
    /// <returns>Result</returns>
    private static decimal PackWeight(decimal weight, decimal multiplier)
    {
        // Rounds up to two decimals; e.g. 1.234 kg-derived value 1.234 × 1 × 100 = 123.4, Ceiling
        // gives 124, so 1.24.
        return Math.Ceiling(weight * multiplier * 100) / 100;
    }

    /// <summary>
    /// Get measure dimension multiplier
    /// </summary>
    /// <returns>Result</returns>
    private async Task<(bool isNeedConvert, decimal multiplier)> GetDimensionMultiplierAsync()
    {
        // A missing measure yields an empty keyword, which falls to the default arm below.
        var baseMeasureDimension = await _measureService.GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId);
        // Metric units are brought to centimetres (isNeedConvert true) and imperial ones to
        // inches, e.g. 2 meters × 100 = 200 cm, 3 feet × 12 = 36 inches; an unknown keyword is
        // treated as inches unchanged.
        return (baseMeasureDimension?.SystemKeyword ?? string.Empty).ToLowerInvariant() switch
        {
            "millimetres" => (true, 0.1M),
            "inches" => (false, 1),
            "centimetres" => (true, 1),
            "meters" => (true, 100),
            "feet" => (false, 12),
            _ => (false, 1)
        };
    }

    /// <summary>
    /// Create a RatesRequest object
    /// </summary>
    /// <param name="getShippingOptionRequest">A request for getting shipping options</param>
    /// <returns>Created RatesRequest object</returns>
    private async Task<RatesRequest> CreateRatesRequestAsync(GetShippingOptionRequest getShippingOptionRequest)
    {
        // Kilograms are sent as grams, so 1.5 kg becomes 1500 grams; any unrecognised weight
        // keyword is sent as pounds with no conversion.
        var (weightUnits, weightMultiplier) = ((await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId))?.SystemKeyword ?? string.Empty).ToLowerInvariant() switch
        {
            "grams" => ("grams", 1M),
            "kg" => ("grams", 1000M),
            "ounce" => ("OUNCES", 1M),
            _ => ("POUNDS", 1M)
        };

        // The total weight of the request's items, which the conversion and rounding below turn
        // into the request weight.
        var totalWeight = await _shippingService.GetTotalWeightAsync(getShippingOptionRequest, true, false);
        var weight = PackWeight(totalWeight, weightMultiplier);

        var request = new RatesRequest
        {
            FromPostalCode = getShippingOptionRequest.ZipPostalCodeFrom,
            ToState = (await _stateProvinceService.GetStateProvinceByAddressAsync(getShippingOptionRequest.ShippingAddress))?.Abbreviation,
            ToCountry = (await _countryService.GetCountryByAddressAsync(getShippingOptionRequest.ShippingAddress))?.TwoLetterIsoCode,
            ToPostalCode = getShippingOptionRequest.ShippingAddress.ZipPostalCode,
            ToCity = getShippingOptionRequest.ShippingAddress.City,
            Weight = new Weight { Value = weight, Units = weightUnits }
        };

        // Dimensions are attached only when the setting asks for them; otherwise the request
        // carries weight alone and Dimensions stays null, which the serializer then omits.
        if (_shipStationSettings.PassDimensions)
        {
            var measureDimension = await GetDimensionMultiplierAsync();
            // The unit follows the multiplier: centimetres after a metric conversion, inches
            // otherwise.
            string units = measureDimension.isNeedConvert ? MeasurementUnits.Centimeters : MeasurementUnits.Inches;

            int length, height, width;
            // Each branch must assign all three sides before the clamping below reads them.
            switch (_shipStationSettings.PackingType)
            {
                // Uses the combined dimensions of all items as one package.
                case PackingType.PackByDimensions:
                    {
                        (decimal Width, decimal Length, decimal Height) package = await _shippingService.GetDimensionsAsync(getShippingOptionRequest.Items, ignoreFreeShippedItems: false);
                        length = PackDimension(package.Length, measureDimension.multiplier);
                        height = PackDimension(package.Height, measureDimension.multiplier);
                        width = PackDimension(package.Width, measureDimension.multiplier);

                        break;
                    }
                // A single item with quantity one is measured on its own, so its real dimensions
                // are sent instead of a cube.
                case PackingType.PackByVolume
                    when getShippingOptionRequest.Items.Count == 1 && getShippingOptionRequest.Items[0].GetQuantity() == 1:
                    {
                        // The list holds one package item with quantity 1, so only one unit's
                        // dimensions are measured.
                        var (Width, Length, Height) = await _shippingService.GetDimensionsAsync(
                            new List<GetShippingOptionRequest.PackageItem>
                            {
                                new(
                                    getShippingOptionRequest.Items[0].ShoppingCartItem,
                                    getShippingOptionRequest.Items[0].Product,
                                    1)
                            },
                            ignoreFreeShippedItems: false);
                        length = PackDimension(Length, measureDimension.multiplier);
                        height = PackDimension(Height, measureDimension.multiplier);
                        width = PackDimension(Width, measureDimension.multiplier);
                        break;
                    }
                case PackingType.PackByVolume:
                    {
                        // Despite its name this sums volumes: each item's rounded width × height ×
                        // length times its quantity, e.g. 2 units of 2 × 3 × 4 add 48.
                        var totalLength = decimal.Zero;
                        foreach (var item in getShippingOptionRequest.Items)
                        {
                            var (Width, Length, Height) = await _shippingService.GetDimensionsAsync(
                                new List<GetShippingOptionRequest.PackageItem>
                                {
                                    new(
                                        item.ShoppingCartItem,
                                        item.Product,
                                        1)
                                },
                                ignoreFreeShippedItems: false);

                            var l = PackDimension(Length, measureDimension.multiplier);
                            var h = PackDimension(Height, measureDimension.multiplier);
                            var w = PackDimension(Width, measureDimension.multiplier);
                            // The sum is used only to tell whether the items have any volume at
                            // all.
                            totalLength += item.GetQuantity() * (w * h * l);
                        }

                        // With no measurable volume the sides start at 0 and are raised to 1 by
                        // the clamping below.
                        if (totalLength == decimal.Zero)
                            length = 0;
                        else
                        {
                            // A non-positive configured package volume falls back to 5184.
                            var volume = _shipStationSettings.PackingPackageVolume > 0
                                ? _shipStationSettings.PackingPackageVolume
                                : 5184;
                            // The package is treated as a cube whose side is the floored cube root
                            // of the volume; e.g. 5184 has a cube root of about 17.3, so with
                            // multiplier 1 each side is 17.
                            length = Convert.ToInt32(
                                Math.Floor(Convert.ToDecimal(Math.Pow(Convert.ToDouble(volume), 1.0 / 3.0)) *
                                           measureDimension.multiplier));
                        }

                        // All three sides equal the cube side.
                        height = width = length;
                        break;
                    }
                default:
                    // Any other packing type sends a 1 × 1 × 1 package.
                    length = height = width = 1;
                    break;
            }

            // Every side is forced to at least 1, so zero or tiny sizes never reach the API as 0.
            if (length < 1)
                length = 1;
            if (height < 1)
                height = 1;
            if (width < 1)
                width = 1;

            request.Dimensions = new Dimensions
            {
                Length = length,
                Height = height,
                Width = width,
                Units = units
            };
        }

        return request;
    }

    /// <summary>
    /// Gets hash code for the current request
    /// </summary>
    /// <returns>Request hash code</returns>
    private string GetRequestHashCode(RatesRequest request, int storeId, string carrierServicesOffered,
        string packagesOffered)
    {
        // The key joins the credentials, store, current UTC hour ("yyMMddHH"), offered lists and
        // request JSON, so the same request in a new hour gets a new key and cached rates last at
        // most until the hour changes.
        var requestHashCode = string.Join('|',
            _shipStationSettings.ApiKey,
            _shipStationSettings.ApiSecret,
            storeId.ToString(CultureInfo.InvariantCulture),
            DateTime.UtcNow.ToString("yyMMddHH", CultureInfo.InvariantCulture),
            carrierServicesOffered,
            packagesOffered,
            JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            }));
        // The joined text is hashed with SHA-256 and hex-encoded, so credentials never appear in
        // the cache key and its length is fixed.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestHashCode)));
    }

    /// <summary>
    /// Prepare authorization Api hash code
    /// </summary>
    /// <param name="settings">ShipStation Connector Settings</param>
    /// <returns>Api hash code</returns>
    internal static string PrepareAuthorityApiHash(ShipStationConnectorSettings settings)
    {
        // Ties cached carriers, services and packages to one key/secret pair, so changing
        // credentials points at different cache entries.
        var idDataString = settings.ApiKey + "|" + settings.ApiSecret;

        // Only the first 16 hex characters (64 bits) of the hash are kept as the key suffix.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(idDataString)))[..16];
    }

    /// <summary>
    /// One entry of the carriers list as deserialized from the API; Code feeds the services and
    /// packages URLs and Name becomes the display name.
    /// </summary>
    protected class Carrier
    {
        public string? Name { get; set; }
        public string? Code { get; set; }
    }

    /// <summary>
    /// Per-carrier grouping built from the offered-lists settings; the constructor creates both
    /// lists so the parsing loops can add without null checks.
    /// </summary>
    protected class CarrierInfo
    {
        public CarrierInfo()
        {
            Services = new List<string>();
            Packages = new List<string>();
        }
        public string? Code { get; set; }
        public IList<string> Services { get; set; }
        public IList<string> Packages { get; set; }
    }

    /// <summary>
    /// JSON body of a rates call; the base request leaves the carrier, service and package codes
    /// null, and null values are left out when serialized.
    /// </summary>
    protected class RatesRequest
    {
        [JsonProperty(PropertyName = "carrierCode")]
        public string? CarrierCode { get; set; }

        [JsonProperty(PropertyName = "serviceCode")]
        public string? ServiceCode { get; set; }

        [JsonProperty(PropertyName = "packageCode")]
        public string? PackageCode { get; set; }

        [JsonProperty(PropertyName = "fromPostalCode")]
        public string? FromPostalCode { get; set; }

        [JsonProperty(PropertyName = "toState")]
        public string? ToState { get; set; }

        [JsonProperty(PropertyName = "toCountry")]
        public string? ToCountry { get; set; }

        [JsonProperty(PropertyName = "toPostalCode")]
        public string? ToPostalCode { get; set; }

        [JsonProperty(PropertyName = "toCity")]
        public string? ToCity { get; set; }

        [JsonProperty(PropertyName = "weight")]
        public Weight? Weight { get; set; }

        [JsonProperty(PropertyName = "dimensions")]
        public Dimensions? Dimensions { get; set; }
    }

    /// <summary>
    /// Units is one of the strings chosen in CreateRatesRequestAsync and Value the rounded weight.
    /// </summary>
    protected class Weight
    {
        [JsonProperty(PropertyName = "units")]
        public string? Units { get; set; }

        [JsonProperty(PropertyName = "value")]
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Whole-number sides, always at least 1 once built by CreateRatesRequestAsync.
    /// </summary>
    protected class Dimensions
    {
        [JsonProperty(PropertyName = "units")]
        public string? Units { get; set; }

        [JsonProperty(PropertyName = "length")]
        public int Length { get; set; }

        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; }

        [JsonProperty(PropertyName = "height")]
        public int Height { get; set; }
    }

    /// <summary>
    /// Outcome of one rates call: ConfigurationFailure covers client errors that retrying will not
    /// change, TransientFailure covers everything that might succeed later.
    /// </summary>
    private enum RatesGetResult
    {
        Success = 0,
        ConfigurationFailure = 1,
        TransientFailure = 2
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Load settings
    /// </summary>
    private async Task LoadSettingsAsync(int storeId)
    {
        // Overwrites the shared settings for the given store; each public method calls this first.
        _shipStationSettings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeId);
        _showDebugInfo = _shipStationSettings.showDebugInfo;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets all carrier services offered in the account
    /// </summary>
    /// <returns>carrier services</returns>
    public virtual async Task<IList<CarrierService>> GetCarrierServicesAsync(int storeId)
    {
        // Must run before the credential check and the cache key, both of which read the reloaded
        // settings.
        await LoadSettingsAsync(storeId);

        // Without both credentials no API call is made and an empty list is returned.
        if (string.IsNullOrWhiteSpace(_shipStationSettings.ApiKey)
            || string.IsNullOrWhiteSpace(_shipStationSettings.ApiSecret))
        {
            return new List<CarrierService>();
        }

        try
        {
            // The key is specific to the account through the credential hash.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShipStation_Services_Key_CacheKey, PrepareAuthorityApiHash(_shipStationSettings));
            // A cached list is returned as is, without another API call.
            var services = await _nopVersionAdapter.GetCachedAsync<List<CarrierService>>(cacheKey);

            if (services != null)
            {
                return services;
            }

            // Null means the carriers call failed; an empty list means the account has no
            // carriers.
            var carriers = await GetCarriersAsync();
            if (carriers == null)
            {
                return new List<CarrierService>();
            }

            services = new List<CarrierService>();
            // Tracks whether every carrier's call succeeded; a partial list is returned but not
            // cached, so a later call retries the failed carriers.
            var allSucceeded = true;

            foreach (var carrier in carriers)
            {
                var apiResponse = await _shipStationApiClient.SendAsync(
                    httpMethod: HttpMethod.Get,
                    apiVersion: ShipStationApiVersion.V1,
                    path: string.Format(GetServicesUrlTemplate, Uri.EscapeDataString(carrier.Code ?? string.Empty)),
                    body: null,
                    settings: _shipStationSettings,
                    priority: ShipStationApiCallPriority.Interactive);

                if (_showDebugInfo)
                {
                    await LogDebugMessageAsync($"ShipStation Services Response: {apiResponse.Body}");
                }

                // A failed carrier is logged and skipped while the remaining carriers are still
                // queried.
                if (!apiResponse.Success)
                {
                    allSucceeded = false;
                    await _logger.WarningAsync(
                        $"ShipStation GetCarrierServices failed for carrier {carrier.Code}: {apiResponse.ErrorMessage}");
                    continue;
                }

                // A null deserialization result is treated as an empty list, and each service is
                // tagged with its carrier's name for display.
                var carrierServices = JsonConvert.DeserializeObject<IList<CarrierService>>(apiResponse.Body) ??
                                      new List<CarrierService>();
                foreach (var carrierService in carrierServices)
                {
                    carrierService.CarrierName = carrier.Name;
                }

                services.AddRange(carrierServices);
            }

            // Only a complete result is cached.
            if (allSucceeded)
            {
                await _staticCacheManager.SetAsync(cacheKey, services);
            }

            return services;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("ShipStation: Unable to get CarrierServices.", exception);
            // Any exception, including bad JSON, is logged and produces an empty list.
            return new List<CarrierService>();
        }
    }

    /// <summary>
    /// Gets all carrier packages offered in the account
    /// </summary>
    /// <returns>carrier packages</returns>
    public virtual async Task<IList<CarrierPackage>> GetCarrierPackagesAsync(int storeId)
    {
        // Works like GetCarrierServicesAsync but queries each carrier's packages: settings are
        // reloaded first, missing credentials give an empty list, and a result is cached only when
        // every carrier's call succeeded.
        await LoadSettingsAsync(storeId);

        if (string.IsNullOrWhiteSpace(_shipStationSettings.ApiKey)
            || string.IsNullOrWhiteSpace(_shipStationSettings.ApiSecret))
        {
            return new List<CarrierPackage>();
        }

        try
        {
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShipStation_Packages_Key_CacheKey, PrepareAuthorityApiHash(_shipStationSettings));
            var packages = await _nopVersionAdapter.GetCachedAsync<List<CarrierPackage>>(cacheKey);

            if (packages != null)
            {
                return packages;
            }

            var carriers = await GetCarriersAsync();
            if (carriers == null)
            {
                return new List<CarrierPackage>();
            }

            packages = new List<CarrierPackage>();
            var allSucceeded = true;

            foreach (var carrier in carriers)
            {
                var apiResponse = await _shipStationApiClient.SendAsync(
                    httpMethod: HttpMethod.Get,
                    apiVersion: ShipStationApiVersion.V1,
                    path: string.Format(GetPackagesUrlTemplate, Uri.EscapeDataString(carrier.Code ?? string.Empty)),
                    body: null,
                    settings: _shipStationSettings,
                    priority: ShipStationApiCallPriority.Interactive);

                if (_showDebugInfo)
                {
                    await LogDebugMessageAsync($"ShipStation Packages Response: {apiResponse.Body}");
                }

                if (!apiResponse.Success)
                {
                    allSucceeded = false;
                    await _logger.WarningAsync(
                        $"ShipStation GetCarrierPackages failed for carrier {carrier.Code}: {apiResponse.ErrorMessage}");
                    continue;
                }

                var carrierPackages = JsonConvert.DeserializeObject<IList<CarrierPackage>>(apiResponse.Body) ??
                                      new List<CarrierPackage>();
                foreach (var carrierPackage in carrierPackages)
                {
                    carrierPackage.CarrierName = carrier.Name;
                }

                packages.AddRange(carrierPackages);
            }

            // A partial result is returned but not cached.
            if (allSucceeded)
            {
                await _staticCacheManager.SetAsync(cacheKey, packages);
            }

            return packages;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("ShipStation: Unable to get CarrierPackages.", exception);
            return new List<CarrierPackage>();
        }
    }

    /// <summary>
    /// Gets all rates offered for a shipment
    /// </summary>
    /// <param name="shippingOptionRequest">Shipping option request</param>
    /// <returns>Rates</returns>
    public virtual async Task<IList<ShipStationServiceRate>> GetAllRatesAsync(
        GetShippingOptionRequest shippingOptionRequest)
    {
        // A request without a store id falls back to the current store.
        var storeId = shippingOptionRequest.StoreId > 0
            ? shippingOptionRequest.StoreId
            : (await _storeContext.GetCurrentStoreAsync()).Id;
        await LoadSettingsAsync(storeId);

        // Without an origin country and postal code no rates are requested.
        if (shippingOptionRequest.CountryFrom == null
            || string.IsNullOrWhiteSpace(shippingOptionRequest.ZipPostalCodeFrom))
        {
            return new List<ShipStationServiceRate>();
        }

        // Domestic service lists are used when the destination country equals the origin country,
        // international ones otherwise.
        var carrierServicesOffered = shippingOptionRequest.ShippingAddress.CountryId == shippingOptionRequest.CountryFrom.Id
            ? _shipStationSettings.CarrierDomesticServicesOffered ?? string.Empty
            : _shipStationSettings.CarrierInternationalServicesOffered ?? string.Empty;
        var carriers = new Dictionary<string, CarrierInfo>();

        // Entries are separated by ':' and may be wrapped in brackets; e.g.
        // "[a.||.||.||.b]:[a.||.||.||.c]" gives carrier a with services b and c.
        foreach (var idValue in carrierServicesOffered
                     .Split(':', StringSplitOptions.RemoveEmptyEntries)
                     .Select(idValue => idValue.Trim('[', ']'))
                     .ToList())
        {
            // Each entry must split into exactly a carrier code and a service code; malformed or
            // blank entries are ignored.
            var pair = idValue.Split(".||.||.||.", StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[0]) && !string.IsNullOrWhiteSpace(pair[1]))
            {
                if (!carriers.ContainsKey(pair[0]))
                {
                    carriers.Add(pair[0], new CarrierInfo
                    {
                        Code = pair[0]
                    });
                }

                carriers[pair[0]].Services.Add(pair[1]);
            }
        }

        // With no usable service entries there is nothing to request.
        if (!carriers.Any())
        {
            return new List<ShipStationServiceRate>();
        }

        // Same domestic/international choice and entry format as for services, but the second part
        // is a package code.
        var carriersPackagesOffered = shippingOptionRequest.ShippingAddress.CountryId == shippingOptionRequest.CountryFrom.Id
            ? _shipStationSettings.CarrierDomesticPackagesOffered ?? string.Empty
            : _shipStationSettings.CarrierInternationalPackagesOffered ?? string.Empty;
        // A carrier listed only under packages is still added here, but the loop below skips it
        // because it has no services.
        foreach (var idValue in carriersPackagesOffered
                     .Split(':', StringSplitOptions.RemoveEmptyEntries)
                     .Select(idValue => idValue.Trim('[', ']'))
                     .ToList())
        {
            var pair = idValue.Split(".||.||.||.", StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[0]) && !string.IsNullOrWhiteSpace(pair[1]))
            {
                if (!carriers.ContainsKey(pair[0]))
                {
                    carriers.Add(pair[0], new CarrierInfo
                    {
                        Code = pair[0]
                    });
                }

                carriers[pair[0]].Packages.Add(pair[1]);
            }
        }

        // Built once and copied per carrier and package, so weight and dimensions are computed
        // only once per call.
        var baseRequest = await CreateRatesRequestAsync(shippingOptionRequest);
        // The offered lists are part of the hash, so changing them in settings leads to different
        // cache entries.
        var requestHashCode = GetRequestHashCode(baseRequest, shippingOptionRequest.StoreId,
            carrierServicesOffered, carriersPackagesOffered);
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShipStation_Rates_Key_CacheKey,
            requestHashCode);

        // A cache time of zero or less turns rate caching off in both directions.
        var hasCacheTime = _shipStationSettings.RatesCacheTime > 0;

        if (hasCacheTime)
        {
            // The configured time is set on the key before the read and kept for the write below.
            cacheKey.CacheTime = _shipStationSettings.RatesCacheTime;

            var cachedRates = await _nopVersionAdapter.GetCachedAsync<List<ShipStationServiceRate>>(cacheKey);
            if (cachedRates != null)
            {
                if (_showDebugInfo)
                {
                    await LogDebugMessageAsync(
                        $"ShipStation CacheKey: {requestHashCode[..12]}, CachedRates Count: {cachedRates.Count}");
                }

                return cachedRates;
            }
        }

        // Requests that ended in Success or ConfigurationFailure count as settled; the rest count
        // as transient failures.
        var rates = new List<ShipStationServiceRate>();
        var settledRequestsCount = 0;
        var transientFailuresCount = 0;

        foreach (var carrierInfo in carriers.Values)
        {
            // Rates need both a service list and at least one package code, so carriers missing
            // either are skipped.
            if (!carrierInfo.Services.Any() || !carrierInfo.Packages.Any())
            {
                continue;
            }

            // One API call per package; services are not sent and are filtered locally from each
            // response.
            foreach (var package in carrierInfo.Packages)
            {
                (RatesGetResult Result, IList<ShipStationServiceRate> Rates) ratesResponse =
                    await GetCarrierRatesAsync(baseRequest, carrierInfo.Code, carrierInfo.Services, package);
                // A transient failure still contributes its empty list but is counted separately
                // for the caching decision.
                if (ratesResponse.Result == RatesGetResult.TransientFailure)
                {
                    transientFailuresCount++;
                }
                else
                {
                    settledRequestsCount++;
                }

                rates.AddRange(ratesResponse.Rates);
            }
        }

        // Reduces to the cheapest rate per carrier and service and fills in display names.
        rates = await FilterRatesAsync(rates);

        // Nothing is cached when every call failed transiently, so the next checkout retries
        // instead of reading an empty cached list.
        if (hasCacheTime && settledRequestsCount > 0)
        {
            if (transientFailuresCount > 0)
            {
                // A result with some transient failures is cached for at most 2 units, so missing
                // rates are retried sooner; e.g. a configured 10 becomes 2.
                cacheKey.CacheTime = Math.Min(_shipStationSettings.RatesCacheTime, 2);
            }

            await _staticCacheManager.SetAsync(cacheKey, rates);
        }

        return rates;
    }

    private async Task<IList<Carrier>?> GetCarriersAsync()
    {
        // Shares the credential-based key scheme with services and packages.
        var carriersCacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            ModelCacheEventConsumer.ShipStation_Carriers_Key_CacheKey,
            PrepareAuthorityApiHash(_shipStationSettings));

        var cachedCarriers = await _nopVersionAdapter.GetCachedAsync<List<Carrier>>(carriersCacheKey);
        if (cachedCarriers != null)
        {
            return cachedCarriers;
        }

        var carriersApiResponse = await _shipStationApiClient.SendAsync(
            httpMethod: HttpMethod.Get,
            apiVersion: ShipStationApiVersion.V1,
            path: GetCarriersUrlTemplate,
            body: null,
            settings: _shipStationSettings,
            priority: ShipStationApiCallPriority.Interactive);

        if (_showDebugInfo)
        {
            await LogDebugMessageAsync($"ShipStation Carriers Response: {carriersApiResponse.Body}");
        }

        // Null, unlike an empty list, tells callers the call failed; failures are not cached.
        if (!carriersApiResponse.Success)
        {
            await _logger.WarningAsync($"ShipStation GetCarriers failed: {carriersApiResponse.ErrorMessage}");
            return null;
        }

        // A successful response is cached even when it deserializes to no carriers.
        var carriers = JsonConvert.DeserializeObject<List<Carrier>>(carriersApiResponse.Body) ?? new List<Carrier>();
        await _staticCacheManager.SetAsync(carriersCacheKey, carriers);
        return carriers;
    }

    private async Task<(RatesGetResult Result, IList<ShipStationServiceRate> Rates)> GetCarrierRatesAsync(
        RatesRequest baseRequest,
        string? carrierCode,
        IList<string> carrierServices,
        string? packageCode)
    {
        if (_showDebugInfo)
        {
            await LogDebugMessageAsync($"ShipStation GetCarrierRates CarrierCode: {carrierCode}");
        }

        // A fresh copy per call, so setting the carrier and package codes does not change the
        // shared base request; weight and dimensions objects are reused, not copied.
        var request = new RatesRequest
        {
            CarrierCode = carrierCode,
            PackageCode = packageCode,
            FromPostalCode = baseRequest.FromPostalCode,
            ToState = baseRequest.ToState,
            ToCountry = baseRequest.ToCountry,
            ToPostalCode = baseRequest.ToPostalCode,
            ToCity = baseRequest.ToCity,
            Weight = baseRequest.Weight,
            Dimensions = baseRequest.Dimensions
        };

        // Collects request and response text for one debug log entry.
        var requestBuilder = new StringBuilder();
        requestBuilder.AppendLine("ShipStation GetCarrierRates");

        try
        {
            var requestJson = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            var ratesResponse = await _shipStationApiClient.SendAsync(
                httpMethod: HttpMethod.Post,
                apiVersion: ShipStationApiVersion.V1,
                path: GetRatesUrlTemplate,
                body: requestJson,
                settings: _shipStationSettings,
                priority: ShipStationApiCallPriority.Interactive);
            var resultResponse = ratesResponse.Body;

            // Request and response bodies are added only in debug mode; without it the entry holds
            // just the heading and any error.
            if (_showDebugInfo)
            {
                requestBuilder.AppendLine("Request:");
                requestBuilder.AppendLine(requestJson);
                requestBuilder.AppendLine("Response:");
                requestBuilder.AppendLine(resultResponse);
            }

            // A failed call is logged and classified instead of thrown, so one bad carrier or
            // package does not stop the others.
            if (!ratesResponse.Success)
            {
                requestBuilder.AppendLine($"Error: {ratesResponse.ErrorMessage}");
                await LogDebugMessageAsync(requestBuilder.ToString());
                await _logger.WarningAsync(
                    $"ShipStation: Unable to get rates for CarrierCode={carrierCode} and PackadgeCode={packageCode}. {ratesResponse.ErrorMessage}");
                // A 4xx is a configuration or validation failure unless it is 401, 402, 403 or 408
                // or the response is marked rate limited; e.g. 400 is a configuration failure,
                // while 500, 401 and network failures count as transient.
                var isConfigurationOrValidationFailure = ratesResponse.StatusCode >= 400 &&
                                                         ratesResponse.StatusCode < 500 &&
                                                         ratesResponse.StatusCode != (int)HttpStatusCode.Unauthorized &&
                                                         ratesResponse.StatusCode != (int)HttpStatusCode.PaymentRequired &&
                                                         ratesResponse.StatusCode != (int)HttpStatusCode.Forbidden &&
                                                         ratesResponse.StatusCode != (int)HttpStatusCode.RequestTimeout &&
                                                         !ratesResponse.RateLimited;
                return (isConfigurationOrValidationFailure ? RatesGetResult.ConfigurationFailure : RatesGetResult.TransientFailure, new List<ShipStationServiceRate>());
            }

            // Written on success too, holding the request and response when debug is on.
            await LogDebugMessageAsync(requestBuilder.ToString());

            // Only a body that starts with '[' is treated as a rates array; anything else is
            // logged with at most its first 100 characters and counted as transient.
            if (string.IsNullOrWhiteSpace(resultResponse) ||
                !resultResponse.TrimStart().StartsWith("["))
            {
                await _logger.ErrorAsync(
                    $"ShipStation response is not valid JSON. Content: {(resultResponse?.Length > 100 ? resultResponse[..100] + "..." : resultResponse)}");
                return (RatesGetResult.TransientFailure, new List<ShipStationServiceRate>());
            }

            // The API returns rates for all of the carrier's services, so only those whose
            // ServiceCode is in the configured list are kept.
            var rates = JsonConvert.DeserializeObject<List<ShipStationServiceRate>>(resultResponse)?
                .Where(s => carrierServices.Contains(s.ServiceCode)).ToList();
            foreach (var rate in rates)
            {
                // Rates do not carry the carrier code used for the call, so it is set here for the
                // grouping and naming in FilterRatesAsync.
                rate.CarrierCode = carrierCode;
            }

            return (RatesGetResult.Success, rates);
        }
        catch (Exception exception)
        {
            if (_showDebugInfo)
            {
                requestBuilder.AppendLine($"Error: {exception.Message}");
                await LogDebugMessageAsync(requestBuilder.ToString());
            }

            await _logger.ErrorAsync(
                $"ShipStation: Unable to get rates for CarrierCode={carrierCode} and PackadgeCode={packageCode}. {exception.Message}",
                exception);
            // Any exception, including a deserialization error, counts as transient, so the
            // combined result is cached only briefly or not at all.
            return new(RatesGetResult.TransientFailure, new List<ShipStationServiceRate>());
        }
    }


    /// <summary>
    /// Get the best rates
    /// </summary>
    /// <param name="rates">Source rates</param>
    /// <returns>The best rates</returns>
    private async Task<List<ShipStationServiceRate>> FilterRatesAsync(IList<ShipStationServiceRate> rates)
    {
        // For each (carrier, service) pair the rate with the lowest TotalCost is kept, e.g. Ground
        // at 12 and at 9 from different packages leaves only 9.
        var bestRates = rates
            .GroupBy(rate => (rate.CarrierCode, rate.ServiceCode))
            .Select(group => group.OrderBy(rate => rate.TotalCost).First())
            .ToList();

        if (!bestRates.Any())
        {
            return bestRates;
        }

        // Usually served from the carriers cache; if it fails, names fall back to the carrier
        // codes.
        var carriers = await GetCarriersAsync();
        var carrierNames = carriers?
            .Where(carrier => !string.IsNullOrEmpty(carrier.Code))
            .GroupBy(carrier => carrier.Code!)
            .ToDictionary(group => group.Key, group => group.First().Name) ?? new Dictionary<string, string>();

        foreach (var rate in bestRates)
        {
            // The carrier's name is used when found and not empty, otherwise the carrier code is
            // shown.
            rate.CarrierName = carrierNames.TryGetValue(rate.CarrierCode ?? string.Empty, out var carrierName) &&
                              !string.IsNullOrEmpty(carrierName)
                ? carrierName
                : rate.CarrierCode;
        }

        // Service names shared by several rates, compared case-insensitively, get the carrier
        // appended, e.g. two "Ground" rates become "Ground via X" and "Ground via Y"; unique names
        // stay unchanged.
        foreach (var rate in bestRates
                     .GroupBy(rate => rate.ServiceName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1)
                     .SelectMany(group => group))
        {
            rate.ServiceName = $"{rate.ServiceName} via {rate.CarrierName}";
        }

        return bestRates;
    }

    #endregion
}
