using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// What players have built, as MapPaint's cells. The machine that holds the world sweeps every
    /// object of it, placed pieces by their material and painted ground by its paint, counts them
    /// per cell of the Paint Detail Meters grid, and hands the result to MapPaint.Take. It sends
    /// the same cells, with its cell size and its Server Shares Player Developments switch, to
    /// every client, which adopts them as they are.
    /// </summary>
    internal static class Buildings
    {
        private const string RpcCells = "TGM_Buildings";       // server to clients: switch, cell size, cells
        private const string RpcWant = "TGM_BuildingsWant";    // client to server: send me the cells

        private const float SweepSeconds = 2f;      // a new sweep starts this long after the last one ended
        private const int SectorsPerFrame = 4096;   // the sweep is spread over frames, so no frame walks the whole world
        private const float AskSeconds = 10f;       // a client asks this often until it has been answered

        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        // What each prefab paints, and how far around itself: looked up once a prefab.
        private static readonly Dictionary<int, (BuiltKind Kind, float Radius)> _byPrefab =
            new Dictionary<int, (BuiltKind, float)>();
        // The sweep under way: its next sector (-1 when none is), and what it has counted so far.
        private static int _sector = -1;
        private static readonly Dictionary<int, Tally> _counted = new Dictionary<int, Tally>();
        private static float _nextSweep;
        // What the server last handed on, and whether it was sharing then.
        private static Dictionary<int, BuiltKind> _cells = new Dictionary<int, BuiltKind>();
        private static bool _shared;
        // A client: whether the server has answered, when it next asks, and its own switch while
        // the server's stands in for it.
        private static bool _heard;
        private static float _nextAsk;
        private static bool? _own;

        /// <summary>
        /// Forgets the world: at each game start, and when the server goes.
        /// </summary>
        internal static void Clear()
        {
            _byPrefab.Clear();
            _counted.Clear();
            _sector = -1;
            _nextSweep = 0f;
            _cells = new Dictionary<int, BuiltKind>();
            _shared = false;
            _heard = false;
            _nextAsk = 0f;
            if (_own != null && TgmConfig.PaintEnabled != null)
            {
                TgmConfig.PaintEnabled.Value = _own.Value;
            }
            _own = null;
            MapPaint.Reset();
        }

        internal static void Register()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }
            Rpc.Register<ZPackage>(routed, RpcCells, RPC_Cells);
            Rpc.Register(routed, RpcWant, RPC_Want);
        }

        /// <summary>
        /// Every frame: the server sweeps on, and a client asks until it has been answered.
        /// </summary>
        internal static void Update()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            if (PinStore.IsServer)
            {
                Sweep();
            }
            else if (!_heard && Time.unscaledTime >= _nextAsk && ZRoutedRpc.instance != null)
            {
                _nextAsk = Time.unscaledTime + AskSeconds;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcWant, Array.Empty<object>());
            }
        }

        private static void Sweep()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || ZNetScene.instance == null)
            {
                return;
            }
            if (_sector < 0)
            {
                if (Time.unscaledTime < _nextSweep)
                {
                    return;
                }
                // The size is settled before the first key is made, and holds for the whole sweep.
                if (TgmConfig.PaintDetailMeters != null)
                {
                    MapPaint.UseCellSize(TgmConfig.PaintDetailMeters.Value);
                }
                _counted.Clear();
                _sector = 0;
            }
            List<ZDO>[] sectors = ObjectsBySector(man);
            int end = Math.Min(sectors.Length, _sector + SectorsPerFrame);
            for (; _sector < end; _sector++)
            {
                List<ZDO> objects = sectors[_sector];
                if (objects == null)
                {
                    continue;
                }
                foreach (ZDO zdo in objects)
                {
                    Count(zdo);
                }
            }
            if (_sector < sectors.Length)
            {
                return;
            }
            _sector = -1;
            _nextSweep = Time.unscaledTime + SweepSeconds;
            Publish();
        }

        // One object of the world into the count of the cells it stands on, if a player placed it
        // and it paints anything.
        private static void Count(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator) == 0L)
            {
                return;
            }
            (BuiltKind kind, float radius) = Of(zdo.GetPrefab());
            if (kind == BuiltKind.None)
            {
                return;
            }
            Vector3 at = zdo.GetPosition();
            if (radius <= 0f)
            {
                Add(MapPaint.Key(at), kind);
                return;
            }
            // Painted ground covers the cells whose middles lie within its radius.
            float size = MapPaint.CellSize;
            for (int cx = Mathf.FloorToInt((at.x - radius) / size); cx <= Mathf.FloorToInt((at.x + radius) / size); cx++)
            {
                for (int cz = Mathf.FloorToInt((at.z - radius) / size); cz <= Mathf.FloorToInt((at.z + radius) / size); cz++)
                {
                    float dx = (cx + 0.5f) * size - at.x, dz = (cz + 0.5f) * size - at.z;
                    if (dx * dx + dz * dz <= radius * radius)
                    {
                        Add(MapPaint.KeyOf(cx, cz), kind);
                    }
                }
            }
        }

        private static void Add(int key, BuiltKind kind)
        {
            Tally tally;
            _counted.TryGetValue(key, out tally);
            tally.Add(kind);
            _counted[key] = tally;
        }

        // What a prefab paints: painted ground its paint, over its radius; a piece its material, on
        // its own cell.
        private static (BuiltKind, float) Of(int prefab)
        {
            if (_byPrefab.TryGetValue(prefab, out (BuiltKind, float) known))
            {
                return known;
            }
            (BuiltKind, float) found = (BuiltKind.None, 0f);
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            TerrainModifier ground = go != null ? go.GetComponent<TerrainModifier>() : null;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (ground != null && ground.m_paintCleared)
            {
                found = (Ground(ground.m_paintType), ground.m_paintRadius);
            }
            else if (piece != null)
            {
                found = (Material(piece.m_materialType), 0f);
            }
            _byPrefab[prefab] = found;
            return found;
        }

        private static BuiltKind Material(Piece.MaterialType material)
        {
            switch (material)
            {
                case Piece.MaterialType.Wood:
                case Piece.MaterialType.HardWood: return BuiltKind.Wood;
                case Piece.MaterialType.Stone: return BuiltKind.Stone;
                case Piece.MaterialType.Iron: return BuiltKind.Iron;
                case Piece.MaterialType.Marble: return BuiltKind.Marble;
                default: return BuiltKind.None;
            }
        }

        private static BuiltKind Ground(TerrainModifier.PaintType paint)
        {
            switch (paint)
            {
                case TerrainModifier.PaintType.Paved: return BuiltKind.Paved;
                case TerrainModifier.PaintType.Dirt: return BuiltKind.Dirt;
                case TerrainModifier.PaintType.Cultivate: return BuiltKind.Farm;
                default: return BuiltKind.None;
            }
        }

        // The finished sweep: each cell gets the kind that most of it was built of. Nothing is
        // shared while the switch is off.
        private static void Publish()
        {
            bool shared = MapPaint.On();
            Dictionary<int, BuiltKind> cells = new Dictionary<int, BuiltKind>();
            if (shared)
            {
                foreach (KeyValuePair<int, Tally> pair in _counted)
                {
                    BuiltKind kind = pair.Value.Winner();
                    if (kind != BuiltKind.None)
                    {
                        cells[pair.Key] = kind;
                    }
                }
            }
            _counted.Clear();
            // Take copies, so the dictionary kept here stays the server's own.
            if (MapPaint.Take(cells) || shared != _shared)
            {
                _cells = cells;
                _shared = shared;
                Send(ZRoutedRpc.Everybody);
            }
        }

        // Layout: the switch, the cell size, the count, then key and kind per cell. RPC_Cells reads
        // it in this order.
        private static void Send(long target)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(_shared);
            package.Write(MapPaint.CellSize);
            package.Write(_cells.Count);
            foreach (KeyValuePair<int, BuiltKind> pair in _cells)
            {
                package.Write(pair.Key);
                package.Write((byte)pair.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcCells, package);
        }

        private static void RPC_Want(long sender)
        {
            if (PinStore.IsServer)
            {
                Send(sender);
            }
        }

        private static void RPC_Cells(long sender, ZPackage pkg)
        {
            // The server sent to everybody, itself included, and holds the cells already.
            if (PinStore.IsServer)
            {
                return;
            }
            bool shared = pkg.ReadBool();
            float size = pkg.ReadSingle();
            int count = pkg.ReadInt();
            Dictionary<int, BuiltKind> cells = new Dictionary<int, BuiltKind>(count);
            for (int i = 0; i < count; i++)
            {
                int key = pkg.ReadInt();
                cells[key] = (BuiltKind)pkg.ReadByte();
            }
            _heard = true;
            // The switch is the server's: it stands in for the client's own until the game ends.
            if (TgmConfig.PaintEnabled != null && TgmConfig.PaintEnabled.Value != shared)
            {
                _own ??= TgmConfig.PaintEnabled.Value;
                TgmConfig.PaintEnabled.Value = shared;
            }
            MapPaint.UseCellSize(size);
            MapPaint.Adopt(cells);
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_Buildings_Patch
    {
        private static void Postfix() => Buildings.Register();
    }

    /// <summary>The server is gone: its cells go with it.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_Buildings_Patch
    {
        private static void Postfix() => Buildings.Clear();
    }
}
