// Stand-in for the host game's world (global namespace): biomes and the world generator, zones and locations,
// items, and the things a player meets (pickables, rocks and deposits, pieces, stones, doors, chests, portals,
// ships). Plain working code: picking, mining and breaking change the world's objects and their ZDOs.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

/// <summary>The stand-in world's shape: biomes in rings around the centre, the far north and south apart, sea beyond.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        if (d > 5000f) return Heightmap.Biome.Ocean;
        if (d > 4400f) return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        if (d > 3800f) return Heightmap.Biome.Mistlands;
        if (d > 3200f) return Heightmap.Biome.Plains;
        if (d > 2600f) return Heightmap.Biome.Mountain;
        if (d > 1800f) return Heightmap.Biome.Swamp;
        if (d > 1000f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    /// <summary>Ground height in metres: the sea floor below the water, mountains high, swamps at the waterline.</summary>
    public float GetHeight(float wx, float wy)
    {
        switch (GetBiome(wx, wy))
        {
            case Heightmap.Biome.Ocean: return 10f;
            case Heightmap.Biome.Mountain: return 120f;
            case Heightmap.Biome.Swamp: return 31f;
            default: return 40f;
        }
    }
}

/// <summary>The zone grid and the locations placed in the world.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public partial class ZoneLocation
    {
        public string m_prefabName = "";
        public GameObject m_prefab;
        public float m_exteriorRadius = 20f;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>A point's zone's index in ZDOMan's sector list (uint.MaxValue off the grid).</summary>
    public partial struct SectorIndex
    {
        public uint Sector;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static SectorIndex GetSectorIndex(Vector3 point)
    {
        int index = ZDOMan.instance != null ? ZDOMan.instance.SectorToIndex(GetZone(point)) : -1;
        return new SectorIndex { Sector = unchecked((uint)index) };
    }

    public ZoneLocation GetLocation(string name) => GetLocation((name ?? "").GetStableHashCode());
    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);

    /// <summary>Puts a location at a point of the world; one location a zone.</summary>
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool placed)
    {
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = placed };
    }

    /// <summary>Where the map shows a location's icon: those always shown, and those shown once placed.</summary>
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
            if (li.m_location.m_iconAlways || (li.m_location.m_iconPlaced && li.m_placed))
                icons[li.m_position] = li.m_location.m_prefabName;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }
}

/// <summary>A location's root once spawned: how far it reaches and whether it has an inside.</summary>
public partial class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
}

/// <summary>Stands in the world for a location and spawns it from the location its ZDO names.</summary>
public partial class LocationProxy : MonoBehaviour
{
    public GameObject m_instance;

    public bool SpawnLocation()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (m_instance != null || view == null || !view.IsValid() || ZoneSystem.instance == null || ZNetScene.instance == null)
            return false;
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(view.GetZDO().GetInt(ZDOVars.s_location));
        if (location == null || location.m_prefab == null) return false;
        m_instance = ZNetScene.instance.SpawnObject(location.m_prefab, transform.position, transform.rotation);
        m_instance.transform.SetParent(transform, true);
        return true;
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public enum ItemType { Material = 1, Fish = 4 }

        public SharedData m_shared = new SharedData();

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public partial class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public ZDOID m_attacker = ZDOID.None;

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes;
    private bool m_picked;

    /// <summary>Picks it: gone from the world for good when it never grows back, else picked until it has.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (m_picked || repeat) return false;
        m_picked = true;
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_picked, true);
            view.GetZDO().Set(ZDOVars.s_pickedTime, (long)(Time.time * 1000f));
        }
        if (m_respawnTimeMinutes <= 0f)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
        return true;
    }

    private void Update()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!m_picked || m_respawnTimeMinutes <= 0f || view == null || !view.IsValid()) return;
        if (Time.time * 1000f - view.GetZDO().GetLong(ZDOVars.s_pickedTime) < m_respawnTimeMinutes * 60000f) return;
        m_picked = false;
        view.GetZDO().Set(ZDOVars.s_picked, false);
    }
}

/// <summary>A sapling: what it grows into.</summary>
public partial class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

