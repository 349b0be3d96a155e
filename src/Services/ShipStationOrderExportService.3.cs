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

    private async Task<IList<ShipStationOrderItemOption>> GetOrderItemOptionsAsync(Product product, OrderItem orderItem, Customer customer, Store store)
    {
        var productAttributes = await GetProductAttributesAsync(orderItem.AttributesXml, customer?.Id, store.Id);
        var focusedOptions = productAttributes.Where(attr => attr.Exportable);

        var result = new List<ShipStationOrderItemOption>();

        foreach (var customOption in focusedOptions)
        {
            if (customOption.Exportable)
            {
                var option = new ShipStationOrderItemOption
                {
                    Name = customOption.Name,
                    Value = customOption.Value
                };

                result.Add(option);
            }
        }

        return result;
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
        var defaultSku = GetPreferredValue(new[] { combination?.Sku, product.Sku, product.Id.ToString(CultureInfo.InvariantCulture) });

        return skuSource switch
        {
            SkuSource.ProductSku => GetPreferredValue(new[] { product.Sku, product.Id.ToString(CultureInfo.InvariantCulture) }),
            SkuSource.ManufacturerPartNumber => GetPreferredValue(new[] { combination?.ManufacturerPartNumber, product.ManufacturerPartNumber, defaultSku }),
            SkuSource.Gtin => GetPreferredValue(new[] { combination?.Gtin, product.Gtin, defaultSku }),
            SkuSource.OrderItemId => orderItem.Id.ToString(CultureInfo.InvariantCulture),
            _ => defaultSku
        };
    }

    private async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(OrderItem orderItem, Product product)
    {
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
    private static IEnumerable<string> GetNotValidatedOrderNotes(IEnumerable<OrderNote> orderNotes)
    {
        return orderNotes.Select(note => note.Note ?? string.Empty).Where(note => !sh.IsMatch(note));
    }

    private async Task<string> GetCustomFieldValueAsync(CustomFieldSource source, Order order, Customer customer, Store store, OrderExportContext context, string paymentMethodName)
    {
        return source switch
        {
            CustomFieldSource.NumericalAffiliateId => customer == null ? string.Empty : customer.AffiliateId.ToString(),
            CustomFieldSource.AffiliateName => await GetAffiliateNameByCustomerAsync(customer),
            CustomFieldSource.AffiliateLink => customer == null ? string.Empty : _webHelper.GetStoreLocation(store.SslEnabled) + "AffiliateLink/ApplyAffiliate?CustomerId=" + customer.Id,
            CustomFieldSource.DisplayName => customer == null ? string.Empty : (await _customerService.GetCustomerFullNameAsync(customer)),
            CustomFieldSource.PaymentMethodName => paymentMethodName ?? string.Empty,
            CustomFieldSource.GoogleOrderNumber => context == null ? string.Empty : context.GoogleOrderNumber.ToString(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Gets all export-ready order items.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="context">The context.</param>
    /// <param name="currencyRate">The currency rate.</param>
    /// <returns>The export-ready order items.</returns>
    private async Task<IList<ShipStationOrderItemData>> GetOrderItemsAsync(Order order, OrderExportContext context, decimal currencyRate)
    {
        var result = new List<ShipStationOrderItemData>();

        if (context?.OrderItemsPrinted == true)
        {
            return result;
        }

        var orderItems = context == null ? await _orderService.GetOrderItemsAsync(order.Id) : (await context.Items.WhereAwait(async item => (await _orderService.GetOrderByIdAsync(item.OrderId)).StoreId == order.StoreId).ToListAsync());

        foreach (var item in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId) ?? new Product();

            var productOption = await (await _productAttributeParser.ParseProductAttributeValuesAsync(item.AttributesXml)).SelectAwait(
                async attributeValue =>
                {
                    if (attributeValue == null)
                    {
                        return string.Empty;
                    }

                    var productAttribute = await _productAttributeService.GetProductAttributeByIdAsync(attributeValue.ProductAttributeMappingId);
                    return $"{productAttribute?.Name}: {attributeValue.Name}";
                }).Select(o => o).ToArrayAsync();

            var resultItem = new ShipStationOrderItemData
            {
                OrderItemId = item.Id,

                Adjustment = false,

                Sku = GetPreferredValue(new[] { product.Sku, product.Id.ToString(CultureInfo.InvariantCulture) }),
                Name = GetPreferredValue(new[] { product.Name, await _localizationService.GetLocalizedAsync(product, p => p.Name), productOption.Any() ? string.Join("; ", productOption) : string.Empty }) ?? string.Empty,
                Quantity = item.Quantity,

                UnitPrice = item.PriceInclTax / item.Quantity * currencyRate,

                Options = await GetOrderItemOptionsAsync(product, item, await _customerService.GetCustomerByIdAsync(order.CustomerId), await _storeService.GetStoreByIdAsync(order.StoreId))
            };

            if (resultItem.UnitPrice <= (decimal)0.0 && item.PriceInclTax > decimal.Zero)
            {
                resultItem.UnitPrice = item.PriceInclTax;
            }

            var picture = await _productService.GetProductPicturesByProductIdAsync(product.Id);
            if (picture.Any())
            {
                var pictureService = EngineContext.Current.Resolve<IPictureService>();
                resultItem.ImageUrl = (await pictureService.GetPictureUrlAsync(picture.First().PictureId)).Url;
            }

            result.Add(resultItem);
        }

        return result;
    }

    private async Task<IList<ShipStationOrderData>> GetOrderDatasAsync(IList<Order> orders, ShipStationConnectorSettings settings, bool allowOrderCurrency = true)
    {
        var result = new List<ShipStationOrderData>();

        foreach (var order in orders.Where(x => x.OrderStatus != OrderStatus.Cancelled))
        {
            var currency = (allowOrderCurrency ? await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) : null) ?? await _workContext.GetWorkingCurrencyAsync();
            var currencyRate = _orderExportService.GetCurrencyRate(currency.Rate);

            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);
            var measureSettings = await te.LoadSettingAsync<MeasureSettings>();
            var context = new OrderExportContext();

            if (_orderExportService.IsAmazonOrder(order.Id))
            {
                continue;
            }

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

            var orderData = new ShipStationOrderData
            {
                OrderId = order.Id,
                OrderNumber = order.CustomOrderNumber,
                OrderDateUtc = order.CreatedOnUtc,
                OrderStatus = order.OrderStatus,

                ApiOrderStatus = _orderExportService.GetOrderStatus(order.OrderStatus),

                CustomerEmail = billingAddress.Email,

                BillTo = new ShipStationAddressData
                {
                    Name = CommonHelper.EnsureNotNull(billingAddress.FirstName + " " + billingAddress.LastName),
                    Phone = CommonHelper.EnsureNotNull(billingAddress.PhoneNumber),
                    Company = CommonHelper.EnsureNotNull(billingAddress.Company),
                    Address1 = CommonHelper.EnsureNotNull(billingAddress.Address1),
                    Address2 = CommonHelper.EnsureNotNull(billingAddress.Address2),
                    City = CommonHelper.EnsureNotNull(billingAddress.City),
                    State = CommonHelper.EnsureNotNull(billingAddress.StateProvinceId.HasValue ? (await _stateProvinceService.GetStateProvinceByIdAsync(billingAddress.StateProvinceId.Value))?.Abbreviation : string.Empty),
                    PostalCode = CommonHelper.EnsureNotNull(billingAddress.ZipPostalCode),
                    Country = CommonHelper.EnsureNotNull(billingAddress.CountryId.HasValue ? (await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value))?.TwoLetterIsoCode : string.Empty)
                },

                OrderTotal = string.Empty,
                TaxAmount = string.Empty,
                ShippingAmount = string.Empty,
                AmountPaid = string.Empty,

                InternalNotes = GetCombinedOrderNotes(GetNotValidatedOrderNotes(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)))
            };

            var items = await GetOrderItemsAsync(order, context, currencyRate);

            var shippingAddress = order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;
            if (shippingAddress != null)
            {
                orderData.ShipTo = new ShipStationAddressData
                {
                    Name = shippingAddress.FirstName + " " + shippingAddress.LastName,
                    Phone = shippingAddress.PhoneNumber,
                    Company = shippingAddress.Company,
                    Address1 = shippingAddress.Address1,
                    Address2 = shippingAddress.Address2,
                    City = shippingAddress.City,
                    State = shippingAddress.StateProvinceId.HasValue ? (await _stateProvinceService.GetStateProvinceByIdAsync(shippingAddress.StateProvinceId.Value))?.Abbreviation : string.Empty,
                    PostalCode = shippingAddress.ZipPostalCode,
                    Country = shippingAddress.CountryId.HasValue ? (await _countryService.GetCountryByIdAsync(shippingAddress.CountryId.Value))?.TwoLetterIsoCode : string.Empty
                };

                orderData.ShipDateUtc = shippingAddress.CreatedOnUtc;
                orderData.ShippingMethod = order.ShippingMethod;
                orderData.TrackingNumber = string.Empty;
                orderData.WeightUnits = (await _measureService.GetMeasureWeightByIdAsync(measureSettings.BaseWeightId))?.Name;
            }
            else
            {
                var firstItem = (await _orderService.GetOrderItemsAsync(order.Id)).FirstOrDefault();
                if (firstItem != null)
                {
                    var product = await _productService.GetProductByIdAsync(firstItem.ProductId);
                    if (product != null && product.IsDownload)
                    {
                        orderData.TrackingNumber = await _localizationService.GetResourceAsync("AdminDownload");
                    }
                }
            }

            orderData.Items = items.Where(i => !i.Adjustment).ToList();
            orderData.Adjustments = items.Where(i => i.Adjustment).ToList();

            // Gift card.
            orderData.Gift = (await _giftCardService.GetGiftCardUsageHistoryAsync(order)).Count > 0;

            context.OrderItemsPrinted = true;
            var discount = _orderExportService.CalculateDiscount(orderData.OrderTotal, orderData.TaxAmount, orderData.ShippingAmount, orderData.AmountPaid, out var updatedFields);
            if (discount > decimal.Zero)
            {
                orderData.Adjustments.Add(new ShipStationOrderItemData
                {
                    OrderItemId = order.Id,

                    Adjustment = true,

                    Sku = settings.DiscountSku,
                    Name = settings.DiscountNodeName,
                    Quantity = 1,

                    UnitPrice = discount * -1
                });
            }

            orderData.OrderTotal = _orderExportService.FormatPrice(CommonHelper.EnsureNotNull(orderData.OrderTotal));
            orderData.TaxAmount = _orderExportService.FormatPrice(CommonHelper.EnsureNotNull(orderData.TaxAmount));
            orderData.ShippingAmount = _orderExportService.FormatPrice(CommonHelper.EnsureNotNull(orderData.ShippingAmount));
            orderData.AmountPaid = _orderExportService.FormatPrice(CommonHelper.EnsureNotNull(orderData.AmountPaid));

            orderData.CustomerNotes = string.IsNullOrEmpty(order.CustomerOrderComment) ? null : order.CustomerOrderComment.Replace(Environment.NewLine, " ").Trim();
            orderData.Source = settings.Source;

            foreach (var entry in settings.CustomFieldSources)
            {
                switch (entry.Key)
                {
                    case 1: orderData.CustomField1 = await GetCustomFieldValueAsync((CustomFieldSource)Convert.ToInt32(entry.Value), order, customer, store, context, orderData.PaymentMethod); break;
                    case 2: orderData.CustomField2 = await GetCustomFieldValueAsync((CustomFieldSource)Convert.ToInt32(entry.Value), order, customer, store, context, orderData.PaymentMethod); break;
                    case 3: orderData.CustomField3 = await GetCustomFieldValueAsync((CustomFieldSource)Convert.ToInt32(entry.Value), order, customer, store, context, orderData.PaymentMethod); break;
                }
            }

            result.Add(orderData);
        }

        return result;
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
        return writer.WriteElementStringAsync(null, name, null, EnsureElementValue(value));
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
        await writer.WriteStartElementAsync(null, isBillingAddress ? "BillTo" : "ShipTo", null);

        if (address != null)
        {
            foreach (var property in address.GetType().GetProperties())
            {
                await WriteElementValueAsync(writer, property.Name, GetPropertyValue(address, property) as string);
            }
        }

        await writer.WriteEndElementAsync();
    }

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

        if (item.LineItemId > 0)
        {
            await WriteElementValueAsync(writer, "LineItemID", item.LineItemId.ToString(CultureInfo.InvariantCulture));
        }

        await WriteElementValueAsync(writer, "ImageUrl", item.ImageUrl);
        await WriteElementValueAsync(writer, "Quantity", item.Quantity.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "UnitPrice", item.UnitPrice.ToString(CultureInfo.InvariantCulture));

        if (item.Weight > decimal.Zero)
        {
            await writer.WriteStartElementAsync(null, "Weight", null);

            await WriteElementValueAsync(writer, "Value", item.Weight.ToString(CultureInfo.InvariantCulture));
            await WriteElementValueAsync(writer, "Units", weightUnits);

            await writer.WriteEndElementAsync();
        }

        await WriteElementValueAsync(writer, "UPC", item.Upc);
        await WriteElementValueAsync(writer, "Location", item.Location);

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

        await WriteElementValueAsync(writer, "OrderID", order.OrderId.ToString(CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "OrderNumber", order.OrderNumber);
        await WriteElementValueAsync(writer, "OrderDate", order.OrderDateUtc.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture));
        await WriteElementValueAsync(writer, "OrderStatus", order.ApiOrderStatus);

        await WriteElementValueAsync(writer, "CustomerEmail", order.CustomerEmail);

        await WriteElementValueAsync(writer, true, order.BillTo);
        await WriteElementValueAsync(writer, false, order.ShipTo);

        await writer.WriteStartElementAsync(null, "Items", null);

        foreach (var item in order.Items.Union(order.Adjustments))
        {
            await WriteElementValueAsync(writer, item, order.WeightUnits);
        }

        await writer.WriteEndElementAsync();

        await WriteElementValueAsync(writer, "OrderTotal", order.OrderTotal);
        await WriteElementValueAsync(writer, "TaxAmount", order.TaxAmount);
        await WriteElementValueAsync(writer, "ShippingAmount", order.ShippingAmount);
        await WriteElementValueAsync(writer, "AmountPaid", order.AmountPaid);

        if (order.PaymentDateUtc.HasValue)
        {
            await WriteElementValueAsync(writer, "PaymentDate", order.PaymentDateUtc.Value.ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture));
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

        if (customFields.Any())
        {
            result[""] = customFields;
        }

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
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (store == null)
        {
            return result;
        }

        if (Uri.TryCreate(store.Url ?? string.Empty, UriKind.Absolute, out var storeUri))
        {
            result.Add(NormalizeStoreHost(storeUri.Host));
        }

        foreach (var host in (store.Hosts ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            result.Add(NormalizeStoreHost(host.Split(':')[0]));
        }

        result.Remove(string.Empty);
        return result;
    }

    #endregion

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
        var exactMatch = allStores.FirstOrDefault(store => GetStoreHosts(store).Intersect(candidateHosts, StringComparer.OrdinalIgnoreCase).Any());

        return exactMatch?.Id;
    }

    #region Methods

    public virtual async Task<string> GetShipStationSkuAsync(OrderItem orderItem, Product product)
    {
        if (orderItem == null)
        {
            throw new ArgumentNullException(nameof(orderItem));
        }

        if (product == null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        var order = await sk.GetByIdAsync(orderItem.OrderId, null, true);
        var settings = await te.LoadSettingAsync<ShipStationConnectorSettings>(order?.StoreId ?? 0);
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

        var order = await sk.GetByIdAsync(orderItem.OrderId, null, true);
        var settings = await te.LoadSettingAsync<ShipStationConnectorSettings>(order?.StoreId ?? 0);
        var combination = await FindProductAttributeCombinationAsync(orderItem, product);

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
        if (pageSize <= 0)
        {
            pageSize = 200;
        }

        var settings = await te.LoadSettingAsync<ShipStationConnectorSettings>(storeId);

        var orders = await GetOrdersAsync(storeId, settings, startDateUtc, endDateUtc, pageIndex, pageSize);

        var orderData = await GetOrderDatasAsync(orders, settings, true);

        return await GetXmlOrdersDataAsync(orderData, orders.TotalPages);
    }

    #endregion
}
