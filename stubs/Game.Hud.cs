// Stand-in for the host game's session and screens (global namespace): Game, MessageHud, the console (Terminal and
// Console), Chat, Hud, Menu, InventoryGui, StoreGui, TextInput, ZInput and Localization. Messages and console output
// go to standard output; input is read from the engine stand-in's Input.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The running session: the local player's profile, spawning, pausing and what the stones discover.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;

    private PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        Unpause();
    }

    /// <summary>Runs on the first frame of a session: from here on the game is running.</summary>
    public void Start() { }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public static void Pause() => Time.timeScale = 0f;
    public static void Unpause() => Time.timeScale = 1f;
    public static bool IsPaused() => Time.timeScale == 0f;

    /// <summary>
    /// Makes the local player from the named character's profile: its saved data, then this world's map, then
    /// OnSpawned.
    /// </summary>
    public Player SpawnPlayer(string name, Vector3 spawnPoint)
    {
        m_playerProfile = new PlayerProfile(name);
        GameObject go = new GameObject("Player");
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        go.transform.position = spawnPoint;
        if (ZDOMan.instance != null)
            go.GetComponent<ZNetView>().SetZDO(ZDOMan.instance.CreateNewZDO(spawnPoint, "Player".GetStableHashCode()));
        player.m_name = name;
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        byte[] map = ZNet.instance != null ? m_playerProfile.GetMapData(ZNet.instance.GetWorldUID()) : null;
        if (map != null && Minimap.instance != null) Minimap.instance.SetMapData(map);
        player.OnSpawned(false);
        return player;
    }

    /// <summary>Writes the local player and this world's map into the character's file.</summary>
    public void SavePlayerProfile()
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (Minimap.instance != null && ZNet.instance != null)
            m_playerProfile.SetMapData(ZNet.instance.GetWorldUID(), Minimap.instance.GetMapData());
        m_playerProfile.Save();
    }

    /// <summary>Puts the nearest location of that name on the map, as a stone that tells of it does.</summary>
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true)
    {
        if (ZoneSystem.instance == null || Minimap.instance == null) return;
        if (!ZoneSystem.instance.FindClosestLocation(name, point, out ZoneSystem.LocationInstance found)) return;
        Minimap.instance.DiscoverLocation(found.m_position, (Minimap.PinType)pinType, pinName, showMap);
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows the player a message: here, a line on standard output.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        System.Console.Out.WriteLine("[" + type + "] " + text + (amount > 1 ? " x" + amount : ""));
    }
}

/// <summary>A text console: commands by name, and typed lines run as commands.</summary>
public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name; a later one of the same name replaces it.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text) => System.Console.Out.WriteLine(text);

    /// <summary>Splits the line into words and runs the command its first word names.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs((text ?? "").Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // F5 opens and closes the console.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }
}

public partial class Chat : Terminal
{
    public static Chat instance;
    private bool m_focused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused;

    // Enter starts typing a chat line, Escape stops.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
        else if (Input.GetKeyDown(KeyCode.Escape)) m_focused = false;
    }
}

/// <summary>The in-game screen's root, a canvas over the whole screen.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The pause menu, active while shown.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_open;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsActive() => instance != null && instance.m_open;
}

/// <summary>The inventory screen: Tab opens and closes it.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_open;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_open;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) m_open = !m_open;
    }
}

/// <summary>A trader's screen, open while the player trades.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_open;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_open;
}

/// <summary>The game's text prompt (naming a sign or a portal), open while it waits for text.</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

/// <summary>The game's input layer over the engine's.</summary>
public static partial class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>Turns "$token" words into the player's language; a token with no translation reads "[token]".</summary>
public partial class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].Length < 2 || words[i][0] != '$') continue;
            string key = words[i].Substring(1);
            words[i] = m_translations.TryGetValue(key, out string said) ? said : "[" + key + "]";
        }
        return string.Join(" ", words);
    }
}
