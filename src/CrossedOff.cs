using System;
using System.Collections.Generic;

namespace TheGreatestMap
{
    // Which crossed-off markers are drawn. Crossed-off markers of a kind fall into groups (one for
    // the kind, or one per type where the kind splits), hidden by name in HiddenSearched; used-up
    // deposits and plants are hidden by icon in HiddenCleared, under the Show Cleared Deposits switch.
    internal static class CrossedOff
    {
        // The crossed-off markers placed by hand that belong to no kind.
        private const string Placed = "Placed Markers";

        private static HashSet<string> _groups, _cleared;
        private static string _groupsFrom, _clearedFrom;

        internal static void ForgetHidden() { _groups = null; }
        internal static void ForgetCleared() { _cleared = null; }

        // A kind whose markers stand for different things is crossed off type by type.
        internal static bool Splits(Category kind) => !Categories.IsResource(kind) && Categories.UsesPrefabList(kind);

        internal static string GroupFor(Category kind, string icon) =>
            Splits(kind) ? Categories.Label(kind) + ": " + (IconRegistry.Normalize(icon) ?? icon ?? "") : Categories.Label(kind);

        internal static string GroupOf(SharedPin pin)
        {
            Category? kind = ClientPins.KindOf(pin);
            if (kind.HasValue) return GroupFor(kind.Value, ClientPins.IconOf(pin));
            return pin != null && !pin.Auto ? Placed : null;
        }

        // The groups of a kind: its own, or one for each type it has crossed off or hidden.
        internal static List<string> GroupsOf(Category kind)
        {
            List<string> groups = new List<string>();
            if (!Splits(kind)) { groups.Add(Categories.Label(kind)); return groups; }
            foreach (SharedPin pin in ClientPins.All)
                if (pin.Checked && ClientPins.KindOf(pin) == kind) Add(groups, GroupFor(kind, ClientPins.IconOf(pin)));
            string prefix = Categories.Label(kind) + ": ";
            foreach (string hidden in Hidden())
                if (hidden.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) Add(groups, hidden);
            return groups;
        }

        private static void Add(List<string> into, string item)
        {
            if (!into.Exists(one => string.Equals(one, item, StringComparison.OrdinalIgnoreCase))) into.Add(item);
        }

        internal static bool IsGroupHidden(string group) => !string.IsNullOrEmpty(group) && Hidden().Contains(group);

        internal static void SetGroupHidden(string group, bool hidden)
        {
            if (string.IsNullOrEmpty(group)) return;
            HashSet<string> set = Hidden();
            if (hidden ? set.Add(group) : set.Remove(group)) _groupsFrom = Write(TgmConfig.HiddenSearched, set);
        }

        internal static void SetTypesHidden(Category kind, bool hidden)
        {
            foreach (string group in GroupsOf(kind)) SetGroupHidden(group, hidden);
        }

        internal static int HiddenGroupCount() => Hidden().Count;

        internal static bool ClearedDrawn(string icon) =>
            (TgmConfig.ShowClearedDeposits == null || TgmConfig.ShowClearedDeposits.Value)
            && !Cleared().Contains(IconRegistry.Normalize(icon) ?? icon ?? "");

        internal static bool AnyClearedDrawn(IEnumerable<string> icons)
        {
            foreach (string icon in icons) if (ClearedDrawn(icon)) return true;
            return false;
        }

        // Showing one brings the Show Cleared Deposits switch back on with it.
        internal static void SetClearedDrawn(IEnumerable<string> icons, bool show)
        {
            HashSet<string> set = Cleared();
            bool changed = false;
            foreach (string icon in icons)
            {
                string key = IconRegistry.Normalize(icon) ?? icon;
                if (string.IsNullOrEmpty(key)) continue;
                changed |= show ? set.Remove(key) : set.Add(key);
            }
            if (changed) _clearedFrom = Write(TgmConfig.HiddenCleared, set);
            if (show && TgmConfig.ShowClearedDeposits != null && !TgmConfig.ShowClearedDeposits.Value) TgmConfig.ShowClearedDeposits.Value = true;
        }

        internal static int HiddenClearedCount() => Cleared().Count;

        // The icons the crossed-off markers of a kind wear, as a new list.
        internal static List<string> ClearedIconsOf(Category kind)
        {
            List<string> icons = new List<string>();
            foreach (SharedPin pin in ClientPins.All)
            {
                if (!pin.Checked || ClientPins.KindOf(pin) != kind) continue;
                string icon = IconRegistry.Normalize(ClientPins.IconOf(pin));
                if (icon != null) Add(icons, icon);
            }
            return icons;
        }

        private static HashSet<string> Hidden() => Read(TgmConfig.HiddenSearched, ref _groups, ref _groupsFrom);
        private static HashSet<string> Cleared() => Read(TgmConfig.HiddenCleared, ref _cleared, ref _clearedFrom);

        // The list a setting holds, read again whenever its text changes.
        private static HashSet<string> Read(BepInEx.Configuration.ConfigEntry<string> entry, ref HashSet<string> set, ref string from)
        {
            string text = entry != null ? entry.Value ?? "" : from ?? "";
            if (set != null && text == from) return set;
            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in text.Split(','))
                if (raw.Trim().Length > 0) set.Add(raw.Trim());
            from = text;
            return set;
        }

        private static string Write(BepInEx.Configuration.ConfigEntry<string> entry, HashSet<string> set)
        {
            List<string> items = new List<string>(set);
            items.Sort(StringComparer.OrdinalIgnoreCase);
            string text = string.Join(",", items.ToArray());
            if (entry != null) entry.Value = text;
            return text;
        }
    }
}
