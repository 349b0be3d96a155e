// Stand-in for the Nop.Services.* namespaces the plugin imports but takes no type from: one uniquely named placeholder each.
namespace Nop.Services.Attributes
{
    public static class AttributesServicesNamespacePlaceholder { }
}

namespace Nop.Services.Discounts
{
    public static class DiscountsServicesNamespacePlaceholder { }
}

namespace Nop.Services.Helpers
{
    public static class HelpersServicesNamespacePlaceholder { }
}

namespace Nop.Services.Seo
{
    public static class SeoServicesNamespacePlaceholder { }
}

namespace Nop.Services.Shipping.Date
{
    public static class ShippingDateServicesNamespacePlaceholder { }
}

namespace Nop.Services.Tax
{
    public static class TaxServicesNamespacePlaceholder { }
}

namespace Nop.Services.Vendors
{
    public static class VendorsServicesNamespacePlaceholder { }
}
