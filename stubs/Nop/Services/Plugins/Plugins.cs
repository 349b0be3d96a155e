// Stand-in for nopCommerce's Nop.Services.Plugins (IPlugin, BasePlugin, PluginDescriptor read from plugin.json,
// IPluginService over the descriptors the host loads), Nop.Services.Cms.IWidgetPlugin and Nop.Services.Payments.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }

        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();

        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        // the stand-in marks the descriptor at once (nop marks it and applies it on restart)
        public virtual Task InstallAsync()
        {
            if (PluginDescriptor != null)
                PluginDescriptor.Installed = true;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clearing the flag at once also hides the plugin from InstalledOnly lookups in this run.
        /// nopCommerce's base method does nothing here.
        /// </summary>
        public virtual Task UninstallAsync()
        {
            if (PluginDescriptor != null)
                PluginDescriptor.Installed = false;

            return Task.CompletedTask;
        }

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public class PluginDescriptor
    {
        public string FriendlyName { get; set; }

        public string SystemName { get; set; }

        public string Version { get; set; }

        public string FileName { get; set; }

        [JsonIgnore]
        public bool Installed { get; set; }

        /// <summary>The plugin's class (the host sets it after loading the plugin's assembly).</summary>
        [JsonIgnore]
        public Type PluginType { get; set; }

        /// <summary>A descriptor from the text of a plugin.json file.</summary>
        public static PluginDescriptor FromJson(string json) =>
            JsonSerializer.Deserialize<PluginDescriptor>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
    }

    /// <summary>The descriptors of the loaded plugins (the host fills it once; one list per host).</summary>
    public class PluginDescriptorList : List<PluginDescriptor>
    {
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin;

        Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin;
    }

    public class PluginService : IPluginService
    {
        private readonly PluginDescriptorList _pluginDescriptors;
        private readonly IServiceProvider _serviceProvider;

        public PluginService(PluginDescriptorList pluginDescriptors, IServiceProvider serviceProvider)
        {
            _pluginDescriptors = pluginDescriptors;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Filters by install state and type only. nopCommerce also filters by customer, store and
        /// group, and skips descriptors without a PluginType, which this stub matches to any
        /// TPlugin.
        /// </summary>
        private IEnumerable<PluginDescriptor> GetDescriptors<TPlugin>(LoadPluginsMode loadMode) =>
            _pluginDescriptors
                .Where(d => loadMode == LoadPluginsMode.All || (loadMode == LoadPluginsMode.InstalledOnly) == d.Installed)
                .Where(d => d.PluginType == null || typeof(TPlugin).IsAssignableFrom(d.PluginType));

        public virtual Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin =>
            Task.FromResult(GetDescriptors<TPlugin>(loadMode).FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase)));

        // an instance per descriptor, made by DI (a registered one is taken as is), its descriptor set
        public virtual Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly)
            where TPlugin : class, IPlugin
        {
            var plugins = new List<TPlugin>();
            foreach (var descriptor in GetDescriptors<TPlugin>(loadMode).Where(d => d.PluginType != null))
            {
                var plugin = (TPlugin)ActivatorUtilities.GetServiceOrCreateInstance(_serviceProvider, descriptor.PluginType);
                plugin.PluginDescriptor = descriptor;
                plugins.Add(plugin);
            }

            return Task.FromResult<IList<TPlugin>>(plugins);
        }
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();

        Type GetWidgetViewComponent(string widgetZone);
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : IPlugin
    {
    }

    public interface IPaymentPluginManager
    {
        Task<IList<IPaymentMethod>> LoadAllPluginsAsync();

        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
    }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IPluginService _pluginService;

        public PaymentPluginManager(IPluginService pluginService)
        {
            _pluginService = pluginService;
        }

        public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync() =>
            _pluginService.GetPluginsAsync<IPaymentMethod>();

        /// <summary>
        /// Builds every installed payment plugin on each call. nopCommerce's managers cache loaded
        /// plugins and also filter by customer and store.
        /// </summary>
        public virtual async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            (await LoadAllPluginsAsync()).FirstOrDefault(p => string.Equals(p.PluginDescriptor?.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
    }
}
