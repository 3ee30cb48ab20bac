using System;
using UnityEngine;

namespace TheGreatestMap
{
    // A record of a game pin kept off the map, written and read in the shape below.
    internal sealed class Suppression
    {
        public int Type;
        // The game's own icon key for it; older records carry only the type.
        public string Icon = "";
        public Vector3 Pos;
        public string Name = "";

        /// <summary>
        /// The field order here is the order Read expects. Changing one without the other shifts
        /// every field after it.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Type);
            // Nulls are written as empty strings so that Read always gets a string back.
            pkg.Write(Icon ?? "");
            pkg.Write(Pos);
            pkg.Write(Name ?? "");
        }

        /// <summary>
        /// version belongs to the stream being read and decides whether an icon key is present.
        /// </summary>
        public static Suppression Read(ZPackage pkg, int version)
        {
            var s = new Suppression { Type = pkg.ReadInt() };
            // Records from before the icon key was written derive it from the type.
            s.Icon = version >= 2 ? pkg.ReadString() : IconRegistry.LegacyKey(s.Type);
            s.Pos = pkg.ReadVector3();
            s.Name = pkg.ReadString();
            return s;
        }
    }
}
