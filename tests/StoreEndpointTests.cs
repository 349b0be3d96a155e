using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>The store endpoint up to the licence gate (the date checks run behind it).</summary>
[Collection(nameof(HostCollection))]
public class StoreEndpointTests(HostFixture fixture)
{
    [Theory]
    [InlineData(true, "wrong", 401)]
    [InlineData(false, "wrong", 401)]
    [InlineData(true, "demo-store-password", 503)]
    [InlineData(false, "demo-store-password", 503)]
    public async Task ExportAnswersByCredentials(bool basicHeader, string password, int status)
    {
        var url = "Plugins/ShipStationConnector/Webhook?action=export&start_date=2025-01-01&end_date=2030-01-01";
        var request = new HttpRequestMessage(HttpMethod.Get, basicHeader ? url : $"{url}&username=shipstation&password={password}");
        if (basicHeader)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("shipstation:" + password)));

        var response = await fixture.Client.SendAsync(request);

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(status == 401 ? "Authentication Failed" : "License Expired", await response.Content.ReadAsStringAsync());
    }
}
