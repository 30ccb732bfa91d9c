using Microsoft.Net.Http.Headers;
using Nop.Core;
using System.Net.Http.Headers;
using System.Text;

namespace MelveVo.Plugin.Tax.TaxJar.Services
{
    /// <summary>
    /// Represents TaxJar HTTP client for request sending
    /// </summary>
    public class TaxJarHttpClient
    {
        #region Fields

        protected readonly HttpClient _httpClient;
        protected readonly TaxJarSettings _taxJarSettings;

        #endregion

        #region Ctor

        public TaxJarHttpClient(HttpClient httpClient, TaxJarSettings taxJarSettings)
        {
            httpClient.Timeout = TimeSpan.FromSeconds(TaxJarDefaults.RequestTimeout);

            //add default headers
            httpClient.DefaultRequestHeaders.Add(HeaderNames.UserAgent, TaxJarDefaults.UserAgent);
            httpClient.DefaultRequestHeaders.Add(HeaderNames.Accept, MimeTypes.ApplicationJson);

            _httpClient = httpClient;
            _taxJarSettings = taxJarSettings;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Gets URL
        /// </summary>
        /// <param name="path">Path to combine with base URL</param>
        /// <returns>Combined URL</returns>
        public string GetUrl(string path)
        {
            return new Uri(new Uri(_taxJarSettings.UseSandbox ? TaxJarDefaults.SandboxApiUrl : TaxJarDefaults.ApiUrl), path.TrimStart('/')).ToString();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Send an asynchronous request to the service
        /// </summary>
        /// <param name="method">HTTP method</param>
        /// <param name="path">Request path</param>
        /// <param name="requestBody">Request body (if needed)</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task<(int statusCode, bool isSuccessStatusCode, string content)> SendAsync(HttpMethod method, string path, string requestBody)
        {
            using var request = new HttpRequestMessage(method, GetUrl(path));

            request.Headers.Authorization = new AuthenticationHeaderValue("Token", _taxJarSettings.ApiToken?.Trim());
            request.Headers.Add(TaxJarDefaults.ApiVersionHeader, TaxJarDefaults.ApiVersion);
            if (requestBody != null)
                request.Content = new StringContent(requestBody, Encoding.UTF8, MimeTypes.ApplicationJson);

            //send request
            using var response = await _httpClient.SendAsync(request);

            var content = await response.Content.ReadAsStringAsync();

            return ((int)response.StatusCode, response.IsSuccessStatusCode, content);
        }

        #endregion
    }
}
