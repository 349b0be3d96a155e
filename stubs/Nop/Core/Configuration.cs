// Stand-in for nopCommerce's Nop.Core.Configuration.ISettings (marker of a settings class) and Nop.Core.Http.NopHttpDefaults.
namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public const string DefaultHttpClient = "default";
    }
}
