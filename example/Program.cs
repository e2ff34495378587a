// Example host for the start: it does the game server's part and no more. It constructs the hub
// plug-in and the sample product, starts them, spawns two players, runs frames on its main thread
// and reads typed lines from standard input:
//   /command args    chat as the current player        as NAME        switch player (admin, guest)
//   select N         select tab line N of the panel     click LABEL    press a button of the panel
//   input TEXT       type into the open input panel     key KEYCODE    player input (e.g. F1)
//   wait SECONDS     let frames run                     quit           stop (end of input too)
using System.Collections.Concurrent;
using BriveRio;
using Life;
using Life.DB;
using Life.Network;
using Mirror;
using UnityEngine;

class GameApi : IGameAPI { }

static class Program
{
    static Player NewPlayer(ulong steamId, int adminLevel, string first, string last) => new Player
    {
        steamId = steamId,
        account = new Account { steamId = steamId.ToString(), adminLevel = adminLevel },
        character = new Characters { Firstname = first, Lastname = last }
    };

    static void Frames(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do { MonoBehaviour.RunFrame(); Thread.Sleep(50); } while (DateTime.UtcNow < until);
    }

    static void Main()
    {
        var api = new GameApi();
        var plugins = new Plugin[] { new BriveRioHubPlugin(api), new SampleProduct(api) };
        foreach (var plugin in plugins) plugin.OnPluginInit();

        var players = new Dictionary<string, Player>(StringComparer.OrdinalIgnoreCase)
        {
            ["admin"] = NewPlayer(76561198000000001, 10, "Admin", "Uno"),
            ["guest"] = NewPlayer(76561198000000002, 0, "Guest", "Dos"),
        };
        foreach (var player in players.Values)
            foreach (var plugin in plugins) plugin.OnPlayerSpawnCharacter(player, new NetworkConnection(), player.character);
        var current = players["admin"];

        var input = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) input.Add(l);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!input.IsCompleted)
        {
            MonoBehaviour.RunFrame();
            if (!input.TryTake(out var line, 50)) continue;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine($"> {line}");

            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            var panel = current.openPanel;
            try
            {
                if (verb.StartsWith("/"))
                {
                    if (!SChatCommand.Dispatch(current, line)) Console.WriteLine($"[Host] unknown command {verb}");
                }
                else if (verb == "as" && players.TryGetValue(arg, out var other)) current = other;
                else if (verb == "select" && panel != null && int.TryParse(arg, out var n)) panel.selectedTab = n - 1;
                else if (verb == "click" && panel != null)
                {
                    var button = panel.buttons.FirstOrDefault(b => string.Equals(b.text, arg, StringComparison.OrdinalIgnoreCase));
                    if (button.action != null) button.action(panel); else Console.WriteLine($"[Host] no button {arg}");
                }
                else if (verb == "input" && panel != null) panel.inputText = arg;
                else if (verb == "key" && Enum.TryParse<KeyCode>(arg, true, out var key))
                    foreach (var plugin in plugins) plugin.OnPlayerInput(current, key, false);
                else if (verb == "wait" && double.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) Frames(seconds);
                else if (verb == "quit") break;
                else Console.WriteLine($"[Host] cannot do '{line}' (no open panel, unknown player or bad value?)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Host] '{line}' threw: {ex}");
            }
        }
    }
}
