
namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class WidgetTests(HostFixture fixture)
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public Task J8_OrderPageShowsUploadButtonOnlyWithApiKeys(bool withKeys) => fixture.WithSettingsAsync<ShipStationConnectorSettings>(s =>
    {
        if (!withKeys)
            s.ApiKey = s.ApiSecret = "";
    }, async _ =>
    {
        var page = await fixture.Client.GetStringAsync("Admin/Order/Edit/1");

        Assert.Equal(withKeys, page.Contains("action=\"/Admin/ShipStationConnector/UploadOrder\""));
        Assert.Equal(withKeys, page.Contains("ShipStation export preview"));
    });
}
