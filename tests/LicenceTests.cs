using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using LicenceServer;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>The licence manager reports the licence server's refusal (the stand-in always refuses).</summary>
[Collection(nameof(HostCollection))]
public class LicenceTests(HostFixture fixture)
{
    [Fact]
    public async Task ConfigurePageAndSystemWarningShowTheRefusal()
    {
        var page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        Assert.Contains("<td>TrialExpired</td>", page);
        Assert.Contains($"<p class=\"notification-error\">{LicenceServerApp.RefusalMessage}</p>", page);

        var warnings = new List<SystemWarningModel>();
        await fixture.InScopeAsync(sp => fixture.Get<IEventPublisher>(sp).PublishAsync(new SystemWarningCreatedEvent(warnings)));
        Assert.Equal(ShipStationConnectorDefaults.SystemName + LicenceServerApp.RefusalMessage, Assert.Single(warnings).Text);
    }

    // the refusal shows on the page the action redirects to, beside the page's own licence message
    [Fact]
    public async Task ExtendTrialIsRefused()
    {
        var page = await (await fixture.PostFormAsync("ExtendTrial")).Content.ReadAsStringAsync();

        Assert.DoesNotContain("notification-success", page);
        Assert.Equal(2, Regex.Matches(page, Regex.Escape($"<p class=\"notification-error\">{LicenceServerApp.RefusalMessage}</p>")).Count);
    }

    // the admin's own actions on an order stop at the gate
    [Fact]
    public async Task OrderActionsAreRefused()
    {
        Assert.Equal(HttpStatusCode.Forbidden, (await fixture.Client.GetAsync("Admin/ShipStationConnector/Preview?orderId=1")).StatusCode);

        var answer = JsonDocument.Parse(await (await fixture.PostFormAsync("UploadOrder", ("orderId", "1"))).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal((false, LicenceServerApp.RefusalMessage), (answer.GetProperty("success").GetBoolean(), answer.GetProperty("message").GetString()));
    }
}
