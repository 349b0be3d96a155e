// Stand-in for nopCommerce's Nop.Services.Shipping (shipments, warehouses, weights and dimensions from products, the
// shipping rate method plugin interface and its request/response, the shipping plugin manager) and .Shipping.Tracking.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Services.Shipping.Tracking
{
    public interface IShipmentTracker
    {
    }
}

namespace Nop.Services.Shipping
{
    public class GetShippingOptionRequest
    {
        public GetShippingOptionRequest()
        {
            Items = new List<PackageItem>();
        }

        public IList<PackageItem> Items { get; set; }

        public Address ShippingAddress { get; set; }

        public Country CountryFrom { get; set; }

        public string ZipPostalCodeFrom { get; set; }

        public int StoreId { get; set; }

        public class PackageItem
        {
            public PackageItem(ShoppingCartItem sci, Product product, int? overriddenQuantity = null)
            {
                ShoppingCartItem = sci;
                Product = product;
                OverriddenQuantity = overriddenQuantity;
            }

            public ShoppingCartItem ShoppingCartItem { get; set; }

            public Product Product { get; set; }

            public int? OverriddenQuantity { get; set; }

            public int GetQuantity() => OverriddenQuantity ?? ShoppingCartItem.Quantity;
        }
    }

    public class GetShippingOptionResponse
    {
        public GetShippingOptionResponse()
        {
            Errors = new List<string>();
            ShippingOptions = new List<ShippingOption>();
        }

        public IList<ShippingOption> ShippingOptions { get; set; }

        public IList<string> Errors { get; set; }

        public bool Success => !Errors.Any();

        public void AddError(string error) => Errors.Add(error);
    }

    public interface IShippingRateComputationMethod : IPlugin
    {
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest);
    }

    public interface IShippingPluginManager
    {
        Task<IShippingRateComputationMethod> LoadPluginBySystemNameAsync(string systemName);

        bool IsPluginActive(IShippingRateComputationMethod shippingRateComputationMethod);
    }

    public class ShippingPluginManager : IShippingPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly ShippingSettings _shippingSettings;

        public ShippingPluginManager(IPluginService pluginService, ShippingSettings shippingSettings)
        {
            _pluginService = pluginService;
            _shippingSettings = shippingSettings;
        }

        public virtual async Task<IShippingRateComputationMethod> LoadPluginBySystemNameAsync(string systemName) =>
            (await _pluginService.GetPluginsAsync<IShippingRateComputationMethod>()).FirstOrDefault(p => string.Equals(p.PluginDescriptor?.SystemName, systemName, StringComparison.OrdinalIgnoreCase));

        // active when its system name is among ShippingSettings.ActiveShippingRateComputationMethodSystemNames
        public virtual bool IsPluginActive(IShippingRateComputationMethod shippingRateComputationMethod) =>
            shippingRateComputationMethod?.PluginDescriptor != null
            && (_shippingSettings.ActiveShippingRateComputationMethodSystemNames ?? new List<string>())
                .Contains(shippingRateComputationMethod.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase);
    }

    public interface IShippingService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync();

        Task<decimal> GetTotalWeightAsync(GetShippingOptionRequest request, bool includeCheckoutAttributes = true, bool ignoreFreeShippedItems = false);

        Task<(decimal width, decimal length, decimal height)> GetDimensionsAsync(IList<GetShippingOptionRequest.PackageItem> packageItems, bool ignoreFreeShippedItems = false);
    }

    public class ShippingService : IShippingService
    {
        private readonly IRepository<Warehouse> _warehouseRepository;

        public ShippingService(IRepository<Warehouse> warehouseRepository)
        {
            _warehouseRepository = warehouseRepository;
        }

        public virtual Task<IList<Warehouse>> GetAllWarehousesAsync() =>
            _warehouseRepository.GetAllAsync(query => query.OrderBy(w => w.Name));

        // the products' weight times their quantities
        public virtual Task<decimal> GetTotalWeightAsync(GetShippingOptionRequest request, bool includeCheckoutAttributes = true, bool ignoreFreeShippedItems = false) =>
            Task.FromResult(request.Items.Where(item => item.Product != null).Sum(item => item.Product.Weight * item.GetQuantity()));

        // the items stacked: the widest width, the longest length, the heights (times quantities) added up
        public virtual Task<(decimal width, decimal length, decimal height)> GetDimensionsAsync(IList<GetShippingOptionRequest.PackageItem> packageItems, bool ignoreFreeShippedItems = false)
        {
            var items = packageItems.Where(item => item.Product != null).ToList();
            if (!items.Any())
                return Task.FromResult((decimal.Zero, decimal.Zero, decimal.Zero));

            return Task.FromResult((
                items.Max(item => item.Product.Width),
                items.Max(item => item.Product.Length),
                items.Sum(item => item.Product.Height * item.GetQuantity())));
        }
    }

    public interface IShipmentService
    {
        Task<IPagedList<Shipment>> GetAllShipmentsAsync(int vendorId = 0, int warehouseId = 0, int shippingCountryId = 0, int shippingStateId = 0,
            string shippingCounty = null, string shippingCity = null, string trackingNumber = null, bool loadNotShipped = false,
            bool loadNotReadyForPickup = false, bool loadNotDelivered = false, int orderId = 0, DateTime? createdFromUtc = null,
            DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue);

        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);

        Task InsertShipmentAsync(Shipment shipment);

        Task UpdateShipmentAsync(Shipment shipment);

        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
    }

    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        // the shipments created in the given span, newest first (the plugin passes no other filter)
        public virtual Task<IPagedList<Shipment>> GetAllShipmentsAsync(int vendorId = 0, int warehouseId = 0, int shippingCountryId = 0, int shippingStateId = 0,
            string shippingCounty = null, string shippingCity = null, string trackingNumber = null, bool loadNotShipped = false,
            bool loadNotReadyForPickup = false, bool loadNotDelivered = false, int orderId = 0, DateTime? createdFromUtc = null,
            DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var shipments = _shipmentRepository.Table
                .Where(s => !createdFromUtc.HasValue || createdFromUtc.Value <= s.CreatedOnUtc)
                .Where(s => !createdToUtc.HasValue || createdToUtc.Value >= s.CreatedOnUtc)
                .OrderByDescending(s => s.CreatedOnUtc);

            return Task.FromResult<IPagedList<Shipment>>(new PagedList<Shipment>(shipments, pageIndex, pageSize));
        }

        public virtual Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
            _shipmentRepository.GetAllAsync(query => query.Where(s => s.OrderId == orderId).OrderBy(s => s.CreatedOnUtc).ThenBy(s => s.Id));

        public virtual Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

        public virtual Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);

        public virtual Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
    }
}
