/*
 * Wraps the licensing REST API in typed async calls over one HttpClient. Each endpoint method
 * builds a request with NewReq, which adds the API key header, an Accept header and an optional
 * JSON body. It then passes the request to SendJsonAsync, which throws on any non-success status
 * and otherwise returns the raw text or the deserialised DTO. Server-scoped license calls take an
 * optional server id and fall back to the one fixed at construction. The DTO classes below map the
 * camelCase JSON of requests and responses.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BriveRio.Client
{
    public class AlsanorLicApiClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _apiKey;
        private readonly string _serverId;

        public AlsanorLicApiClient(string baseUrl, string apiKey, TimeSpan? timeout = null,
            string serverId = null)
        {
            // Only a null or empty base URL is rejected here. A malformed one makes the Uri
            // constructor below throw instead.
            if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentNullException("baseUrl");

            // A null key becomes empty, and NewReq then leaves out the X-Api-Key header.
            _apiKey = apiKey ?? "";
            // When no id is passed, the environment value is used untrimmed, falling back to the
            // machine name only when the variable is unset.
            _serverId = !string.IsNullOrEmpty(serverId)
                ? serverId
                : (Environment.GetEnvironmentVariable("ALSANOR_SERVER_ID") ?? Environment.MachineName);

            _http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/')),
                Timeout = timeout ?? TimeSpan.FromSeconds(7)
            };
        }

        // ---------- Helpers ----------

        public string ServerId => _serverId;

        /// <summary>
        /// path is relative and is resolved against BaseAddress when sent. The body is serialised
        /// with Newtonsoft's default settings.
        /// </summary>
        private HttpRequestMessage NewReq(HttpMethod method, string path, object body = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (!string.IsNullOrEmpty(_apiKey))
                req.Headers.TryAddWithoutValidation("X-Api-Key", _apiKey);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");

            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            return req;
        }

        /// <summary>
        /// Disposes the response before returning. Any non-success status throws with the status
        /// code and body text. A string result gets the raw body, so write calls can ignore it. An
        /// empty body yields default(T), which is null for every DTO and list type used here.
        /// </summary>
        private async Task<T> SendJsonAsync<T>(HttpRequestMessage req)
        {
            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"API error {(int)resp.StatusCode} {resp.ReasonPhrase}: {txt}");

                if (typeof(T) == typeof(string)) return (T)(object)txt;

                if (string.IsNullOrEmpty(txt)) return default(T);
                return JsonConvert.DeserializeObject<T>(txt);
            }
        }

        // ---------- Endpoints ----------

        public async Task EnsureSchemaAsync()
        {
            // Posts with no body and discards the response text.
            var req = NewReq(HttpMethod.Post, "/api/schema/ensure");
            await SendJsonAsync<string>(req).ConfigureAwait(false);
        }

        public async Task<List<ProductDto>> GetProductsAsync()
        {
            var req = NewReq(HttpMethod.Get, "/api/products");
            var list = await SendJsonAsync<List<ProductDto>>(req).ConfigureAwait(false);
            // An empty response body becomes an empty list instead of null.
            return list ?? new List<ProductDto>();
        }

        public async Task<ProductDto> GetProductAsync(string productId)
        {
            // The id is escaped as one path segment, so a null id requests "/api/products/". An
            // empty body returns null.
            var req = NewReq(HttpMethod.Get, "/api/products/" + Uri.EscapeDataString(productId ?? ""));
            return await SendJsonAsync<ProductDto>(req).ConfigureAwait(false);
        }

        public async Task UpsertProductAsync(ProductDto dto)
        {
            var req = NewReq(HttpMethod.Post, "/api/products", dto);
            await SendJsonAsync<string>(req).ConfigureAwait(false);
        }

        public async Task EnsureUserAsync(string steamId)
        {
            var req = NewReq(HttpMethod.Post, "/api/users/" + Uri.EscapeDataString(steamId ?? ""));
            await SendJsonAsync<string>(req).ConfigureAwait(false);
        }

        public Task<LicenseCacheDto> GetLicenseAsync(string steamId, string productId) =>
            GetLicenseAsync(steamId, productId, _serverId);

        /// <summary>
        /// The server id goes in the query string, and a null or empty one falls back to the
        /// constructor's id. Callers get null when the body is empty and an exception on any error
        /// status.
        /// </summary>
        public async Task<LicenseCacheDto> GetLicenseAsync(string steamId, string productId, string serverId)
        {
            var sid = string.IsNullOrEmpty(serverId) ? _serverId : serverId;
            var path = "/api/licenses/" + Uri.EscapeDataString(steamId ?? "") +
                       "/" + Uri.EscapeDataString(productId ?? "") +
                       "?serverId=" + Uri.EscapeDataString(sid);
            var req = NewReq(HttpMethod.Get, path);
            return await SendJsonAsync<LicenseCacheDto>(req).ConfigureAwait(false);
        }

        public Task SaveVerificationAsync(string steamId, string productId, string status, long expUnix,
            string licenseKeyPlainOrNull, string serverIpOrNull) =>
            SaveVerificationAsync(steamId, productId, _serverId, status, expUnix, licenseKeyPlainOrNull,
                serverIpOrNull);

        public async Task SaveVerificationAsync(string steamId, string productId, string serverId, string status,
            long expUnix, string licenseKeyPlainOrNull, string serverIpOrNull)
        {
            var sid = string.IsNullOrEmpty(serverId) ? _serverId : serverId;
            // Writes with PUT and carries the server id in the JSON body instead of the query
            // string.
            var path = "/api/licenses/" + Uri.EscapeDataString(steamId ?? "") +
                       "/" + Uri.EscapeDataString(productId ?? "");

            // The license key is sent exactly as passed, inside the JSON body.
            var body = new SaveVerificationRequest
            {
                Status = status,
                ExpUnix = expUnix,
                LicenseKeyPlain = licenseKeyPlainOrNull,
                ServerIp = serverIpOrNull,
                ServerId = sid
            };

            var req = NewReq(HttpMethod.Put, path, body);
            await SendJsonAsync<string>(req).ConfigureAwait(false);
        }

        public Task UpdateWebhookAsync(string steamId, string productId, string webhookUrlOrNull) =>
            UpdateWebhookAsync(steamId, productId, _serverId, webhookUrlOrNull);

        public async Task UpdateWebhookAsync(string steamId, string productId, string serverId,
            string webhookUrlOrNull)
        {
            var sid = string.IsNullOrEmpty(serverId) ? _serverId : serverId;
            var path = "/api/licenses/" + Uri.EscapeDataString(steamId ?? "") +
                       "/" + Uri.EscapeDataString(productId ?? "") + "/webhook";

            // A null URL is still sent, serialised as JSON null.
            var body = new WebhookUpdateRequest
            {
                WebhookUrl = webhookUrlOrNull,
                ServerId = sid
            };

            var req = NewReq(HttpMethod.Put, path, body);
            await SendJsonAsync<string>(req).ConfigureAwait(false);
        }

        public Task<bool> AnyActiveAsync(string productId) => AnyActiveAsync(productId, _serverId);

        public async Task<bool> AnyActiveAsync(string productId, string serverId)
        {
            var sid = string.IsNullOrEmpty(serverId) ? _serverId : serverId;
            var req = NewReq(HttpMethod.Get,
                "/api/licenses/any_active/" + Uri.EscapeDataString(productId ?? "") +
                "?serverId=" + Uri.EscapeDataString(sid));
            var dto = await SendJsonAsync<BoolDto>(req).ConfigureAwait(false);
            // An empty body gives false, the same result as a negative answer.
            return dto != null && dto.Value;
        }

        public Task<ServerSummaryDto> GetServerSummaryAsync(string productId) =>
            GetServerSummaryAsync(productId, _serverId);

        public async Task<ServerSummaryDto> GetServerSummaryAsync(string productId, string serverId)
        {
            var sid = string.IsNullOrEmpty(serverId) ? _serverId : serverId;
            var req = NewReq(HttpMethod.Get,
                "/api/licenses/summary/" + Uri.EscapeDataString(productId ?? "") +
                "?serverId=" + Uri.EscapeDataString(sid));
            var dto = await SendJsonAsync<ServerSummaryDto>(req).ConfigureAwait(false);
            // Never returns null; an empty body becomes a default summary.
            return dto ?? new ServerSummaryDto();
        }

        /// <summary>
        /// Unlike the other server-scoped calls, this one sends a null server id as an empty
        /// parameter instead of falling back to the constructor's id.
        /// </summary>
        public async Task<List<WebhookRowDto>> ListWebhooksAsync(string serverId, string productId = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("/api/licenses/webhooks?serverId=").Append(Uri.EscapeDataString(serverId ?? ""));
            if (!string.IsNullOrEmpty(productId))
                sb.Append("&productId=").Append(Uri.EscapeDataString(productId));

            var req = NewReq(HttpMethod.Get, sb.ToString());
            var list = await SendJsonAsync<List<WebhookRowDto>>(req).ConfigureAwait(false);
            return list ?? new List<WebhookRowDto>();
        }

        public void Dispose()
        {
            // Any call after this fails, because the shared HttpClient is disposed.
            _http.Dispose();
        }
    }

    // ====== DTO CLASSES (Newtonsoft.Json-friendly) ======

    public class ProductDto
    {
        /// <summary>
        /// Used as the case-insensitive key for the announcer's display-name lookup.
        /// </summary>
        [JsonProperty("productId")] public string ProductId { get; set; }

        [JsonProperty("displayName")] public string DisplayName { get; set; }

        [JsonProperty("description")] public string Description { get; set; }

        [JsonProperty("optionalWebhook")] public bool OptionalWebhook { get; set; }

        [JsonProperty("assembly")] public string Assembly { get; set; }

        [JsonProperty("entryType")] public string EntryType { get; set; }

        [JsonProperty("minServerVersion")] public string MinServerVersion { get; set; }

        [JsonProperty("currentVersion")] public string CurrentVersion { get; set; }

        [JsonProperty("currentSha256")] public string CurrentSha256 { get; set; }
    }

    public class WebhookRowDto
    {
        [JsonProperty("steamId")] public string SteamId { get; set; }
        [JsonProperty("productId")] public string ProductId { get; set; }
        [JsonProperty("webhookUrl")] public string WebhookUrl { get; set; }
    }

    public class LicenseCacheDto
    {
        /// <summary>
        /// Unix seconds. The announcer treats 0 as no expiry and shows a dash.
        /// </summary>
        [JsonProperty("expUnix")] public long ExpUnix { get; set; }

        /// <summary>
        /// Free text that the announcer's StatusUi lower-cases and compares against its known
        /// statuses.
        /// </summary>
        [JsonProperty("lastStatus")] public string LastStatus { get; set; }

        /// <summary>
        /// Nullable, so a license that has never been checked can be told apart. The announcer
        /// shows "Never" when it is null.
        /// </summary>
        [JsonProperty("lastCheckedUtc")] public DateTime? LastCheckedUtc { get; set; }

        [JsonProperty("webhookUrl")] public string WebhookUrl { get; set; }

        /// <summary>
        /// Appended after the starred prefix in the announcer's License field.
        /// </summary>
        [JsonProperty("last4")] public string Last4 { get; set; }

        [JsonProperty("licenseHash")] public string LicenseHash { get; set; }

        [JsonProperty("lastServerIp")] public string LastServerIp { get; set; }
    }

    public class SaveVerificationRequest
    {
        [JsonProperty("status")] public string Status { get; set; }

        /// <summary>
        /// Unix seconds, the same unit as LicenseCacheDto.ExpUnix.
        /// </summary>
        [JsonProperty("expUnix")] public long ExpUnix { get; set; }

        [JsonProperty("licenseKeyPlain")] public string LicenseKeyPlain { get; set; }

        [JsonProperty("serverIp")] public string ServerIp { get; set; }

        /// <summary>
        /// Filled from the server id fallback, so it is empty only when the constructor's id is
        /// empty.
        /// </summary>
        [JsonProperty("serverId")] public string ServerId { get; set; }
    }
}
