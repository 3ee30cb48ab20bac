// Stand-in for Unity's physics (UnityEngine): box colliders on named layers and ray casts against them, plus a
// Rigidbody that keeps its velocity. No simulation runs.
using System;

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
    }

    /// <summary>An axis-aligned box around the transform's position (rotation is not taken into account).</summary>
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public partial struct LayerMask
    {
        // Layers 0-5 are the engine's own.
        internal static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName)
        {
            int i = Array.IndexOf(Names, layerName);
            return i >= 0 && layerName != "" ? i : -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static partial class Physics
    {
        /// <summary>The nearest enabled collider on an active object of the masked layers along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = float.PositiveInfinity;
            foreach (Collider c in EngineHost.FindAll<Collider>(false))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Enters(c.bounds, origin, direction, out float d) && d <= maxDistance && d < best)
                {
                    best = d;
                    hitInfo = new RaycastHit { point = origin + direction * d };
                }
            }
            return best <= maxDistance;
        }

        // Slab test: the distance at which the ray first touches the box.
        private static bool Enters(Bounds b, Vector3 origin, Vector3 dir, out float distance)
        {
            float near = 0f, far = float.PositiveInfinity;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }
}
