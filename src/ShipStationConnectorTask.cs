/*
 * Runs as a scheduled task that syncs ShipStation tracking data only while the connector plugin is
 * installed. It resolves the tracking service and the logger from the engine container at run
 * time.
 */
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System.Text;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// Represents tasks
/// </summary>
public class ShipStationConnectorTask : IScheduleTask
{
    private readonly IPluginService _pluginService;

    public ShipStationConnectorTask(IPluginService pluginService)
    {
        _pluginService = pluginService;
    }

    public async Task ExecuteAsync()
    {
        try
        {
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(ShipStationConnectorDefaults.SystemName, LoadPluginsMode.InstalledOnly);

            // The descriptor lookup may return null, so both the null case and the Installed flag
            // are checked before any sync starts.
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;

            await EngineContext.Current.Resolve<IShipStationTrackingService>().SyncAsync();
        }
        catch (Exception ex)
        {
            // Exceptions are logged, not rethrown, so a failed sync ends this run without failing
            // the task.
            await EngineContext.Current.Resolve<ILogger>().ErrorAsync(new StringBuilder("").ToString(), ex);
        }
    }
}
