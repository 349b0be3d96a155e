// Stand-in for nopCommerce's Nop.Web admin models the plugin uses: system warnings (and their event) and the order model.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }

        public string Text { get; set; }

        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
        {
            SystemWarnings = systemWarnings;
        }

        public IList<SystemWarningModel> SystemWarnings { get; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopEntityModel
    {
        public string CustomOrderNumber { get; set; }
    }
}
