/*
 * Builds a 28-pixel square button inside the large map's frame and keeps its look tied to the
 * PauseWhileMapOpen setting. The button is a plate Image with a centred "II" text. A click flips
 * the setting, calls MapPause.Refresh and repaints the button. Build returns null when there is no
 * parent. After Destroy the wrapper still exists, but Alive is false and Paint does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The pause button on the large map's frame: a click turns PauseWhileMapOpen over, and it is
    /// lit while the setting is on.
    /// </summary>
    internal sealed class PauseToggle
    {
        private GameObject _root;
        private Image _plate;
        private TMPro.TextMeshProUGUI _glyph;

        /// <summary>
        /// Unity treats a destroyed GameObject as null, so Alive also turns false if the button was
        /// destroyed together with its parent.
        /// </summary>
        internal bool Alive => _root != null;

        internal RectTransform Rect => _root != null ? (RectTransform)_root.transform : null;

        internal static PauseToggle Build(RectTransform parent, Vector2 at)
        {
            if (parent == null) return null;
            PauseToggle toggle = new PauseToggle();
            toggle._root = new GameObject("TGM_PauseButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            toggle._root.transform.SetParent(parent, false);
            RectTransform rect = toggle.Rect;
            // Both anchors sit at the parent's top-right corner, so at is an offset from that
            // corner; with the default centred pivot, (-20, -20) puts the square's centre 20
            // pixels left of and below the corner.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(28f, 28f);

            toggle._plate = toggle._root.GetComponent<Image>();
            toggle._plate.raycastTarget = true;
            toggle._glyph = MenuKit.Text(rect, "Glyph", "II", 14f, MenuKit.GlyphIdle);
            toggle._glyph.alignment = TMPro.TextAlignmentOptions.Center;
            // The text ignores clicks so that they reach the plate, which is the Button's target
            // graphic.
            toggle._glyph.raycastTarget = false;
            RectTransform fill = toggle._glyph.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;

            Button button = toggle._root.GetComponent<Button>();
            // With no transition the Button never tints the plate, so only Paint sets its colours.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = toggle._plate;
            button.onClick.AddListener(delegate
            {
                // While the setting is not bound, a click does nothing.
                if (TgmConfig.PauseWhileMapOpen == null) return;
                TgmConfig.PauseWhileMapOpen.Value = !TgmConfig.PauseWhileMapOpen.Value;
                MapPause.Refresh();
                toggle.Paint();
            });
            MenuKit.Tip(toggle._root, "Pause", "Pause the game while the large map is open");
            toggle.Paint();
            return toggle;
        }

        internal void Paint()
        {
            if (_root == null) return;
            bool on = TgmConfig.PauseWhileMapOpen != null && TgmConfig.PauseWhileMapOpen.Value;
            _plate.color = on ? MenuKit.ButtonOn : MenuKit.ButtonIdle;
            _glyph.color = on ? MenuKit.GlyphOn : MenuKit.GlyphIdle;
        }

        /// <summary>Takes the button off the frame; does nothing once it is gone.</summary>
        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
        }
    }
}
