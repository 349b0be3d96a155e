// Stand-in for nopCommerce's Nop.Services.Orders: orders, items, notes, shipping a shipment and
// checkout attributes (XML <Attributes><CheckoutAttribute ID=".."><CheckoutAttributeValue><Value>..), over repositories.
using System.Net;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);

    Task<Order> GetOrderByGuidAsync(Guid orderGuid);

    Task UpdateOrderAsync(Order order);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository,
        IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

    public virtual Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber) =>
        Task.FromResult(string.IsNullOrEmpty(customOrderNumber) ? null : _orderRepository.Table.FirstOrDefault(o => o.CustomOrderNumber == customOrderNumber));

    public virtual Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
        Task.FromResult(orderGuid == Guid.Empty ? null : _orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

    public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

    public virtual Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        _orderItemRepository.GetAllAsync(query => query.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));

    // the item's quantity less what the order's shipments already hold of it
    public virtual Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
    {
        var shipmentIds = _shipmentRepository.Table.Where(s => s.OrderId == orderItem.OrderId).Select(s => s.Id).ToList();
        var inShipments = _shipmentItemRepository.Table.Where(si => si.OrderItemId == orderItem.Id && shipmentIds.Contains(si.ShipmentId)).Sum(si => si.Quantity);

        return Task.FromResult(Math.Max(orderItem.Quantity - inShipments, 0));
    }

    public virtual Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        _orderNoteRepository.GetAllAsync(query => query.Where(n => n.OrderId == orderId).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id));

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
}

public interface IOrderProcessingService
{
    Task ShipAsync(Shipment shipment, bool notifyCustomer);

    Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer);

    Task DeliverAsync(Shipment shipment, bool notifyCustomer);
}

public class OrderProcessingService : IOrderProcessingService
{
    private readonly IOrderService _orderService;
    private readonly IProductService _productService;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public OrderProcessingService(IOrderService orderService, IProductService productService, IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _orderService = orderService;
        _productService = productService;
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    // true when every ship-enabled item of the order is held, in full, by shipments that pass the test
    private async Task<bool> AllItemsInAsync(Order order, Func<Shipment, bool> test)
    {
        var shipmentIds = _shipmentRepository.Table.Where(s => s.OrderId == order.Id).ToList().Where(test).Select(s => s.Id).ToList();
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            if ((await _productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled != true)
                continue;

            var quantity = _shipmentItemRepository.Table.Where(si => si.OrderItemId == item.Id && shipmentIds.Contains(si.ShipmentId)).Sum(si => si.Quantity);
            if (quantity < item.Quantity)
                return false;
        }

        return true;
    }

    /// <summary>
    /// With notifyCustomer this only adds a second note, while nopCommerce queues an email to the
    /// customer and notes the queued email ids.
    /// </summary>
    private async Task AddNoteAsync(Order order, string note, bool notifyCustomer)
    {
        await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
        if (notifyCustomer)
            await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "The customer has been notified.", DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });
    }

    public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
    {
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new ArgumentException("Order cannot be loaded");
        if (shipment.ShippedDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);

        order.ShippingStatus = await AllItemsInAsync(order, s => s.ShippedDateUtc.HasValue) ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
        await _orderService.UpdateOrderAsync(order);

        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent", notifyCustomer);
    }

    public virtual async Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer)
    {
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new ArgumentException("Order cannot be loaded");
        if (shipment.ReadyForPickupDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is already ready for pickup");

        shipment.ReadyForPickupDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);

        await AddNoteAsync(order, $"Shipment #{shipment.Id} is ready for pickup", notifyCustomer);
    }

    public virtual async Task DeliverAsync(Shipment shipment, bool notifyCustomer)
    {
        var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new ArgumentException("Order cannot be loaded");
        if (!shipment.ShippedDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is not shipped yet");
        if (shipment.DeliveryDateUtc.HasValue)
            throw new InvalidOperationException("This shipment is already delivered");

        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await _shipmentRepository.UpdateAsync(shipment);

        if (await AllItemsInAsync(order, s => s.DeliveryDateUtc.HasValue))
            order.ShippingStatus = ShippingStatus.Delivered;
        // Order status is not rechecked after shipping or delivery here, while nopCommerce
        // rechecks it and can mark the order complete.
        await _orderService.UpdateOrderAsync(order);

        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been delivered", notifyCustomer);
    }
}

public interface ICheckoutAttributeService
{
    Task<IList<CheckoutAttribute>> GetAllCheckoutAttributesAsync();
}

public class CheckoutAttributeService : ICheckoutAttributeService
{
    private readonly IRepository<CheckoutAttribute> _checkoutAttributeRepository;

    public CheckoutAttributeService(IRepository<CheckoutAttribute> checkoutAttributeRepository)
    {
        _checkoutAttributeRepository = checkoutAttributeRepository;
    }

