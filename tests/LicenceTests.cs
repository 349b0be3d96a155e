using System.Net;
using System.Text.Json;
using LicenceServer;
using MelveVo.Plugin.Shipping.ShipStation.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

/// <summary>The licence manager reports the licence server's refusal (the stand-in always refuses).</summary>
[Collection(nameof(HostCollection))]
public class LicenceTests(HostFixture fixture)
{
    [Fact]
    public async Task J5_ConfigurePageAndSystemWarningShowTheRefusal()
    {
        var page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        Assert.Contains("<td>TrialExpired</td>", page);
        Assert.Contains($"<p class=\"notification-error\">{LicenceServerApp.RefusalMessage}</p>", page);

        var warnings = new List<SystemWarningModel>();
        await fixture.InScopeAsync(sp => fixture.Get<IEventPublisher>(sp).PublishAsync(new SystemWarningCreatedEvent(warnings)));
        Assert.Equal(PluginLog.SystemName + LicenceServerApp.RefusalMessage, Assert.Single(warnings).Text);
    }

    // the host's notifications live for one request only: the action is called in a scope of the host to read them
    [Fact]
    public async Task ExtendTrialIsRefused()
    {
        var notifications = await fixture.InScopeAsync(async sp =>
        {
            var controller = ActivatorUtilities.CreateInstance<ShipStationConnectorController>(sp);
            controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = sp }, RouteData = new() };
            await controller.ExtendTrial();
            return ((NotificationService)fixture.Get<INotificationService>(sp)).Notifications;
        });
        Assert.DoesNotContain(notifications, n => n.Type == NotifyType.Success);
        Assert.Contains(notifications, n => n.Type == NotifyType.Error && n.Message == LicenceServerApp.RefusalMessage);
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
