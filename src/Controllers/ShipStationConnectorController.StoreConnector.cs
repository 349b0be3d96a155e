/*
 * Serves the public store-connector endpoint, which selects its work through an action query
 * parameter. Each request is checked against the stored credentials and then the license state. A
 * non-form POST body is read under a size limit, and in debug mode the request is logged with its
 * values passed through SanitizeQueryValue. The shipnotify action parses a ship notice, fills
 * blank fields from the query string and maps the service result to an HTTP status. The export
 * action parses the date range and page and returns one page of orders as XML, while any other
 * action gets a 400 response.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Shipping.ShipStation.Domain;
using MelveVo.Plugin.Shipping.ShipStation.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Services.Logging;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Shipping.ShipStation.Controllers;

public partial class ShipStationConnectorController : BasePluginController
{
    /// <summary>
    /// Antiforgery validation is skipped, so POSTs without a form token reach the credential check
    /// below.
    /// </summary>
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> StoreConnectorAsync()
    {
        var currentStore = await _storeContext.GetCurrentStoreAsync();

        // Settings are loaded for the current store's id, so each store checks its own
        // credentials.
        var shipStationSettings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>(currentStore.Id);
        var (username, password) = ResolveCredentials();
        // Credentials are resolved before this call, and the call runs before any debug output is
        // built.
        RemoveCredentialGetParameters();

        // Authentication runs before the license check and before any body is read, so callers
        // that fail it get a 401 without further work.
        if (!IsAuthorized(username, password, shipStationSettings))
        {
            if (_debugMode)
            {
                await DebugInfo($"Store {currentStore.Id}: AUTH FAILED - method={Request.Method}, query={_webHelper.QueryString<string>(StoreConnectorQuery.Action)}");
            }

            return ApiContent(StatusCodes.Status401Unauthorized, "Authentication Failed");
        }

        // An expired license or expired trial is logged as a warning and answered with 503, but
        // only after authentication has succeeded.
        if (await _TestData.GetLicenseStatusAsync() is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            await _logger.WarningAsync(await _TestData.GetMessageAboutLicenceAsync());
            return ApiContent(StatusCodes.Status503ServiceUnavailable, "License Expired");
        }

        string requestBody = "";
        string requestBodyParseError = "";

        // Only non-form POSTs have their raw body read; form posts are read through Request.Form
        // in debug mode. A declared Content-Length above MaxRequestBodySize gets a 413 before
        // reading, and a null result from the bounded read also gives 413, which covers requests
        // without a length header.
        if (Request.Method == WebRequestMethods.Http.Post && !Request.HasFormContentType)
        {
            if (Request.ContentLength > MaxRequestBodySize)
                return ApiContent(StatusCodes.Status413PayloadTooLarge, "Request body too large");

            try
            {
                requestBody = await ReadRequestBodyAsync(MaxRequestBodySize);
                if (requestBody is null)
                    return ApiContent(StatusCodes.Status413PayloadTooLarge, "Request body too large");
            }
            catch (Exception ex)
            {
                // Other read failures do not stop the request: the body stays empty, and the error
                // text is used only in the debug log.
                requestBody = "";
                requestBodyParseError = ex.Message;
            }
        }

        if (_debugMode)
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"Method: {Request.Method}");
                sb.AppendLine("Headers:");
                foreach (var header in Request.Headers)
                {
                    // Header, form and query values all pass through SanitizeQueryValue, together
                    // with their key, before being logged.
                    sb.AppendLine($"  {header.Key}: {SanitizeQueryValue(header.Key, header.Value)}");
                }

                if (!string.IsNullOrEmpty(requestBodyParseError))
                {
                    sb.AppendLine($"Body Parse Error: {requestBodyParseError}");
                }
                else if (!string.IsNullOrEmpty(requestBody))
                {
                    sb.AppendLine($"Request Body: {requestBody}");
                }

                if (Request.Method == WebRequestMethods.Http.Post && Request.HasFormContentType)
                {
                    sb.AppendLine("Form Data:");
                    foreach (var formItem in Request.Form)
                    {
                        sb.AppendLine($"  {formItem.Key}: {SanitizeQueryValue(formItem.Key, formItem.Value)}");
                    }
                }

                if (Request.Method == WebRequestMethods.Http.Get)
                {
                    sb.AppendLine("Query String:");
                    foreach (var queryParam in Request.Query)
                    {
                        sb.AppendLine($"  {queryParam.Key}: {SanitizeQueryValue(queryParam.Key, queryParam.Value)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while building the dump is appended to it rather than thrown, so it
                // does not fail the request.
                sb.AppendLine($"Unable to read body: {ex.Message}");
            }

            await DebugInfo(sb.ToString());
        }

        // A missing action becomes an empty string, which matches neither action and ends in the
        // Invalid Action response.
        var actionName = _webHelper.QueryString<string>(StoreConnectorQuery.Action) ?? string.Empty;

        if (_debugMode) await DebugInfo("action=" + actionName);

        if (actionName.Equals(StoreConnectorQuery.ShipNotify, StringComparison.InvariantCultureIgnoreCase))
        {
            ShipNotice? shipNotice = null;

            // A notice is parsed only from a non-blank POST body, and a failed parse returns 400.
            // A GET request or an empty body falls through with no notice.
            if (Request.Method == WebRequestMethods.Http.Post && !string.IsNullOrWhiteSpace(requestBody) && !_shipStationShipNotifyService.TryParseShipNotice(requestBody, out shipNotice))
            {
                if (_debugMode) await DebugInfo($"Store {currentStore.Id}: FAILED to parse shipnotice xml");

                return ApiContent(StatusCodes.Status400BadRequest, "Bad Request");
            }

            // Without a parsed notice, an empty one marked as having no item detail is used, and
            // its fields come from the query string below.
            shipNotice ??= new ShipNotice { HasItemDetail = false };

            // Query values fill only blank fields, so parsed values take precedence; a Carrier
            // from the body is kept even when a Carrier query value is also sent.
            if (string.IsNullOrWhiteSpace(shipNotice.OrderNumber))
                shipNotice.OrderNumber = _webHelper.QueryString<string>("OrderID") ?? string.Empty;

            if (string.IsNullOrWhiteSpace(shipNotice.Carrier))
                shipNotice.Carrier = _webHelper.QueryString<string>("Carrier") ?? string.Empty;

            if (string.IsNullOrWhiteSpace(shipNotice.Service))
                shipNotice.Service = _webHelper.QueryString<string>("Service") ?? string.Empty;

            if (string.IsNullOrWhiteSpace(shipNotice.TrackingNumber))
                shipNotice.TrackingNumber = _webHelper.QueryString<string>("TrackingNumber") ?? string.Empty;

            var result = await _shipStationShipNotifyService.ProcessShipNoticeAsync(currentStore.Id, shipNotice);

            // Success and AlreadyProcessed both return an empty 200 response, so a repeated notice
            // is not reported as an error; any unmapped result becomes a 500.
            return result switch
            {
                ShipNotifyResult.Success or
                    ShipNotifyResult.AlreadyProcessed => Content(string.Empty),
                ShipNotifyResult.OrderNotFound => ApiContent(StatusCodes.Status404NotFound, "Unknown Order"),
                ShipNotifyResult.NothingShipped => ApiContent(StatusCodes.Status400BadRequest, "Nothing Was Shipped"),
                ShipNotifyResult.InvalidRequest => ApiContent(StatusCodes.Status400BadRequest, "Invalid Request"),
                _ => ApiContent(StatusCodes.Status500InternalServerError, "Internal Error"),
            };
        }

        if (!actionName.Equals(StoreConnectorQuery.Export, StringComparison.InvariantCultureIgnoreCase))
        {
            if (_debugMode) await DebugInfo($"Store {currentStore.Id}: NOT_EXPORT_ACTION");

            return ApiContent(StatusCodes.Status400BadRequest, "Invalid Action");
        }

        //export orders and return to ShipStation
        var startDateValue = _webHelper.QueryString<string>(StoreConnectorQuery.StartDate);
        var endDateValue = _webHelper.QueryString<string>(StoreConnectorQuery.EndDate);
        var page = _webHelper.QueryString<int>(StoreConnectorQuery.Page);

        if (_debugMode)
            await DebugInfo($"export startDateValue={startDateValue} endDateValue={endDateValue} page={page}");

        //ship station export page 0 is same as page 1
        //nopcommerce pages are set to zero based so we need to subtract 1
        var pageIndex = page > 1 ? page - 1 : 0;

        //make sure both are set
        if (!TryParseDateBoundary(startDateValue, out var startDate) || !TryParseDateBoundary(endDateValue, out var endDate))
        {
            if (_debugMode) await DebugInfo("Device_error: cannot convert start or end date");

            return ApiContent(StatusCodes.Status400BadRequest, "Invalid Dates");
        }

        // One minute is added to the end date, so an end of 10:30 becomes 10:31; a missing end
        // date stays null.
        if (endDate.HasValue) endDate = endDate.Value.AddMinutes(1);

        string response;
        try
        {
            // Each page holds 200 orders; pageIndex is zero-based here, while the error log below
            // reports the one-based page.
            response = await _shipStationOrderExportService.GetXmlOrdersAsync(currentStore.Id, startDate, endDate, pageIndex, 200);
        }
        catch (Exception ex)
        {
            // An export failure is logged with the store id and the exception, and the caller
            // receives only a generic 500.
            await _logger.ErrorAsync($"Store {currentStore.Id}: OrderExporter.Export({pageIndex + 1}) error {ex.Message}", ex);

            return ApiContent(StatusCodes.Status500InternalServerError, "Internal Error");
        }

        if (_debugMode)
            await DebugInfo("Response: " + response);

        // The export result is returned as UTF-8 XML with a 200 status.
        return Content(response, MimeTypes.ApplicationXml, Encoding.UTF8);
    }
}
