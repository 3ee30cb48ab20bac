using System.Collections.Generic;

namespace TheGreatestMap
{
    // This player's side of the sync: the player's own map (PersonalMap.Store) goes to the server
    // whole once a session and then edit by edit; what the server's map holds beyond it comes back
    // as a delta from the server's watermark and is merged in, newest first, erasures and erased
    // spots included. On the host the server is this same process and the calls go to itself.
    // Explored ground is compared with the other players directly, held while either is under way.
    internal static class SyncEngine
    {
        // Where this player stands in the server's numbering; session 0 is never the server's, so
        // the first pull takes everything.
        private static long _session;
        private static long _seq = -1;

        private static bool _asked;        // the server was asked whether it runs this plug-in
        private static bool _synced;       // this session's whole map went to the server
        private static bool _pulling, _again;
        private static bool _wanted, _wantAll, _wantCompare;
        private static bool _applying;     // what the server sent is being merged: not an edit of ours
        private static bool _redraw;
        private static int _added, _updated, _deleted;

        // The edits made since the last push, read off the player's store as they happen.
        private static MapStore _watched;
        private static readonly HashSet<PinKey> _changed = new HashSet<PinKey>();
        private static bool _suppressed;

        // A whole answer, gathered for Unmanual to judge the hand-placed pins against.
        private static MapStore _gathered = new MapStore();

        // Set while explored ground goes in or out, so the table's patches know it is no table.
        internal static bool Exchanging { get; private set; }

        // Markers go to and come from the server as they change once this end knows that the
        // server runs this plug-in: at once on the server itself, when it answers on a client.
        internal static bool Instant => TheGreatestMapMod.ServerHasThisMod && ZRoutedRpc.instance != null;

        internal static void Reset()
        {
            _session = 0;
            _seq = -1;
            _asked = _synced = _pulling = _again = _wanted = _applying = _redraw = _suppressed = false;
            _added = _updated = _deleted = 0;
            if (_watched != null)
            {
                _watched.OnChanged -= Changed;
                _watched.OnSuppressed -= Suppressed;
            }
            _watched = null;
            _changed.Clear();
            _gathered = new MapStore();
            Underway.Reset();
            // A client learns it again from this server.
            TheGreatestMapMod.ServerHasThisMod = PinStore.IsServer;
        }

        // Every frame: the question to the server, a sync that waited for the map, the edits made
        // since the last frame, and explored ground held while under way.
        internal static void Update()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (!_asked && !PinStore.IsServer)
            {
                _asked = true;
                PinNetwork.Hello();
            }
            if (_wanted && PersonalMap.Loaded)
            {
                _wanted = false;
                SyncWithServer(_wantAll, _wantCompare);
            }
            PushChanges();
            Underway.Pump();
        }

        // everything: send the whole map and take the server's whole map, whatever the watermark
        // says; compare: also compare explored ground with the other players.
        internal static void SyncWithServer(bool everything, bool compare)
        {
            if (!Instant) return;
            if (!PersonalMap.Loaded)
            {
                _wanted = true;
                _wantAll |= everything;
                _wantCompare |= compare;
                return;
            }
            _wantAll = _wantCompare = false;
            Watch();
            // Asked for before this map goes, so the answer is the server's own record alone.
            Pull(everything);
            if (everything || !_synced)
            {
                _synced = true;
                _changed.Clear();
                _suppressed = false;
                PinNetwork.Push(PersonalMap.Store, true);
            }
            else PushChanges();
            if (compare) Compare();
        }

        private static void Watch()
        {
            if (_watched == PersonalMap.Store) return;
            if (_watched != null)
            {
                _watched.OnChanged -= Changed;
                _watched.OnSuppressed -= Suppressed;
            }
            _watched = PersonalMap.Store;
            _watched.OnChanged += Changed;
            _watched.OnSuppressed += Suppressed;
        }

        private static void Changed(PinKey key)
        {
            if (!_applying) _changed.Add(key);
        }

        private static void Suppressed()
        {
            if (!_applying) _suppressed = true;
        }

        // The markers edited since the last push, as they stand now: a marker, or its erasure.
        private static void PushChanges()
        {
            if ((_changed.Count == 0 && !_suppressed) || !_synced || !Instant || _watched != PersonalMap.Store) return;
            MapStore delta = new MapStore();
            foreach (PinKey key in _changed)
            {
                if (_watched.Pins.TryGetValue(key, out SharedPin pin)) delta.Pins[key] = pin.Clone();
                else if (_watched.Tombstones.TryGetValue(key, out long at)) delta.Tombstones[key] = at;
            }
            if (_suppressed) delta.Suppressions.AddRange(_watched.Suppressions);
            _changed.Clear();
            _suppressed = false;
            PinNetwork.Push(delta, false);
        }

