/*
 * Builds a small right-click menu for one marker on the large map out of MenuKit parts, and keeps
 * at most one open, because Open first closes any earlier menu. Place lays the header and rows out
 * from the top down, each call returning the y of the next slot, and the panel's height comes from
 * where the last row ended. A Watch component on the panel closes it on Escape, on a click outside
 * it, or when the map leaves large mode. It ignores clicks in the opening frame and the frame
 * after, so the click that opened the menu does not close it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The right-click menu on one of this plug-in's markers: rename it, hide it from this
    /// character's map, and erase it where erasing is allowed.
    /// </summary>
    internal static class MarkerMenu
    {
        private const float Width = 220f;
        private const float RowHeight = 26f;
        private const float Pad = 4f;

        private static GameObject _root;
        private static RectTransform _rect;
        private static Camera _camera;
        /// <summary>
        /// The frame the menu opened on; Watch compares it with the current frame to ignore the
        /// opening click.
        /// </summary>
        private static int _openedFrame = -10;

        internal static void Open(SharedPin pin, Vector2 screenPos)
        {
            Close();
            Minimap map = Minimap.instance;
            // The map must exist and have a large root that is a RectTransform. The menu is
            // parented to that root, so it sits inside the large map's frame.
            if (pin == null || map == null || !(map.m_largeRoot != null && map.m_largeRoot.transform is RectTransform frame)) return;

            Image panel = MenuKit.Panel(frame, "TGM_MarkerMenu");
            _root = panel.gameObject;
            _root.AddComponent<Watch>();
            _rect = panel.rectTransform;
            _rect.anchorMin = _rect.anchorMax = _rect.pivot = new Vector2(0f, 1f);

            string title = string.IsNullOrEmpty(pin.Name) ? Kind(pin) : pin.Name;
            TextMeshProUGUI head = MenuKit.Text(_root.transform, "Header", title, 14f, MenuKit.Header);
            head.alignment = TextAlignmentOptions.MidlineLeft;
            head.overflowMode = TextOverflowModes.Ellipsis;
            // Slots stack downward from -Pad: the header at -4, the first row at -30, the next at
            // -56, each one RowHeight lower.
            float y = Place(head.rectTransform, -Pad, 10f);

            y = Row(y, "Rename", delegate { LabelEditor.Begin(pin); });
            y = Row(y, "Hide this marker", delegate
            {
                ViewPrefs.Hide(pin.Key);
                TheGreatestMapMod.Message("Marker hidden. \"show all\" in the marker list brings it back.", true);
            });
            // Erase is offered only when erasing is allowed and, if the setting asks for it, the
            // pocket map is out.
            bool editable = !TgmConfig.RequireMapOutToEdit.Value || PocketMap.IsOut;
            if (TgmConfig.AllowErasingMarkers.Value && editable)
                y = Row(y, "Erase (hold Shift)", delegate { Erase(map, pin); });

            // y is the top of the next free slot. A header and three rows end at -4 - 4*26 = -108,
            // so the height is 112.
            float height = -y + Pad;
            _rect.sizeDelta = new Vector2(Width, height);

            // At the pointer, kept inside the map.
            Canvas canvas = frame.GetComponentInParent<Canvas>();
            // An overlay canvas converts points without a camera; other render modes use the root
            // canvas's camera, which Watch reuses for its hit tests.
            _camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(frame, screenPos, _camera, out Vector2 local);
            Rect bounds = frame.rect;
            // The offsets are measured from the frame's top-left corner and clamped so the whole
            // menu stays inside. A frame narrower than the menu puts the menu at its left edge.
            float left = Mathf.Clamp(local.x - bounds.xMin, 0f, Mathf.Max(0f, bounds.width - Width));
            float top = Mathf.Clamp(bounds.yMax - local.y, 0f, Mathf.Max(0f, bounds.height - height));
            _rect.anchoredPosition = new Vector2(left, -top);
            // Set as the last sibling so it draws above the map's other children.
            _root.transform.SetAsLastSibling();
            _openedFrame = Time.frameCount;
        }

        internal static void Close()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _rect = null;
        }

        private static string Kind(SharedPin pin)
        {
            Category? kind = ClientPins.KindOf(pin);
            return kind.HasValue ? Categories.Label(kind.Value) : "Marker";
        }

        // Through the game's own removal, which asks for Shift as a right-click on the map does.
        private static void Erase(Minimap map, SharedPin pin)
        {
            // Shift is checked when the row is pressed, not when the menu opens. Without Shift the
            // marker stays, and the menu has already closed.
            if (!ZInput.GetKey(KeyCode.LeftShift) && !ZInput.GetKey(KeyCode.RightShift))
            {
                TheGreatestMapMod.Message("Hold Shift and click to erase this marker.", true);
                return;
            }
            Minimap.PinData data = ClientPins.PinDataFor(pin.Key);
            // If the game has no pin for the key, nothing is removed.
            if (data != null) map.RemovePin(data);
        }

        private static float Row(float y, string text, Action press)
        {
            RectTransform row = MenuKit.Row(_root.transform, text, true, delegate
            {
                // Close runs before the action, so anything the action opens is not destroyed
                // along with this menu.
                Close();
                press();
            });
            return Place(row, y, 0f);
        }

        private static float Place(RectTransform rect, float y, float x)
        {
            // Top-left anchoring makes y a distance down from the panel's top. The width shrinks
            // by x so an indented element still ends at the panel's right edge.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(Width - x, RowHeight);
            return y - RowHeight;
        }

        // Escape, a click elsewhere or the map leaving its large mode closes the menu.
        private sealed class Watch : MonoBehaviour
        {
            // The map put away takes the menu down with it, before it could run again.
            private void OnDisable()
            {
                // Destroy is deferred, so an older menu can be disabled after Open has already set
                // a new _root. The check stops that old menu from closing its successor.
                if (gameObject == _root) Close();
            }

            private void Update()
            {
                Minimap map = Minimap.instance;
                if (map == null || map.m_mode != Minimap.MapMode.Large || ZInput.GetKeyDown(KeyCode.Escape, true)) { Close(); return; }
                // Clicks are ignored in the opening frame and the next one, and also once Close
                // has cleared the rect.
                if (Time.frameCount - _openedFrame <= 1 || _rect == null) return;
                if ((ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1))
                    && !RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition, _camera))
                    Close();
            }
        }
    }
}
