// NopHost stand-in host: the composition nopCommerce does at start (services, plugins, routes, install, seed, admin, tasks).
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.DependencyModel;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Mvc.Routing;

namespace NopHost;

/// <summary>
/// Builds the stand-in host. Configuration: Port (default 5080, 0 = any free port), SeedFile (default seed.json),
/// ShipStation:ApiV1BaseUrl, ShipStation:ApiV2BaseUrl, Licence:ServerUrl (appsettings.json; environment variables override).
/// The returned app is composed, seeded, the plugin installed and the admin signed in; run or start it.
/// </summary>
public static class NopHostApp
{
    public const string PluginsFolder = "Plugins";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // the host's controllers and views are found in its own assembly, also when another program (a test) runs it
            ApplicationName = typeof(NopHostApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });

        var port = builder.Configuration.GetValue("Port", 5080);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var contentRoot = builder.Environment.ContentRootPath;
        CommonHelper.DefaultFileProvider = new NopFileProvider(contentRoot);

        // plugins: every Plugins/{folder}/plugin.json, its assembly (referenced by the host) and its IPlugin class
        var plugins = LoadPlugins(Path.Combine(contentRoot, PluginsFolder));
        var pluginAssemblies = plugins.Select(plugin => plugin.Assembly).Distinct().ToArray();

        var services = builder.Services;
        var mvc = services.AddControllersWithViews();
        foreach (var assembly in pluginAssemblies)
            mvc.AddApplicationPart(assembly);
        mvc.AddRazorRuntimeCompilation();

        services.Configure<RazorViewEngineOptions>(options =>
        {
            foreach (var plugin in plugins)
                options.ViewLocationFormats.Add($"/{PluginsFolder}/{plugin.Folder}/Views/Shared/{{0}}.cshtml");
        });

        // run outside the host's own deps file (e.g. in a test run), the views are compiled against the loaded runtime
        if (DependencyContext.Load(typeof(NopHostApp).Assembly)?.CompileLibraries.Any() != true)
        {
            services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
            {
                foreach (var path in ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                    options.AdditionalReferencePaths.Add(path);
            });
        }

        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        services.AddNopServices(pluginAssemblies);

        // the plugins' own registrations, as nopCommerce calls them (by Order)
        var startups = ClassesOf<INopStartup>(pluginAssemblies)
            .Select(type => (INopStartup)Activator.CreateInstance(type)!)
            .OrderBy(startup => startup.Order)
            .ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, builder.Configuration);

        services.AddSingleton<ScheduleTaskRunner>();
        services.AddHostedService(provider => provider.GetRequiredService<ScheduleTaskRunner>());

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;

        var descriptors = app.Services.GetRequiredService<PluginDescriptorList>();
        foreach (var plugin in plugins)
            descriptors.Add(plugin.Descriptor);

        foreach (var startup in startups)
            startup.Configure(app);

        app.UseRouting();

        var routeProviders = ClassesOf<IRouteProvider>(pluginAssemblies)
            .Select(type => (IRouteProvider)Activator.CreateInstance(type)!)
            .OrderByDescending(provider => provider.Priority);
        foreach (var routeProvider in routeProviders)
            routeProvider.RegisterRoutes(app);

        app.MapControllers();
        app.MapAreaControllerRoute("admin", "Admin", "Admin/{controller}/{action}/{id?}");

        InitializeAsync(app).GetAwaiter().GetResult();

        return app;
    }

    // the concrete classes of the assemblies that implement T
    private static IEnumerable<Type> ClassesOf<T>(IEnumerable<Assembly> assemblies) =>
        assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => typeof(T).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false });

    private record LoadedPlugin(string Folder, PluginDescriptor Descriptor, Assembly Assembly);

    private static List<LoadedPlugin> LoadPlugins(string pluginsPath)
    {
        var plugins = new List<LoadedPlugin>();
        if (!Directory.Exists(pluginsPath))
            return plugins;

        foreach (var file in Directory.GetFiles(pluginsPath, "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = PluginDescriptor.FromJson(File.ReadAllText(file));
            var assembly = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(descriptor.FileName)));
            descriptor.PluginType = ClassesOf<IPlugin>([assembly]).First();

            plugins.Add(new LoadedPlugin(Path.GetFileName(Path.GetDirectoryName(file))!, descriptor, assembly));
        }

        return plugins;
    }

    /// <summary>
    /// Seeds the store, installs the plugins (every start is a first start: the data lives in memory), applies the seeded
    /// settings and signs in the seeded admin.
    /// </summary>
    private static async Task InitializeAsync(WebApplication app)
    {
        var seed = await SeedData.LoadAsync(Path.Combine(app.Environment.ContentRootPath, app.Configuration["SeedFile"] ?? "seed.json"));

        using var scope = app.Services.CreateScope();
        var provider = scope.ServiceProvider;

        await seed.InsertEntitiesAsync(provider);

        var pluginService = provider.GetRequiredService<IPluginService>();
        foreach (var plugin in await pluginService.GetPluginsAsync<IPlugin>(LoadPluginsMode.NotInstalledOnly))
        {
            await plugin.InstallAsync();
            plugin.PluginDescriptor.Installed = true;
        }

        await seed.ApplySettingsAsync(provider);

        var roleMappings = provider.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>().Table.ToList();
        var adminRoleIds = provider.GetRequiredService<IRepository<CustomerRole>>().Table
            .Where(role => role.SystemName == StandardPermissionProvider.AdministratorsRoleName).Select(role => role.Id).ToList();
        var admin = provider.GetRequiredService<IRepository<Customer>>().Table.OrderBy(customer => customer.Id)
            .FirstOrDefault(customer => roleMappings.Any(mapping => mapping.CustomerId == customer.Id && adminRoleIds.Contains(mapping.CustomerRoleId)));
        await provider.GetRequiredService<IWorkContext>().SetCurrentCustomerAsync(admin);
    }
}
