/*
 * Holds a fixed table of marker groups, each with a tier, and decides for a label whether its
 * markers are recorded by combining that tier with the player's exceptions, which are kept as one
 * configuration string. The label lookup and the parsed exceptions are both built on first use and
 * cached. Forget drops both, so the next call rebuilds them from All and the current setting.
 * Recording and Chosen read the cached exceptions, while SetRecording writes a new sorted string
 * back and replaces the cache. All label matching ignores case.
 */
using System;
using System.Collections.Generic;

namespace TheGreatestMap
{
    // ------------------------------------------------------------------
    // Tiers.
    //
    // Each tier sets whether a group of map markers is remembered:
    // never, off until the player turns it on, or on until the player
    // turns it off. A player's choice for a group is kept in the
    // configuration as an exception to the tier's default.
    // ------------------------------------------------------------------

    internal enum Tier { Never, Off, On }

    internal static class Tiers
    {
        /// <summary>
        /// Parsed exceptions, label to on or off. Null means they are parsed again from the setting
        /// on the next read.
        /// </summary>
        private static Dictionary<string, bool> _said;

        /// <summary>
        /// Call this after All or the exceptions setting has changed by some other route; otherwise
        /// both caches keep serving the old values.
        /// </summary>
        internal static void Forget()
        {
            _said = null;
            _byLabel = null;
        }

        private static Dictionary<string, Group> _byLabel;

        /// <summary>
        /// Built once from All with case-insensitive keys. If two groups share a label, the later
        /// one in All overwrites the earlier.
        /// </summary>
        private static Dictionary<string, Group> ByLabel()
        {
            if (_byLabel != null) return _byLabel;
            var map = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (Group g in All) map[g.Label] = g;
            return _byLabel = map;
        }

        /// <summary>
        /// Null or empty labels and labels not in the table give null. Matching ignores case, so
        /// "shipwrecks" finds "Shipwrecks".
        /// </summary>
        internal static Group Find(string label)
        {
            Group g;
            return !string.IsNullOrEmpty(label) && ByLabel().TryGetValue(label, out g) ? g : null;
        }

        /// <summary>
        /// A label that is not in the table counts as On, so markers outside every group are
        /// recorded by default.
        /// </summary>
        internal static Tier TierOf(string label)
        {
            Group g = Find(label);
            return g != null ? g.Tier : Tier.On;
        }

        // The player's choices, read from "label=on|label=off".
        private static Dictionary<string, bool> Said()
        {
            // Reused until Forget or SetRecording replaces it, so later edits to the setting are
            // not seen here until then.
            if (_said != null) return _said;
            var said = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string text = TgmConfig.RecordingExceptions == null ? null : TgmConfig.RecordingExceptions.Value;
            if (text == null) text = "";
            // Blank parts and parts without a usable '=' are skipped, so a stray "||" or a
            // trailing '|' does no harm.
            foreach (string part in text.Split('|'))
            {
                string one = part.Trim();
                if (one.Length == 0) continue;
                // Splitting at the last '=' keeps any earlier '=' inside the label. For example,
                // "a=b=on" gives the label "a=b" and the value "on".
                int eq = one.LastIndexOf('=');
                // A part with no '=' (eq is -1) or one that starts with '=' (eq is 0) has no label
                // and is dropped.
                if (eq <= 0) continue;
                string label = one.Substring(0, eq).Trim();
                string value = one.Substring(eq + 1).Trim();
                if (label.Length == 0) continue;
                // Values other than on or off are ignored, which leaves the tier's default in
                // force. When a label appears twice, the later part wins. For example, "
                // Shipwrecks = ON |Shipwrecks=off" ends with Shipwrecks mapped to false.
                if (string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) said[label] = true;
                else if (string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) said[label] = false;
            }
            return _said = said;
        }

        /// <summary>
        /// An empty label is always recorded, and a Never tier overrides any saved choice.
        /// Otherwise a saved choice wins over the tier default. For example, "Shipwrecks" (Off) is
        /// false until "Shipwrecks=on" is saved.
        /// </summary>
        internal static bool Recording(string label)
        {
            if (string.IsNullOrEmpty(label)) return true;
            if (TierOf(label) == Tier.Never) return false;
            bool on;
            if (!Said().TryGetValue(label, out on)) return TierOf(label) == Tier.On;
            return on;
        }

