using System.Text;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>
/// The debug log on the service side (its HTTP download and clear are tested with the configure page).
/// </summary>
[Collection(nameof(HostCollection))]
public class DebugLogTests(HostFixture fixture)
{
    [Fact]
    public async Task RatesCallWritesTheLogOnlyWithDebugInfoOn()
    {
        var logger = await fixture.InScopeAsync(sp => Task.FromResult(fixture.Get<ZENDATRALogger>(sp)));
        logger.ClearLogFile();

        // origin zips of this test only, so the rates are not taken from the cache
        await RatesTests.WithSettingsAsync<ShipStationConnectorSettings>(fixture, RatesTests.Carriers, () => RatesTests.RatesAsync(fixture, 2, "10011"));
        Assert.Empty(await logger.ReadAllBytesAsync() ?? []);

        await RatesTests.WithSettingsAsync<ShipStationConnectorSettings>(fixture, s => { RatesTests.Carriers(s); s.showDebugInfo = true; },
            () => RatesTests.RatesAsync(fixture, 2, "10012"));
        var log = Encoding.UTF8.GetString(await logger.ReadAllBytesAsync());
        Assert.Contains("ShipStation GetCarrierRates CarrierCode: stamps_com", log);
        Assert.Contains("\"fromPostalCode\":\"10012\"", log);
        Assert.Contains("USPS Priority Mail", log);

        logger.ClearLogFile();
        Assert.Empty(await logger.ReadAllBytesAsync());
    }

    [Theory]
    [InlineData("GET labels API-Key: demo-api-key-v2", "GET labels API-Key: <redacted>")]
    [InlineData("{\"shipTo\": {\"name\":\"John Smith\",\"street1\":\"9400 Wilshire Blvd\",\"postalCode\":\"90212\"}}",
        "{\"shipTo\": {\"name\":\"John Smith\",\"street1\":\"94************\",\"postalCode\":\"90***\"}}")]
    [InlineData("<ShipTo><Name>John Smith</Name><Phone>555</Phone></ShipTo><Name>Trail map</Name>",
        "<ShipTo><Name>Jo********</Name><Phone>***</Phone></ShipTo><Name>Trail map</Name>")]
    [InlineData("<Email><![CDATA[anna@x.test]]></Email>", "<Email><![CDATA[an*********]]></Email>")]
    public void LogTextIsRedacted(string text, string redacted)
    {
        Assert.Equal(redacted, ShipStationLogRedactor.Redact(text));
    }
}
