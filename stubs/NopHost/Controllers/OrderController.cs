// NopHost stand-in host: the admin order page (with the order-details widget zone).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Models.Orders;

namespace NopHost.Controllers;

public class OrderController : Controller
{
    private readonly IOrderService _orderService;
    private readonly IShipmentService _shipmentService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Customer> _customerRepository;

    public OrderController(IOrderService orderService,
        IShipmentService shipmentService,
        IRepository<Product> productRepository,
        IRepository<Customer> customerRepository)
    {
        _orderService = orderService;
        _shipmentService = shipmentService;
        _productRepository = productRepository;
        _customerRepository = customerRepository;
    }

    [HttpGet("Admin/Order/Edit/{id:int}")]
    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return NotFound();

        var model = new HostOrderModel
        {
            Order = order,
            Customer = await _customerRepository.GetByIdAsync(order.CustomerId),
            Items = await _orderService.GetOrderItemsAsync(id),
            Products = _productRepository.Table.ToDictionary(product => product.Id),
            Shipments = await _shipmentService.GetShipmentsByOrderIdAsync(id),
            Notes = await _orderService.GetOrderNotesByOrderIdAsync(id),
            OrderModel = new OrderModel { Id = order.Id, CustomOrderNumber = order.CustomOrderNumber }
        };

        return View(model);
    }
}

public class HostOrderModel
{
    public Order Order { get; set; } = new();
    public Customer? Customer { get; set; }
    public IList<OrderItem> Items { get; set; } = new List<OrderItem>();
    public IDictionary<int, Product> Products { get; set; } = new Dictionary<int, Product>();
    public IList<Shipment> Shipments { get; set; } = new List<Shipment>();
    public IList<OrderNote> Notes { get; set; } = new List<OrderNote>();

    /// <summary>What nopCommerce's admin order page passes to its widget zones</summary>
    public OrderModel OrderModel { get; set; } = new();
}
