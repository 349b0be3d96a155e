// NopHost stand-in host: a widget zone: the view components of the active widget plugins that serve the zone.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Plugins;

namespace NopHost.Components;

public class WidgetViewComponent : ViewComponent
{
    private readonly IPluginService _pluginService;
    private readonly WidgetSettings _widgetSettings;

    public WidgetViewComponent(IPluginService pluginService, WidgetSettings widgetSettings)
    {
        _pluginService = pluginService;
        _widgetSettings = widgetSettings;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData = null)
    {
        var components = new List<Type>();
        foreach (var plugin in await _pluginService.GetPluginsAsync<IWidgetPlugin>())
        {
            if (_widgetSettings.ActiveWidgetSystemNames.Contains(plugin.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase)
                && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
                components.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        return View(new WidgetZoneModel(widgetZone, additionalData, components));
    }
}

public record WidgetZoneModel(string WidgetZone, object? AdditionalData, IList<Type> Components);
