using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace TheGreatestMap;

/// <summary>
/// The ships and carts the world has, drawn on the map. The server finds every vessel by its ZDO and passes the list on;
/// a client draws it, and the server keeps the positions of the ones that move up to date.
/// </summary>
internal static class Transports
{
    private const string RpcList = "TGM_Transports";
    private const string RpcWant = "TGM_TransportsWant";
    private const string RpcMove = "TGM_TransportsMove";

    /// <summary>
    /// One vessel in the list. On a client only Pos, Name, Cart and Pin are ever set, so Id stays
    /// ZDOID.None there.
    /// </summary>
    private sealed class Live
    {
        public Vector3 Pos;
        public string Name = "";
        public bool Cart;

        // On the server: the vessel's own ZDO, so a moving one is seen moving. None over the wire.
        public ZDOID Id;

        // The pin drawn for this one, kept so a move is drawn with no pass over the pins.
        public Minimap.PinData Pin;
    }

    /// <summary>
    /// A prefab to look for. A prefab carrying both a Ship and a Vagon is counted as a ship only.
    /// </summary>
    private sealed class Vessel
    {
        public string Prefab;
        public bool Cart;
    }

    internal sealed class Shown
    {
        public Minimap.PinData Pin;
        public bool Cart;
    }

    /// <summary>
    /// A sweep in progress, kept across frames. Prefab indexes the list from Vessels(), and Index
    /// is the game's cursor within that prefab's ZDOs.
    /// </summary>
    private sealed class Sweep
    {
        public int Prefab;
        public int Index;
        /// <summary>
        /// Collects across every batch and prefab; becomes _live only if its signature differs from
        /// the last one.
        /// </summary>
        public readonly List<Live> Found = new();
        /// <summary>
        /// Reused for each batch and cleared before every call, so only the current batch is ever
        /// read from it.
        /// </summary>
        public readonly List<ZDO> Batch = new();
    }

    /// <summary>
    /// Its order is the index space for move messages. It may be replaced only where _gen changes
    /// with it, or a client would move the wrong vessel.
    /// </summary>
    private static readonly List<Live> _live = new();

    /// <summary>
    /// The gap to wait between two positions of the same vessel, in seconds, read each time this schedules, so editing the
    /// setting while a game runs needs no restart. A server comparing its vessels with what it last sent lets through only
    /// the ones that have genuinely moved, so a short gap costs work only where there is movement to pass on.
    /// </summary>
    private static float LiveSeconds => TgmConfig.TransportLiveSeconds == null
        ? 0.25f
        : Mathf.Max(0.1f, TgmConfig.TransportLiveSeconds.Value);

    private const float RequestSeconds = 10f; // A client asks only until it has a list.

    /// <summary>How far a vessel may have moved, in metres, before its new position is worth sending, so a vessel
    /// drifting on the spot at anchor is not passed on again and again.</summary>
    private const float MovedEnough = 0.75f;

    /// <summary>Increased every time the server makes a fresh list, so a client can recognise a move message that belongs to the one
    /// it is holding, and discard one left over from an earlier list whose index could put a vessel in the wrong place.</summary>
    private static int _gen;

    /// <summary>The next time StepLive will look at the vessels, on the server.</summary>
    private static float _nextLive;

    /// <summary>How many movement messages this client has had, and the last one's count and time -- so it can tell
    /// whether the server has been seen to answer at all, and when.</summary>
    private static int _movesSeen;
    private static int _movesLast;
    private static float _moveAt = -1f;

    /// <summary>The grid positions are rounded to for a list's signature.</summary>
    private const float SignatureGrid = 4f;
    /// <summary>
    /// Only pins this class added. Redraw removes these and nothing else from the map.
    /// </summary>
    private static readonly List<Shown> _drawn = new();

    private static readonly System.Reflection.FieldInfo _namedPrefabsField =
        AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    /// <summary>
    /// Empty after Reset, so the first finished sweep always reads as different, even one that
    /// finds no vessels.
    /// </summary>
    private static string _lastServerSignature = "";

    /// <summary>Display names read off the prefabs, by prefab name.</summary>
    private static readonly Dictionary<string, string> _labels = new();

    private static bool _haveList;
    private static float _nextRequest;
    private static bool _redrawWanted;
    private static bool _drawnShips;
    private static bool _drawnCarts;
    /// <summary>
    /// Null until first built, and reset per session so a new scene is searched again.
    /// </summary>
    private static List<Vessel> _prefabs;
    private static Sweep _sweep;
    private static float _nextSweep;

