using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    // The pin types the game draws for itself: how many of each are on the map, whether the
    // game draws them, what they are called, and the game's own icon controls under the map.
    internal static class VanillaPins
    {
        // Ours: everything worth placing and hiding from here. None is deliberately left out.
        internal static readonly Minimap.PinType[] Yours = new[]
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
            Minimap.PinType.Icon3, Minimap.PinType.Icon4, Minimap.PinType.Death,
            Minimap.PinType.Bed
        };

        // The types the Places group switches; none at present.
        internal static readonly Minimap.PinType[] Theirs = new Minimap.PinType[0];

        // Names the game displays. In the vanilla order only because that is what someone
        // editing the textbox will expect to find.
        internal const string DefaultNames =
            "Icon0=Fire,Icon1=House,Icon2=Hammer,Icon3=Dot,Icon4=Portal,Death=Death Marker,Bed=Bed," +
            "None=Landmarks,Boss=Bosses";

        // What shipped before the boss pins were renamed. A name already in someone's config
        // keeps winning over the default, so the rename has to be made for them -- and only
        // when it is still the old wording, so anyone who typed their own keeps it.
        private const string ShippedOnce =
            "Icon0=Fire,Icon1=House,Icon2=Hammer,Icon3=Dot,Icon4=Portal,Death=Death Marker,Bed=Bed," +
            "None=Landmarks,Boss=Boss Pins";

        /// <summary>
        /// Built from defaults plus the setting, and rebuilt only when the setting's text differs
        /// from _namesFrom, the text it was last built from.
        /// </summary>
        private static Dictionary<Minimap.PinType, string> _names;
        private static string _namesFrom;

        /// <summary>
        /// Per-type counts as of the last Recount; a type with no entry reads as zero.
        /// </summary>
        private static readonly Dictionary<Minimap.PinType, int> _counts = new Dictionary<Minimap.PinType, int>();

        // The pins the game is drawing, per type, with everything this mod draws itself left
        // out so it never counts itself.
        internal static void Recount(Minimap map)
        {
            // Cleared before the null check, so a missing map leaves every count at zero rather
            // than the last map's figures.
            _counts.Clear();
            if (map == null) return;
            foreach (Minimap.PinData pin in Access.Pins.Invoke(map))
            {
                if (pin == null || Drew(pin)) continue;
                _counts.TryGetValue(pin.m_type, out int n);
                _counts[pin.m_type] = n + 1;
            }
        }

        // True when the pin is one this mod put on the map: its own pins, portal marks, own
        // marks, transport legs, erase markers and survey previews.
        internal static bool Drew(Minimap.PinData pin)
        {
            if (ClientPins.IsOurs(pin)) return true;
            // Matched by identity, so a game pin that happens to share a position or type with one
            // of ours is still counted.
            foreach (Minimap.PinData own in Portals.DrawnPins) if (ReferenceEquals(own, pin)) return true;
            foreach (Minimap.PinData own in OwnMarks.DrawnPins) if (ReferenceEquals(own, pin)) return true;
            foreach (Transports.Shown shown in Transports.DrawnPins) if (shown != null && ReferenceEquals(shown.Pin, pin)) return true;
            foreach (Minimap.PinData own in Erasures.DrawnPins) if (ReferenceEquals(own, pin)) return true;
            foreach (Minimap.PinData own in SurveyPreview.DrawnPins) if (ReferenceEquals(own, pin)) return true;
            return false;
        }

        internal static int CountOf(Minimap.PinType type)
        {
            _counts.TryGetValue(type, out int n);
            return n;
        }

        // How many pins are drawn. Zero while hidden rather than the true figure, so a tab
        // reads nothing left rather than a number that overstates it.
        internal static int ShownCount(Minimap map, Minimap.PinType type)
        {
            return Drawn(map, type) ? CountOf(type) : 0;
        }

        // The game's own flag for whether a type is drawn at all. Array index by enum value,
        // exactly as AddPin and RemovePin use it.
        internal static bool Drawn(Minimap map, Minimap.PinType type)
        {
            if (map == null) return false;
            bool[] visible = Access.VisibleIconTypes.Invoke(map);
            int i = (int)type;
            // A missing flag array, or a type outside it, reads as drawn. The game keeps no switch
            // for such a type, so nothing of it can have been hidden.
            return visible == null || i < 0 || i >= visible.Length || visible[i];
        }

        // Exactly what clicking this type's icon under the map does. PinUpdateRequired makes
        // the game rebuild its pins. Repaint rather than SelectIcon, which on an icon already
        // on would put it back; here the lit behind it says what is shown.
        internal static void SetDrawn(Minimap map, Minimap.PinType type, bool show)
        {
            if (map == null) return;
            bool[] visible = Access.VisibleIconTypes.Invoke(map);
            int i = (int)type;
            if (visible == null || i < 0 || i >= visible.Length) return;
            // Already in the wanted state: returning here spares the game a full pin rebuild.
            if (visible[i] == show) return;
            visible[i] = show;
            Access.PinUpdateRequired.Invoke(map) = true;
            // Repaint reads the flag array, so it must come after the write above.
            Repaint(map);
        }

        internal static void Toggle(Minimap map, Minimap.PinType type)
        {
            SetDrawn(map, type, !Drawn(map, type));
        }

        // White where the type is drawn and gray where it is not, on the image behind each
        // of the game's icons.
        private static void Repaint(Minimap map)
        {
            Dictionary<Minimap.PinType, Image> selected = Access.SelectedIcons.Invoke(map);
            if (selected == null) return;
            bool[] visible = Access.VisibleIconTypes.Invoke(map);
            if (visible == null) return;
            foreach (KeyValuePair<Minimap.PinType, Image> row in selected)
            {
                if (row.Value == null) continue;
                int i = (int)row.Key;
                if (i < 0 || i >= visible.Length) continue;
                Transform parent = row.Value.transform.parent;
                Image lit = parent != null ? parent.GetComponent<Image>() : null;
                // The colour goes on the button's own image, the parent of the selection image,
                // not on the selection image itself.
                if (lit != null) lit.color = visible[i] ? Color.white : Color.gray;
            }
        }

        // Picks the type for the next click on the map, dropping any manual placement first.
        internal static void Place(Minimap map, Minimap.PinType type)
        {
            if (map == null) return;
            ManualPlace.Cancel();
            Access.SelectIcon(map, type);
        }

        // Arms the ping pick, or goes back to the first icon when it already is.
        internal static void TogglePing(Minimap map)
        {
            if (map == null) return;
            // Read before the cancel, so the toggle goes by what was armed when it was pressed.
            bool was = PingArmed(map);
            ManualPlace.Cancel();
            Access.SelectIcon(map, was ? Minimap.PinType.Icon0 : Minimap.PinType.Ping);
        }

        internal static bool PingArmed(Minimap map)
        {
            return map != null && Access.SelectedType.Invoke(map) == Minimap.PinType.Ping;
        }

        internal static bool Armed(Minimap map, Minimap.PinType type)
        {
            // False while a manual placement is pending, so the game's pick and ours never both
            // read as armed.
            return map != null && !ManualPlace.Armed.HasValue && Access.SelectedType.Invoke(map) == type;
        }

        internal static bool Placeable(Minimap.PinType type)
        {
            // By enum value: everything up to Icon3, plus Icon4. Death and Bed from Yours do not
            // pass, so Restore leaves them as the game has them.
            return type <= Minimap.PinType.Icon3 || type == Minimap.PinType.Icon4;
        }

        // The name the game displays, so the table and the manual both say "House" where they
        // mean Icon1. A name missing from the setting falls back to the default, then to the
        // type's own name.
        internal static string Label(Minimap.PinType type)
        {
            string line = TgmConfig.VanillaPinNames != null ? TgmConfig.VanillaPinNames.Value : DefaultNames;
            // Only an exact match of the old default is swapped. Text someone edited, even by one
            // character, is kept as it is.
            if (string.Equals(line, ShippedOnce, StringComparison.Ordinal)) line = DefaultNames;
            if (_names == null || !string.Equals(_namesFrom, line, StringComparison.Ordinal))
            {
                _namesFrom = line;
                _names = new Dictionary<Minimap.PinType, string>();
                // Defaults go in first and the setting second, so the setting wins key by key.
                // With "Icon1=Hut", Icon1 reads Hut and Icon0 still reads Fire.
                Parse(DefaultNames);
                Parse(line);
            }
            return _names.TryGetValue(type, out string name) && !string.IsNullOrEmpty(name) ? name : type.ToString();
        }

        private static void Parse(string line)
        {
            foreach (string entry in (line ?? "").Split(','))
            {
                string item = entry.Trim();
                int eq = item.IndexOf('=');
                // Skips entries with no '=' or with nothing before it: both "Fire" and "=Fire" are
                // dropped.
                if (eq <= 0) continue;
                string key = item.Substring(0, eq).Trim();
                string word = item.Substring(eq + 1).Trim();
                if (word.Length == 0) continue;
                // Keys match case-insensitively and unknown keys are ignored. A later entry for
                // the same type overwrites an earlier one.
                if (Enum.TryParse(key, true, out Minimap.PinType type)) _names[type] = word;
            }
        }

        // The icon key the type goes by everywhere else here.
        internal static string IconKey(Minimap.PinType type)
        {
            return IconRegistry.KeyForVanilla((int)type);
        }

        // What hovering the icon under a vanilla tab says.
        internal static string Tip(Minimap.PinType type)
        {
            switch (type)
            {
                case Minimap.PinType.Death:
                    return "Where you died, which the game pins for you. The same switch as double-clicking " +
                        "the skull under the map.";
                case Minimap.PinType.Bed:
                    return "Where you will wake up. The game draws it and gives no button for it, so this " +
                        "is the only switch there is.";
                case Minimap.PinType.None:
                    return "The landmarks the game draws for the world: boss altars, traders, Hildir's " +
                        "camps and the center of it. All one pin type, so this is one switch for the lot, " +
                        "and the game gives no button for it. The hide-all box leaves these alone on " +
                        "purpose -- they are the map rather than notes on it -- so this is how you put " +
                        "them away.";
                case Minimap.PinType.Boss:
                    return "Pins wearing the game's boss icon that no player placed. The same switch as " +
                        "double-clicking that icon under the map.";
                default:
                    return
                        "Everything on your map wearing this picture, whether you dropped it with the game's " +
                        "own button or this mod recorded it -- one row, because they are one thing. The " +
                        "switch moves both, and the game's button under the map grays out with it. The " +
                        "pin at the end places one. The picture means whatever you decided it means -- " +
                        "the name is yours to set in Vanilla Pin Names.";
            }
        }

        // The game's own controls are hidden only while the marker button stands in for them.
        internal static bool HidingControls
        {
            get
            {
                return
                    TgmConfig.HideVanillaControls != null && TgmConfig.HideVanillaControls.Value
                    && TgmConfig.MarkerButton != null && TgmConfig.MarkerButton.Value;
            }
        }

        private static bool _hidden;

        // Hides or shows the game's icon controls and key hints under the map. Showing is
        // only done when this hid them.
        internal static void Controls(Minimap map, bool hide)
        {
            // A show with nothing hidden by this returns early, so the game's own state stays
            // untouched until this has hidden something.
            if (map == null || (!hide && !_hidden)) return;
            _hidden = hide;
            foreach (GameObject box in Boxes(map)) Show(map, box, !hide);
            if (map.m_hints != null)
                foreach (GameObject hint in map.m_hints) Show(map, hint, !hide);
        }

        // The button object an icon's selection image sits in.
        private static UnityEngine.GameObject Button(Image selected)
        {
            return selected != null && selected.transform.parent != null
                ? selected.transform.parent.gameObject
                : null;
        }

        // Every icon button the game keeps, plus the ping button.
        private static IEnumerable<GameObject> Seats(Minimap map)
        {
            Dictionary<Minimap.PinType, Image> all = Access.SelectedIcons.Invoke(map);
            if (all != null) foreach (KeyValuePair<Minimap.PinType, Image> row in all)
            {
                GameObject seat = Button(row.Value);
                if (seat != null) yield return seat;
            }
            GameObject ping = Button(map.m_selectedIconPing);
            if (ping != null) yield return ping;
        }

        private static void Show(Minimap map, GameObject go, bool show)
        {
            if (go == null) return;
            // The touch-ping panel is the game's own and is left exactly as found.
            if (map.m_touchPingPanel != null && go.transform.IsChildOf(map.m_touchPingPanel)) return;
            // Skips objects already in the wanted state, so nothing is toggled needlessly.
            if (go.activeSelf == show) return;
            go.SetActive(show);
        }

        // Cached per map object; the tree is fixed for its life.
        private static Minimap _boxesFor;
        private static bool _looked;
        private static readonly List<GameObject> _boxes = new List<GameObject>();

        private static List<GameObject> Boxes(Minimap map)
        {
            if (!ReferenceEquals(_boxesFor, map) || !_looked)
            {
                _boxesFor = map;
                _looked = true;
                _boxes.Clear();
                // The result is cached even when empty, so a map without buttons is not searched
                // again on every call.
                Search(map, _boxes);
            }
            return _boxes;
        }

        // Walks each button up as far as the parents hold nothing but controls, stopping
        // below the large map's root, and keeps the highest object reached.
        private static void Search(Minimap map, List<GameObject> into)
        {
            Transform root = map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            foreach (GameObject seat in Seats(map))
            {
                Transform box = seat.transform;
                Transform up = box.parent;
                // Climbs while the parent holds only controls. It stops at the root, at any
                // ancestor of a part that must stay, and at anything holding a mod object.
                while (OnlyControls(map, up, root))
                {
                    box = up;
                    up = up.parent;
                }
                // Buttons that climb to the same or nested objects collapse to one entry here.
                Keep(into, box.gameObject);
            }
        }

        // False for the root, for anything holding a part of the map that must stay, and for
        // anything holding an object of this mod.
        private static bool OnlyControls(Minimap map, Transform at, Transform root)
        {
            // Stopping at the root keeps the walk from ever taking the whole large map along.
            if (at == null || ReferenceEquals(at, root)) return false;
            foreach (Transform ours in Keepers(map)) if (ours != null && ours.IsChildOf(at)) return false;
            return !Modded(at);
        }

        // The parts of the large map that hiding the controls must never take along.
        private static IEnumerable<Transform> Keepers(Minimap map)
        {
            yield return map.m_publicPosition != null ? map.m_publicPosition.transform : null;
            yield return map.m_mapImageLarge != null ? map.m_mapImageLarge.transform : null;
            yield return map.m_pinRootLarge;
            yield return map.m_pinNameRootLarge;
            yield return map.m_biomeNameLarge != null ? map.m_biomeNameLarge.transform : null;
            yield return map.m_largeMarker;
            yield return map.m_largeShipMarker;
            yield return map.m_windMarker;
            yield return map.m_gamepadCrosshair;
            yield return map.m_sharedMapHint != null ? map.m_sharedMapHint.transform : null;
            yield return map.m_touchPingPanel;
            yield return Access.NameInput(map);
        }

        // Keeps the larger of two objects where one holds the other, whatever order they
        // turn up in; dead entries are dropped on the way.
        private static void Keep(List<GameObject> into, GameObject go)
        {
            // Walked backwards so that RemoveAt does not skip the entry after the one removed.
            for (int i = into.Count - 1; i >= 0; i--)
            {
                GameObject kept = into[i];
                // Unity objects that have been destroyed compare equal to null, so stale entries
                // from a torn-down tree are dropped here.
                if (kept == null) { into.RemoveAt(i); continue; }
                // Already covered by a larger object kept earlier, so nothing is added.
                if (go.transform.IsChildOf(kept.transform)) return;
                if (kept.transform.IsChildOf(go.transform)) into.RemoveAt(i);
            }
            into.Add(go);
        }

        // True when the object or anything under it is one of this mod's, by its name prefix.
        private static bool Modded(Transform at)
        {
            if (at.name.StartsWith("TGM_", StringComparison.Ordinal)) return true;
            // Checks the whole subtree, so a mod object buried deep under a candidate still stops
            // the climb.
            foreach (Transform child in at) if (Modded(child)) return true;
            return false;
        }

        // One line for the log: the objects the controls were found in, how many objects each
        // holds, its parent and whether it is hidden, plus the number of key hints.
        internal static string StripReport(Minimap map)
        {
            if (map == null) return "no map";
            List<GameObject> boxes = Boxes(map);
            if (boxes.Count == 0) return "none found";
            List<string> parts = new List<string>(boxes.Count);
            foreach (GameObject box in boxes)
            {
                if (box == null) continue;
                // Counts inactive objects too, and the box itself, so a box with two buttons
                // reports at least three.
                int objects = box.GetComponentsInChildren<Transform>(true).Length;
                string up = box.transform.parent != null ? box.transform.parent.name : "none";
                parts.Add(string.Format("{0} ({1} objects, parent {2}){3}", box.name, objects, up,
                    box.activeSelf ? "" : " -- hidden"));
            }
            int hints = map.m_hints != null ? map.m_hints.Count : 0;
            return string.Join("; ", parts.ToArray())
                + string.Format(", plus {0} key hint{1}", hints, hints == 1 ? "" : "s");
        }

        // How many of this mod's plain pins wear the type's icon.
        internal static int OursWearing(Minimap.PinType type)
        {
            string key = IconKey(type);
            int wearing = 0;
            foreach (SharedPin pin in ClientPins.All)
                if (ClientPins.KindOf(pin) == null && IconRegistry.SameKey(ClientPins.IconOf(pin), key)) wearing++;
            return wearing;
        }

        internal static bool OursLit(Minimap.PinType type)
        {
            return !TgmConfig.IsOwnIconHidden(IconKey(type));
        }

        // A press on the game's own button carries over to our pins of the same icon.
        internal static void MirrorFromVanilla(Minimap map, Minimap.PinType type)
        {
            bool vanilla = Drawn(map, type);
            // The config is written only when the two disagree, so a repeated press changes
            // nothing.
            if (OursLit(type) == vanilla) return;
            SetOursDrawn(type, vanilla);
        }

        internal static void Restore(Minimap map)
        {
            if (map == null) return;
            foreach (Minimap.PinType type in Yours)
            {
                // Only the placeable types are brought in line with our setting. Death and Bed
                // keep whatever the game has.
                if (Placeable(type) && Drawn(map, type) != OursLit(type)) SetDrawn(map, type, OursLit(type));
            }
        }

        internal static void SetOursDrawn(Minimap.PinType type, bool show)
        {
            TgmConfig.SetOwnIconHidden(IconKey(type), !show);
        }

        // True when the group has anything showing: a drawn pin of the game's or a lit
        // switch over pins of ours.
        internal static bool AnyShown(Minimap map, Group group)
        {
            Minimap.PinType[] types = Under(group);
            if (types == null) return false;
            foreach (Minimap.PinType type in types)
            {
                // A type counts as shown only if it has pins and is also switched on; a lit switch
                // over no pins does not count.
                if (CountOf(type) > 0 && Drawn(map, type)) return true;
                if (OursWearing(type) > 0 && OursLit(type)) return true;
            }
            return false;
        }

        internal static void SetAll(Minimap map, Group group, bool show)
        {
            Minimap.PinType[] types = Under(group);
            if (types == null) return;
            foreach (Minimap.PinType type in types)
            {
                int ours = OursWearing(type);
                // Types with no pins of either kind are left alone, so a pin of that type placed
                // later keeps its previous state.
                if (CountOf(type) > 0 || ours > 0) SetDrawn(map, type, show);
                if (ours > 0) SetOursDrawn(type, show);
            }
        }

        // Null while a group holds no switch at all.
        private static Minimap.PinType[] Under(Group group)
        {
            // Places yields the empty Theirs, so AnyShown reads false and SetAll does nothing for
            // it.
            return group == Group.Yours ? Yours : group == Group.Places ? Theirs : null;
        }
    }
}
