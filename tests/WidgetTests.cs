using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class WidgetTests(HostFixture fixture)
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OrderPageShowsUploadButtonOnlyWithApiKeys(bool withKeys)
    {
        var original = await ConfigureTests.LoadAsync(fixture);
        var changed = await ConfigureTests.LoadAsync(fixture);
        if (!withKeys)
            changed.ApiKey = changed.ApiSecret = "";
        try
        {
            await ConfigureTests.SaveAsync(fixture, changed);
            var page = await fixture.Client.GetStringAsync("Admin/Order/Edit/1");

            Assert.Equal(withKeys, page.Contains("action=\"/Admin/ShipStationConnector/UploadOrder\""));
            Assert.Equal(withKeys, page.Contains("<input type=\"hidden\" name=\"orderId\" value=\"1\" />"));
            Assert.Equal(withKeys, page.Contains("ShipStation export preview"));
        }
        finally
        {
            await ConfigureTests.SaveAsync(fixture, original);
        }
    }
}
