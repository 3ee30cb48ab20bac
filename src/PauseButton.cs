using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// The large map's pause toggle.
    /// </summary>
    internal static class PauseButton
    {
        private static PauseToggle _toggle;

        internal static void Reset()
        {
            // _toggle is kept. Update rebuilds it once it is no longer Alive.
            _toggle?.Destroy();
        }

        /// <summary>
        /// Keeps the toggle on the large map's frame while the option is on.
        /// The place is settled here every call.
        /// </summary>
        internal static void Update()
        {
            Minimap map = Minimap.instance;
            if (map == null || map.m_largeRoot == null
                || TgmConfig.ShowPauseButton == null || !TgmConfig.ShowPauseButton.Value)
            {
                // The toggle is removed when the option goes off or the map goes away, and it
                // returns on the first call where both hold again.
                _toggle?.Destroy();
                return;
            }
            if (_toggle == null || !_toggle.Alive)
            {
                _toggle = PauseToggle.Build(map.m_largeRoot.transform as RectTransform,
                    new Vector2(-16f, -16f));
            }
            if (_toggle == null)
            {
                // If Build produced nothing, the next call tries again.
                return;
            }
            // The position and Paint are reapplied every call, so the toggle needs no events of
            // its own.
            Position(_toggle);
            _toggle.Paint();
        }

        /// <summary>
        /// Lines the toggle up in its slot on the map frame, pivoting on
        /// its center.
        /// </summary>
        private static void Position(PauseToggle toggle)
        {
            RectTransform rect = toggle.Rect;
            if (rect == null || rect.parent as RectTransform == null)
            {
                return;
            }
            Vector2 center = new Vector2(0.5f, 0.5f);
            // Each property is written only when it differs, so a call where nothing moved leaves
            // the transform untouched.
            if (rect.pivot != center)
            {
                rect.pivot = center;
            }
            Vector2 at = MapFrame.Slot(2);
            if (rect.anchoredPosition != at)
            {
                rect.anchoredPosition = at;
            }
        }
    }
}
