// Stand-in for nopCommerce's async LINQ helpers the plugin calls (IQueryable ToListAsync/AnyAsync/ToPagedListAsync).
using System.Linq.Expressions;
using Nop.Core;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
    {
        return Task.FromResult(source.ToList());
    }

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
    {
        return Task.FromResult(predicate == null ? source.Any() : source.Any(predicate));
    }

    /// <summary>
    /// Reads all items then pages in memory; nop queries just count and page.
    /// </summary>
    public static Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
    {
        return Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(source, pageIndex, pageSize));
    }
}
