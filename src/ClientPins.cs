using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // The markers on this client: every SharedPin of the player's own map (PersonalMap.Store)
    // drawn as a map pin, styled on every map update, and every edit carried into the store.
    internal static class ClientPins
    {
        // The map pin of each marker and back, always changed together.
        private static readonly Dictionary<Minimap.PinData, PinKey> _keys = new Dictionary<Minimap.PinData, PinKey>();
        private static readonly Dictionary<PinKey, Minimap.PinData> _pins = new Dictionary<PinKey, Minimap.PinData>();
        // The store the drawn pins were drawn from; another store (a character loaded) redraws.
        private static MapStore _drawnFor;
        private static readonly List<Drawn> _styled = new List<Drawn>();
        private static readonly List<PinKey> _retype = new List<PinKey>();
        private static readonly Dictionary<string, Category?> _parsed = new Dictionary<string, Category?>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _said = new HashSet<string>();

        // A marker this close to the player is never thinned away.
        private const float NearYou = 32f;
        private const float LitScale = 1.25f;

        // Set while changes from elsewhere are applied, so the removals they make are not refused
        // or recorded as the player's own.
        internal static bool ApplyingRemote;
        // Set while the game reads the shared table (PinPatches.cs).
        internal static bool InTableRead;

        internal static IReadOnlyDictionary<Minimap.PinData, PinKey> Drawn => _keys;

        internal static ICollection<SharedPin> All =>
            PersonalMap.Store != null ? (ICollection<SharedPin>)PersonalMap.Store.Pins.Values : Array.Empty<SharedPin>();

        internal static int Count => PersonalMap.Store != null ? PersonalMap.Store.Pins.Count : 0;

        internal static float PlayerScale => PlayerSpotlight.On ? PlayerSpotlight.Scale : 1f;

        internal static void Reset()
        {
            PersonalMap.Unload();
            _keys.Clear();
            _pins.Clear();
            _drawnFor = null;
            _styled.Clear();
            _said.Clear();
            ApplyingRemote = false;
            InTableRead = false;
            Portals.Reset();
            Erasures.Reset();
            PlayerSpotlight.Reset();
            // What the map was narrowed to belongs to one world.
            Focus.Clear();
            LabelEditor.Forget();
            Minimap_GetMapData_Patch.Forget();
        }

        // The game rebuilds its pins at its next update, and the styling runs over them again.
        internal static void Restyle()
        {
            Minimap map = Minimap.instance;
            if (map != null) Access.PinUpdateRequired(map) = true;
        }

        // --- Lookups ---------------------------------------------------------------------

        internal static bool IsOurs(Minimap.PinData pin) => pin != null && _keys.ContainsKey(pin);

        internal static SharedPin SharedFor(Minimap.PinData pin) =>
            pin != null && _keys.TryGetValue(pin, out PinKey key) && TryGet(key, out SharedPin shared) ? shared : null;

        internal static Minimap.PinData PinDataFor(PinKey key) => _pins.TryGetValue(key, out Minimap.PinData pin) ? pin : null;

        internal static bool TryGet(PinKey key, out SharedPin pin)
        {
            pin = null;
            return PersonalMap.Store != null && PersonalMap.Store.Pins.TryGetValue(key, out pin);
        }

        internal static bool Holds(PinKey key) => PersonalMap.Store != null && PersonalMap.Store.Pins.ContainsKey(key);

        // The kind a marker is drawn as: its stored kind, else the kind a "kind:" source names.
        internal static Category? KindOf(SharedPin pin)
        {
            string text = pin?.Kind;
            if (string.IsNullOrEmpty(text)) return null;
            if (_parsed.TryGetValue(text, out Category? known)) return known;
            Category? kind = Enum.TryParse(text.Trim(), true, out Category c) && Enum.IsDefined(typeof(Category), c) ? c : (Category?)null;
            return _parsed[text] = kind;
        }

        // The icon a marker wears: its own, else its kind's.
        internal static string IconOf(SharedPin pin)
        {
            if (pin == null) return null;
            if (!string.IsNullOrEmpty(pin.Icon)) return pin.Icon;
            Category? kind = KindOf(pin);
            return kind.HasValue ? Catalog.FallbackIcon(kind.Value) : null;
        }

        // The pin type drawn for a marker; the plain dot when its icon has none.
        private static int TypeOf(SharedPin pin)
        {
            int type = IconRegistry.TypeFor(IconOf(pin));
            Category? kind = KindOf(pin);
            if (type <= 0 && kind.HasValue) type = IconRegistry.TypeFor(Categories.DefaultIcon(kind.Value));
            return type > 0 ? type : (int)Minimap.PinType.Icon3;
        }

        // The size a marker is drawn at: its kind's size, larger while lit, pulsing while just crossed off.
        internal static float ScaleOf(SharedPin pin)
        {
            if (pin == null) return 1f;
            float scale = 1f;
            Category? kind = KindOf(pin);
            if (kind.HasValue && TgmConfig.MarkerSize.TryGetValue(kind.Value, out ConfigEntry<int> size))
                scale = Mathf.Clamp(size.Value, 20, 100) / 100f;
            PinKey key = pin.Key;
            if (Reveals.IsRevealed(key)) scale *= LitScale;
            return scale * JustCrossedOff.Grow(key);
        }

        // Whether the settings leave a marker on the map (the master switch, the spotlight, hidden
        // markers, kinds, types, biomes, the find box and the crossed-off groups).
        internal static bool IsShown(SharedPin pin)
        {
            if (pin == null) return false;
            if (TgmConfig.ShowAllMarkers != null && !TgmConfig.ShowAllMarkers.Value) return false;
            if (PlayerSpotlight.On || ViewPrefs.IsHidden(pin.Key)) return false;
            Category? kind = KindOf(pin);
            string icon = IconOf(pin);
            if (kind.HasValue)
            {
                if (TgmConfig.ShowKind.TryGetValue(kind.Value, out ConfigEntry<bool> on) && !on.Value) return false;
                if (Any(TgmConfig.HiddenIcons) && TgmConfig.IsIconHidden(icon)) return false;
                if (Any(TgmConfig.HiddenBiomes) && Categories.GroupsByBiome(kind.Value) && Biomes.Known
                    && TgmConfig.IsBiomeHidden(kind.Value, Biomes.Of(pin.Pos))) return false;
            }
            else if (Any(TgmConfig.HiddenOwnIcons) && TgmConfig.IsOwnIconHidden(icon)) return false;
            if (!Focus.Shows(pin)) return false;
            if (!pin.Checked) return true;
            if (kind.HasValue && Categories.IsResource(kind.Value)) return CrossedOff.ClearedDrawn(icon);
            string group = CrossedOff.GroupOf(pin);
            return group == null || !CrossedOff.IsGroupHidden(group);
        }

        private static bool Any(ConfigEntry<string> list) => list != null && !string.IsNullOrEmpty(list.Value);

        // Lit markers are drawn whatever hides their kind: just recorded, just crossed off, or searched for.
        private static bool Lit(SharedPin pin, PinKey key) =>
            Reveals.IsRevealed(key) || JustCrossedOff.Holds(key) || (Locate.On && Locate.Matches(pin));

        // --- Drawing ---------------------------------------------------------------------

        private static void Draw(Minimap map, PinKey key, SharedPin pin)
        {
            if (map == null || pin == null || _pins.ContainsKey(key)) return;
            Minimap.PinData data = map.AddPin(pin.Pos, (Minimap.PinType)TypeOf(pin), "", true, pin.Checked, 0L, default(Splatform.PlatformUserID));
            if (data == null) return;
            _keys[data] = key;
            _pins[key] = data;
        }

        // Takes a marker's pin off the map; the pairing goes first, so the removal patches let it through.
        private static void Undraw(PinKey key)
        {
            if (!_pins.TryGetValue(key, out Minimap.PinData data)) return;
            _pins.Remove(key);
            _keys.Remove(data);
            Minimap map = Minimap.instance;
            if (map != null && Access.Pins(map).Contains(data)) map.RemovePin(data);
        }

        // Brings the drawn pins in line with the store: what it no longer holds goes, what is new is drawn.
        private static void Resync(Minimap map, MapStore store)
        {
            List<PinKey> gone = new List<PinKey>();
            foreach (PinKey key in _pins.Keys)
                if (store == null || !store.Pins.ContainsKey(key)) gone.Add(key);
            foreach (PinKey key in gone) Undraw(key);
            if (store != null)
                foreach (KeyValuePair<PinKey, SharedPin> one in store.Pins) Draw(map, one.Key, one.Value);
            _drawnFor = store;
        }

        internal static void RebuildPins()
        {
            foreach (PinKey key in new List<PinKey>(_pins.Keys)) Undraw(key);
            _drawnFor = null;
            Minimap map = Minimap.instance;
            if (map != null && PersonalMap.Loaded) Resync(map, PersonalMap.Store);
            Restyle();
        }

        // Stage one of every map update: type, crossing, visibility, thinning and size of each marker.
        internal static void StylePins(Minimap map)
        {
            if (map == null) return;
            MapStore store = PersonalMap.Loaded ? PersonalMap.Store : null;
            if (store != _drawnFor || (store != null && store.Pins.Count != _pins.Count)) Resync(map, store);
            if (store == null) return;

            bool rebuild = false;
            Player me = Player.m_localPlayer;
            _styled.Clear();
            _retype.Clear();
            foreach (KeyValuePair<Minimap.PinData, PinKey> one in _keys)
            {
                Minimap.PinData data = one.Key;
                if (!store.Pins.TryGetValue(one.Value, out SharedPin pin)) continue;
                // A pin wears its picture from when it was added, so a marker that changed icon is drawn again.
                if ((int)data.m_type != TypeOf(pin)) { _retype.Add(one.Value); continue; }
                if (data.m_checked != pin.Checked) { data.m_checked = pin.Checked; rebuild = true; }

                bool lit = Lit(pin, one.Value);
                bool shown = (TgmConfig.ShowAllMarkers == null || TgmConfig.ShowAllMarkers.Value) && !PlayerSpotlight.On
                    && !ViewPrefs.IsHidden(one.Value) && (lit || IsShown(pin));
                if (!shown) { Show(data, false); continue; }
                bool near = me != null && Geo.FlatDistance(me.transform.position, pin.Pos) <= NearYou;
                _styled.Add(new Drawn { Kind = KindOf(pin), Pin = data, Shared = pin, Always = lit || near || Focus.On });
            }

            Thinning.Hold(map, _styled);
            foreach (Drawn one in _styled)
            {
                Show(one.Pin, !one.Held);
                if (one.Held || one.Pin.m_uiElement == null) continue;
                float scale = ScaleOf(one.Shared);
                one.Pin.m_uiElement.localScale = new Vector3(scale, scale, 1f);
            }
            foreach (PinKey key in _retype)
            {
                Undraw(key);
                Draw(map, key, store.Pins[key]);
            }
            if (rebuild) Access.PinUpdateRequired(map) = true;
        }

        private static void Show(Minimap.PinData pin, bool show)
        {
            if (pin != null && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf != show)
                pin.m_uiElement.gameObject.SetActive(show);
        }

        // The master switch ("Show All Markers" off) also puts away the game's pins that are there
        // because of the player: placed by hand, death and bed.
        internal static void AfterLayoutMaster(Minimap map)
        {
            if (map == null || TgmConfig.ShowAllMarkers == null || TgmConfig.ShowAllMarkers.Value) return;
            foreach (Minimap.PinData pin in Access.Pins(map))
                if (pin != null && Array.IndexOf(VanillaPins.Yours, pin.m_type) >= 0 && !VanillaPins.Drew(pin)) Show(pin, false);
        }

        // A marker's label is written beside it while it is drawn and labels are on.
        internal static void AfterLayoutLabels(Minimap map)
        {
            if (map == null) return;
            bool labels = TgmConfig.ShowMarkerLabels == null || TgmConfig.ShowMarkerLabels.Value;
            bool changed = false;
            foreach (KeyValuePair<Minimap.PinData, PinKey> one in _keys)
            {
                Minimap.PinData data = one.Key;
                string want = labels && data.m_uiElement != null && data.m_uiElement.gameObject.activeSelf
                    && TryGet(one.Value, out SharedPin pin) ? pin.Name ?? "" : "";
                if (data.m_name == want) continue;
                data.m_name = want;
                changed = true;
            }
            if (changed) Access.PinUpdateRequired(map) = true;
        }

        // The nearest marker drawn within reach of a spot, for the pointer.
        internal static Minimap.PinData ClosestPin(Minimap map, Vector3 pos, float radius)
        {
            Minimap.PinData best = null;
            float bestDistance = radius;
            foreach (Minimap.PinData pin in _keys.Keys)
            {
                if (pin.m_uiElement == null || !pin.m_uiElement.gameObject.activeSelf) continue;
                float d = Geo.FlatDistance(pin.m_pos, pos);
                if (d > bestDistance) continue;
                best = pin;
                bestDistance = d;
            }
            return best;
        }

        // --- The game's own edits (PinPatches.cs) -----------------------------------------

        // A pin named after a double-click becomes a marker when a kind was armed for it.
        internal static void OnPinPlaced(Minimap.PinData pin)
        {
            if (pin == null || IsOurs(pin)) return;
            ManualPlace.Placing placing = ManualPlace.Take((int)pin.m_type);
            if (placing == null) return;
            if (CreateShared(pin.m_name ?? "", pin.m_pos, placing.Icon, placing.Kind.ToString(), false, pin.m_checked, "") == null) return;
            Minimap map = Minimap.instance;
            if (map != null && Access.Pins(map).Contains(pin)) map.RemovePin(pin);
        }

        // A marker the player erased: gone from the store, leaving its tombstone and, for a recorded
        // one, the suppression that keeps the same find from coming back.
        internal static void OnLocalRemove(Minimap.PinData pin)
        {
            if (pin == null || !_keys.TryGetValue(pin, out PinKey key)) return;
            Minimap map = Minimap.instance;
            // The prefix refused it: still on the map.
            if (map != null && Access.Pins(map).Contains(pin)) return;
            _keys.Remove(pin);
            _pins.Remove(key);
            if (!ApplyingRemote && PersonalMap.Loaded) PersonalMap.Store.Delete(key, out SharedPin _, true);
        }

        // Carries the crossings a click on the map made into the store.
        internal static void PushCheckedChanges()
        {
            List<KeyValuePair<PinKey, bool>> changed = new List<KeyValuePair<PinKey, bool>>();
            foreach (KeyValuePair<Minimap.PinData, PinKey> one in _keys)
                if (TryGet(one.Value, out SharedPin pin) && pin.Checked != one.Key.m_checked)
                    changed.Add(new KeyValuePair<PinKey, bool>(one.Value, one.Key.m_checked));
            foreach (KeyValuePair<PinKey, bool> one in changed) SetChecked(one.Key, one.Value);
        }

        // The game took every pin off its map: what was drawn is forgotten and drawn again.
        internal static void OnPinsCleared()
        {
            _keys.Clear();
            _pins.Clear();
            _drawnFor = null;
            Transports.OnPinsCleared();
            OwnMarks.OnPinsCleared();
            Portals.Cleared();
            Erasures.Cleared();
        }

        // Pins of this mod's types that no marker stands behind: written into a character file by an
        // older version, or read off the shared table.
        internal static void DropProfileLeftovers(Minimap map)
        {
            int dropped = Strays(map, true, out int _);
            if (dropped > 0)
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Took " + dropped + " pin(s) of this mod's off the map that " +
                    "the character file held with no marker behind them.");
        }

        internal static void SweepImportedPlayerPins()
        {
            int dropped = Strays(Minimap.instance, true, out int _);
            if (dropped > 0)
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Took " + dropped + " pin(s) of this mod's that came with " +
                    "the shared map off it; the markers they copied are kept by their own map.");
        }

        internal static void StrayPins(out int stray, out int other)
        {
            stray = Strays(Minimap.instance, false, out other);
        }

        // Counts (and takes off) the custom-type pins with no marker; other counts those another part draws.
        private static int Strays(Minimap map, bool remove, out int other)
        {
            other = 0;
            if (map == null) return 0;
            List<Minimap.PinData> strays = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in Access.Pins(map))
            {
                if (pin == null || IsOurs(pin) || !PinTypes.IsCustom((int)pin.m_type)) continue;
                if (VanillaPins.Drew(pin)) other++;
                else strays.Add(pin);
            }
            if (remove) foreach (Minimap.PinData pin in strays) map.RemovePin(pin);
            return strays.Count;
        }

        // Why a marker may not be erased here, if it may not.
        internal static bool CanDelete(SharedPin pin, out string reason)
        {
            reason = null;
            if (pin == null) reason = "it has no record behind it";
            else if (!PersonalMap.Loaded) reason = "your map has not finished loading";
            else if (!TgmConfig.AllowErasingMarkers.Value) reason = "erasing markers is switched off (Allow Erasing Markers)";
            else if (TgmConfig.RequireMapOutToEdit.Value && !PocketMap.IsOut) reason = "take out your map first";
            return reason == null;
        }

        // --- Edits -----------------------------------------------------------------------

        // Writes a new marker onto the player's map and draws it; null, said once, when it cannot be.
        internal static SharedPin CreateShared(string name, Vector3 pos, string icon, string kind, bool auto, bool isChecked, string source)
        {
            Player me = Player.m_localPlayer;
            string why = !PersonalMap.Loaded ? "your map has not finished loading"
                : me == null ? "there is no player to own it"
                : auto && IsSuppressed(icon, pos, 1f) ? "a marker was erased there on purpose"
                : null;
            if (why != null)
            {
                if (_said.Add(why)) TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] A marker was not written: " + why + ".");
                return null;
            }
            SharedPin pin = SharedPin.Made(me.GetPlayerID(), me.GetPlayerName(), auto);
            pin.Name = name ?? "";
            pin.Pos = pos;
            pin.Icon = IconRegistry.Normalize(icon) ?? icon ?? "";
            pin.Kind = kind ?? "";
            pin.Source = source ?? "";
            pin.Checked = isChecked;
            pin.Created = MapStore.Now;
            PinKey key = pin.Key;
            if (key.IsNone) return null;
            PersonalMap.Store.Upsert(pin);
            Undraw(key);
            Draw(Minimap.instance, key, pin);
            return pin;
        }

        internal static bool SetChecked(PinKey key, bool isChecked)
        {
            if (!PersonalMap.Loaded || !TryGet(key, out SharedPin pin) || pin.Checked == isChecked) return false;
            pin.Checked = isChecked;
            PersonalMap.Store.Upsert(pin);
            if (isChecked) JustCrossedOff.Add(key);
            return true;
        }

        // Crosses off the nearest marker wearing this icon that is not crossed off yet.
        internal static bool TryCheckOff(string icon, Vector3 pos, float radius, out PinKey key)
        {
            SharedPin pin = Nearest(icon, pos, radius, p => !p.Checked);
            key = pin != null ? pin.Key : PinKey.None;
            return pin != null && SetChecked(key, true);
        }

        internal static bool MarkCleared(string icon, Vector3 pos, float radius) => TryCheckOff(icon, pos, radius, out PinKey _);

        internal static bool HasPinNear(string icon, Vector3 pos, float radius) => Nearest(icon, pos, radius, null) != null;

        internal static bool HasLabeledPinNear(string icon, string name, Vector3 pos, float radius) =>
            !string.IsNullOrEmpty(name) && Nearest(icon, pos, radius,
                p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) != null;

        // Whether a marker wearing this icon was erased on purpose within reach.
        internal static bool IsSuppressed(string icon, Vector3 pos, float radius)
        {
            if (PersonalMap.Store == null) return false;
            foreach (Suppression s in PersonalMap.Store.Suppressions)
                if (IconRegistry.SameKey(s.Icon, icon) && Geo.FlatDistance(s.Pos, pos) <= radius) return true;
            return false;
        }

        private static SharedPin Nearest(string icon, Vector3 pos, float radius, Func<SharedPin, bool> also)
        {
            SharedPin best = null;
            float bestDistance = radius;
            foreach (SharedPin pin in All)
            {
                float d = Geo.FlatDistance(pin.Pos, pos);
                if (d > bestDistance || !IconRegistry.SameKey(IconOf(pin), icon) || (also != null && !also(pin))) continue;
                best = pin;
                bestDistance = d;
            }
            return best;
        }

        // Whether a marker already stands for this prefab within its kind's spacing of a spot.
        internal static bool AlreadyStandsFor(string prefab, Vector3 pos)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (SharedPin pin in All)
            {
                if (!string.Equals(pin.Source, prefab, StringComparison.OrdinalIgnoreCase)) continue;
                Category? kind = KindOf(pin);
                float spacing = kind.HasValue && TgmConfig.MarkerSpacing.TryGetValue(kind.Value, out ConfigEntry<float> e) ? e.Value : 5f;
                if (Geo.FlatDistance(pin.Pos, pos) <= Mathf.Max(1f, spacing)) return true;
            }
            return false;
        }

        // Erased without the player asking: a tombstone, and no suppression.
        internal static bool RemoveStale(PinKey key)
        {
            Undraw(key);
            return PersonalMap.Loaded && PersonalMap.Store.Delete(key, out SharedPin _, false);
        }

        // An undo of what a tool wrote. It leaves a tombstone, so the world's map lets go of the
        // marker too, and no suppression, so the same find can be written again.
        internal static bool Lift(PinKey key) => RemoveStale(key);

        // Puts an erased marker back, with the erasure that kept it away.
        internal static bool Restore(SharedPin pin)
        {
            if (pin == null || !PersonalMap.Loaded || pin.Key.IsNone || Holds(pin.Key)) return false;
            SharedPin back = pin.Clone();
            PersonalMap.Store.Upsert(back);
            PersonalMap.Store.Suppressions.RemoveAll(s => IconRegistry.SameKey(s.Icon, back.Icon) && Geo.FlatDistance(s.Pos, back.Pos) < 1f);
            Draw(Minimap.instance, back.Key, back);
            return true;
        }

        // Replaces a marker by another, which may stand under another key; the old key is tombstoned.
        internal static bool Rewrite(PinKey was, SharedPin now)
        {
            if (now == null || !PersonalMap.Loaded || !Holds(was)) return false;
            PinKey key = now.Key;
            if (key.IsNone || (!key.Equals(was) && Holds(key))) return false;
            if (!key.Equals(was))
            {
                RemoveStale(was);
                if (ViewPrefs.IsHidden(was)) { ViewPrefs.Unhide(was); ViewPrefs.Hide(key); }
            }
            PersonalMap.Store.Upsert(now);
            Draw(Minimap.instance, key, now);
            return true;
        }

        // Says what a marker stands for: a prefab, a "kind:" source, or nothing. A marker wearing no
        // icon takes the one its new source has.
        internal static bool Reidentify(SharedPin pin, string source)
        {
            if (pin == null) return false;
            SharedPin now = pin.Clone();
            now.Source = source ?? "";
            if (string.IsNullOrEmpty(now.Icon))
            {
                string icon = Catalog.IconFor(now.Source);
                if (!string.IsNullOrEmpty(icon)) now.Icon = icon;
            }
            return Rewrite(pin.Key, now);
        }

        internal static bool RenameMarker(PinKey key, string name)
        {
            if (!PersonalMap.Loaded || !TryGet(key, out SharedPin pin)) return false;
            pin.Name = name ?? "";
            PersonalMap.Store.Upsert(pin);
            return true;
        }

        // Stores a marker changed in place (or a copy under the same key) and draws it.
        internal static bool UpdateMarker(SharedPin pin)
        {
            if (pin == null || !PersonalMap.Loaded || pin.Key.IsNone) return false;
            PersonalMap.Store.Upsert(pin);
            Draw(Minimap.instance, pin.Key, pin);
            return true;
        }

        // Retires the recorded markers of kinds the game marks by itself.
        internal static int DropWhatTheGameMarks()
        {
            int n = 0;
            foreach (SharedPin pin in new List<SharedPin>(All))
            {
                Category? kind = KindOf(pin);
                if (pin.Auto && kind.HasValue && Categories.MarkedByGame(kind.Value) && RemoveStale(pin.Key)) n++;
            }
            return n;
        }
    }
}
