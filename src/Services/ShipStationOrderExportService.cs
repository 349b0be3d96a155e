/*
 * Supplies the helpers that an order export to ShipStation relies on: text cleanup for length and
 * XML limits, parsing of list-valued settings, a cached currency-to-store lookup, and the mapping
 * of a nopCommerce order's order, payment and shipping status to a ShipStation status.
 * ResolveStatus and WantsCancelledExport both read the connector settings and share
 * IsExceptionPayment, which re-parses the exception payment method list through ParseNameList on
 * every call. The only state is the injected dependencies, set once in the constructor and only
 * read afterwards, so the helpers need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using MelveVo.Plugin.Shipping.ShipStation.API;
using MelveVo.Plugin.Shipping.ShipStation.Enumerations;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Payments;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Product = Nop.Core.Domain.Catalog.Product;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Consts

    private const string OrdersCreateEndpoint = "orders/createorder";
    private const string StoresEndpoint = "stores?showInactive=false";
    private const string UsShipStationDateFormat = "MM/dd/yyyy HH:mm";
    private const string IsoDateFormat = "yyyy-MM-ddTHH:mm:ss";
    private const int MaxPageSize = 1000;
    private const int InternalNoteCustomerMax = 100;
    private const int GiftMessageMax = 50;
    private const int InstructionsMax = 100;
    private const string SYSTEM_KEYWORD_OZ = "ounces";
    private const string SYSTEM_KEYWORD_LBS = "pounds";

    #endregion

    #region Fields

    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<Discount> _discountRepository;
    private readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;
    private readonly IRepository<GiftCard> _giftCardRepository;
    private readonly IRepository<GiftCardUsageHistory> _giftCardUsageHistoryRepository;
    private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ILogger _logger;
    private readonly IMeasureService _measureService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPictureService _pictureService;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly ISettingService _settingService;
    private readonly IShipStationApiClient _shipStationApiClient;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly NopVersionAdapter _nopVersionAdapter;
    private readonly CurrencySettings _currencySettings;
    private readonly MeasureSettings _measureSettings;
    private readonly MediaSettings _mediaSettings;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    /// <summary>
    /// Stores each injected repository, service and settings object in its field and does nothing
    /// else, so construction never touches the database or the API.
    /// </summary>
    public ShipStationOrderExportService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Shipment> shipmentRepository,
        IRepository<Address> addressRepository,
        IRepository<Customer> customerRepository,
        IRepository<Product> productRepository,
        IRepository<Discount> discountRepository,
        IRepository<DiscountUsageHistory> discountUsageHistoryRepository,
        IRepository<GiftCard> giftCardRepository,
        IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository,
        IRepository<RewardPointsHistory> rewardPointsHistoryRepository,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ILogger logger,
        IMeasureService measureService,
        IPaymentPluginManager paymentPluginManager,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        ISettingService settingService,
        IShipStationApiClient shipStationApiClient,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        NopVersionAdapter nopVersionAdapter,
        ZENDATRALogger zendatraLogger,
        CurrencySettings currencySettings,
        MeasureSettings measureSettings,
        MediaSettings mediaSettings)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _shipmentRepository = shipmentRepository;
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
        _productRepository = productRepository;
        _discountRepository = discountRepository;
        _discountUsageHistoryRepository = discountUsageHistoryRepository;
        _giftCardRepository = giftCardRepository;
        _giftCardUsageHistoryRepository = giftCardUsageHistoryRepository;
        _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _logger = logger;
        _measureService = measureService;
        _paymentPluginManager = paymentPluginManager;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _settingService = settingService;
        _shipStationApiClient = shipStationApiClient;
        _stateProvinceService = stateProvinceService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _nopVersionAdapter = nopVersionAdapter;
        _currencySettings = currencySettings;
        _measureSettings = measureSettings;
        _mediaSettings = mediaSettings;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Any exception from the log write is swallowed, so a logging failure never interrupts the
    /// export step that called it.
    /// </summary>
    private async Task LogStepAsync(ShipStationConnectorSettings settings, string message)
    {
        try
        {
            await _zendatraLogger.InsertLogAsync(settings, ShipStationLogType.ExportOrder, message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null gives an empty string, and empty input is returned as is.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        // Trimming happens before the length check, so surrounding whitespace never counts toward
        // maxLength.
        value = value.Trim();
        if (value.Length <= maxLength)
            return value;

        // If the last kept character is a high surrogate, one fewer character is kept so a
        // surrogate pair is not split. For example, with maxLength 3 and the text "ab" followed by
        // an emoji, index 2 is the high half, so the cut is 2 and the result is "ab".
        var cut = char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength;
        return value.Substring(0, cut);
    }

    /// <summary>
    /// Drops characters that XML cannot hold, so the text can be loaded as XML without failing.
    /// Null becomes an empty string.
    /// </summary>
    private static string RemoveInvalidXmlLoadChars(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // XmlConvert.IsXmlSurrogatePair takes the low half first, so value[i + 1] is the low
            // half and value[i] the high half. A valid pair is copied whole and both positions are
            // skipped.
            if (i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], value[i]))
            {
                sb.Append(value, i, 2);
                i++;
                continue;
            }

            // A lone surrogate fails IsXmlChar and is dropped along with control characters
            // outside the XML range.
            if (XmlConvert.IsXmlChar(value[i]))
                sb.Append(value[i]);
        }

        // When nothing was removed, the lengths match and the original instance is returned
        // instead of a copy.
        return sb.Length != value.Length ? sb.ToString() : value;
    }

    private static string CleanText(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        // Tags are stripped with HtmlTagRegex before entities are decoded. Encoded markup such as
        // "&lt;b&gt;" therefore survives as the literal text "<b>" rather than being removed as a
        // tag.
        return WebUtility.HtmlDecode(HtmlTagRegex.Replace(value, "")).Trim();
    }

    /// <summary>
    /// Splits on comma, semicolon and space. Entries that do not parse, and values of zero or less,
    /// are dropped, and duplicates are removed keeping first-seen order. For example, "3, 5;x 3 -1"
    /// gives [3, 5].
    /// </summary>
    private static List<int> ParseIdList(string value)
    {
        return (value ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Unlike ParseIdList, this does not split on spaces, so names containing spaces stay whole.
    /// Duplicates are compared case-insensitively, and the first spelling is kept.
    /// </summary>
    private static List<string> ParseNameList(string value)
    {
        return (value ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The result is cached under a short-term key, so the currency lookup runs only when the cache
    /// entry is missing. Both tuple items come from the same mapped number: the first is its text
    /// after ZENDATRAHelper.Cleanup, the second the number itself.
    /// </summary>
    private async Task<(string defaultStoreId, decimal preferredStoreId)> GetCurrencyStoreIdAsync()
    {
        var cacheKey = _staticCacheManager.PrepareKeyForShortTermCache(ShipStationDefaults.ShipStationStoresCacheKey);
        return await _staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var mapping = new Dictionary<string, decimal>
            {
                {"USD", 1},
                {"CAD", 11},
                {"EUR", 23},
                {"GBP", 31},
                {"AUD", 41}
            };

            var baseCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // If the primary store currency cannot be loaded, "USD" is used as the lookup key.
            var defaultKey = baseCurrency != null ? baseCurrency.CurrencyCode : "USD";

            // A currency code missing from the mapping, such as "JPY", falls back to 1, the same
            // value as "USD".
            if (!mapping.TryGetValue(defaultKey, out var defaultStoreId))
                defaultStoreId = 1;

            return (ZENDATRAHelper.Cleanup(defaultStoreId.ToString()), defaultStoreId);
        });
    }

    private static bool IsExceptionPayment(Order order, ShipStationConnectorSettings settings)
    {
        // A null payment method becomes an empty string. It can never match, because ParseNameList
        // drops empty entries.
        var paymentSystemName = order.PaymentMethodSystemName ?? string.Empty;
        return ParseNameList(settings.UnpaidExceptionPaymentMethodSystemNames)
            .Contains(paymentSystemName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the nopCommerce order status to the ShipStation status.
    /// </summary>
    protected virtual ShipStationOrderStatus ResolveStatus(Order order, ShipStationConnectorSettings settings)
    {
        // The checks run in priority order, and the first one that matches decides the status. A
        // cancelled order is cancelled whatever its payment or shipping state.
        if (order.OrderStatus == OrderStatus.Cancelled)
            return ShipStationOrderStatus.Cancelled;

        var shipped = order.ShippingStatus == ShippingStatus.Delivered
                      || order.ShippingStatus == ShippingStatus.Shipped;

        // Shipped or delivered orders are marked shipped only when this setting is on. With it
        // off, they fall through to the payment checks and the status table.
        if (settings.MapShippedByShippingStatus && shipped)
            return ShipStationOrderStatus.Shipped;

        // Voided or refunded payment cancels only unshipped orders. A refunded order that has
        // shipped continues to the later checks.
        if (!shipped && (order.PaymentStatus == PaymentStatus.Voided || order.PaymentStatus == PaymentStatus.Refunded))
            return ShipStationOrderStatus.Cancelled;

        // Payment methods listed as exceptions skip the unpaid mapping even while payment is
        // pending.
        if (settings.MapUnpaidByPaymentStatus
            && order.PaymentStatus == PaymentStatus.Pending
            && !IsExceptionPayment(order, settings))
        {
            return ShipStationOrderStatus.Unpaid;
        }

        // Each order status selects its configured status together with a built-in fallback.
        // Statuses not listed here use StatusForOther.
        var (mapped, fallback) = order.OrderStatus switch
        {
            OrderStatus.Pending => (settings.StatusForPending, ShipStationOrderStatus.Unpaid),
            OrderStatus.Processing => (settings.StatusForProcessing, ShipStationOrderStatus.Paid),
            OrderStatus.Complete => (settings.StatusForComplete, ShipStationOrderStatus.Shipped),
            _ => (settings.StatusForOther, ShipStationOrderStatus.OnHold)
        };

        // A setting left at None uses the fallback. For example, a Processing order with
        // StatusForProcessing set to None becomes Paid.
        return mapped != ShipStationOrderStatus.None ? mapped : fallback;
    }

    private static bool WantsCancelledExport(Order order, ShipStationConnectorSettings settings)
    {
        // Cancelled-order export is opt-in. With the setting off, this always returns false.
        if (!settings.AlwaysExportCancelledOrders)
            return false;

        // An order counts as cancelled by its order status, or by voided or refunded payment,
        // matching the cancellation checks in ResolveStatus.
        var cancelled = order.OrderStatus == OrderStatus.Cancelled
                        || order.PaymentStatus == PaymentStatus.Voided
                        || order.PaymentStatus == PaymentStatus.Refunded;
        if (!cancelled)
            return false;

        // A cancelled order is exported only if money changed hands or was expected: a paid date
        // exists, the payment status id is in AuthorisedOrPaidStatusIds, or the payment method is
        // on the exception list.
        return order.PaidDateUtc.HasValue
               || AuthorisedOrPaidStatusIds.Contains(order.PaymentStatusId)
               || IsExceptionPayment(order, settings);
    }

    #endregion
}
