/*
 * Works out the plugin's licence state by posting JSON to a server whose base URL comes from the
 * KLAVIYO_LICENSE_URL environment variable. GetLicenseStatusAsync caches the status on the
 * instance: it registers the saved serial number when there is one, and otherwise asks for a
 * trial, deriving the status from the trialEnd it returns. Failures are collected in _errors and
 * every exchange is appended to _debug, and these fields are shared by all methods of the
 * instance. RefreshRegisterAsync clears the cache and errors and asks again. RenewTrialPeriodAsync
 * extends the trial and drops the cached status, so the next call asks again.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.KlaviyoConnector
{
    /// <summary>
    /// Represents the plugin's licence service: the serial number and the trial period are granted by the vendor's
    /// licence server, whose address is the setting KLAVIYO_LICENSE_URL
    /// </summary>
    public class TestDataPlugin
    {
        #region Fields

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ISettingService _settingService;
        private readonly List<string> _errors = new();
        private readonly StringBuilder _debug = new();
        /// <summary>
        /// Null means the licence has not been checked yet.
        /// </summary>
        private LicenseStatus? _licenseStatus;
        /// <summary>
        /// The trialEnd text from the last trial answer, or "" when there was none.
        /// </summary>
        private string _trialPeriodEnd = "";

        #endregion

        #region Ctor

        public TestDataPlugin(IHttpClientFactory httpClientFactory, ISettingService settingService)
        {
            _httpClientFactory = httpClientFactory;
            _settingService = settingService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Loads the settings without a store id; a null serial number becomes "".
        /// </summary>
        private async Task<string> GetSerialNumberAsync() =>
            (await _settingService.LoadSettingAsync<KlaviyoConnectorSettings>()).SerialNumber ?? "";

        /// <summary>
        /// Asks the licence server; returns its answer, or null when it refuses or cannot be reached (the reason goes to the errors)
        /// </summary>
        private async Task<JObject> AskLicenseServerAsync(string method, string serialNumber)
        {
            var url = Environment.GetEnvironmentVariable("KLAVIYO_LICENSE_URL");
            // The method is appended straight to the base URL with no separator, so a base ending
            // in / with method trial/extend gives <base>trial/extend.
            var request = JsonConvert.SerializeObject(new { serialNumber, storeUrl = await GetStoreUrlAsync(), plugin = PluginLog.SystemName });
            // Logged before the URL check, so the debug text records the request even when no
            // server is configured.
            _debug.AppendLine($"Licence server {url}{method}: {request}");

            if (string.IsNullOrWhiteSpace(url))
            {
                _errors.Add($"The licence server could not be asked for {method}: no licence server is set");
                return null;
            }

            try
            {
                var response = await _httpClientFactory.CreateClient().PostAsync(url + method, new StringContent(request, Encoding.UTF8, MimeTypes.ApplicationJson));
                var content = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"Response {(int)response.StatusCode}: {content}");

                // The body is parsed before the status is checked, so a non-JSON reply throws
                // here, lands in the catch and becomes a could-not-be-asked error.
                var answer = JObject.Parse(content);
                if (response.IsSuccessStatusCode)
                    return answer;

                // The serial-number part is left out when the serial is "", for example "The
                // licence server refused trial: <error>".
                _errors.Add($"The licence server refused {method}{(serialNumber == "" ? "" : $" (serial number {serialNumber})")}: {answer["error"]}");
            }
            catch (Exception ex)
            {
                _debug.AppendLine($"Exception: {ex.Message}");
                _errors.Add($"The licence server could not be asked for {method}: {ex.Message}");
            }

            return null;
        }

        #endregion

        #region Methods

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            if (_licenseStatus.HasValue)
                return _licenseStatus.Value;

            var serialNumber = await GetSerialNumberAsync();
            // Registration is tried only with a non-blank serial. A blank serial, or a refused
            // registration, falls through to a trial request with the same serial.
            if (!string.IsNullOrWhiteSpace(serialNumber) && await AskLicenseServerAsync("register", serialNumber) != null)
                _licenseStatus = LicenseStatus.Registered;
            else
            {
                var trial = await AskLicenseServerAsync("trial", serialNumber);
                // Both a null answer and a missing trialEnd leave "".
                _trialPeriodEnd = (string)trial?["trialEnd"] ?? "";
                // An empty or unparsable trialEnd, or one not later than now, gives TrialExpired.
                _licenseStatus = DateTime.TryParse(_trialPeriodEnd, out var trialEnd) && trialEnd > DateTime.UtcNow
                    ? LicenseStatus.Unregistered
                    : LicenseStatus.TrialExpired;
            }

            return _licenseStatus.Value;
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var licenseStatus = await GetLicenseStatusAsync();
            if (licenseStatus == LicenseStatus.Registered)
                return "";

            var message = licenseStatus == LicenseStatus.TrialExpired
                ? "Klaviyo Connector: the trial period has expired, enter a serial number."
                : $"Klaviyo Connector: trial period until {_trialPeriodEnd}, enter a serial number.";

            // The status message comes first, then every collected error, all joined with single
            // spaces; a registered licence gives "" even if errors were collected.
            return string.Join(" ", _errors.Prepend(message));
        }

        public async Task<string> GetStoreUrlAsync()
        {
            // Resolves through EngineContext, so EngineContext.Current.ServiceProvider must
            // already be set.
            Store store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
            string url = store.Url;
            if (string.IsNullOrWhiteSpace(url))
                return "";
            url = url.ToLower().Trim();
            if (store.SslEnabled && !url.StartsWith("https://"))
            {
                url = url.Replace("http://", "https://");
            }
            return url;
        }

        public string GetTrialPeriodEnd() => _trialPeriodEnd;

        public async Task RefreshRegisterAsync()
        {
            _licenseStatus = null;
            _errors.Clear();
            await GetLicenseStatusAsync();
        }

        /// <summary>
        /// On failure the cached status is kept and false is returned; on success the next
        /// GetLicenseStatusAsync asks the server again.
        /// </summary>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            _errors.Clear();
            if (await AskLicenseServerAsync("trial/extend", await GetSerialNumberAsync()) == null)
                return false;

            _licenseStatus = null;
            return true;
        }

        public string GetDebug() => _debug.ToString();

        public bool HasErrors() => _errors.Any();

        /// <summary>
        /// Returns the live list, so a caller's changes alter the instance's errors.
        /// </summary>
        public IList<string> GetErrors() => _errors;

        #endregion
    }
}
