using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// One thing the catalog has classified: what kind it is, the icon and name its marker wears,
    /// the prefab it came from, and where it stands.
    /// </summary>
    internal sealed class Found
    {
        public Category Cat;
        public string Icon;
        public string Name;
        public string Source;
        public Vector3 Pos;
        // The found ledger's key for it; empty where nothing is to be noted.
        public string Key;
        // Mined out or picked clean: its marker is written crossed off.
        public bool Cleared;
        // How far the thing reaches; a place's radius, 0 for a single object.
        public float Radius;

        private Vector3? _center;

        // Where nearby markers are measured from to tell the same find; Pos unless set.
        public Vector3 DedupeCenter
        {
            get { return _center ?? Pos; }
            set { _center = value; }
        }
    }
}
