// Test helpers: the licence stand-in is started in this process on a free 127.0.0.1 port and the
// hub's settings point at it before any test runs (the hub reads them once, in static fields);
// the console is captured; frames run as the game server runs them; the hub plug-in is started
// once, as the game server starts it.
using System.Runtime.CompilerServices;
using System.Text;
using BriveRio.Client;
using Life;
using Life.DB;
using Life.Network;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveRio.Tests;

sealed class GameApi : IGameAPI { }

static class TestHost
{
    public const string ServerId = "test-server";
    public static string ApiBase { get; private set; }

    private static readonly StringBuilder _log = new();

    [ModuleInitializer]
    internal static void Init()
    {
        var app = LicenseServer.StandIn.Build("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        app.StartAsync().GetAwaiter().GetResult();
        ApiBase = app.Urls.First();
        Environment.SetEnvironmentVariable("ALSANOR_API_KEY", "test");
        Environment.SetEnvironmentVariable("ALSANOR_API_BASE", ApiBase);
        Environment.SetEnvironmentVariable("ALSANOR_API_URL", ApiBase);
        Environment.SetEnvironmentVariable("ALSANOR_LICENSE_URL", ApiBase + "/api/license/check");
        Environment.SetEnvironmentVariable("ALSANOR_SERVER_ID", ServerId);
        Console.SetOut(new LogWriter());
    }

    private sealed class LogWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (_log) _log.Append(value); }
        public override void Write(string value) { lock (_log) _log.Append(value); }
    }

    public static int Mark() { lock (_log) return _log.Length; }
    public static string LogSince(int mark) { lock (_log) return _log.ToString(mark, _log.Length - mark); }

    /// <summary>Runs frames until the condition holds; false when the time is up first.</summary>
    public static bool Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            MonoBehaviour.RunFrame();
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    public static AlsanorLicApiClient Api(string serverId = ServerId) => new(ApiBase, "test", null, serverId);

    public static Player NewPlayer(ulong steamId, int adminLevel, string first, string last = "Gomez") => new()
    {
        steamId = steamId,
        account = new Account { steamId = steamId.ToString(), adminLevel = adminLevel },
        character = new Characters { Firstname = first, Lastname = last }
    };

    private static readonly Lazy<BriveRioHubPlugin> _hub = new(() =>
    {
        var root = AlsanorModuleLoader.GetDefaultRootDir();
        File.Delete(Path.Combine(root, "README.txt"));
        Directory.CreateDirectory(Path.Combine(root, "TALLER"));
        StartMark = Mark();
        var hub = new BriveRioHubPlugin(new GameApi());
        hub.OnPluginInit();
        return hub;
    });

    /// <summary>Where the console of the hub's start begins.</summary>
    public static int StartMark { get; private set; }
    public static BriveRioHubPlugin Hub => _hub.Value;

    // ---------- Panels, driven as a player drives them ----------

    public static void Click(Player p, string label)
    {
        var panel = p.openPanel;
        panel.buttons.First(b => b.text == label).action(panel);
    }

    /// <summary>Selects the tab line that holds the text, then presses "Detalles".</summary>
    public static void Open(Player p, string lineText)
    {
        p.openPanel.selectedTab = p.openPanel.lines.FindIndex(l => l.text.Contains(lineText));
        Click(p, "Detalles");
    }

    public static void OpenMainPanel(Player p)
    {
        _ = Hub;
        Assert.True(SChatCommand.Dispatch(p, "/firoxv"));
        Assert.True(Until(() => p.openPanel?.title == "BriveRio | Panel"));
    }

    public static void OpenProductPanel(Player p, string displayName)
    {
        OpenMainPanel(p);
        Open(p, displayName);
        Assert.True(Until(() => p.openPanel?.title == "BriveRio | " + displayName));
    }
}
