// Host-side control of the host game's stand-in (nothing in the real game has this class): starts a session with
// the objects a running game has, spawns the local player, places world objects and locations, saves and shuts
// down. Tests and the example drive the game through GameHost; the engine's frames come from EngineHost.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class GameHost
{
    private static string s_saveFolder;
    private static readonly List<GameObject> s_roots = new List<GameObject>();

    /// <summary>Where worlds and characters are saved: set by the host, else "saves" beside the plug-in's config.</summary>
    public static string SaveFolder
    {
        get => s_saveFolder ?? Path.Combine(BepInEx.Paths.ConfigPath, "saves");
        set => s_saveFolder = value;
    }

    private static GameObject Root(string name, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        s_roots.Add(go);
        return go;
    }

    /// <summary>
    /// Creates what a running game has (network, world objects, zones, items, the screen with its map, the session);
    /// Game.Start runs on the next frame.
    /// </summary>
    public static void StartGame(string worldName = "World", bool server = true)
    {
        new WorldGenerator();
        GameObject net = Root("_NetScene");
        ZNet znet = net.AddComponent<ZNet>();
        znet.m_isServer = server;
        znet.m_world = World.LoadOrCreate(worldName);
        new ZRoutedRpc(server).SetUID(znet.GetUID());
        new ZDOMan(256, znet.GetUID());
        net.AddComponent<ZNetScene>();
        net.AddComponent<ZoneSystem>();
        net.AddComponent<ObjectDB>();

        GameObject hud = Root("Hud", typeof(RectTransform), typeof(Canvas));
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        RectTransform map = (RectTransform)new GameObject("Minimap", typeof(RectTransform)).transform;
        map.SetParent(hud.transform, false);
        map.anchorMin = Vector2.zero;
        map.anchorMax = Vector2.one;
        map.sizeDelta = Vector2.zero;
        map.gameObject.AddComponent<Minimap>();
        foreach (Type screen in new[] { typeof(Console), typeof(Chat), typeof(Menu), typeof(InventoryGui), typeof(StoreGui), typeof(TextInput) })
            hud.AddComponent(screen);

        Root("Main Camera").AddComponent<GameCamera>();
        Root("_GameMain").AddComponent<Game>();
    }

    /// <summary>Makes the named character the local player at pos (Player.OnSpawned runs).</summary>
    public static Player SpawnPlayer(string name, Vector3 pos)
    {
        Player player = Game.instance.SpawnPlayer(name, pos);
        s_roots.Add(player.gameObject);
        return player;
    }

    /// <summary>Saves the world and the player's profile, as the game does at its save points.</summary>
    public static void Save() => ZNet.instance.SaveWorldAndPlayerProfiles();

    /// <summary>Shuts the session down and takes every object of the game away at the end of the frame.</summary>
    public static void Shutdown()
    {
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        foreach (GameObject go in s_roots) if (go != null) Object.Destroy(go);
        foreach (ZNetView view in Resources.FindObjectsOfTypeAll<ZNetView>()) Object.Destroy(view.gameObject);
        s_roots.Clear();
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
    }

    /// <summary>The prefab of that name, made when the scene has none, with the components its name implies.</summary>
    public static GameObject Prefab(string name)
    {
        GameObject found = ZNetScene.instance.GetPrefab(name);
        if (found != null) return found;
        GameObject prefab = Root(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        foreach (Type type in Implied(name.ToLowerInvariant())) prefab.AddComponent(type);
        // A piece has its icon, blank as an item's is.
        if (prefab.GetComponent<Piece>() is Piece piece)
        {
            piece.m_icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            piece.m_icon.name = name;
        }
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static IEnumerable<Type> Implied(string n)
    {
        if (n.StartsWith("pickable_")) yield return typeof(Pickable);
        else if (n.StartsWith("minerock_") || n.EndsWith("_frac")) yield return typeof(MineRock5);
        else if (n.StartsWith("minerock")) yield return typeof(MineRock);
        else if (n.StartsWith("rock")) yield return typeof(Destructible);
        if (n.StartsWith("piece_") || n.StartsWith("wood_") || n.StartsWith("stone_") || n.StartsWith("iron")
            || n.StartsWith("blackmarble") || n.StartsWith("darkwood_") || n.StartsWith("portal")
            || n == "karve" || n == "raft" || n.EndsWith("ship") || n == "cart")
            yield return typeof(Piece);
        if (n.StartsWith("portal")) yield return typeof(TeleportWorld);
        if (n.StartsWith("sapling_")) yield return typeof(Plant);
        if (n.StartsWith("runestone")) yield return typeof(RuneStone);
        if (n.StartsWith("vegvisir")) yield return typeof(Vegvisir);
        if (n.Contains("chest")) yield return typeof(Container);
        if (n.StartsWith("beehive")) yield return typeof(Beehive);
        if (n.Contains("door")) yield return typeof(Door);
        if (n.Contains("teleport")) yield return typeof(Teleport);
        if (n == "karve" || n == "raft" || n.EndsWith("ship")) { yield return typeof(Rigidbody); yield return typeof(Ship); }
        if (n == "cart") { yield return typeof(Rigidbody); yield return typeof(Vagon); }
        if (n == "leviathan") yield return typeof(Leviathan);
        if (n == "locationproxy") yield return typeof(LocationProxy);
    }

    /// <summary>Places an object of the prefab in the world (the prefab is made first when the scene has none).</summary>
    public static GameObject Spawn(string prefabName, Vector3 pos)
    {
        GameObject go = ZNetScene.instance.SpawnObject(Prefab(prefabName), pos, Quaternion.identity);
        s_roots.Add(go);
        return go;
    }

    /// <summary>
    /// Places a location at pos as the world does: registered with the zone system, stood for by a proxy that
    /// spawns it (LocationProxy.SpawnLocation runs). Returns the proxy.
    /// </summary>
    public static LocationProxy SpawnLocation(string name, Vector3 pos, float exteriorRadius = 20f, bool hasInterior = false)
    {
        ZoneSystem zones = ZoneSystem.instance;
        ZoneSystem.ZoneLocation location = zones.GetLocation(name);
        if (location == null)
        {
            GameObject prefab = Root(name);
            prefab.SetActive(false);
            Location root = prefab.AddComponent<Location>();
            root.m_exteriorRadius = exteriorRadius;
            root.m_hasInterior = hasInterior;
            location = new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = prefab, m_exteriorRadius = exteriorRadius };
            zones.m_locations.Add(location);
        }
        zones.RegisterLocation(location, pos, true);
        GameObject proxy = Spawn("LocationProxy", pos);
        proxy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, location.Hash);
        LocationProxy spawner = proxy.GetComponent<LocationProxy>();
        spawner.SpawnLocation();
        return spawner;
    }

    /// <summary>The item of that name in ObjectDB, made when there is none: an ItemDrop with a blank icon.</summary>
    public static GameObject Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        GameObject found = ObjectDB.instance.GetItemPrefab(name);
        if (found != null) return found;
        GameObject item = Root(name);
        item.SetActive(false);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        Sprite icon = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        drop.m_itemData.m_shared.m_icons = new[] { icon };
        ObjectDB.instance.m_items.Add(item);
        ZNetScene.instance.m_prefabs.Add(item);
        return item;
    }
}