    internal static bool HaveList => _haveList;
    internal static IEnumerable<Shown> DrawnPins => _drawn;
    internal static int Count => _live.Count;

    internal static int CountOf(bool cart)
    {
        int count = 0;
        foreach (Live one in _live)
        {
            if (one.Cart == cart)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Resets everything held for a session.
    /// </summary>
    internal static void Reset()
    {
        _live.Clear();
        _drawn.Clear();
        _haveList = false;
        _nextRequest = 0f;
        _redrawWanted = false;
        _drawnShips = false;
        _drawnCarts = false;
        // Labels and prefabs are dropped too: the next session may have a different set of prefabs
        // loaded.
        _prefabs = null;
        _labels.Clear();

        _sweep = null;
        _nextSweep = 0f;
        _nextLive = 0f;
        _gen = 0;

        _movesSeen = 0;
        _movesLast = 0;
        _moveAt = -1f;

        _lastServerSignature = "";
    }

    /// <summary>
    /// The RPCs.
    /// </summary>
    internal static void Register()
    {
        ZRoutedRpc routed = ZRoutedRpc.instance;
        if (routed == null)
        {
            return;
        }

        Rpc.Register(routed, RpcList, (long sender, ZPackage pkg) => RPC_List(sender, pkg));
        Rpc.Register(routed, RpcWant, (long sender) => RPC_Want(sender));
        Rpc.Register(routed, RpcMove, (long sender, ZPackage pkg) => RPC_Move(sender, pkg));
    }

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>
    /// Every vessel prefab the game knows, found the same way the game finds anything by name: its named prefabs, and its
    /// main list. A mod's boat is one too.
    /// </summary>
    private static List<Vessel> Vessels()
    {
        if (_prefabs != null)
        {
            return _prefabs;
        }

        List<Vessel> found = new();
        ZNetScene scene = ZNetScene.instance;
        // An empty result here is returned but not cached, so a later call retries once the scene
        // exists.
        if (scene == null)
        {
            return found;
        }

        // Both sources list many of the same prefabs; names already seen are skipped so each
        // vessel is listed once.
        HashSet<string> seen = new();

        void Consider(GameObject prefab)
        {
            if (prefab == null || !seen.Add(prefab.name))
            {
                return;
            }

            bool ship = prefab.GetComponentInChildren<Ship>(true) != null;
            bool cart = !ship && prefab.GetComponentInChildren<Vagon>(true) != null;
            if (!ship && !cart)
            {
                return;
            }

            found.Add(new Vessel { Prefab = prefab.name, Cart = cart });
        }

        if (_namedPrefabsField?.GetValue(scene) is Dictionary<int, GameObject> named)
        {
            foreach (KeyValuePair<int, GameObject> pair in named)
            {
                Consider(pair.Value);
            }
        }

        if (scene.m_prefabs != null)
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Consider(prefab);
            }
        }

        _prefabs = found;
        TheGreatestMapMod.Log.LogInfo($"[TheGreatestMap] {found.Count} vessel prefab(s) to watch for: {Names(found)}.");
        return _prefabs;
    }

    private static string Names(List<Vessel> list)
    {
        StringBuilder names = new();
        foreach (Vessel one in list)
        {
            if (names.Length > 0) names.Append(", ");
            names.Append(one.Prefab).Append(one.Cart ? " (cart)" : " (ship)");
        }

        return names.Length > 0 ? names.ToString() : "none";
    }

    // --- The server's sweep, one series whenever the interval has passed.
    //     Work is capped per frame, so a very busy server does not do a world's worth of vessels in one Update.

    private static float SweepSeconds =>
        TgmConfig.TransportSweepSeconds == null ? 5f : Mathf.Max(1f, TgmConfig.TransportSweepSeconds.Value);

