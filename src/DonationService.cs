/*
 * Fetches donation progress from the web panel's info endpoint and posts changes to its update
 * endpoint. When no panel URL is set, or the request fails or returns a non-success status, it
 * falls back to a freshly built default record with a 5000 RUB target. The last successful fetch
 * is cached in _currentDonationInfo and reused by GetDonationUrlAsync. The _isUpdating flag stops
 * overlapping fetches. DonationInfoUpdated is raised only after a successful fetch.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvnoRex
{
    /// <summary>
    /// Сервис для работы с донатами и отображением прогресса сбора средств
    /// </summary>
    public class DonationService
    {
        private readonly HttpClient _httpClient;
        private DonationInfo? _currentDonationInfo;
        private bool _isUpdating = false;

        public event EventHandler<DonationInfo>? DonationInfoUpdated;

        public DonationService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(10); // Короткий таймаут
        }

        /// <summary>
        /// URL веб-панели для получения информации о донатах
        /// </summary>
        private string WebPanelUrl => AppSettings.Default.WebPanelUrl;

        /// <summary>
        /// Получает актуальную информацию о донатах с сервера
        /// </summary>
        public async Task<DonationInfo?> GetDonationInfoAsync()
        {
            // While another fetch is still running, this call returns the cached value instead of
            // sending a second request. Before the first success, that cached value is null.
            if (_isUpdating)
                return _currentDonationInfo;

            try
            {
                _isUpdating = true;

                if (string.IsNullOrEmpty(WebPanelUrl))
                {
                    // Если адрес веб-панели не задан, возвращаем данные по умолчанию
                    return GetDefaultDonationInfo();
                }

                // Any trailing slash is trimmed from the panel URL so the path is joined with
                // exactly one slash.
                var fullUrl = WebPanelUrl.TrimEnd('/') + "/api/donation/info";
                var response = await _httpClient.GetAsync(fullUrl);
                
                if (response.IsSuccessStatusCode)
                {
                    var jsonContent = await response.Content.ReadAsStringAsync();
                    var donationInfo = JsonSerializer.Deserialize<DonationInfo>(jsonContent);
                    
                    // Only a successful response updates the cache and notifies subscribers.
                    // Default records are never cached.
                    _currentDonationInfo = donationInfo;
                    DonationInfoUpdated?.Invoke(this, donationInfo!);
                    
                    return donationInfo;
                }
                else
                {
                    await response.Content.ReadAsStringAsync();
                    return GetDefaultDonationInfo();
                }
            }
            catch (Exception)
            {
                // Every exception becomes the default record, including the one thrown when the
                // 10-second timeout expires, so callers get no exception from this method.
                return GetDefaultDonationInfo();
            }
            finally
            {
                // Runs on every path, including the early return for a missing URL, so the flag
                // never stays set.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Обновляет информацию о донатах на сервере
        /// </summary>
        public async Task<bool> UpdateDonationInfoAsync(DonationInfo donationInfo)
        {
            try
            {
                if (string.IsNullOrEmpty(WebPanelUrl))
                {
                    return false;
                }

                // Properties marked JsonIgnore are not serialized. Only the stored fields are
                // sent.
                var json = JsonSerializer.Serialize(donationInfo, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var fullUrl = WebPanelUrl.TrimEnd('/') + "/api/donation/update";
                var response = await _httpClient.PostAsync(fullUrl, content);

                // A successful post does not update _currentDonationInfo, so the cache changes
                // only on the next fetch.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Получает URL для перехода к донату
        /// </summary>
        public async Task<string> GetDonationUrlAsync()
        {
            try
            {
                // A cached non-empty URL is returned without any network call.
                if (_currentDonationInfo != null && !string.IsNullOrEmpty(_currentDonationInfo.DonationUrl))
                {
                    return _currentDonationInfo.DonationUrl;
                }

                var info = await GetDonationInfoAsync();
                // Default info has an empty DonationUrl, so without a panel the fallback is used.
                return string.IsNullOrEmpty(info?.DonationUrl) ? "https://example.com/donate" : info.DonationUrl;
            }
            catch (Exception)
            {
                return "https://example.com/donate";
            }
        }

        /// <summary>
        /// Возвращает информацию о донатах по умолчанию
        /// </summary>
    private DonationInfo GetDefaultDonationInfo()
    {
    // Each call builds a new object stamped with the current local time.
    return new DonationInfo
    {
    TargetAmount = 5000,
    CurrentAmount = 0,
    Currency = "RUB",
    LastUpdated = DateTime.Now,
    IsActive = true,
    Description = "Поддержка сервера"
    };
    }

        public void Dispose()
        {
            // After this, network calls throw inside the try blocks. Fetches then return defaults
            // and updates return false.
            _httpClient?.Dispose();
        }
    }
}
