// Stand-in for the vendor's remote services, not the services themselves:
// - the licence server, under /api/license/check: it issues signing tokens and ALWAYS refuses
//   every key check, hash check and telemetry post, so no licence can ever become active;
// - the licence API, under /api: products (catalog.json beside this program plus upserts), users,
//   licence records per (serverId, steamId, productId) and webhooks, kept in memory. A write that
//   would record an active licence (status "ok" or "active") is refused with 403.
// Usage: LicenseServer http://127.0.0.1:5080 [catalog.json]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LicenseServer;

public record Product(string ProductId, string DisplayName, string Description, bool OptionalWebhook,
    string Assembly, string EntryType, string MinServerVersion, string CurrentVersion, string CurrentSha256);

public record SaveVerification(string Status, long ExpUnix, string LicenseKeyPlain, string ServerIp, string ServerId);

public record WebhookUpdate(string WebhookUrl, string ServerId);

public class LicenseRecord
{
    public long ExpUnix { get; set; }
    public string LastStatus { get; set; }
    public DateTime? LastCheckedUtc { get; set; }
    public string WebhookUrl { get; set; }
    public string Last4 { get; set; }
    public string LicenseHash { get; set; }
    public string LastServerIp { get; set; }
}

public static class StandIn
{
    public const string CheckPath = "/api/license/check";

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: LicenseServer http://127.0.0.1:PORT [catalog.json]");
            return 2;
        }
        Build(args[0], args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalog.json")).Run();
        return 0;
    }

    private static bool IsActiveStatus(string status) =>
        string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    public static WebApplication Build(string url, string catalogPath)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var gate = new object();
        var products = JsonSerializer.Deserialize<List<Product>>(File.ReadAllText(catalogPath), JsonSerializerOptions.Web);
        var users = new HashSet<string>();
        var records = new Dictionary<(string ServerId, string SteamId, string ProductId), LicenseRecord>();

        List<(string SteamId, string ProductId, LicenseRecord Record)> ForServer(string serverId, string productId) =>
            records.Where(kv => kv.Key.ServerId == (serverId ?? "") && (string.IsNullOrEmpty(productId) || kv.Key.ProductId == productId))
                   .Select(kv => (kv.Key.SteamId, kv.Key.ProductId, kv.Value)).ToList();

        app.Use(async (ctx, next) =>
        {
            await next();
            Console.WriteLine($"[LicenseServer] {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode} {ctx.Items["note"]}");
        });

        // ---------- Licence server: always refuses ----------
        app.MapPost(CheckPath, async (HttpContext ctx) =>
        {
            JsonNode body = null;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body); } catch (JsonException) { }
            if ((string)body?["action"] == "issue_token")
            {
                ctx.Items["note"] = "issue_token";
                return Results.Json(new JsonObject
                {
                    ["Token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                    ["ExpiresUnix"] = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds()
                });
            }
            ctx.Items["note"] = (body?["licenseKeyPlain"] != null ? "key check" : body?["licenseHash"] != null ? "hash check" : "telemetry") + ": refused";
            return Results.Json(new { ok = false, error = "invalid" });
        });
        app.MapGet(CheckPath + "/verify/{pid}", (string pid) => Results.Json(new { ok = true, any = false }));
        app.MapGet(CheckPath + "/verify/raw/{pid}", (string pid) => Results.Json(new { ok = true, found = false }));
        app.MapGet(CheckPath + "/catalog", () =>
        {
            lock (gate)
                return Results.Json(new { ok = true, catalog = products.Select(p => new { p.ProductId, p.DisplayName, p.Description, hasWebhook = p.OptionalWebhook }).ToList() });
        });

        // ---------- Licence API ----------
        app.MapPost("/api/schema/ensure", () => Results.Ok());

        app.MapGet("/api/products", () => { lock (gate) return Results.Json(products.ToList()); });
        app.MapGet("/api/products/{productId}", (string productId) =>
        {
            lock (gate)
            {
                var p = products.FirstOrDefault(x => x.ProductId == productId);
                return p != null ? Results.Json(p) : Results.NotFound(new { error = "unknown product " + productId });
            }
        });
        app.MapPost("/api/products", (Product p) =>
        {
            if (string.IsNullOrWhiteSpace(p?.ProductId)) return Results.BadRequest(new { error = "productId required" });
            lock (gate)
            {
                products.RemoveAll(x => x.ProductId == p.ProductId);
                products.Add(p);
            }
            return Results.Ok();
        });

        app.MapPost("/api/users/{steamId}", (string steamId) => { lock (gate) users.Add(steamId); return Results.Ok(); });

        app.MapGet("/api/licenses/webhooks", (string serverId, string productId) =>
        {
            lock (gate)
                return Results.Json(ForServer(serverId, productId).Where(r => !string.IsNullOrEmpty(r.Record.WebhookUrl))
                    .Select(r => new { steamId = r.SteamId, productId = r.ProductId, webhookUrl = r.Record.WebhookUrl }).ToList());
        });
        app.MapGet("/api/licenses/any_active/{productId}", (string productId, string serverId) =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (gate)
                return Results.Json(new { value = ForServer(serverId, productId).Any(r => IsActiveStatus(r.Record.LastStatus) && r.Record.ExpUnix > now) });
        });
        app.MapGet("/api/licenses/summary/{productId}", (string productId, string serverId) =>
        {
            lock (gate)
            {
                var last = ForServer(serverId, productId).Select(r => r.Record).OrderByDescending(r => r.LastCheckedUtc).FirstOrDefault();
                return Results.Json(new { expUnix = last?.ExpUnix ?? 0, last4 = last?.Last4, found = last != null });
            }
        });
        app.MapGet("/api/licenses/{steamId}/{productId}", (string steamId, string productId, string serverId) =>
        {
            lock (gate)
                return records.TryGetValue((serverId ?? "", steamId, productId), out var r) ? Results.Json(r) : Results.Ok();
        });
        app.MapPut("/api/licenses/{steamId}/{productId}", (string steamId, string productId, SaveVerification body) =>
        {
            if (IsActiveStatus(body.Status))
                return Results.Json(new { error = "this stand-in never records an active licence" }, statusCode: 403);
            lock (gate)
            {
                var key = (body.ServerId ?? "", steamId, productId);
                if (!records.TryGetValue(key, out var r)) records[key] = r = new LicenseRecord();
                r.LastStatus = body.Status;
                r.ExpUnix = body.ExpUnix;
                r.LastCheckedUtc = DateTime.UtcNow;
                r.LastServerIp = body.ServerIp;
                if (!string.IsNullOrEmpty(body.LicenseKeyPlain))
                {
                    var k = body.LicenseKeyPlain;
                    r.Last4 = k.Length > 4 ? k.Substring(k.Length - 4) : k;
                    r.LicenseHash = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(k))).ToLowerInvariant();
                }
            }
            return Results.Ok();
        });
        app.MapPut("/api/licenses/{steamId}/{productId}/webhook", (string steamId, string productId, WebhookUpdate body) =>
        {
            lock (gate)
            {
                var key = (body.ServerId ?? "", steamId, productId);
                if (!records.TryGetValue(key, out var r)) records[key] = r = new LicenseRecord { LastStatus = "none" };
                r.WebhookUrl = body.WebhookUrl;
            }
            return Results.Ok();
        });

        return app;
    }
}
