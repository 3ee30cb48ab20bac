using UnityEngine;

namespace TheGreatestMap
{
    internal static class Geo
    {
        // Horizontal (x, z) distance: terrain heights differ across a point, and this mod only
        // ever cares about how far apart things are as seen from above.
        internal static float FlatDistance(Vector3 a, Vector3 b)
        {
            // For example, (0, 5, 0) to (3, 90, 4) gives 5, with the height difference ignored.
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Skips the square root, for comparing against a squared radius: being within 10 units
        /// means a result below 100.
        /// </summary>
        internal static float FlatDistanceSquared(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
