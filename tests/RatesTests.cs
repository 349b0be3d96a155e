/*
 * Tests rate computation through the shipping plugin the host loads, against the ShipStation API
 * app the fixture starts, plus the API client on its own with a fake handler. RatesAsync builds a
 * one-item checkout request in a host scope. Carriers writes service and package lists in the
 * configure page's format, and each rates test applies it through WithSettingsAsync so the host's
 * settings are restored afterwards. Covered are service choice, caching, input checks, logging of
 * authentication failures, rate limit retries and dimension units.
 */
using System.Net;
using System.Net.Http.Headers;
using MelveVo.Plugin.Shipping.ShipStation.API;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class RatesTests(HostFixture fixture)
{
    /// <summary>
    /// Each entry is a carrier code and a package code split by ".||.||.||.", and entries are
    /// joined by colons; here both carriers offer their "package" code.
    /// </summary>
    private const string Packages = "stamps_com.||.||.||.package:ups.||.||.||.package";

    // carrier services and packages as the configure page stores them
    private static void Carriers(ShipStationConnectorSettings settings)
    {
        settings.CarrierDomesticServicesOffered = "stamps_com.||.||.||.usps_priority_mail:ups.||.||.||.ups_ground";
        settings.CarrierInternationalServicesOffered = "stamps_com.||.||.||.usps_priority_mail_international:ups.||.||.||.ups_worldwide_expedited";
        settings.CarrierDomesticPackagesOffered = settings.CarrierInternationalPackagesOffered = Packages;
    }

    // the checkout's call to the rate method the host loads: one product (the shoes, 1.8 lb) to a seeded address, from the US
    private Task<GetShippingOptionResponse> RatesAsync(int addressId, Product product = null, Action<GetShippingOptionRequest> change = null) => fixture.InScopeAsync(async sp =>
    {
        // Loads the method as checkout does, by system name, so the test runs the plugin the host
        // has configured.
        var method = await fixture.Get<IShippingPluginManager>(sp).LoadPluginBySystemNameAsync(ShipStationConnectorDefaults.SystemName);
        // The tests use address 2 for domestic rates and 3 for international ones; country 1 with
        // zip 10001 is the origin.
        var request = new GetShippingOptionRequest
        {
            Items = { new(new ShoppingCartItem { Quantity = 1 }, product ?? await fixture.Get<IRepository<Product>>(sp).GetByIdAsync(1)) },
            ShippingAddress = await fixture.Get<IAddressService>(sp).GetAddressByIdAsync(addressId),
            CountryFrom = await fixture.Get<ICountryService>(sp).GetCountryByIdAsync(1),
            ZipPostalCodeFrom = "10001",
            StoreId = 1
        };
        // Runs after the request is built, so a test can null or blank one field and see which
        // check fails.
        change?.Invoke(request);
        return await method.GetShippingOptionsAsync(request);
    });

    private static IEnumerable<(string, decimal, string)> Options(GetShippingOptionResponse response) =>
        response.ShippingOptions.Select(option => (option.Name, option.Rate, option.Description));

    // 29 oz billed; only the configured services of each carrier
    [Fact]
    public Task RatesComeFromShipStationWithCarrierInDescription() =>
        fixture.WithSettingsAsync<ShipStationConnectorSettings>(s =>
        {
            Carriers(s);
            // Puts the carrier name into each option's description, as the expected Stamps.com and
            // UPS descriptions show.
            s.CarrierNameInDescription = true;
            // per service the best rate over the offered packages
            s.CarrierDomesticPackagesOffered = "stamps_com.||.||.||.package:stamps_com.||.||.||.flat_rate_padded_envelope:ups.||.||.||.ups_letter";
        }, async _ =>
            Assert.Equal(new[] { ("USPS Priority Mail", 11.38m, "Stamps.com"), ("UPS Ground", 12.90m, "UPS") }, Options(await RatesAsync(2))));

    [Fact]
    public Task RatesAreCachedPerRequest() =>
        fixture.WithSettingsAsync<ShipStationConnectorSettings>(Carriers, async _ =>
        {
            var domestic = await RatesAsync(2);
            var international = await RatesAsync(3);
            // Without CarrierNameInDescription the descriptions are null, and address 3 gets the
            // international services only.
            Assert.Equal(new[] { ("USPS Priority Mail Intl", 40.10m, (string)null), ("UPS Worldwide Expedited", 60.95m, null) }, Options(international));

            // ShipStation out of reach: the same request is answered from the cache
            var baseUrl = ShipStationApiDefaults.BaseUrls[ShipStationApiVersion.V1];
            // BaseUrls is static and read by the host's API client, so pointing V1 at an
            // unreachable loopback port makes any real call fail.
            ShipStationApiDefaults.BaseUrls[ShipStationApiVersion.V1] = "http://127.0.0.1:9/";
            try
            {
                var again = await RatesAsync(2);
                Assert.NotEmpty(again.ShippingOptions);
                // The same options as the first call show the answer came from the cache; NotEmpty
                // rules out two empty lists comparing equal.
                Assert.Equal(Options(domestic), Options(again));
            }
            finally
            {
                // Restored in finally because the changed static value would otherwise break every
                // later test using the host.
                ShipStationApiDefaults.BaseUrls[ShipStationApiVersion.V1] = baseUrl;
            }
        });

    [Theory]
    [InlineData("items", "GetShippingOptionRequestItemsNull")]
    [InlineData("address", "GetShippingOptionRequestAddressNull")]
    [InlineData("country", "GetShippingOptionRequestAddressCountryNull")]
    [InlineData("origin", "GetShippingOptionRequestFromCountryNull")]
    [InlineData("zip", "GetShippingOptionRequestFromZipPostalEmpty")]
    public async Task IncompleteRequestIsRefused(string missing, string error)
    {
        var response = await RatesAsync(2, change: request =>
        {
            // Each case clears one input; the country case keeps a zip but leaves the address
            // without a country.
            if (missing == "items") request.Items = null;
            if (missing == "address") request.ShippingAddress = null;
            if (missing == "country") request.ShippingAddress = new Address { ZipPostalCode = "90212" };
            if (missing == "origin") request.CountryFrom = null;
            if (missing == "zip") request.ZipPostalCodeFrom = " ";
        });

        // Errors carry the resource key with the plugin prefix, and no options come back with
        // them.
        Assert.Contains("MelveVo.Plugin.Shipping.ShipStation." + error, response.Errors);
        Assert.Empty(response.ShippingOptions);
    }

    [Fact]
    public async Task WrongCredentialsGiveNoRatesAndLogTheAuthenticationError()
    {
        // Resolved from the root provider; the count taken first lets the check below look only at
        // rows this test adds.
        var logs = fixture.Get<IRepository<LogRecord>>(fixture.Host.Services);
        var before = logs.Table.Count();
        // twice: a failure is not served from the cache
        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => { Carriers(s); s.ApiKey = "wrong-key"; }, async _ =>
        {
            Assert.Empty((await RatesAsync(2)).ShippingOptions);
            Assert.Empty((await RatesAsync(2)).ShippingOptions);
        });

        // Skip(before) leaves the rows added during this test. Two matching warnings, one per
        // call, show the failed result was not cached.
        Assert.Equal(2, logs.Table.Skip(before).Count(log => log.Level == "Warning" && log.ShortMessage.StartsWith(
            "ShipStation: Unable to get rates for CarrierCode=stamps_com and PackadgeCode=package. ShipStation authentication failed.")));
    }

    [Theory]
    [InlineData(ShipStationApiCallPriority.Interactive, 1, false, HttpStatusCode.TooManyRequests)]
    [InlineData(ShipStationApiCallPriority.Background, 2, true, HttpStatusCode.TooManyRequests)]
    [InlineData(ShipStationApiCallPriority.Background, 1, false, HttpStatusCode.Unauthorized)]
    public async Task RateLimitIsRetriedInBackgroundOnly(ShipStationApiCallPriority priority, int calls, bool success, HttpStatusCode first)
    {
        // One object acts as both factory and handler, so every client it creates counts into the
        // same Calls field.
        var handler = new FailingOnce(first);
        var response = await new ShipStationApiClient(handler, null).SendAsync(HttpMethod.Get, ShipStationApiVersion.V1, "carriers", null, new(), priority);

        // Rows: an interactive 429 is not retried (1 call, rate limited), a background 429 is
        // retried once and the OK answer succeeds (2 calls), and a background 401 is not retried
        // (1 call).
        var rateLimited = !success && first == HttpStatusCode.TooManyRequests;
        Assert.Equal((calls, success, rateLimited), (handler.Calls, response.Success, response.RateLimited));
        if (rateLimited)
            Assert.Equal("ShipStation rate limit exceeded. Try again in 1 seconds.", response.ErrorMessage);
    }

    [Theory]
    [InlineData(1, 12, 31.78)]  // inches: 12 in a side
    [InlineData(2, 1, 31.78)]   // feet: 12 in a side
    [InlineData(3, 0.3, 30.70)] // meters: 30 cm a side
    [InlineData(4, 300, 30.70)] // millimetres: 30 cm a side
    public async Task DimensionsArePassedPerBaseUnit(int baseDimensionId, double side, double priorityMailRate)
    {
        // The rate depends on the cube's size. Equal rates for 12 in and 1 ft, and for 0.3 m and
        // 300 mm, show each base unit is converted to the same measure.
        var cube = new Product { IsShipEnabled = true, Weight = 0.1m, Length = (decimal)side, Width = (decimal)side, Height = (decimal)side };
        // billed by dimensional weight (the stand-in's divisor 139)
        await fixture.WithSettingsAsync<MeasureSettings>(m => m.BaseDimensionId = baseDimensionId, _ =>
            fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => { Carriers(s); s.PassDimensions = true; }, async _ =>
                Assert.Equal((decimal)priorityMailRate, (await RatesAsync(2, product: cube)).ShippingOptions.Single(o => o.Name == "USPS Priority Mail").Rate)));
    }

    private class FailingOnce(HttpStatusCode first) : HttpMessageHandler, IHttpClientFactory
    {
        public int Calls;

        /// <summary>
        /// disposeHandler false keeps this handler alive after each client is disposed, so Calls
        /// keeps counting.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the first call gets the chosen status; every later call answers OK with an
            // empty JSON array.
            var response = new HttpResponseMessage(Calls++ == 0 ? first : HttpStatusCode.OK) { Content = new StringContent("[]") };
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
            return Task.FromResult(response);
        }
    }
}
