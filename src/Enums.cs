namespace TheGreatestMap
{
    // What a marker stands for. The names are stored in saved pins, so they are final.
    internal enum Category
    {
        Dungeon,
        Runestone,
        Trader,
        Camp,
        BossAltar,
        Spawner,
        Structure,
        Ore,
        Campfire,
        DrakeNest,
        Plant,
        Fish,
        BigGame,
        Player,
        Portal,
        Cart,
        Ship,
        HildirQuest,
    }

    // The headings of the marker list.
    internal enum Group { Yours, Places, Resources, Wildlife }

    // The two halves plants are split into: those that can be farmed, and those only gathered.
    internal enum Harvest { Farm, Gather }

    // How the marker list orders the types under a kind.
    internal enum TypeOrder { Progression, MostFirst, AToZ }

    // What a painted map cell was built from.
    internal enum BuiltKind : byte { None, Wood, Stone, Iron, Marble, Paved, Dirt, Farm }
}
