/*
 * Decides this plugin's licence state by posting the store URL, the saved serial number and an
 * action to the licence server, then reading back a JSON answer. AskAsync carries out every
 * exchange and records its side results: an error when the answer does not grant, a debug note
 * when nothing readable came back, and the latest trial end. The status and message getters share
 * one cached "status" answer, which is fetched on first use. Renewing or registering runs its own
 * exchange and clears that cache, so the next getter asks the server again.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Shipping.ShipStation;

/// <summary>
/// Licence manager: asks the licence server (host configuration "Licence:ServerUrl") about this store's URL and
/// serial number. Only a granting answer grants; a refusal or no answer is TrialExpired (no serial) or Expired.
/// Protocol: POST JSON {storeUrl, serialNumber, action: "status"|"renew"|"register"}
///        →  JSON {granted, status, message, trialEnd}.
/// </summary>
public class TestDataPlugin
{
    public const string ServerUrlKey = "Licence:ServerUrl";

    /// <summary>
    /// Used as both the error and the message whenever no answer object could be read, whether the
    /// URL was missing, the call failed or the body was empty.
    /// </summary>
    private const string NoAnswer = "No answer from the licence server.";

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    /// <summary>
    /// Cleared at the start of every exchange, so it holds at most one message: the one from the
    /// last non-granting answer.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Cached result of the first "status" exchange. A null answer is cached too, so a silent
    /// server is not asked again until renewal or registration resets _answered.
    /// </summary>
    private LicenceAnswer _answer;
    private bool _answered;
    private string _debug;
    /// <summary>
    /// Kept across exchanges: only a non-empty TrialEnd replaces it, so a later answer without one
    /// leaves the earlier date in place.
    /// </summary>
    private string _trialEnd;

    public TestDataPlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    private class LicenceAnswer
    {
        public bool Granted { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string TrialEnd { get; set; }
    }

    /// <summary>
    /// One exchange with the licence server; null when it gave no readable answer.
    /// </summary>
    private async Task<LicenceAnswer> AskAsync(string action)
    {
        _errors.Clear();
        _debug = null;

        var serverUrl = _configuration[ServerUrlKey];
        var serialNumber = await GetSerialNumberAsync();
        var storeUrl = await GetStoreUrlAsync();

        LicenceAnswer answer = null;
        if (string.IsNullOrWhiteSpace(serverUrl))
            _debug = $"Licence server: {ServerUrlKey} is not configured.";
        else
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { storeUrl, serialNumber, action });
                // One 10-second budget covers both the POST and the body read. A timeout surfaces
                // as an exception, which the catch below handles.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var response = await _httpClientFactory.CreateClient().PostAsync(serverUrl,
                    new StringContent(body, Encoding.UTF8, "application/json"), cancellation.Token);
                // HttpClient does not throw on error status codes, so a refusal sent with, say,
                // HTTP 403 is still read and parsed here.
                var text = await response.Content.ReadAsStringAsync(cancellation.Token);

                // A body that is not JSON makes this throw and ends up in the catch; an empty body
                // yields null.
                answer = JsonConvert.DeserializeObject<LicenceAnswer>(text);
                if (answer == null)
                    _debug = $"Licence server {serverUrl}: HTTP {(int)response.StatusCode}, empty answer.";
            }
            catch (Exception exception)
            {
                _debug = $"Licence server {serverUrl}: no answer ({exception.Message}).";
            }
        }

        if (answer?.Granted != true)
            _errors.Add(answer?.Message ?? NoAnswer);

        if (!string.IsNullOrEmpty(answer?.TrialEnd))
            _trialEnd = answer.TrialEnd;

        return answer;
    }

    private async Task<string> GetSerialNumberAsync()
    {
        var settings = await _settingService.LoadSettingAsync<ShipStationConnectorSettings>();

        return settings.SerialNumber ?? string.Empty;
    }

    private async Task<LicenceAnswer> GetAnswerAsync()
    {
        if (!_answered)
        {
            _answer = await AskAsync("status");
            _answered = true;
        }

        return _answer;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var answer = await GetAnswerAsync();

        // Any non-granting answer is mapped by the serial: a blank serial gives TrialExpired,
        // otherwise Expired.
        if (answer?.Granted != true)
            return string.IsNullOrWhiteSpace(await GetSerialNumberAsync()) ? LicenseStatus.TrialExpired : LicenseStatus.Expired;

        // Status matches enum names case-insensitively, so a granted answer with status "expired"
        // gives Expired. A missing or unknown status falls back to Valid.
        return Enum.TryParse<LicenseStatus>(answer.Status, true, out var status) ? status : LicenseStatus.Valid;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var answer = await GetAnswerAsync();

        if (answer?.Granted != true)
            return answer?.Message ?? NoAnswer;

        return answer.Message;
    }

    /// <summary>
    /// Asks the licence server for a trial extension.
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await AskAsync("renew");
        // Drops the cached status so the next status or message call asks the server again.
        _answered = false;

        return answer?.Granted == true;
    }

    /// <summary>
    /// Asks the licence server to register the saved serial number.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        await AskAsync("register");
        _answered = false;
    }

    public string GetDebug()
    {
        return _debug;
    }

    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors.ToList();
    }

    public string GetTrialPeriodEnd()
    {
        return _trialEnd;
    }

    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();

        return store.Url;
    }
}
