// Stand-in for nopCommerce's service registration (Nop.Web.Framework DI wiring) and Nop.Services' enum ToSelectListAsync extension.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.Services;

public static class NopServicesStandIn
{
    /// <summary>
    /// Registers the Nop.Core stand-in (AddNopCore) and every stand-in service; makes every ISettings class of the
    /// Nop assembly and of the given assemblies resolvable (scoped, loaded for store 0) and registers every IConsumer&lt;T&gt;
    /// found in the given assemblies (nop finds them by type scanning).
    /// </summary>
    public static IServiceCollection AddNopServices(this IServiceCollection services, params Assembly[] pluginAssemblies)
    {
        services.AddNopCore();

        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IMeasureService, MeasureService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<ICheckoutAttributeService, CheckoutAttributeService>();
        services.AddScoped<ICheckoutAttributeParser, CheckoutAttributeParser>();
        services.AddScoped<ICheckoutAttributeFormatter, CheckoutAttributeFormatter>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IShippingService, ShippingService>();
        services.AddScoped<IShippingPluginManager, ShippingPluginManager>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddSingleton<PluginDescriptorList>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPermissionService, PermissionService>();

        // nopCommerce finds settings classes and consumers with its type finder over all loaded
        // assemblies. This stub scans only the assembly holding ISettings and the assemblies
        // passed in, so a plugin assembly left out of the call gets neither its settings nor its
        // consumers registered.
        var assemblies = pluginAssemblies.Prepend(typeof(ISettings).Assembly).Distinct().ToList();
        foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => type.IsClass && !type.IsAbstract))
        {
            // nopCommerce loads each settings class for the current store once a database is
            // installed. This call passes no store id.
            if (typeof(ISettings).IsAssignableFrom(type))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());

            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }

        return services;
    }

    // Text form of a stored value (settings, generic attributes): invariant culture, lists comma-separated.
    internal static string ToStoredText(object value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            IEnumerable<string> list => string.Join(",", list),
            DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };
    }

    internal static object FromStoredText(string text, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
            return string.IsNullOrEmpty(text) ? null : FromStoredText(text, underlying);

        if (type == typeof(string))
            return text;
        if (type == typeof(List<string>) || type == typeof(IList<string>))
            return (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (string.IsNullOrEmpty(text))
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }
}

public static class NopEnumExtensions
{
    /// <summary>
    /// The enum's values as a select list (value = the number, text = the resource "Enums.{full name}.{name}" or the
    /// name split at capitals), the receiver's value selected when asked.
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();
        // Every value of the enum is listed. nopCommerce's version also takes values to exclude
        // and a switch to turn localization off, which this stub lacks.
        foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            var id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            var name = value.ToString();
            var text = await localizationService.GetResourceAsync($"Enums.{typeof(TEnum).FullName}.{name}", returnEmptyIfNotFound: true);
            if (string.IsNullOrEmpty(text))
                text = string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

            items.Add(new SelectListItem { Value = id.ToString(CultureInfo.InvariantCulture), Text = text });
        }

        object selectedValue = markCurrentAsSelected ? Convert.ToInt32(enumObj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : null;
        return new SelectList(items, "Value", "Text", selectedValue);
    }
}
