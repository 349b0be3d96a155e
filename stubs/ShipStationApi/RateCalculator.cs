// ShipStationApi: a small working replacement of the ShipStation REST API: rates computed from the request.
using System.Text.Json.Nodes;

namespace ShipStationApi;

/// <summary>
/// Computes v1 shipments/getrates answers: for each service of the carrier that serves the destination,
/// shipmentCost = baseRate + perOunce * billable ounces (the larger of the actual and the dimensional weight,
/// rounded up to a whole ounce), otherCost = the package's surcharge.
/// </summary>
public static class RateCalculator
{
    public static (string? Error, List<object> Rates) GetRates(ShipStationData data, JsonObject request)
    {
        var rates = new List<object>();

        var carrierCode = (string?)request["carrierCode"];
        var carrier = data.FindCarrier(carrierCode);
        if (carrier == null)
            return ($"Invalid carrierCode: {carrierCode}", rates);

        var toCountry = (string?)request["toCountry"];
        var international = !string.Equals(toCountry, data.HomeCountry, StringComparison.OrdinalIgnoreCase);

        if (request["weight"] is not JsonObject weight)
            return ("weight is required.", rates);

        var ounces = ToOunces((decimal?)weight["value"] ?? 0, (string?)weight["units"]);
        if (ounces == null)
            return ($"Invalid weight units: {(string?)weight["units"]}", rates);

        if (request["dimensions"] is JsonObject dimensions)
        {
            var inchesPerUnit = InchesPerUnit((string?)dimensions["units"]);
            if (inchesPerUnit == null)
                return ($"Invalid dimension units: {(string?)dimensions["units"]}", rates);

            var cubicInches = ((decimal?)dimensions["length"] ?? 0) * inchesPerUnit.Value
                              * ((decimal?)dimensions["width"] ?? 0) * inchesPerUnit.Value
                              * ((decimal?)dimensions["height"] ?? 0) * inchesPerUnit.Value;
            ounces = Math.Max(ounces.Value, cubicInches / data.DimDivisor * 16);
        }

        var billableOunces = Math.Ceiling(ounces.Value);

        var otherCost = 0m;
        var packageCode = (string?)request["packageCode"];
        if (!string.IsNullOrEmpty(packageCode))
        {
            var package = carrier.Packages.FirstOrDefault(p => string.Equals(p.Code, packageCode, StringComparison.OrdinalIgnoreCase));
            if (package == null)
                return ($"Invalid packageCode: {packageCode}", rates);

            if (international ? !package.International : !package.Domestic)
                return ($"Package {package.Name} is not available for {(international ? "international" : "domestic")} shipments.", rates);

            otherCost = package.Surcharge;
        }

        var serviceCode = (string?)request["serviceCode"];
        foreach (var service in carrier.Services)
        {
            if (!string.IsNullOrEmpty(serviceCode) && !string.Equals(service.Code, serviceCode, StringComparison.OrdinalIgnoreCase))
                continue;

            if (international ? !service.International : !service.Domestic)
                continue;

            rates.Add(new
            {
                serviceName = service.Name,
                serviceCode = service.Code,
                shipmentCost = Math.Round(service.BaseRate + service.PerOunce * billableOunces, 2),
                otherCost
            });
        }

        return (null, rates);
    }

    private static decimal? ToOunces(decimal value, string? units)
    {
        return (units ?? string.Empty).ToLowerInvariant() switch
        {
            "ounces" => value,
            "pounds" => value * 16,
            "grams" => value / 28.349523125m,
            _ => null
        };
    }

    private static decimal? InchesPerUnit(string? units)
    {
        return (units ?? string.Empty).ToLowerInvariant() switch
        {
            "inches" => 1,
            "centimeters" => 1 / 2.54m,
            _ => null
        };
    }
}
