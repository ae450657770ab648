/*
 * Sends HTTP requests to the server whose base address comes from settings, adding the stored user
 * token as a Bearer header when there is one. GET and JSON POST return the response body only on a
 * success status, while the file upload returns whatever body it gets; all of them return null
 * instead of throwing. IsLoggedInMemberAsync builds on GetAsync to read the member flag from the
 * profile response.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TeltaVel.Windows.Helpers
{
    public static class ApiClient
    {
        /// <summary>
        /// Read on every request, so a changed server address takes effect on the next call; paths
        /// are joined by plain concatenation, as in base plus "/user/profile".
        /// </summary>
        private static string BaseUrl => SettingsHelper.GetApiBaseUrl();

        private static readonly HttpClient _client;

        static ApiClient()
        {
            // One client serves every request; a request running past 10 seconds is cancelled, and
            // the resulting exception is caught below, so the method returns null.
            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        public static async Task<string?> GetAsync(string path)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
                var token = SettingsHelper.GetUserToken();
                // An empty or missing token sends the request without an Authorization header.
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = await _client.SendAsync(req);
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync();
            }
            catch { }
            // Reached for non-success status codes, timeouts, network errors and malformed URLs
            // alike, so callers cannot tell these cases apart.
            return null;
        }

        public static async Task<string?> PostAsync(string path, string jsonBody)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
                var token = SettingsHelper.GetUserToken();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var response = await _client.SendAsync(req);
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Post a file to the API using multipart/form-data.
        /// </summary>
        public static async Task<string?> PostFileAsync(string path, string filePath, string fieldName = "file")
        {
            try
            {
                using var form = new MultipartFormDataContent();
                // The file is streamed rather than read into memory; a missing or locked file
                // throws here and the method returns null.
                var fileContent = new StreamContent(System.IO.File.OpenRead(filePath));
                var fileName = System.IO.Path.GetFileName(filePath);
                var contentType = GetMimeType(fileName);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                form.Add(fileContent, fieldName, fileName);

                var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
                var token = SettingsHelper.GetUserToken();
                if (!string.IsNullOrEmpty(token))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                req.Content = form;
                var response = await _client.SendAsync(req);
                // There is no status check here, so an error response body reaches the caller just
                // like a successful one.
                return await response.Content.ReadAsStringAsync();
            }
            catch { return null; }
        }

        /// <summary>
        /// 判断是否已登录且为会员
        /// </summary>
        public static async Task<bool?> IsLoggedInMemberAsync()
        {
            var token = SettingsHelper.GetUserToken();
            // Null means "unknown": no token, a failed request, a code other than 200, no data
            // object, or unparsable JSON.
            if (string.IsNullOrEmpty(token)) return null;

            var json = await GetAsync("/user/profile");
            if (json == null) return null;

            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("code", out var c) && c.GetInt32() == 200)
                {
                    if (doc.RootElement.TryGetProperty("data", out var d))
                    {
                        // Example: {"code":200,"data":{"is_member":1}} gives true; is_member 0 or
                        // absent gives false; a non-numeric is_member makes GetInt32 throw, and
                        // the catch turns that into null.
                        return d.TryGetProperty("is_member", out var m) && m.GetInt32() == 1;
                    }
                }
            }
            catch { }
            return null;
        }

        private static string GetMimeType(string fileName)
        {
            // Lower-casing maps "PHOTO.JPG" to image/jpeg; a name without an extension gives an
            // empty string and falls to application/octet-stream.
            var ext = System.IO.Path.GetExtension(fileName)?.ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }
    }
}
