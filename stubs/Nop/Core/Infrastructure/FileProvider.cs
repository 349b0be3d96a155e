// Stand-in for nopCommerce's Nop.Core.Infrastructure.INopFileProvider: file names and "~/" paths under a root directory.
namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    string Root { get; set; }

    string MapPath(string path);

    string GetFileName(string path);
}

public class NopFileProvider : INopFileProvider
{
    public NopFileProvider(string root)
    {
        Root = root;
    }

    public string Root { get; set; }

    public string MapPath(string path)
    {
        path = path.Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(Root ?? string.Empty, path);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }
}
