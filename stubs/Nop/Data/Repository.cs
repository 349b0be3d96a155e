// Stand-in for nopCommerce's Nop.Data.IRepository<TEntity>: an in-memory list per entity type (ids given on insert).
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);

        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

        Task InsertAsync(TEntity entity);

        Task UpdateAsync(TEntity entity);

        Task DeleteAsync(TEntity entity);
    }

    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _entities = new();

        // a copy, so a query never sees the list change under it; no IAsyncEnumerable, so LINQ stays unambiguous
        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_entities)
                    return _entities.ToList().AsQueryable();
            }
        }

        public Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            // getCacheKey and includeDeleted are ignored; nop caches through the key and can hide
            // soft-deleted rows.
            if (!id.HasValue || id.Value == 0)
                return Task.FromResult<TEntity>(null);

            lock (_entities)
                return Task.FromResult(_entities.FirstOrDefault(entity => entity.Id == id.Value));
        }

        public Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
        {
            // Keeps stored order; nop's version orders results by the ids passed.
            lock (_entities)
                return Task.FromResult<IList<TEntity>>(_entities.Where(entity => ids.Contains(entity.Id)).ToList());
        }

        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
        {
            var query = func == null ? Table : func(Table);
            return Task.FromResult<IList<TEntity>>(query.ToList());
        }

        public Task InsertAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_entities)
            {
                // Id zero gets highest plus one (ids 1 and 4 give 5); nop's database assigns it.
                if (entity.Id == 0)
                    entity.Id = _entities.Count == 0 ? 1 : _entities.Max(e => e.Id) + 1;
                _entities.Add(entity);
            }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_entities)
            {
                var index = _entities.FindIndex(e => e.Id == entity.Id);
                if (index >= 0)
                    _entities[index] = entity;
            }

            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);

            lock (_entities)
                _entities.RemoveAll(e => e.Id == entity.Id);

            return Task.CompletedTask;
        }
    }
}

// The plugin imports this namespace but takes no type from it (its async LINQ helpers live in System.Linq).
namespace Nop.Data.Extensions
{
    public static class DataExtensionsNamespacePlaceholder { }
}
