/*
 * Wraps the nopCommerce services the plugin needs for permissions, warehouses, attribute
 * formatting and parsing, locking and the static cache. Most methods pass straight through to one
 * service. GetCheckoutAttributeSelectionsAsync combines several parser calls to turn checkout
 * attribute XML into a flat list of selections. The startup registers it as a scoped service, so
 * each scope gets its own instance.
 */
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CheckoutAttribute = Nop.Core.Domain.Orders.CheckoutAttribute;
using CheckoutAttributeValue = Nop.Core.Domain.Orders.CheckoutAttributeValue;

namespace MelveVo.Plugin.Shipping.ShipStation.Infrastructure
{
    /// <summary>
    /// An adapter for easier interaction with nopCommerce code that changes between versions.
    /// </summary>
    public class NopVersionAdapter
    {
        /// <summary>
        /// All of these are injected in the constructor and stay the same for the life of the
        /// adapter.
        /// </summary>
        private readonly Nop.Services.Orders.ICheckoutAttributeFormatter _checkoutAttributeFormatter;
        private readonly Nop.Services.Orders.ICheckoutAttributeParser _checkoutAttributeParser;
        private readonly Nop.Services.Orders.ICheckoutAttributeService _checkoutAttributeService;
        private readonly Nop.Core.Caching.ILocker _locker;
        private readonly Nop.Services.Security.IPermissionService _permissionService;
        private readonly Nop.Services.Catalog.IProductAttributeFormatter _productAttributeFormatter;
        private readonly Nop.Core.Caching.IStaticCacheManager _staticCacheManager;
        private readonly Nop.Services.Shipping.IShippingService _shippingService;

        public NopVersionAdapter(
            Nop.Services.Orders.ICheckoutAttributeFormatter checkoutAttributeFormatter,
            Nop.Services.Orders.ICheckoutAttributeParser checkoutAttributeParser,
            Nop.Services.Orders.ICheckoutAttributeService checkoutAttributeService,
            Nop.Core.Caching.ILocker locker,
            Nop.Services.Security.IPermissionService permissionService,
            Nop.Services.Catalog.IProductAttributeFormatter productAttributeFormatter,
            Nop.Core.Caching.IStaticCacheManager staticCacheManager,
            Nop.Services.Shipping.IShippingService shippingService)
        {
            _checkoutAttributeFormatter = checkoutAttributeFormatter;
            _checkoutAttributeParser = checkoutAttributeParser;
            _checkoutAttributeService = checkoutAttributeService;
            _locker = locker;
            _permissionService = permissionService;
            _productAttributeFormatter = productAttributeFormatter;
            _staticCacheManager = staticCacheManager;
            _shippingService = shippingService;
        }

        /// <summary>
        /// Authorizes the permission.
        /// </summary>
        /// <param name="permission">The permission.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public virtual async Task<bool> AuthorizeAsync(ShipStationPermission permission)
        {
            // Both order permissions map to the ManageOrders record, so viewing orders requires
            // manage rights. Every other value maps to ManageShippingSettings.
            PermissionRecord permissionRecord = permission switch
            {
                ShipStationPermission.ManageOrders => StandardPermissionProvider.ManageOrders,
                ShipStationPermission.ViewOrders => StandardPermissionProvider.ManageOrders,
                _ => StandardPermissionProvider.ManageShippingSettings
            };

            return await _permissionService.AuthorizeAsync(permissionRecord);
        }

        /// <summary>
        /// Gets the warehouses.
        /// </summary>
        /// <returns>Task&lt;IList&lt;Warehouse&gt;&gt;.</returns>
        public virtual async Task<IList<Nop.Core.Domain.Shipping.Warehouse>> GetAllWarehousesAsync()
        {
            return await _shippingService.GetAllWarehousesAsync();
        }

