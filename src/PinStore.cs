using System.IO;

namespace TheGreatestMap
{
    // The world's markers on the server: one MapStore kept beside the world's save, in the store's
    // own format, with the watermark its clients' deltas are cut from. Every player's changes are
    // merged in here and every player is given what they lack from here.
    internal static class PinStore
    {
        internal static MapStore Store { get; private set; }

        // Numbers each change of this run, so a client that was here before gets only what is new.
        internal static Watermark Mark { get; private set; }

        private static bool _dirty;
        private static string _path;

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool Loaded => Store != null;

        // "<world>.pins.bin" beside the world's own files.
        internal static string PathFor(World world) => world.GetRootPath() + ".pins.bin";

        internal static void Load()
        {
            World world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
            if (world == null) return;

            _path = PathFor(world);
            MapStore store = null;
            if (File.Exists(_path))
            {
                byte[] bytes = File.ReadAllBytes(_path);
                store = MapStore.FromBytes(bytes);
                // An older format is kept aside, then written in the current one at the next save.
                if (store.ReadVersion < MapStore.FormatVersion) MapBackup.Keep("world." + world.m_name, store.ReadVersion, bytes);
            }

            Store = store ?? new MapStore();
            Mark = new Watermark();
            _dirty = store != null && store.ReadVersion < MapStore.FormatVersion;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The world's map " + _path + " holds " + Store.Pins.Count
                + " marker(s) and " + Store.Tombstones.Count + " erasure(s).");
        }

        // Takes in what a player sent; what changed is numbered for the deltas and saved later.
        internal static MergeResult Take(MapStore incoming)
        {
            if (Store == null) return new MergeResult();
            MergeResult result = Store.Merge(incoming);
            if (!result.Any) return result;
            Mark.Record(result);
            _dirty = true;
            return result;
        }

        internal static void SaveIfDirty()
        {
            if (Store == null || !_dirty) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Written whole beside the file first, so a failed write leaves the old one.
            string fresh = _path + ".new";
            File.WriteAllBytes(fresh, Store.ToBytes());
            File.Copy(fresh, _path, true);
            File.Delete(fresh);
            _dirty = false;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Saved the world's map: " + Store.Pins.Count + " marker(s).");
        }

        internal static void Unload()
        {
            SaveIfDirty();
            Store = null;
            Mark = null;
            _path = null;
        }
    }
}
