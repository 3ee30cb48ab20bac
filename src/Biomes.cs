using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// What biome a position falls in, answered by the world generator, with a label and a sort
    /// order for each biome.
    /// </summary>
    internal static class Biomes
    {
        /// <summary>
        /// Answers keyed by packed rounded spot; it grows by one for each new spot until Forget
        /// clears it.
        /// </summary>
        private static readonly Dictionary<long, Heightmap.Biome> _at = new Dictionary<long, Heightmap.Biome>();

        /// <summary>False until the world generator exists, which it does not while the main menu is up.</summary>
        internal static bool Known
        {
            get { return WorldGenerator.instance != null; }
        }

        /// <summary>
        /// What the world says the biome at a position is, worked out once per rounded spot.
        /// None while there is no world generator.
        /// </summary>
        internal static Heightmap.Biome Of(Vector3 pos)
        {
            // Positions within half a unit of one whole spot share a key, and the first position
            // asked decides the cached answer.
            int x = Mathf.RoundToInt(pos.x);
            int z = Mathf.RoundToInt(pos.z);
            // z is cast to uint so a negative z fills only the low 32 bits. For x = 1, z = -1 the
            // key is 0x00000001FFFFFFFF; without the cast the sign would spread and flip x's bits,
            // giving 0xFFFFFFFEFFFFFFFF.
            long spot = ((long)x << 32) ^ (uint)z;
            Heightmap.Biome cached;
            if (_at.TryGetValue(spot, out cached))
            {
                return cached;
            }
            WorldGenerator generator = WorldGenerator.instance;
            // None is not cached, so the spot is asked again once a generator exists.
            if (generator == null)
            {
                return Heightmap.Biome.None;
            }
            Heightmap.Biome answer = generator.GetBiome(pos);
            _at[spot] = answer;
            return answer;
        }

        /// <summary>Forgets the answers, so a rebuild does not keep ones from a world that has changed.</summary>
        internal static void Forget()
        {
            _at.Clear();
        }

        internal static string Label(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return "Meadows";
                case Heightmap.Biome.BlackForest:
                    return "Black Forest";
                case Heightmap.Biome.Swamp:
                    return "Swamp";
                case Heightmap.Biome.Mountain:
                    return "Mountains";
                case Heightmap.Biome.Plains:
                    return "Plains";
                case Heightmap.Biome.Mistlands:
                    return "Mistlands";
                case Heightmap.Biome.AshLands:
                    return "Ashlands";
                case Heightmap.Biome.DeepNorth:
                    return "Deep North";
                case Heightmap.Biome.Ocean:
                    return "Ocean";
                // Any value not listed, None among them, is labelled Nowhere.
                default:
                    return "Nowhere";
            }
        }

        /// <summary>
        /// Where this biome sits in the order used for grouping.
        /// 
        /// Not the bit value the game gives it: Ocean is 256 and Nowhere is 0, so the order is set
        /// out here by hand, with Nowhere last.
        /// </summary>
        internal static int Order(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    return 0;
                case Heightmap.Biome.BlackForest:
                    return 1;
                case Heightmap.Biome.Swamp:
                    return 2;
                case Heightmap.Biome.Mountain:
                    return 3;
                case Heightmap.Biome.Plains:
                    return 4;
                case Heightmap.Biome.Mistlands:
                    return 5;
                case Heightmap.Biome.AshLands:
                    return 6;
                case Heightmap.Biome.DeepNorth:
                    return 7;
                case Heightmap.Biome.Ocean:
                    return 8;
                default:
                    // Anything unlisted sorts after Ocean, matching its Nowhere label.
                    return 9;
            }
        }

        /// <summary>The identity a category/biome pair is stored as. The category is prefixed so two categories cannot collide.</summary>
        internal static string Key(Category kind, Heightmap.Biome biome)
        {
            // The biome part is the enum member name, so stored keys follow the game's names, not
            // its bit values.
            return kind.ToString() + "/" + biome.ToString();
        }
    }
}
