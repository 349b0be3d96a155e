// ShipStationApi: a small working replacement of the ShipStation REST API (v1 and v2 paths the plugin calls).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShipStationApi;

/// <summary>
/// Builds the stand-in: v1 carriers, carriers/listservices, carriers/listpackages, shipments/getrates, stores,
/// orders/createorder (Basic ApiKey:ApiSecret); v2 labels?tracking_number=, labels/{id}/track (API-Key header).
/// Configuration: Port (default 5081, 0 = any free port), DataFile (default data.json beside the program).
/// </summary>
public static class ShipStationApiApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        var port = builder.Configuration.GetValue("Port", 5081);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var dataFile = builder.Configuration["DataFile"];
        if (string.IsNullOrEmpty(dataFile))
            dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
        builder.Services.AddSingleton(new ShipStationApiState(ShipStationData.Load(dataFile)));

        var app = builder.Build();

        var v1 = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var account = context.HttpContext.RequestServices.GetRequiredService<ShipStationApiState>().Data.Account;
            return IsV1Authorized(context.HttpContext.Request, account)
                ? await next(context)
                : Results.Json(new { message = "Unauthorized" }, statusCode: StatusCodes.Status401Unauthorized);
        });

        var v2 = app.MapGroup("v2").AddEndpointFilter(async (context, next) =>
        {
            var account = context.HttpContext.RequestServices.GetRequiredService<ShipStationApiState>().Data.Account;
            var key = context.HttpContext.Request.Headers["API-Key"].ToString();
            return !string.IsNullOrEmpty(account.ApiKeyV2) && key == account.ApiKeyV2
                ? await next(context)
                : V2Error(StatusCodes.Status401Unauthorized, "The API key is invalid.");
        });

        v1.MapGet("carriers", (ShipStationApiState state) =>
            Results.Json(state.Data.Carriers.Select(carrier => new
            {
                name = carrier.Name,
                code = carrier.Code
            })));

        v1.MapGet("carriers/listservices", (string? carrierCode, ShipStationApiState state) =>
        {
            var carrier = state.Data.FindCarrier(carrierCode);
            if (carrier == null)
                return V1Error(StatusCodes.Status400BadRequest, $"Invalid carrierCode: {carrierCode}");

            return Results.Json(carrier.Services.Select(service => new
            {
                carrierCode = carrier.Code,
                code = service.Code,
                name = service.Name,
                domestic = service.Domestic,
                international = service.International
            }));
        });

        v1.MapGet("carriers/listpackages", (string? carrierCode, ShipStationApiState state) =>
        {
            var carrier = state.Data.FindCarrier(carrierCode);
            if (carrier == null)
                return V1Error(StatusCodes.Status400BadRequest, $"Invalid carrierCode: {carrierCode}");

            return Results.Json(carrier.Packages.Select(package => new
            {
                carrierCode = carrier.Code,
                code = package.Code,
                name = package.Name,
                domestic = package.Domestic,
                international = package.International
            }));
        });

        v1.MapPost("shipments/getrates", async (HttpRequest request, ShipStationApiState state) =>
        {
            var body = await ReadObjectAsync(request);
            if (body == null)
                return V1Error(StatusCodes.Status400BadRequest, "The request is invalid: a JSON object is expected.");

            string? error;
            List<object> rates;
            try
            {
                (error, rates) = RateCalculator.GetRates(state.Data, body);
            }
            catch (InvalidOperationException exception)
            {
                return V1Error(StatusCodes.Status400BadRequest, $"The request is invalid: {exception.Message}");
            }

            return error != null
                ? V1Error(StatusCodes.Status400BadRequest, error)
                : Results.Json(rates);
        });

        v1.MapGet("stores", (ShipStationApiState state) =>
            Results.Json(state.Data.Stores.Select(store => new
            {
                storeId = store.StoreId,
                storeUrl = store.StoreUrl
            })));

        v1.MapPost("orders/createorder", async (HttpRequest request, ShipStationApiState state) =>
        {
            var body = await ReadObjectAsync(request);
            if (body == null)
                return V1Error(StatusCodes.Status400BadRequest, "The request is invalid: an order (JSON object) is expected.");

            var order = state.AddOrder(body);
            var answer = new JsonObject { ["orderId"] = order.OrderId };
            foreach (var (name, value) in body)
            {
                if (name != "orderId")
                    answer[name] = value?.DeepClone();
            }

            return Results.Json(answer);
        });

        v2.MapGet("labels", (string? tracking_number, ShipStationApiState state) =>
        {
            var labels = state.Data.Labels
                .Where(label => label.TrackingNumber == tracking_number)
                .Select(label => new { label_id = label.LabelId });

            return Results.Json(new { labels });
        });

        v2.MapGet("labels/{labelId}/track", (string labelId, ShipStationApiState state) =>
        {
            var label = state.Data.Labels.FirstOrDefault(l => l.LabelId == labelId);
            if (label == null)
                return V2Error(StatusCodes.Status404NotFound, $"Label '{labelId}' was not found.");

            return Results.Json(new
            {
                status_code = label.StatusCode,
                ship_date = label.ShipDate,
                actual_delivery_date = label.ActualDeliveryDate
            });
        });

        return app;
    }

    private static bool IsV1Authorized(HttpRequest request, ShipStationAccount account)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(account.ApiKey))
            return false;

        string credentials;
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..].Trim()));
        }
        catch (FormatException)
        {
            return false;
        }

        return credentials == $"{account.ApiKey}:{account.ApiSecret}";
    }

    private static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult V1Error(int statusCode, string message)
    {
        return Results.Json(new { message }, statusCode: statusCode);
    }

    private static IResult V2Error(int statusCode, string message)
    {
        return Results.Json(new { errors = new[] { new { message } } }, statusCode: statusCode);
    }
}
