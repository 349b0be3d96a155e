/*
 * Turns ship-notify XML into a ShipNotice and applies it to a store order. TryParseShipNotice
 * builds the ShipNotice that ProcessShipNoticeAsync consumes. Processing finds the order, checks
 * that it belongs to the calling store, and then runs under a per-order lock. Inside the lock it
 * reuses or creates a shipment, stamps carrier, service and cost on it, ships it, may rewrite the
 * shipping method, and stores a SHA-256 hash of the envelope on the order. That stored hash,
 * together with matching existing shipments by tracking number, lets a redelivered message be
 * recognised. Most problems end as a ShipNotifyResult value plus an order note or log entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    /// <summary>
    /// Implements ShipStation ship-notify event notifications in NopCommerce.
    /// </summary>
    public class ShipStationShipNotifyService : IShipStationShipNotifyService
    {
        /// <summary>
        /// Name of the Shipment generic attribute holding the ShipStation carrier.
        /// </summary>
        public const string ShipmentCarrierAttribute = "MelveVo.ShipStation.Carrier";

        /// <summary>
        /// Name of the Shipment generic attribute holding the ShipStation service level.
        /// </summary>
        public const string ShipmentServiceAttribute = "MelveVo.ShipStation.Service";

        /// <summary>
        /// Name of the Shipment generic attribute holding the ShipStation shipping charge.
        /// </summary>
        public const string ShipmentShippingCostAttribute = "MelveVo.ShipStation.ShippingCost";

        /// <summary>
        /// Name of the Shipment generic attribute holding whether the customer was emailed a
        /// shipping confirmation.
        /// </summary>
        public const string ShipmentNotifyCustomerAttribute = "MelveVo.ShipStation.NotifyCustomer";

        /// <summary>
        /// Name of the Order generic attribute holding the SHA-256 hash of the last applied
        /// ShipNotice envelope.
        /// </summary>
        public const string OrderLastShipNoticeHashAttribute = "MelveVo.ShipStation.ShipNotice.LastHash";

        /// <summary>
        /// Lifetime of the per-order processing lock, turned into a TimeSpan when
        /// ProcessShipNoticeAsync requests the lock.
        /// </summary>
        private const int ProcessingLockExpirationSeconds = 60;

        /// <summary>
        /// TryParseExact tries these in turn. Values ending in Z may carry 7, 6, 3 or no fraction
        /// digits. Values without Z must carry 7 or 6 fraction digits, so a value with 3 digits and
        /// no Z parses to null.
        /// </summary>
        private static readonly string[] ShipNoticeDateFormats =
        {
            "yyyy-MM-ddTHH:mm:ss.fffffffZ",
            "yyyy-MM-ddTHH:mm:ss.ffffffZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffffff",
            "yyyy-MM-ddTHH:mm:ss.ffffff"
        };

        private readonly IGenericAttributeService _genericAttributeService;
        /// <summary>
        /// Used only to take the per-order lock in ProcessShipNoticeAsync.
        /// </summary>
        private readonly NopVersionAdapter _nopVersionAdapter;
        private readonly ILogger _logger;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly ISettingService _settingService;
        private readonly IShipmentService _shipmentService;
        private readonly IShipStationOrderExportService _shipStationOrderExportService;
        /// <summary>
        /// Read only by LogDebugAsync, which tolerates it being null. Errors and warnings go to
        /// _logger instead.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        public ShipStationShipNotifyService(IGenericAttributeService genericAttributeService,
            NopVersionAdapter nopVersionAdapter,
            ILogger logger,
            IOrderProcessingService orderProcessingService,
            IOrderService orderService,
            IProductService productService,
            ISettingService settingService,
            IShipmentService shipmentService,
            IShipStationOrderExportService shipStationOrderExportService,
            ZENDATRALogger zendatraLogger)
        {
            _genericAttributeService = genericAttributeService;
            _nopVersionAdapter = nopVersionAdapter;
            _logger = logger;
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _productService = productService;
            _settingService = settingService;
            _shipmentService = shipmentService;
            _shipStationOrderExportService = shipStationOrderExportService;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Debug logger.
        /// </summary>
        private async Task LogDebugAsync(ShipStationConnectorSettings settings, string message)
        {
            // Debug text is written only when the store's showDebugInfo setting is on. Nothing
            // here throws when the debug logger is absent.
            if (settings.showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        #region Parsing

        /// <inheritdoc />
        public virtual bool TryParseShipNotice(string xml, out ShipNotice shipNotice)
        {
            // shipNotice is null on every false return, so callers must check the return value
            // before using it.
            shipNotice = null;
            if (string.IsNullOrWhiteSpace(xml))
                return false;

            // With DTDs prohibited, a document containing a DOCTYPE throws XmlException and ends
            // up as a false return.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                IgnoreWhitespace = true
            };

            XElement root;
            try
            {
                using var stringReader = new StringReader(xml);
                using var reader = XmlReader.Create(stringReader, settings);
                root = XElement.Load(reader);
            }
            catch (XmlException)
            {
                // Malformed XML is reported through the return value instead of being thrown to
                // the caller.
                return false;
            }

            // The root name is matched case-insensitively and without its namespace. The child
            // lookups below use plain names, so those matches are case-sensitive.
            if (!root.Name.LocalName.Equals("ShipNotice", StringComparison.OrdinalIgnoreCase))
                return false;

            // Missing elements become empty strings. Unparseable flags, dates and costs become
            // null. HasItemDetail tells an absent ItemDetail apart from an empty one, and
            // CreateShipmentAsync treats those two cases differently.
            shipNotice = new ShipNotice
            {
                OrderId = GetElementValue(root, "OrderID"),
                OrderNumber = GetElementValue(root, "OrderNumber"),
                Carrier = GetElementValue(root, "Carrier"),
                Service = GetElementValue(root, "Service"),
                TrackingNumber = GetElementValue(root, "TrackingNumber"),
                NotifyCustomer = ParseBoolean(GetElementValue(root, "NotifyCustomer")),
                ShipDateUtc = ParseUtcDate(GetElementValue(root, "ShipDate")),
                LabelCreateDateUtc = ParseUtcDate(GetElementValue(root, "LabelCreateDate")),
                ShippingCost = ParseDecimal(GetElementValue(root, "ShippingCost")),
                HasItemDetail = root.Element("ItemDetail") != null
            };

            foreach (var item in root.Element("ItemDetail")?.Elements("ItemDetailItem") ?? Enumerable.Empty<XElement>())
            {
                // A missing or non-numeric Quantity becomes 0, and CreateShipmentAsync then skips
                // that item with a note.
                shipNotice.Items.Add(new ShipNoticeItem
                {
                    LineItemId = GetElementValue(item, "LineItemID"),
                    Sku = GetElementValue(item, "SKU"),
                    Name = GetElementValue(item, "Name"),
                    Quantity = ParseInt(GetElementValue(item, "Quantity"))
                });
            }

            return true;
        }

        private static string GetElementValue(XElement parent, string name)
        {
            // Never returns null: a missing element or empty content gives an empty string, and
            // values are trimmed.
            return parent.Element(name)?.Value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case. "1" and "0" are also accepted.
        /// Anything else, including an empty string, gives null, which ShouldNotifyCustomer's
        /// FollowShipStation mode treats as true.
        /// </summary>
        private static bool? ParseBoolean(string value)
        {
            if (bool.TryParse(value, out var parsed))
                return parsed;
            if (value == "1")
                return true;
            if (value == "0")
                return false;
            return null;
        }

        private static DateTime? ParseUtcDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // AssumeUniversal reads a value without Z as UTC, and AdjustToUniversal keeps the
            // result in UTC, so every parsed value has Kind Utc.
            if (!DateTime.TryParseExact(value.Trim(), ShipNoticeDateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utcTime))
            {
                return null;
            }

            return utcTime;
        }

        private static decimal? ParseDecimal(string value)
        {
            // NumberStyles.Number with the invariant culture accepts a sign and group separators,
            // so "1,234.50" gives 1234.50. Empty or non-numeric text gives null.
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return null;
        }

        private static int ParseInt(string value)
        {
            // Empty, non-numeric and out-of-range text all give 0 rather than an error.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        #endregion

        #region Processing

        /// <inheritdoc />
        public virtual async Task<ShipNotifyResult> ProcessShipNoticeAsync(int storeId, ShipNotice shipNotice)
        {
            // A null notice throws, unlike the other failure cases, which return a result value.
            if (shipNotice == null)
                throw new ArgumentNullException(nameof(shipNotice));

            // Settings are loaded for the calling store, so debug logging, notification mode and
            // method overwrite follow that store's configuration.
            var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(storeId);
            
            await LogDebugAsync(settings, 
                $"StoreId: {storeId}, OrderId: {shipNotice.OrderId}, OrderNumber: {shipNotice.OrderNumber}, " +
                $"Carrier: {shipNotice.Carrier}, Service: {shipNotice.Service}, TrackingNumber: {shipNotice.TrackingNumber}, " +
                $"Items: {shipNotice.Items.Count}, HasItemDetail: {shipNotice.HasItemDetail}");

            var order = await GetOrderFromShipNoticeAsync(shipNotice);
            // An order from another store is treated exactly like a missing one, so a notice
            // accepted for one store cannot change another store's order.
            if (order != null && order.StoreId != storeId)
            {
                await _logger.WarningAsync($"ShipStation ship notify: order {order.Id} belongs to store {order.StoreId}, not the verified store {storeId}.");
                order = null;
            }
            
            // Deleted orders are also reported as OrderNotFound, and an error is logged with the
            // identifiers from the notice.
            if (order == null || order.Deleted)
            {
                var notFound = $"Order not found for ship-notify (OrderID: {shipNotice.OrderId}, OrderNumber: {shipNotice.OrderNumber}, Store: {storeId}), tracking {shipNotice.TrackingNumber}.";
                await LogDebugAsync(settings, $"Order error: {notFound}");
                await _logger.ErrorAsync(notFound);
                return ShipNotifyResult.OrderNotFound;
            }

            // Keeps Error if the locked action never assigns a result.
            var result = ShipNotifyResult.Error;

            // Serialize processing per order so a redelivered (or concurrent) message cannot
            // read a stale processed-hash flag and create a second shipment for the same order.
            if (!await _nopVersionAdapter.PerformActionWithLockAsync($"MelveVo.ShipStationShipNotify-{order.Id}",
                    TimeSpan.FromSeconds(ProcessingLockExpirationSeconds),
                    async () =>
                    {
                        // The order is reloaded inside the lock so ApplyShipNoticeAsync sees its
                        // current state. If the reload returns null, the instance found earlier is
                        // used.
                        var orderForUpdate = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
                        result = await ApplyShipNoticeAsync(orderForUpdate, shipNotice, settings);
                    }))
            {
                // A false return from the lock call is treated as a lock timeout. Nothing is
                // applied and Error is returned.
                await LogDebugAsync(settings, $"Error: ShipStation ship notify timed out waiting for the processing lock on order {order.Id}.");
                return ShipNotifyResult.Error;
            }

            return result;
        }

        /// <summary>
        /// Resolves the order in two steps. OrderID is tried first as a numeric id or GUID, then as
        /// a custom order number. OrderNumber is tried next, custom number first. For example, an
        /// empty OrderID with OrderNumber "1001" looks up custom number "1001" first and then id
        /// 1001.
        /// </summary>
        private async Task<Order> GetOrderFromShipNoticeAsync(ShipNotice shipNotice)
        {
            var orderId = shipNotice.OrderId?.Trim();
            if (!string.IsNullOrEmpty(orderId))
            {
                var order = await GetOrderByIdOrGuidAsync(orderId)
                    ?? await _orderService.GetOrderByCustomOrderNumberAsync(orderId);
                if (order != null)
                    return order;
            }

            var orderNumber = shipNotice.OrderNumber?.Trim();
            // OrderNumber is skipped when it equals OrderID after trimming, because the same
            // lookups have already failed. A null orderId never equals it.
            if (!string.IsNullOrEmpty(orderNumber) && !orderNumber.Equals(orderId, StringComparison.Ordinal))
            {
                var order = await _orderService.GetOrderByCustomOrderNumberAsync(orderNumber)
                    ?? await GetOrderByIdOrGuidAsync(orderNumber);
                if (order != null)
                    return order;
            }

            return null;
        }

        private async Task<Order> GetOrderByIdOrGuidAsync(string value)
        {
            // Only positive integers are looked up as ids. Zero or a negative number falls through
            // to the GUID parse, fails there and returns null.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericOrderId) && numericOrderId > 0)
                return await _orderService.GetOrderByIdAsync(numericOrderId);

            if (Guid.TryParse(value, out var orderGuid))
                return await _orderService.GetOrderByGuidAsync(orderGuid);

            return null;
        }

        private async Task AddOrderNoteAsync(Order order, string note)
        {
            // Notes are private to staff, hidden from the customer, and stamped with the current
            // UTC time.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                CreatedOnUtc = DateTime.UtcNow,
                DisplayToCustomer = false,
                Note = note
            });
        }

        /// <summary>
        /// Runs inside the per-order lock. It either skips a repeat envelope or reuses or creates a
        /// shipment, stamps it, ships it, updates the shipping method and records the hash. Any
        /// exception becomes Error.
        /// </summary>
        private async Task<ShipNotifyResult> ApplyShipNoticeAsync(Order order, ShipNotice shipNotice, ShipStationConnectorSettings settings)
        {
            try
            {
                var trackingNumber = shipNotice.TrackingNumber?.Trim() ?? string.Empty;
                var envelopeHash = ComputeShipNoticeHash(shipNotice);

                // Short-circuit a redelivery of the envelope that was already applied.
                var previousHash = await _genericAttributeService.GetAttributeAsync<string>(order, OrderLastShipNoticeHashAttribute);
                // An existing shipment is matched by trimmed, case-insensitive tracking number. An
                // empty tracking number never matches, so without tracking each new envelope
                // creates a new shipment.
                var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
                var existingShipment = string.IsNullOrEmpty(trackingNumber) ? null :
                    shipments.FirstOrDefault(s => trackingNumber.Equals(s.TrackingNumber?.Trim(), StringComparison.InvariantCultureIgnoreCase));

                // A repeat is skipped only when the hash equals the stored one and any matching
                // shipment is already shipped. A matching unshipped shipment is processed again so
                // it gets shipped. Only the last hash is kept, so an older envelope arriving after
                // a different one passes this check.
                if (!string.IsNullOrEmpty(previousHash)
                    && envelopeHash.Equals(previousHash, StringComparison.Ordinal)
                    && (existingShipment == null || existingShipment.ShippedDateUtc != null))
                {
                    await LogDebugAsync(settings, $"Shipment already applied for order {order.Id}, tracking {trackingNumber}.");
                    return ShipNotifyResult.AlreadyProcessed;
                }

                // Set only when this call inserted the shipment. It limits the pickup note to the
                // first time.
                var createdJustNow = false;
                var shipment = existingShipment;
                if (shipment == null)
                {
                    // A null result means nothing could be planned, and CreateShipmentAsync has
                    // already written the reason as an order note. No hash is saved, so the same
                    // envelope is evaluated in full again.
                    shipment = await CreateShipmentAsync(order, shipNotice, trackingNumber);
                    if (shipment == null)
                        return ShipNotifyResult.NothingShipped;

                    createdJustNow = true;
                }

                // Runs for reused shipments as well, so later envelopes can add carrier, service
                // or cost to an existing shipment.
                await StampShipmentAttributesAsync(shipment, shipNotice);

                var notifyCustomer = ShouldNotifyCustomer(settings, shipNotice);
                // The flag is saved on the shipment before ShipAsync is called with the same
                // value.
                await _genericAttributeService.SaveAttributeAsync(shipment, ShipmentNotifyCustomerAttribute, notifyCustomer);

                if (order.PickupInStore)
                {
                    // Pickup orders are not marked shipped; a freshly created pickup shipment only gets an order note.
                    if (createdJustNow)
                    {
                        await AddOrderNoteAsync(order,
                            $"ShipStation ship notify ({shipment.Id} {trackingNumber}) pickup in store set the order status Shipped.");
                    }
                }
                else if (shipment.ShippedDateUtc == null)
                {
                    await _orderProcessingService.ShipAsync(shipment, notifyCustomer);

                    // Use the ship date reported by ShipStation unless it lies more than a day in the future.
                    if (shipNotice.ShipDateUtc.HasValue && shipNotice.ShipDateUtc.Value <= DateTime.UtcNow.AddDays(1))
                    {
                        // The reported ship date replaces whatever date ShipAsync left. For a date
                        // two days ahead, the condition fails and the earlier value stays.
                        shipment.ShippedDateUtc = shipNotice.ShipDateUtc.Value;
                        await _shipmentService.UpdateShipmentAsync(shipment);
                    }
                }

                await OverwriteShippingMethodAsync(order, shipNotice, settings);

                // The hash is written only after every earlier step has succeeded. If something
                // throws first, no hash is stored and a redelivery is processed again.
                await _genericAttributeService.SaveAttributeAsync(order, OrderLastShipNoticeHashAttribute, envelopeHash);
                await LogDebugAsync(settings, $"Shipment {shipment.Id} applied for order {order.Id}, tracking {trackingNumber} (notify customer: {notifyCustomer}).");

                return ShipNotifyResult.Success;
            }
            catch (Exception ex)
            {
                // Work already done, such as an inserted shipment, is not undone here. A retry
                // carrying the same tracking number finds that shipment by its tracking number.
                await LogDebugAsync(settings, $"Error on order {order.Id}: {ex.Message}");
                await _logger.ErrorAsync($"ShipStation ship notify failed for order {order.Id}: {ex.Message}", ex);
                return ShipNotifyResult.Error;
            }
        }

        /// <summary>
        /// Updates the ShippingMethod string to the actual service when <see cref="ShipStationConnectorSettings.OverwriteShippingMethod"/> is enabled.
        /// </summary>
        private async Task OverwriteShippingMethodAsync(Order order, ShipNotice shipNotice, ShipStationConnectorSettings settings)
        {
            // Pickup orders keep their method, and so do stores with the overwrite setting off.
            if (!settings.OverwriteShippingMethod || order.PickupInStore)
                return;

            // Service is preferred, and Carrier is used when Service is blank. For example,
            // Service "" and Carrier "ups" give "ups".
            var candidateMethod = string.IsNullOrWhiteSpace(shipNotice.Service) ? shipNotice.Carrier : shipNotice.Service;
            candidateMethod = candidateMethod?.Trim();
            if (string.IsNullOrEmpty(candidateMethod))
                return;

            var orderToUpdate = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
            var oldMethod = orderToUpdate.ShippingMethod ?? string.Empty;
            // A difference in letter case only does not count as a change, so no update or note is
            // written.
            if (candidateMethod.Equals(oldMethod, StringComparison.InvariantCultureIgnoreCase))
                return;

            orderToUpdate.ShippingMethod = candidateMethod;
            await _orderService.UpdateOrderAsync(orderToUpdate);

            await AddOrderNoteAsync(order, $"ShipStation ship notify: ShippingMethod updated \"{oldMethod}\" → \"{candidateMethod}\".");
        }

        /// <summary>
        /// Plans shipment items in one of three modes. With no ItemDetail, it ships every remaining
        /// shippable quantity. With an empty ItemDetail, it creates nothing. Otherwise it matches
        /// each notice item by line id, then by SKU candidates. Problems collect in one note, and
        /// the method returns null when nothing is planned.
        /// </summary>
        private async Task<Shipment> CreateShipmentAsync(Order order, ShipNotice shipNotice, string trackingNumber)
        {
            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            var lines = new List<(OrderItem orderItem, Product product)>();
            foreach (var orderItem in orderItems)
            {
                // Lines whose product cannot be loaded are left out of every matching path.
                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                if (product != null)
                    lines.Add((orderItem, product));
            }

            var note = new StringBuilder();
            // Entries are (order item id, quantity, warehouse, weight). The same order item can
            // appear more than once, and each entry becomes its own ShipmentItem.
            var plannedItems = new List<(int orderItemId, int quantity, int warehouseId, decimal weight)>();
            // Caches SKU candidates per order item id, so each line's candidates are fetched at
            // most once per call.
            var lineSkus = new Dictionary<int, IList<string>>();

            async Task<int> remainingQuantityAsync(OrderItem orderItem)
            {
                // Subtracts what this call has already planned, so two notice items matching the
                // same line cannot over-allocate it. For example, 5 addable with 3 already planned
                // leaves 2.
                var canBeAdded = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
                var alreadyPlanned = plannedItems.Where(p => p.orderItemId == orderItem.Id).Sum(p => p.quantity);
                return canBeAdded - alreadyPlanned;
            }

            async Task<IList<string>> shipStationSkuCandidatesAsync(OrderItem orderItem, Product product)
            {
                if (!lineSkus.TryGetValue(orderItem.Id, out var candidates))
                {
                    candidates = await _shipStationOrderExportService.GetShipStationSkuCandidatesAsync(orderItem, product);
                    lineSkus[orderItem.Id] = candidates;
                }
                return candidates;
            }

            // Only shippable lines are used for SKU matching and the full-order shipment.
            var skuLines = lines
                .Where(line => line.product.IsShipEnabled)
                .ToList();

            // No ItemDetail element at all means the whole remaining order ships.
            if (!shipNotice.HasItemDetail)
            {
                foreach (var (orderItem, product) in skuLines)
                {
                    var remaining = await remainingQuantityAsync(orderItem);
                    if (remaining <= 0)
                        continue;

                    // Weight is the item weight (null counts as 0) times the quantity. For
                    // example, 0.5 times 4 gives 2.
                    plannedItems.Add(
                        (orderItem.Id,
                            remaining,
                            product.WarehouseId,
                            (orderItem.ItemWeight ?? 0) * remaining
                    ));
                }
            }
            else if (!shipNotice.Items.Any())
            {
                // An ItemDetail element with no items creates no shipment and returns before the
                // general empty-plan note.
                await AddOrderNoteAsync(order,
                    "ShipStation ship-notify had no line items; no shipment created.");
                return null;
            }
            else
            {
                foreach (var noticeItem in shipNotice.Items)
                {
                    // This catches quantities that ShipNotice parsing turned into 0 because they
                    // were missing or invalid.
                    if (noticeItem.Quantity <= 0)
                    {
                        note.AppendLine($"ShipStation ship-notify reported item {noticeItem.Name} ({noticeItem.Sku}, line {noticeItem.LineItemId}) with quantity 0; skipped.");
                        continue;
                    }

                    var matchedLines = new List<(OrderItem orderItem, Product product)>();

                    if (int.TryParse(noticeItem.LineItemId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineItemId)
                        && lineItemId > 0)
                    {
                        // Matching by line id looks at all loaded lines, including products that
                        // are not ship-enabled. When it matches, SKU matching is not tried.
                        matchedLines.AddRange(lines.Where(line => line.orderItem.Id == lineItemId));
                    }

                    // SKU matching runs only when no line id matched, and it looks only at
                    // ship-enabled lines.
                    if (!matchedLines.Any() && !string.IsNullOrWhiteSpace(noticeItem.Sku))
                    {
                        var sku = noticeItem.Sku.Trim();

                        var exactMatches = new List<(OrderItem orderItem, Product product)>();
                        var caseInsensitiveMatches = new List<(OrderItem orderItem, Product product)>();

                        foreach (var line in skuLines)
                        {
                            var candidates = await shipStationSkuCandidatesAsync(line.orderItem, line.product);

                            // The first candidate counts as the canonical SKU. A line matched on
                            // it is never also added as a fallback match.
                            if (candidates.Count > 0 &&
                                candidates[0].Equals(sku, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Canonical SKU (first candidate) matched
                                exactMatches.Add(line);
                            }
                            else if (candidates.Contains(sku, StringComparer.InvariantCultureIgnoreCase))
                            {
                                // Fallback candidate matched (not canonical/first)
                                caseInsensitiveMatches.Add(line);
                            }
                        }

                        // Canonical matches come before fallback matches, so they are filled
                        // first.
                        matchedLines.AddRange(exactMatches);
                        matchedLines.AddRange(caseInsensitiveMatches);
                    }

                    // Fills matched lines in order, each up to its remaining capacity. For
                    // example, quantity 5 against lines with 3 and 4 remaining plans 3 and then 2.
                    var remaining = noticeItem.Quantity;
                    foreach (var (orderItem, product) in matchedLines)
                    {
                        if (remaining <= 0)
                            break;

                        var lineRemaining = await remainingQuantityAsync(orderItem);
                        if (lineRemaining <= 0)
                            continue;

                        var qty = Math.Min(remaining, lineRemaining);
                        plannedItems.Add((orderItem.Id, qty, product.WarehouseId, (orderItem.ItemWeight ?? 0) * qty));
                        remaining -= qty;
                    }

                    if (remaining > 0)
                    {
                        // The reason tells a SKU or line with too little open quantity apart from
                        // one that matched nothing.
                        var reason = matchedLines.Any() ? "exceeds the order quantity" : "not found on the order";
                        note.AppendLine($"ShipStation ship-notify item {noticeItem.Name} ({noticeItem.Sku}, line {noticeItem.LineItemId}) has {remaining} unshipped item(s) {reason}.");
                    }
                }
            }

            if (!plannedItems.Any())
            {
                // When there are skip notes, a header line goes in front of them. Otherwise a
                // single generic sentence is used.
                if (note.Length > 0)
                    note.Insert(0, $"ShipStation ship-notify created no shipment.{Environment.NewLine}");
                else
                    note.Append("ShipStation ship-notify reported no shippable quantity for the order; no shipment created.");

                await AddOrderNoteAsync(order, note.ToString());
                return null;
            }

            // TotalWeight is the sum of the planned weights, which come from ItemWeight and not
            // from product weights.
            var shipment = new Shipment
            {
                CreatedOnUtc = DateTime.UtcNow,
                OrderId = order.Id,
                TrackingNumber = trackingNumber,
                TotalWeight = plannedItems.Sum(p => p.weight)
            };
            // The items below refer to shipment.Id, so the shipment is inserted before them.
            await _shipmentService.InsertShipmentAsync(shipment);

            foreach (var (orderItemId, quantity, warehouseId, weight) in plannedItems)
            {
                await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                {
                    OrderItemId = orderItemId,
                    Quantity = quantity,
                    WarehouseId = warehouseId,
                    ShipmentId = shipment.Id
                });
            }

            // Any collected note lines mean some reported items were not planned. The note is
            // recorded after the shipment exists so it can name the shipment id.
            if (note.Length > 0)
            {
                note.Insert(0, $"ShipStation ship-notify created shipment {shipment.Id} with partial items; note other items need to be shipped manually.{Environment.NewLine}");
                await AddOrderNoteAsync(order, note.ToString());
            }

            return shipment;
        }

        /// <summary>
        /// Stamps the ShipNotice elements (carrier, service, actual charge) as shipment generic
        /// attributes and adds them to the shipment admin comment.
        /// </summary>
        private async Task StampShipmentAttributesAsync(Shipment shipment, ShipNotice shipNotice)
        {
            var carrier = shipNotice.Carrier?.Trim() ?? string.Empty;
            var service = shipNotice.Service?.Trim() ?? string.Empty;

            // Blank values are not saved, so attributes stamped by an earlier envelope stay in
            // place.
            if (!string.IsNullOrEmpty(carrier))
                await _genericAttributeService.SaveAttributeAsync(shipment, ShipmentCarrierAttribute, carrier);
            if (!string.IsNullOrEmpty(service))
                await _genericAttributeService.SaveAttributeAsync(shipment, ShipmentServiceAttribute, service);
            if (shipNotice.ShippingCost.HasValue)
                await _genericAttributeService.SaveAttributeAsync(shipment, ShipmentShippingCostAttribute, shipNotice.ShippingCost.Value);

            var details = new List<string>();
            if (!string.IsNullOrEmpty(carrier))
                details.Add($"Carrier: {carrier}");
            if (!string.IsNullOrEmpty(service))
                details.Add($"Service: {service}");
            if (shipNotice.ShippingCost.HasValue)
                details.Add($"Actual cost: {shipNotice.ShippingCost.Value.ToString("C", CultureInfo.InvariantCulture)}");

            if (details.Any())
            {
                var note = $"ShipStation ship-notify: {string.Join(", ", details)}";
                // If the same text is already in the admin comment, ignoring case, the shipment is
                // not updated, so redeliveries do not duplicate lines.
                if (!(shipment.AdminComment ?? string.Empty).Contains(note, StringComparison.InvariantCultureIgnoreCase))
                {
                    shipment.AdminComment = string.IsNullOrWhiteSpace(shipment.AdminComment)
                        ? note
                        : shipment.AdminComment + Environment.NewLine + note;
                    await _shipmentService.UpdateShipmentAsync(shipment);
                }
            }
        }

        private static bool ShouldNotifyCustomer(ShipStationConnectorSettings settings, ShipNotice shipNotice)
        {
            // FollowShipStation uses the notice's flag and treats null as true. Never gives false.
            // Every other mode gives true.
            return settings.NotifyCustomerMode switch
            {
                NotifyCustomerMode.FollowShipStation => shipNotice.NotifyCustomer ?? true,
                NotifyCustomerMode.Never => false,
                _ => true
            };
        }

        /// <summary>
        /// Canonical SHA-256 hash of the applied ShipNotice envelope, used to tell a real
        /// redelivery apart from a genuinely new envelope for an existing consignment.
        /// </summary>
        private static string ComputeShipNoticeHash(ShipNotice shipNotice)
        {
            // Covers tracking number, carrier, service, ship date in round-trip form, the
            // item-detail flag and the items. Cost, NotifyCustomer, label date, order identifiers
            // and item names are left out, so envelopes differing only in those fields hash the
            // same. A null field appends nothing, so it matches an empty one.
            var builder = new StringBuilder();
            builder.Append(shipNotice.TrackingNumber?.Trim()).Append('|')
                .Append(shipNotice.Carrier?.Trim()).Append('|')
                .Append(shipNotice.Service?.Trim()).Append('|')
                .Append(shipNotice.ShipDateUtc?.ToString("o", CultureInfo.InvariantCulture)).Append('|')
                .Append(shipNotice.HasItemDetail ? "1" : "0");
            // Sorting by line id and then SKU makes the hash independent of the order in which
            // items appear in the XML.
            foreach (var item in shipNotice.Items.OrderBy(item => item.LineItemId).ThenBy(item => item.Sku))
                builder.Append('|').Append(item.LineItemId).Append(':').Append(item.Sku).Append(':').Append(item.Quantity);

            // Gives 64 uppercase hex characters, which ApplyShipNoticeAsync compares ordinally
            // with the stored value.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
        }

        #endregion
    }
}