        /// <summary>
        /// Formats the product attributes.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="attributesXml">The attributes XML.</param>
        /// <param name="customer">The customer.</param>
        /// <param name="store">The store.</param>
        /// <param name="separator">The separator.</param>
        /// <returns>Task&lt;System.String&gt;.</returns>
        public virtual async Task<string> FormatProductAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator)
        {
            // The boolean arguments are fixed formatting options, so every product gets the same
            // rendering rules and only the separator is chosen by the caller.
            return await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store, separator, false, false, true, true, false);
        }

        public virtual async Task<string> FormatCheckoutAttributesAsync(string attributesXml, Customer customer, string separator)
        {
            // Null or empty XML returns "" without calling the formatter.
            if (string.IsNullOrEmpty(attributesXml))
            {
                return string.Empty;
            }

            return await _checkoutAttributeFormatter.FormatAttributesAsync(attributesXml, customer, separator, false, false, false);
        }

        /// <summary>
        /// Gets checkout attribute selections from the attributes xml.
        /// </summary>
        /// <param name="attributesXml">The attributes XML.</param>
        /// <returns>Task&lt;IList&lt;CheckoutAttributeSelection&gt;&gt;.</returns>
        public virtual async Task<IList<CheckoutAttributeSelection>> GetCheckoutAttributeSelectionsAsync(string attributesXml)
        {
            // Builds the result by matching each parsed attribute to its predefined values. Where
            // an attribute has no such values and takes free text, its entered text is read
            // instead. Result order follows the order of the parsed attributes.
            var result = new List<CheckoutAttributeSelection>();
            if (string.IsNullOrEmpty(attributesXml))
            {
                return result;
            }

            // Gives the attribute definitions found in the XML. Their values are collected
            // separately below.
            var attributes = await _checkoutAttributeParser.ParseCheckoutAttributesAsync(attributesXml);
            // Maps attribute id to its predefined values, so the loop over attributes can look
            // them up.
            var values = new Dictionary<int, List<CheckoutAttributeValue>>();
			await foreach (var (parsedAttribute, parsedAttributeValues) in _checkoutAttributeParser.ParseCheckoutAttributeValues(attributesXml))
            {
                var attributeValues = new List<CheckoutAttributeValue>();
                // The inner async sequence is read fully into a list before the outer enumeration
                // moves on.
                await foreach (var attributeValue in parsedAttributeValues) attributeValues.Add(attributeValue);

                // Assigns through the indexer, so if an id repeats, the later set of values
                // replaces the earlier one instead of throwing.
                values[parsedAttribute.Id] = attributeValues;
            }

            foreach (var attribute in attributes)
            {
                // An attribute with no entry in the map is treated as having no values.
                var attributeValues = values.TryGetValue(attribute.Id, out var parsedValues) ? parsedValues : new List<CheckoutAttributeValue>();

                if (attributeValues.Any())
                {
                    // Adds one selection per value. For example, an attribute "Gift wrap" with
                    // value "Yes" at 2.00 gives one selection with Value "Yes" and PriceAdjustment
                    // 2.00.
                    result.AddRange(attributeValues.Select(value => new CheckoutAttributeSelection
                    {
                        AttributeId = attribute.Id,
                        AttributeName = attribute.Name,
                        Value = value.Name,
                        PriceAdjustment = value.PriceAdjustment
                    }));
                }
                else
                {
                    // Only these three control types are read as free text. Other controls with no
                    // values add nothing.
                    var isTextAttribute = attribute.AttributeControlType switch
                    {
                        AttributeControlType.TextBox => true,
                        AttributeControlType.MultilineTextbox => true,
                        AttributeControlType.Datepicker => true, 
                        _ => false
                    };

                    if (isTextAttribute)
                    {
                        var textValues = _checkoutAttributeParser.ParseValues(attributesXml, attribute.Id);
                        // Blank or whitespace-only entries are dropped and the rest are trimmed.
                        // For example, "  hello " becomes "hello", with PriceAdjustment left at 0.
                        result.AddRange(textValues
                            .Where(text => !string.IsNullOrWhiteSpace(text))
                            .Select(text => new CheckoutAttributeSelection
                            {
                                AttributeId = attribute.Id,
                                AttributeName = attribute.Name,
                                Value = text.Trim()
                            }));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets all checkout attributes.
        /// </summary>
        /// <returns>Task&lt;IList&lt;(System.Int32 Id, System.String Name)&gt;&gt;.</returns>
        public virtual async Task<IList<(int Id, string Name)>> GetAllCheckoutAttributesAsync()
        {
            // Keeps only id and name of each attribute, as a list of tuples.
            return (await _checkoutAttributeService.GetAllCheckoutAttributesAsync())
                .Select(attribute => 
                (attribute.Id, attribute.Name)).ToList();
        }

        public virtual async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            // Returns the locker's own result and runs the action under the resource name with the
            // given expiry.
            return await _locker.PerformActionWithLockAsync(resource, expirationTime, action);
        }

        public virtual async Task<T> GetCachedAsync<T>(CacheKey key)
        {
            // The fallback factory returns default(T), so a miss gives null for reference types
            // and 0 for numbers, never a computed value.
            return await _staticCacheManager.GetAsync(key, () => default(T));
        }

        public virtual async Task SetCachedAsync<T>(CacheKey key, T value)
        {
            // Stores the value under the key. Callers fill in the key's template arguments first.
            await _staticCacheManager.SetAsync(key, value);
        }
    }
}
