using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.ShipStation.Models
{
    /// <summary>
    /// Represents a model for preview exporting.
    /// </summary>
    public record ExportPreviewModel : BaseNopModel
    {
        /// <summary>
        /// Gets or sets the order identifier.
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the custom order number.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to do the export.
        /// </summary>
        public bool Include { get; set; }

        /// <summary>
        /// Gets or sets the reason why an order should not be included in export.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the order xml.
        /// </summary>
        public string Xml { get; set; }

        /// <summary>
        /// Gets or sets the order json.
        /// </summary>
        public string Json { get; set; }
    }
}
