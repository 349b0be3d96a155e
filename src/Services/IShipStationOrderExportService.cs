using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// Order export service interface
    /// </summary>
    public interface IShipStationOrderExportService
    {
        /// <summary>
        /// Gets the export decision, XML and JSON of an order without uploading it
        /// </summary>
        Task<ShipStationExportPreview> GetExportPreviewAsync(Order order);

        /// <summary>
        /// Uploads an order to ShipStation; returns an empty string on success, otherwise the error
        /// </summary>
        Task<string> UploadOrderAsync(Order order);

        /// <summary>
        /// Exports an order to ShipStation by API; returns an empty string on success, otherwise the error
        /// </summary>
        Task<string> ExportOrderAsync(Order order);

        /// <summary>
        /// Gets the SKUs an order item may carry in ShipStation
        /// </summary>
        Task<IList<string>> GetShipStationSkuCandidatesAsync(OrderItem orderItem, Product product);

        /// <summary>
        /// Gets export-ready orders in XML format
        /// </summary>
        Task<string> GetXmlOrdersAsync(int storeId, DateTime? startDateUtc, DateTime? endDateUtc, int pageIndex, int pageSize);
    }
}
