/*
 * Tests the store endpoint in three ways. The export service is called directly to check the date
 * range and paging of the order feed. HTTP requests to the webhook check how each set of
 * credentials is answered, up to the licence gate. The controller's private date-boundary parser
 * is invoked by reflection.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>The store endpoint: its feed behind the licence gate, its answers up to the gate (ship notices: ShipNotifyTests).</summary>
[Collection(nameof(HostCollection))]
public class StoreEndpointTests(HostFixture fixture)
{
    [Fact]
    public Task StoreFeedListsTheOrdersOfTheDateRange() => fixture.InScopeAsync(async sp =>
    {
        // Each day is set at noon UTC, so no order falls on a boundary of the range.
        DateTime Day(int month, int day) => new(2005, month, day, 12, 0, 0, DateTimeKind.Utc);
        // Four orders are created. The first is created in range. The second is created and paid
        // before the range, so it is excluded. The third is created before the range but paid
        // inside it, so it is included. The fourth is created in range but deleted, so it is
        // excluded.
        var inRange = await HostFixture.AddOrderAsync(sp, o => o.CreatedOnUtc = Day(6, 10), (1, 1));
        await HostFixture.AddOrderAsync(sp, o => (o.CreatedOnUtc, o.PaidDateUtc) = (Day(5, 10), Day(5, 11)), (1, 1));
        var paidInRange = await HostFixture.AddOrderAsync(sp, o => (o.CreatedOnUtc, o.PaidDateUtc) = (Day(5, 10), Day(6, 5)), (1, 1));
        await HostFixture.AddOrderAsync(sp, o => (o.CreatedOnUtc, o.Deleted) = (Day(6, 12), true), (1, 1));

        async Task<string> NumbersAsync(int page, int size)
        {
            // The feed is read for store 1, the store these orders go to.
            var xml = await fixture.Get<IShipStationOrderExportService>(sp).GetXmlOrdersAsync(1, Day(6, 1), Day(7, 1), page, size);
            var root = XDocument.Parse(xml).Root!;
            // The result reads as the root's pages attribute, a colon, then the order numbers in
            // feed order.
            return $"{(string)root.Attribute("pages")}: {string.Join(",", root.Elements("Order").Select(o => (string)o.Element("OrderNumber")))}";
        }

        // A page of 0 and size of 0 return both orders on one page. The expected string also fixes
        // the order in which they are listed.
        Assert.Equal($"1: {inRange.CustomOrderNumber},{paidInRange.CustomOrderNumber}", await NumbersAsync(0, 0));
        // With size 1, the two orders make 2 pages, and page 1 holds the second order, so page
        // numbers start at zero.
        Assert.Equal($"2: {paidInRange.CustomOrderNumber}", await NumbersAsync(1, 1));
    });

    /// <summary>
    /// A wrong password fails whether it is sent in a Basic header or in the query. So does an
    /// unknown user, or the correct credentials when the store password is blank. Only the correct
    /// credentials get past authentication, and then the licence gate answers 503.
    /// </summary>
    [Theory]
    [InlineData(true, "shipstation", "wrong", 401)]
    [InlineData(false, "shipstation", "wrong", 401)]
    [InlineData(true, "nobody", "demo-store-password", 401)]
    [InlineData(true, "shipstation", "demo-store-password", 401, true)] // the store has no password
    [InlineData(true, "shipstation", "demo-store-password", 503)]
    [InlineData(false, "shipstation", "demo-store-password", 503)]
    public Task ExportAnswersByCredentials(bool basicHeader, string user, string password, int status, bool noStorePassword = false) =>
        fixture.WithSettingsAsync<ShipStationConnectorSettings>(s => { if (noStorePassword) s.Password = ""; }, async _ =>
    {
        var url = "Plugins/ShipStationConnector/Webhook?action=export&start_date=2025-01-01&end_date=2030-01-01";
        // Without a header, the credentials travel as username and password query parameters.
        var request = new HttpRequestMessage(HttpMethod.Get, basicHeader ? url : $"{url}&username={user}&password={password}");
        if (basicHeader)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));

        var response = await fixture.Client.SendAsync(request);

        Assert.Equal(status, (int)response.StatusCode);
        // The body text tells which gate refused the request.
        Assert.Equal(status == 401 ? "Authentication Failed" : "License Expired", await response.Content.ReadAsStringAsync());
    });

    // behind the gate: the feed's date boundaries, ISO or as ShipStation sends them (an empty one is open)
    [Theory]
    [InlineData("2025-01-02T10:30:00", true, "2025-01-02T10:30:00")]
    [InlineData("03/23/2012 21:09", true, "2012-03-23T21:09:00")]
    [InlineData("", true, null)]
    [InlineData("02.01.2025", false, null)]
    public void FeedDatesAreIsoOrShipStationsOrEmpty(string value, bool valid, string expected)
    {
        // The method is private and static, so it is found by name through reflection.
        var parse = typeof(Controllers.ShipStationConnectorController).GetMethod("TryParseDateBoundary", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoke writes the out parameter back into index 1 of this array.
        var arguments = new object[] { value, null };

        Assert.Equal(valid, (bool)parse.Invoke(null, arguments)!);
        // The "s" format gives the sortable ISO form. An empty value parses successfully to null,
        // which stands for an open boundary.
        Assert.Equal(expected, ((DateTime?)arguments[1])?.ToString("s"));
    }
}
