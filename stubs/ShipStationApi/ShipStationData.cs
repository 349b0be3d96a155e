// ShipStationApi: a small working replacement of the ShipStation REST API: its account file (data.json) and kept state.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShipStationApi;

/// <summary>
/// The stand-in's account file: keys, carriers with services and packages, stores, labels with tracking states
/// </summary>
public class ShipStationData
{
    public ShipStationAccount Account { get; set; } = new();

    /// <summary>Two-letter code of the account's home country: destinations elsewhere are international</summary>
    public string HomeCountry { get; set; } = "US";

    /// <summary>Cubic inches per pound of dimensional weight</summary>
    public decimal DimDivisor { get; set; } = 139;

    public List<CarrierData> Carriers { get; set; } = new();

    public List<StoreData> Stores { get; set; } = new();

    public List<LabelData> Labels { get; set; } = new();

    public CarrierData? FindCarrier(string? carrierCode)
    {
        return Carriers.FirstOrDefault(carrier => string.Equals(carrier.Code, carrierCode, StringComparison.OrdinalIgnoreCase));
    }

    public static ShipStationData Load(string path)
    {
        return JsonSerializer.Deserialize<ShipStationData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })
            ?? new ShipStationData();
    }
}

public class ShipStationAccount
{
    /// <summary>v1 Basic user name</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>v1 Basic password</summary>
    public string ApiSecret { get; set; } = string.Empty;

    /// <summary>v2 API-Key header</summary>
    public string ApiKeyV2 { get; set; } = string.Empty;
}

public class CarrierData
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public List<ServiceData> Services { get; set; } = new();
    public List<PackageData> Packages { get; set; } = new();
}

public class ServiceData
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Domestic { get; set; }
    public bool International { get; set; }

    /// <summary>Price of a shipment before weight</summary>
    public decimal BaseRate { get; set; }

    /// <summary>Price per billable ounce</summary>
    public decimal PerOunce { get; set; }
}

public class PackageData
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Domestic { get; set; }
    public bool International { get; set; }

    /// <summary>Added to a rate as its other cost</summary>
    public decimal Surcharge { get; set; }
}

public class StoreData
{
    public int StoreId { get; set; }
    public string StoreUrl { get; set; } = string.Empty;
}

public class LabelData
{
    public string LabelId { get; set; } = string.Empty;
    public string TrackingNumber { get; set; } = string.Empty;

    /// <summary>Tracking state: UN unknown, AC accepted, IT in transit, SP at a collection point, DE delivered, EX exception</summary>
    public string StatusCode { get; set; } = "UN";
    public DateTime? ShipDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
}

/// <summary>
/// An order received by orders/createorder
/// </summary>
public class CreatedOrder
{
    public int OrderId { get; set; }
    public JsonObject Body { get; set; } = new();
}

/// <summary>
/// What the stand-in holds while it runs (a singleton; tests reach it through the app's services)
/// </summary>
public class ShipStationApiState
{
    private readonly object _lock = new();
    private readonly List<CreatedOrder> _orders = new();
    private int _lastOrderId = 100000;

    public ShipStationApiState(ShipStationData data)
    {
        Data = data;
    }

    public ShipStationData Data { get; }

    /// <summary>Orders created so far, oldest first</summary>
    public IReadOnlyList<CreatedOrder> Orders
    {
        get
        {
            lock (_lock)
                return _orders.ToList();
        }
    }

    public CreatedOrder AddOrder(JsonObject body)
    {
        lock (_lock)
        {
            var order = new CreatedOrder { OrderId = ++_lastOrderId, Body = body };
            _orders.Add(order);
            return order;
        }
    }
}
