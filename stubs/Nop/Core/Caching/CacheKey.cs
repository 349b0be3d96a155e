// Stand-in for nopCommerce's Nop.Core.Caching.CacheKey: a key (with {0}… placeholders), prefixes and a time in minutes.
namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>
    /// Fixed at 60 minutes in this stub; nopCommerce reads its default cache time from its app
    /// settings.
    /// </summary>
    public int CacheTime { get; set; } = NopCachingDefaults.DefaultCacheTime;

    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };

        if (!keyObjects.Any())
            return cacheKey;

        var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
        cacheKey.Key = string.Format(System.Globalization.CultureInfo.InvariantCulture, cacheKey.Key, parameters);
        for (var i = 0; i < cacheKey.Prefixes.Count; i++)
            cacheKey.Prefixes[i] = string.Format(System.Globalization.CultureInfo.InvariantCulture, cacheKey.Prefixes[i], parameters);

        return cacheKey;
    }
}

public static class NopCachingDefaults
{
    public const int DefaultCacheTime = 60;

    public const int ShortTermCacheTime = 3;
}