    public virtual Task<IList<CheckoutAttribute>> GetAllCheckoutAttributesAsync() => _checkoutAttributeRepository.GetAllAsync(query => query.OrderBy(a => a.Id));
}

public interface ICheckoutAttributeParser
{
    Task<IList<CheckoutAttribute>> ParseCheckoutAttributesAsync(string attributesXml);

    IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseCheckoutAttributeValues(string attributesXml);

    IList<string> ParseValues(string attributesXml, int attributeId);
}

public class CheckoutAttributeParser : ICheckoutAttributeParser
{
    private readonly IRepository<CheckoutAttribute> _checkoutAttributeRepository;
    private readonly IRepository<CheckoutAttributeValue> _checkoutAttributeValueRepository;

    public CheckoutAttributeParser(IRepository<CheckoutAttribute> checkoutAttributeRepository, IRepository<CheckoutAttributeValue> checkoutAttributeValueRepository)
    {
        _checkoutAttributeRepository = checkoutAttributeRepository;
        _checkoutAttributeValueRepository = checkoutAttributeValueRepository;
    }

    internal static IList<(int Id, IList<string> Values)> Parse(string attributesXml) =>
        ProductAttributeParser.ParseAttributes(attributesXml, "CheckoutAttribute", "CheckoutAttributeValue");

    // text-like attributes hold what was typed, the others hold value ids
    internal static bool ShouldHaveValues(CheckoutAttribute attribute) =>
        attribute.AttributeControlType is not (AttributeControlType.TextBox or AttributeControlType.MultilineTextbox or AttributeControlType.Datepicker);

    public virtual Task<IList<CheckoutAttribute>> ParseCheckoutAttributesAsync(string attributesXml)
    {
        var ids = Parse(attributesXml).Select(a => a.Id).ToList();
        var attributes = ids.Select(id => _checkoutAttributeRepository.Table.FirstOrDefault(a => a.Id == id)).Where(a => a != null).ToList();

        return Task.FromResult<IList<CheckoutAttribute>>(attributes);
    }

    public virtual async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseCheckoutAttributeValues(string attributesXml)
    {
        foreach (var (id, texts) in Parse(attributesXml))
        {
            var attribute = await _checkoutAttributeRepository.GetByIdAsync(id);
            if (attribute == null || !ShouldHaveValues(attribute))
                continue;

            var values = texts
                .Select(text => int.TryParse(text, out var valueId)
                    ? _checkoutAttributeValueRepository.Table.FirstOrDefault(v => v.Id == valueId && v.CheckoutAttributeId == id)
                    : null)
                .Where(v => v != null)
                .ToList();

            yield return (attribute, values.ToAsyncEnumerable());
        }
    }

    public virtual IList<string> ParseValues(string attributesXml, int attributeId) =>
        Parse(attributesXml).Where(a => a.Id == attributeId).SelectMany(a => a.Values).ToList();
}

public interface ICheckoutAttributeFormatter
{
    Task<string> FormatAttributesAsync(string attributesXml, Customer customer, string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool allowHyperlinks = true);
}

public class CheckoutAttributeFormatter : ICheckoutAttributeFormatter
{
    private readonly ICheckoutAttributeParser _checkoutAttributeParser;

    public CheckoutAttributeFormatter(ICheckoutAttributeParser checkoutAttributeParser)
    {
        _checkoutAttributeParser = checkoutAttributeParser;
    }

    // "Name: value" per value; chosen values with a price adjustment get " [+adjustment]" when prices are rendered
    public virtual async Task<string> FormatAttributesAsync(string attributesXml, Customer customer, string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool allowHyperlinks = true)
    {
        var lines = new List<string>();
        foreach (var attribute in await _checkoutAttributeParser.ParseCheckoutAttributesAsync(attributesXml))
        {
            if (!CheckoutAttributeParser.ShouldHaveValues(attribute))
            {
                foreach (var text in _checkoutAttributeParser.ParseValues(attributesXml, attribute.Id))
                    lines.Add($"{attribute.Name}: {text}");
                continue;
            }

            await foreach (var (parsed, values) in _checkoutAttributeParser.ParseCheckoutAttributeValues(attributesXml))
            {
                if (parsed.Id != attribute.Id)
                    continue;

                await foreach (var value in values)
                {
                    var line = $"{attribute.Name}: {value.Name}";
                    // The raw adjustment is printed with two decimals, and customer and
                    // allowHyperlinks go unused, while nopCommerce applies tax and currency
                    // conversion for the customer and formats the price.
                    if (renderPrices && value.PriceAdjustment != decimal.Zero)
                        line += $" [{(value.PriceAdjustment > 0 ? "+" : string.Empty)}{value.PriceAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}]";
                    lines.Add(line);
                }
            }
        }

        return string.Join(separator, lines.Select(line => htmlEncode ? WebUtility.HtmlEncode(line) : line));
    }
}
