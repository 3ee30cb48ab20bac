/*
 * Harmony patches watch what the local player does in the world and record it in DiscoveryLedger,
 * and they cross off matching map pins through ClientPins when a resource is used up. The Save and
 * Load patches carry that ledger inside the character's custom data. Pickable and mine-rock
 * patches use Prefix/Postfix pairs that hand a value through __state: the prefix captures or
 * classifies the object before the game method runs, and the postfix acts on the outcome.
 * Duplicates groups pins that share a normalized icon, lie close together and have compatible
 * names, and picks one pin to keep in each group. It then folds silent, unsourced pins into the
 * nearest speaking pin within a short reach, and Fold merges each group's state into its kept pin
 * and removes the rest.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    // The found ledger is written into the character file under one custom-data key,
    // and read back from it when the character loads.
    [HarmonyPatch(typeof(Player), "Save")]
    static class Player_Save_Finds_Patch
    {
        /// <summary>
        /// As a Prefix this runs before the game's Save body, so the ledger string is already in
        /// m_customData when that method uses the dictionary. Each save overwrites the previous
        /// value under the key.
        /// </summary>
        static void Prefix(Player __instance)
        {
            // Only the local player's record gets the ledger, and a null dictionary is skipped
            // rather than created.
            if (__instance != Player.m_localPlayer || __instance.m_customData == null) { return; }

            __instance.m_customData["TheGreatestMap.Found"] = DiscoveryLedger.Serialize();
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    static class Player_Load_Finds_Patch
    {
        /// <summary>
        /// As a Postfix this runs after Load has filled m_customData. There is no local-player
        /// check here, unlike Save.
        /// </summary>
        static void Postfix(Player __instance)
        {
            string saved;
            // If the key is absent, Deserialize is never called and the ledger keeps whatever it
            // already held.
            if (__instance.m_customData != null && __instance.m_customData.TryGetValue("TheGreatestMap.Found", out saved))
            {
                DiscoveryLedger.Deserialize(saved);
            }
        }
    }

    // ---------------------------------------------------------------
    // Interaction
    // ---------------------------------------------------------------

    [HarmonyPatch(typeof(Pickable), "Interact")]
    static class Pickable_Interact_Patch
    {
        // Only a pickable that never grows back can be picked clean.
        static void Prefix(Pickable __instance, Humanoid character, ref Found __state)
        {
            // Cleared first so the postfix sees null after every early return.
            __state = null;
            if (__instance == null || character == null || character != Player.m_localPlayer) { return; }

            // The interaction is noted before classification, so pickables that respawn are still
            // recorded.
            DiscoveryLedger.NoteInteraction(__instance.gameObject);

            Found found;
            // Only a respawn time of zero or less makes the pick a candidate for crossing off.
            if (__instance.m_respawnTimeMinutes <= 0f && Catalog.TryClassify(__instance.gameObject, out found))
            {
                __state = found;
            }
        }

        /// <summary>
        /// __result is the return value of the original Interact; false means nothing was picked,
        /// so nothing is marked.
        /// </summary>
        static void Postfix(bool __result, Found __state)
        {
            if (!__result || __state == null) { return; }

            // Pickables pass a radius of 2, while mined deposits pass 6. When MarkCleared reports
            // success the ledger entry is dropped instead of kept as used up.
            if (ClientPins.MarkCleared(__state.Icon, __state.Pos, 2f))
            {
                DiscoveryLedger.Forget(__state.Key);
                TheGreatestMapMod.Message("Picked the last of the " + __state.Name + "; marked as cleared.", false);
                return;
            }

            // Reached when no pin was marked; the true flag records that this find would have
            // crossed off its pin.
            DiscoveryLedger.NoteUsedUp(__state, true);
        }
    }

    // A deposit the local player has mined out. Copper and silver only cross off
    // their pins when their toggles say so.
    static class Mined
    {
        /// <summary>
        /// Called from the MineRock5, MineRock and Destructible patches once the local player has
        /// finished a deposit.
        /// </summary>
        internal static void Gone(GameObject go)
        {
            if (Player.m_localPlayer == null || go == null) { return; }

            Found found;
            if (!Catalog.TryClassify(go, out found)) { return; }

            // Computed once so the same answer both gates MarkCleared and is passed to NoteUsedUp.
            // Copper with its toggle off is still recorded, with false.
            bool crossesOff = CrossesOff(go);
            if (crossesOff && ClientPins.MarkCleared(found.Icon, found.Pos, 6f))
            {
                DiscoveryLedger.Forget(found.Key);
                TheGreatestMapMod.Message("Mined out the " + found.Name + "; marked as cleared.", false);
                return;
            }

            DiscoveryLedger.NoteUsedUp(found, crossesOff);
        }

        /// <summary>
        /// The yield is compared without regard to case. Any other yield, including null, returns
        /// true, and a null config entry counts as off.
        /// </summary>
        static bool CrossesOff(GameObject go)
        {
            string yield = Catalog.DepositYield(go);
            if (string.Equals(yield, "CopperOre", StringComparison.OrdinalIgnoreCase))
            {
                return TgmConfig.CrossOffMinedCopper != null && TgmConfig.CrossOffMinedCopper.Value;
            }
            if (string.Equals(yield, "SilverOre", StringComparison.OrdinalIgnoreCase))
            {
                return TgmConfig.CrossOffMinedSilver != null && TgmConfig.CrossOffMinedSilver.Value;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    static class MineRock5_Damage_Patch
    {
        /// <summary>
        /// The GameObject is stored only for hits by the local player, so the postfix never calls
        /// Mined.Gone for damage dealt by anyone else.
        /// </summary>
        static void Prefix(MineRock5 __instance, HitData hit, ref GameObject __state)
        {
            __state = null;
            if (__instance == null || !DiscoveryLedger.IsLocalAttacker(hit)) { return; }

            DiscoveryLedger.NoteInteraction(__instance.gameObject);
            __state = __instance.gameObject;
        }

        static void Postfix(MineRock5 __instance, GameObject __state)
        {
            if (__state == null || __instance == null) { return; }

            // Checked after the original Damage has applied the hit, so the hit that leaves every
            // part destroyed is the one that triggers Gone.
            if (Access.RockAllDestroyed(__instance))
            {
                Mined.Gone(__state);
            }
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    static class MineRock_Damage_Patch
    {
        /// <summary>
        /// Same capture as the MineRock5 patch, applied to the single-part rock type.
        /// </summary>
        static void Prefix(MineRock __instance, HitData hit, ref GameObject __state)
        {
            __state = null;
            if (__instance == null || !DiscoveryLedger.IsLocalAttacker(hit)) { return; }

            DiscoveryLedger.NoteInteraction(__instance.gameObject);
            __state = __instance.gameObject;
        }

        static void Postfix(MineRock __instance, GameObject __state)
        {
            if (__state == null || __instance == null) { return; }

            // Uses MineRockAllDestroyed rather than RockAllDestroyed because this is the other
            // rock component.
            if (Access.MineRockAllDestroyed(__instance))
            {
                Mined.Gone(__state);
            }
        }
    }

    [HarmonyPatch(typeof(Destructible), "Destroy")]
    static class Destructible_Destroy_Patch
    {
        // A destructible that breaks open into another rock is not gone yet -
        // the rock it leaves behind is mined in turn.
        static void Prefix(Destructible __instance, HitData hit)
        {
            // As a Prefix on Destroy, this runs while the object and its m_spawnWhenDestroyed
            // reference still exist.
            if (__instance == null || !DiscoveryLedger.IsLocalAttacker(hit)) { return; }
            if (BreaksOpen(__instance)) { return; }

            Mined.Gone(__instance.gameObject);
        }

        /// <summary>
        /// Returns true when the spawned prefab holds a MineRock5, MineRock or Destructible on
        /// itself or any child. The true argument includes inactive children. A null spawn means it
        /// does not break open.
        /// </summary>
        static bool BreaksOpen(Destructible destructible)
        {
            GameObject spawned = destructible.m_spawnWhenDestroyed;
            if (spawned == null) { return false; }

            return spawned.GetComponentInChildren<MineRock5>(true) != null
                || spawned.GetComponentInChildren<MineRock>(true) != null
                || spawned.GetComponentInChildren<Destructible>(true) != null;
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    static class Destructible_Damage_Patch
    {
        /// <summary>
        /// Only the hit is checked here; unlike the other patches, __instance is not null-checked.
        /// </summary>
        static void Prefix(Destructible __instance, HitData hit)
        {
            if (DiscoveryLedger.IsLocalAttacker(hit))
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    static class RuneStone_Interact_Patch
    {
        static void Prefix(RuneStone __instance, Humanoid character)
        {
            if (character != null && character == Player.m_localPlayer)
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    static class Vegvisir_Interact_Patch
    {
        static void Prefix(Vegvisir __instance, Humanoid character)
        {
            if (character != null && character == Player.m_localPlayer)
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    static class Teleport_Interact_Patch
    {
        static void Prefix(Teleport __instance, Humanoid character)
        {
            if (character != null && character == Player.m_localPlayer)
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    static class TeleportWorld_Interact_Patch
    {
        /// <summary>
        /// Harmony binds arguments by name, so this parameter must stay "human" to match
        /// TeleportWorld.Interact.
        /// </summary>
        static void Prefix(TeleportWorld __instance, Humanoid human)
        {
            if (human != null && human == Player.m_localPlayer)
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    static class Container_Interact_Patch
    {
        static void Prefix(Container __instance, Humanoid character)
        {
            if (character == null || character != Player.m_localPlayer) { return; }

            DiscoveryLedger.NoteInteraction(__instance.gameObject);
            // Containers and beehives are the only interactions that also reach
            // Searched.OnSearched.
            Searched.OnSearched(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Beehive), "Interact")]
    static class Beehive_Interact_Patch
    {
        static void Prefix(Beehive __instance, Humanoid character)
        {
            if (character == null || character != Player.m_localPlayer) { return; }

            DiscoveryLedger.NoteInteraction(__instance.gameObject);
            Searched.OnSearched(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    static class Door_Interact_Patch
    {
        static void Prefix(Door __instance, Humanoid character)
        {
            if (character != null && character == Player.m_localPlayer)
            {
                DiscoveryLedger.NoteInteraction(__instance.gameObject);
            }
        }
    }

    // ---------------------------------------------------------------
    // Your own placements
    // ---------------------------------------------------------------

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    static class Piece_SetCreator_Patch
    {
        /// <summary>
        /// As a Postfix, GetCreator already returns the id that SetCreator just stored, so only
        /// pieces credited to the local player pass.
        /// </summary>
        static void Postfix(Piece __instance)
        {
            if (__instance == null || Player.m_localPlayer == null) { return; }
            if (__instance.GetCreator() != Player.m_localPlayer.GetPlayerID()) { return; }

            // Portals are noted in Portals as well as in the ledger.
            if (__instance.GetComponent<TeleportWorld>() != null)
            {
                Portals.NoteBuilt(__instance.transform.position);
            }
            DiscoveryLedger.NotePlaced(__instance.gameObject);
        }
    }

    // ---------------------------------------------------------------
    // Duplicate markers: same icon, same (or no) name, within spacing.
    // Silent pins with no source fold into the nearest speaking pin.
    // ---------------------------------------------------------------

    static class Duplicates
    {
        /// <summary>
        /// Uses the per-category spacing, clamped to at least 1, so a setting of 0.3 gives 1. It
        /// falls back to 5 when the pin has no category or the category has no entry.
        /// </summary>
        static float SpacingFor(SharedPin pin)
        {
            Category? kind = ClientPins.KindOf(pin);
            ConfigEntry<float> entry;
            if (kind.HasValue && TgmConfig.MarkerSpacing.TryGetValue(kind.Value, out entry))
            {
                return Mathf.Max(1f, entry.Value);
            }
            return 5f;
        }

        /// <summary>
        /// Names are trimmed and compared without regard to case, so "Copper " matches "copper". An
        /// empty name matches anything, which makes the test non-transitive.
        /// </summary>
        static bool SameThing(SharedPin a, SharedPin b)
        {
            string nameA = (a.Name ?? "").Trim();
            string nameB = (b.Name ?? "").Trim();
            if (nameA.Length == 0 || nameB.Length == 0) { return true; }

            return string.Equals(nameA, nameB, StringComparison.OrdinalIgnoreCase);
        }

        internal static List<Group> Find()
        {
            var groups = new List<Group>();
            // Icon buckets ignore case. A null normalized icon falls into the "" bucket.
            var byIcon = new Dictionary<string, List<SharedPin>>(StringComparer.OrdinalIgnoreCase);
            // Each pin's spacing is computed once and reused by both the duplicate pass and the
            // silent-pin pass.
            var spacing = new Dictionary<PinKey, float>();

            foreach (SharedPin pin in ClientPins.All)
            {
                string icon = IconRegistry.Normalize(ClientPins.IconOf(pin)) ?? "";
                List<SharedPin> list;
                if (!byIcon.TryGetValue(icon, out list))
                {
                    byIcon[icon] = list = new List<SharedPin>();
                }
                list.Add(pin);
                spacing[pin.Key] = SpacingFor(pin);
            }

            foreach (List<SharedPin> pins in byIcon.Values)
            {
                if (pins.Count < 2) { continue; }

                // The cell size is raised to the largest spacing in the bucket before any pin is
                // added, because KeyOf depends on Size. A 3x3 scan then covers every pin within
                // that distance. Example: with size 8, x=15 is in cell 1 and x=23 is in cell 2,
                // which are adjacent.
                var grid = new Grid();
                foreach (SharedPin pin in pins)
                {
                    if (spacing[pin.Key] > grid.Size) { grid.Size = spacing[pin.Key]; }
                }
                foreach (SharedPin pin in pins)
                {
                    grid.Add(pin);
                }

                var taken = new HashSet<PinKey>();
                foreach (SharedPin pin in pins)
                {
                    // A pin already absorbed into an earlier group is skipped. Otherwise the first
                    // untaken pin in bucket order becomes the provisional keeper.
                    if (!taken.Add(pin.Key)) { continue; }

                    Group group = null;
                    float reach = spacing[pin.Key];
                    foreach (SharedPin other in grid.Near(pin.Pos))
                    {
                        if (ReferenceEquals(other, pin) || taken.Contains(other.Key)) { continue; }
                        // The larger of the two spacings decides. Example: spacings 3 and 10 with
                        // the pins 7 apart still count as close.
                        if (Geo.FlatDistance(pin.Pos, other.Pos) > Mathf.Max(reach, spacing[other.Key])) { continue; }
                        if (!SameThing(pin, other)) { continue; }
                        // Every new member must also match every earlier drop. Without this, an
                        // unnamed keeper could gather both "a" and "b" into one group.
                        if (group != null && !group.Drop.TrueForAll(m => SameThing(m, other))) { continue; }

                        if (group == null) { group = new Group { Keep = pin }; }
                        group.Drop.Add(other);
                        taken.Add(other.Key);
                    }

                    if (group == null) { continue; }

                    // The provisional keeper is replaced by the best member, and the old keeper
                    // moves into Drop.
                    SharedPin best = group.Keep;
                    foreach (SharedPin dropped in group.Drop)
                    {
                        if (Better(dropped, best)) { best = dropped; }
                    }
                    if (!ReferenceEquals(best, group.Keep))
                    {
                        group.Drop.Add(group.Keep);
                        group.Drop.Remove(best);
                        group.Keep = best;
                    }
                    groups.Add(group);
                }
            }

            // grouped lists every pin already placed in a group, and byKeep finds a group by its
            // keeper so silent pins can join it.
            var grouped = new HashSet<PinKey>();
            var byKeep = new Dictionary<PinKey, Group>();
            foreach (Group group in groups)
            {
                grouped.Add(group.Keep.Key);
                byKeep[group.Keep.Key] = group;
                foreach (SharedPin dropped in group.Drop)
                {
                    grouped.Add(dropped.Key);
                }
            }

            var silent = new List<SharedPin>();
            var speaking = new List<SharedPin>();
            foreach (SharedPin pin in ClientPins.All)
            {
                // Pins already in a group stay out of both lists, so no pin is folded twice. A kept
                // pin that speaks still takes silent pins into its group.
                if (grouped.Contains(pin.Key))
                {
                    // Dropped pins never become targets, so a silent pin is not folded into a pin
                    // that is about to be removed.
                    if (!(pin.SaysNothing && string.IsNullOrEmpty(pin.Source)) && byKeep.ContainsKey(pin.Key)) { speaking.Add(pin); }
                    continue;
                }

                // Silent means the pin says nothing and has no source; all other pins can receive
                // silent ones.
                if (pin.SaysNothing && string.IsNullOrEmpty(pin.Source)) { silent.Add(pin); }
                else { speaking.Add(pin); }
            }

            if (silent.Count > 0 && speaking.Count > 0)
            {
                // A fresh grid over speaking pins only, sized to their largest spacing.
                var grid = new Grid();
                foreach (SharedPin pin in speaking)
                {
                    if (spacing[pin.Key] > grid.Size) { grid.Size = spacing[pin.Key]; }
                }
                foreach (SharedPin pin in speaking)
                {
                    grid.Add(pin);
                }

                foreach (SharedPin pin in silent)
                {
                    // The reach is the pin's own spacing capped at 2. A spacing of 5 gives 2, and
                    // a spacing of 1 gives 1.
                    float reach = Mathf.Min(spacing[pin.Key], 2f);
                    SharedPin nearest = null;
                    float nearestDistance = float.MaxValue;
                    foreach (SharedPin other in grid.Near(pin.Pos))
                    {
                        float distance = Geo.FlatDistance(pin.Pos, other.Pos);
                        if (distance > reach) { continue; }
                        if (nearest != null && distance >= nearestDistance)
                        {
                            // On an exact distance tie the lower key wins, so the chosen pin does
                            // not depend on enumeration order.
                            if (distance != nearestDistance || other.Key.CompareTo(nearest.Key) >= 0) { continue; }
                        }
                        nearestDistance = distance;
                        nearest = other;
                    }

                    if (nearest == null) { continue; }

                    Group group;
                    // If the nearest pin is not yet a keeper, a group is created and registered in
                    // byKeep, so later silent pins join that same group.
                    if (!byKeep.TryGetValue(nearest.Key, out group))
                    {
                        group = new Group { Keep = nearest };
                        byKeep[nearest.Key] = group;
                        groups.Add(group);
                    }
                    group.Drop.Add(pin);
                }
            }

            return groups;
        }

        // A pin with a source beats one without, then the older one, then the lower key.
        static bool Better(SharedPin a, SharedPin b)
        {
            bool aSourced = !string.IsNullOrEmpty(a.Source);
            bool bSourced = !string.IsNullOrEmpty(b.Source);
            if (aSourced != bSourced) { return aSourced; }
            // Created is compared with <, so the earlier value is treated as older.
            if (a.Created != b.Created) { return a.Created < b.Created; }
            // On a full tie this returns false, so the current best stays.
            return a.Key.CompareTo(b.Key) < 0;
        }

        /// <summary>
        /// Applies the groups from Find. It pushes state into each keeper, updates the keeper's
        /// marker once if anything changed, and removes every dropped pin. It returns the number of
        /// pins removed and restyles once at the end, only if that number is above zero.
        /// </summary>
        internal static int Fold()
        {
            int removed = 0;
            foreach (Group group in Find())
            {
                bool changed = false;
                foreach (SharedPin dropped in group.Drop)
                {
                    // Any checked drop makes the keeper checked.
                    if (dropped.Checked && !group.Keep.Checked)
                    {
                        group.Keep.Checked = true;
                        changed = true;
                    }
                    // The first non-empty drop name wins, because afterwards the keeper's name is
                    // no longer empty.
                    if (string.IsNullOrEmpty(group.Keep.Name) && !string.IsNullOrEmpty(dropped.Name))
                    {
                        group.Keep.Name = dropped.Name;
                        changed = true;
                    }
                }
                if (changed)
                {
                    ClientPins.UpdateMarker(group.Keep);
                }
                foreach (SharedPin dropped in group.Drop)
                {
                    ClientPins.RemoveStale(dropped.Key);
                    removed++;
                }
            }
            if (removed > 0)
            {
                ClientPins.Restyle();
            }
            return removed;
        }

        /// <summary>
        /// After Find finishes, Keep is never also in Drop.
        /// </summary>
        internal sealed class Group
        {
            internal SharedPin Keep;
            internal readonly List<SharedPin> Drop = new List<SharedPin>();

            /// <summary>
            /// Builds a new list on each call, with Keep first.
            /// </summary>
            internal List<SharedPin> Members
            {
                get
                {
                    var members = new List<SharedPin> { Keep };
                    members.AddRange(Drop);
                    return members;
                }
            }
        }

        /// <summary>
        /// A uniform spatial hash over x and z; height is ignored.
        /// </summary>
        sealed class Grid
        {
            internal readonly Dictionary<long, List<SharedPin>> Cells = new Dictionary<long, List<SharedPin>>();
            internal float Size = 5f;

            internal long KeyOf(Vector3 pos)
            {
                // The cell x goes in the high 32 bits and the cell z, cast to uint, in the low 32
                // bits. The cast stops a negative z from sign-extending over x. Example: cell (1,
                // -1) gives 0x1_FFFFFFFF.
                return ((long)Mathf.FloorToInt(pos.x / Size) << 32) ^ (uint)Mathf.FloorToInt(pos.z / Size);
            }

            internal void Add(SharedPin pin)
            {
                long key = KeyOf(pin.Pos);
                List<SharedPin> cell;
                if (!Cells.TryGetValue(key, out cell))
                {
                    Cells[key] = cell = new List<SharedPin>();
                }
                cell.Add(pin);
            }

            /// <summary>
            /// Lazily yields every pin in the 3x3 block of cells around pos, including the queried
            /// pin and pins farther than Size, so callers still filter by distance.
            /// </summary>
            internal IEnumerable<SharedPin> Near(Vector3 pos)
            {
                int cx = Mathf.FloorToInt(pos.x / Size);
                int cz = Mathf.FloorToInt(pos.z / Size);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        List<SharedPin> cell;
                        // Uses the same packing as KeyOf, computed inline for each neighbouring
                        // cell.
                        if (Cells.TryGetValue(((long)(cx + dx) << 32) ^ (uint)(cz + dz), out cell))
                        {
                            foreach (SharedPin pin in cell)
                            {
                                yield return pin;
                            }
                        }
                    }
                }
            }
        }
    }
}
