// Stand-in for nopCommerce's Nop.Services.Configuration (ISettingService, NopSettingsDefaults): settings stored per store
// under "classname.property" (lower case), store 0 as fallback, read through the cache.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>A stored setting (nop keeps it in Nop.Core.Domain.Configuration).</summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}

public static class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
}

public interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task ClearCacheAsync();
}

public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    private static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".Trim().ToLowerInvariant();

    private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");

        return GetKey(typeof(T), property.Name);
    }

    private static IEnumerable<PropertyInfo> GetSettingProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

    // key -> stored (store id, value) pairs, a snapshot kept in the cache until cleared
    private async Task<IDictionary<string, IList<(int StoreId, string Value)>>> GetAllSettingsDictionaryAsync()
    {
        return await _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey), () =>
        {
            IDictionary<string, IList<(int StoreId, string Value)>> dictionary = _settingRepository.Table
                .GroupBy(s => s.Name.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => (IList<(int, string)>)g.Select(s => (s.StoreId, s.Value)).ToList());
            return dictionary;
        });
    }

    private async Task<string> GetSettingValueAsync(string key, int storeId)
    {
        var settings = await GetAllSettingsDictionaryAsync();
        if (!settings.TryGetValue(key, out var values))
            return null;

        var value = values.Where(v => v.StoreId == storeId).Select(v => v.Value).FirstOrDefault();
        if (value == null && storeId > 0)
            value = values.Where(v => v.StoreId == 0).Select(v => v.Value).FirstOrDefault();

        return value;
    }

    private async Task SetSettingAsync(string key, object value, int storeId, bool clearCache)
    {
        var text = NopServicesStandIn.ToStoredText(value);
        var setting = _settingRepository.Table.FirstOrDefault(s => s.Name == key && s.StoreId == storeId);
        if (setting != null)
        {
            setting.Value = text;
            await _settingRepository.UpdateAsync(setting);
        }
        else
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });

        if (clearCache)
            await ClearCacheAsync();
    }

    private async Task DeleteSettingByKeyAsync(string key, int? storeId)
    {
        foreach (var setting in _settingRepository.Table.Where(s => s.Name == key && (!storeId.HasValue || s.StoreId == storeId.Value)).ToList())
            await _settingRepository.DeleteAsync(setting);
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in GetSettingProperties(type))
        {
            var text = await GetSettingValueAsync(GetKey(type, property.Name), storeId);
            if (text == null)
                continue;

            try
            {
                property.SetValue(settings, NopServicesStandIn.FromStoredText(text, property.PropertyType));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException)
            {
                // a value that no longer fits the property keeps the class default, as nop does
            }
        }

        return settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
    {
        // Always writes store 0 and every read-write property; nop's method takes a storeId and
        // skips property types without a string converter.
        foreach (var property in GetSettingProperties(typeof(T)))
            await SetSettingAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), 0, false);

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        await SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
        {
            await DeleteSettingByKeyAsync(GetKey(keySelector), storeId);
            if (clearCache)
                await ClearCacheAsync();
        }
    }

    public virtual Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
    {
        var key = GetKey(keySelector);
        return Task.FromResult(_settingRepository.Table.Any(s => s.Name == key && s.StoreId == storeId));
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
            await DeleteSettingByKeyAsync(GetKey(typeof(T), property.Name), null);

        await ClearCacheAsync();
    }

    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync("Nop.setting.");
    }
}
