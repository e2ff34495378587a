// Stand-in for the game server's plug-in API (Life, Mirror, Nova), not the game server itself:
// only the members the project calls, plus what the example host needs to drive them. Notices
// and panels are printed to the console; chat commands go into a table the host dispatches from.
using System;
using System.Collections.Generic;
using System.Linq;
using Life.DB;
using Life.InventorySystem;
using Life.Network;
using Life.UI;
using Mirror;
using UnityEngine;

namespace Life
{
    public interface IGameAPI { }

    public abstract class Plugin
    {
        protected Plugin(IGameAPI api) { }

        public virtual void OnPluginInit() { }
        public virtual void OnPlayerSpawnCharacter(Player player, NetworkConnection conn, Characters character) { }
        public virtual void OnPlayerInput(Player player, KeyCode keyCode, bool onUI) { }
    }

    public class NotificationManager
    {
        public enum Type { Error, Info, Success, Warning }
    }
}

namespace Life.DB
{
    public class Characters
    {
        public string Firstname;
        public string Lastname;
    }

    public class Account
    {
        public string steamId;
        public int adminLevel;
    }
}

namespace Life.Network
{
    public class Player
    {
        public ulong steamId;
        public Account account;
        public Characters character;

        /// <summary>The panel last shown to this player and not closed since; the host acts on it.</summary>
        public volatile UIPanel openPanel;

        private string Who() => character?.Firstname ?? steamId.ToString();

        public void Notify(string title, string text, NotificationManager.Type type, float seconds)
        {
            Console.WriteLine($"[Notify {type} -> {Who()}] {title}: {(text ?? "").Replace("\n", " / ")}");
        }

        public void ShowPanelUI(UIPanel panel)
        {
            openPanel = panel;
            Console.WriteLine($"[Panel -> {Who()}] {panel}");
        }

        public void ClosePanel(UIPanel panel)
        {
            if (openPanel == panel) openPanel = null;
        }
    }

    public class SChatCommand
    {
        private static readonly Dictionary<string, SChatCommand> _registered = new Dictionary<string, SChatCommand>(StringComparer.OrdinalIgnoreCase);

        private readonly string _command;
        private readonly Action<Player, string[]> _action;

        public SChatCommand(string command, string description, string usage, Action<Player, string[]> action)
        {
            _command = command;
            _action = action;
        }

        public void Register()
        {
            lock (_registered) _registered[_command] = this;
        }

        /// <summary>
        /// For the host: runs a typed chat line ("/command arg1 arg2") as the player, with the words
        /// after the command as arguments. False when no registered command has that name.
        /// </summary>
        public static bool Dispatch(Player player, string line)
        {
            var words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            SChatCommand cmd;
            lock (_registered) _registered.TryGetValue(words[0], out cmd);
            if (cmd == null) return false;
            cmd._action?.Invoke(player, words.Skip(1).ToArray());
            return true;
        }
    }
}

namespace Life.InventorySystem
{
    public class Item
    {
        public class Model
        {
            public string icon;
        }

        public List<Model> models = new List<Model>();
    }
}

namespace Mirror
{
    public class NetworkConnection { }
}

public static class Nova
{
    public static readonly Manager man = new Manager();
    public static ServerInfo serverInfo = new ServerInfo();

    public class Manager
    {
        public readonly ItemManager item = new ItemManager();
        public readonly List<string> newIcons = new List<string>();
    }

    public class ItemManager
    {
        /// <summary>The stand-in has no item database, so every lookup finds nothing.</summary>
        public Item GetItem(int id) => null;
    }

    public class ServerInfo
    {
        public string serverName = "GameServer (stand-in)";
        public string serverListName = "";
        public int serverPort;
        public int steamPort;
    }
}
