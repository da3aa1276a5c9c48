/*
 * Works out the licence state from three inputs: the serial number in KlarnaCheckoutSettings, a
 * licence server whose address comes from configuration, and a trial start date stored as a
 * setting. GetLicenseStatusAsync asks the server to register a serial only when the static answer
 * cache, which is shared by all instances for the life of the process, has no entry for it. It
 * falls back to the trial window when no confirmed answer exists. Refusals collect in a
 * per-instance error list. The trial end found by the last check feeds GetTrialPeriodEnd and the
 * licence message, so a status check must run before those are read.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.KlarnaCheckout;

/// <summary>
/// The plug-in's licence and trial check: a trial from the first install, then a serial number that only the
/// vendor's licence server can confirm
/// </summary>
public class TestDataPlugin
{
    #region Fields

    /// <summary>
    /// The licence server's last answer per serial number, for this process
    /// </summary>
    private static readonly ConcurrentDictionary<string, ServerAnswer> _answers = new();

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    private readonly List<string> _errors = new();
    private string _debug = string.Empty;
    private DateTime? _trialEndUtc;

    #endregion

    #region Ctor

    public TestDataPlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Confirmed is true only when the HTTP status is a success and the reply's Success flag is
    /// true.
    /// </summary>
    private sealed record ServerAnswer(bool Confirmed, string Message);

    private sealed class ServerReply
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The end is the stored start plus KlarnaDefaults.TrialPeriodDays, kept in _trialEndUtc for
    /// GetTrialPeriodEnd. No stored start gives null, which GetLicenseStatusAsync treats as
    /// expired.
    /// </summary>
    private async Task<DateTime?> GetTrialEndAsync()
    {
        var start = await _settingService.GetSettingByKeyAsync<DateTime?>(KlarnaDefaults.TrialStartSettingKey);
        _trialEndUtc = start?.AddDays(KlarnaDefaults.TrialPeriodDays);
        return _trialEndUtc;
    }

    private async Task<string> GetSerialNumberAsync()
    {
        var settings = await _settingService.LoadSettingAsync<KlarnaCheckoutSettings>();
        // Settings are loaded without a store id. A null serial becomes empty, which callers treat
        // as no serial.
        return settings.SerialNumber?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Asks the licence server; only its explicit success confirms. Refusals and failures become the errors.
    /// </summary>
    private async Task<ServerAnswer> AskServerAsync(string action, string serialNumber)
    {
        var serverUrl = _configuration[KlarnaDefaults.LicenceServerSetting];
        ServerAnswer answer;
        // Without a configured address no request is made, and the unconfirmed answer still lands
        // in the errors.
        if (string.IsNullOrWhiteSpace(serverUrl))
            answer = new ServerAnswer(false, "No licence server is configured.");
        else
        {
            try
            {
                var client = _httpClientFactory.CreateClient();
                // A trailing slash on the configured address is dropped, so exactly one slash
                // comes before the action name.
                var response = await client.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/" + action, new
                {
                    serialNumber,
                    storeUrl = await GetStoreUrlAsync(),
                    systemName = PluginLog.SystemName
                });
                // A body that is not JSON throws and is reported by the catch below as an
                // unreachable server.
                var reply = await response.Content.ReadFromJsonAsync<ServerReply>();
                answer = new ServerAnswer(response.IsSuccessStatusCode && reply?.Success == true,
                    reply?.Message ?? $"The licence server answered {(int)response.StatusCode}.");
                // _debug keeps only the latest exchange, for GetDebug.
                _debug = $"Licence server {action}: {(int)response.StatusCode} {reply?.Message}";
            }
            catch (Exception exception)
            {
                answer = new ServerAnswer(false, $"The licence server could not be reached: {exception.Message}");
                _debug = $"Licence server {action}: {exception}";
            }
        }

        // Every unconfirmed answer is appended, so repeated calls on one instance can add the same
        // text again.
        if (!answer.Confirmed)
            _errors.Add(answer.Message);

        return answer;
    }

    #endregion

    #region Methods

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var serialNumber = await GetSerialNumberAsync();
        ServerAnswer answer = null;
        if (!string.IsNullOrEmpty(serialNumber))
        {
            // A cached answer, including a refusal, is reused without a request until
            // RefreshRegisterAsync overwrites it.
            if (!_answers.TryGetValue(serialNumber, out answer))
                answer = _answers[serialNumber] = await AskServerAsync("register", serialNumber);
            if (answer.Confirmed)
                return LicenseStatus.Registered;
            // A cache hit skips AskServerAsync, so the cached refusal is added here; the check
            // keeps the text from being added twice.
            if (!_errors.Contains(answer.Message))
                _errors.Add(answer.Message);
        }

        // The trial is checked only when no confirmed answer exists, and expiry outranks a bad
        // serial.
        var trialEnd = await GetTrialEndAsync();
        if (trialEnd == null || DateTime.UtcNow >= trialEnd)
            return LicenseStatus.TrialExpired;

        // A null answer means no serial is stored, so the store is Unregistered. A refused serial
        // still inside the trial gives BadSerialNumber.
        return answer == null ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status == LicenseStatus.Registered)
            return string.Empty;

        // The resource key is the prefix followed by the enum name, for example the prefix plus
        // "TrialExpired". Its placeholder receives the trial end.
        var message = await _localizationService.GetResourceAsync(KlarnaDefaults.LicenceMessageResourcePrefix + status);
        return string.Format(message, GetTrialPeriodEnd());
    }

    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        return store?.Url ?? string.Empty;
    }

    /// <summary>
    /// The trial's end as the last status check found it
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        // The result is empty when the last check never reached the trial step or found no start
        // date.
        return _trialEndUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }

    /// <summary>
    /// Registers the stored serial number with the licence server again
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
            return;

        // The cache entry is overwritten whatever the server answers.
        _answers[serialNumber] = await AskServerAsync("register", serialNumber);
    }

    /// <summary>
    /// Asks the licence server to extend the trial; a confirmed extension starts a new trial period
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await AskServerAsync("trial", await GetSerialNumberAsync());
        // Only a confirmed extension resets the trial start to now, so the next status check
        // counts the trial period from this moment.
        if (answer.Confirmed)
            await _settingService.SetSettingAsync(KlarnaDefaults.TrialStartSettingKey, DateTime.UtcNow);

        return answer.Confirmed;
    }

    public string GetDebug()
    {
        return _debug;
    }

    #endregion
}
