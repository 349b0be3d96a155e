// NopHost stand-in host: the seed (seed.json) put into the in-memory repositories: store, directory, measures, customers,
// addresses, products, carts, orders with items and shipments, resources and settings.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace NopHost;

public class SeedData
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip };

    private readonly JsonObject _root;
    private readonly TimeSpan _shift;

    private SeedData(JsonObject root)
    {
        _root = root;
        _shift = root["referenceUtc"] is JsonNode reference
            ? DateTime.UtcNow - reference.GetValue<DateTime>().ToUniversalTime()
            : TimeSpan.Zero;
    }

    public static async Task<SeedData> LoadAsync(string path)
    {
        if (!File.Exists(path))
            return new SeedData(new JsonObject());

        await using var stream = File.OpenRead(path);
        var root = await JsonNode.ParseAsync(stream, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        return new SeedData(root as JsonObject ?? new JsonObject());
    }

    /// <summary>
    /// Every entity list (property named after a nopCommerce entity type, Setting aside) into its repository, dates moved to now.
    /// </summary>
    public async Task InsertEntitiesAsync(IServiceProvider provider)
    {
        foreach (var (name, value) in _root)
        {
            if (value is not JsonArray || name == nameof(Setting))
                continue;

            foreach (var entity in ReadEntities(name, value))
                await InsertAsync(provider, entity);
        }
    }

    /// <summary>
    /// The Setting rows (name, value, store), over what the install saved.
    /// </summary>
    public async Task ApplySettingsAsync(IServiceProvider provider)
    {
        if (_root[nameof(Setting)] is not JsonArray settings)
            return;

        var repository = provider.GetRequiredService<IRepository<Setting>>();
        foreach (var setting in settings.Deserialize<List<Setting>>(JsonOptions) ?? new List<Setting>())
        {
            setting.Name = setting.Name.ToLowerInvariant();
            var stored = repository.Table.FirstOrDefault(s => s.Name == setting.Name && s.StoreId == setting.StoreId);
            if (stored == null)
                await repository.InsertAsync(setting);
            else
            {
                stored.Value = setting.Value;
                await repository.UpdateAsync(stored);
            }
        }

        await provider.GetRequiredService<ISettingService>().ClearCacheAsync();
    }

    private IEnumerable<BaseEntity> ReadEntities(string typeName, JsonNode list)
    {
        var type = typeof(BaseEntity).Assembly.GetTypes()
            .Single(t => t.Name == typeName && typeof(BaseEntity).IsAssignableFrom(t) && !t.IsAbstract);

        var entities = (IEnumerable)list.Deserialize(typeof(List<>).MakeGenericType(type), JsonOptions)!;
        foreach (BaseEntity entity in entities)
        {
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && (p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?))))
            {
                if (property.GetValue(entity) is DateTime date && date != default)
                    property.SetValue(entity, DateTime.SpecifyKind(date.ToUniversalTime() + _shift, DateTimeKind.Utc));
            }

            yield return entity;
        }
    }

    private static Task InsertAsync(IServiceProvider provider, BaseEntity entity)
    {
        var repository = provider.GetRequiredService(typeof(IRepository<>).MakeGenericType(entity.GetType()));
        return (Task)repository.GetType().GetMethod(nameof(IRepository<BaseEntity>.InsertAsync))!.Invoke(repository, new object[] { entity })!;
    }
}
