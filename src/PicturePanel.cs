/*
 * Builds a scrollable HUD list of pin names, each with its icon when one resolves, and steers the
 * mouse wheel into that list while it is up. Show closes any earlier panel, then builds the root
 * panel, the title, a clipped viewport, one content row per name and a footer hint. All state is
 * static, so only one panel exists at a time. A Harmony postfix on ZInput.GetMouseScrollWheel
 * stores each non-zero wheel reading through NoteWheel and hides it from the game. Each Update
 * call uses up that stored reading to move the content, or closes the panel on Esc.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>The pictures form of a search: every given pin name, with its icon beside it when one resolves. It is a HUD overlay
    /// that scrolls with the mouse wheel and closes on Esc.</summary>
    internal static class PicturePanel
    {
        /// <summary>
        /// Layout sizes in UI units; rows are stacked RowHeight apart inside the viewport.
        /// </summary>
        private const float Width = 640f;
        private const float Height = 560f;
        private const float RowHeight = 28f;
        private const float IconSize = 24f;
        private const float Pad = 12f;
        private const float TitleHeight = 28f;
        private const float HintHeight = 16f;
        private static GameObject _root;
        private static RectTransform _viewport;
        private static RectTransform _content;
        private static float _scroll;
        /// <summary>
        /// Pending wheel reading, set by NoteWheel and reset to zero by Update once it has been
        /// used.
        /// </summary>
        private static float _wheel;
        /// <summary>
        /// Total height of the rows, keys.Count × RowHeight, which caps how far Update may scroll.
        /// </summary>
        private static float _contentHeight;

        internal static bool IsOpen { get => _root != null; }

        internal static void Close()
        {
            // Unity destroys the object later, so the fields are cleared at once to make IsOpen
            // false straight away.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _viewport = null; _content = null;
            _scroll = 0f; _wheel = 0f;
        }

        /// <summary>
        /// Returns how many names were listed, or 0 when the list is empty or there is no HUD.
        /// Calling Show again replaces the old panel rather than stacking a new one on top.
        /// </summary>
        internal static int Show(string word, List<string> keys)
        {
            Close();
            if (keys == null || keys.Count == 0) return 0;
            RectTransform parent = Hud.instance != null ? Hud.instance.transform as RectTransform : null;
            if (parent == null) { TheGreatestMapMod.Message("No HUD to draw the pictures on.", true); return 0; }
            Image root = MenuKit.Panel(parent, "TGM_Pictures");
            _root = root.gameObject;
            RectTransform rootRect = root.rectTransform;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.sizeDelta = new Vector2(Width, Height);

            TextMeshProUGUI title = MenuKit.Text(_root.transform, "Title", string.Format("{0} picture(s) matching \"{1}\"", keys.Count, word),
                16f, MenuKit.Header);
            title.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            Place(title.rectTransform, Pad, -Pad, Width - Pad * 2f, TitleHeight);

            // The viewport clips the scrolled list. RectMask2D needs no shader.
            GameObject vpGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            vpGo.transform.SetParent(_root.transform, false);
            _viewport = (RectTransform)vpGo.transform;
            float listTop = Pad + TitleHeight;
            // With the constants, listTop = 12 + 28 = 40 and listHeight = 560 − 40 − 12 − 16 =
            // 492, so about 17 rows are visible.
            float listHeight = Height - listTop - Pad - HintHeight;
            Place(_viewport, Pad, -listTop, Width - Pad * 2f, listHeight);

            GameObject ctGo = new GameObject("Content", typeof(RectTransform));
            ctGo.transform.SetParent(vpGo.transform, false);
            _content = (RectTransform)ctGo.transform;
            // Content spans the viewport's width (its sizeDelta x is 0) and hangs from its top.
            // Scrolling raises its anchoredPosition.y.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0f, 1f);
            _content.anchoredPosition = Vector2.zero;

            Minimap m = Minimap.instance;
            float y = 0f;
            int resolved = 0;
            foreach (string key in keys)
            {
                Sprite icon = IconRegistry.Resolve(m, key);
                GameObject row = new GameObject("Row", typeof(RectTransform));
                row.transform.SetParent(_content, false);
                // Row i sits at y = −i × 28, so the third row is at −56.
                Place((RectTransform)row.transform, 0f, -y, Width - Pad * 2f, RowHeight);
                if (icon != null)
                {
                    GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    iconGo.transform.SetParent(row.transform, false);
                    Image img = iconGo.GetComponent<Image>();
                    img.sprite = icon;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                    Place((RectTransform)iconGo.transform, 2f, -2f, IconSize, IconSize);
                    resolved++;
                }
                // Names with no sprite are drawn in a reddish tint instead of the body colour.
                TextMeshProUGUI name = MenuKit.Text(row.transform, "Name", key, 14f, icon != null ? MenuKit.Body : new Color(1f, 0.45f, 0.4f));
                name.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                // Text starts at x = 34, which clears the icon placed at 2..26.
                Place(name.rectTransform, 34f, -4f, 578f, 20f);
                y += RowHeight;
            }
            _contentHeight = y;
            _content.sizeDelta = new Vector2(0f, _contentHeight);

            string hint;
            // The footer either explains what the names are for or counts the names that have no
            // sprite.
            if (resolved == keys.Count) hint = "wheel to scroll · Esc to close · the name is what a catalog line or Hidden Icons wants";
            else hint = string.Format("{0} of these have no sprite in this game · wheel to scroll · Esc to close", keys.Count - resolved);
            TextMeshProUGUI hintText = MenuKit.Text(_root.transform, "Hint", hint, 12f, MenuKit.Dim);
            hintText.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            Place(hintText.rectTransform, Pad, -542f, Width - Pad * 2f, HintHeight);
            return keys.Count;
        }

        /// <summary>Top-left anchored placement.</summary>
        private static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // Anchor and pivot sit at the top-left corner, so x moves right and a negative y moves
            // down from the parent's top edge.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Keeps the last non-zero wheel reading for the next Update.</summary>
        internal static void NoteWheel(float value) { if (value != 0f) _wheel = value; }

        /// <summary>Esc closes the panel; the stored wheel reading scrolls the list.</summary>
        internal static void Update()
        {
            if (_root == null) return;
            if (ZInput.GetKeyDown(KeyCode.Escape, true)) { Close(); return; }
            float w = _wheel;
            // The reading is cleared before it is used, so one wheel tick scrolls the list only
            // once.
            _wheel = 0f;
            if (Mathf.Abs(w) < 0.001f || _content == null || _viewport == null) return;
            // A positive (upward) wheel value lowers the offset. Each unit moves 120 UI units, so
            // −0.1 scrolls 12 down.
            _scroll -= w * 120f;
            // With 40 rows, max = 1120 − 492 = 628. When every row fits, max is 0 and the list
            // does not move.
            float max = Mathf.Max(0f, _contentHeight - _viewport.rect.height);
            _scroll = Mathf.Clamp(_scroll, 0f, max);
            _content.anchoredPosition = new Vector2(0f, _scroll);
        }
    }

    /// <summary>While a pictures panel is up the scroll belongs to it, and the game sees no wheel movement.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel_Pictures_Patch
    {
        private static void Postfix(ref float __result)
        {
            // Zero readings and readings taken while the panel is closed pass through untouched,
            // and a zero never overwrites a stored reading.
            if (__result == 0f || !PicturePanel.IsOpen) return;
            PicturePanel.NoteWheel(__result);
            // The game receives 0, so the wheel does not also act on the game.
            __result = 0f;
        }
    }
}
