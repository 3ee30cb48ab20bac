using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The large map's frame: the row of this plug-in's buttons along its top-right corner, and
    /// the marker button in it, the way in to the marker list.
    /// </summary>
    internal static class MapFrame
    {
        private const float Size = 28f;
        private const float Gap = 34f;

        private static GameObject _button;
        private static bool _wasLarge;

        /// <summary>Where the button in slot n sits, anchored on the frame's top-right corner, slot 0 in the corner.</summary>
        internal static Vector2 Slot(int index) => new Vector2(-16f - Gap * index, -16f);

        /// <summary>
        /// Keeps the marker button on the frame while MarkerButton is on, hides the game's own
        /// controls while it stands in for them, and gives a pinned list back as the map opens.
        /// </summary>
        internal static void Update()
        {
            Minimap map = Minimap.instance;
            bool large = map != null && map.m_largeRoot != null && map.m_mode == Minimap.MapMode.Large;
            if (large && !_wasLarge) KindMenu.Restore(map);
            _wasLarge = large;

            if (map == null) return;
            VanillaPins.Controls(map, VanillaPins.HidingControls);

            bool wanted = map.m_largeRoot != null && TgmConfig.MarkerButton != null && TgmConfig.MarkerButton.Value;
            if (!wanted)
            {
                if (_button != null) Object.Destroy(_button);
                _button = null;
                return;
            }
            if (_button == null) Build(map.m_largeRoot.transform as RectTransform);
        }

        private static void Build(RectTransform frame)
        {
            if (frame == null) return;
            _button = new GameObject("TGM_MarkerButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(MenuKit.Glow));
            _button.transform.SetParent(frame, false);
            RectTransform rect = (RectTransform)_button.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Slot(1);
            rect.sizeDelta = new Vector2(Size, Size);

            Image plate = _button.GetComponent<Image>();
            plate.color = MenuKit.ButtonIdle;
            plate.raycastTarget = true;

            GameObject face = new GameObject("Tack", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            face.transform.SetParent(rect, false);
            RectTransform faceRect = (RectTransform)face.transform;
            faceRect.anchorMin = faceRect.anchorMax = new Vector2(0.5f, 0.5f);
            faceRect.sizeDelta = new Vector2(18f, 18f);
            Image picture = face.GetComponent<Image>();
            picture.sprite = MenuKit.Tack();
            picture.color = MenuKit.Header;
            picture.raycastTarget = false;

            Button button = _button.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = plate;
            // A second click puts the list away, pinned or not.
            button.onClick.AddListener(delegate
            {
                if (KindMenu.IsOpen) KindMenu.Close();
                else KindMenu.Open(ZInput.pointerPosition);
            });
            MenuKit.AlsoOnRightClick(_button, MarkerToggle.ToggleAll);
            MenuKit.Tip(_button, "Markers", "Click for the marker list. Right-click to hide or show your markers.");
        }
    }
}
