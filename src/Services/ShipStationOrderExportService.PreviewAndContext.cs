/*
 * Builds a one-order preview of the ShipStation export and holds the shared helpers and context
 * types used while converting orders. GetExportPreviewAsync loads the order's store settings,
 * converts the order with ConvertOrders, and renders the result both as the XML feed document and
 * as API JSON, next to the export decision. UploadOrderAsync checks for null and then hands off to
 * ExportOrderAsync through the interface. OrderExportContext carries bulk-preloaded lookups plus
 * dictionaries that other methods fill on demand, and OrderBuildContext pairs it with one order
 * and a rate for building adjustment lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Date;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation order export service
/// </summary>
public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Fields

    #endregion

    #region Utilities

    /// <summary>
    /// Gets preview without uploading to ShipStation
    /// </summary>
    /// <param name="order">Order to preview</param>
    /// <returns>Preview object</returns>
    public virtual async Task<ShipStationExportPreview> GetExportPreviewAsync(Order order)
    {
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        // Settings come from the order's own store, so in a multi-store setup the preview uses
        // that store's options.
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);

        // ConvertOrders receives a one-element list; the displayed order and the XML both come
        // from this conversion made with the flag set to true.
        var orderDataList = await ConvertOrders(new List<Order> { order }, settings, true);

        // One order went in, so First takes its result; an empty result would throw here.
        var orderData = orderDataList.First();

        // When ExportAmountsInOrderCurrency is on, the order is converted a second time with the
        // flag false and that copy feeds the JSON; otherwise XML and JSON share one conversion.
        var apiOrderData = settings.ExportAmountsInOrderCurrency
            ? (await ConvertOrders(new List<Order> { order }, settings, false)).First()
            : orderData;

        // Null when credentials are missing, the lookup fails or no ShipStation store matches;
        // GetOrderJson receives that null as it is.
        var shipStationStoreId = await GetShipStationStoreIdAsync(settings, order.StoreId);

        // The decision is computed separately from the conversion, so the preview shows the data
        // even for an order that would not be exported.
        var preview = new ShipStationExportPreview
        {
            Decision = await ShouldExportOrderAsync(order, settings),
            Order = orderData,
            Xml = await GetXmlOrdersDataAsync(new List<ShipStationOrderData> { orderData }, 1),
            Json = GetOrderJson(apiOrderData, shipStationStoreId)
        };

        return preview;
    }

    /// <summary>
    /// Uploads order to ShipStation
    /// </summary>
    /// <param name="order">Order to upload</param>
    /// <returns>Response message</returns>
    public virtual async Task<string> UploadOrderAsync(Order order)
    {
        if (order is null)
            throw new ArgumentNullException(nameof(order));

        //Transmit via webservice
        return await ((IShipStationOrderExportService)this).ExportOrderAsync(order);
    }
    /// <summary>
    /// Group 1 captures the text inside a final parenthesised group, e.g. "Shirt (Red, L)" gives
    /// "Red, L"; the $ anchor means only a group at the very end matches.
    /// </summary>
    private static readonly Regex VariantNameInParenthesesRegex = new(@"\(([^)]*)\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches http or https links up to the first whitespace, angle bracket or quote.
    /// </summary>
    private static readonly Regex UrlRegex = new(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly int[] SplitThresholds = { 20, 30, 35, 40, 50 };
    /// <summary>
    /// Removing matches turns "&lt;b&gt;Hi&lt;/b&gt;" into "Hi"; entities such as &amp;amp; are
    /// left as they are.
    /// </summary>
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive match on notes that begin with "ShipStation".
    /// </summary>
    private static readonly Regex ShipStationNoteRegex = new("^ShipStation", RegexOptions.Compiled);
    /// <summary>
    /// PartiallyRefunded is counted with Authorized and Paid, so an order with a partial refund
    /// still qualifies.
    /// </summary>
    private static readonly int[] AuthorisedOrPaidStatusIds = { (int)PaymentStatus.Authorized, (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded };

    /// <summary>
    /// Reporting UTF-8 makes XmlWriter declare encoding="utf-8" instead of StringWriter's default
    /// utf-16; output is a string, so no byte-order mark is produced.
    /// </summary>
    private sealed class NoBomUtf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>
    /// Returns the first non-empty value among the provided strings (caller orders by precedence), or null if all are empty.
    /// </summary>
    internal static string? FirstNonEmpty(params string?[] values)
    {
        // Whitespace-only values are skipped and the chosen one is trimmed: (null, "  ", " A1 ")
        // returns "A1"; with no match the result is null.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Creates a non-product line item for a display-only adjustment (tax, payment fee, shipping fee, or discount).
    /// </summary>
    private static ShipStationOrderItemData CreateAdjustmentItem(string sku, string name, decimal amount, ref OrderBuildContext context)
    {
        // Adjustment lines have quantity 1, so the whole amount is the unit price, multiplied by
        // the per-order rate and rounded half away from zero to cents: 10.005 at rate 1 becomes
        // 10.01.
        return new ShipStationOrderItemData
        {
            Adjustment = true,
            Sku = sku,
            Name = Truncate(name, 200),
            Quantity = 1,
            UnitPrice = Math.Round(amount * context.currencyRate, 2, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// Appends the distinct usage coupon/name values to a discount's name.
    /// </summary>
    private static string AppendDiscountUsageNames(string name, DiscountType discountType, ref OrderBuildContext context)
    {
        // An order missing from the lookup yields an empty sequence, so the name comes back
        // unchanged; otherwise each matching discount contributes its coupon code or, without one,
        // its name, blanks dropped and duplicates collapsed.
        var usageNames = context.context.OrderDiscounts[context.order.Id]
            .Where(d => d.Item1.DiscountType == discountType)
            .Select(d => !string.IsNullOrEmpty(d.Item1.CouponCode) ? d.Item1.CouponCode : d.Item1.Name)
            .Where(code => !string.IsNullOrEmpty(code))
            .Distinct()
            .ToList();

        if (!usageNames.Any())
            return name;

        // For example "Discount" with codes SAVE10 and VIP becomes "Discount (SAVE10, VIP)".
        return name + " (" + string.Join(", ", usageNames) + ")";
    }

    /// <summary>
    /// Converts an amount from the primary currency to the order currency.
    /// </summary>
    private static decimal ConvertToOrderCurrency(decimal amount, ref OrderExportContext context)
        => Math.Round(amount * context.currencyRate, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts an amount from the primary currency to the order currency at the given rate.
    /// </summary>
    private static decimal ConvertToOrderCurrency(decimal amount, ref decimal currencyRate)
        => Math.Round(amount * currencyRate, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Bulk-preloaded data used when generating order data.
    /// </summary>
    public sealed class OrderExportContext
    {
        public ShipStationConnectorSettings Settings { get; init; }
        /// <summary>
        /// Order items grouped by order ID.
        /// </summary>
        public ILookup<int, OrderItem> OrderItems { get; init; }
        public Dictionary<int, Product> Products { get; init; }
        public Dictionary<int, Address> Addresses { get; init; }
        public Dictionary<int, Customer> Customers { get; init; }
        public Dictionary<int, DateTime> OrderLastModifiedDate { get; init; }
        public ILookup<int, OrderNote> OrderNotes { get; init; }
        /// <summary>
        /// Keyed by order ID; AppendDiscountUsageNames indexes it with the order's Id and reads the
        /// discount from Item1.
        /// </summary>
        public ILookup<int, (Discount, int)> OrderDiscounts { get; init; }
        public ILookup<int, (GiftCardUsageHistory, GiftCard)> GiftCardUsageHistoriesByOrder { get; init; }
        public Dictionary<int, RewardPointsHistory> RewardPointsHistoryToOrders { get; init; }
        public Dictionary<int, string> productTags { get; init; }
        /// <summary>
        /// Filled lazily by GetStoreAsync, which also writes StoreUrls under the same store ID.
        /// </summary>
        public Dictionary<int, Store> Stores { get; } = new();
        public Dictionary<int, string> Warehouses { get; init; } = new();
        /// <summary>
        /// Keys compare ignoring case.
        /// </summary>
        public Dictionary<string, string> detailedProductImages { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string mediaBaseUrl { get; init; }
        public string placeholderImagePath { get; init; }
        public decimal currencyRate { get; init; }
        public Dictionary<int, string> StoreUrls { get; } = new();
        /// <summary>
        /// Friendly names keyed by payment system name ignoring case;
        /// GetPaymentMethodFriendlyNameAsync fills it, including fallbacks to the system name.
        /// </summary>
        public Dictionary<string, string> PaymentMethodNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string PrimaryStoreCurrencyCode { get; init; }
        public string ShippingBaseWeightIn { get; init; }
        public decimal ShippingBaseWeightOut { get; init; }
    }

    /// <summary>
    /// Per-order data used when building adjustment items.
    /// </summary>
    private struct OrderBuildContext
    {
        /// <summary>
        /// Passed by ref to the helpers so the struct is not copied on each call.
        /// </summary>
        public OrderExportContext context;
        public Order order;
        /// <summary>
        /// CreateAdjustmentItem multiplies by this rate, not by context.currencyRate.
        /// </summary>
        public decimal currencyRate;
    }
    #endregion
}
