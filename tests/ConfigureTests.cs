using Nop.Services.ScheduleTasks;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class ConfigureTests(HostFixture fixture)
{
    private const string Service = "stamps_com.||.||.||.usps_priority_mail";

    private Task<bool> RateMethodActiveAsync() => fixture.InScopeAsync(async sp =>
        (await fixture.Get<ISettingService>(sp).LoadSettingAsync<ShippingSettings>()).ActiveShippingRateComputationMethodSystemNames?.Contains(ShipStationConnectorDefaults.SystemName) == true);

    private Task<HttpResponseMessage> SaveFormAsync(ShipStationConnectorSettings s, bool enabled) => fixture.PostFormAsync("Configure",
        ("Enabled", enabled.ToString()), ("ApiKey", s.ApiKey), ("ApiSecret", s.ApiSecret), ("ApiKeyV2", s.ApiKeyV2), ("UserName", s.UserName),
        ("Password", s.Password), ("RatesCacheTime", "45"), ("CheckedDomesticCarrierServices", Service), ("ExportOrderStatusIds", "20"), ("ExportOrderStatusIds", "30"),
        ("PassDimensions", "true"));

    // work after which the rate method's state and the plugin's settings are put back
    private Task RestoringSettingsAsync(Func<IServiceProvider, Task> work) =>
        fixture.WithSettingsAsync<ShippingSettings>(_ => { }, _ => fixture.WithSettingsAsync<ShipStationConnectorSettings>(_ => { }, work));

    [Fact]
    public Task ConfigurePageShowsCarriersSavesValuesAndSwitchesTheRateMethod() => RestoringSettingsAsync(async sp =>
    {
        var page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        Assert.Contains("Stamps.com - USPS Priority Mail</option>", page);
        Assert.Contains("UPS - UPS Worldwide Expedited</option>", page);
        Assert.Contains("UPS - UPS Letter</option>", page);

        var settings = await fixture.Get<ISettingService>(sp).LoadSettingAsync<ShipStationConnectorSettings>();
        Assert.True((await SaveFormAsync(settings, enabled: true)).IsSuccessStatusCode);
        Assert.True(await RateMethodActiveAsync());

        page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        Assert.Contains("id=\"RatesCacheTime\" name=\"RatesCacheTime\" value=\"45\"", page);
        Assert.Contains("checked=\"checked\"", Regex.Match(page, "<input[^>]*id=\"PassDimensions\"[^>]*>").Value);
        Assert.Contains($"<option selected=\"selected\" value=\"{Service}\">", page);
        var exportStatuses = Regex.Match(page, "name=\"ExportOrderStatusIds\">(.*?)</select>", RegexOptions.Singleline).Value;
        Assert.Contains("<option selected=\"selected\" value=\"20\">", exportStatuses);
        Assert.Contains("<option selected=\"selected\" value=\"30\">", exportStatuses);
        Assert.DoesNotContain("<option selected=\"selected\" value=\"10\">", exportStatuses);

        Assert.True((await SaveFormAsync(settings, enabled: false)).IsSuccessStatusCode);
        Assert.False(await RateMethodActiveAsync());
    });

    [Fact]
    public Task SavingWithDeliveryCheckingEnablesTheSyncTask() => RestoringSettingsAsync(async sp =>
    {
        var tasks = fixture.Get<IScheduleTaskService>(sp);
        var task = await tasks.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName);
        task.Enabled = false;
        await tasks.UpdateTaskAsync(task);
        try
        {
            var settings = await fixture.Get<ISettingService>(sp).LoadSettingAsync<ShipStationConnectorSettings>();
            Assert.True((await fixture.PostFormAsync("Configure", ("ApiKey", settings.ApiKey), ("ApiSecret", settings.ApiSecret),
                ("EnableCheckingDeliveryStatus", "true"))).IsSuccessStatusCode);
            Assert.True((await tasks.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName)).Enabled);
        }
        finally
        {
            task.Enabled = false;
            await tasks.UpdateTaskAsync(task);
        }
    });
}