    /// <summary>
    /// Advances at most one batch of one prefab per call. It returns true only on the call that
    /// finishes a sweep whose result differs from the last one.
    /// </summary>
    private static bool StepSweep()
    {
        List<Vessel> vessels = Vessels();
        if (vessels.Count == 0)
        {
            return false;
        }

        ZDOMan man = ZDOMan.instance;
        if (man == null)
        {
            return false;
        }

        // A new sweep starts only once the interval has passed; one already under way carries on
        // regardless of time.
        if (_sweep == null)
        {
            if (Time.time < _nextSweep)
            {
                return false;
            }

            _sweep = new Sweep();
        }

        while (_sweep.Prefab < vessels.Count)
        {
            Vessel one = vessels[_sweep.Prefab];
            _sweep.Batch.Clear();
            bool done = man.GetAllZDOsWithPrefabIterative(one.Prefab, _sweep.Batch, ref _sweep.Index);
            foreach (ZDO zdo in _sweep.Batch)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                _sweep.Found.Add(new Live { Pos = zdo.GetPosition(), Name = one.Prefab, Cart = one.Cart, Id = zdo.m_uid });
            }

            // The same prefab continues from the cursor next frame.
            if (!done)
            {
                return false;
            }

            // The cursor restarts for the next prefab. Returning here keeps it to one batch per
            // frame.
            _sweep.Prefab++;
            _sweep.Index = 0;
            return false;
        }

        string signature = Signature(_sweep.Found);
        // An unchanged sweep leaves _live as it was, keeping its Ids, the pins drawn for it and
        // the positions StepLive has moved it to.
        bool different = signature != _lastServerSignature;
        if (different)
        {
            _lastServerSignature = signature;

            // The new series, whether or not anybody gets it: the signature has to be right the next time a
            // client asks.
            _live.Clear();
            _live.AddRange(_sweep.Found);
        }

