/*
 * Renders converted ShipStation order data as XML elements and as a JSON string, and picks the SKU
 * for order items. The XML writers nest: the order writer calls the address writer for bill-to and
 * ship-to and the item writer for each item and adjustment. Each writer opens an element and
 * closes it before returning, so the caller's XmlWriter must already sit inside a parent element.
 * GetXmlOrdersAsync ties the steps together: settings, a page of orders, ConvertOrders, then XML
 * rendering.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Xml;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.ShipStation.Services;

/// <summary>
/// ShipStation export service
/// </summary>
public partial class ShipStationOrderExportService : IShipStationOrderExportService
{
    #region Utilities

    /// <summary>
    /// Only reorders the arguments for GetOptionsAsync.
    /// </summary>
    private async Task<IList<ShipStationOrderItemOption>> GetOrderItemOptionsAsync(Product product, OrderItem orderItem, Customer customer, Store store)
    {
        return await GetOptionsAsync(orderItem, customer, store, product);
    }

    /// <summary>
    /// Returns the SKU used when shipping this order item.
    /// </summary>
    /// <param name="orderItem">The order item.</param>
    /// <param name="product">The product.</param>
    /// <param name="combination">The combination.</param>
    /// <param name="skuSource">The SKU source.</param>
    /// <returns>The SKU.</returns>
    private static string GetOrderItemSku(OrderItem orderItem, Product product, ProductAttributeCombination combination, SkuSource skuSource)
    {
        // Default to the product SKU.
        var defaultSku = FirstNonEmpty(combination?.Sku, product.Sku, product.Id.ToString(CultureInfo.InvariantCulture));

        // ProductSku ignores the attribute combination. The MPN and GTIN sources try the
        // combination value, then the product value, then the default chain. OrderItemId uses the
        // line id, and any other source, such as CombinationThenProduct, takes the default chain.
        return skuSource switch
        {
            SkuSource.ProductSku => FirstNonEmpty(product.Sku, product.Id.ToString(CultureInfo.InvariantCulture)),
            SkuSource.ManufacturerPartNumber => FirstNonEmpty(combination?.ManufacturerPartNumber, product.ManufacturerPartNumber, defaultSku),
            SkuSource.Gtin => FirstNonEmpty(combination?.Gtin, product.Gtin, defaultSku),
            SkuSource.OrderItemId => orderItem.Id.ToString(CultureInfo.InvariantCulture),
            _ => defaultSku
        };
    }

    private async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(OrderItem orderItem, Product product)
    {
        // Without attributes there is no combination, so the parser is not called and null is
        // returned. Callers handle a null combination.
        if (string.IsNullOrEmpty(orderItem.AttributesXml))
        {
            return null;
        }

        return await _productAttributeParser.FindProductAttributeCombinationAsync(product, orderItem.AttributesXml);
    }

    /// <summary>
    /// Returns the combined order notes.
    /// </summary>
    /// <param name="notes">The notes.</param>
    /// <returns>The combined notes.</returns>
    private static string GetCombinedOrderNotes(IEnumerable<string> notes)
    {
        // Blank notes are dropped and the rest are trimmed, joined with line breaks and truncated
        // to 1000. For example, "a ", " " and "b" give "a", a newline and "b".
        return Truncate(
            string.Join(
                Environment.NewLine,
                notes.Where(note => !string.IsNullOrWhiteSpace(note))
                    .Select(note => note.Trim())),
            1000);
    }

    /// <summary>
    /// Returns all order notes that are not created by the import process.
    /// </summary>
    /// <param name="orderNotes">The order notes.</param>
    /// <returns>The order notes.</returns>
    private static IEnumerable<string> GetNonShipStationOrderNotes(IEnumerable<OrderNote> orderNotes)
    {
        // A null note text is treated as empty before matching ShipStationNoteRegex, so the regex
        // never receives null.
        return orderNotes.Select(note => note.Note ?? string.Empty).Where(note => !ShipStationNoteRegex.IsMatch(note));
    }

    /// <summary>
    /// Adds a start tag with the specified name and value to the XML.
    /// </summary>
    /// <param name="writer">The XML writer.</param>
    /// <param name="name">The name of the start tag.</param>
    /// <param name="value">The value of the start tag.</param>
    /// <returns>A task with the write operation.</returns>
    private static Task WriteElementValueAsync(XmlWriter writer, string name, string value)
    {
        // Writes an element with no prefix or namespace after passing the value through
        // RemoveInvalidXmlLoadChars.
        return writer.WriteElementStringAsync(null, name, null, RemoveInvalidXmlLoadChars(value));
    }

    /// <summary>
    /// Adds a start tag for the specified address to the XML.
    /// </summary>
    /// <param name="writer">The XML writer.</param>
    /// <param name="isBillingAddress">Whether the address is the billing address.</param>
    /// <param name="address">The address.</param>
    /// <returns>A task with the write operation.</returns>
    private static async Task WriteElementValueAsync(XmlWriter writer, bool isBillingAddress, ShipStationAddressData address)
    {
        // A null address still writes an empty BillTo or ShipTo element.
        await writer.WriteStartElementAsync(null, isBillingAddress ? "BillTo" : "ShipTo", null);

        if (address != null)
        {
            // Every public property of the address's runtime type becomes a child element named
            // after the property. Non-string properties become null through the as-cast.
            foreach (var property in address.GetType().GetProperties())
            {
                await WriteElementValueAsync(writer, property.Name, GetPropertyValue(address, property) as string);
            }
        }

        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Reflection read used by the address writer for each property.
    /// </summary>
    private static object GetPropertyValue(object obj, System.Reflection.PropertyInfo property) => property.GetValue(obj);

    /// <summary>
    /// Adds a start tag for the specified order item to the XML.
    /// </summary>
    /// <param name="writer">The XML writer.</param>
    /// <param name="item">The item.</param>
    /// <param name="weightUnits">The weight units.</param>
    /// <returns>A task with the write operation.</returns>
    private static async Task WriteElementValueAsync(XmlWriter writer, ShipStationOrderItemData item, string weightUnits)
    {
        await writer.WriteStartElementAsync(null, "Item", null);

        await WriteElementValueAsync(writer, "SKU", item.Sku);
        await WriteElementValueAsync(writer, "Name", item.Name);

        // LineItemID is omitted for ids of 0 or less.
        if (item.LineItemId > 0)
        {
            await WriteElementValueAsync(writer, "LineItemID", item.LineItemId.ToString(CultureInfo.InvariantCulture));
        }

        await WriteElementValueAsync(writer, "ImageUrl", item.ImageUrl);
        await WriteElementValueAsync(writer, "Quantity", item.Quantity.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "UnitPrice", item.UnitPrice.ToString(CultureInfo.InvariantCulture));

        // Weight is nested as Value and Units and written only for positive weights, so the 0 set
        // for missing weights produces no element.
        if (item.Weight > decimal.Zero)
        {
            await writer.WriteStartElementAsync(null, "Weight", null);

            await WriteElementValueAsync(writer, "Value", item.Weight.ToString(CultureInfo.InvariantCulture));
            await WriteElementValueAsync(writer, "Units", weightUnits);

            await writer.WriteEndElementAsync();
        }

        await WriteElementValueAsync(writer, "UPC", item.Upc);
        await WriteElementValueAsync(writer, "Location", item.Location);

        // Options and the Adjustment flag are written only when present, so plain items carry
        // neither element.
        if (item.Options.Any())
        {
            await writer.WriteStartElementAsync(null, "Options", null);

            foreach (var option in item.Options)
            {
                await writer.WriteStartElementAsync(null, "Option", null);

                await WriteElementValueAsync(writer, "Name", option.Name);
                await WriteElementValueAsync(writer, "Value", option.Value);

                await writer.WriteEndElementAsync();
            }

            await writer.WriteEndElementAsync();
        }

        if (item.Adjustment)
        {
            await WriteElementValueAsync(writer, "Adjustment", "true");
        }

        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Adds a start tag for the specified order to the XML.
    /// </summary>
    /// <param name="writer">The XML writer.</param>
    /// <param name="order">The order.</param>
    /// <returns>A task with the write operation.</returns>
    private static async Task WriteElementValueAsync(XmlWriter writer, ShipStationOrderData order)
    {
        await writer.WriteStartElementAsync(null, "Order", null);

        // Ids, amounts and dates are formatted with the invariant culture, so the XML does not
        // depend on the server's culture.
        await WriteElementValueAsync(writer, "OrderID", order.OrderId.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "OrderNumber", order.OrderNumber);
        await WriteElementValueAsync(writer, "OrderDate", order.OrderDateUtc.ToString(UsShipStationDateFormat, CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "OrderStatus", order.ApiOrderStatus);

        await WriteElementValueAsync(writer, "CustomerEmail", order.CustomerEmail);

        await WriteElementValueAsync(writer, true, order.BillTo);
        await WriteElementValueAsync(writer, false, order.ShipTo);

        await writer.WriteStartElementAsync(null, "Items", null);

        // Adjustments are written as Item elements after the products. Union drops entries that
        // compare equal under default equality, so one object in both lists is written once.
        foreach (var item in order.Items.Union(order.Adjustments))
        {
            await WriteElementValueAsync(writer, item, order.WeightUnits);
        }

        await writer.WriteEndElementAsync();

        await WriteElementValueAsync(writer, "OrderTotal", order.OrderTotal.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "TaxAmount", order.TaxAmount.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "ShippingAmount", order.ShippingAmount.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "AmountPaid", order.AmountPaid.ToString(CultureInfo.InvariantCulture));

        if (order.PaymentDateUtc.HasValue)
        {
            await WriteElementValueAsync(writer, "PaymentDate", order.PaymentDateUtc.Value.ToString(UsShipStationDateFormat, CultureInfo.InvariantCulture));
        }

        await WriteElementValueAsync(writer, "ShippingMethod", order.ShippingMethod);
        await WriteElementValueAsync(writer, "PaymentMethod", order.PaymentMethod);
        await WriteElementValueAsync(writer, "CustomerNotes", order.CustomerNotes);
        await WriteElementValueAsync(writer, "InternalNotes", order.InternalNotes);

        if (order.Gift)
        {
            await WriteElementValueAsync(writer, "Gift", "true");
            await WriteElementValueAsync(writer, "GiftMessage", order.GiftMessage);
        }

        // The counter only decides whether to open CustomFields. Each field is checked for null,
        // not for empty, so empty strings still produce elements.
        var customFieldCount = 0;
        if (order.PackageCode != null)
        {
            customFieldCount++;
        }

        if (order.CustomField1 != null)
        {
            customFieldCount++;
        }

        if (order.CustomField2 != null)
        {
            customFieldCount++;
        }

        if (order.CustomField3 != null)
        {
            customFieldCount++;
        }

        if (order.Source != null)
        {
            customFieldCount++;
        }

        if (customFieldCount > 0)
        {
            await writer.WriteStartElementAsync(null, "CustomFields", null);
            if (order.PackageCode != null)
            {
                await WriteElementValueAsync(writer, "packageCode", order.PackageCode);
            }

            if (order.CustomField1 != null)
            {
                await WriteElementValueAsync(writer, "CustomField1", order.CustomField1);
            }

            if (order.CustomField2 != null)
            {
                await WriteElementValueAsync(writer, "CustomField2", order.CustomField2);
            }

            if (order.CustomField3 != null)
            {
                await WriteElementValueAsync(writer, "CustomField3", order.CustomField3);
            }

            if (order.Source != null)
            {
                await WriteElementValueAsync(writer, "Source", order.Source);
            }

            await writer.WriteEndElementAsync();
        }

        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Gets the JSON-ready values of an address.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <returns>The address values.</returns>
    private static Dictionary<string, object> GetAddressDictionary(ShipStationAddressData address)
    {
        // Reads the address fields directly, so the address must not be null.
        return new Dictionary<string, object>
        {
            [""] = address.Name,
            [""] = address.Company,
            [""] = address.Address1,
            [""] = address.Address2,
            [""] = address.City,
            [""] = address.State,
            [""] = address.PostalCode,
            [""] = address.Country,
            [""] = address.Phone
        };
    }

    /// <summary>
    /// Gets the JSON-ready values of an order item.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <param name="weightUnits">The weight units.</param>
    /// <returns>The item values.</returns>
    private static Dictionary<string, object> GetOrderItemDictionary(ShipStationOrderItemData item, string weightUnits)
    {
        // Sku, name, quantity and unit price are always present; the other entries are added only
        // when they have a value.
        var result = new Dictionary<string, object>
        {
            [""] = item.Sku,
            [""] = item.Name,
            [""] = item.Quantity,
            [""] = item.UnitPrice
        };

        if (item.LineItemId > 0)
        {
            result[""] = item.LineItemId.ToString(CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrEmpty(item.ImageUrl))
        {
            result[""] = item.ImageUrl;
        }

        if (item.Weight > decimal.Zero)
        {
            result[""] = new Dictionary<string, object>
            {
                [""] = item.Weight,
                [""] = weightUnits
            };
        }

        if (!string.IsNullOrEmpty(item.Upc))
        {
            result[""] = item.Upc;
        }

        if (!string.IsNullOrEmpty(item.Location))
        {
            result[""] = item.Location;
        }

        if (item.Options.Any())
        {
            result[""] = item.Options.Select(option => new Dictionary<string, object>
            {
                [""] = option.Name,
                [""] = option.Value
            }).ToList();
        }

        if (item.Adjustment)
        {
            result[""] = true;
        }

        return result;
    }

    /// <summary>
    /// Gets the order as JSON.
    /// </summary>
    /// <param name="orderData">The order.</param>
    /// <param name="storeId">The store ID.</param>
    /// <returns>The JSON.</returns>
    private static string GetOrderJson(ShipStationOrderData orderData, int? storeId)
    {
        // Unlike the XML writer's Union, Concat keeps every item and adjustment, including
        // repeats.
        var items = orderData.Items.Select(item => GetOrderItemDictionary(item, orderData.WeightUnits))
            .Concat(orderData.Adjustments.Select(item => GetOrderItemDictionary(item, orderData.WeightUnits)))
            .ToList();

        var result = new Dictionary<string, object>
        {
            [""] = orderData.OrderNumber,
            [""] = orderData.OrderId.ToString(CultureInfo.InvariantCulture),
            [""] = orderData.OrderDateUtc.ToString("", CultureInfo.InvariantCulture),
            [""] = orderData.ApiOrderStatus,
            [""] = orderData.CustomerEmail,
            [""] = GetAddressDictionary(orderData.BillTo),
            [""] = GetAddressDictionary(orderData.ShipTo),
            [""] = items,
            [""] = orderData.TaxAmount,
            [""] = orderData.ShippingAmount,
            [""] = orderData.AmountPaid
        };

        if (orderData.PaymentDateUtc.HasValue)
        {
            result[""] = orderData.PaymentDateUtc.Value.ToString("", CultureInfo.InvariantCulture);
        }

        // Optional strings are included only when non-empty, whereas the XML writer includes them
        // whenever they are non-null.
        if (!string.IsNullOrEmpty(orderData.ShippingMethod))
        {
            result[""] = orderData.ShippingMethod;
        }

        if (!string.IsNullOrEmpty(orderData.PaymentMethod))
        {
            result[""] = orderData.PaymentMethod;
        }

        if (!string.IsNullOrEmpty(orderData.CustomerNotes))
        {
            result[""] = orderData.CustomerNotes;
        }

        if (!string.IsNullOrEmpty(orderData.InternalNotes))
        {
            result[""] = orderData.InternalNotes;
        }

        if (orderData.Gift)
        {
            result[""] = true;
            if (!string.IsNullOrEmpty(orderData.GiftMessage))
            {
                result[""] = orderData.GiftMessage;
            }
        }

        var customFields = new Dictionary<string, object>();
        // The store id is added only when the caller passes one.
        if (storeId.HasValue)
        {
            customFields[""] = storeId.Value;
        }

        if (!string.IsNullOrEmpty(orderData.CustomField1))
        {
            customFields[""] = orderData.CustomField1;
        }

        if (!string.IsNullOrEmpty(orderData.CustomField2))
        {
            customFields[""] = orderData.CustomField2;
        }

        if (!string.IsNullOrEmpty(orderData.CustomField3))
        {
            customFields[""] = orderData.CustomField3;
        }

        if (!string.IsNullOrEmpty(orderData.Source))
        {
            customFields[""] = orderData.Source;
        }

        // Custom fields are nested only when at least one is set.
        if (customFields.Any())
        {
            result[""] = customFields;
        }

        // Produces indented output, and any null value, such as a missing email, is left out of
        // the JSON.
        return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
    }

    /// <summary>
    /// Normalizes a store host.
    /// </summary>
    /// <param name="host">The host.</param>
    /// <returns>The normalized host.</returns>
    private static string NormalizeStoreHost(string host)
    {
        // Null becomes empty, and the host is trimmed and lower-cased before comparison.
        host = (host ?? string.Empty).Trim().ToLowerInvariant();
        if (!host.StartsWith("", StringComparison.Ordinal))
        {
            return host;
        }

        return host.Substring(4);
    }

    /// <summary>
    /// Gets the normalized hosts of a store.
    /// </summary>
    /// <param name="store">The store.</param>
    /// <returns>The hosts.</returns>
    private static HashSet<string> GetStoreHosts(Store store)
    {
        // Hosts compare case-insensitively, and a null store gives an empty set.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (store == null)
        {
            return result;
        }

        // The host of the store URL counts only when the URL parses as an absolute URI.
        if (Uri.TryCreate(store.Url ?? string.Empty, UriKind.Absolute, out var storeUri))
        {
            result.Add(NormalizeStoreHost(storeUri.Host));
        }

        foreach (var host in (store.Hosts ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each comma-separated host entry loses any port, so "name:8080" keeps "name". Empty
            // results are removed below.
            result.Add(NormalizeStoreHost(host.Split(':')[0]));
        }

        result.Remove(string.Empty);
        return result;
    }

    #endregion

    /// <summary>
    /// Returns null when store values are off, the id is not positive, the store is not found or it
    /// has no hosts. Otherwise the first store from GetAllStoresAsync sharing any host wins, which
    /// may not be the given store. For example, if stores 1 and 3 both list host b and 3 is passed,
    /// 1 is returned when it comes first.
    /// </summary>
    private async Task<int?> GetNopStoreIdAsync(int nopStoreId, ShipStationConnectorSettings settings)
    {
        if (!settings.UseStoreValues)
        {
            return null;
        }

        var candidateHosts = new List<string>();
        if (nopStoreId > 0)
        {
            candidateHosts.AddRange(GetStoreHosts(await _storeService.GetStoreByIdAsync(nopStoreId)));
        }

        candidateHosts = candidateHosts.Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!candidateHosts.Any())
        {
            return null;
        }

        var allStores = await _storeService.GetAllStoresAsync();
        // The hosts of each store are recomputed for every store checked.
        var exactMatch = allStores.FirstOrDefault(store => GetStoreHosts(store).Intersect(candidateHosts, StringComparer.OrdinalIgnoreCase).Any());

        return exactMatch?.Id;
    }

    #region Methods

    public virtual async Task<string> GetShipStationSkuAsync(OrderItem orderItem, Product product)
    {
        if (orderItem == null)
        {
            // Null arguments throw before any lookup.
            throw new ArgumentNullException(nameof(orderItem));
        }

        if (product == null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        // The order is loaded including deleted rows, so its store id can still select settings. A
        // missing order falls back to the settings for store 0.
        var order = await _orderRepository.GetByIdAsync(orderItem.OrderId, null, true);
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order?.StoreId ?? 0);
        var combination = await FindProductAttributeCombinationAsync(orderItem, product);

        return GetOrderItemSku(orderItem, product, combination, settings.SkuSource);
    }

    public virtual async Task<IList<string>> GetShipStationSkuCandidatesAsync(OrderItem orderItem, Product product)
    {
        if (orderItem == null)
        {
            throw new ArgumentNullException(nameof(orderItem));
        }

        if (product == null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        var order = await _orderRepository.GetByIdAsync(orderItem.OrderId, null, true);
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order?.StoreId ?? 0);
        var combination = await FindProductAttributeCombinationAsync(orderItem, product);

        // The configured source comes first, then the fixed fallbacks. Each SKU is trimmed,
        // empties are dropped and repeats are removed ignoring case, so "ABC" and "abc" from two
        // sources count once.
        return new[]
            {
                settings.SkuSource,
                SkuSource.CombinationThenProduct,
                SkuSource.ProductSku,
                SkuSource.ManufacturerPartNumber,
                SkuSource.Gtin
            }.Select(skuSource => GetOrderItemSku(orderItem, product, combination, skuSource)?.Trim()).Where(sku => !string.IsNullOrEmpty(sku))
            .Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Gets export-ready orders in XML format.
    /// </summary>
    /// <param name="storeId">The chosen store ID.</param>
    /// <param name="startDateUtc">The start date.</param>
    /// <param name="endDateUtc">The end date.</param>
    /// <param name="pageIndex">The zero-based page index.</param>
    /// <param name="pageSize">The page size.</param>
    /// <returns>The XML.</returns>
    public virtual async Task<string> GetXmlOrdersAsync(int storeId, DateTime? startDateUtc, DateTime? endDateUtc, int pageIndex, int pageSize)
    {
        // A page size of 0 or less becomes 200.
        if (pageSize <= 0)
        {
            pageSize = 200;
        }

        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeId);

        var orders = await GetOrdersAsync(storeId, startDateUtc, endDateUtc, settings, pageIndex, pageSize);

        // Passing true lets amounts use the order currency when the settings enable it. The total
        // page count of the paged orders goes to the XML renderer.
        var orderData = await ConvertOrders(orders, settings, true);

        return await GetXmlOrdersDataAsync(orderData, orders.TotalPages);
    }

    #endregion
}