/// <summary>A rock of several parts, each with its own health; it is gone when every part is.</summary>
public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    public int m_areaCount = 4;
    public int m_minToolTier;
    private float[] m_areaHealth;

    /// <summary>The ZDO value that holds part i's health; the rock's health is what is left of all its parts.</summary>
    public static int AreaHealthKey(int i) => ("health" + i).GetStableHashCode();

    // The parts' health as the ZDO kept it when first struck here, then kept in step with it.
    internal static float[] Areas(Component rock, ref float[] areas, int count, float health)
    {
        if (areas != null) return areas;
        ZNetView view = rock.GetComponent<ZNetView>();
        areas = new float[count];
        for (int i = 0; i < count; i++)
            areas[i] = view != null && view.IsValid() ? view.GetZDO().GetFloat(AreaHealthKey(i), health) : health;
        return areas;
    }

    // The hit lands on the first part still standing; true when none is left.
    internal static bool Hit(Component rock, float[] areas, float damage)
    {
        ZNetView view = rock.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        float left = 0f;
        bool struck = false;
        for (int i = 0; i < areas.Length; i++)
        {
            if (!struck && areas[i] > 0f)
            {
                areas[i] -= damage;
                view.GetZDO().Set(AreaHealthKey(i), areas[i]);
                struck = true;
            }
            left += Mathf.Max(0f, areas[i]);
        }
        view.GetZDO().Set(ZDOVars.s_health, left);
        return left <= 0f;
    }

    public void Damage(HitData hit)
    {
        if (hit == null || hit.m_toolTier < m_minToolTier) return;
        if (Hit(this, Areas(this, ref m_areaHealth, m_areaCount, m_health), hit.GetTotalDamage()) && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    private bool AllDestroyed()
    {
        foreach (float left in Areas(this, ref m_areaHealth, m_areaCount, m_health))
            if (left > 0f) return false;
        return true;
    }
}

/// <summary>A rock of a few hit areas, each taking its share of the rock's health.</summary>
public partial class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public int m_areaCount = 2;
    public int m_minToolTier;
    private float[] m_areaHealth;

    public void Damage(HitData hit)
    {
        if (hit == null || hit.m_toolTier < m_minToolTier) return;
        if (MineRock5.Hit(this, MineRock5.Areas(this, ref m_areaHealth, m_areaCount, m_health), hit.GetTotalDamage())
            && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
    }

    private bool AllDestroyed()
    {
        foreach (float left in MineRock5.Areas(this, ref m_areaHealth, m_areaCount, m_health))
            if (left > 0f) return false;
        return true;
    }
}

/// <summary>Something that breaks when its health runs out, leaving what it spawns when destroyed.</summary>
public partial class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    private bool m_destroyed;

    public void Damage(HitData hit)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (m_destroyed || hit == null || hit.m_toolTier < m_minToolTier || view == null || !view.IsValid()) return;
        float left = view.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        view.GetZDO().Set(ZDOVars.s_health, left);
        if (left <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        Vector3 at = transform.position;
        if (m_spawnWhenDestroyed != null && ZNetScene.instance != null)
            ZNetScene.instance.SpawnObject(m_spawnWhenDestroyed, at, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}

/// <summary>A built piece, and who built it.</summary>
public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;

    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }
}

/// <summary>A stone that tells of a place and puts that place on the reader's map.</summary>
public partial class RuneStone : MonoBehaviour
{
    public string m_text = "";
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;
    public bool m_showMap;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!string.IsNullOrEmpty(m_text) && character is Player player) player.Message(MessageHud.MessageType.Center, m_text);
        if (!string.IsNullOrEmpty(m_locationName) && Game.instance != null)
            Game.instance.DiscoverClosestLocation(m_locationName, transform.position, m_pinName, (int)m_pinType, m_showMap);
        return true;
    }
}

/// <summary>A guide stone that shows the way to one or more places.</summary>
public partial class Vegvisir : MonoBehaviour
{
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public partial class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "";
        public Minimap.PinType m_pinType = Minimap.PinType.Boss;
        public bool m_showMap;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || Game.instance == null) return false;
        foreach (VegvisrLocation location in m_locations)
            Game.instance.DiscoverClosestLocation(location.m_locationName, transform.position, location.m_pinName,
                (int)location.m_pinType, location.m_showMap);
        return true;
    }
}

/// <summary>A doorway into or out of a place's inside: it moves whoever uses it to its target.</summary>
public partial class Teleport : MonoBehaviour
{
    public Transform m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPoint == null) return false;
        character.transform.position = m_targetPoint.position;
        return true;
    }
}

/// <summary>A portal: interacting reads its tag, which the portal's ZDO keeps.</summary>
public partial class TeleportWorld : MonoBehaviour
{
    public string GetText()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_tag) : "";
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (human is Player player) player.Message(MessageHud.MessageType.Center, "Portal tag: " + GetText());
        return true;
    }
}

/// <summary>A chest: opening it marks it in use by the opener.</summary>
public partial class Container : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (hold || view == null || !view.IsValid()) return false;
        view.GetZDO().Set(ZDOVars.s_inUse, true);
        return true;
    }
}

/// <summary>A beehive: interacting takes the honey it holds.</summary>
public partial class Beehive : MonoBehaviour
{
    public int GetHoneyLevel()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level) : 0;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (repeat || view == null || !view.IsValid()) return false;
        if (GetHoneyLevel() > 0) view.GetZDO().Set(ZDOVars.s_level, 0);
        return true;
    }
}

/// <summary>A door: interacting opens it when shut and shuts it when open.</summary>
public partial class Door : MonoBehaviour
{
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (hold || view == null || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }
}

/// <summary>A ship: who is aboard, who steers, and its body.</summary>
public partial class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_ships = new List<Ship>();

    // Each ship's own, as the game's is: not copied from the prefab when one is spawned.
    public readonly List<Player> m_players = new List<Player>();
    public Player m_controller;

    // Only a ship in the world counts, not its inactive prefab.
    private void OnEnable() => s_ships.Add(this);
    private void OnDisable() => s_ships.Remove(this);

    public static List<Ship> GetAllShips() => s_ships;
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
}

/// <summary>A cart.</summary>
public partial class Vagon : MonoBehaviour
{
}

/// <summary>The sea serpent: its own network call announces that it has left.</summary>
public partial class Leviathan : MonoBehaviour
{
    private void RPC_Left(long sender)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set("left", true);
    }
}
