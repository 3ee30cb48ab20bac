using System;

namespace TheGreatestMap
{
    /// <summary>
    /// What each kind of marker is: its label, its default icon, the heading it is listed under,
    /// and how it comes onto the map (recorded from the world, placed by hand, or followed live).
    /// </summary>
    internal static class Categories
    {
        // In catalog order: the order the marker list and the reports name them in.
        internal static readonly Category[] All = (Category[])Enum.GetValues(typeof(Category));

        internal static readonly Group[] AllGroups = { Group.Yours, Group.Places, Group.Resources, Group.Wildlife };

        // Plural, because a label names a row of many; "Ships" is also read as "Ship" by
        // cutting the trailing 's'.
        internal static string Label(Category kind)
        {
            switch (kind)
            {
                case Category.Dungeon: return "Dungeons";
                case Category.Runestone: return "Runestones";
                case Category.Trader: return "Traders";
                case Category.Camp: return "Enemy Bases";
                case Category.BossAltar: return "Boss Altars";
                case Category.Spawner: return "Spawners";
                case Category.Structure: return "Structures";
                case Category.Ore: return "Deposits";
                case Category.Campfire: return "Campfires";
                case Category.DrakeNest: return "Nests";
                case Category.Plant: return "Plants";
                case Category.Fish: return "Fish";
                case Category.BigGame: return "Big Game";
                case Category.Player: return "Players";
                case Category.Portal: return "Portals";
                case Category.Cart: return "Carts";
                case Category.Ship: return "Ships";
                case Category.HildirQuest: return "Hildir Quests";
                default: return kind.ToString();
            }
        }

        // The icon a kind's markers wear until the player picks another. An item or a piece, so
        // the map draws it with a pin type of this mod's own, apart from the game's switches;
        // players are drawn as the game draws them.
        internal static string DefaultIcon(Category kind)
        {
            switch (kind)
            {
                case Category.Dungeon: return "item:CryptKey";
                case Category.Runestone: return "item:Stone";
                case Category.Trader: return "item:Coins";
                case Category.Camp: return "item:TrophyGoblin";
                case Category.BossAltar: return "item:TrophyEikthyr";
                case Category.Spawner: return "item:BoneFragments";
                case Category.Structure: return "piece:blackmarble_2x2x2";
                case Category.Ore: return "item:TinOre";
                case Category.Campfire: return "item:Wood";
                case Category.DrakeNest: return "item:DragonEgg";
                case Category.Plant: return "item:Raspberry";
                case Category.Fish: return "item:Fish1";
                case Category.BigGame: return "item:TrophyDeer";
                case Category.Player: return "pin:Player";
                case Category.Portal: return "piece:portal_wood";
                case Category.Cart: return "piece:Cart";
                case Category.Ship: return "piece:Raft";
                case Category.HildirQuest: return "item:Amber";
                default: return null;
            }
        }

        internal static Group GroupOf(Category kind)
        {
            switch (kind)
            {
                case Category.Campfire:
                case Category.Player:
                case Category.Portal:
                case Category.Cart:
                case Category.Ship:
                    return Group.Yours;
                case Category.Ore:
                case Category.Plant:
                case Category.DrakeNest:
                    return Group.Resources;
                case Category.Fish:
                case Category.BigGame:
                    return Group.Wildlife;
                default:
                    return Group.Places;
            }
        }

        internal static string GroupLabel(Group group)
        {
            return group.ToString();
        }

        internal static string GroupTip(Group group)
        {
            switch (group)
            {
                case Group.Yours: return "What you made and where you went: your own pins, fires, portals, carts and ships, and the other players.";
                case Group.Places: return "The places the world was built with, and the landmarks the game marks for you.";
                case Group.Resources: return "What is there to take. A deposit mined out or a plant picked clean is crossed off.";
                case Group.Wildlife: return "Where you saw the fish and the big game; marked by hand.";
                default: return "";
            }
        }

        // Grown things: the plants, which a tilled field replaces.
        internal static bool IsGrown(Category kind)
        {
            return kind == Category.Plant;
        }

        // Things that are used up, so a marker of them can be crossed off.
        internal static bool IsResource(Category kind)
        {
            return GroupOf(kind) == Group.Resources;
        }

        // Followed as they move, never recorded.
        internal static bool IsLive(Category kind)
        {
            return kind == Category.Portal || kind == Category.Cart || kind == Category.Ship;
        }

        // The game puts its own pin down for these.
        internal static bool MarkedByGame(Category kind)
        {
            return kind == Category.BossAltar || kind == Category.Trader || kind == Category.HildirQuest;
        }

        // Nothing in the world records these: a sighting or a player is marked by hand.
        internal static bool IsPlacedOnly(Category kind)
        {
            return kind == Category.Player || kind == Category.Fish || kind == Category.BigGame;
        }

        // What a marker of this kind is comes from the catalog's prefab list.
        internal static bool UsesPrefabList(Category kind)
        {
            return !IsPlacedOnly(kind) && !IsLive(kind);
        }

        internal static bool PlaceableByHand(Category kind)
        {
            return !IsLive(kind);
        }

        // Kinds whose places wear one icon, told apart by where they are instead.
        internal static bool GroupsByBiome(Category kind)
        {
            return kind == Category.Dungeon || kind == Category.Runestone || kind == Category.Camp;
        }

        internal static string HarvestIcon(Harvest half)
        {
            return half == Harvest.Farm ? "item:Carrot" : DefaultIcon(Category.Plant);
        }

        internal static string HarvestLabel(Harvest half)
        {
            return half == Harvest.Farm ? "Farmed" : "Gathered";
        }

        internal static string HarvestTip(Harvest half)
        {
            return half == Harvest.Farm
                ? "Plants whose seeds can be planted: worth knowing where the first ones grow."
                : "Plants that only grow wild: the markers are all there is.";
        }
    }
}
