// NopHost stand-in host: the admin order page (with the order-details widget zone).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Web.Areas.Admin.Models.Orders;

namespace NopHost.Controllers;

public class OrderController : Controller
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Shipment> _shipmentRepository;

    public OrderController(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Product> productRepository,
        IRepository<Customer> customerRepository,
        IRepository<Shipment> shipmentRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _productRepository = productRepository;
        _customerRepository = customerRepository;
        _shipmentRepository = shipmentRepository;
    }

    [HttpGet("Admin/Order/Edit/{id:int}")]
    public IActionResult Edit(int id)
    {
        var order = _orderRepository.Table.FirstOrDefault(o => o.Id == id && !o.Deleted);
        if (order == null)
            return NotFound();

        var model = new HostOrderModel
        {
            Order = order,
            Customer = _customerRepository.Table.FirstOrDefault(customer => customer.Id == order.CustomerId),
            Items = _orderItemRepository.Table.Where(item => item.OrderId == id).OrderBy(item => item.Id).ToList(),
            Products = _productRepository.Table.ToDictionary(product => product.Id),
            Shipments = _shipmentRepository.Table.Where(shipment => shipment.OrderId == id).OrderBy(shipment => shipment.Id).ToList(),
            Notes = _orderNoteRepository.Table.Where(note => note.OrderId == id).OrderBy(note => note.CreatedOnUtc).ToList(),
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
