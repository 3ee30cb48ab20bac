// Stand-in for the host game's characters and player (global namespace): Character, Humanoid, Player with its
// custom data and save, the PlayerProfile file that keeps a character between sessions, and the GameCamera.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public string m_name = "";

    /// <summary>Places' insides are built far above the world, so height alone tells them apart.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;

    // The world's record of a character follows where it stands.
    protected virtual void LateUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().SetPosition(transform.position);
    }
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
    private const int SaveVersion = 1;

    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
    }

    /// <summary>A message to this player; only the local player's reach the screen.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void OnSpawned(bool spawnValkyrie) { }

    /// <summary>The ship whose helm this player holds.</summary>
    public Ship GetControlledShip()
    {
        foreach (Ship ship in Ship.GetAllShips())
            if (ship != null && ship.m_controller == this) return ship;
        return null;
    }

    /// <summary>The ship this player stands aboard.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.GetAllShips())
            if (ship != null && ship.IsPlayerInBoat(this)) return ship;
        return null;
    }

    /// <summary>Writes what the character file keeps of the player: its custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }
}

/// <summary>A character's file: who it is, the player's own data, and its map of each world.</summary>
public partial class PlayerProfile
{
    private const int Version = 1;

    private readonly string m_filename;
    public string m_playerName;
    private long m_playerID;
    private byte[] m_playerData;
    private readonly Dictionary<long, byte[]> m_mapData = new Dictionary<long, byte[]>();

    /// <summary>The character of that name as last saved, or a new one.</summary>
    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_filename = Path.Combine(GameHost.SaveFolder, "characters", name + ".fch");
        if (!Load()) m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
    }

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public byte[] GetMapData(long worldUID) => m_mapData.TryGetValue(worldUID, out byte[] data) ? data : null;
    public void SetMapData(long worldUID, byte[] data) => m_mapData[worldUID] = data;

    public void Save()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        pkg.Write(m_mapData.Count);
        foreach (KeyValuePair<long, byte[]> map in m_mapData)
        {
            pkg.Write(map.Key);
            pkg.Write(map.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(m_filename));
        File.WriteAllBytes(m_filename, pkg.GetArray());
    }

    public bool Load()
    {
        if (!File.Exists(m_filename)) return false;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(m_filename));
        pkg.ReadInt();
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        m_mapData.Clear();
        int worlds = pkg.ReadInt();
        for (int i = 0; i < worlds; i++)
        {
            long uid = pkg.ReadLong();
            m_mapData[uid] = pkg.ReadByteArray();
        }
        return true;
    }
}

/// <summary>The view: at the local player's eyes, looking where the player faces.</summary>
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + Vector3.up * 1.8f;
        transform.rotation = player.transform.rotation;
    }
}
