// NopHost stand-in host: the admin plugin list: the loaded plugins, installed or not, with Install and Uninstall.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Plugins;

namespace NopHost.Controllers;

public class PluginController : Controller
{
    private readonly IPluginService _pluginService;
    private readonly PluginDescriptorList _pluginDescriptors;

    public PluginController(IPluginService pluginService, PluginDescriptorList pluginDescriptors)
    {
        _pluginService = pluginService;
        _pluginDescriptors = pluginDescriptors;
    }

    [HttpGet("Admin/Plugin/List")]
    public IActionResult List() => View(_pluginDescriptors);

    [HttpPost("Admin/Plugin/Install"), ValidateAntiForgeryToken]
    public Task<IActionResult> Install(string systemName) => ChangeAsync(systemName, LoadPluginsMode.NotInstalledOnly, plugin => plugin.InstallAsync(), true);

    [HttpPost("Admin/Plugin/Uninstall"), ValidateAntiForgeryToken]
    public Task<IActionResult> Uninstall(string systemName) => ChangeAsync(systemName, LoadPluginsMode.InstalledOnly, plugin => plugin.UninstallAsync(), false);

    private async Task<IActionResult> ChangeAsync(string systemName, LoadPluginsMode loadMode, Func<IPlugin, Task> change, bool installed)
    {
        var plugin = (await _pluginService.GetPluginsAsync<IPlugin>(loadMode))
            .FirstOrDefault(p => string.Equals(p.PluginDescriptor.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
        if (plugin != null)
        {
            await change(plugin);
            plugin.PluginDescriptor.Installed = installed;
        }

        return RedirectToAction(nameof(List));
    }
}
