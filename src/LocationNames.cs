/*
 * Answers two questions from the server's own world: which named location lies at a point, and
 * which objects stand near it. The zone system's private location table and the object manager's
 * sector buckets are read through reflection. When either is missing, the answer is empty rather
 * than an error. On the server, Ask and AskStanding answer at once. On a client they send the
 * points over routed RPCs: RPC_Ask or RPC_AskAll answers on the server, and RPC_Tell or
 * RPC_TellAll hands the reply to the single waiting callback. Register must run each session,
 * which the Game.Start patch does, before questions can travel.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    // The world on the server knows which places exist and what stands in them; clients ask it.
    internal static class LocationNames
    {
        /// <summary>
        /// A location as read off the zone system, kept so that many points can be judged against
        /// one reading; Snapshot never stores one without a prefab name.
        /// </summary>
        internal struct Placed
        {
            public Vector3 Pos;
            public float Radius;  // the exterior radius that places its own interior
            public string Prefab;
        }

        // One location, broken down: the place itself and everything readable off it on this one map.
        internal struct Standing
        {
            public string Prefab;     // the place or object
            public Vector3 Pos;       // where it really stands
            public float Radius;      // its own exterior radius (at least 4) for a named place; 0 for a world object
            public bool Built;        // a player built this (m_creator set)
            public float Left;        // what is left of it, as the catalog counts it
        }

        /// <summary>
        /// The four RPC names are the wire contract: asker and answerer look handlers up by these
        /// strings, so both machines must carry the same values.
        /// </summary>
        private const string RpcAsk = "TGM_WhatIsHere";
        private const string RpcTell = "TGM_WhatIsHereIs";
        // Asking what lies here: one place, or a breakdown of everything around it.
        private const string RpcAskAll = "TGM_WhatStandsHere";
        private const string RpcTellAll = "TGM_WhatStandsHereIs";
        // What counts as being at a location.
        private const float SearchRadius = 48f;

        // Whoever is waiting for an answer. Missing, it was never going to come back.
        internal static System.Action<List<string>> OnAnswer;

        // Everything still standing within reach of a breakdown's point, as qualified prefab names.
        private const float ObjectRadius = 6f;
        // More than this is a wall, not a breakdown. Nearest first.
        internal const int Most = 8;

        // Everything standing at the asked places, as qualified prefab names, listed by how close each one
        // of them stands.
        internal static System.Action<List<List<string>>> OnStanding;

        /// <summary>
        /// Registers all four handlers on every machine, since a client needs the two reply
        /// handlers and the server the two question handlers. Without a routed RPC instance nothing
        /// is registered and no question can be sent or answered here.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Nowhere to register the world questions yet; nobody will be able to ask."); return; }
            Rpc.Register<ZPackage>(r, RpcAsk, RPC_Ask);
            Rpc.Register<ZPackage>(r, RpcTell, RPC_Tell);
            Rpc.Register<ZPackage>(r, RpcAskAll, RPC_AskAll);
            Rpc.Register<ZPackage>(r, RpcTellAll, RPC_TellAll);
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Ready to answer questions about the world (this is " + (IsServer ? "the server" : "a client") + ").");
        }

        /// <summary>
        /// False whenever ZNet has not started, in which case Ask and AskStanding take the RPC path
        /// instead of answering locally.
        /// </summary>
        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        // Name, centre and reach of every location that is actually there.
        private static readonly FieldInfo _instancesField = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");

        // Every object the world contains, bucketed by the sector grid.
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// Reads the private location table by reflection on every call; a missing field or a
        /// failed read gives null, which every caller turns into an empty answer.
        /// </summary>
        private static System.Collections.IDictionary Instances()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || _instancesField == null) return null;
            try { return _instancesField.GetValue(zs) as System.Collections.IDictionary; }
            catch (System.Exception) { return null; }
        }

        // One look over the instances, to be walked as many times as needed.
        internal static List<Placed> Snapshot()
        {
            List<Placed> places = new List<Placed>();
            System.Collections.IDictionary d = Instances(); if (d == null) return places;
            foreach (System.Collections.DictionaryEntry e in d)
            {
                object zl = e.Value; if (zl == null) continue;
                // Each entry's value holds its location data under m_location and its centre under
                // m_position; entries missing the data or a prefab name are skipped rather than
                // stored with a blank name.
                object data = Traverse.Create(zl).Field("m_location").GetValue(); if (data == null) continue;
                string prefab = Traverse.Create(data).Field("m_prefabName").GetValue<string>(); if (string.IsNullOrEmpty(prefab)) continue;
                places.Add(new Placed { Pos = Traverse.Create(zl).Field("m_position").GetValue<Vector3>(), Radius = Traverse.Create(data).Field("m_exteriorRadius").GetValue<float>(), Prefab = prefab });
            }
            return places;
        }

        // What stands at a marker, judged against those.
        internal static string At(Vector3 pos, List<Placed> places)
        {
            // Keeps the nearest place whose reach covers the point, reach being its exterior
            // radius but never less than SearchRadius. For example a place of radius 20 at 30 m
            // counts (30 ≤ 48), one of radius 64 at 60 m counts too, and when both match the 30 m
            // one wins. With no match the empty string is returned.
            string best = ""; float bestD = float.MaxValue;
            if (places == null) return best;
            for (int i = 0; i < places.Count; i++)
            {
                float d = Geo.FlatDistance(places[i].Pos, pos); if (d >= bestD) continue;
                if (d > Mathf.Max(places[i].Radius, SearchRadius)) continue;
                best = places[i].Prefab; bestD = d;
            }
            return best;
        }

        /// <summary>
        /// Same rule as the overload above, but it reads the live table directly, so each call pays
        /// for a reflection pass over every location; batches use Snapshot and the other overload
        /// instead.
        /// </summary>
        internal static string At(Vector3 pos)
        {
            System.Collections.IDictionary d = Instances(); if (d == null) return "";
            string best = ""; float bestD = float.MaxValue;
            foreach (System.Collections.DictionaryEntry e in d)
            {
                object zl = e.Value; if (zl == null) continue;
                object data = Traverse.Create(zl).Field("m_location").GetValue(); if (data == null) continue;
                float dist = Geo.FlatDistance(Traverse.Create(zl).Field("m_position").GetValue<Vector3>(), pos);
                if (dist >= bestD) continue;
                float reach = Traverse.Create(data).Field("m_exteriorRadius").GetValue<float>();
                if (dist > Mathf.Max(reach, SearchRadius)) continue;
                string p = Traverse.Create(data).Field("m_prefabName").GetValue<string>();
                if (string.IsNullOrEmpty(p)) continue;
                best = p; bestD = dist;
            }
            return best;
        }

        // Everything the world says stands at a point, as qualified prefab names, the place's own name last
        // if the location system says one is there.
        internal static List<string> StandingAt(Vector3 pos)
        {
            return StandingAt(pos, null);
        }

        // Everything standing here, nearest the spot first. The place itself, when there is one, always makes
        // the list: a very near object must not be able to push it past the cap.
        internal static List<string> StandingAt(Vector3 pos, List<Placed> places)
        {
            // Distance paired with prefab name, so the list can be put nearest first once the
            // place has been added.
            List<KeyValuePair<float, string>> found = new List<KeyValuePair<float, string>>();
            try
            {
                ZDOMan zd = ZDOMan.instance; ZNetScene zns = ZNetScene.instance;
                List<ZDO>[] sectors = zd != null ? ObjectsBySector(zd) : null;
                if (zns != null && sectors != null)
                {
                    // Samples the four corners of a 12 m square around the point so objects just
                    // across a sector border are searched too; the set drops repeats, so a point
                    // far from any border yields a single sector.
                    HashSet<uint> visited = new HashSet<uint>();
                    foreach (int dx in new[] { -1, 1 }) foreach (int dz in new[] { -1, 1 })
                    { visited.Add(ZoneSystem.GetSectorIndex(pos + new Vector3(dx * ObjectRadius, 0f, dz * ObjectRadius)).Sector); }
                    foreach (uint si in visited)
                    {
                        // A sector index past the end of the array is skipped rather than read.
                        if (si >= (uint)sectors.Length) continue;
                        List<ZDO> here = sectors[(int)si]; if (here == null) continue;
                        foreach (ZDO z in here)
                        {
                            if (z == null) continue;
                            // Objects beyond ObjectRadius are dropped even though their sector was
                            // searched.
                            float dist = Geo.FlatDistance(z.GetPosition(), pos); if (dist > ObjectRadius) continue;
                            GameObject prefab = zns.GetPrefab(z.GetPrefab()); if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
                            found.Add(new KeyValuePair<float, string>(dist, prefab.name));
                        }
                    }
                }
            }
            catch (System.Exception e) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read what stands at a place: " + e.Message); }

            // With a snapshot the place is judged against it; without one the live table is read.
            // A failure here still keeps the objects already found.
            string place = ""; try { place = places != null ? At(pos, places) : At(pos); }
            catch (System.Exception e) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not name the place at a marker: " + e.Message); }
            // float.MaxValue sorts the place after every object, so it ends the list whatever its
            // real distance.
            if (!string.IsNullOrEmpty(place)) found.Add(new KeyValuePair<float, string>(float.MaxValue, place));
            found.Sort((a, b) => a.Key.CompareTo(b.Key));

            List<string> names = new List<string>();
            // Repeated prefab names keep only their nearest occurrence; if the place's prefab also
            // stood as an object, that earlier entry survives and the place is no longer last.
            foreach (KeyValuePair<float, string> f in found) if (!names.Contains(f.Value)) names.Add(f.Value);
            if (names.Count > Most)
            {
                // The place stays the last of the eight even when something nearer took its slot.
                bool keepPlace = !string.IsNullOrEmpty(place) && names[names.Count - 1] == place;
                // Example: ten names with the place last keep the seven nearest objects and then
                // the place, eight in all; when the place is not last, simply the eight nearest
                // are kept.
                int cut = keepPlace ? Most - 1 : Most;
                names.RemoveRange(cut, names.Count - cut);
                if (keepPlace) names.Add(place);
            }
            return names;
        }

        /// <summary>
        /// Only the server reads the world directly; everywhere else questions must travel.
        /// </summary>
        internal static bool HaveWorld { get { return IsServer; } }

        // Every sector's objects, or nothing when the world cannot be read.
        internal static List<ZDO>[] AllSectors()
        {
            try
            {
                ZDOMan zd = ZDOMan.instance;
                // Returns the object manager's own sector array, indexed by
                // ZoneSystem.GetSectorIndex as the searches here use it, or null when there is no
                // manager.
                return zd != null ? ObjectsBySector(zd) : null;
            }
            catch (System.Exception e)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read the world's objects: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike StandingAt, this returns full entries with no cap and searches within a reach the
        /// caller chooses, raised to at least 1 m. It includes every named place that covers the
        /// point, sorted by its distance among the objects rather than forced last.
        /// </summary>
        internal static List<Standing> WhatStandsAt(Vector3 pos, float reach, List<Placed> places)
        {
            List<KeyValuePair<float, Standing>> found = new List<KeyValuePair<float, Standing>>();
            reach = Mathf.Max(reach, 1f);
            try
            {
                ZDOMan zd = ZDOMan.instance; ZNetScene zns = ZNetScene.instance;
                List<ZDO>[] sectors = zd != null ? ObjectsBySector(zd) : null;
                if (zns != null && sectors != null)
                {
                    HashSet<uint> visited = new HashSet<uint>();
                    // Nine sample points (the centre, plus ±reach along each axis and diagonal)
                    // pick out the sectors around the point; the set drops repeats.
                    for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                        visited.Add(ZoneSystem.GetSectorIndex(pos + new Vector3(dx * reach, 0f, dz * reach)).Sector);
                    foreach (uint si in visited)
                    {
                        if (si >= (uint)sectors.Length) continue;
                        List<ZDO> here = sectors[(int)si]; if (here == null) continue;
                        foreach (ZDO z in here)
                        {
                            // Everything the world says is there, on the same side of an interior as the point.
                            if (z == null || !z.IsValid()) continue;
                            Vector3 at = z.GetPosition();
                            float dist = Geo.FlatDistance(at, pos); if (dist > reach) continue;
                            // An object inside an interior and a point outside it, or the reverse,
                            // never match, whatever their flat distance.
                            if (Character.InInterior(at) != Character.InInterior(pos)) continue;
                            GameObject prefab = zns.GetPrefab(z.GetPrefab()); if (prefab == null || string.IsNullOrEmpty(prefab.name)) continue;
                            found.Add(new KeyValuePair<float, Standing>(dist, new Standing
                            {
                                Prefab = prefab.name, Pos = at, Radius = 0f,
                                Built = z.GetLong(ZDOVars.s_creator, 0L) != 0L,
                                Left = Catalog.Remaining(z)
                            }));
                        }
                    }
                }
            }
            catch (System.Exception e) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read what stands at a place: " + e.Message); }

            // The named places among them: they are what the location system says lies here, each with its
            // own reach.
            try { AddPlacedAt(pos, reach, places, found); }
            catch (System.Exception e) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not name the place at a marker: " + e.Message); }

            // Sorting puts placed locations among the objects at their own distance; the
            // case-insensitive check below then keeps only the nearest entry of each prefab name.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<Standing> names = new List<Standing>();
            foreach (KeyValuePair<float, Standing> f in found)
            {
                bool dup = false;
                for (int i = 0; i < names.Count && !dup; i++) dup = string.Equals(names[i].Prefab, f.Value.Prefab, System.StringComparison.OrdinalIgnoreCase);
                if (!dup) names.Add(f.Value);
            }
            return names;
        }

        /// <summary>
        /// A place counts when the point lies within its exterior radius or the asked reach,
        /// whichever is larger: with reach 10, a radius-30 place 25 m away counts. The reported
        /// radius is raised to at least 4, Built and Left keep their defaults, and a snapshot is
        /// taken here when none is given.
        /// </summary>
        private static void AddPlacedAt(Vector3 pos, float reach, List<Placed> places, List<KeyValuePair<float, Standing>> found)
        {
            List<Placed> all = places ?? Snapshot();
            for (int i = 0; i < all.Count; i++)
            {
                if (string.IsNullOrEmpty(all[i].Prefab)) continue;
                float dist = Geo.FlatDistance(all[i].Pos, pos);
                if (dist > Mathf.Max(all[i].Radius, reach)) continue;
                found.Add(new KeyValuePair<float, Standing>(dist, new Standing
                {
                    Prefab = all[i].Prefab, Pos = all[i].Pos, Radius = Mathf.Max(all[i].Radius, 4f)
                }));
            }
        }

        // --- everything at a set of points, to the server, once per listing ---

        private static void RPC_AskAll(long sender, ZPackage pkg)
        {
            // Only the server answers; anywhere else the question is logged and dropped, and the
            // asker's callback keeps waiting.
            if (!IsServer || pkg == null || ZRoutedRpc.instance == null)
            {
                TheGreatestMapMod.Log.LogWarning($"[TheGreatestMap] A question about the world arrived from {sender} and was not answered " +
                                                 $"(server: {IsServer}, package: {pkg != null}, routing: {ZRoutedRpc.instance != null}).");
                return;
            }
            // Request layout: a count, then that many positions. Reply layout: the same count,
            // then for each position a name count followed by its names, in the order asked.
            int n = pkg.ReadInt();
            ZPackage back = new ZPackage();
            back.Write(n);
            int found = 0;
            // One snapshot serves every point in the request instead of one reflection pass per
            // point.
            List<Placed> places = Snapshot();
            for (int i = 0; i < n; i++)
            {
                List<string> names = StandingAt(pkg.ReadVector3(), places);
                if (names.Count > 0) found++;
                back.Write(names.Count);
                foreach (string s in names) back.Write(s);
            }
            TheGreatestMapMod.Log.LogInfo($"[TheGreatestMap] Asked what stands at {n} place(s) against {places.Count} placed location(s); " +
                                          $"found something at {found}.");
            // The reply is routed only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcTellAll, back);
        }

        private static void RPC_TellAll(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            List<List<string>> answer = new List<List<string>>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                int m = pkg.ReadInt();
                List<string> names = new List<string>(m);
                for (int j = 0; j < m; j++) names.Add(pkg.ReadString());
                answer.Add(names);
            }
            // The callback is taken and cleared before it runs, so one reply answers one waiter
            // and a repeated reply finds nothing waiting.
            System.Action<List<List<string>>> done = OnStanding; OnStanding = null;
            if (done == null) TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] The world answered, but nothing was waiting for the answer any more.");
            if (done != null) done(answer);
        }

        // places: world positions of the locations asked about. Answer gets one list of prefab names per
        // position, nearest first, each place's own name ending its list when there is one.
        internal static bool AskStanding(List<Vector3> places, System.Action<List<List<string>>> answer)
        {
            // False when nothing was asked or nothing can be asked; true means the callback has
            // already run or a reply is on its way.
            if (places == null || places.Count == 0 || answer == null) return false;
            if (IsServer)
            {
                List<List<string>> here = new List<List<string>>(places.Count);
                foreach (Vector3 p in places) here.Add(StandingAt(p));
                answer(here); return true;
            }
            if (ZRoutedRpc.instance == null) return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(places.Count);
            foreach (Vector3 p in places) pkg.Write(p);
            // Only one waiter is held: a second call before the reply arrives replaces this
            // callback, and the first reply then goes to the newer one.
            OnStanding = answer;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAskAll, pkg);
            return true;
        }

        // --- the name of whatever the server's world has here, one exchange per place ---

        private static void RPC_Ask(long sender, ZPackage pkg)
        {
            // Same gate as RPC_AskAll but without a log; the reply holds exactly one string per
            // position.
            if (!IsServer || pkg == null || ZRoutedRpc.instance == null) return;
            int n = pkg.ReadInt();
            ZPackage back = new ZPackage();
            back.Write(n);
            int found = 0;
            for (int i = 0; i < n; i++)
            {
                string s = At(pkg.ReadVector3());
                if (!string.IsNullOrEmpty(s)) found++;
                // At returns an empty string rather than null when nothing matches, so every
                // position still gets one entry and the order lines up with the question.
                back.Write(s ?? "");
            }
            TheGreatestMapMod.Log.LogInfo($"[TheGreatestMap] Asked what stands at {n} place(s); named {found}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcTell, back);
        }

        private static void RPC_Tell(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            List<string> answer = new List<string>();
            int n = pkg.ReadInt(); for (int i = 0; i < n; i++) answer.Add(pkg.ReadString());
            // As with the breakdown, the waiter is taken and cleared first, but an unwanted reply
            // here is dropped without a log.
            System.Action<List<string>> done = OnAnswer; OnAnswer = null;
            if (done != null) done(answer);
        }

        // Asks each location's prefab name, keeping their order. Answers empty when there is nobody to ask.
        internal static bool Ask(List<Vector3> places, System.Action<List<string>> answer)
        {
            if (places == null || places.Count == 0 || answer == null) return false;
            if (IsServer)   // on the machine with the world, a headless one included
            {
                List<string> here = new List<string>(places.Count);
                foreach (Vector3 p in places) here.Add(At(p));
                answer(here); return true;
            }
            if (ZRoutedRpc.instance == null) return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(places.Count);
            foreach (Vector3 p in places) pkg.Write(p);
            // Positions travel in the caller's order and the answer keeps it, so names are matched
            // to positions by index.
            OnAnswer = answer;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk, pkg);
            return true;
        }
    }

    // A new session forgets whatever the last one was waiting for, and registers its own ears.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_LocationNames_Patch
    {
        /// <summary>
        /// Clearing both waiters before registering means a reply meant for an earlier session
        /// cannot reach that session's callback.
        /// </summary>
        private static void Postfix()
        {
            LocationNames.OnAnswer = null;
            LocationNames.OnStanding = null;
            LocationNames.Register();
        }
    }
}
