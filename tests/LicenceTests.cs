using LicenceServer;
using MelveVo.Plugin.Shipping.ShipStation.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Models.Common;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class LicenceTests(HostFixture fixture)
{
    [Fact]
    public async Task ConfigurePageShowsRefusedLicence()
    {
        var page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");

        Assert.Contains("<td>TrialExpired</td>", page);
        Assert.Contains($"<p class=\"notification-error\">{LicenceServerApp.RefusalMessage}</p>", page);
    }

    [Fact]
    public async Task SystemWarningCarriesServerWord()
    {
        var warnings = new List<SystemWarningModel>();
        await fixture.InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IEventPublisher>().PublishAsync(new SystemWarningCreatedEvent(warnings));
            return true;
        });

        Assert.Equal(PluginLog.SystemName + LicenceServerApp.RefusalMessage, Assert.Single(warnings).Text);
    }

    [Fact]
    public async Task ExtendTrialIsRefused()
    {
        var response = await ConfigureTests.PostFormAsync(fixture.Client, "ExtendTrial");
        Assert.Equal("/Admin/ShipStationConnector/Configure", response.RequestMessage?.RequestUri?.AbsolutePath);
        Assert.Contains(LicenceServerApp.RefusalMessage, await response.Content.ReadAsStringAsync());

        // the host's notifications live for one request only: the action's own ones are read in its scope
        var (result, notifications) = await fixture.InScopeAsync(async sp =>
        {
            var controller = ActivatorUtilities.CreateInstance<ShipStationConnectorController>(sp);
            controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = sp }, RouteData = new() };
            return (await controller.ExtendTrial(), ((NotificationService)sp.GetRequiredService<INotificationService>()).Notifications);
        });
        Assert.Equal("Configure", Assert.IsType<RedirectToActionResult>(result).ActionName);
        Assert.DoesNotContain(notifications, n => n.Type == NotifyType.Success);
        Assert.Contains(notifications, n => n.Type == NotifyType.Error && n.Message == LicenceServerApp.RefusalMessage);
    }
}
