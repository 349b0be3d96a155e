/*
 * Builds cache key templates for ShipStation data, all starting with one shared prefix. The {0},
 * {1} and {2} placeholders are filled in by the caller.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Shipping.ShipStation.Infrastructure.Cache
{
    public class ModelCacheEventConsumer
    {
        public const string ShipStation_Pattern_PrefixCacheKey = "MelveVo.ShipStation.";

        /// <summary>
        /// The rates key below is built as the shared prefix plus "Rates.", so every rates key
        /// begins with this string too.
        /// </summary>
        public const string ShipStation_Rates_Pattern_PrefixCacheKey = "MelveVo.ShipStation.Rates.";

        /// <summary>
        /// Each of these properties creates a new CacheKey on every access, so filling in one key
        /// does not change the template seen by other callers.
        /// </summary>
        public static CacheKey ShipStation_Carriers_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "Carriers.{0}");

        public static CacheKey ShipStation_Services_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "Services.{0}");

        public static CacheKey ShipStation_Packages_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "Packages.{0}");

        public static CacheKey ShipStation_StoreId_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "StoreId.{0}.{1}");

        public static CacheKey ShipStation_Rates_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "Rates.{0}");

		public static CacheKey ShipStation_ImageUrl_Key_CacheKey => new(ShipStation_Pattern_PrefixCacheKey + "ImageUrl.{0}.{1}.{2}");
	}
}
