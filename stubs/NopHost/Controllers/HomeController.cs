// NopHost stand-in host: the admin pages the host itself shows (start page, order page with the order-details widget zone).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Orders;

namespace NopHost.Controllers;

public class HomeController : Controller
{
    private readonly IPluginService _pluginService;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ScheduleTask> _scheduleTaskRepository;
    private readonly IRepository<LogRecord> _logRepository;

    public HomeController(IPluginService pluginService,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Product> productRepository,
        IRepository<Customer> customerRepository,
        IRepository<Shipment> shipmentRepository,
        IRepository<ScheduleTask> scheduleTaskRepository,
        IRepository<LogRecord> logRepository)
    {
        _pluginService = pluginService;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _productRepository = productRepository;
        _customerRepository = customerRepository;
        _shipmentRepository = shipmentRepository;
        _scheduleTaskRepository = scheduleTaskRepository;
        _logRepository = logRepository;
    }

    [HttpGet("")]
    [HttpGet("Admin")]
    public async Task<IActionResult> Index()
    {
        var model = new HostIndexModel
        {
            Plugins = await _pluginService.GetPluginsAsync<IPlugin>(LoadPluginsMode.All),
            Orders = _orderRepository.Table.Where(order => !order.Deleted).OrderBy(order => order.Id).ToList(),
            Customers = _customerRepository.Table.ToDictionary(customer => customer.Id),
            Tasks = _scheduleTaskRepository.Table.OrderBy(task => task.Id).ToList(),
            Log = _logRepository.Table.OrderByDescending(log => log.Id).Take(20).ToList()
        };

        return View(model);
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

        return View("~/Views/Order/Edit.cshtml", model);
    }
}

public class HostIndexModel
{
    public IList<IPlugin> Plugins { get; set; } = new List<IPlugin>();
    public IList<Order> Orders { get; set; } = new List<Order>();
    public IDictionary<int, Customer> Customers { get; set; } = new Dictionary<int, Customer>();
    public IList<ScheduleTask> Tasks { get; set; } = new List<ScheduleTask>();
    public IList<LogRecord> Log { get; set; } = new List<LogRecord>();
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
