// Stand-in for nopCommerce's async LINQ helpers the plugin calls (IQueryable ToListAsync/AnyAsync/ToPagedListAsync,
// IEnumerable WhereAwait/SelectAwait), built on .NET 10's own System.Linq.AsyncEnumerable.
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

    public static Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
    {
        if (getOnlyTotalCount)
            return Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(new List<TSource>(), pageIndex, pageSize, source.Count()));

        return Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(source, pageIndex, pageSize));
    }
}

public static class AsyncIEnumerableExtensions
{
    public static IAsyncEnumerable<TSource> WhereAwait<TSource>(this IEnumerable<TSource> source, Func<TSource, ValueTask<bool>> predicate)
    {
        return source.ToAsyncEnumerable().Where((TSource item, CancellationToken _) => predicate(item));
    }

    public static IAsyncEnumerable<TSource> WhereAwait<TSource>(this IAsyncEnumerable<TSource> source, Func<TSource, ValueTask<bool>> predicate)
    {
        return source.Where((TSource item, CancellationToken _) => predicate(item));
    }

    public static IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
    {
        return source.ToAsyncEnumerable().Select((TSource item, CancellationToken _) => selector(item));
    }

    public static IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IAsyncEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
    {
        return source.Select((TSource item, CancellationToken _) => selector(item));
    }
}
