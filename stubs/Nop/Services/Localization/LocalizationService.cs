// Stand-in for nopCommerce's Nop.Services.Localization.ILocalizationService: resources in a repository (one language),
// the key returned when a resource is missing.
using Nop.Core;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>A locale string resource (nop keeps it in Nop.Core.Domain.Localization).</summary>
public class LocaleStringResource : BaseEntity
{
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

public interface ILocalizationService
{
    Task<string> GetResourceAsync(string resourceKey, bool returnEmptyIfNotFound = false);

    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

    Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
}

public class LocalizationService : ILocalizationService
{
    private readonly IRepository<LocaleStringResource> _lsrRepository;

    public LocalizationService(IRepository<LocaleStringResource> lsrRepository)
    {
        _lsrRepository = lsrRepository;
    }

    private static bool SameName(LocaleStringResource resource, string name) =>
        string.Equals(resource.ResourceName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike nopCommerce, a missing key is not logged here, and no language id or default value
    /// can be passed.
    /// </summary>
    public virtual Task<string> GetResourceAsync(string resourceKey, bool returnEmptyIfNotFound = false)
    {
        var key = (resourceKey ?? string.Empty).Trim();
        var resource = _lsrRepository.Table.FirstOrDefault(r => SameName(r, key));

        return Task.FromResult(resource?.ResourceValue ?? (returnEmptyIfNotFound ? string.Empty : key));
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        foreach (var (name, value) in resources)
        {
            var key = name.Trim();
            var resource = _lsrRepository.Table.FirstOrDefault(r => SameName(r, key));
            if (resource != null)
            {
                resource.ResourceValue = value;
                await _lsrRepository.UpdateAsync(resource);
            }
            else
                await _lsrRepository.InsertAsync(new LocaleStringResource { ResourceName = key, ResourceValue = value });
        }
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
    {
        foreach (var resource in _lsrRepository.Table
                     .Where(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase))
                     .ToList())
            await _lsrRepository.DeleteAsync(resource);
    }
}
