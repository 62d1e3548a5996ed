/*
 * Fetches a URL as text, trying a fixed number of times with a fixed pause between tries. Each
 * helper builds and keeps its own HttpClient.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace _tellaLio.Helpers
{
    internal class HttpClientHelper
    {
        private readonly HttpClient _httpClient;
        private readonly int _maxRetries;
        private readonly TimeSpan _delay;

        public HttpClientHelper(int maxRetries = 3, TimeSpan? delay = default)
        {
            _httpClient = new HttpClient();
            _maxRetries = maxRetries;
            // A null delay falls back to one second.
            _delay = delay ?? TimeSpan.FromSeconds(1);
        }

        public async Task<string> GetAsyncWithRetry(string url)
        {
            int retryCount = 0;
            // With the default of 3, there are at most three requests and two pauses. With zero or
            // less, no request is made.
            while (retryCount < _maxRetries)
            {
                try
                {
                    var response = await _httpClient.GetAsync(url);
                    // A non-success status is retried the same way as an HttpRequestException.
                    // Other exception types are not caught here.
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch (HttpRequestException)
                {
                }

                // 如果请求失败，等待一段时间再重试
                if (retryCount < _maxRetries - 1)
                {
                    await Task.Delay(_delay);
                }

                retryCount++;
            }
            // The empty string is the only sign that every try failed.
            return "";
        }
    }

}