        _sweep = null;
        _nextSweep = Time.time + SweepSeconds;
        return different;
    }

    /// <summary>
    /// What a new list is decided by: every position, to the grid, and which kind and prefab is where. Byte for byte
    /// rather than hashed, so two different lists never read as the same.
    /// </summary>
    private static string Signature(List<Live> list)
    {
        // For example, a ship at x 13, z -7 gives "3,-2=s", then its prefab name and ';'. Movement
        // within one 4 m cell changes nothing, but the order of the entries does count.
        StringBuilder builder = new();
        foreach (Live one in list)
        {
            builder.Append(Mathf.RoundToInt(one.Pos.x / SignatureGrid)).Append(',')
                .Append(Mathf.RoundToInt(one.Pos.z / SignatureGrid))
                .Append('=')
                .Append(one.Cart ? 'c' : 's')
                .Append(one.Name)
                .Append(';');
        }

        return builder.ToString();
    }

    /// <summary>
    /// One message: every vessel's position and name and whether it is a cart, then its generation -- so a client can
    /// recognise the move messages that go with it, and discard one left over from a list before this one. A vessel's
    /// id is not sent.
    /// </summary>
    private static void Send(long target, List<Live> list)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Layout: count, then position, name and cart flag per vessel, then _gen. RPC_List reads
        // it in this order.
        ZPackage package = new();
        package.Write(list.Count);
        foreach (Live one in list)
        {
            package.Write(one.Pos);
            package.Write(one.Name ?? "");
            package.Write(one.Cart);
        }

        package.Write(_gen);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcList, package);
    }

    private static void RPC_Want(long sender)
    {
        if (!IsServer)
        {
            return;
        }

        // Whatever _live holds at this moment, with its current generation; a sweep in progress
        // has not touched it yet.
        Send(sender, _live);
    }

    private static void RPC_List(long sender, ZPackage pkg)
    {
        if (pkg == null || IsServer)
        {
            return; // Nothing to read, or on the server, which holds the list already.
        }

        // Old Live objects are dropped along with their Pin links. _drawn still holds those pins,
        // so the redraw asked for below can take them off.
        _live.Clear();
        int count = pkg.ReadInt();
        for (int index = 0; index < count; index++)
        {
            Vector3 position = pkg.ReadVector3();
            string name = pkg.ReadString();
            // A list with no flag left to read counts as a ship.
            bool cart = pkg.GetPos() < pkg.Size() && pkg.ReadBool(); // Messages from before the types.
            _live.Add(new Live { Pos = position, Name = name, Cart = cart });
        }

        // A list that ends before the generation counts as generation 0.
        _gen = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0; // Messages from before the move series.
        _haveList = true;
        // Pins are redrawn from the new list on the next Update.
        _redrawWanted = true;
    }

    private static void RPC_Move(long sender, ZPackage pkg)
    {
        if (pkg == null || !_haveList)
        {
            return; // Nothing held yet; this one's indexes are not ours, and they cannot move anything.
        }

        // Layout: generation, count, then an index and a position per vessel, matching what
        // StepLive writes.
        if (pkg.ReadInt() != _gen)
        {
            return; // From a list before the one this holder is drawing from: the indexes are not ours.
        }

        int count = pkg.ReadInt();
        _movesSeen++;
        _movesLast = count;
        _moveAt = Time.time;
        // Stops early if the package runs out before the count is reached.
        for (int index = 0; index < count && pkg.GetPos() < pkg.Size(); index++)
        {
            int which = pkg.ReadInt();
            Vector3 at = pkg.ReadVector3();
            // An index outside the list held is skipped rather than moving another vessel.
            if (which < 0 || which >= _live.Count)
            {
                continue;
            }

            Live one = _live[which];
            one.Pos = at;
            if (one.Pin != null)
            {
                // The pin object is moved in place, so the map needs no redraw for it.
                one.Pin.m_pos = at; // No sprite is redrawn.
            }
        }
    }

    /// <summary>
    /// The two ends, sharing one method: the server sweeps and tells, and a client asks until it has been spoken to.
    /// </summary>
    internal static void Update()
    {
        if (ZNet.instance == null)
        {
            return;
        }

        if (IsServer)
        {
            // A new generation goes out with each new list, so move messages for the old list stop
            // matching on clients.
            if (StepSweep())
            {
                _gen++;
                Send(ZRoutedRpc.Everybody, _live);
                _haveList = true;
                _redrawWanted = true;
            }

            StepLive();
        }
        else if (!_haveList && Time.time >= _nextRequest && ZRoutedRpc.instance != null)
        {
            // Asking is rate-limited to every 10 s, and stops once any list has arrived.
            _nextRequest = Time.time + RequestSeconds;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcWant, Array.Empty<object>());
        }

        // When what is wanted has changed, the pins are redrawn.
        if (_redrawWanted || Wanted(Category.Ship) != _drawnShips || Wanted(Category.Cart) != _drawnCarts)
        {
            Redraw();
        }
    }

    /// <summary>
    /// Who is moving this tick, on the server: the vessels whose ZDO has a new position. Indexes are into the list the
    /// last message carried, which stays the same until the next sweep finds a different set of vessels.
    /// </summary>
    private static void StepLive()
    {
        if (_live.Count == 0 || Time.time < _nextLive)
        {
            return;
        }

        // The next check is scheduled before the ZDOMan check, so a missing manager does not cause
        // a retry every frame.
        _nextLive = Time.time + LiveSeconds;
        ZDOMan man = ZDOMan.instance;
        if (man == null)
        {
            return;
        }

        List<int> moved = null;
        for (int index = 0; index < _live.Count; index++)
        {
            Live one = _live[index];
            if (one.Id == ZDOID.None)
            {
                continue; // No ZDO to read it from.
            }

            ZDO zdo = man.GetZDO(one.Id);
            if (zdo == null || !zdo.IsValid())
            {
                continue; // Despawned: the next sweep says so.
            }

            Vector3 at = zdo.GetPosition();
            // Measured from the last position sent, not the last one read. Slow drift adds up
            // until it passes 0.75 m, then goes out. At 0.25 s per check, a ship doing 8 m/s moves
            // 2 m per check and is sent each time.
            if (Geo.FlatDistance(at, one.Pos) < MovedEnough)
            {
                // Anchored in a swell: the pin sits still, and nothing needed saying.
                continue;
            }

            // Pos now holds what is being sent, so the next check measures from here.
            one.Pos = at;
            moved ??= new List<int>();
            moved.Add(index);
        }

        if (moved == null)
        {
            return;
        }

        if (ZRoutedRpc.instance != null)
        {
            ZPackage package = new();
            package.Write(_gen);
            package.Write(moved.Count);
            foreach (int index in moved)
            {
                package.Write(index);
                package.Write(_live[index].Pos);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcMove, package);
        }

        // The server's own pins follow the same positions; its copy of the list is the one the
        // indexes point into.
        foreach (int index in moved)
        {
            Live one = _live[index];
            if (one.Pin != null)
            {
                one.Pin.m_pos = one.Pos;
            }
        }
    }

    /// <summary>A client asks the server for the list again.</summary>
    internal static void AskForList()
    {
        // Client only: on the server the list is here already.
        if (!IsServer && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcWant, Array.Empty<object>());
        }
    }

    // --- Drawing.

    private static bool Wanted(Category kind)
    {
        return WhyNot(kind) == null;
    }

    private static string WhyNot(Category kind)
    {
        // Checked in this order; the first reason that applies is the one reported.
        if (!_haveList)
        {
            return "no list from the server yet";
        }

        if (TgmConfig.ShowAllMarkers != null && !TgmConfig.ShowAllMarkers.Value)
        {
            return "every marker is hidden (right-click the marker button, or \"Show All Markers\")";
        }

        // A kind being pointed at by Locate is shown even with its setting off.
        if (TgmConfig.ShowKind.TryGetValue(kind, out ConfigEntry<bool> shown) && !shown.Value
            && !Locate.Pointing(kind))
        {
            return "\"Show " + Categories.Label(kind) + "\" is off";
        }

        if (PlayerSpotlight.On)
        {
            return "the player spotlight is up, which puts the rest of the map away";
        }

        if (Focus.On && !Focus.ShowsKind(kind, IconFor(kind)))
        {
            return "the map is showing only " + Focus.What() + " (clear the find box, or tgm_find)";
        }

        return null;
    }

    /// <summary>
    /// A vessel's display name, read off its prefab's piece once and kept, with a prettified prefab name as the fallback.
    /// </summary>
    private static string Label(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return "";
        }

        if (_labels.TryGetValue(prefab, out string known))
        {
            return known;
        }

        // The fallback is set first, so a missing prefab, a missing piece or an exception all end
        // up with the prettified name.
        string label = Catalog.Prettify(prefab);
        try
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece piece = found != null ? found.GetComponent<Piece>() : null;
            if (piece != null && !string.IsNullOrEmpty(piece.m_name))
            {
                string name = Localization.instance != null
                    ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                // A name still beginning with '$' is an untranslated token and is not used.
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("$"))
                {
                    label = name;
                }
            }
        }
        catch (Exception)
        {
        }

        // Cached whichever way it was reached, so each prefab is looked up once per session.
        _labels[prefab] = label;
        return label;
    }

    /// <summary>The icon for a vessel of this kind, from its own setting, else the default.</summary>
    private static string IconFor(Category kind)
    {
        return TgmConfig.CategoryIcon.TryGetValue(kind, out ConfigEntry<string> entry) && !string.IsNullOrEmpty(entry.Value)
            ? entry.Value
            : Categories.DefaultIcon(kind);
    }

    /// <summary>Takes the drawn vessels off the map and puts the wanted ones back.</summary>
    internal static void Redraw()
    {
        _redrawWanted = false;

        Minimap map = Minimap.instance;
        if (map == null)
        {
            return;
        }

        // Unlinked first, so a move arriving before the new pins exist does not shift a pin being
        // removed.
        foreach (Live one in _live)
        {
            one.Pin = null;
        }

        foreach (Shown shown in _drawn)
        {
            // Only pins still on the map are removed; ones the map has already lost are left
            // alone.
            if (Access.Pins(map).Contains(shown.Pin))
            {
                map.RemovePin(shown.Pin);
            }
        }

        _drawn.Clear();

        // Stored so Update sees no change next frame and does not redraw again.
        bool ships = _drawnShips = Wanted(Category.Ship);
        bool carts = _drawnCarts = Wanted(Category.Cart);
        if (!ships && !carts)
        {
            return;
        }

        int shipType = TypeFor(Category.Ship);
        int cartType = TypeFor(Category.Cart);
        foreach (Live one in _live)
        {
            bool wanted = one.Cart ? carts : ships;
            if (!wanted)
            {
                continue;
            }

            int type = one.Cart ? cartType : shipType;
            if (type <= 0)
            {
                continue; // An icon that does not exist (a setting left over from an older one).
            }

            string text = TgmConfig.ShowTransportLabels != null && TgmConfig.ShowTransportLabels.Value ? Label(one.Name) : "";
            Minimap.PinData pin = map.AddPin(one.Pos, (Minimap.PinType)type, text, false, false, 0L, default(PlatformUserID));
            one.Pin = pin;
            // A pin the map did not return is left out of _drawn, and its vessel keeps a null Pin.
            if (pin != null)
            {
                _drawn.Add(new Shown { Pin = pin, Cart = one.Cart });
            }
        }
    }

    /// <summary>The pin type for a kind's icon, and for the default when that is the one that is wanted.</summary>
    private static int TypeFor(Category kind)
    {
        // A kind's default icon is the fallback where the chosen one has no id.
        int type = IconRegistry.TypeFor(IconFor(kind));
        return type > 0 ? type : IconRegistry.TypeFor(Categories.DefaultIcon(kind));
    }

    /// <summary>The map's pins were cleared without a redraw: forget the drawn ones and draw again.</summary>
    internal static void OnPinsCleared()
    {
        foreach (Live one in _live)
        {
            one.Pin = null;
        }

        // The pins are already gone from the map, so nothing is removed; the lists are only
        // forgotten.
        _drawn.Clear();
        _drawnShips = false;
        _drawnCarts = false;
        _redrawWanted = true; // Back within a frame or two.
    }

    // --- For the hover and the log.

    internal sealed class Hovered
    {
        public string Title;
        public string Kind;
        public string Prefab;
    }

    /// <summary>
    /// Which drawn vessel, of the two kinds, the cursor is nearest within reach of, by its real position.
    /// </summary>
    internal static Hovered HoveredAt(Vector3 world, float radius)
    {
        if (!_haveList || radius <= 0f)
        {
            return null;
        }

        Live nearest = null;
        float nearestDistance = float.MaxValue;
        foreach (Live one in _live)
        {
            // Only kinds currently drawn can be hovered.
            if (one.Cart ? !_drawnCarts : !_drawnShips)
            {
                continue;
            }

            float distance = Geo.FlatDistance(one.Pos, world);
            // Strictly within the radius. On a tie, the first vessel found is kept.
            if (distance >= radius || distance >= nearestDistance)
            {
                continue;
            }

            nearest = one;
            nearestDistance = distance;
        }

        // The kind's label loses its trailing 's' characters, e.g. "Ships" becomes "Ship".
        return nearest == null ? null : new Hovered
        {
            Title = Label(nearest.Name),
            Kind = Categories.Label(nearest.Cart ? Category.Cart : Category.Ship).TrimEnd('s'),
            Prefab = nearest.Name ?? ""
        };
    }

    internal static List<string> Describe()
    {
        List<string> lines = new();

        // Name every vessel prefab the game has: a boat from a mod shows here too.
        List<Vessel> vessels = Vessels();
        lines.Add("Vessel prefabs watched: " + Names(vessels));

        if (!_haveList)
        {
            lines.Add("No list from the server yet.");
        }
        else
        {
            int shipCount = 0, cartCount = 0;
            foreach (Live one in _live)
            {
                if (one.Cart)
                {
                    cartCount++;
                }
                else
                {
                    shipCount++;
                }
            }

            lines.Add($"{shipCount} ship(s) and {cartCount} cart(s) in the world; {_drawn.Count} pin(s) drawn.");

            // Per prefab: how many of each the list holds.
            Dictionary<string, int> byPrefab = new();
            foreach (Live one in _live)
            {
                string key = string.IsNullOrEmpty(one.Name) ? "?" : one.Name;
                byPrefab.TryGetValue(key, out int count);
                byPrefab[key] = count + 1;
            }

            foreach (KeyValuePair<string, int> pair in byPrefab)
            {
                lines.Add($"  {Label(pair.Key)} ({pair.Key}): {pair.Value}");
            }

            foreach (Vessel one in vessels)
            {
                if (!byPrefab.ContainsKey(one.Prefab))
                {
                    lines.Add($"  {Label(one.Prefab)} ({one.Prefab}): none in the world");
                }
            }
        }

        foreach (Category kind in new[] { Category.Ship, Category.Cart })
        {
            string why = WhyNot(kind);
            lines.Add($"{Categories.Label(kind)}: {(why == null ? "shown" : "not shown -- " + why)}");
        }

        if (IsServer)
        {
            lines.Add($"Sweeping every {SweepSeconds:0.#} s"
                + (_sweep != null ? $", one in progress (prefab {_sweep.Prefab + 1} of {vessels.Count})" : ""));

            // Only vessels from the server's own sweep have an Id; any others cannot be followed.
            int loaded = 0;
            foreach (Live one in _live)
            {
                if (one.Id != ZDOID.None)
                {
                    loaded++;
                }
            }

            lines.Add($"Passing on movement every {LiveSeconds:0.00} s for {loaded} of {_live.Count} vessel(s), "
                + $"once they have moved {MovedEnough:0.#} m; list generation {_gen}");
        }
        else
        {
            lines.Add($"List generation {_gen}" + (_haveList ? "" : " (none yet)"));
            lines.Add(_moveAt < 0
                ? "Movement from the server: NONE received. Either nothing has moved since you logged in, or the server is on a version without it."
                : $"Movement from the server: {_movesSeen} message(s), the last {Time.time - _moveAt:0.0} s "
                  + $"ago about {_movesLast} vessel(s)");
        }

        return lines;
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class Game_Start_Transports_Patch
{
    private static void Postfix()
    {
        // Fresh at every session: a static cache survives a quit to the menu.
        Transports.Reset();
        Transports.Register();
    }
}
