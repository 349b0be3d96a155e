/*
 * Polls the ShipStation v2 API for the tracking status of nopCommerce shipments and records the
 * ones that have arrived. SyncAsync goes through the stores whose settings enable delivery
 * checking and selects shipments created within a configured age window that have a tracking
 * number but no delivery date. It hands each one, with its order, to
 * CheckingDeliveryStatusShipmentAsync, which drops shipments that need no check. For the rest,
 * GetTrackingInfoAsync turns the tracking number into a label ID and then fetches that label's
 * tracking record, using two GET calls. If the status counts as arrived,
 * MarkShipmentAsDeliveredAsync moves the shipment through the order processing service and adds an
 * internal order note.
 */
using MelveVo.Plugin.Shipping.ShipStation.API;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    public class ShipStationTrackingService : IShipStationTrackingService
    {
        #region Constants

        /// <summary>
        /// Path templates relative to the v2 API; {0} receives a URI-escaped tracking number or
        /// label ID.
        /// </summary>
        private const string getLabelByTrackingNumberPath = "labels?tracking_number={0}";
        private const string getTrackingResultsByLabelIdPath = "labels/{0}/track";
        private const string checkingDeliveryStatusTaskKey = "MelveVo.ShipStation.CheckingDeliveryStatus";

        #endregion

        #region Fields

        private readonly ISettingService _settingService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IShipmentService _shipmentService;
        private readonly IStoreService _storeService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILogger _logger;
        private readonly IShipStationApiClient _shipStationApiClient;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Read once in the constructor from the injected settings, not per store, so the
        /// store-specific settings loaded later do not change whether debug messages are written.
        /// </summary>
        private bool _isDebugModeEnabled;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ShipStationConnectorSettings _shipStationSettings;

        #endregion

        #region Constructor
        public ShipStationTrackingService(
            ISettingService settingService,
            IOrderService orderService,
            ICustomerService customerService,
            IShipmentService shipmentService,
            IStoreService storeService,
            IOrderProcessingService orderProcessingService,
            IGenericAttributeService genericAttributeService,
            ILogger logger,
            IShipStationApiClient shipStationApiClient,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger,
            ShipStationConnectorSettings shipStationSettings)
        {
            _settingService = settingService;
            _orderService = orderService;
            _customerService = customerService;
            _shipmentService = shipmentService;
            _storeService = storeService;
            _orderProcessingService = orderProcessingService;
            _genericAttributeService = genericAttributeService;
            _logger = logger;
            _shipStationApiClient = shipStationApiClient;
            _shipStationSettings = shipStationSettings;
            _testDataPlugin = testDataPlugin;
            _isDebugModeEnabled = shipStationSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }
        #endregion

        #region Methods

        #region Private methods

        /// <summary>
        /// Logging
        /// </summary>
        /// <param name="message">Message</param>
        private async Task LogMessageAsync(string message)
        {
            // Debug messages are dropped unless the flag is set; errors go through _logger
            // directly and are always written.
            if (!_isDebugModeEnabled)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Sends a bodyless GET at background priority; any unsuccessful response becomes an empty
        /// string, so callers treat empty or whitespace text as "no data" and cannot tell a failure
        /// from an empty body.
        /// </summary>
        private async Task<string> SendApiRequestAsync(string path, ShipStationConnectorSettings settings)
        {
            var response = await _shipStationApiClient.SendAsync(HttpMethod.Get, ShipStationApiVersion.V2, path, null, settings, ShipStationApiCallPriority.Background);

            return response.Success ? response.Body : string.Empty;
        }

        private async Task MarkShipmentAsDeliveredAsync(Order order, Shipment shipment, ShipStationConnectorSettings settings, TrackingInfo trackingInfo, bool isAtCollectionPoint = false)
        {
            await LogMessageAsync($"ShipStation tracking: updating order {order?.Id}, shipment {shipment?.Id}");

            bool notifyCustomer;
            // FollowShipStation uses the per-shipment attribute stored for store 0 under the
            // ShipStationShipNotifyService key and notifies when it is missing; Never suppresses
            // notification; any other mode notifies.
            switch (settings.NotifyCustomerMode)
            {
                case NotifyCustomerMode.FollowShipStation:
                    var notifyAttribute = await _genericAttributeService.GetAttributeAsync<bool?>(shipment, ShipStationShipNotifyService.ShipmentNotifyCustomerAttribute, 0, default(bool?));
                    notifyCustomer = notifyAttribute.GetValueOrDefault(true);
                    break;
                case NotifyCustomerMode.Never:
                    notifyCustomer = false;
                    break;
                default:
                    notifyCustomer = true;
                    break;
            }

            string note;
            // Pickup orders are only marked ready for pickup, and neither the shipped nor the
            // delivered dates are copied from the carrier.
            if (order.PickupInStore)
            {
                await _orderProcessingService.ReadyForPickupAsync(shipment, notifyCustomer);
                note = "ShipStation: shipment is ready for pickup.";
            }
            else
            {
                // An unshipped shipment is shipped first, without a customer notification, so the
                // customer gets only the delivery message that DeliverAsync may send.
                if (!shipment.ShippedDateUtc.HasValue)
                {
                    await _orderProcessingService.ShipAsync(shipment, false);

                    // The carrier's ship date then replaces whatever ShipAsync stored, but only
                    // when it is not later than now, so a future date from the API is ignored.
                    if (trackingInfo.ShippedDateUtc.HasValue && trackingInfo.ShippedDateUtc.Value <= DateTime.UtcNow)
                    {
                        shipment.ShippedDateUtc = trackingInfo.ShippedDateUtc.Value;
                        await _shipmentService.UpdateShipmentAsync(shipment);
                    }
                }

                await _orderProcessingService.DeliverAsync(shipment, notifyCustomer);

                // After DeliverAsync, the carrier's actual delivery date, when present, overwrites
                // the stored delivery date.
                if (trackingInfo.DeliveryDateUtc.HasValue)
                {
                    shipment.DeliveryDateUtc = trackingInfo.DeliveryDateUtc;
                    await _shipmentService.UpdateShipmentAsync(shipment);
                }

                note = isAtCollectionPoint
                    ? "ShipStation: shipment was delivered to a collection point."
                    : "ShipStation: shipment was delivered.";
            }

            // The note is hidden from the customer and timestamped with the carrier delivery date
            // when known, otherwise with the current time.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = trackingInfo.DeliveryDateUtc ?? DateTime.UtcNow
            });
        }

        #endregion

        #region API helpers

        /// <summary>
        /// Returns null when either response is empty, no label ID is found, the tracking JSON
        /// deserializes to null, or an exception occurs, which is logged as an error. When several
        /// labels match, only the first is used.
        /// </summary>
        private async Task<TrackingInfo> GetTrackingInfoAsync(string trackingNumber, ShipStationConnectorSettings settings)
        {
            try
            {
                // Escaping keeps characters such as spaces or ampersands in the tracking number
                // from breaking the query string.
                var lookupPath = string.Format(getLabelByTrackingNumberPath, Uri.EscapeDataString(trackingNumber));
                await LogMessageAsync($"GET {lookupPath}");

                var lookupResponse = await SendApiRequestAsync(lookupPath, settings);

                if (string.IsNullOrWhiteSpace(lookupResponse))
                    return null;

                await LogMessageAsync($"Response from {lookupPath}: {lookupResponse}");

                var labels = JsonConvert.DeserializeObject<LabelResponse>(lookupResponse);
                var labelId = labels?.Labels?.FirstOrDefault()?.LabelId;

                if (string.IsNullOrWhiteSpace(labelId))
                {
                    await LogMessageAsync($"ShipStation tracking response did not contain label ID for tracking number {trackingNumber}.");
                    return null;
                }

                var trackingPath = string.Format(getTrackingResultsByLabelIdPath, Uri.EscapeDataString(labelId));
                await LogMessageAsync($"GET {trackingPath}");
                var trackingResponse = await SendApiRequestAsync(trackingPath, settings);

                if (string.IsNullOrWhiteSpace(trackingResponse))
                    return null;

                await LogMessageAsync($"Response from {trackingPath}: {trackingResponse}");

                // Parsed dates are converted to UTC so they compare correctly with DateTime.UtcNow
                // in MarkShipmentAsDeliveredAsync.
                var trackingData = JsonConvert.DeserializeObject<TrackingResponse>(trackingResponse, new JsonSerializerSettings
                {
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc
                });

                if (trackingData == null)
                    return null;

                return new TrackingInfo
                {
                    Status = trackingData.StatusCode,
                    ShippedDateUtc = trackingData.ShipDate,
                    DeliveryDateUtc = trackingData.ActualDeliveryDate
                };
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"ShipStation tracking API error for {trackingNumber}: {ex.Message}", ex);
            }

            return null;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Returns true when the shipment is already delivered, ready for pickup or flagged as
        /// processed, or when it is updated now. Returns false when it is skipped, not yet
        /// delivered, or the lookup fails. The order is optional and is loaded from
        /// shipment.OrderId when omitted.
        /// </summary>
        public virtual async Task<bool> CheckingDeliveryStatusShipmentAsync(Shipment shipment, Order order = null)
        {
            if (shipment == null)
                return false;

            // An expired or trial-expired license status from _testDataPlugin stops the check and
            // logs that plugin's license message as a warning.
            var licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                await _logger.WarningAsync(await _testDataPlugin.GetMessageAboutLicenceAsync());
                return false;
            }

            await LogMessageAsync($"ShipStation tracking: checking shipment {shipment.Id}, tracking number {shipment.TrackingNumber}, delivery date {shipment.DeliveryDateUtc}.");

            if (string.IsNullOrWhiteSpace(shipment.TrackingNumber))
                return false;

            // A stored delivery date returns true before the order or the store settings are even
            // loaded.
            if (shipment.DeliveryDateUtc.HasValue)
            {
                await LogMessageAsync($"Tracking number {shipment.TrackingNumber}: shipment is already delivered.");
                return true;
            }

            if (order == null)
                order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

            if (order == null || order.Deleted)
                return false;

            // Settings come from the order's own store rather than from the injected
            // _shipStationSettings, so the switches and API key checked below are per store.
            var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(order.StoreId);
            if (!settings.EnableCheckingDeliveryStatus)
            {
                await LogMessageAsync("ShipStation tracking: checking delivery status is disabled.");
                return false;
            }

            // Cancelled orders, orders already delivered and orders that need no shipping are not
            // checked.
            if (order.OrderStatus == OrderStatus.Cancelled ||
                order.ShippingStatus == ShippingStatus.Delivered ||
                order.ShippingStatus == ShippingStatus.ShippingNotRequired)
            {
                await LogMessageAsync($"Tracking number {shipment.TrackingNumber}: order status does not need checking.");
                return false;
            }

            if (order.PickupInStore && shipment.ReadyForPickupDateUtc.HasValue)
            {
                await LogMessageAsync($"Tracking number {shipment.TrackingNumber}: shipment is already ready for pickup.");
                return true;
            }

            // A shipment carrying this generic attribute counts as handled and returns true
            // without an API call.
            if (await _genericAttributeService.GetAttributeAsync<bool>(shipment, "ShipStation.DeliveryProcessed", 0, false))
            {
                await LogMessageAsync($"Shipment with tracking number {shipment.TrackingNumber} was already processed.");
                return true;
            }

            if (string.IsNullOrWhiteSpace(settings.ApiKeyV2))
            {
                await LogMessageAsync("ShipStation tracking: API key (v2) is not set.");
                return false;
            }

            // Surrounding whitespace is trimmed so it does not end up in the escaped query value.
            var trackingNumber = shipment.TrackingNumber.Trim();
            var trackingInfo = await GetTrackingInfoAsync(trackingNumber, settings);
            if (trackingInfo == null)
                return false;

            await LogMessageAsync($"Tracking number {trackingNumber}: status {trackingInfo.Status}");

            // The comparisons ignore case, and a null status matches neither code, which leaves
            // shouldUpdate false.
            var isDelivered = "DE".Equals(trackingInfo.Status, StringComparison.OrdinalIgnoreCase);
            var isAtCollectionPoint = "SP".Equals(trackingInfo.Status, StringComparison.OrdinalIgnoreCase);

            // && binds tighter than ||, so a non-pickup order needs status DE, or status SP with
            // TreatCollectionPointAsDelivered enabled. A pickup order accepts either code
            // regardless of that setting. For example, SP with the setting off returns false for a
            // home delivery but updates a pickup order.
            var shouldUpdate = order.PickupInStore
                ? isDelivered | isAtCollectionPoint
                : isDelivered || isAtCollectionPoint && settings.TreatCollectionPointAsDelivered;

            if (!shouldUpdate)
                return false;

            // isAtCollectionPoint only changes the note text, and only for orders that are not
            // pickup orders.
            await MarkShipmentAsDeliveredAsync(order, shipment, settings, trackingInfo, isAtCollectionPoint);

            return true;
        }

        /// <summary>
        /// Errors for one shipment are caught and logged inside the loop, so the remaining
        /// shipments and stores are still processed.
        /// </summary>
        public virtual async Task SyncAsync()
        {
            foreach (var store in await _storeService.GetAllStoresAsync())
            {
                var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(store.Id);
                if (!settings.EnableCheckingDeliveryStatus)
                    continue;

                // Invalid settings fall back to defaults. A maximum of 0 becomes 30 days and a
                // minimum of -1 becomes 1 day. If the minimum is greater than the maximum, for
                // example 40 and 30, the minimum resets to 0.
                var maxAgeDays = settings.DeliveryCheckMaxAgeDays > 0 ? settings.DeliveryCheckMaxAgeDays : 30;
                var minAgeDays = settings.DeliveryCheckMinAgeDays >= 0 ? settings.DeliveryCheckMinAgeDays : 1;
                if (minAgeDays > maxAgeDays)
                    minAgeDays = 0;

                // With a maximum of 30 and a minimum of 1, only shipments created between 30 days
                // ago and 1 day ago are fetched, which skips very recent and long-stale shipments.
                var createdFromUtc = DateTime.UtcNow.AddDays(-maxAgeDays);
                var createdToUtc = DateTime.UtcNow.AddDays(-minAgeDays);

                // This query does not narrow by store and fetches all matches in a single page of
                // int.MaxValue. The per-order StoreId check below limits each shipment to its own
                // store's pass.
                var allShipments = await _shipmentService.GetAllShipmentsAsync(0, 0, 0, 0, null, null, null, false, false, false, 0, createdFromUtc, createdToUtc, 0, int.MaxValue);

                var shipments = allShipments
                    .Where(s => !string.IsNullOrWhiteSpace(s.TrackingNumber) && !s.DeliveryDateUtc.HasValue)
                    .ToList();

                if (_isDebugModeEnabled)
                    await LogMessageAsync($"ShipStation tracking: store {store.Id}, {shipments.Count} shipments to check (max age {maxAgeDays} days, min age {minAgeDays} days).");

                foreach (var shipment in shipments)
                {
                    var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
                    // These checks duplicate ones inside CheckingDeliveryStatusShipmentAsync,
                    // which avoids extra calls. Passing the loaded order along also spares that
                    // method a second order lookup.
                    if (order == null || order.Deleted || order.StoreId != store.Id ||
                        order.OrderStatus == OrderStatus.Cancelled ||
                        order.ShippingStatus == ShippingStatus.Delivered ||
                        order.ShippingStatus == ShippingStatus.ShippingNotRequired)
                        continue;

                    try
                    {
                        await CheckingDeliveryStatusShipmentAsync(shipment, order);
                    }
                    catch (Exception ex)
                    {
                        await LogMessageAsync($"ShipStation tracking: error for shipment {shipment.Id}: {ex.Message}");
                        await _logger.ErrorAsync($"ShipStation tracking service: error for shipment {shipment.Id}, order {order.Id}: {ex.Message}", ex);
                    }
                }
            }
        }

        #endregion

        #endregion

        #region Nested classes

        /// <summary>
        /// Maps the labels lookup JSON; only label_id is read.
        /// </summary>
        private class LabelResponse
        {
            [JsonProperty("labels")]
            public List<LabelInfo> Labels { get; set; }
        }

        private class LabelInfo
        {
            [JsonProperty("label_id")]
            public string LabelId { get; set; }
        }

        /// <summary>
        /// Holds the fields read from the label tracking JSON; dates arrive as UTC because of the
        /// serializer settings.
        /// </summary>
        private class TrackingResponse
        {
            [JsonProperty("status_code")]
            public string StatusCode { get; set; }

            [JsonProperty("ship_date")]
            public DateTime? ShipDate { get; set; }

            [JsonProperty("actual_delivery_date")]
            public DateTime? ActualDeliveryDate { get; set; }
        }

        /// <summary>
        /// Carrier result passed from GetTrackingInfoAsync to the status check and to
        /// MarkShipmentAsDeliveredAsync; its dates are UTC and may be null.
        /// </summary>
        private class TrackingInfo
        {
            public string Status { get; set; }

            public DateTime? ShippedDateUtc { get; set; }

            public DateTime? DeliveryDateUtc { get; set; }
        }

        #endregion
    }
}
