// Stand-in for nopCommerce's Nop.Web.Framework types the plugin uses: area names, widget zones, base controller,
// view component and model, route provider.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public const string OrderDetailsButtons = "admin_order_details_buttons";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        protected virtual IActionResult AccessDeniedView()
        {
            return StatusCode(Microsoft.AspNetCore.Http.StatusCodes.Status403Forbidden);
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }
}

// The plugin imports this namespace but takes no type from it.
namespace Nop.Web.Framework.Models.Extensions
{
    public static class ModelsExtensionsNamespacePlaceholder { }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}
