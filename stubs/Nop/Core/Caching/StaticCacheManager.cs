// Stand-in for nopCommerce's Nop.Core.Caching.IStaticCacheManager and ILocker: in-memory, entries expire after CacheTime minutes.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

/// <summary>
/// Declares only part of nopCommerce's interface; ClearAsync, for one, is absent here.
/// </summary>
public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    Task SetAsync(CacheKey key, object data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

public interface ILocker
{
    Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
}

public class MemoryStaticCacheManager : IStaticCacheManager, ILocker
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, List<string> Prefixes)> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _locks = new(StringComparer.OrdinalIgnoreCase);

    private static object CreateCacheKeyParameter(object parameter)
    {
        return parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            IEnumerable<int> ids => string.Join(",", ids),
            decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => parameter
        };
    }

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return cacheKey.Create(CreateCacheKeyParameter, cacheKeyParameters);
    }

    public CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = cacheKey.Create(CreateCacheKeyParameter, cacheKeyParameters);
        key.CacheTime = NopCachingDefaults.ShortTermCacheTime;
        return key;
    }

    private bool TryGet<T>(CacheKey key, out T value)
    {
        value = default;
        if (!_entries.TryGetValue(key.Key, out var entry))
            return false;

        if (entry.ExpiresUtc <= DateTime.UtcNow)
        {
            _entries.TryRemove(key.Key, out _);
            return false;
        }

        if (entry.Value is T typed)
        {
            value = typed;
            return true;
        }

        return false;
    }

    private void Set(CacheKey key, object data)
    {
        if (key.CacheTime <= 0 || data == null)
            return;

        _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes);
    }

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (TryGet<T>(key, out var value))
            return value;

        value = await acquire();
        Set(key, value);
        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
    {
        return GetAsync(key, () => Task.FromResult(acquire()));
    }

    public Task SetAsync(CacheKey key, object data)
    {
        Set(key, data);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        var formatted = PrepareKeyForDefaultCache(new CacheKey(prefix), prefixParameters).Key;
        foreach (var entry in _entries.Where(entry => entry.Key.StartsWith(formatted, StringComparison.OrdinalIgnoreCase)
                     || entry.Value.Prefixes.Any(p => p.Equals(formatted, StringComparison.OrdinalIgnoreCase))))
            _entries.TryRemove(entry.Key, out _);

        return Task.CompletedTask;
    }

    public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
    {
        var now = DateTime.UtcNow;
        var expiresUtc = now.Add(expirationTime);
        var taken = _locks.AddOrUpdate(resource, expiresUtc, (_, current) => current > now ? current : expiresUtc);
        if (taken != expiresUtc)
            return false;

        try
        {
            await action();
            return true;
        }
        finally
        {
            _locks.TryRemove(resource, out _);
        }
    }
}
