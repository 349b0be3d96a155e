using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class ConfigureTests(HostFixture fixture)
{
    private const string Service = "stamps_com.||.||.||.usps_priority_mail";

    internal static Task<ShipStationConnectorSettings> LoadAsync(HostFixture f) =>
        f.InScopeAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShipStationConnectorSettings>());

    internal static Task<bool> SaveAsync(HostFixture f, ShipStationConnectorSettings settings) =>
        f.InScopeAsync(async sp => { await sp.GetRequiredService<ISettingService>().SaveSettingAsync(settings); return true; });

    /// <summary>Posts a form of the configuration page with its antiforgery token (the client keeps the cookie).</summary>
    internal static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string action, params (string Key, string Value)[] fields)
    {
        var page = await client.GetStringAsync("Admin/ShipStationConnector/Configure");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("Admin/ShipStationConnector/" + action, new FormUrlEncodedContent(
            fields.Append(("__RequestVerificationToken", token)).Select(field => KeyValuePair.Create(field.Item1, field.Item2))));
    }

    private Task<(bool Active, bool TaskEnabled)> StateAsync(bool? setTaskEnabled = null) => fixture.InScopeAsync(async sp =>
    {
        var shipping = await sp.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingSettings>();
        var tasks = sp.GetRequiredService<IScheduleTaskService>();
        var task = await tasks.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName);
        var enabled = task.Enabled;
        if (setTaskEnabled.HasValue)
        {
            task.Enabled = setTaskEnabled.Value;
            await tasks.UpdateTaskAsync(task);
        }
        return (shipping.ActiveShippingRateComputationMethodSystemNames?.Contains(PluginLog.SystemName) == true, enabled);
    });

    private Task<HttpResponseMessage> SaveFormAsync(ShipStationConnectorSettings s, bool enabled) => PostFormAsync(fixture.Client, "Configure",
        ("Enabled", enabled.ToString()), ("ApiKey", s.ApiKey), ("ApiSecret", s.ApiSecret), ("ApiKeyV2", s.ApiKeyV2),
        ("UserName", s.UserName), ("Password", s.Password), ("RatesCacheTime", "45"), ("EnableCheckingDeliveryStatus", "true"),
        ("CheckedDomesticCarrierServices", Service), ("ExportOrderStatusIds", "20"), ("ExportOrderStatusIds", "30"));

    [Fact]
    public async Task ConfigurePageShowsCarriersAndSavesValues()
    {
        var page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
        Assert.Contains("Stamps.com - USPS Priority Mail</option>", page);
        Assert.Contains("UPS - UPS Worldwide Expedited</option>", page);
        Assert.Contains("UPS - UPS Letter</option>", page);

        var original = await LoadAsync(fixture);
        var (wasActive, taskWasEnabled) = await StateAsync(setTaskEnabled: false);
        try
        {
            Assert.True((await SaveFormAsync(original, enabled: true)).IsSuccessStatusCode);
            Assert.Equal((true, true), await StateAsync());

            page = await fixture.Client.GetStringAsync("Admin/ShipStationConnector/Configure");
            Assert.Contains("id=\"RatesCacheTime\" name=\"RatesCacheTime\" value=\"45\"", page);
            Assert.Contains($"<option selected=\"selected\" value=\"{Service}\">", page);
            var exportStatuses = Regex.Match(page, "name=\"ExportOrderStatusIds\">(.*?)</select>", RegexOptions.Singleline).Value;
            Assert.Contains("<option selected=\"selected\" value=\"20\">", exportStatuses);
            Assert.Contains("<option selected=\"selected\" value=\"30\">", exportStatuses);
            Assert.DoesNotContain("<option selected=\"selected\" value=\"10\">", exportStatuses);

            Assert.True((await SaveFormAsync(original, enabled: false)).IsSuccessStatusCode);
            Assert.False((await StateAsync()).Active);
        }
        finally
        {
            if (wasActive)
                await SaveFormAsync(original, enabled: true);
            await SaveAsync(fixture, original);
            await StateAsync(setTaskEnabled: taskWasEnabled);
        }
    }

    [Fact]
    public async Task LogFileDownloadsAndClears()
    {
        var original = await LoadAsync(fixture);
        var debug = await LoadAsync(fixture);
        debug.showDebugInfo = true;
        try
        {
            await SaveAsync(fixture, debug);
            // a refused store call writes its action to the debug log
            await fixture.Client.GetAsync("Plugins/ShipStationConnector/Webhook?action=t3logmarker&username=nobody&password=wrong");

            var file = await fixture.Client.GetAsync("Admin/ShipStationConnector/GetLogFile");
            Assert.Equal("text/plain", file.Content.Headers.ContentType?.MediaType);
            Assert.Contains("t3logmarker", await file.Content.ReadAsStringAsync());

            Assert.True((await PostFormAsync(fixture.Client, "ClearLogFile")).IsSuccessStatusCode);
            file = await fixture.Client.GetAsync("Admin/ShipStationConnector/GetLogFile");
            Assert.Equal("text/plain", file.Content.Headers.ContentType?.MediaType);
            Assert.DoesNotContain("t3logmarker", await file.Content.ReadAsStringAsync());
        }
        finally
        {
            await SaveAsync(fixture, original);
        }
    }
}
