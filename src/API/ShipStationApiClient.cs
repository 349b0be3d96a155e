/*
 * Sends requests to ShipStation's V1 or V2 API and turns each outcome into a
 * ShipStationApiResponse instead of throwing for HTTP failures. SendAsync builds a new request for
 * each attempt through CreateRequest, which picks the URL prefix and authentication header by API
 * version. The call priority sets the timeout and the number of attempts. A non-success status
 * gets a readable message from BuildErrorMessage. A 429 on a background call waits for the reset
 * time read from the headers and then retries once, while timeouts and transport errors end the
 * call at once. Failures go to the debug logger only when showDebugInfo is set.
 */
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.ShipStation.API;

/// <summary>
/// Represents the ShipStation API client
/// </summary>
public class ShipStationApiClient : IShipStationApiClient
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public ShipStationApiClient(IHttpClientFactory httpClientFactory, ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Does nothing unless debug info is enabled and a logger was supplied, so callers can call it
    /// on every failure without checking first.
    /// </summary>
    private async Task TrackMessage(ShipStationConnectorSettings settings, string message)
    {
        if (!settings.showDebugInfo)
            return;

        if (_zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, ShipStationApiVersion apiVersion, string path, string json, ShipStationConnectorSettings settings)
    {
        // V2 paths are resolved under "v2/" relative to that version's base address, and V1 paths
        // are used as given.
        var prefix = apiVersion == ShipStationApiVersion.V2 ? "v2/" : "";
        var request = new HttpRequestMessage(method, new Uri(ShipStationApiDefaults.GetBaseAddress(apiVersion), prefix + path));

        request.Headers.Add(HeaderNames.UserAgent, ShipStationApiDefaults.UserAgent);

        if (apiVersion == ShipStationApiVersion.V2)
        {
            // V2 authenticates with an API-Key header, and a missing key is sent as an empty value
            // rather than omitting the header.
            request.Headers.Add("API-Key", settings.ApiKeyV2 ?? string.Empty);
        }
        else
        {
            // V1 uses HTTP Basic auth, joining key and secret with a colon, encoding as UTF-8 and
            // then Base64; for example key "k" and secret "s" give "k:s", which becomes "azpz".
            var apiKey = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{settings.ApiKey}:{settings.ApiSecret}"));
            request.Headers.Add(HeaderNames.Authorization, $"Basic {apiKey}");
        }

        // Body content is attached only when json is non-null, so bodiless calls such as GET pass
        // null.
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        return request;
    }

    private static int GetResetTime(HttpResponseMessage response)
    {
        // A Retry-After delay is rounded up to whole seconds, so 1.2 seconds becomes 2; a
        // Retry-After given as a date has no Delta and falls through to the next check.
        if (response.Headers.RetryAfter?.Delta is TimeSpan retryAfter)
            return (int)Math.Ceiling(retryAfter.TotalSeconds);

        if (response.Headers.TryGetValues("X-Rate-Limit-Reset", out var values) &&
            int.TryParse(values.FirstOrDefault(), out var seconds))
        {
            return seconds;
        }

        // With neither header usable, the wait defaults to 60 seconds.
        return 60;
    }

    /// <summary>
    /// Looks for "message", then "title", then the joined messages of an "errors" array, and
    /// returns an empty string for a blank body, a non-object JSON value or unparseable text.
    /// </summary>
    private static string ExtractApiErrorMessage(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return string.Empty;

        try
        {
            if (JToken.Parse(responseBody) is not JObject json)
                return string.Empty;

            var message = json.Value<string>("message");

            if (string.IsNullOrWhiteSpace(message))
                message = json.Value<string>("title");

            if (string.IsNullOrWhiteSpace(message))
            {
                if (json["errors"] is JArray errors)
                {
                    // Entries that are not objects or lack a message are dropped, so
                    // [{"message":"A"},{"code":1},{"message":"B"}] yields "A B".
                    message = string.Join(" ",
                        errors.Select(error => (error as JObject)?.Value<string>("message"))
                            .Where(text => !string.IsNullOrWhiteSpace(text)));
                }
            }

            return message ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static string BuildErrorMessage(HttpStatusCode statusCode, string responseBody, int resetSeconds)
    {
        var apiMessage = ExtractApiErrorMessage(responseBody);

        // The 401, 402 and 403 cases give fixed guidance with any API text appended, and 429
        // ignores the API text in favour of the reset time. Other statuses use the API text or
        // fall back to the code, so a 500 with an empty body gives "Unexpected ShipStation
        // response (500).".
        switch (statusCode)
        {
            case HttpStatusCode.Unauthorized:
                return $"ShipStation authentication failed. Check the API credentials in plugin settings.{(string.IsNullOrEmpty(apiMessage) ? "" : " Response: " + apiMessage)}";
            case HttpStatusCode.PaymentRequired:
                return $"ShipStation API requires a paid account. Upgrade the store subscription.{(string.IsNullOrEmpty(apiMessage) ? "" : " Response: " + apiMessage)}";
            case HttpStatusCode.Forbidden:
                return $"ShipStation API access forbidden. Check account permissions.{(string.IsNullOrEmpty(apiMessage) ? "" : " Response: " + apiMessage)}";
            case HttpStatusCode.TooManyRequests:
                return $"ShipStation rate limit exceeded. Try again in {resetSeconds} seconds.";
            default:
                if (!string.IsNullOrEmpty(apiMessage))
                    return apiMessage;

                return $"Unexpected ShipStation response ({(int)statusCode}).";
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sends a request and returns the raw HTTP result.
    /// </summary>
    public virtual async Task<ShipStationApiResponse> SendAsync(
        HttpMethod method,
        ShipStationApiVersion apiVersion,
        string path,
        string json,
        ShipStationConnectorSettings settings,
        ShipStationApiCallPriority priority = ShipStationApiCallPriority.Interactive)
    {
        if (method == null)
            throw new ArgumentNullException(nameof(method));

        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        // Background calls get 30 seconds and two attempts, and interactive calls get 10 seconds
        // and a single attempt.
        var timeout = priority == ShipStationApiCallPriority.Background
            ? 30
            : 10;

        var attempts = priority == ShipStationApiCallPriority.Background
            ? 2
            : 1;

        var result = new ShipStationApiResponse();
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                // The request is rebuilt on every attempt because an HttpRequestMessage cannot be
                // sent twice.
                var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

                using var request = CreateRequest(method, apiVersion, path, json, settings);
                // One token covers both sending and reading the body, so a slow body read also
                // counts against the timeout.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                using var response = await httpClient.SendAsync(request, cancellation.Token);

                result = new ShipStationApiResponse
                {
                    Success = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    Body = await response.Content.ReadAsStringAsync(cancellation.Token) ?? string.Empty
                };

                if (result.Success)
                    return result;

                // Stays 0 for every status except 429, where it is only used for the message and
                // the wait.
                var resetSeconds = 0;

                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    result.RateLimited = true;
                    resetSeconds = GetResetTime(response);
                }

                result.ErrorMessage = BuildErrorMessage(response.StatusCode, result.Body, resetSeconds);

                await TrackMessage(settings, $"{method} {path} failed: status {result.StatusCode}, error: {result.ErrorMessage}{Environment.NewLine}Response body: {result.Body}");

                // Only a rate-limited response is retried, and only while attempts remain, so
                // interactive calls return the 429 result directly.
                if (!result.RateLimited || attempt == attempts)
                    return result;

                // The wait is kept between 1 and 60 seconds, so a reset of 0 waits 1 second and
                // 120 waits 60, while the error message still shows the unclamped value.
                var wait = Math.Clamp(resetSeconds, 1, 60);
                await TrackMessage(settings, $"{method} {path} hit rate limit (HTTP 429). Waiting {wait} seconds...");
                await Task.Delay(TimeSpan.FromSeconds(wait));
            }
            catch (OperationCanceledException)
            {
                // The timeout token's cancellation ends up here, and no retry follows; StatusCode
                // stays at its default because no response arrived.
                result = new ShipStationApiResponse { ErrorMessage = $"No response from ShipStation within {timeout} seconds." };
                await TrackMessage(settings, $"{method} {path} failed: {result.ErrorMessage}");
                return result;
            }
            catch (HttpRequestException exception)
            {
                // Connection-level failures are reported with the exception text and are not
                // retried.
                result = new ShipStationApiResponse { ErrorMessage = $"ShipStation request failed: {exception.Message}" };
                await TrackMessage(settings, $"{method} {path} failed: {result.ErrorMessage}");
                return result;
            }
        }

        return result;
    }

    #endregion
}
