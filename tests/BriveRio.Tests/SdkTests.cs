/*
 * Covers the AlsanorSdk helpers. ServerLicensed defers to LicenseGate, and the player checks and
 * the banner read through the started hub and the licence API. The tests also check that
 * chat-command errors are caught, that the test panel shows the player and closes, and that the
 * watchdog runs its restart action. Output is checked in the captured console from a Mark.
 */
using Alsanor.SDK;
using Life.Network;
using Xunit;
using static BriveRio.Tests.TestHost;

namespace BriveRio.Tests;

public class SdkTests
{
    [Fact]
    public void ServerLicensed_IsFalseWhenTheHookRefusesThrowsOrIsMissing()
    {
        var before = AlsanorModuleLoader.LicenseGate;
        try
        {
            var asked = new List<string>();
            AlsanorModuleLoader.LicenseGate = pid => { asked.Add(pid); return false; };
            // The gate receives the product id unchanged.
            Assert.False(AlsanorSdk.ServerLicensed("PROD-A", out _));
            Assert.Equal(new[] { "PROD-A" }, asked);

            AlsanorModuleLoader.LicenseGate = _ => throw new InvalidOperationException();
            // A throwing gate and a null gate both read as unlicensed instead of failing.
            Assert.False(AlsanorSdk.ServerLicensed("PROD-A", out _));

            AlsanorModuleLoader.LicenseGate = null;
            Assert.False(AlsanorSdk.ServerLicensed("PROD-A", out _));
        }
        finally
        {
            AlsanorModuleLoader.LicenseGate = before;
        }
    }

    [Fact]
    public void RequirePlayer_AndWithPlayerLicense_RefuseThroughTheHub()
    {
        _ = Hub;
        var p = NewPlayer(76561190000000021, 10, "Olga");
        var mark = Mark();
        Assert.False(AlsanorSdk.RequirePlayer("TALLER", p));
        var ran = false;
        // WithPlayerLicense returns a handler that wraps the action; with the licence refused, the
        // action never runs.
        AlsanorSdk.WithPlayerLicense("TALLER", (pl, a) => ran = true)(p, new string[0]);
        Assert.False(ran);
        var notice = "[Notify Error -> Olga] BriveRio: Licencia invalida: TALLER";
        // Splitting on the notice gives 3 parts when it appears twice: once from RequirePlayer and
        // once from the wrapped handler.
        Assert.Equal(3, LogSince(mark).Split(notice).Length);
    }

    [Fact]
    public void RegisterChatCommandSafe_CatchesAThrowingHandlerAndNotifiesThePlayer()
    {
        var p = NewPlayer(76561190000000022, 0, "Paz");
        // The handler's exception is caught: its message is logged and the player gets an error
        // notice.
        AlsanorSdk.RegisterChatCommandSafe("/boom", "falla", "/boom", (pl, a) => throw new InvalidOperationException("boom-test"));
        var mark = Mark();
        Assert.True(SChatCommand.Dispatch(p, "/boom"));
        var log = LogSince(mark);
        Assert.Contains("boom-test", log);
        Assert.Contains("[Notify Error -> Paz]", log);
    }

    [Fact]
    public void ShowTestPanel_ShowsNameAndSteamId_AndClosesForThatPlayer()
    {
        var p = NewPlayer(76561190000000023, 0, "Ines", "Vega");
        AlsanorSdk.ShowTestPanel(p, "Test", "MOD");
        var panel = p.openPanel;
        Assert.Contains("Ines", panel.text);
        Assert.Contains("Vega", panel.text);
        Assert.Contains("76561190000000023", panel.text);
        // The panel's only button closes it for that player.
        panel.buttons.Single().action(panel);
        Assert.Null(p.openPanel);
    }

    [Fact]
    public async Task PrintBanner_ReadsLicenceAndServerSummaryThroughTheHub()
    {
        _ = Hub;
        // 2030-01-02 03:04:05 UTC as Unix seconds, saved as "revoked" for user 444 on the default
        // server; the banner should print the server summary's expiry as UtcDateTime.ToString(""),
        // the culture's default format.
        var exp = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero).ToUnixTimeSeconds();
        using (var api = Api()) await api.SaveVerificationAsync("444", "BANNER", "revoked", exp, null, null);
        var mark = Mark();
        AlsanorSdk.PrintBannerWithServerInfo("BANNER", true, "linea-extra");
        var log = LogSince(mark);
        // The banner border is a run of 74 '=' characters.
        Assert.Contains(new string('=', 74), log);
        Assert.Contains("linea-extra", log);
        Assert.Contains("/api/license/check/verify/BANNER", log);
        Assert.Contains($"/api/licenses/summary/BANNER?serverId={ServerId}", log);
        Assert.Contains(DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime.ToString(""), log);
    }

    [Fact]
    public void Watchdog_RunsTheRestartActionAfterTheThreshold()
    {
        _ = Hub;
        using var fired = new ManualResetEventSlim();
        var mark = Mark();
        // With a 5 s period and a threshold of 2, the action must not run within the first 3 s and
        // must run within 30 s.
        AlsanorSdk.StartLicenseWatchdog("TALLER", periodSeconds: 5, restartThreshold: 2, restartAction: () => fired.Set());
        Assert.False(fired.Wait(TimeSpan.FromSeconds(3)));
        Assert.True(fired.Wait(TimeSpan.FromSeconds(30)));
        Assert.Contains("No-op: file deletion disabled by security policy.", LogSince(mark));
    }
}
