/*
 * Runs AlsanorLicApiClient against the licence server that TestHost starts on 127.0.0.1. Each test
 * builds its own client through Api(), and most pass their own server id so their records don't
 * mix with those of other tests. The tests cover four areas: listing and upserting catalog
 * products; saving a verification and reading back its last four characters and hash; listing
 * webhooks filtered by server and product; and HTTP errors, which reach the caller as exceptions
 * carrying the status and the body.
 */
using System.Security.Cryptography;
using System.Text;
using BriveRio.Client;
using Xunit;
using static BriveRio.Tests.TestHost;

namespace BriveRio.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Products_ListedFromCatalog_UpsertedAndReadBack()
    {
        using var api = Api();
        var list = await api.GetProductsAsync();
        // The catalog loaded at start is expected to give VISITAS an optional webhook and TALLER
        // none; the hub tests rely on the same split.
        Assert.Contains(list, p => p.ProductId == "VISITAS" && p.OptionalWebhook);
        Assert.Contains(list, p => p.ProductId == "TALLER" && !p.OptionalWebhook);

        // APITEST is not in the catalog, so the list check after the read-back shows that the
        // upsert adds a product.
        await api.UpsertProductAsync(new ProductDto { ProductId = "APITEST", DisplayName = "Api", EntryType = "APITEST.Mod" });
        Assert.Equal("APITEST.Mod", (await api.GetProductAsync("APITEST")).EntryType);
        Assert.Contains(await api.GetProductsAsync(), p => p.ProductId == "APITEST");
    }

    [Fact]
    public async Task Verification_SavedWithKey_ReadBackAsLast4AndHash_InServerSummary()
    {
        // Records are scoped by server id, so "api-server" keeps these rows apart from other
        // tests; the last assertion shows that another server sees nothing.
        using var api = Api("api-server");
        await api.EnsureSchemaAsync();
        await api.EnsureUserAsync("111");
        Assert.Null(await api.GetLicenseAsync("111", "TALLER"));
        Assert.False((await api.GetServerSummaryAsync("TALLER")).Found);

        // Arguments are status, expiration in Unix seconds (0 here), the raw key and the server
        // IP; the key is read back only as its last four characters and as "sha256:" plus the
        // lowercase hex SHA-256 of its UTF-8 bytes.
        await api.SaveVerificationAsync("111", "TALLER", "invalid", 0, "TALLER-AAAA-BBBB-1234", "127.0.0.1");
        var rec = await api.GetLicenseAsync("111", "TALLER");
        Assert.Equal("invalid", rec.LastStatus);
        Assert.Equal("1234", rec.Last4);
        Assert.Equal("sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TALLER-AAAA-BBBB-1234"))).ToLowerInvariant(), rec.LicenseHash);
        Assert.Equal("127.0.0.1", rec.LastServerIp);
        Assert.NotNull(rec.LastCheckedUtc);

        // Saving again with a null key keeps the earlier Last4: "TALLER-AAAA-BBBB-1234" still
        // reads back as "1234".
        await api.SaveVerificationAsync("111", "TALLER", "none", 0, null, null);
        Assert.Equal("1234", (await api.GetLicenseAsync("111", "TALLER")).Last4);

        var summary = await api.GetServerSummaryAsync("TALLER");
        Assert.True(summary.Found);
        Assert.Equal("1234", summary.Last4);
        // Neither "invalid" nor "none" counts as active.
        Assert.False(await api.AnyActiveAsync("TALLER"));
        Assert.Null(await api.GetLicenseAsync("111", "TALLER", "other-server"));
    }

    [Fact]
    public async Task Webhook_SavedThenListedForItsServerOnly()
    {
        using var api = Api("hook-server");
        // The URL is only stored and listed back here; nothing is sent to it.
        var url = "https://discord.com/api/webhooks/1/test-token";
        await api.UpdateWebhookAsync("222", "VISITAS", url);
        var row = Assert.Single(await api.ListWebhooksAsync("hook-server"));
        Assert.Equal(("222", "VISITAS", url), (row.SteamId, row.ProductId, row.WebhookUrl));
        Assert.Empty(await api.ListWebhooksAsync("hook-server", "TALLER"));
        Assert.Empty(await api.ListWebhooksAsync("other-server"));
    }

    [Fact]
    public async Task Errors_ThrowWithStatusAndBody_ActiveStatusRefused()
    {
        using var api = Api("error-server");
        // The client raises a plain Exception whose message holds "API error <status>" and the
        // response body.
        var missing = await Assert.ThrowsAsync<Exception>(() => api.GetProductAsync("NOPE"));
        Assert.Contains("API error 404", missing.Message);
        Assert.Contains("unknown product NOPE", missing.Message);

        // The server answers 403 to "ok" and "active" from this endpoint, even with a key and an
        // expiry 30 days ahead, and the null read at the end shows nothing was stored.
        foreach (var status in new[] { "ok", "active" })
        {
            var refused = await Assert.ThrowsAsync<Exception>(() =>
                api.SaveVerificationAsync("333", "TALLER", status, DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), "KEY-0000", null));
            Assert.Contains("API error 403", refused.Message);
        }
        Assert.Null(await api.GetLicenseAsync("333", "TALLER"));
    }
}
