/*
 * Keeps a shared map of pins together with per-key erasure records (tombstones), string-keyed
 * older erasures and suppressed spots for auto pins, and reconciles two copies by last-modified
 * time. Local edits go through Upsert, Delete and Lift, which stamp UTC ticks and raise OnChanged.
 * Copies from elsewhere come in through Merge, where a tombstone dated at or after a pin's
 * Modified time beats that pin. The store serialises to a columnar format through Write and Read,
 * which must agree field for field, and Read also accepts older formats. For sending, the store
 * either compresses itself whole (WriteFor) or cuts itself into compressed parcels under a byte
 * cap (Parcels), and ReadFrom accepts either form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    internal sealed class MapStore
    {
        /// <summary>
        /// Base for the whole-second timestamps in the columnar format: ToSeconds counts seconds
        /// after this tick value, and FromSeconds adds them back.
        /// </summary>
        private const long Epoch = 637134336000000000L;
        public const int FormatVersion = 8;
        /// <summary>
        /// Negative on purpose: Read rejects any version below 1, so a leading -2 can never be
        /// mistaken for the version of an uncompressed store, and ReadFrom uses it to tell the two
        /// apart.
        /// </summary>
        private const int CompressedMark = -2;
        /// <summary>
        /// Cap on records (pins, tombstones, legacy erasures and suppressions together) in one
        /// parcel before size splitting starts.
        /// </summary>
        public const int MaxParcelRecords = 10000;
        /// <summary>
        /// Cap on one compressed parcel in bytes, which is 192 KB; Fit halves a slice until it fits
        /// or is down to one record.
        /// </summary>
        public const int MaxParcelBytes = 196608;

        /// <summary>
        /// Live pins by key. After Upsert a key is live and not tombstoned, and after Delete it is
        /// tombstoned and not live.
        /// </summary>
        public readonly Dictionary<PinKey, SharedPin> Pins =
            new Dictionary<PinKey, SharedPin>();

        /// <summary>
        /// Key to the deletion time in UTC ticks. Merge refuses any incoming pin whose Modified is
        /// not later than this time.
        /// </summary>
        public readonly Dictionary<PinKey, long> Tombstones =
            new Dictionary<PinKey, long>();

        public readonly List<Suppression> Suppressions = new List<Suppression>();
        /// <summary>
        /// Erasures keyed by a pin's LegacyId string instead of a PinKey, with deletion ticks.
        /// Merge turns matching pins into keyed tombstones.
        /// </summary>
        public readonly Dictionary<string, long> LegacyTombstones = new Dictionary<string, long>();

        /// <summary>
        /// Format version the data was read from; stores built in memory report the current
        /// FormatVersion.
        /// </summary>
        public int ReadVersion = FormatVersion;
        /// <summary>
        /// Number of repeated keys met while reading data older than format 8, where the newest
        /// copy of each key is kept.
        /// </summary>
        public int Collapsed;

        /// <summary>
        /// Raised with the key on local Upsert, Delete and Lift only. Merge reports its changes
        /// through MergeResult instead.
        /// </summary>
        public Action<PinKey> OnChanged;
        public Action OnSuppressed;

        /// <summary>
        /// All pin and tombstone times are UTC ticks from this property, so comparisons between
        /// stores only hold if their clocks agree.
        /// </summary>
        public static long Now => DateTime.UtcNow.Ticks;

        public void Upsert(SharedPin pin)
        {
            // Restamping makes the local edit newer than any tombstone recorded before it, so a
            // later merge will not refuse it.
            pin.Modified = Now;
            Pins[pin.Key] = pin;
            Tombstones.Remove(pin.Key);
            OnChanged?.Invoke(pin.Key);
        }

        /// <summary>
        /// Returns false and leaves removed null when the key is none or not live. Otherwise it
        /// tombstones the key so merges from other copies cannot bring the pin back.
        /// </summary>
        public bool Delete(PinKey key, out SharedPin removed, bool suppress = true)
        {
            removed = null;
            if (key.IsNone || !Pins.TryGetValue(key, out removed)) return false;

            Pins.Remove(key);
            Tombstones[key] = Now;

            // Auto pins also get a suppression at their icon and position, so the same spot is not
            // simply pinned again; pass suppress false to skip this.
            if (suppress && removed.Auto)
            {
                AddSuppression(new Suppression
                {
                    Type = removed.Type,
                    Icon = removed.Icon,
                    Pos = removed.Pos,
                    Name = removed.Name
                });
            }

            OnChanged?.Invoke(key);
            return true;
        }

        /// <summary>
        /// Unlike Delete, this removes the pin and also drops any tombstone, so a copy held
        /// elsewhere can return on the next merge.
        /// </summary>
        public bool Lift(PinKey key, out SharedPin removed)
        {
            removed = null;
            if (key.IsNone || !Pins.TryGetValue(key, out removed)) return false;

            Pins.Remove(key);
            Tombstones.Remove(key);
            OnChanged?.Invoke(key);
            return true;
        }

        /// <summary>
        /// Tombstones younger than this are left alone by the no-argument ForgetGhosts.
        /// </summary>
        public static readonly long GhostAge = TimeSpan.FromDays(1).Ticks;

        public int ForgetGhosts() => ForgetGhosts(Now - GhostAge);

        /// <summary>
        /// Drops tombstones dated before the cutoff whose owner and exact position now hold a live
        /// pin with a different Source. For example, a two-day-old tombstone for owner 5 at P with
        /// source "a" goes when owner 5 has a live pin at P with source "b". Returns how many were
        /// dropped.
        /// </summary>
        public int ForgetGhosts(long before)
        {
            if (Tombstones.Count == 0) return 0;

            // Buckets live pins by Place so each tombstone is checked only against pins at the
            // same rounded spot, not against every pin.
            Dictionary<long, List<SharedPin>> here = new Dictionary<long, List<SharedPin>>();
            foreach (SharedPin p in Pins.Values)
            {
                long place = Place(p.Pos);
                List<SharedPin> at;
                if (!here.TryGetValue(place, out at)) here[place] = at = new List<SharedPin>();
                at.Add(p);
            }

            List<PinKey> gone = new List<PinKey>();
            foreach (KeyValuePair<PinKey, long> t in Tombstones)
            {
                PinKey k = t.Key;
                if (t.Value >= before) continue;

                List<SharedPin> there;
                if (!here.TryGetValue(Place(k.Pos), out there)) continue;

                foreach (SharedPin p in there)
                {
                    // The bucket is keyed on rounded coordinates, so the exact Pos comparison is
                    // still needed. The ordinal Source check keeps tombstones for the very same
                    // pin.
                    if (p.OwnerId == k.Owner && p.Pos == k.Pos
                        && !string.Equals(p.Source, k.Source, StringComparison.Ordinal))
                    {
                        gone.Add(k);
                        break;
                    }
                }
            }

            // Removal is done after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (PinKey k in gone) Tombstones.Remove(k);
            return gone.Count;
        }

        /// <summary>
        /// Packs the SharedPin.Hundredths values of x (high 32 bits) and z (low 32 bits) into one
        /// dictionary key; y is ignored.
        /// </summary>
        private static long Place(Vector3 pos)
            => ((long)SharedPin.Hundredths(pos.x) << 32) ^ (uint)SharedPin.Hundredths(pos.z);

        /// <summary>
        /// Refuses a suppression with the same icon key (by IconRegistry.SameKey) within 1 unit in
        /// flat distance of an existing one. OnSuppressed fires only when one is actually added.
        /// </summary>
        public bool AddSuppression(Suppression s)
        {
            foreach (Suppression existing in Suppressions)
                if (IconRegistry.SameKey(existing.Icon, s.Icon)
                    && Geo.FlatDistance(existing.Pos, s.Pos) < 1f)
                    return false;

            Suppressions.Add(s);
            OnSuppressed?.Invoke();
            return true;
        }

        /// <summary>
        /// Order matters: incoming pins are weighed against our tombstones first, then their
        /// tombstones against our pins, then legacy erasures, then suppressions. refusedAs may name
        /// a kind for a pin to keep out; it is counted under that name in RefusedKinds.
        /// </summary>
        public MergeResult Merge(MapStore other, Func<SharedPin, string> refusedAs = null)
        {
            MergeResult result = new MergeResult();
            if (other == null) return result;

            foreach (KeyValuePair<PinKey, SharedPin> kv in other.Pins)
            {
                SharedPin incoming = kv.Value;
                PinKey key = incoming.Key;
                if (key.IsNone) continue;

                // Ties go to the erasure: a tombstone dated exactly at the pin's Modified still
                // refuses it.
                if (Tombstones.TryGetValue(key, out long dead) && dead >= incoming.Modified)
                {
                    result.RefusedByErasure++;
                    continue;
                }

                if (!string.IsNullOrEmpty(incoming.LegacyId)
                    && LegacyTombstones.TryGetValue(incoming.LegacyId, out long oldDead)
                    && oldDead >= incoming.Modified)
                {
                    result.RefusedByOldErasure++;
                    TheGreatestMapMod.Log.LogInfo(
                        "[TheGreatestMap] A pre-rekey erasure kept " + incoming.Source + " at "
                        + string.Format("{0} erased, for {1}. These are the erasures that cannot be ",
                            incoming.Pos, incoming.Author)
                        + "retired yet; this line is the evidence that they are still needed.");
                    continue;
                }

                if (refusedAs != null)
                {
                    string refusedKind = refusedAs(incoming);
                    if (refusedKind != null)
                    {
                        result.RefusedByKind++;
                        int refused;
                        result.RefusedKinds.TryGetValue(refusedKind, out refused);
                        result.RefusedKinds[refusedKind] = refused + 1;
                        continue;
                    }
                }

                // The newer Modified wins and equal times keep ours. Clones keep this store from
                // sharing pin objects with other.
                if (Pins.TryGetValue(key, out SharedPin existing))
                {
                    if (incoming.Modified <= existing.Modified) continue;
                    Pins[key] = incoming.Clone();
                    result.Updated++;
                }
                else
                {
                    Pins[key] = incoming.Clone();
                    // The incoming pin passed the tombstone check above, so it is newer than any
                    // erasure of its key.
                    Tombstones.Remove(key);
                    result.Added++;
                }

                result.ChangedPins.Add(Pins[key]);
            }

            foreach (KeyValuePair<PinKey, long> kv in other.Tombstones)
            {
                PinKey key = kv.Key;
                long deletedAt = kv.Value;

                if (Pins.TryGetValue(key, out SharedPin mine))
                {
                    // Our pin survives only if it was modified strictly after their deletion. The
                    // tombstone below is recorded either way, and the later of two deletion times
                    // is kept.
                    if (mine.Modified > deletedAt) continue;
                    Pins.Remove(key);
                    result.Deleted++;
                    result.NewTombstones.Add(new Tombstone { Key = key, DeletedAt = deletedAt });
                }

                if (!Tombstones.TryGetValue(key, out long known) || deletedAt > known)
                    Tombstones[key] = deletedAt;
            }

            foreach (KeyValuePair<string, long> kv in other.LegacyTombstones)
                if (!LegacyTombstones.TryGetValue(kv.Key, out long known) || kv.Value > known)
                    LegacyTombstones[kv.Key] = kv.Value;

            // Retirement only runs when other brought legacy erasures, but it scans every pin,
            // including pins merged just above.
            if (other.LegacyTombstones.Count > 0)
            {
                List<PinKey> retired = new List<PinKey>();
                foreach (KeyValuePair<PinKey, SharedPin> kv in Pins)
                {
                    SharedPin p = kv.Value;
                    if (!string.IsNullOrEmpty(p.LegacyId)
                        && LegacyTombstones.TryGetValue(p.LegacyId, out long dead)
                        && p.Modified <= dead)
                        retired.Add(kv.Key);
                }

                // Each retired pin becomes a keyed tombstone carrying the legacy deletion time, so
                // later merges use the normal keyed check.
                foreach (PinKey key in retired)
                {
                    long deleted = LegacyTombstones[Pins[key].LegacyId];
                    Pins.Remove(key);
                    Tombstones[key] = deleted;
                    result.Deleted++;
                    result.NewTombstones.Add(new Tombstone { Key = key, DeletedAt = deleted });
                }
            }

            // Routed through AddSuppression so near-duplicates are dropped and OnSuppressed fires
            // once for each new spot.
            foreach (Suppression s in other.Suppressions)
                if (AddSuppression(s))
                {
                    result.Suppressed++;
                    result.NewSuppressions.Add(s);
                }

            return result;
        }

        /// <summary>
        /// Cuts to whole seconds, so sub-second parts of Created and Modified are lost on a round
        /// trip. Any tick at or below Epoch becomes 0.
        /// </summary>
        private static long ToSeconds(long ticks) => ticks > Epoch ? (ticks - Epoch) / TimeSpan.TicksPerSecond : 0;
        private static long FromSeconds(long seconds) => Epoch + seconds * TimeSpan.TicksPerSecond;

        /// <summary>
        /// Sorts by 32-unit cell in x, then in z, then by exact x and z. FloorToInt puts x -1 in
        /// cell -1 and x 10 in cell 0, so -1 sorts first. Keeping nearby pins adjacent keeps the
        /// coordinate deltas small and makes each parcel slice a compact region.
        /// </summary>
        private List<SharedPin> InWritingOrder()
        {
            List<SharedPin> all = new List<SharedPin>(Pins.Values);
            all.Sort((a, b) =>
            {
                int ax = Mathf.FloorToInt(a.Pos.x / 32f), bx = Mathf.FloorToInt(b.Pos.x / 32f);
                if (ax != bx) return ax.CompareTo(bx);
                int az = Mathf.FloorToInt(a.Pos.z / 32f), bz = Mathf.FloorToInt(b.Pos.z / 32f);
                if (az != bz) return az.CompareTo(bz);
                int c = a.Pos.x.CompareTo(b.Pos.x);
                return c != 0 ? c : a.Pos.z.CompareTo(b.Pos.z);
            });
            return all;
        }

        /// <summary>
        /// Layout: version, pin count, one block of five string tables, twelve column byte arrays,
        /// then tombstones, suppressions and legacy erasures. ReadColumns and ReadTail must read
        /// the same items in the same order.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(FormatVersion);

            List<SharedPin> all = InWritingOrder();
            pkg.Write(all.Count);
            
            // Owners, authors, sources, icons and kinds are interned: each pin stores only an
            // index, and the tables are written once at the end.
            StringTable owners = new StringTable(), authors = new StringTable(),
                        sources = new StringTable(), icons = new StringTable(), kinds = new StringTable();
            ColumnWriter oCol = new ColumnWriter(), aCol = new ColumnWriter(), sCol = new ColumnWriter(),
                         iCol = new ColumnWriter(), kCol = new ColumnWriter(), nCol = new ColumnWriter();
            ColumnWriter x = new ColumnWriter(), y = new ColumnWriter(), z = new ColumnWriter(),
                         flag = new ColumnWriter(), time = new ColumnWriter(), duration = new ColumnWriter();
            
            long px = 0, py = 0, pz = 0;
            foreach (SharedPin p in all)
            {
                // Owner ids go through the table as decimal text; the reader parses them back with
                // long.TryParse.
                oCol.Var(owners.Of(p.OwnerId.ToString()));
                aCol.Var(authors.Of(p.Author));
                sCol.Var(sources.Of(p.Source));
                iCol.Var(icons.Of(p.StoredIcon));
                kCol.Var(kinds.Of(p.StoredKind));
                nCol.Str(p.Name);

                // Each axis is stored as its difference from the previous pin, zigzag encoded.
                // Hundredths 1000 then 1050 are written as 1000 and 50. ReadColumns divides the
                // running sums by 100.
                long hx = SharedPin.Hundredths(p.Pos.x), hy = SharedPin.Hundredths(p.Pos.y), hz = SharedPin.Hundredths(p.Pos.z);
                x.Zig(hx - px); px = hx;
                y.Zig(hy - py); py = hy;
                z.Zig(hz - pz); pz = hz;
                flag.Byte((byte)(p.Checked ? 1 : 0));

                // Modified is stored as seconds after Created: created at 100 s and modified at
                // 160 s writes 100 and 60.
                long created = ToSeconds(p.Created);
                time.Var(created);
                duration.Zig(ToSeconds(p.Modified) - created);
            }

            ColumnWriter strings = new ColumnWriter();
            owners.Write(strings); authors.Write(strings); sources.Write(strings);
            icons.Write(strings); kinds.Write(strings);

            // The string block comes first because ReadColumns needs the tables before it can
            // resolve column indexes.
            pkg.Write(strings.Done());
            pkg.Write(oCol.Done()); pkg.Write(aCol.Done()); pkg.Write(sCol.Done());
            pkg.Write(iCol.Done()); pkg.Write(kCol.Done()); pkg.Write(nCol.Done());
            pkg.Write(x.Done()); pkg.Write(y.Done()); pkg.Write(z.Done());
            pkg.Write(flag.Done());
            pkg.Write(time.Done()); pkg.Write(duration.Done());

            pkg.Write(Tombstones.Count);
            foreach (KeyValuePair<PinKey, long> kv in Tombstones)
            {
                kv.Key.Write(pkg);
                pkg.Write(kv.Value);
            }

            pkg.Write(Suppressions.Count);
            foreach (Suppression s in Suppressions)
                pkg.Write(Blob(s.Write));

            pkg.Write(LegacyTombstones.Count);
            foreach (KeyValuePair<string, long> kv in LegacyTombstones)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }

        /// <summary>
        /// Runs the writer against a fresh package and returns its bytes, giving each record a
        /// length-prefixed frame.
        /// </summary>
        private static byte[] Blob(Action<ZPackage> write)
        {
            ZPackage inner = new ZPackage();
            write(inner);
            return inner.GetArray();
        }

        /// <summary>
        /// Reads the columns in the order Write produced them and rebuilds n pins by adding the
        /// coordinate deltas back onto running sums. Like the older path, it keeps the copy with
        /// the later or equal Modified when a key repeats.
        /// </summary>
        private static void ReadColumns(ZPackage pkg, int n, MapStore store)
        {
            ColumnReader strings = new ColumnReader(pkg.ReadByteArray());
            List<string> owners = StringTable.Read(strings), authors = StringTable.Read(strings),
                         sources = StringTable.Read(strings), icons = StringTable.Read(strings),
                         kinds = StringTable.Read(strings);

            ColumnReader oCol = new ColumnReader(pkg.ReadByteArray()),
                         aCol = new ColumnReader(pkg.ReadByteArray()),
                         sCol = new ColumnReader(pkg.ReadByteArray()),
                         iCol = new ColumnReader(pkg.ReadByteArray()),
                         kCol = new ColumnReader(pkg.ReadByteArray()),
                         nCol = new ColumnReader(pkg.ReadByteArray());
            ColumnReader x = new ColumnReader(pkg.ReadByteArray()), y = new ColumnReader(pkg.ReadByteArray()),
                         z = new ColumnReader(pkg.ReadByteArray()), flag = new ColumnReader(pkg.ReadByteArray()),
                         time = new ColumnReader(pkg.ReadByteArray()), duration = new ColumnReader(pkg.ReadByteArray());

            long px = 0, py = 0, pz = 0;
            for (int i = 0; i < n; i++)
            {
                SharedPin p = new SharedPin();
                string owner = Pick(owners, oCol.Var(), "0");
                // An owner that is missing or not a number becomes owner 0.
                p.OwnerId = owner != null && long.TryParse(owner, out long value) ? value : 0;
                p.Author = Pick(authors, aCol.Var(), "");
                p.Name = nCol.Str();

                px += x.Zig(); py += y.Zig(); pz += z.Zig();
                p.Pos = new Vector3(px / 100f, py / 100f, pz / 100f);

                p.Source = Pick(sources, sCol.Var(), "");
                p.Icon = Pick(icons, iCol.Var(), "");
                p.Kind = Pick(kinds, kCol.Var(), "");
                p.Checked = (flag.Byte() & 1) != 0;

                long when = time.Var();
                p.Created = FromSeconds(when);
                p.Modified = FromSeconds(when + duration.Zig());

                PinKey key = p.Key;
                if (!key.IsNone && (!store.Pins.TryGetValue(key, out SharedPin held) || held.Modified <= p.Modified))
                    store.Pins[key] = p;
            }
        }

        /// <summary>
        /// An index outside the table yields the given fallback instead of throwing.
        /// </summary>
        private static string Pick(List<string> values, long at, string whenMissing)
            => at >= 0 && at < values.Count ? values[(int)at] : whenMissing;

        /// <summary>
        /// Reads what follows the columns: keyed tombstones, then suppressions, then legacy
        /// erasures. The legacy block is optional, so data that ends after the suppressions still
        /// loads.
        /// </summary>
        private static void ReadTail(ZPackage pkg, int version, MapStore store)
        {
            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    PinKey key = PinKey.Read(pkg);
                    long deletedAt = pkg.ReadLong();
                    if (!key.IsNone) store.Tombstones[key] = deletedAt;
                }
            }

            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                    store.Suppressions.Add(Suppression.Read(new ZPackage(pkg.ReadByteArray()), version));
            }

            if (pkg.GetPos() >= pkg.Size()) return;

            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    string legacy = pkg.ReadString();
                    long deletedAt = pkg.ReadLong();
                    if (!string.IsNullOrEmpty(legacy)) store.LegacyTombstones[legacy] = deletedAt;
                }
            }
        }

        /// <summary>
        /// Version 8 and above take the columnar path. Lower versions are read record by record:
        /// v5+ frames each pin and suppression in its own byte array, v4+ has tombstones, v6+ keys
        /// them by PinKey, and v4 to v5 tombstones are string ids, so they become legacy erasures.
        /// </summary>
        public static MapStore Read(ZPackage pkg)
        {
            int version = pkg.ReadInt();
            // Versions below 1 are refused, which is also what keeps CompressedMark from being
            // read as a version.
            if (version < 1) throw new System.IO.InvalidDataException("Unsupported map format " + version);

            MapStore store = new MapStore { ReadVersion = version };

            int count = pkg.ReadInt();

            if (version >= 8)
            {
                ReadColumns(pkg, count, store);
                ReadTail(pkg, version, store);
                return store;
            }

            for (int i = 0; i < count; i++)
            {
                SharedPin pin = version >= 5
                    ? SharedPin.Read(new ZPackage(pkg.ReadByteArray()), version)
                    : SharedPin.Read(pkg, version);

                PinKey key = pin.Key;
                if (key.IsNone) continue;

                // Counts each repeat before choosing which copy to keep.
                if (store.Pins.ContainsKey(key)) store.Collapsed++;

                if (!store.Pins.TryGetValue(key, out SharedPin held) || held.Modified <= pin.Modified)
                    store.Pins[key] = pin;
            }

            if (version >= 4)
            {
                int tombstoneCount = pkg.ReadInt();
                for (int i = 0; i < tombstoneCount; i++)
                {
                    if (version >= 6)
                    {
                        PinKey key = PinKey.Read(pkg);
                        long deletedAt = pkg.ReadLong();
                        if (!key.IsNone) store.Tombstones[key] = deletedAt;
                    }
                    else
                    {
                        string legacy = pkg.ReadString();
                        long deletedAt = pkg.ReadLong();
                        if (!string.IsNullOrEmpty(legacy)) store.LegacyTombstones[legacy] = deletedAt;
                    }
                }
            }

            int suppressionCount = pkg.ReadInt();
            for (int i = 0; i < suppressionCount; i++)
                store.Suppressions.Add(version >= 5
                    ? Suppression.Read(new ZPackage(pkg.ReadByteArray()), version)
                    : Suppression.Read(pkg, version));

            // The legacy block is read only if bytes remain after the suppressions.
            if (version >= 6 && pkg.GetPos() < pkg.Size())
            {
                int legacyCount = pkg.ReadInt();
                for (int i = 0; i < legacyCount; i++)
                {
                    string legacy = pkg.ReadString();
                    long deletedAt = pkg.ReadLong();
                    if (!string.IsNullOrEmpty(legacy)) store.LegacyTombstones[legacy] = deletedAt;
                }
            }

            return store;
        }

        /// <summary>
        /// Sends the whole store as one compressed array behind CompressedMark; ReadFrom recognises
        /// the mark.
        /// </summary>
        public void WriteFor(ZPackage pkg)
        {
            pkg.Write(CompressedMark);
            pkg.Write(Utils.Compress(ToBytes()));
        }

        /// <summary>
        /// Splits the store into parcels, reads each back, merges them into an empty store and
        /// compares the result with a plain round trip of the whole store. Comparing against the
        /// round trip rather than this store means losing sub-seconds is not reported. Each loop
        /// reports only the first differing entry. Returns a readable summary.
        /// </summary>
        internal string CheckParcels()
        {
            MapStore held = FromBytes(ToBytes());
            MapStore reassembled = new MapStore();
            List<byte[]> parcels = Parcels();
            int total = 0;
            foreach (byte[] parcel in parcels)
            {
                total += parcel.Length;
                reassembled.Merge(Read(new ZPackage(Utils.Decompress(parcel))));
            }

            List<string> trouble = new List<string>();
            if (reassembled.Pins.Count != held.Pins.Count)
                trouble.Add(held.Pins.Count + " markers came back as " + reassembled.Pins.Count);
            foreach (KeyValuePair<PinKey, SharedPin> kv in held.Pins)
            {
                SharedPin back;
                if (!reassembled.Pins.TryGetValue(kv.Key, out back))
                {
                    trouble.Add("a marker is missing: " + kv.Value.Source + " at " + kv.Value.Pos);
                    break;
                }
                if (back.Modified != kv.Value.Modified || back.Checked != kv.Value.Checked
                    || back.Name != kv.Value.Name || back.Icon != kv.Value.Icon)
                {
                    trouble.Add("a marker came back changed: " + kv.Value.Source + " at "
                        + kv.Value.Pos);
                    break;
                }
            }
            if (reassembled.Tombstones.Count != held.Tombstones.Count)
                trouble.Add(held.Tombstones.Count + " erasures came back as "
                    + reassembled.Tombstones.Count);
            foreach (KeyValuePair<PinKey, long> kv in held.Tombstones)
            {
                long back;
                if (!reassembled.Tombstones.TryGetValue(kv.Key, out back) || back != kv.Value)
                {
                    trouble.Add("an erasure is missing or redated: " + kv.Key);
                    break;
                }
            }
            if (reassembled.LegacyTombstones.Count != held.LegacyTombstones.Count)
                trouble.Add(held.LegacyTombstones.Count + " pre-rekey erasures came back as "
                    + reassembled.LegacyTombstones.Count);
            if (reassembled.Suppressions.Count != held.Suppressions.Count)
                trouble.Add(held.Suppressions.Count + " erased spots came back as "
                    + reassembled.Suppressions.Count);

            string account = parcels.Count + " message(s), " + (total / 1024f).ToString("0.#") + " KB in all";
            if (trouble.Count > 0)
                return "Something went wrong splitting the map (" + account + "): "
                    + string.Join("; ", trouble.ToArray());
            return "Split and put back together with nothing changed: " + account + ".";
        }

        /// <summary>
        /// Shared by all stores and changeable at run time; zero or below falls back to
        /// MaxParcelRecords.
        /// </summary>
        internal static int ParcelRecords = MaxParcelRecords;

        /// <summary>
        /// The parcel is already compressed by Fit, so only the mark is added and ReadFrom
        /// decompresses it.
        /// </summary>
        public static void WriteParcel(ZPackage pkg, byte[] parcel)
        {
            pkg.Write(CompressedMark);
            pkg.Write(parcel);
        }

        /// <summary>
        /// Numbers every record in one index space: pins in writing order, then tombstones, legacy
        /// erasures and suppressions. The space is cut into runs of at most each records: 25,000
        /// records at 10,000 give runs of 10,000, 10,000 and 5,000. The do-while makes an empty
        /// store still yield one parcel.
        /// </summary>
        public List<byte[]> Parcels()
        {
            List<SharedPin> pins = InWritingOrder();
            List<PinKey> tombs = new List<PinKey>(Tombstones.Keys);
            List<string> legacy = new List<string>(LegacyTombstones.Keys);
            int records = pins.Count + tombs.Count + legacy.Count + Suppressions.Count;

            int each = ParcelRecords > 0 ? ParcelRecords : MaxParcelRecords;

            List<byte[]> parcels = new List<byte[]>();
            int at = 0;
            do
            {
                int count = Math.Min(each, records - at);
                Fit(parcels, pins, tombs, legacy, at, count);
                at += count;
            }
            while (at < records);

            return parcels;
        }

        /// <summary>
        /// Compresses the slice. If it is over MaxParcelBytes and has more than one record, it
        /// halves the slice and recurses, first half first, so parcels stay in index order. A
        /// single oversized record is sent anyway with a warning.
        /// </summary>
        private void Fit(List<byte[]> into, List<SharedPin> pins, List<PinKey> tombs,
            List<string> legacy, int at, int count)
        {
            byte[] packed = Utils.Compress(Slice(pins, tombs, legacy, at, count).ToBytes());
            if (packed.Length <= MaxParcelBytes || count <= 1)
            {
                if (packed.Length > MaxParcelBytes)
                    TheGreatestMapMod.Log.LogWarning(
                        "[TheGreatestMap] One record of the map is " + (packed.Length / 1024f).ToString("0.#")
                        + " KB by itself, " + "over the " + (MaxParcelBytes / 1024) + " KB a message is held to. Sending it as it is, "
                        + "there being nothing left to divide.");
                into.Add(packed);
                return;
            }

            int half = count / 2;
            Fit(into, pins, tombs, legacy, at, half);
            Fit(into, pins, tombs, legacy, at + half, count - half);
        }

        /// <summary>
        /// Maps each global index into the right list by subtracting the lengths before it. With 3
        /// pins and 2 tombstones, index 4 becomes 4-3=1, which is tombs[1]. Pins and suppressions
        /// are put in the part as the same objects, not copies.
        /// </summary>
        private MapStore Slice(List<SharedPin> pins, List<PinKey> tombs, List<string> legacy,
            int at, int count)
        {
            MapStore part = new MapStore();
            int end = at + count;
            for (int n = at; n < end; n++)
            {
                int index = n;
                if (index < pins.Count)
                {
                    SharedPin p = pins[index];
                    part.Pins[p.Key] = p;
                    continue;
                }
                index -= pins.Count;

                if (index < tombs.Count)
                {
                    PinKey key = tombs[index];
                    part.Tombstones[key] = Tombstones[key];
                    continue;
                }
                index -= tombs.Count;

                if (index < legacy.Count)
                {
                    string retired = legacy[index];
                    part.LegacyTombstones[retired] = LegacyTombstones[retired];
                    continue;
                }
                index -= legacy.Count;

                if (index < Suppressions.Count)
                    part.Suppressions.Add(Suppressions[index]);
            }
            return part;
        }

        /// <summary>
        /// Peeks at the first int: on CompressedMark it decompresses the following array. Otherwise
        /// it rewinds so Read sees the version int again.
        /// </summary>
        public static MapStore ReadFrom(ZPackage pkg)
        {
            int start = pkg.GetPos();
            if (pkg.ReadInt() == CompressedMark)
                return Read(new ZPackage(Utils.Decompress(pkg.ReadByteArray())));

            pkg.SetPos(start);
            return Read(pkg);
        }

        public byte[] ToBytes()
        {
            ZPackage pkg = new ZPackage();
            Write(pkg);
            return pkg.GetArray();
        }

        public static MapStore FromBytes(byte[] bytes) => Read(new ZPackage(bytes));
    }
}
