using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TheGreatestMap
{
    // What this character has met: the things found this session, written (recorded) or still
    // waiting for the recorder (pending), and where the character has built and planted, which
    // is kept in the character file ("TheGreatestMap.Found").
    internal static class DiscoveryLedger
    {
        // One thing met, by prefab and spot, as the catalog is asked about it again.
        internal sealed class Met
        {
            public string Key;
            public string Prefab;
            public Vector3 Pos;
            public float Radius;
            // A generated place rather than an object.
            public bool Place;
            // Used up: its marker is written crossed off.
            public bool Cleared;
            // When it was last met, in game seconds.
            public float Since;
        }

        // Metres: the cells built on, and how far from one is still the base; the cells planted.
        private const float BuiltCell = 8f;
        private const float BaseReach = 20f;
        private const float PlantedCell = 1f;
        private const float PlantedReach = 2f;

        private static readonly Dictionary<string, Met> _pending = new Dictionary<string, Met>();
        private static readonly HashSet<string> _recorded = new HashSet<string>();
        private static readonly HashSet<long> _built = new HashSet<long>();
        private static readonly HashSet<long> _planted = new HashSet<long>();

        internal static void Clear()
        {
            _pending.Clear();
            _recorded.Clear();
            _built.Clear();
            _planted.Clear();
        }

        // The key the catalog gives the same find: the prefab and the whole metre it stands on.
        internal static string KeyOf(string prefab, Vector3 pos) =>
            prefab + "@" + Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z);

        internal static bool IsRecorded(string key) => key != null && _recorded.Contains(key);

        internal static bool IsPending(string key) => key != null && _pending.ContainsKey(key);

        // The local player touched, opened, struck or picked it.
        internal static void NoteInteraction(GameObject go)
        {
            if (go == null) return;
            Note(Catalog.PrefabName(go), go.transform.position, 0f, false, false);
        }

        // Picked clean or mined out with no marker crossed off: it is written crossed off when
        // crossesOff says so.
        internal static void NoteUsedUp(Found found, bool crossesOff)
        {
            if (found == null) return;
            Note(found.Source, found.Pos, found.Radius, false, crossesOff);
        }

        // Met again, the thing is offered to the recorder again unless it is written already.
        internal static void Note(string prefab, Vector3 pos, float radius, bool place, bool cleared)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            string key = KeyOf(prefab, pos);
            if (!cleared && _recorded.Contains(key)) return;
            if (!_pending.TryGetValue(key, out Met met))
                _pending[key] = met = new Met { Key = key, Prefab = prefab, Pos = pos, Radius = radius, Place = place };
            met.Cleared |= cleared;
            met.Since = Time.time;
            Settle(met);
        }

        private static void Settle(Met met)
        {
            if (!Recorder.Write(met)) return;
            _pending.Remove(met.Key);
            _recorded.Add(met.Key);
        }

        // Offers what is still waiting to the recorder again; what was met before since is forgotten.
        internal static void Retry(float since)
        {
            if (_pending.Count == 0) return;
            foreach (Met met in new List<Met>(_pending.Values))
            {
                if (met.Since < since) _pending.Remove(met.Key);
                else Settle(met);
            }
        }

        // Its marker is crossed off, or it is gone: nothing more to do about it.
        internal static void Forget(string key)
        {
            if (key == null) return;
            _pending.Remove(key);
            _recorded.Remove(key);
        }

        // A piece the local player built; a planted one is also remembered as planted ground.
        internal static void NotePlaced(GameObject go)
        {
            if (go == null) return;
            Vector3 at = go.transform.position;
            _built.Add(Cell(at, BuiltCell));
            if (go.GetComponent<Plant>() != null) _planted.Add(Cell(at, PlantedCell));
        }

        // Whether a grown thing of this kind stands on ground this character planted.
        internal static bool Planted(Vector3 pos, Category kind) =>
            Categories.IsGrown(kind) && Near(_planted, pos, PlantedCell, PlantedReach);

        // Whether this character has built within reach of a spot: its base, as far as this knows.
        internal static bool InBase(Vector3 pos) => Near(_built, pos, BuiltCell, BaseReach);

        private static long Cell(Vector3 pos, float size) => Pack(Mathf.FloorToInt(pos.x / size), Mathf.FloorToInt(pos.z / size));

        private static long Pack(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static bool Near(HashSet<long> cells, Vector3 pos, float size, float reach)
        {
            if (cells.Count == 0) return false;
            int cx = Mathf.FloorToInt(pos.x / size), cz = Mathf.FloorToInt(pos.z / size);
            int n = Mathf.CeilToInt(reach / size);
            for (int dx = -n; dx <= n; dx++)
                for (int dz = -n; dz <= n; dz++)
                    if (cells.Contains(Pack(cx + dx, cz + dz))
                        && new Vector2((cx + dx + 0.5f) * size - pos.x, (cz + dz + 0.5f) * size - pos.z).magnitude <= reach + size * 0.71f)
                        return true;
            return false;
        }

        // One line a cell: "B x z" built on, "P x z" planted.
        internal static string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, 'B', _built);
            Write(sb, 'P', _planted);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, char tag, HashSet<long> cells)
        {
            foreach (long cell in cells)
                sb.Append(tag).Append(' ').Append(((int)(cell >> 32)).ToString(CultureInfo.InvariantCulture))
                  .Append(' ').Append(((int)(uint)cell).ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        // What Serialize wrote; a line that cannot be read is passed over.
        internal static void Deserialize(string text)
        {
            _built.Clear();
            _planted.Clear();
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] f = line.Trim().Split(' ');
                if (f.Length != 3 || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)) continue;
                if (f[0] == "B") _built.Add(Pack(x, z));
                else if (f[0] == "P") _planted.Add(Pack(x, z));
            }
        }

        // Hit by the local player.
        internal static bool IsLocalAttacker(HitData hit)
        {
            Player me = Player.m_localPlayer;
            return hit != null && me != null && hit.GetAttacker() == me;
        }
    }
}