        private static void Pull(bool everything)
        {
            if (_pulling)
            {
                _again = true;
                return;
            }
            _pulling = true;
            PinNetwork.Pull(everything ? 0 : _session, everything ? -1 : _seq);
        }

        // --- what the server says ---------------------------------------------------------

        internal static void ServerAnswered(string version)
        {
            if (PinStore.IsServer) return;
            TheGreatestMapMod.ServerHasThisMod = true;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The server runs this plug-in too (" + version
                + "): markers are shared through it.");
            // Spawned before the answer came: the spawn's own sync was skipped.
            if (Player.m_localPlayer != null) SyncWithServer(false, false);
        }

        // The world's map changed: come for what is new.
        internal static void News()
        {
            if (_synced && Instant && PersonalMap.Loaded) Pull(false);
        }

        internal static void TakeParcel(MapStore part)
        {
            if (!PersonalMap.Loaded) return;
            _gathered.Merge(part);
            _applying = true;
            ClientPins.ApplyingRemote = true;
            try
            {
                MergeResult result = PersonalMap.Store.Merge(part);
                _added += result.Added;
                _updated += result.Updated;
                _deleted += result.Deleted;
                _redraw |= result.Any;
            }
            finally
            {
                ClientPins.ApplyingRemote = false;
                _applying = false;
            }
        }

        internal static void PullDone(long session, long seq, int readVersion, bool whole)
        {
            _session = session;
            _seq = seq;
            _pulling = false;
            if (_redraw)
            {
                _redraw = false;
                ClientPins.ApplyingRemote = true;
                try { ClientPins.RebuildPins(); }
                finally { ClientPins.ApplyingRemote = false; }
            }
            if (_added + _updated + _deleted > 0)
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] From the server: " + _added + " new marker(s), "
                    + _updated + " changed, " + _deleted + " erased.");
            _added = _updated = _deleted = 0;

            if (whole && PersonalMap.Loaded)
            {
                _gathered.ReadVersion = readVersion;
                Vouch(Unmanual.Study(_gathered, "the server"));
            }
            _gathered = new MapStore();

            if (_again)
            {
                _again = false;
                Pull(false);
            }
        }

        // Where the server's map is of a format that vouches for hand-placed pins, this player's
        // copies are rewritten in the form the server records; only this player's own copies
        // change, so nothing of it is sent.
        private static void Vouch(Unmanual.Plan plan)
        {
            if (plan.Voucher == null) return;
            if (plan.Disputed.Count > 0)
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] " + plan.Voucher + " disputes " + plan.Disputed.Count
                    + " hand-placed marker(s) of yours; they are left as they are.");
            if (plan.Nothing) return;
            _applying = true;
            try
            {
                int done = Unmanual.Apply(plan, null);
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Wrote " + done + " hand-placed marker(s) as the server records them.");
            }
            finally { _applying = false; }
        }

        // --- explored ground, player to player -------------------------------------------

        // Ours to every other player, asking for theirs back.
        private static void Compare()
        {
            Minimap map = Minimap.instance;
            Player me = Player.m_localPlayer;
            if (map == null || me == null) return;
            PinNetwork.Explored(ZRoutedRpc.Everybody, me.GetPlayerName(), true, Ours(map));
        }

        private static byte[] Ours(Minimap map)
        {
            Exchanging = true;
            try { return map.GetSharedMapData(null); }
            finally { Exchanging = false; }
        }

        internal static void Explored(long sender, string name, bool wantsYours, byte[] exploration)
        {
            if (ZNet.instance == null || sender == ZNet.instance.GetUID() || Minimap.instance == null || Player.m_localPlayer == null) return;
            if (Underway.Moving())
            {
                // Taken in, and ours sent back, once the ship is still.
                Underway.Hold(sender, name, exploration, wantsYours);
                return;
            }
            if (TakeExploration(exploration)) TheGreatestMapMod.Message("New map areas from " + name + "'s map.", true);
            if (wantsYours) SendExplorationTo(sender, name);
        }

        // Another player's explored ground onto ours, as a map table's would be; true when any of it was new.
        internal static bool TakeExploration(byte[] exploration)
        {
            Minimap map = Minimap.instance;
            if (map == null || exploration == null || exploration.Length == 0) return false;
            Exchanging = true;
            try { return map.AddSharedMapData(exploration); }
            finally { Exchanging = false; }
        }

        internal static void SendExplorationTo(long peer, string name)
        {
            Minimap map = Minimap.instance;
            Player me = Player.m_localPlayer;
            if (map == null || me == null || ZRoutedRpc.instance == null) return;
            PinNetwork.Explored(peer, me.GetPlayerName(), false, Ours(map));
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Sent the ground you explored to " + name + ".");
        }
    }
}
