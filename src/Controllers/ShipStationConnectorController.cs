/*
 * Serves the ShipStation connector's admin actions and holds the request helpers its endpoints
 * draw on. Each admin action first checks a permission through NopVersionAdapter, then clears or
 * downloads the ZENDATRALogger file, tries to renew the trial through TestDataPlugin, or renders
 * an export preview of one order built by the order export service. When an admin action has
 * nothing to show, it redirects back to Configure. The private helpers read Basic or query-string
 * credentials and compare them in fixed time against the stored settings, strip credentials from
 * the query, read a size-capped request body, and parse or format id lists, value lists and date
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using MelveVo.Plugin.Shipping.ShipStation.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Shipping.ShipStation;
using Nop.Services.Shipping;
using Nop.Services.Customers;
using Nop.Services.Media;
using MelveVo.Plugin.Shipping.ShipStation.Models;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using Nop.Services.Payments;
using Nop.Web.Framework.Mvc.Filters;
using System.Net.Mime;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers
{
    [AutoValidateAntiforgeryToken]    
    public partial class ShipStationConnectorController : BasePluginController
    {
        /// <summary>
        /// Body size cap in bytes, 1024 * 1024 (1 MiB).
        /// </summary>
        private const int MaxRequestBodySize = 1048576;

        /// <summary>
        /// Matched case-insensitively as substrings of a query key, so one entry covers its
        /// variants; for example the key "access_token" contains "token" and is masked.
        /// </summary>
        private static readonly string[] SensitiveQueryKeys =
            new[]
            {
                "authorization",
                "apikey",
                "api-key",
                "api_key",
                "password",
                "token",
                "serialnumber",
                "PaypalApiPassword",
                "PaypalApiUsername",
                "PaypalApiSignature",
                "PaypalAccessToken",
                "SecretKey",
                "PrivateKey",
                "X-Api-Key",
                "SubscriptionKey",
                "Pwd",
                "Sw",
                "At",
                "t_sig",
                "l_sig",
            };

        private readonly IShipStationOrderExportService _shipStationOrderExportService;
        private readonly IShipStationService _shipStationService;
        private readonly IShipStationShipNotifyService _shipStationShipNotifyService;
        private readonly ILocalizationService _localizationService;
        private readonly INopFileProvider _fileProvider;
        private readonly INotificationService _notificationService;
        private readonly IOrderService _orderService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly NopVersionAdapter _nopVersionAdapter;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ISettingService _settingService;
        private readonly IShippingPluginManager _shippingPluginManager;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;

        /// <summary>
        /// Copied from the settings once, in the constructor, so a settings change only takes
        /// effect for controller instances created afterwards.
        /// </summary>
        private bool _debugMode;
        private readonly TestDataPlugin _TestData;
        private readonly ZENDATRALogger _zendatraLogger;

        public ShipStationConnectorController(
            IShippingPluginManager shippingPluginManager,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            ISettingService settingService,
            IShipStationService shipStationService,
            IShipStationOrderExportService shipStationOrderExportService,
            IShipStationShipNotifyService shipStationShipNotifyService,
            IScheduleTaskService scheduleTaskService,
            IPaymentPluginManager paymentPluginManager,
            NopVersionAdapter nopVersionAdapter,
            IStoreService storeService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            IWorkContext workContext,
            ILogger logger,
            INopFileProvider fileProvider,
            IStaticCacheManager staticCacheManager,
            TestDataPlugin testData,
            ZENDATRALogger zendatraLogger,
            ShipStationConnectorSettings shipStationSettings)
        {
            _shippingPluginManager = shippingPluginManager;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _orderService = orderService;
            _settingService = settingService;
            _shipStationService = shipStationService;
            _shipStationOrderExportService = shipStationOrderExportService;
            _shipStationShipNotifyService = shipStationShipNotifyService;
            _scheduleTaskService = scheduleTaskService;
            _paymentPluginManager = paymentPluginManager;
            _nopVersionAdapter = nopVersionAdapter;
            _storeService = storeService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _workContext = workContext;
            _logger = logger;
            _fileProvider = fileProvider;
            _staticCacheManager = staticCacheManager;
            _TestData = testData;
            // The settings object is only read here; only the debug flag is kept.
            _debugMode = shipStationSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Shows the message as an admin error notification and does nothing when it is null, which
        /// lets callers pass diagnostic text that may be absent.
        /// </summary>
        private async Task ManageSettingError(string message)
        {
            if (message != null)
            {
                this.ErrorNotification(message);
            }
        }

        private string GetViewPath(string viewName)
        {
            // For example "Preview" resolves to the Preview.cshtml file under the plugin's
            // ShipStationConnector views folder.
            return "~/Plugins/MelveVo.Shipping.ShipStation/Views/ShipStationConnector/" + viewName + ".cshtml";
        }

        private static string SanitizeQueryValue(string key, string value)
        {
            // Null or empty values come back unchanged, whatever the key.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var requiresSanitization = SensitiveQueryKeys.Any(sensitiveKey => key.Contains(sensitiveKey, StringComparison.OrdinalIgnoreCase));
            if (!requiresSanitization)
            {
                return value;
            }

            // A matching key has its whole value replaced by this fixed marker rather than partly
            // masked.
            return "/token-removed";
        }

        private (string Username, string Password) ResolveCredentials()
        {
            var authorizationHeader = Request.Headers.Authorization.ToString();
            // A Basic header takes precedence; the query string is only used when the header is
            // missing, is not valid base64 or lacks a usable separator.
            if (authorizationHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Convert.FromBase64String throws FormatException on malformed input, which
                    // the catch below turns into a fallback to the query string.
                    var rawCredentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorizationHeader["Basic ".Length..].Trim()));
                    var separatorIndex = rawCredentials.IndexOf(':');
                    // Splitting at the first colon with index > 0 requires a non-empty username
                    // but lets the password contain colons; for example "ops:a:b" gives username
                    // "ops" and password "a:b".
                    if (separatorIndex > 0)
                    {
                        return (rawCredentials[..separatorIndex], rawCredentials[(separatorIndex + 1)..]);
                    }
                }
                catch (FormatException)
                {
                }
            }

            // Either value is null when its parameter is absent; IsAuthorized treats that as a
            // failure.
            return (_webHelper.QueryString<string>("username"), _webHelper.QueryString<string>("password"));
        }

        private static bool IsCredentialQueryKey(string key)
        {
            return key.Equals("username", StringComparison.OrdinalIgnoreCase)
                || key.Equals("password", StringComparison.OrdinalIgnoreCase);
        }

        private void RemoveCredentialGetParameters()
        {
            // Returns early so the query string is only rebuilt when there is something to remove.
            if (!Request.Query.Keys.Any(IsCredentialQueryKey))
            {
                return;
            }

            var filteredPairs = Request.Query
                .Where(pair => !IsCredentialQueryKey(pair.Key))
                .ToList();

            // Replaces the request's query string with every pair except username and password, so
            // code that reads it afterwards no longer sees the credentials.
            Request.QueryString = QueryString.Create(filteredPairs);
        }

        private static bool IsAuthorized(string username, string password, ShipStationConnectorSettings settings)
        {
            // Empty stored credentials never authorize anyone, even when the caller also sends
            // empty values.
            if (string.IsNullOrEmpty(settings.UserName) || string.IsNullOrEmpty(settings.Password))
            {
                return false;
            }

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return false;
            }

            // Hashing both sides gives two 32-byte arrays, so FixedTimeEquals compares equal
            // lengths and its running time does not depend on where the inputs differ.
            var providedHash = SHA256.HashData(Encoding.UTF8.GetBytes($"{username}:{password}"));
            var expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes($"{settings.UserName}:{settings.Password}"));

            return CryptographicOperations.FixedTimeEquals(providedHash, expectedHash);
        }

        private static ContentResult ApiContent(int statusCode, string content)
        {
            // Content is written as given and is not serialized, so callers must pass JSON text
            // already formed.
            return new ContentResult
            {
                StatusCode = statusCode,
                ContentType = "application/json",
                Content = content
            };
        }

        private async Task<string> ReadRequestBodyAsync(int maxLength)
        {
            // Buffering lets the body stream be read again later in the request.
            Request.EnableBuffering();

            using var memoryStream = new MemoryStream();
            var buffer = new byte[8192];
            var totalRead = 0;

            // Reads in 8 KB chunks until the stream reports zero bytes.
            while (true)
            {
                var bytesRead = await Request.Body.ReadAsync(buffer.AsMemory(0, buffer.Length));
                if (bytesRead == 0)
                {
                    break;
                }

                totalRead += bytesRead;
                // Checked before the chunk is stored; with a limit of 1048576 a body of exactly
                // that size passes and one byte more throws.
                if (totalRead > maxLength)
                {
                    throw new InvalidOperationException($"Request body exceeds the maximum allowed size of {maxLength} bytes.");
                }

                await memoryStream.WriteAsync(buffer.AsMemory(0, bytesRead));
            }

            // Decoding the whole buffer at the end keeps multi-byte UTF-8 characters intact even
            // when a chunk boundary splits them.
            return Encoding.UTF8.GetString(memoryStream.ToArray());
        }

        private async Task<bool> IsLicenseCheckFailedAsync()
        {
            // A successful renewal means the check passes without writing any debug output.
            if (await _TestData.RenewTrialPeriodAsync())
            {
                return false;
            }

            _zendatraLogger.Debug(_zendatraLogger.GetPrefix() + _TestData.GetDebug());
            // A failed renewal that reports no errors still counts as passing; only reported
            // errors fail the check.
            if (!_TestData.HasErrors())
            {
                return false;
            }

            // Each error is shown to the admin before the caller denies access.
            foreach (var error in _TestData.GetErrors())
            {
                this.ErrorNotification(error);
            }

            return true;
        }

        private static bool TryParseDateBoundary(string value, out DateTime? result)
        {
            // Empty or blank input succeeds with a null result, meaning no boundary.
            result = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            var formats = new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "MM/dd/yyyy HH:mm" };
            // Values are taken as UTC and returned with UTC kind; the date-only format yields
            // midnight, and any other layout makes the method return false.
            if (!DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return false;
            }

            result = parsed;
            return true;
        }

        private static IList<int> ParseIds(string value)
        {
            // Splits on comma, semicolon and space, drops non-numeric and non-positive parts, then
            // removes duplicates; for example "3, 5;x 3 -2" gives [3, 5].
            return (value ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => int.TryParse(part, out var id) ? id : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        private static IList<string> ParseValues(string value)
        {
            // Spaces are not separators here, so values may contain them; trimming and
            // case-insensitive de-duplication turn "a; B ,b,," into ["a", "B"].
            return (value ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string FormatIds(IEnumerable<int> ids)
        {
            // Joins with comma and space, so [3, 5, 3, 0] gives "3, 5"; a null input gives an
            // empty string.
            return string.Join(", ", (ids ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct());
        }

        private static string FormatValues(IEnumerable<string> values)
        {
            // Joins with a bare comma, the reverse of ParseValues; the first spelling of
            // case-insensitive duplicates is kept.
            return string.Join(",", (values ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private void ErrorNotification(string message, bool encode = true)
        {
            // Encoding defaults to true, so messages are HTML-encoded unless a caller opts out.
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        // Action method to clear log file
        [HttpPost]
        [AuthorizeAdmin(false)]
        [Area(AreaNames.ADMIN)]
        public async Task<IActionResult> ClearLogFile()
        {
            // POST only; the class-level antiforgery attribute requires a valid token for it.
            if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
                return AccessDeniedView();

            _zendatraLogger.ClearLogFile();

            // Redirect to refresh the page after clearing the log file
            return RedirectToAction(nameof(Configure), "ShipStationConnector", new { area = AreaNames.ADMIN });
        }

        [AuthorizeAdmin(false)]
        [Area(AreaNames.ADMIN)]
        public async Task<IActionResult> GetLogFile()
        {
            if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
                return AccessDeniedView();

            // A null result means there is no log content, and the action redirects instead of
            // sending a file.
            var data = await _zendatraLogger.ReadAllBytesAsync();

            if (data is not null)
            {
                // The download is named after the log file's own name on disk.
                var filename = _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath());
                return File(data, MediaTypeNames.Text.Plain, filename);
            }
            else
            {
                return RedirectToAction(nameof(Configure), "ShipStationConnector", new { area = AreaNames.ADMIN });
            }
        }
        
        [HttpPost]
        [AuthorizeAdmin(false)]
        [Area(AreaNames.ADMIN)]
        public async Task<IActionResult> ExtendTrial()
        {
            // POST only, so the class-level antiforgery check applies.
            if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ManageShippingSettings))
                return AccessDeniedView();
            
            if (await _TestData.RenewTrialPeriodAsync())
            {
                this.SuccessNotification(await _localizationService.GetResourceAsync("ZENDATRA.ShipStation.Admin.TrialPeriodExtended"));
            }
            else
            {
                // On failure the debug text from TestDataPlugin is shown first as an error, then
                // either each reported error or one generic localized failure message.
                await ManageSettingError(_TestData.GetDebug());
                if (_TestData.HasErrors())
                {
                    foreach (var ex in _TestData.GetErrors())
                    {
                        this.ErrorNotification(ex);
                    }
                }
                else
                {
                    this.ErrorNotification(await _localizationService.GetResourceAsync("ZENDATRA.ShipStation.Admin.TrialPeriodExtensionFailed"));
                }
            }

            return RedirectToAction(nameof(Configure), "ShipStationConnector", new { area = AreaNames.ADMIN });
        }

        [AuthorizeAdmin(false)]
        [Area(AreaNames.ADMIN)]
        public async Task<IActionResult> Preview(int orderId)
        {
            // Requires the view-orders permission and a passing license check; either failure
            // gives the access-denied view.
            if (!await _nopVersionAdapter.AuthorizeAsync(ShipStationPermission.ViewOrders) || await IsLicenseCheckFailedAsync())
                return AccessDeniedView();

            var order = await _orderService.GetOrderByIdAsync(orderId);
            // A missing or deleted order redirects to the configuration page instead of showing an
            // error.
            if (order == null || order.Deleted)
            {
                return RedirectToAction(nameof(Configure), "ShipStationConnector", new { area = AreaNames.ADMIN });
            }

            // The preview holds the include decision and reason together with both the XML and
            // JSON payloads, so the admin sees both output forms for the same order.
            var preview = await _shipStationOrderExportService.GetExportPreviewAsync(order);
            // Status combines the XML and API order statuses, separated by " / ".
            var model = new ExportPreviewModel
            {
                OrderId = order.Id,
                OrderNumber = order.CustomOrderNumber,
                Include = preview.Decision.Include,
                Reason = preview.Decision.Reason,
                Status = $"{preview.Order.XmlOrderStatus} / {preview.Order.ApiOrderStatus}",
                Xml = preview.Xml,
                Json = preview.Json
            };

            return View(GetViewPath("Preview"), model);
        }

    }
}
