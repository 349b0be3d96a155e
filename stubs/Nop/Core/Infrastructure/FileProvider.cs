// Stand-in for nopCommerce's Nop.Core.Infrastructure.INopFileProvider: file names and "~/" paths under a root directory.
namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    string MapPath(string path);

    string GetFileName(string path);
}

public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(string root)
    {
        _root = root;
    }

    public string MapPath(string path)
    {
        path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(_root ?? string.Empty, path);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }
}
