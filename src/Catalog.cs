using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// What a prefab, a generated place or a built piece is: its kind, the name and the icon its
    /// marker wears. The catalog is a setting, one list per kind in the [Catalog] section, written
    /// as Tiers' entries are: Prefab=Name|icon, comma separated. A trailing '*' matches every
    /// prefab that begins so, the |icon part is optional, and a prefab alone names nothing. A row
    /// from one of Tiers' groups is recorded only while that group is.
    /// </summary>
    internal static class Catalog
    {
        internal sealed class LegendRow
        {
            public Category Cat;
            // As written, with a trailing '*' for a prefix.
            public string Prefab;
            // Null for a row that names nothing.
            public string Name;
            // The icon written on the row, if any.
            internal string Own;
            // The Tiers group whose entries hold the row, if any.
            internal string Group;

            // What its markers wear: the row's own icon, else its kind's.
            public string Icon { get { return Own ?? FallbackIcon(Cat); } }
        }

        internal sealed class GroupRow
        {
            public Category Cat;
            public Tier Tier;
            public string Label;
            public string Why;
            // The first icon the group's entries name; null when none does.
            public string Icon;
        }

        private const string Section = "Catalog";

        // The rows this plug-in's own text names besides Tiers' groups: the two deposits whose
        // yields Mined tells apart, the dungeons Identify reads old pins by, and the creatures
        // and trophies Sightings offers.
        private static readonly Dictionary<Category, string> Named = new Dictionary<Category, string>
        {
            { Category.Ore, "rock4_copper*=Copper Deposit|CopperOre,silvervein*=Silver Vein|SilverOre" },
            { Category.Dungeon, "SunkenCrypt4,MountainCave02" },
            { Category.BigGame, "Serpent=Serpent|TrophySerpent,BonemawSerpent=Bonemaw serpent|TrophyBonemawSerpent," +
                "Bjorn=Bear|TrophyBjorn,Unbjorn=Vile|TrophyBjornUndead,Gjall=Gjall|TrophyGjall,Deer=Deer|TrophyDeer," +
                "Troll=Troll|TrophyForestTroll,FallenValkyrie=Fallen valkyrie|TrophyFallenValkyrie," +
                "SeekerBrute=Seeker soldier|TrophySeekerBrute,Lox=Lox|TrophyLox,StoneGolem=Stone golem|TrophySGolem," +
                "Abomination=Abomination|TrophyAbomination,Asksvin=Asksvin|TrophyAsksvin,Morgen=Morgen|TrophyMorgen" },
        };

        private static readonly Dictionary<Category, ConfigEntry<string>> _lists = new Dictionary<Category, ConfigEntry<string>>();
        private static ConfigEntry<bool> _includeUnlisted;
        private static ConfigEntry<string> _excludePrefixes;

        internal static void Bind(ConfigFile config)
        {
            _lists.Clear();
            foreach (Category kind in Categories.All)
            {
                if (!HasList(kind)) continue;
                _lists[kind] = config.Bind(Section, Categories.Label(kind), Default(kind),
                    "What counts as " + Categories.Label(kind) + ": Prefab=Name|icon, comma separated. A trailing * matches " +
                    "every prefab that begins so, |icon is optional, and a prefab alone names nothing.");
            }
            _includeUnlisted = config.Bind(Section, "Structures Include Unlisted", true,
                "Record a generated place no list names as a structure named after its prefab.");
            _excludePrefixes = config.Bind(Section, "Structures Exclude Prefixes", "",
                "Prefixes, comma separated, of unlisted places to leave out all the same.");
            _table = null;
        }

        // Every kind the world holds has a list; live vessels and players are not catalogued.
        private static bool HasList(Category kind)
        {
            return !Categories.IsLive(kind) && kind != Category.Player;
        }

        private static string Default(Category kind)
        {
            List<string> parts = new List<string>();
            if (Named.TryGetValue(kind, out string named)) parts.Add(named);
            foreach (Tiers.Group group in Tiers.All)
                if (group.Cat == kind) parts.Add(group.Entries);
            return string.Join(",", parts.ToArray());
        }

        private static string Text(Category kind)
        {
            return _lists.TryGetValue(kind, out ConfigEntry<string> entry) ? entry.Value : Default(kind);
        }

        // ---- The rows, parsed once a start ----

        private sealed class Table
        {
            internal readonly List<LegendRow> All = new List<LegendRow>();
            internal readonly Dictionary<string, LegendRow> Exact = new Dictionary<string, LegendRow>(StringComparer.OrdinalIgnoreCase);
            // Longest first, so the most particular prefix wins.
            internal readonly List<LegendRow> Prefixes = new List<LegendRow>();
        }

        private static Table _table;
        private static Dictionary<string, string> _groupOf;
        private static List<GroupRow> _groups;

        private static Table Rows()
        {
            if (_table != null) return _table;
            Table table = new Table();
            foreach (Category kind in Categories.All)
                if (HasList(kind)) table.All.AddRange(Parse(kind, Text(kind)));
            foreach (LegendRow row in table.All)
            {
                row.Group = GroupOf(row.Prefab);
                if (!row.Prefab.EndsWith("*", StringComparison.Ordinal) && !table.Exact.ContainsKey(row.Prefab)) table.Exact[row.Prefab] = row;
            }
            // OrderBy is stable: of two prefixes as long, the one written first wins.
            table.Prefixes.AddRange(table.All.Where(row => row.Prefab.EndsWith("*", StringComparison.Ordinal))
                .OrderByDescending(row => row.Prefab.Length));
            return _table = table;
        }

        // One list's rows. A row with no prefab before its '=' names nothing and is skipped.
        private static List<LegendRow> Parse(Category kind, string text)
        {
            List<LegendRow> rows = new List<LegendRow>();
            foreach (string part in (text ?? "").Split(','))
            {
                string one = part.Trim();
                int bar = one.IndexOf('|');
                string head = bar < 0 ? one : one.Substring(0, bar);
                int eq = head.IndexOf('=');
                string prefab = (eq < 0 ? head : head.Substring(0, eq)).Trim();
                if (prefab.TrimEnd('*').Length == 0) continue;
                string name = eq < 0 ? "" : head.Substring(eq + 1).Trim();
                rows.Add(new LegendRow
                {
                    Cat = kind,
                    Prefab = prefab,
                    Name = name.Length > 0 ? name : null,
                    Own = bar < 0 ? null : IconRegistry.Normalize(one.Substring(bar + 1)),
                });
            }
            return rows;
        }

        // The Tiers group whose entries hold this prefab, as written.
        private static string GroupOf(string prefab)
        {
            if (_groupOf == null)
            {
                Dictionary<string, string> groupOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Tiers.Group group in Tiers.All)
                    foreach (LegendRow row in Parse(group.Cat, group.Entries))
                        if (!groupOf.ContainsKey(row.Prefab)) groupOf[row.Prefab] = group.Label;
                _groupOf = groupOf;
            }
            return _groupOf.TryGetValue(prefab, out string label) ? label : null;
        }

        private static LegendRow Match(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Table table = Rows();
            if (table.Exact.TryGetValue(prefab, out LegendRow row)) return row;
            foreach (LegendRow each in table.Prefixes)
                if (prefab.StartsWith(each.Prefab.Substring(0, each.Prefab.Length - 1), StringComparison.OrdinalIgnoreCase)) return each;
            return null;
        }

        // ---- What the rows say ----

        internal static IEnumerable<LegendRow> Legend()
        {
            return Rows().All;
        }

        // Tiers' groups, each with the first icon its entries name.
        internal static IEnumerable<GroupRow> Groups()
        {
            if (_groups != null) return _groups;
            List<GroupRow> groups = new List<GroupRow>();
            foreach (Tiers.Group group in Tiers.All)
            {
                string icon = null;
                foreach (LegendRow row in Parse(group.Cat, group.Entries))
                    if (icon == null) icon = row.Own;
                groups.Add(new GroupRow { Cat = group.Cat, Tier = group.Tier, Label = group.Label, Why = group.Why, Icon = icon });
            }
            return _groups = groups;
        }

        // The kind the catalog lists the prefab under, recorded or not; null when it lists it nowhere.
        internal static Category? CategoryOf(string prefab)
        {
            LegendRow row = Match(prefab);
            return row != null ? row.Cat : (Category?)null;
        }

        internal static string IconFor(string prefab)
        {
            LegendRow row = Match(prefab);
            return row != null ? IconRegistry.Normalize(row.Icon) : null;
        }

        // A place the world holds that no list names, while Structures Include Unlisted takes it in.
        internal static bool UnlistedPlace(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && !LeftOut(prefab) && ZoneSystem.instance != null
                && ZoneSystem.instance.GetLocation(prefab) != null;
        }

        // Whether an unlisted place is left out: the setting is off or an excluded prefix begins it.
        private static bool LeftOut(string prefab)
        {
            return (_includeUnlisted != null && !_includeUnlisted.Value) || Excluded(prefab);
        }

        internal static string NameForSource(string source)
        {
            LegendRow row = Match(source);
            return row != null ? row.Name : null;
        }

        // The icon of a kind: the one chosen in the settings, else its default.
        internal static string FallbackIcon(Category kind)
        {
            return TgmConfig.CategoryIcon.TryGetValue(kind, out ConfigEntry<string> icon) && !string.IsNullOrEmpty(icon.Value)
                ? icon.Value : Categories.DefaultIcon(kind);
        }

        // Where the icon first stands in the catalog; icons it has no row for come last.
        internal static int OrderOf(string icon)
        {
            List<LegendRow> rows = Rows().All;
            for (int i = 0; i < rows.Count; i++)
                if (IconRegistry.SameKey(rows[i].Icon, icon)) return i;
            return int.MaxValue;
        }

        // The same among the plant rows alone.
        internal static int PlantOrderOf(string icon)
        {
            int n = 0;
            foreach (LegendRow row in Rows().All)
            {
                if (row.Cat != Category.Plant) continue;
                if (IconRegistry.SameKey(row.Icon, icon)) return n;
                n++;
            }
            return int.MaxValue;
        }

        private static ZNetScene _farmedIn;
        private static HashSet<string> _farmed;

        // Whether a player can plant what the icon shows: something a plant piece grows into
        // yields it.
        internal static bool CanBeFarmed(string icon)
        {
            string key = IconRegistry.Normalize(icon);
            if (key == null || !key.StartsWith("item:", StringComparison.Ordinal)) return false;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            if (_farmed == null || _farmedIn != scene)
            {
                HashSet<string> farmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    if (plant == null || plant.m_grownPrefabs == null) continue;
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        Pickable pickable = grown != null ? grown.GetComponent<Pickable>() : null;
                        if (pickable != null && pickable.m_itemPrefab != null) farmed.Add(pickable.m_itemPrefab.name);
                    }
                }
                _farmed = farmed;
                _farmedIn = scene;
            }
            return _farmed.Contains(key.Substring("item:".Length));
        }

        // ---- Classifying ----

        // Kinds the catalog records from what stands in the world, or (built) from what a player built.
        private static bool Records(Category kind, bool built)
        {
            return Categories.UsesPrefabList(kind) && (Categories.GroupOf(kind) == Group.Yours) == built;
        }

        // A thing in the world, by its own prefab.
        internal static bool TryClassify(GameObject go, out Found found)
        {
            found = null;
            return go != null && TryClassifyPrefab(go, PrefabName(go), go.transform.position, out found);
        }

        internal static bool TryClassifyPrefab(GameObject prefab, string name, Vector3 pos, out Found found) =>
            Classify(prefab, name, pos, false, out found);

        // A piece a player built, which only the kinds of a player's own making take.
        internal static bool TryClassifyBuilt(GameObject prefab, string name, Vector3 pos, out Found found) =>
            Classify(prefab, name, pos, true, out found);

        private static bool Classify(GameObject prefab, string name, Vector3 pos, bool built, out Found found)
        {
            found = null;
            string source = !string.IsNullOrEmpty(name) ? name : PrefabName(prefab);
            LegendRow row = Match(source);
            if (row == null || !Records(row.Cat, built) || !Tiers.Recording(row.Group)) return false;
            found = Make(row, source, pos, 0f);
            return true;
        }

        // A generated place. One no list names is a structure named after its prefab, while
        // Structures Include Unlisted is on and no excluded prefix begins it.
        internal static bool TryClassifyLocation(LocationIndex.Entry entry, out Found found)
        {
            found = null;
            if (entry == null || string.IsNullOrEmpty(entry.Prefab)) return false;
            LegendRow row = Match(entry.Prefab);
            if (row != null)
            {
                if (!Records(row.Cat, false) || !Tiers.Recording(row.Group)) return false;
                found = Make(row, entry.Prefab, entry.Pos, entry.Radius);
                return true;
            }
            if (LeftOut(entry.Prefab)) return false;
            found = new Found
            {
                Cat = Category.Structure,
                Icon = IconRegistry.Normalize(FallbackIcon(Category.Structure)),
                Name = Prettify(entry.Prefab),
                Source = entry.Prefab,
                Pos = entry.Pos,
                Radius = entry.Radius,
                Key = DiscoveryLedger.KeyOf(entry.Prefab, entry.Pos),
            };
            return true;
        }

        private static bool Excluded(string prefab)
        {
            string text = _excludePrefixes != null ? _excludePrefixes.Value : "";
            foreach (string part in (text ?? "").Split(','))
            {
                string prefix = part.Trim().TrimEnd('*');
                if (prefix.Length > 0 && prefab.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static Found Make(LegendRow row, string source, Vector3 pos, float radius)
        {
            return new Found
            {
                Cat = row.Cat,
                Icon = IconRegistry.Normalize(row.Icon),
                Name = row.Name ?? "",
                Source = source,
                Pos = pos,
                Radius = radius,
                Key = DiscoveryLedger.KeyOf(source, pos),
            };
        }

        // The ore a deposit yields: the item its deposit row wears.
        internal static string DepositYield(GameObject go)
        {
            LegendRow row = go != null ? Match(PrefabName(go)) : null;
            if (row == null || row.Cat != Category.Ore || row.Own == null || !row.Own.StartsWith("item:", StringComparison.Ordinal)) return null;
            return row.Own.Substring("item:".Length);
        }

        // The health the world keeps for a thing; one never struck keeps none and is whole.
        internal static float Remaining(ZDO zdo)
        {
            return zdo != null ? zdo.GetFloat(ZDOVars.s_health, float.MaxValue) : float.MaxValue;
        }

        internal static bool MinedDown(float left)
        {
            return left <= 0f;
        }

        // What a spawned place of the prefab said; one not yet seen has an inside if it is a dungeon.
        internal static bool LocationHasInterior(string prefab)
        {
            bool? seen = LocationIndex.Interior(prefab);
            return seen ?? CategoryOf(prefab) == Category.Dungeon;
        }

        internal static string PrefabName(GameObject go)
        {
            if (go == null || go.name == null) return "";
            int cut = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (cut < 0 ? go.name : go.name.Substring(0, cut)).Trim();
        }

        // A prefab's name as words: "Mistlands_GuardTower1" reads "Mistlands Guard Tower 1".
        internal static string Prettify(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            StringBuilder words = new StringBuilder();
            char prev = ' ';
            foreach (char raw in prefab)
            {
                char c = raw == '_' || raw == '-' ? ' ' : raw;
                if (c == ' ')
                {
                    prev = ' ';
                    continue;
                }
                bool split = prev != ' ' && ((char.IsUpper(c) && char.IsLower(prev)) || char.IsDigit(c) != char.IsDigit(prev));
                if (words.Length > 0 && (prev == ' ' || split)) words.Append(' ');
                words.Append(prev == ' ' || split ? char.ToUpperInvariant(c) : c);
                prev = c;
            }
            return words.ToString();
        }
    }
}
