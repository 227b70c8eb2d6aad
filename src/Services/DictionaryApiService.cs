using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ZalraTor.Models;

namespace ZalraTor.Services
{
    /// <summary>
    /// Looks words up on the dictionary server at SettingsManager.Instance.DictionaryApiUrl.
    /// </summary>
    public class DictionaryApiService
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Returns null when the server cannot be reached; the server's own errors come back in
        /// ErrorCode and ErrorMessage, and an HTTP error status is thrown.
        /// </summary>
        public async Task<DictionaryResponse?> SearchWordAsync(string word, string sourceCode, string targetCode)
        {
            var url = $"{SettingsManager.Instance.DictionaryApiUrl}?word={Uri.EscapeDataString(word)}" +
                      $"&from={Uri.EscapeDataString(sourceCode)}&to={Uri.EscapeDataString(targetCode)}";
            try
            {
                return await _httpClient.GetFromJsonAsync<DictionaryResponse>(url, JsonSerializerOptions.Web);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == null)
            {
                Console.WriteLine($"⚠️ Dictionary server unreachable: {ex.Message}");
                return null;
            }
        }
    }
}
