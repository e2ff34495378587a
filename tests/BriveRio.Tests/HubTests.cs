/*
 * Drives the BriveRioHubPlugin that TestHost starts once, as a player would, through the /firoxv
 * chat command and through panel clicks made with Open and Click. Results are checked in the
 * captured console, read from a Mark, and in the licence API. Work the hub does asynchronously is
 * awaited with Until, which runs frames until a condition holds. Each test uses its own Steam id
 * because licence records persist in the server across tests.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Alsanor.SDK;
using Life.Network;
using Life.UI;
using Mirror;
using UnityEngine;
using Xunit;
using static BriveRio.Tests.TestHost;

namespace BriveRio.Tests;

public class HubTests
{
    [Fact]
    public void Start_RegistersCommand_WritesReadme_GateRefusesLocalModule()
    {
        // Touching Hub runs its one-time start; StartMark is taken just before OnPluginInit, so
        // any test can read the start-up log.
        _ = Hub;
        // Dispatching with no player still returns true, which shows the command was registered.
        Assert.True(SChatCommand.Dispatch(null, "/firoxv"));
        // TestHost deletes README.txt before start, so its presence means the start wrote it.
        Assert.True(File.Exists(Path.Combine(AlsanorModuleLoader.GetDefaultRootDir(), "README.txt")));
        var log = LogSince(StartMark);
        // TestHost creates a TALLER folder in the module root before start; the gate asks the
        // verify endpoint, gets no active licence and skips the module.
        Assert.Contains("[TALLER] License not active — skip (local only)", log);
        Assert.Contains("/api/license/check/verify/TALLER", log);
        Assert.False(AlsanorModuleLoader.LicenseGate("VISITAS"));
    }

    [Fact]
    public void Announcer_AsksTheApiForThisServersWebhooks()
    {
        _ = Hub;
        // The announcer runs in the background, so Until keeps running frames until its empty
        // result has been logged.
        Assert.True(Until(() => LogSince(StartMark).Contains("No webhooks to broadcast")));
        Assert.Contains($"/api/licenses/webhooks?serverId={ServerId}", LogSince(StartMark));
    }

    [Fact]
    public void Spawn_NotifiesAdminsOnly_SpawnAndInputRaisedOnBus()
    {
        // Admin level 10 against 0: only the admin should receive the spawn notices.
        var admin = NewPlayer(76561190000000011, 10, "Sol");
        var guest = NewPlayer(76561190000000012, 0, "Luis");
        var spawned = new List<Player>();
        var keys = new List<KeyCode>();
        Action<Player, NetworkConnection, Life.DB.Characters> onSpawn = (p, c, ch) => spawned.Add(p);
        Action<Player, KeyCode, bool> onInput = (p, k, ui) => keys.Add(k);
        AlsanorGameBus.PlayerSpawn += onSpawn;
        AlsanorGameBus.PlayerInput += onInput;
        try
        {
            var mark = Mark();
            // Both spawns and the input are raised on the bus whatever the admin level, so both
            // players reach the handler in order.
            Hub.OnPlayerSpawnCharacter(admin, null, admin.character);
            Hub.OnPlayerSpawnCharacter(guest, null, guest.character);
            Hub.OnPlayerInput(guest, KeyCode.F1, false);
            var log = LogSince(mark);
            Assert.Contains("[Notify Success -> Sol] BriveRio: Sistema de licencias cargado.", log);
            Assert.Contains("[Notify Info -> Sol] Alsanor: Usa /firoxv para verificar las licencias.", log);
            Assert.DoesNotContain("-> Luis]", log);
            Assert.Equal(new[] { admin, guest }, spawned);
            Assert.Equal(new[] { KeyCode.F1 }, keys);
        }
        finally
        {
            AlsanorGameBus.PlayerSpawn -= onSpawn;
            AlsanorGameBus.PlayerInput -= onInput;
        }
    }

    [Fact]
    public void Firoxv_RefusedForGuest()
    {
        _ = Hub;
        // Level 9 is still refused by /firoxv, so the required level lies above 9.
        var guest = NewPlayer(76561190000000013, 9, "Rita");
        var mark = Mark();
        Assert.True(SChatCommand.Dispatch(guest, "/firoxv"));
        Assert.True(Until(() => LogSince(mark).Contains("[Notify Error -> Rita] Alsanor: No tienes permisos.")));
        // The refusal comes before any API call: no user endpoint appears in the log.
        Assert.DoesNotContain("/api/users/76561190000000013", LogSince(mark));
        Assert.Null(guest.openPanel);
    }

    [Fact]
    public async Task Firoxv_VerifiesEveryProduct_SavesNone_ShowsMainPanel()
    {
        var admin = NewPlayer(76561190000000014, 10, "Eva");
        var mark = Mark();
        // OpenMainPanel dispatches /firoxv and waits until the panel titled "BriveRio | Panel" is
        // open.
        OpenMainPanel(admin);
        var lines = admin.openPanel.lines.Select(l => l.text).ToList();
        Assert.Contains(lines, l => l.Contains("Visitas"));
        Assert.Contains(lines, l => l.Contains("Taller"));
        Assert.Contains(lines, l => l.Contains("Verificar Todas"));

        var log = LogSince(mark);
        Assert.Contains("Producto: VISITAS", log);
        Assert.Contains("Producto: TALLER", log);
        Assert.Contains("Alsanor: Verificación completada.", log);
        using var api = Api();
        // With no key entered, the verification of each product stores "none" for this admin.
        Assert.Equal("none", (await api.GetLicenseAsync("76561190000000014", "VISITAS")).LastStatus);
        Assert.Equal("none", (await api.GetLicenseAsync("76561190000000014", "TALLER")).LastStatus);
    }

    [Fact]
    public void Panels_ProductShowsStatusKeyAndTimeLeft_VerifyButtonsRecheck()
    {
        var admin = NewPlayer(76561190000000018, 10, "Leo");
        // With no saved key, the panel shows the mask with "####" in place of the last four
        // characters and a dash for the expiry.
        OpenProductPanel(admin, "Taller");
        Assert.Contains("Estado: ⚪ No verificada", admin.openPanel.text);
        Assert.Contains("Key: XXXX-XXXX-XXXX-####", admin.openPanel.text);
        Assert.Contains("Vence en: —", admin.openPanel.text);

        var mark = Mark();
        // "Verificar" rechecks only this product through the raw verify endpoint and reopens the
        // same product panel.
        Open(admin, "Verificar");
        Assert.True(Until(() => admin.openPanel?.title == "BriveRio | Taller" && LogSince(mark).Contains("/api/license/check/verify/raw/TALLER")));

        // "Atrás" returns to the main panel at once, without running frames.
        Click(admin, "Atrás");
        Assert.Equal("BriveRio | Panel", admin.openPanel.title);
        mark = Mark();
        // "Verificar Todas" rechecks every product, so VISITAS appears in the log as well.
        Open(admin, "Verificar Todas");
        Assert.True(Until(() => admin.openPanel?.title == "BriveRio | Panel" && LogSince(mark).Contains("Verificación completada.")));
        Assert.Contains("/api/license/check/verify/raw/VISITAS", LogSince(mark));
    }

    [Fact]
    public async Task KeyEntry_EmptyRefused_KeyCheckedAndSavedInvalid_ModuleUnloaded()
    {
        const string steam = "76561190000000015";
        var admin = NewPlayer(ulong.Parse(steam), 10, "Iker");
        var changes = new List<(string, string, bool)>();
        // The event can fire off the test thread, so the list is locked on both add and read.
        Action<string, string, bool> onChange = (p, s, a) => { lock (changes) changes.Add((p, s, a)); };
        AlsanorLicenseHub.OnLicenseChanged += onChange;
        try
        {
            OpenProductPanel(admin, "Visitas");
            Open(admin, "Ingresar Nueva Key");
            Assert.Equal(UIPanel.PanelType.Input, admin.openPanel.type);

            var mark = Mark();
            // Confirming an empty input shows an error and leaves the input panel open.
            Click(admin, "Confirmar");
            Assert.Contains("[Notify Error -> Iker] Alsanor: Key vacía.", LogSince(mark));
            Assert.Equal(UIPanel.PanelType.Input, admin.openPanel.type);

            // The key is padded with spaces; the trimmed key is what gets checked, masked ("WXYZ")
            // and hashed below.
            admin.openPanel.inputText = "  VISITAS-0000-1111-WXYZ ";
            Click(admin, "Confirmar");
            Assert.True(Until(() => admin.openPanel?.text?.Contains("Estado: invalid") == true));
            Assert.Contains("Key: XXXX-XXXX-XXXX-WXYZ", admin.openPanel.text);
            Assert.True(Until(() => LogSince(mark).Contains("Licencia inactiva para VISITAS, descargando módulo")));
            var log = LogSince(mark);
            // The check takes two POSTs, a token issue and then the key check, which is refused;
            // the result is stored as invalid, OnLicenseChanged fires with active false and the
            // module is unloaded.
            Assert.Contains("POST /api/license/check -> 200 issue_token", log);
            Assert.Contains("POST /api/license/check -> 200 key check: refused", log);
            Assert.Contains("Licencia no válida (invalid)", log);
            lock (changes) Assert.Contains(("VISITAS", steam, false), changes);

            using var api = Api();
            var rec = await api.GetLicenseAsync(steam, "VISITAS");
            Assert.Equal("invalid", rec.LastStatus);
            Assert.Equal("WXYZ", rec.Last4);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("VISITAS-0000-1111-WXYZ"))).ToLowerInvariant();
            Assert.Equal("sha256:" + hash, rec.LicenseHash);
        }
        finally
        {
            AlsanorLicenseHub.OnLicenseChanged -= onChange;
        }
    }

    [Fact]
    public async Task Webhook_OfferedOnlyWhereProductHasOne_RefusedWhileInactive()
    {
        var admin = NewPlayer(76561190000000016, 10, "Noa");
        OpenProductPanel(admin, "Taller");
        // TALLER has no optional webhook, so its panel offers no Webhook line.
        Assert.DoesNotContain(admin.openPanel.lines, l => l.text.Contains("Webhook"));

        OpenProductPanel(admin, "Visitas");
        var mark = Mark();
        // VISITAS offers the webhook, but while its licence is inactive the hub refuses it, stays
        // on the product panel and stores nothing.
        Open(admin, "Webhook (opcional)");
        Assert.Contains("[Notify Error -> Noa] Alsanor: No puedes configurar el webhook si la licencia está inactiva.", LogSince(mark));
        Assert.Equal("BriveRio | Visitas", admin.openPanel.title);
        using var api = Api();
        Assert.DoesNotContain(await api.ListWebhooksAsync(ServerId), r => r.SteamId == "76561190000000016");
    }

    [Fact]
    public async Task HubApi_RegisterPushes_QueriesReadTheLicenceApi_AndRefuse()
    {
        _ = Hub;
        const string steam = "76561190000000017";
        var p = NewPlayer(ulong.Parse(steam), 0, "Teo");
        // RegisterProduct pushes the product to the API, where it is read back with the same
        // display name and webhook flag.
        AlsanorLicenseHub.RegisterProduct("REGTEST", "Registrado", "Producto de prueba", optionalWebhook: true);
        using var api = Api();
        var pushed = await api.GetProductAsync("REGTEST");
        Assert.Equal("Registrado", pushed.DisplayName);
        Assert.True(pushed.OptionalWebhook);

        // With "REG-KEY-9876" saved as invalid, the hub masks it as XXXX-XXXX-XXXX-9876 and
        // reports expiry 0 and no webhook.
        await api.SaveVerificationAsync(steam, "REGTEST", "invalid", 0, "REG-KEY-9876", null);
        Assert.Equal("XXXX-XXXX-XXXX-9876", AlsanorLicenseHub.GetMaskedKey("REGTEST", p));
        Assert.Equal(0, AlsanorLicenseHub.GetExpirationUnix("REGTEST", p));
        Assert.Null(AlsanorLicenseHub.GetWebhook("REGTEST", p));
        var summary = AlsanorLicenseHub.GetServerLicenseSummary("REGTEST");
        Assert.True(summary.Found);
        Assert.Equal("9876", summary.Last4);

        var mark = Mark();
        // IsActive only returns false, while Require also sends the player an error notice;
        // RequireServer asks the verify endpoint.
        Assert.False(AlsanorLicenseHub.IsActive("REGTEST", p));
        Assert.False(AlsanorLicenseHub.Require("REGTEST", p));
        Assert.Contains("[Notify Error -> Teo] BriveRio: Licencia invalida: REGTEST", LogSince(mark));
        Assert.False(BriveRioHubPlugin.RequireServer("REGTEST"));
        Assert.Contains("/api/license/check/verify/REGTEST", LogSince(mark));
    }

    [Fact]
    public void SweepTimer_RechecksEachCatalogProductWithTheLicenceServer()
    {
        _ = Hub;
        // The sweep timer is private and static, so it is read by reflection; a due time of zero
        // fires the sweep now, and the two-minute period keeps it from firing again within the
        // wait.
        var timer = (Timer)typeof(BriveRioHubPlugin).GetField("_licenseSweepTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var mark = Mark();
        timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(2));
        Assert.True(Until(() => LogSince(mark).Contains("/api/license/check/verify/TALLER") && LogSince(mark).Contains("/api/license/check/verify/VISITAS")));
    }
}
