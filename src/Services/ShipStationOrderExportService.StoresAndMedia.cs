/*
 * Resolves the store- and media-related values an export needs: product image URLs, payment method
 * display names, the ShipStation store ID matching a nopCommerce store, the store with its URL,
 * and the weight unit. Image URLs and ShipStation store IDs go through the static cache, while
 * stores, store URLs and payment names are memoized in the OrderExportContext passed in, so they
 * last for one export run. GetShipStationStoreIdAsync calls the ShipStation V1 /stores endpoint
 * and picks the first store whose URL host is among the nopCommerce store's hosts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Shipping.ShipStation.API;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure.Cache;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// ShipStation order export service
    /// </summary>
    public partial class ShipStationOrderExportService : IShipStationOrderExportService
    {
        /// <summary>
        /// Returns an absolute picture URL for the product as configured by the attribute XML, or
        /// an empty string when there is no product, picture or URL.
        /// </summary>
        private async Task<string> GetProductImageUrlAsync(Product product, string attributesXml, int storeId, string storeUrl)
        {
            if (product == null)
                return string.Empty;

            // Attribute XML is reduced to the first 16 hex characters of its SHA-256 hash to keep
            // the key short; without attributes the segment is empty, so those lookups share one
            // key per store and product.
            var attributesKey = string.IsNullOrEmpty(attributesXml) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(attributesXml))).Substring(0, 16);
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShipStation_ImageUrl_Key_CacheKey, storeId, product.Id, attributesKey);
            // Overrides the default cache time for this key only.
            cacheKey.CacheTime = 60;

            return await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                //try to get product picture (with attributes)
                var picture = await _pictureService.GetProductPictureAsync(product, attributesXml);
                // An empty result is cached like a URL, so a picture added later shows only after
                // the entry expires.
                if (picture == null)
                    return string.Empty;

                const int imageWidth = 415;
                // The thumbnail size setting wins when positive; otherwise 415 pixels is used.
                var imageWidthFinal = _mediaSettings.ProductThumbPictureSize > 0 ? _mediaSettings.ProductThumbPictureSize : imageWidth;
                // showDefaultPicture is false, so a missing file gives an empty URL rather than
                // the placeholder image.
                var imgUrl = (await _pictureService.GetPictureUrlAsync(
                    picture: picture,
                    targetSize: imageWidthFinal,
                    showDefaultPicture: false,
                    storeLocation: storeUrl))
                    .Url;

                if (string.IsNullOrEmpty(imgUrl))
                    return string.Empty;

                if (!imgUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(storeUrl))
                    imgUrl = storeUrl.TrimEnd('/') + '/' + imgUrl.TrimStart('/');

                return imgUrl;
            });
        }

        /// <summary>
        /// Null or empty system name returns an empty string; an unknown plugin falls back to the
        /// system name itself, and either answer is cached in the context.
        /// </summary>
        public virtual async Task<string?> GetPaymentMethodFriendlyNameAsync(string? systemName, OrderExportContext context)
        {
            if (string.IsNullOrEmpty(systemName))
                return string.Empty;

            if (context.PaymentMethodNames.TryGetValue(systemName, out var cached))
                return cached;

            var loaded = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
            var friendly = loaded?.PluginDescriptor?.FriendlyName ?? systemName;
            context.PaymentMethodNames[systemName] = friendly;
            return friendly;
        }

        private async Task<int?> GetShipStationStoreIdAsync(ShipStationConnectorSettings settings, int nopStoreId)
        {
            // Without both API key and secret no call is made.
            if (string.IsNullOrEmpty(settings.ApiKey) || string.IsNullOrEmpty(settings.ApiSecret))
                return null;

            try
            {
                // The key includes a hash of the credentials and the nopCommerce store ID, so
                // different accounts or stores never share an entry.
                var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.ShipStation_StoreId_Key_CacheKey, ShipStationService.PrepareAuthorityApiHash(settings), nopStoreId);

                var cachedStoreId = await _nopVersionAdapter.GetCachedAsync<int?>(cacheKey);
                // A cached value that is zero or negative returns null without calling the API.
                if (cachedStoreId.HasValue)
                    return (cachedStoreId.Value > 0) ? cachedStoreId : null;

                var response = await _shipStationApiClient.SendAsync(HttpMethod.Get, ShipStationApiVersion.V1, "/stores", null, settings, ShipStationApiCallPriority.Interactive);
                // A failed response returns null before anything is cached, so the next call asks
                // again.
                if (!response.Success)
                    return null;

                await LogToFileAsync(settings, $"Response:\r\n{response.Body}");
                var store = await _storeService.GetStoreByIdAsync(nopStoreId);
                var storeDomains = GetStoreHosts(store);

                var shipStationStoreId = 0;

                var stores = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response.Body);

                if (stores != null)
                    foreach (var item in stores)
                    {
                        // Entries need a storeUrl containing "http"; ones without it or that fail
                        // to parse as absolute URIs are skipped.
                        if (item.TryGetValue("storeUrl", out var storeUrl) && storeUrl != null &&
                            !string.IsNullOrWhiteSpace(storeUrl.ToString()) && storeUrl.ToString()!.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (!Uri.TryCreate(storeUrl.ToString(), UriKind.Absolute, out var uri))
                                continue;

                            var host = NormalizeStoreHost(uri.Host);

                            if (!storeDomains.Contains(host))
                                continue;

                            // The first host match with a parseable storeId wins; a match with an
                            // unparseable ID keeps the scan going.
                            if (item.TryGetValue("storeId", out var storeId) && storeId != null && int.TryParse(storeId.ToString(), out var parsedStoreId))
                            {
                                shipStationStoreId = parsedStoreId;
                                break;
                            }
                        }
                    }

                // Zero means no match and is stored as null.
                await _nopVersionAdapter.SetCachedAsync(cacheKey, shipStationStoreId <= 0 ? null : (int?)shipStationStoreId);
                return shipStationStoreId <= 0 ? null : shipStationStoreId;
            }
            catch (Exception ex)
            {
                // Any exception, including JSON parse errors, is logged as a warning and yields
                // null without caching.
                await _logger.WarningAsync($"Error retrieving Store ID from ShipStation! {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// An unknown ID falls back to the current store, and that store and its URL are cached
        /// under the requested ID.
        /// </summary>
        private async Task<Store?> GetStoreAsync(int storeId, OrderExportContext context)
        {
            if (!context.Stores.TryGetValue(storeId, out var store))
            {
                store = await _storeService.GetStoreByIdAsync(storeId) ?? await _storeContext.GetCurrentStoreAsync();
                context.Stores[storeId] = store;

                context.StoreUrls[storeId] = await GetStoreUrlAsync(store);
            }

            return store;
        }

        private async Task<string> GetStoreUrlAsync(Store? store)
        {
            if (store == null)
                store = await _storeContext.GetCurrentStoreAsync();

            var url = store?.Url ?? string.Empty;

            if (!string.IsNullOrEmpty(url) && !url.EndsWith("/"))
                url += "/";

            return url;
        }

        public async Task<(string measureSystemKeyword, decimal measureBaseWeightRatio)> GetMeasureWeightRatioAsync()
        {
            var baseMeasureWeight = await _measureService.GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId);
            // The ratio converts base weight units into the reported unit: a 2 kg base weight
            // times 1000 is reported as 2000 grams; a missing or unlisted measure falls back to
            // ounces with ratio 1.
            switch ((baseMeasureWeight?.SystemKeyword ?? string.Empty).ToLowerInvariant())
            {
                case "ounce":
                    return (SYSTEM_KEYWORD_OZ, 1m);
                case "lb":
                    return (SYSTEM_KEYWORD_LBS, 1m);
                case "grams":
                    return ("grams", 1m);
                case "kg":
                    return ("grams", 1000m);
                default:
                    return (SYSTEM_KEYWORD_OZ, 1m);
            }
        }
    }
}
