/*
 * Posts one Discord embed for each configured license webhook when the server starts. Start reads
 * the API base URL, key and server id from environment variables into static fields, builds the
 * licensing client and launches BroadcastAllAsync in the background. BroadcastAllAsync fetches the
 * webhook rows for this server and loads product display names. For each row it fetches the
 * license, turns it into an embed through StatusUi and BuildDiscordPayload, and posts it with
 * PostDiscordAsync, handling at most three rows at a time. Failures at each stage are logged and
 * swallowed, so one bad row does not stop the others and nothing is thrown back to Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriveRio.Client;
using Newtonsoft.Json;
using UnityEngine;

namespace BriveRio
{
    internal static class AlsanorWebhookAnnouncer
    {
        private const string DEFAULT_API_BASE = "https://modules.licensing.example/";
        private const string DISCORD_USERNAME = "BriveRio";

        private const string DISCORD_AVATAR = "https://imgur.com/iQLHj2d.png";

        /// <summary>
        /// Each post task waits this long after posting while it still holds its semaphore slot, so
        /// each of the three slots sends at most one webhook per 350 ms plus request time.
        /// </summary>
        private static readonly TimeSpan INTER_POST_DELAY = TimeSpan.FromMilliseconds(350);
        private const int MAX_CONCURRENCY = 3;

        /// <summary>
        /// Shared by the Discord posts and the webhook-list fetch. The licensing client used for
        /// products and licenses has its own HttpClient, with the 8 second timeout set in Start.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static AlsanorLicApiClient _api;
        private static string _apiBase;
        private static string _apiKey;
        private static string _serverId;
        /// <summary>
        /// Set before any setup work, so a second Start call returns at once even if the first one
        /// failed to build the client. No code path resets it.
        /// </summary>
        private static bool _booted;

        // ---------- Boot / Manual API ----------

        private static string GetApiBase()
        {
            var env = Environment.GetEnvironmentVariable("ALSANOR_API_URL");
            if (string.IsNullOrWhiteSpace(env)) return DEFAULT_API_BASE;
            var trimmed = env.Trim().TrimEnd('/');
            return string.IsNullOrWhiteSpace(trimmed) ? DEFAULT_API_BASE : trimmed;
        }

        private static string GetApiKey()
        {
            var k = Environment.GetEnvironmentVariable("ALSANOR_API_KEY");
            return string.IsNullOrWhiteSpace(k) ? null : k.Trim();
        }

        private static string GetServerId()
        {
            var id = Environment.GetEnvironmentVariable("ALSANOR_SERVER_ID");
            // Falls back to the machine name when the variable is unset or blank, so every server
            // has some id even without configuration.
            return !string.IsNullOrWhiteSpace(id) ? id.Trim() : Environment.MachineName;
        }

        public static void Start()
        {
            if (_booted) return;
            _booted = true;

            _apiBase = GetApiBase();
            _apiKey = GetApiKey();
            _serverId = GetServerId();

            try
            {
                // The constructor throws on an empty base URL, and new Uri throws on a malformed
                // one. Either failure is logged here and leaves _api null, and the broadcast never
                // starts.
                _api = new AlsanorLicApiClient(_apiBase, _apiKey, TimeSpan.FromSeconds(8), _serverId);
            }
            catch (Exception ex)
            {
                Debug.LogError("[Alsanor Webhooks] failed to create API client: " + ex.Message);
                return;
            }

            // Fire-and-forget automatic run on boot
            _ = Task.Run(async () =>
            {
                try
                {
                    // Runs on a thread-pool thread so that Start returns at once. Exceptions are
                    // caught here because nothing awaits this task.
                    await BroadcastAllAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[Alsanor Webhooks] BroadcastAllAsync failed: " + ex?.ToString());
                }
            });
        }

        // ---------- Broadcast ----------

        private static async Task BroadcastAllAsync(string productFilter = null)
        {
            // TryFetchWebhooksAsync returns an empty list instead of throwing on any failure, so
            // an unreachable API ends the broadcast here with the log line below.
            var hooks = await TryFetchWebhooksAsync(_serverId, productFilter).ConfigureAwait(false);
            if (hooks == null || hooks.Count == 0)
            {
                Debug.Log("[Alsanor Webhooks] No webhooks to broadcast (server has none configured).");
                return;
            }

            // Case-insensitive map from product id to metadata, used only to pick display names.
            // If the products call fails, the empty catch leaves the map empty or partly filled,
            // and those rows fall back to their raw product id.
            var productMeta = new Dictionary<string, ProductDto>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var list = await _api.GetProductsAsync().ConfigureAwait(false);
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        var p = list[i];
                        // A later product with the same id, compared ignoring case, overwrites an
                        // earlier one. A null ProductId makes the indexer throw, which ends the
                        // loop inside the empty catch.
                        if (p != null) productMeta[p.ProductId] = p;
                    }
            }
            catch { }

            // A slot is taken before each task starts and released in that task's finally block.
            // At most three rows are in flight at once, and the loop itself pauses while all slots
            // are busy.
            var sem = new SemaphoreSlim(MAX_CONCURRENCY);
            var tasks = new List<Task>();

            for (int i = 0; i < hooks.Count; i++)
            {
                // Declared inside the loop so each lambda captures its own row.
                var row = hooks[i];
                await sem.WaitAsync().ConfigureAwait(false);

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // Uses DisplayName when the product is known and has a non-empty name,
                        // otherwise the product id. A null row.ProductId makes TryGetValue throw;
                        // the catch below then logs and skips the row.
                        var pname = productMeta.TryGetValue(row.ProductId, out var meta) && meta != null &&
                                    !string.IsNullOrEmpty(meta.DisplayName)
                            ? meta.DisplayName
                            : row.ProductId;

                        // This call never throws or returns null, so a failed license lookup still
                        // produces an embed, which is shown as Unverified.
                        var lic = await SafeGetLicenseAsync(row.SteamId, row.ProductId).ConfigureAwait(false);
                        var payload = BuildDiscordPayload(pname, row.ProductId, lic);
                        await PostDiscordAsync(row.WebhookUrl, payload).ConfigureAwait(false);
                        await Task.Delay(INTER_POST_DELAY).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(
                            $"[Alsanor Webhooks] Skipped {row.ProductId} for {row.SteamId}: {ex.Message}");
                    }
                    finally
                    {
                        sem.Release();
                    }
                }));
            }

            try
            {
                // Every task catches its own exceptions, so WhenAll completes normally. The
                // semaphore is disposed only after every task has released its slot.
                await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
            }
            finally
            {
                sem.Dispose();
            }
        }

        /// <summary>
        /// Any exception or null response is replaced by a placeholder with status "unknown" and
        /// expiry 0. StatusUi renders that as Unverified, and the payload shows a dash for the
        /// expiry.
        /// </summary>
        private static async Task<LicenseCacheDto> SafeGetLicenseAsync(string steamId, string productId)
        {
            try
            {
                var dto = await _api.GetLicenseAsync(steamId, productId).ConfigureAwait(false);
                if (dto != null) return dto;
            }
            catch { }

            return new LicenseCacheDto
            {
                ExpUnix = 0,
                LastStatus = "unknown",
                LastCheckedUtc = null,
                WebhookUrl = null,
                Last4 = null,
                LicenseHash = null,
                LastServerIp = null
            };
        }

        // ---------- Discord payload building ----------

        private static string MaskLast4(string last4)
        {
            // With no last-four value the whole number is starred. Otherwise "1234", for example,
            // gives "**** **** 1234".
            return string.IsNullOrWhiteSpace(last4) ? "**** **** *****" : "**** **** " + last4;
        }

        /// <summary>
        /// Returns the embed colour, badge text and emoji for a status. The status is lower-cased,
        /// and null counts as "nolicense". An active license with a future expiry is graded by
        /// seconds left: at least 20 days is green, at least 5 days is orange, and anything less is
        /// yellow. For example, an expiry 10 days ahead is 864,000 seconds, which is below
        /// 1,728,000 but at least 432,000, so it gets the orange circle.
        /// </summary>
        private static Tuple<int, string, string> StatusUi(string status, long expUnix)
        {
            status = (status ?? "nolicense").ToLowerInvariant();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (status == "active" && expUnix > now)
            {
                long days = expUnix - now;
                if (days >= (20 * 24 * 60 * 60)) return Tuple.Create(0x55DD55, "Active", ":green_circle:");
                if (days >= (5 * 24 * 60 * 60)) return Tuple.Create(0x9AE66E, "Active", ":orange_circle:");
                return Tuple.Create(0xFFCC66, "Active • Soon to expire", ":yellow_circle:");
            }

            // Reached for every non-active status, and for "active" when the expiry is zero or
            // already past. An unrecognised status is echoed back in place of an emoji.
            switch (status)
            {
                case "active": return Tuple.Create(0xFFCC66, "Active • Soon to expire", ":hourglass:");
                case "expired": return Tuple.Create(0xFF9966, "Expired", ":red_circle:");
                case "invalid": return Tuple.Create(0xFF6666, "Invalid License", ":no_entry:");
                case "ipmismatch":
                    return Tuple.Create(0xFF6666, "Invalid License", ":warning:");
                case "shared": return Tuple.Create(0xFF6666, "Invalid License", ":busts_in_silhouette:");
                case "unverified": return Tuple.Create(0xFF9966, "Unverified", ":grey_question:");
                case "unknown": return Tuple.Create(0xFF9966, "Unverified", ":question:");
                case "nolicense": return Tuple.Create(0xCCCCCC, "Unknown", ":white_circle:");
                default: return Tuple.Create(0xCCCCCC, "Unknown", status);
            }
        }

        private static string DiscordTime(long unix, string style)
        {
            // Builds Discord timestamp markup, which each viewer's client renders in their own
            // time zone. Style "D" is a long date and "R" is relative time. A zero or negative
            // time gives a dash.
            return unix <= 0 ? "—" : $"<t:{unix}:{style}>";
        }

        private static object BuildDiscordPayload(string displayName, string productId,
            LicenseCacheDto lic)
        {
            // A null license is treated as status "nolicense" with expiry 0.
            var ui = StatusUi(lic?.LastStatus, lic?.ExpUnix ?? 0);
            int color = ui.Item1;
            string badge = ui.Item2;
            string emoji = ui.Item3;

            long exp = lic?.ExpUnix ?? 0;

            // Every field is inline so that Discord may lay them out side by side. Each field has
            // fallback text for when its source value is missing.
            var fields = new List<object>
            {
                new {name = "Module", value = $"**{displayName}**\n`{productId}`", inline = true},
                new {name = "Status", value = $"{badge} {emoji}**", inline = true},
                new
                {
                    name = "Expires",
                    value = exp > 0 ? $"{DiscordTime(exp, "D")} ({DiscordTime(exp, "R")})" : "—",
                    inline = true
                },
                new {name = "License", value = $"`{MaskLast4(lic?.Last4)}`", inline = true},
                new
                {
                    name = "Last IP",
                    value = !string.IsNullOrWhiteSpace(lic?.LastServerIp) ? $"`{lic.LastServerIp}`" : "N/A",
                    inline = true
                },
                new
                {
                    name = "Last Checked",
                    value = lic?.LastCheckedUtc != null
                        ? $"`{lic.LastCheckedUtc.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}` UTC"
                        : "Never",
                    inline = true
                },
            };

            // color is the integer colour Discord expects. The footer shows the send time, and
            // timestamp is an ISO 8601 round-trip string.
            var embed = new
            {
                title = $"License • {displayName}",
                description = "License status update",
                color,
                fields = fields.ToArray(),
                footer = new { text = $"Alsanor Security • {DateTime.UtcNow:HH:mm:ss} UTC" },
                timestamp = DateTime.UtcNow.ToString("o"),
            };

            // Newtonsoft serialises this anonymous object using these lower-case member names as
            // the webhook JSON keys. username and avatar_url replace the webhook's own name and
            // picture for this message.
            return new
            {
                username = DISCORD_USERNAME,
                avatar_url = DISCORD_AVATAR,
                embeds = new[] { embed }
            };

        }

        // ---------- HTTP to Discord & API client ----------

        private static async Task PostDiscordAsync(string webhookUrl, object payload)
        {
            // Returns without sending for any URL that lacks the Discord webhook prefix.
            if (!IsDiscordWebhook(webhookUrl)) return;
            var json = JsonConvert.SerializeObject(payload);

            var req = new HttpRequestMessage(HttpMethod.Post, webhookUrl);
            // UTF8Encoding(false) writes no byte-order mark into the body.
            req.Content = new StringContent(json, new UTF8Encoding(false), "application/json");

            using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
            {
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // On HTTP 429 the method waits Retry-After seconds, with a 500 ms minimum, or 1
                // second when the header is missing or not a whole number. It then returns without
                // resending this payload, and the caller keeps its semaphore slot during the wait.
                // For example, Retry-After 2 waits 2000 ms and Retry-After 0 waits 500 ms.
                if (resp.StatusCode == (HttpStatusCode)429)
                {
                    int retry = 1000;
                    try
                    {
                        if (resp.Headers.TryGetValues("Retry-After", out var vals))
                        {
                            var s = vals?.FirstOrDefault();
                            if (int.TryParse(s, out var sec)) retry = Math.Max(500, sec * 1000);
                        }
                    }
                    catch { }

                    await Task.Delay(retry).ConfigureAwait(false);
                }
                else if (!resp.IsSuccessStatusCode)
                {
                    // Any other failure status is logged with Discord's response body and does not
                    // throw.
                    Debug.LogWarning(
                        $"[Alsanor Webhooks] Discord POST failed {(int)resp.StatusCode} {resp.ReasonPhrase}: {body}");
                }
            }
        }

        private static bool IsDiscordWebhook(string url)
        {
            // Requires the https Discord webhook prefix, compared ignoring case. The prefix is 33
            // characters, so a length over 40 requires at least eight more characters after it.
            return !string.IsNullOrWhiteSpace(url) &&
                   url.StartsWith("https://discord.com/api/webhooks/", StringComparison.OrdinalIgnoreCase) &&
                   url.Length > 40;
        }

        /// <summary>
        /// Shape of each entry in the webhook-list response, mapped by camelCase JSON names.
        /// </summary>
        private sealed class WebhookRow
        {
            [JsonProperty("steamId")] public string SteamId { get; set; }
            [JsonProperty("productId")] public string ProductId { get; set; }
            [JsonProperty("webhookUrl")] public string WebhookUrl { get; set; }
        }

        /// <summary>
        /// Calls the webhook-list endpoint directly over the shared HttpClient, reading the base
        /// URL and key from the environment again, and keeps only rows with a Discord webhook URL.
        /// A 404, any other error status, a network failure or bad JSON all end in an empty list
        /// after a warning, so callers never see an exception.
        /// </summary>
        private static async Task<List<WebhookRow>> TryFetchWebhooksAsync(string serverId, string productFilter)
        {
            try
            {
                // The productId parameter is added only when a filter is given. Both values are
                // URL-escaped, and a null server id becomes an empty parameter.
                var q = string.IsNullOrWhiteSpace(productFilter)
                    ? $"/api/licenses/webhooks?serverId={Uri.EscapeDataString(serverId ?? "")}"
                    : $"/api/licenses/webhooks?serverId={Uri.EscapeDataString(serverId ?? "")}&productId={Uri.EscapeDataString(productFilter)}";

                var req = new HttpRequestMessage(HttpMethod.Get, GetApiBase().TrimEnd('/') + q);
                var apiKey = GetApiKey();
                if (!string.IsNullOrEmpty(apiKey))
                    req.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                req.Headers.TryAddWithoutValidation("Accept", "application/json");

                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Debug.LogWarning("[Alsanor Webhooks] /api/licenses/webhooks returned 404. This dev API does not expose a webhook list endpoint. Nothing to broadcast.");
                        return new List<WebhookRow>();
                    }
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"API error {(int)resp.StatusCode} {resp.ReasonPhrase}: {txt}");

                    // A JSON null body deserialises to null and is treated as an empty list.
                    var rows = JsonConvert.DeserializeObject<List<WebhookRow>>(txt) ?? new List<WebhookRow>();
                    var filtered = new List<WebhookRow>();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        if (r != null && !string.IsNullOrWhiteSpace(r.WebhookUrl) && IsDiscordWebhook(r.WebhookUrl))
                            filtered.Add(r);
                    }
                    return filtered;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Alsanor Webhooks] TryFetchWebhooksAsync failed: " + ex.Message);
                return new List<WebhookRow>();
            }
        }
    }
}
