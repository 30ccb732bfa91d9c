using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Tax.TaxJar;

/// <summary>
/// Represents the licence check of the plugin: asks the licence server and keeps its answer
/// </summary>
public class TestDataPlugin
{
    #region Nested classes

    /// <summary>
    /// Represents the licence state told by an exchange with the licence server
    /// </summary>
    protected class LicenseInfo
    {
        public LicenseStatus Status { get; set; }

        public bool IsGranted => Status is LicenseStatus.Valid or LicenseStatus.Trial;

        public string TrialEnd { get; set; }

        public List<string> Errors { get; } = [];

        public string Debug { get; set; }
    }

    #endregion

    #region Fields

    protected readonly TaxJarSettings _taxJarSettings;
    protected readonly IHttpClientFactory _httpClientFactory;
    protected readonly ILocalizationService _localizationService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreContext _storeContext;
    protected LicenseInfo _licenseInfo;

    #endregion

    #region Ctor

    public TestDataPlugin(TaxJarSettings taxJarSettings,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext)
    {
        _taxJarSettings = taxJarSettings;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Asks the licence server; any refusal or failure gives a blocking status
    /// </summary>
    /// <param name="action">Licence server action: "check" or "trial"</param>
    /// <returns>Licence state</returns>
    protected async Task<LicenseInfo> RequestLicenseAsync(string action)
    {
        var serialNumber = _taxJarSettings.SerialNumber?.Trim() ?? string.Empty;
        var info = new LicenseInfo
        {
            Status = string.IsNullOrEmpty(serialNumber) ? LicenseStatus.TrialExpired : LicenseStatus.Expired
        };

        var url = TaxJarDefaults.LicenseServerUrl + action;
        var requestBody = JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["serial_number"] = serialNumber,
            ["store_url"] = await GetStoreUrlAsync(),
            ["system_name"] = TaxJarDefaults.SystemName,
            ["version"] = _taxJarSettings.Version
        });
        var debug = new StringBuilder($"POST {url}{Environment.NewLine}Request: {requestBody}{Environment.NewLine}");

        try
        {
            var httpClient = _httpClientFactory.CreateClient();
            httpClient.Timeout = TimeSpan.FromSeconds(TaxJarDefaults.RequestTimeout);
            using var content = new StringContent(requestBody, Encoding.UTF8, MimeTypes.ApplicationJson);
            using var response = await httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();
            debug.Append($"Status code: {(int)response.StatusCode}{Environment.NewLine}Response: {responseBody}");

            //an unreadable answer blocks like a refusal
            JObject answer;
            try
            {
                answer = JObject.Parse(responseBody);
            }
            catch (JsonException)
            {
                answer = null;
            }

            var status = answer?.Value<string>("status")?.Trim().ToLowerInvariant();
            var trialEndText = answer?.Value<string>("trial_end");
            if (response.IsSuccessStatusCode && status == "valid")
                info.Status = LicenseStatus.Valid;
            else if (response.IsSuccessStatusCode && status == "trial" &&
                DateTime.TryParseExact(trialEndText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var trialEnd))
            {
                info.TrialEnd = trialEndText;
                info.Status = trialEnd.Date < DateTime.UtcNow.Date ? LicenseStatus.TrialExpired : LicenseStatus.Trial;
                if (info.Status == LicenseStatus.TrialExpired)
                    info.Errors.Add($"The trial period ended on {trialEndText}.");
            }
            else
            {
                var reason = string.Join(": ", new[] { answer?.Value<string>("error"), answer?.Value<string>("message") }
                    .Where(text => !string.IsNullOrWhiteSpace(text)));
                info.Errors.Add(!string.IsNullOrEmpty(reason)
                    ? reason
                    : $"Unexpected answer of the licence server (status code {(int)response.StatusCode}).");
            }
        }
        catch (Exception exception)
        {
            debug.Append($"Error: {exception.Message}");
            info.Errors.Add(exception.Message);
        }

        info.Debug = debug.ToString();

        return info;
    }

    /// <summary>
    /// Prepares the cache key of the licence state of the current store
    /// </summary>
    protected async Task<CacheKey> PrepareLicenseCacheKeyAsync() =>
        _staticCacheManager.PrepareKeyForDefaultCache(TaxJarDefaults.LicenseCacheKey, await GetStoreUrlAsync());

    /// <summary>
    /// Caches the licence state (a blocking one for a short time)
    /// </summary>
    protected async Task CacheLicenseInfoAsync(LicenseInfo info)
    {
        var cacheKey = await PrepareLicenseCacheKeyAsync();
        cacheKey.CacheTime = info.IsGranted
            ? TaxJarDefaults.AccountCacheTime
            : TaxJarDefaults.FailedAccountCacheTime;

        await _staticCacheManager.SetAsync(cacheKey, info);
    }

    /// <summary>
    /// Gets the licence state from the cache, else from the licence server
    /// </summary>
    protected async Task<LicenseInfo> GetLicenseInfoAsync()
    {
        if (_licenseInfo != null)
            return _licenseInfo;

        var cacheKey = await PrepareLicenseCacheKeyAsync();
        _licenseInfo = await _staticCacheManager.GetAsync<LicenseInfo>(cacheKey, (LicenseInfo)null);
        if (_licenseInfo != null)
            return _licenseInfo;

        _licenseInfo = await RequestLicenseAsync("check");
        await CacheLicenseInfoAsync(_licenseInfo);

        return _licenseInfo;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync() =>
        (await GetLicenseInfoAsync()).Status;

    /// <summary>
    /// Gets the message about a blocking licence status
    /// </summary>
    /// <returns>Null when the licence is fine, else the message</returns>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var info = await GetLicenseInfoAsync();
        if (info.IsGranted)
            return null;

        return string.Format(await _localizationService.GetResourceAsync("ZENDATRA.TaxJar.License.Message"),
            await _localizationService.GetResourceAsync($"ZENDATRA.TaxJar.License.Status.{info.Status}"),
            string.Join(" ", info.Errors));
    }

    /// <summary>
    /// Gets the URL of the current store (the store the licence is checked for)
    /// </summary>
    public async Task<string> GetStoreUrlAsync() =>
        (await _storeContext.GetCurrentStoreAsync()).Url;

    /// <summary>
    /// Gets the end of the trial period told by the licence server
    /// </summary>
    /// <returns>yyyy-MM-dd, or an empty string</returns>
    public string GetTrialPeriodEnd() =>
        _licenseInfo?.TrialEnd ?? string.Empty;

    /// <summary>
    /// Asks the licence server again (after the serial number is saved)
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        await _staticCacheManager.RemoveAsync(TaxJarDefaults.LicenseCacheKey, await GetStoreUrlAsync());
        _licenseInfo = null;

        await GetLicenseInfoAsync();
    }

    /// <summary>
    /// Asks the licence server for a (new) trial period
    /// </summary>
    /// <returns>Whether a trial or licence is granted</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        _licenseInfo = await RequestLicenseAsync("trial");
        if (!_licenseInfo.IsGranted)
            return false;

        await CacheLicenseInfoAsync(_licenseInfo);

        return true;
    }

    /// <summary>
    /// Gets the last exchange with the licence server
    /// </summary>
    public string GetDebug() =>
        _licenseInfo?.Debug ?? string.Empty;

    /// <summary>
    /// Gets a value indicating whether the licence server told errors
    /// </summary>
    public bool HasErrors() =>
        _licenseInfo?.Errors.Any() == true;

    /// <summary>
    /// Gets the errors told by the licence server
    /// </summary>
    public IList<string> GetErrors() =>
        _licenseInfo?.Errors ?? [];

    #endregion
}
