
/*
 * Checks the connector's debug log over HTTP and its redactor directly: a refused webhook call is
 * logged only while showDebugInfo is set, the API-Key value is masked, and ClearLogFile empties
 * the log. The other cases pass text to ShipStationLogRedactor.Redact and compare the masked
 * result.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class DebugLogTests(HostFixture fixture)
{
    // a refused store call writes its action to the debug log when debug info is on
    [Fact]
    public async Task DebugLogIsWrittenOnlyWithDebugInfoRedactedAndCleared()
    {
        // A fresh GUID makes the marker unique, so the Contains checks below can only match lines
        // from this run, not from other tests sharing the host's log.
        var marker = "t4" + Guid.NewGuid().ToString("N");
        Task RefusedCallAsync(string action) => fixture.Client.GetAsync($"Plugins/ShipStationConnector/Webhook?action={action}&username=nobody&password=wrong");

        // Debug info is still off here, so this call must leave no line, as the check on marker +
        // "off" shows.
        await RefusedCallAsync(marker + "off");
        await fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => s.showDebugInfo = true, _ => RefusedCallAsync(marker + "on API-Key: s3cret"));

        var log = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/GetLogFile");
        Assert.Contains(marker + "on API-Key: <redacted>", log);
        Assert.DoesNotContain(marker + "off", log);

        Assert.True((await fixture.PostFormAsync("ClearLogFile")).IsSuccessStatusCode);
        Assert.DoesNotContain(marker, await fixture.Client.GetStringAsync("Admin/ShipStationConnector/GetLogFile"));
    }

    // secrets are redacted on the request path (test above); addresses here
    [Theory]
    [InlineData("{\"shipTo\": {\"name\":\"John Smith\",\"street1\":\"9400 Wilshire Blvd\",\"postalCode\":\"90212\"}}",
        "{\"shipTo\": {\"name\":\"Jo********\",\"street1\":\"94************\",\"postalCode\":\"90***\"}}")]
    [InlineData("<ShipTo><Name>John Smith</Name><Phone>555</Phone></ShipTo><Name>Trail map</Name>",
        "<ShipTo><Name>Jo********</Name><Phone>***</Phone></ShipTo><Name>Trail map</Name>")]
    [InlineData("<Email><![CDATA[anna@x.test]]></Email>", "<Email><![CDATA[an*********]]></Email>")]
    public void LogTextIsRedacted(string text, string redacted)
    {
        Assert.Equal(redacted, ShipStationLogRedactor.Redact(text));
    }
}
