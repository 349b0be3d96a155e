/*
 * Drives install, uninstall and update on the plugin instance the host loaded, and checks settings
 * rows, the widget list, the shipping status sync task and locale resources. WithPluginAsync
 * snapshots the plugin and widget settings rows first. Whatever the test does, it then reinstalls
 * the plugin and writes the snapshot back, so later tests see the same configuration.
 */
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Tests;

[Collection(nameof(HostCollection))]
public class InstallTests(HostFixture fixture)
{
    /// <summary>
    /// Selects the rows to snapshot: the plugin's own settings and the widget settings, whose
    /// active widget list install and uninstall change.
    /// </summary>
    private static bool Kept(Setting setting) => setting.Name.StartsWith("shipstationconnectorsettings.") || setting.Name.StartsWith("widgetsettings.");

    // work on the plugin the host loads; then the plugin installed again, its and the widget list's settings rows as they were
    private Task WithPluginAsync(Func<IServiceProvider, ShipStationConnectorComputationMethod, Task> work) => fixture.InScopeAsync(async sp =>
    {
        var plugin = (await fixture.Get<IPluginService>(sp).GetPluginsAsync<IPlugin>()).OfType<ShipStationConnectorComputationMethod>().Single();
        var settingRows = fixture.Get<IRepository<Setting>>(sp);
        // Copies name, value and store into new objects, so the snapshot shares no entities with
        // the rows deleted in the finally block.
        var saved = settingRows.Table.Where(Kept).Select(s => new Setting { Name = s.Name, Value = s.Value, StoreId = s.StoreId }).ToList();
        try
        {
            await work(sp, plugin);
        }
        finally
        {
            // Install runs first so the task and resources exist again. Its settings rows are then
            // replaced by the snapshot, and the settings cache is cleared last so later loads read
            // the restored rows.
            await plugin.InstallAsync();
            foreach (var setting in settingRows.Table.Where(Kept).ToList())
                await settingRows.DeleteAsync(setting);
            foreach (var setting in saved)
                await settingRows.InsertAsync(setting);
            await fixture.Get<ISettingService>(sp).ClearCacheAsync();
        }
    });

    // widget active, sync task (null: none, or enabled), two resources
    private async Task<(bool, bool?, string, string)> StateAsync(IServiceProvider sp) =>
    (
        (await fixture.Get<ISettingService>(sp).LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(ShipStationConnectorDefaults.SystemName),
        (await fixture.Get<IScheduleTaskService>(sp).GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName))?.Enabled,
        await fixture.Get<ILocalizationService>(sp).GetResourceAsync("MelveVo.Plugin.Shipping.ShipStation.ConnectionError", true),
        await fixture.Get<ILocalizationService>(sp).GetResourceAsync(ShipStationConnectorDefaults.ResourcesPrefix + "ApiKey", true)
    );

    /// <summary>
    /// Expected after install: widget active, sync task present but disabled, and both resources
    /// with their text.
    /// </summary>
    private static readonly (bool, bool?, string, string) Installed = (true, false, "Could not get rates from ShipStation", "API key");

    [Fact]
    public Task UninstallRemovesAndInstallAddsSettingsWidgetTaskAndResources() => WithPluginAsync(async (sp, plugin) =>
    {
        await plugin.UninstallAsync();

        Assert.DoesNotContain(fixture.Get<IRepository<Setting>>(sp).Table, s => s.Name.StartsWith("shipstationconnectorsettings."));
        // After uninstall the widget is inactive, the task is gone (null) and both resources read
        // as empty strings.
        Assert.Equal((false, null, "", ""), await StateAsync(sp));

        await plugin.InstallAsync();

        var settings = await fixture.Get<ISettingService>(sp).LoadSettingAsync<ShipStationConnectorSettings>();
        // Install stores defaults: exported payment status Paid only, version 122 and rates cache
        // time 30.
        Assert.Equal((((int)PaymentStatus.Paid).ToString(), 122, 30, NotifyCustomerMode.FollowShipStation),
            (settings.ExportPaymentStatusIds, settings.Version, settings.RatesCacheTime, settings.NotifyCustomerMode));
        Assert.Equal(Installed, await StateAsync(sp));
    });

    // an older install: version 100, no rates cache time, no task, no resources
    [Fact]
    public Task UpdateFromAnOlderVersionAddsWhatIsMissing() => WithPluginAsync(async (sp, plugin) =>
    {
        var settingService = fixture.Get<ISettingService>(sp);
        var rows = fixture.Get<IRepository<Setting>>(sp);
        var tasks = fixture.Get<IScheduleTaskService>(sp);
        await rows.DeleteAsync(rows.Table.Single(s => s.Name == "shipstationconnectorsettings.ratescachetime" && s.StoreId == 0));
        var settings = await settingService.LoadSettingAsync<ShipStationConnectorSettings>();
        settings.Version = 100;
        // Saving only Version leaves the other rows as they are, so the rates cache time row stays
        // deleted.
        await settingService.SaveSettingAsync(settings, s => s.Version);
        await tasks.DeleteTaskAsync(await tasks.GetTaskByTypeAsync(ShipStationSyncShippingStatusTask.TypeName));
        await InstallLocaleResources.UnInstallAsync(ShipStationConnectorDefaults.ResourcesPrefix);

        // The update has to notice version 100, add the missing cache time row, task and
        // resources, and raise the version to 122.
        await plugin.UpdateAsync("1.0.0", "1.2.2");

        settings = await settingService.LoadSettingAsync<ShipStationConnectorSettings>();
        Assert.Equal((122, 30), (settings.Version, settings.RatesCacheTime));
        Assert.Equal(Installed, await StateAsync(sp));
    });
}
