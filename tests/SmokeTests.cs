using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class SmokeTests(HostFixture fixture)
{
    [Fact]
    public async Task ConfigurePageOpens()
    {
        var response = await fixture.Client.GetAsync("Admin/ShipStationConnector/Configure");
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body[..Math.Min(3000, body.Length)]);
    }
}
