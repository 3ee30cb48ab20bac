namespace TheGreatestMap
{
    /// <summary>
    /// The map's pin types, told apart: the game's own, the few a player can place, and the ones
    /// this mod adds for its icons.
    /// </summary>
    internal static class PinTypes
    {
        // The first type this mod adds; the game's own are all below it.
        internal const int FirstCustom = 1000;

        internal static bool IsCustom(int type)
        {
            return type >= FirstCustom;
        }

        // The game's icons a player picks under the map; VanillaPins keeps that set.
        internal static bool IsPlayerPlaceable(int type)
        {
            return type >= 0 && !IsCustom(type) && VanillaPins.Placeable((Minimap.PinType)type);
        }
    }
}
