// Stand-in for nopCommerce's Nop.Core helpers the plugin calls: CommonHelper, MimeTypes, IPagedList<T>/PagedList<T>.
using System.ComponentModel;
using System.Globalization;
using Nop.Core.Infrastructure;

namespace Nop.Core;

public static class CommonHelper
{
    // the file provider of the host (root set by the host); the plugin's debug log maps its path through it
    public static INopFileProvider DefaultFileProvider { get; set; } = new NopFileProvider(AppContext.BaseDirectory);

    public static T To<T>(object value)
    {
        if (value == null)
            return default;

        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (targetType.IsInstanceOfType(value))
            return (T)value;

        var converter = TypeDescriptor.GetConverter(targetType);
        if (value is string text && converter.CanConvertFrom(typeof(string)))
            return (T)converter.ConvertFromInvariantString(text);

        return (T)Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }
}

public static class MimeTypes
{
    public const string ApplicationXml = "application/xml";
}

public interface IPagedList<T> : IList<T>
{
    int TotalPages { get; }
}

public class PagedList<T> : List<T>, IPagedList<T>
{
    // source holds every item; the page's items are kept
    public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);

        var all = source.ToList();
        var skip = (long)pageIndex * pageSize;
        AddRange(skip >= all.Count ? [] : all.Skip((int)skip).Take(pageSize));

        TotalPages = (int)(((long)all.Count + pageSize - 1) / pageSize);
    }

    public int TotalPages { get; }
}
