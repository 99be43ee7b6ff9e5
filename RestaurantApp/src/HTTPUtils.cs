namespace RestaurantApp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// REST client of one back end: relative paths are appended to the base URL, every request
    /// carries the Basic key:secret authorization (when a key is given), the access token and the
    /// added headers. A response that is not 2xx throws HTTPException with its body and status.
    /// </summary>
    public class HTTPUtils
    {
        public enum HTTPMETHOD
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private static HTTPUtils PhotoClient;

        private readonly string BaseUrl;
        private readonly string ApiKey;
        private readonly string ApiSecret;
        private readonly bool OfflineMode;
        private readonly bool LogRequests;
        private readonly HttpClient Client;
        private readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        /// <summary>
        /// Folder under which request logs (HTTP_LOGS) and offline copies (OFFLINE) are kept.
        /// </summary>
        public string LogPath { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "RestaurantApp");

        /// <summary>
        /// offlineMode keeps a copy of each GET answer and gives it back when the back end cannot
        /// be reached; logRequests writes a line per request under LogPath/HTTP_LOGS.
        /// </summary>
        public HTTPUtils(string baseUrl, string apiKey, string apiSecret, bool offlineMode, bool logRequests, int timeoutSeconds = 30)
        {
            BaseUrl = baseUrl;
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            OfflineMode = offlineMode;
            LogRequests = logRequests;
            Client = new HttpClient() { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            Reset();
            if (apiKey != null)
            {
                PhotoClient = this;
            }
        }

        /// <summary>
        /// A copy with the same address, credentials and headers, and another timeout.
        /// </summary>
        public HTTPUtils Clone(int secs)
        {
            var clone = new HTTPUtils(BaseUrl, ApiKey, ApiSecret, OfflineMode, LogRequests, secs);
            foreach (var header in Headers)
            {
                clone.Headers[header.Key] = header.Value;
            }
            return clone;
        }

        /// <summary>
        /// Drops every added header and installs the given access token, if any.
        /// </summary>
        public void Reset(string accessToken = null)
        {
            Headers.Clear();
            if (accessToken != null)
            {
                AddHeader("AccessToken", accessToken);
            }
        }

        public void AddHeader(string name, string value)
        {
            Headers[name] = value;
        }

        public void RemoveHeader(string name)
        {
            Headers.Remove(name);
        }

        public string GetOfflineFilePath(string relativePath)
        {
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BaseUrl + relativePath)));
            return Path.Combine(LogPath, "OFFLINE", hash);
        }

        public async Task<string> restResponseAsync(HTTPMETHOD method, string relativePath, HttpContent content = null, bool log = true)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(method.ToString()), BaseUrl + relativePath) { Content = content })
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (ApiKey != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ApiKey + ":" + ApiSecret)));
                }
                foreach (var header in Headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                HttpResponseMessage response;
                try
                {
                    response = await Client.SendAsync(request).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (OfflineMode && method == HTTPMETHOD.GET && File.Exists(GetOfflineFilePath(relativePath)))
                {
                    return File.ReadAllText(GetOfflineFilePath(relativePath));
                }
                using (response)
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (LogRequests && log)
                    {
                        Directory.CreateDirectory(Path.Combine(LogPath, "HTTP_LOGS"));
                        File.AppendAllText(Path.Combine(LogPath, "HTTP_LOGS", $"{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:O} {method} {relativePath} {(int)response.StatusCode}{Environment.NewLine}");
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HTTPException(body, response.StatusCode);
                    }
                    if (OfflineMode && method == HTTPMETHOD.GET)
                    {
                        Directory.CreateDirectory(Path.Combine(LogPath, "OFFLINE"));
                        File.WriteAllText(GetOfflineFilePath(relativePath), body);
                    }
                    return body;
                }
            }
        }

        public string restResponse(HTTPMETHOD method, string relativePath, HttpContent content = null, bool log = true)
        {
            return restResponseAsync(method, relativePath, content, log).GetAwaiter().GetResult();
        }

        public string getRestResponse(string relativePath)
        {
            return restResponse(HTTPMETHOD.GET, relativePath);
        }

        public string postRestResponse(string relativePath, HttpContent content = null, bool log = true)
        {
            return restResponse(HTTPMETHOD.POST, relativePath, content, log);
        }

        public string putRestResponse(string relativePath, HttpContent content = null, bool log = true)
        {
            return restResponse(HTTPMETHOD.PUT, relativePath, content, log);
        }

        public string deleteRestResponse(string relativePath, HttpContent content = null, bool log = true)
        {
            return restResponse(HTTPMETHOD.DELETE, relativePath, content, log);
        }

        public async Task<T> GetRestResponseAsync<T>(string relativePath)
        {
            return Utils.Deserialize<T>(await restResponseAsync(HTTPMETHOD.GET, relativePath).ConfigureAwait(false));
        }

        /// <summary>
        /// Sends the photo of a client to the back end of the last client made with a key, and
        /// gives the name under which it was stored.
        /// </summary>
        public static string UploadPhoto(byte[] data, long clientId)
        {
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(data), "file", $"{clientId}.jpg");
            return PhotoClient.postRestResponse($"api/client/UploadPhoto?clientId={clientId}", content)?.Replace("\"", "");
        }
    }
}
