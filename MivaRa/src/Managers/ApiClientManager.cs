using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MivaRa.Managers
{
    /// <summary>
    /// Calls the REST back end named by Settings.Server, with JSON bodies. A call made for a
    /// project sends the project's key in the X-Api-Key header. Any failure, an answer with a
    /// failed status included, is thrown as ApiClientException.
    /// </summary>
    public class ApiClientManager
    {
        public static readonly ApiClientManager Instance = new ApiClientManager();

        private const string ApiKeyHeader = "X-Api-Key";

        private readonly HttpClient _client = new HttpClient();

        private ApiClientManager() { }

        /// <summary>
        /// Read on every call, so a changed server setting takes effect at once. A bare host name,
        /// such as the default, is reached over https; a server that names its own scheme, such
        /// as http://localhost:5000, is used as it is.
        /// </summary>
        private static Uri BaseAddress
        {
            get
            {
                var server = Settings.Instance.Server.Trim();
                if (!server.Contains("://"))
                    server = "https://" + server;

                return new Uri(server.TrimEnd('/') + "/");
            }
        }

        public async Task<T> GetAsync<T>(string path, string apiKey)
        {
            using (var response = await SendAsync(HttpMethod.Get, path, apiKey, null))
            {
                return await ReadAsync<T>(response);
            }
        }

        public async Task<T> PostAsync<T>(string path, string apiKey, object data)
        {
            using (var response = await SendAsync(HttpMethod.Post, path, apiKey, data))
            {
                return await ReadAsync<T>(response);
            }
        }

        /// <summary>
        /// The caller disposes the response.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(string path, string apiKey, object data)
        {
            return SendAsync(HttpMethod.Post, path, apiKey, data);
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string apiKey, object data)
        {
            HttpResponseMessage response;
            using (var request = new HttpRequestMessage(method, new Uri(BaseAddress, path)))
            {
                if (apiKey != null)
                    request.Headers.Add(ApiKeyHeader, apiKey);

                // Without data the request goes without a body.
                if (data != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                try
                {
                    response = await _client.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    throw new ApiClientException(0, $"{method} {path}: {ex.Message}", ex);
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                var statusCode = response.StatusCode;
                var message = $"{method} {path}: {(int)statusCode} {response.ReasonPhrase}";
                response.Dispose();
                throw new ApiClientException(statusCode, message);
            }

            return response;
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync();

            // Versions come as strings such as "2.0.0.0".
            return JsonConvert.DeserializeObject<T>(json, new VersionJsonConverter());
        }
    }
}
