// Host-side control of the host game's stand-in (nothing in the real game has this): a world read from a small text
// file of what stands where, as the stand-in for the game's own generated world. One a line:
//   <prefab> <x> <z>            an object standing there (on the ground)
//   location <prefab> <x> <z>   a place the world generator put down there
//   item <name>                 an item the game has (in ObjectDB, with a blank icon)
//   piece <name>                a building piece the game has (a prefab with its blank icon), not placed
// A rune stone's line may end with the location its stone tells of: "RuneStone_Boars 40 40 Crypt2".
// Blank lines and lines starting with '#' are skipped. A client makes the prefabs and items the file names, and
// places nothing: what stands where is the server's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>
    /// Reads the file into the game just started (after StartGame, before its first frame): the prefabs now, as the
    /// game has them before it starts, and what stands where on that first frame, right after Game.Start, as the
    /// zones load once a game has started.
    /// </summary>
    public static void LoadWorld(string path)
    {
        var place = new List<Action>();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#", StringComparison.Ordinal)) continue;
            if (w[0] == "item" && w.Length == 2) { Item(w[1]); continue; }
            if (w[0] == "piece" && w.Length == 2) { Prefab(w[1]); continue; }
            int at = w[0] == "location" ? 1 : 0;
            if (w.Length < at + 3 || !float.TryParse(w[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(w[at + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                throw new FormatException(path + ": not \"[location] <prefab> <x> <z>\": " + line);
            Vector3 pos = new Vector3(x, WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f, z);
            string name = w[at];
            if (at == 1)
            {
                place.Add(() => SpawnLocation(name, pos));
                continue;
            }
            RuneStone stone = Prefab(name).GetComponent<RuneStone>();
            if (stone != null && w.Length > 3) stone.m_locationName = stone.m_pinName = w[3];
            place.Add(() => Spawn(name, pos));
        }
        if (ZNet.instance.IsServer()) Root("World file", typeof(WorldFile)).GetComponent<WorldFile>().m_place = place;
    }
}

/// <summary>Puts the world file's things down at its first frame.</summary>
public partial class WorldFile : MonoBehaviour
{
    public List<Action> m_place = new List<Action>();

    private void Start()
    {
        foreach (Action one in m_place) one();
    }
}
