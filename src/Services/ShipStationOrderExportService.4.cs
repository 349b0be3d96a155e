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

    private readonly ISettingService _settingService;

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
            throw new ArgumentNullException("order");

        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);

        var orderDataList = await GenerateOrderData(new List<Order> { order }, settings, true);

        var orderData = orderDataList.First();

        var apiOrderData = settings.ExportAmountsInOrderCurrency
            ? (await GenerateOrderData(new List<Order> { order }, settings, false)).First()
            : orderData;

        var shipStationStoreId = await ResolveShipStationStoreIdAsync(order.StoreId, settings);

        var preview = new ShipStationExportPreview
        {
            Decision = await DetermineExportDecisionAsync(order, settings),
            Order = orderData,
            Xml = await BuildOrderExportXml(new List<ShipStationOrderData> { orderData }, 1),
            Json = BuildApiOrderJson(apiOrderData, shipStationStoreId)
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
            throw new ArgumentNullException("order");

        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);

        var orderDataList = await GenerateOrderData(new List<Order> { order }, settings);

        var orderData = orderDataList.First();

        //Transmit via webservice
        var shipStationStoreId = await ResolveShipStationStoreIdAsync(order.StoreId, settings);

        var orderDataApi = settings.ExportAmountsInOrderCurrency
            ? (await GenerateOrderData(new List<Order> { order }, settings, false)).First()
            : orderData;

        var orderJson = BuildApiOrderJson(orderDataApi, shipStationStoreId);
        var responseMessage = !string.IsNullOrEmpty(settings.RestApiKey)
            ? await _shipStationClient.UploadOrderAsync(orderJson, settings.RestApiKey, settings.TestMode)
            : string.Empty;

        return responseMessage;
    }
    private static readonly Regex VariantNameInParenthesesRegex = new(@"\(([^)]*)\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UrlRegex = new(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly int[] SplitThresholds = { 20, 30, 35, 40, 50 };

    private sealed class NoBomUtf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>
    /// Returns the first non-empty value among the provided strings (caller orders by precedence), or null if all are empty.
    /// </summary>
    internal static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Creates a non-product line item for a display-only adjustment (tax, payment fee, shipping fee, or discount).
    /// </summary>
    private static ShipStationOrderItemData CreateAdjustmentItem(string sku, string name, decimal amount, ref OrderBuildContext context)
    {
        return new ShipStationOrderItemData
        {
            Adjustment = true,
            Sku = sku,
            Name = TransliterateToAscii(name, 200),
            Quantity = 1,
            UnitPrice = Math.Round(amount * context.currencyRate, 2, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// Appends the distinct usage coupon/name values to a discount's name.
    /// </summary>
    private static string AppendDiscountUsageNames(string name, DiscountType discountType, ref OrderBuildContext context)
    {
        var usageNames = context.context.discountHistory[context.order.Id]
            .Where(d => d.Item1.DiscountType == discountType)
            .Select(d => !string.IsNullOrEmpty(d.Item1.CouponCode) ? d.Item1.CouponCode : d.Item1.Name)
            .Where(code => !string.IsNullOrEmpty(code))
            .Distinct()
            .ToList();

        if (!usageNames.Any())
            return name;

        return name + " (" + string.Join(", ", usageNames) + ")";
    }

    /// <summary>
    /// Converts an amount from the primary currency to the order currency.
    /// </summary>
    private static decimal ConvertToOrderCurrency(decimal amount, ref OrderExportContext context)
        => Math.Round(amount * context.currencyRate, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Bulk-preloaded data used when generating order data.
    /// </summary>
    private sealed class OrderDataContext
    {
        public ShipStationConnectorSettings settings { get; init; }
        public ILookup<int, OrderItem> orderItemList { get; init; }
        public Dictionary<int, Product> productList { get; init; }
        public Dictionary<int, Address> addressList { get; init; }
        public Dictionary<int, Customer> customerList { get; init; }
        public Dictionary<int, DateTime> orderLatestPaidDate { get; init; }
        public ILookup<int, OrderNote> orderNoteList { get; init; }
        public ILookup<int, (Discount, int)> discountHistory { get; init; }
        public ILookup<int, (GiftCardUsageHistory, GiftCard)> giftCardHistory { get; init; }
        public Dictionary<int, RewardPointsHistory> rewardPointsHistory { get; init; }
        public Dictionary<int, string> productTags { get; init; }
        public Dictionary<int, Store> storeList { get; } = new();
        public Dictionary<int, string> warehouseList { get; } = new();
        public Dictionary<string, string> detailedProductImages { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string mediaBaseUrl { get; init; }
        public string placeholderImagePath { get; init; }
        public decimal currencyRate { get; init; }
    }
    #endregion
}
