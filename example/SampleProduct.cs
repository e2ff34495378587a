// Sample product plug-in for the start: one product that uses the hub and the SDK.
using Alsanor.SDK;
using BriveRio;
using Life;
using UnityEngine;

public class SampleProduct : Plugin
{
    /// <summary>
    /// Every hub and SDK call below gets this one id, tying the registration, the licensed command,
    /// the banner and the watchdog to the same product.
    /// </summary>
    private const string ProductId = "SAMPLE";

    public SampleProduct(IGameAPI api) : base(api) { }

    public override void OnPluginInit()
    {
        base.OnPluginInit();
        AlsanorLicenseHub.RegisterProduct(ProductId, "Producto de ejemplo", "Plug-in de muestra que usa el SDK");

        // Only the /sample handler goes through WithPlayerLicense with ProductId; /pong is
        // registered without it.
        AlsanorSdk.RegisterChatCommandSafe("/sample", "Panel de prueba (requiere licencia)", "/sample",
            AlsanorSdk.WithPlayerLicense(ProductId, (p, args) => AlsanorSdk.ShowTestPanel(p, "Sample", ProductId)));
        AlsanorSdk.RegisterChatCommandSafe("/pong", "Responde pong", "/pong", (p, args) => AlsanorSdk.NotifyPong(p, "Sample"));

        // Null-conditional reads keep these log lines from throwing when a player or character is
        // missing.
        AlsanorGameBus.PlayerSpawn += (p, conn, ch) => Debug.Log($"[Sample] PlayerSpawn: {ch?.Firstname} ({p?.steamId})");
        AlsanorGameBus.PlayerInput += (p, key, onUI) => Debug.Log($"[Sample] PlayerInput: {p?.character?.Firstname} {key} onUI={onUI}");

        AlsanorSdk.PrintBannerWithServerInfo(ProductId, AlsanorSdk.ServerLicensed(ProductId, out _), null);
        AlsanorSdk.StartLicenseWatchdog(ProductId, periodSeconds: 90, restartThreshold: 2, restartAction: () =>
        {
            Debug.Log("[Sample] Licencia del servidor inactiva: se detiene el servidor.");
            // Exit ends the whole process, taking the host and every other plug-in with it, and
            // code 0 reports a normal exit.
            Environment.Exit(0);
        });
    }
}
