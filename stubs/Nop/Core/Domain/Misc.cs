// Stand-in for the small nopCommerce Nop.Core.Domain.* types the plugin uses (media, payments, schedule tasks,
// security, stores, vendors, widgets) and the namespaces it only imports (one placeholder type each).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
    }

    public class MediaSettings : ISettings
    {
        public int ProductThumbPictureSize { get; set; } = 415;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    /// <summary>
    /// nopCommerce also records LastEndUtc, LastSuccessUtc and LastEnabledUtc; this stub keeps only
    /// LastStartUtc.
    /// </summary>
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    public class PermissionRecord : BaseEntity
    {
        public string SystemName { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public bool SslEnabled { get; set; }
        public string Hosts { get; set; }
    }
}

namespace Nop.Core.Domain.Vendors
{
    /// <summary>
    /// Empty in this stub; nopCommerce's vendor has a name, email and more.
    /// </summary>
    public class Vendor : BaseEntity
    {
    }
}

// Namespaces the plugin imports but takes no type from: one uniquely named placeholder each.
namespace Nop.Core.Domain.Attributes
{
    public static class AttributesNamespacePlaceholder { }
}

namespace Nop.Core.Domain.Localization
{
    public static class LocalizationNamespacePlaceholder { }
}

namespace Nop.Core.Domain.Logging
{
    public static class LoggingNamespacePlaceholder { }
}

namespace Nop.Core.Domain.Messages
{
    public static class MessagesNamespacePlaceholder { }
}

namespace Nop.Core.Domain.Seo
{
    public static class SeoNamespacePlaceholder { }
}

namespace Nop.Core.Http.Extensions
{
    public static class HttpExtensionsNamespacePlaceholder { }
}