        /// <summary>
        /// True only when the player has an exception saved for the label, whether that exception
        /// is on or off. A choice equal to the default is never saved, so it does not count.
        /// </summary>
        internal static bool Chosen(string label)
        {
            return !string.IsNullOrEmpty(label) && Said().ContainsKey(label);
        }

        /// <summary>
        /// Does nothing for empty labels, when the setting entry is null, or for Never groups, so a
        /// Never group can never get an exception.
        /// </summary>
        internal static void SetRecording(string label, bool on)
        {
            if (string.IsNullOrEmpty(label) || TgmConfig.RecordingExceptions == null) return;
            if (TierOf(label) == Tier.Never) return;
            // Works on a copy rather than the cached dictionary, and the result becomes the cache
            // before the setting is written.
            var said = new Dictionary<string, bool>(Said(), StringComparer.OrdinalIgnoreCase);
            // A choice that matches the default is no exception.
            if (on == (TierOf(label) == Tier.On)) said.Remove(label);
            else said[label] = on;
            // Each entry is written as label=on or label=off and sorted ignoring case, so the same
            // choices always give the same string. For example, setting Shipwrecks (Off) to on
            // adds "Shipwrecks=on", and setting it back to off removes it.
            var parts = new List<string>();
            // Keys keep the casing they were first stored with, not the casing of the label passed
            // in.
            foreach (var pair in said) parts.Add(pair.Key + "=" + (pair.Value ? "on" : "off"));
            parts.Sort(StringComparer.OrdinalIgnoreCase);
            _said = said;
            TgmConfig.RecordingExceptions.Value = string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// One row of the table. Label is matched ignoring case by Find, Tier feeds TierOf and
        /// Recording, and the other fields are not read in this file.
        /// </summary>
        internal sealed class Group
        {
            public string Label;
            public Tier Tier;
            public Category Cat;
            /// <summary>
            /// Text giving the reason for the group's tier.
            /// </summary>
            public string Why;
            /// <summary>
            /// A packed description of the group's members, kept as one string. It is not parsed in
            /// this file.
            /// </summary>
            public string Entries;
        }

        // The table. Label is what the player sees and what the setting is
        // keyed by.
        internal static readonly Group[] All = new Group[]
        {
            new Group { Label = "Standing Stones", Tier = Tier.Never, Cat = Category.Structure,
                Why = "435 in a world between them and nothing in any of them.",
                Entries = "StoneHenge*=Stonehenge|pin:Memorial,StoneCircle*=Stone Circle|pin:Memorial,Dolmen*=Dolmen|pin:Memorial,Waymarker*=Waymarker|pin:Memorial" },

            new Group { Label = "Dvergr Ruins", Tier = Tier.Never, Cat = Category.Structure,
                Why = "650 statues and viaducts you walk past, and 150 fallen guard towers; what is worth the trip in the Mistlands is an extractor and a pile of soft tissue, and those are at the towers still standing, the harbors and the excavations, which are Enemy Bases and already marked.",
                Entries = "Mistlands_Statue*=Dvergr Statue|piece:blackmarble_2x2x2,Mistlands_Viaduct*=Viaduct|piece:blackmarble_2x2x2,Mistlands_GuardTower1_ruined*=Fallen Guard Tower|piece:blackmarble_2x2x2,Mistlands_GuardTower2_ruined*=Fallen Guard Tower|piece:blackmarble_2x2x2,Mistlands_GuardTower3_ruined*=Fallen Guard Tower|piece:blackmarble_2x2x2" },

            new Group { Label = "Tar Puddles", Tier = Tier.Never, Cat = Category.Ore,
                Why = "Every one of them is inside a tar pit, and the pit is marked as a deposit.",
                Entries = "Pickable_Tar=Tar|Tar" },

            new Group { Label = "Infested Trees", Tier = Tier.Never, Cat = Category.Structure,
                Why = "700 in a world. The guck on them is recorded as guck, which is what anyone goes for.",
                Entries = "InfestedTree*=Infested Tree|Guck" },

            new Group { Label = "Places of Mystery", Tier = Tier.Never, Cat = Category.Structure,
                Why = "Three in a world, and the game pins all three itself -- the same arrangement the boss altars and Hildir's quests have.",
                Entries = "PlaceofMystery*=Place of Mystery" },

            new Group { Label = "Black Forest Ruins", Tier = Tier.Off, Cat = Category.Structure,
                Why = "850 heaps of stonework in a world. A few hold a chest.",
                Entries = "Ruin*=Black Forest Ruin,StoneHouse*=Black Forest Ruin" },

            new Group { Label = "Mountain Ruins", Tier = Tier.Off, Cat = Category.Structure,
                Why = "400 of them, not counting the two kinds with onion seeds in, which are their own group and recorded.",
                Entries = "StoneTowerRuins01*=Mountain Ruin,StoneTowerRuins02*=Mountain Ruin,StoneTowerRuins03*=Mountain Ruin,StoneTowerRuins06*=Mountain Ruin,StoneTowerRuins07*=Mountain Ruin,StoneTowerRuins08*=Mountain Ruin,StoneTowerRuins09*=Mountain Ruin,StoneTowerRuins10*=Mountain Ruin,StoneTowerRuins11*=Mountain Ruin" },

            new Group { Label = "Mountain Graves", Tier = Tier.Off, Cat = Category.Structure,
                Why = "The graves and wells on the peaks.",
                Entries = "MountainGrave*=Mountain Grave,MountainWell*=Mountain Well" },

            new Group { Label = "Swamp Ruins", Tier = Tier.Off, Cat = Category.Structure,
                Why = "The swamp is marked by what is worth going to: the crypts are dungeons, the bone and body piles in the graveyards are spawners, the bog witch is a trader.",
                Entries = "SwampHut*=Swamp Hut,SwampRuin*=Swamp Ruin,SwampWell*=Swamp Well,Grave1*=Graveyard" },

            new Group { Label = "Plains Fortress Ruins", Tier = Tier.Off, Cat = Category.Structure,
                Why = "Yagluth's broken fortresses. The Fuling towers and villages near them are Enemy Bases and recorded.",
                Entries = "FortressRuins*=Fortress Ruin" },

            new Group { Label = "Ashlands Ruins", Tier = Tier.Off, Cat = Category.Structure,
                Why = "The charred ruins. The fortresses are Enemy Bases and recorded.",
                Entries = "CharredRuins*=Charred Ruin,AshlandRuins*=Ashlands Ruins" },

            new Group { Label = "Shipwrecks", Tier = Tier.Off, Cat = Category.Structure,
                Why = "Wrecks and ship settings on the shoreline; a few hold a crate.",
                Entries = "ShipWreck*=Shipwreck,ShipSetting*=Ship Setting" },

            new Group { Label = "Volture Nests", Tier = Tier.Off, Cat = Category.DrakeNest,
                Why = "338 in a world, and the reason to go to one is the eggs.",
                Entries = "VoltureNest*=Volture Nest|VoltureEgg" },

            new Group { Label = "Surtling Geysers", Tier = Tier.On, Cat = Category.Spawner,
                Why = "The fire holes in the swamp that surtlings climb out of, which is where surtling cores come from -- the same reason the bone and body piles in the graveyards beside them are marked.",
                Entries = "FireHole*=Surtling Geyser|SurtlingCore" },

            new Group { Label = "Giant Gear", Tier = Tier.On, Cat = Category.Ore,
                Why = "The helmets and swords of the fallen giants, which are mined for copper scrap.",
                Entries = "giant_helmet1,giant_helmet2,giant_sword1,giant_sword2" },

            new Group { Label = "Giant Skeleton", Tier = Tier.On, Cat = Category.Ore,
                Why = "The ribs and skulls of the fallen giants, which are mined for black marble. The brain is its own thing and gives soft tissue.",
                Entries = "giant_ribs,giant_skull" },

            new Group { Label = "Dvergr Bases", Tier = Tier.On, Cat = Category.Camp,
                Why = "The four kinds of place the dvergr still hold, which are worth the trip for the extractor and what is stacked around it. Named as one group because that is how a player thinks of them, and because they share a picture: a row covering all four cannot be called after whichever one came first.",
                Entries = "Mistlands_GuardTower*=Dvergr Guard Tower,Mistlands_Excavation*=Dvergr Excavation,Mistlands_Harbour*=Dvergr Harbor,Mistlands_Lighthouse*=Dvergr Lighthouse" },

            new Group { Label = "Onion Seed Ruins", Tier = Tier.On, Cat = Category.Structure,
                Why = "The two mountain ruins with onion seeds in the chest, which are worth the climb until you have your first.",
                Entries = "StoneTowerRuins04*=Mountain Ruin,StoneTowerRuins05*=Mountain Ruin" },
        };
    }
}
