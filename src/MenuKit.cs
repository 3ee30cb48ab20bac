/*
 * Creates the UI pieces the plug-in's panels are built from, each as a new GameObject parented
 * under a given transform, plus small pointer behaviours attached to objects that already exist.
 * Row builds a transparent button whose click runs the caller's action and can carry a Glow; Tip
 * and AlsoOnRightClick add a Hint or a RightClick component afterwards. Hint builds its tooltip on
 * the root canvas when the pointer enters, refreshes the text every frame, and destroys the
 * tooltip on exit or when disabled. The picture methods hand out one cached blank sprite per name.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The parts the map's panels are built from: the plate, text, clickable rows, tooltips, the
    /// small pictures and the colours the marker list and the settings share.
    /// </summary>
    internal static class MenuKit
    {
        internal static readonly Color Header = new Color(1f, 0.9f, 0.7f, 1f);
        internal static readonly Color Body = new Color(0.9f, 0.88f, 0.84f, 1f);
        internal static readonly Color Dim = new Color(0.62f, 0.6f, 0.56f, 0.6f);
        internal static readonly Color HoverColor = new Color(1f, 1f, 1f, 1f);
        internal static readonly Color ButtonIdle = new Color(1f, 1f, 1f, 0.08f);
        internal static readonly Color ButtonOn = new Color(1f, 0.85f, 0.45f, 0.35f);
        internal static readonly Color GlyphIdle = new Color(0.75f, 0.73f, 0.7f, 0.8f);
        internal static readonly Color GlyphOn = new Color(1f, 0.95f, 0.8f, 1f);

        private static readonly Color Plate = new Color(0.1f, 0.09f, 0.08f, 0.92f);

        /// <summary>A dark plate under the given parent, catching the pointer.</summary>
        internal static Image Panel(RectTransform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // Passing false keeps the new object's local layout instead of adjusting it to hold
            // its world position.
            go.transform.SetParent(parent, false);
            Image plate = go.GetComponent<Image>();
            plate.color = Plate;
            // As a raycast target, the plate takes clicks that would otherwise fall through to the
            // map beneath.
            plate.raycastTarget = true;
            return plate;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            return label;
        }

        /// <summary>
        /// A clickable row with its label filling it. With glow, the row lights while the pointer
        /// is over it.
        /// </summary>
        internal static RectTransform Row(Transform host, string text, bool glow, Action onClick)
        {
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(host, false);

            Image plate = go.GetComponent<Image>();
            // The plate is fully transparent yet still a raycast target, so the whole row catches
            // clicks and Glow has a plate to brighten.
            plate.color = new Color(1f, 1f, 1f, 0f);
            plate.raycastTarget = true;

            Button button = go.GetComponent<Button>();
            // The Button's own colour transition is off, so only Glow changes the plate's colour.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = plate;
            // With a null action, no listener is added and the button does nothing.
            if (onClick != null) button.onClick.AddListener(delegate { onClick(); });
            if (glow) go.AddComponent<Glow>();

            TextMeshProUGUI label = Text(go.transform, "Label", text, 13f, Body);
            // The label takes no raycasts, so clicks pass through it to the row's button.
            label.raycastTarget = false;
            RectTransform fill = label.rectTransform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            // The label stretches over the row, inset 10 units on the left and 6 on the right.
            fill.offsetMin = new Vector2(10f, 0f);
            fill.offsetMax = new Vector2(-6f, 0f);
            return (RectTransform)go.transform;
        }

        /// <summary>Shows the topic and body while the pointer rests on the object. No words, no tip.</summary>
        internal static void Tip(GameObject go, string topic, string body)
        {
            if (go == null || (string.IsNullOrEmpty(topic) && string.IsNullOrEmpty(body))) return;
            // Calling Tip again on the same object updates its existing Hint instead of adding a
            // second one.
            Hint hint = go.GetComponent<Hint>();
            if (hint == null) hint = go.AddComponent<Hint>();
            hint.Topic = topic;
            hint.Body = body;
        }

        /// <summary>A right-click on the object runs the action too.</summary>
        internal static void AlsoOnRightClick(GameObject go, Action action)
        {
            if (go == null || action == null) return;
            // A new RightClick is added on every call, so calling it twice runs both actions on
            // one right-click.
            go.AddComponent<RightClick>().Press = action;
        }

        // Placeholder art: blank pictures that the panels tint. The triangle's real art points
        // right at 0 degrees, which the callers' rotations assume.
        private static readonly Dictionary<string, Sprite> _art = new Dictionary<string, Sprite>();

        internal static Sprite Box() => Blank("Box");
        internal static Sprite Check() => Blank("Check");
        internal static Sprite Gear() => Blank("Gear");
        internal static Sprite Triangle() => Blank("Triangle");
        internal static Sprite Tack() => Blank("Tack");
        internal static Sprite Ping() => Blank("Ping");

        private static Sprite Blank(string name)
        {
            // A cached sprite is reused unless Unity has destroyed it, which the null comparison
            // detects. Otherwise a fresh 16 by 16 texture and sprite are made and cached under the
            // name.
            if (_art.TryGetValue(name, out Sprite sprite) && sprite != null) return sprite;
            Texture2D texture = new Texture2D(16, 16);
            texture.name = "TGM_" + name;
            sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            _art[name] = sprite;
            return sprite;
        }

        /// <summary>Knows whether the pointer is over its object, and lights the object's plate meanwhile.</summary>
        public sealed class Glow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public bool Over;
            private Color _rest;

            public void OnPointerEnter(PointerEventData data)
            {
                // The guard stops a repeated enter from saving the lit colour as the resting one.
                if (Over) return;
                Over = true;
                Image plate = GetComponent<Image>();
                if (plate == null) return;
                _rest = plate.color;
                // The plate lights to white with at least 0.12 alpha: a row resting at alpha 0
                // goes to 0.12, and a plate already more opaque keeps its own alpha.
                plate.color = new Color(1f, 1f, 1f, Mathf.Max(_rest.a, 0.12f));
            }

            public void OnPointerExit(PointerEventData data)
            {
                if (!Over) return;
                Over = false;
                Image plate = GetComponent<Image>();
                if (plate != null) plate.color = _rest;
            }

            /// <summary>
            /// Disabling the object while it is lit puts the resting colour back, so a row hidden
            /// during a hover does not come back lit.
            /// </summary>
            private void OnDisable() => OnPointerExit(null);
        }

        /// <summary>Hands each step of a drag on its object on, as a screen delta, and says when it ends.</summary>
        public sealed class DragHandle : MonoBehaviour, IDragHandler, IEndDragHandler
        {
            public Action<Vector2> OnDrag;
            public Action OnEnd;

            /// <summary>
            /// The delta is how far the pointer moved since the last drag event, in screen pixels.
            /// </summary>
            void IDragHandler.OnDrag(PointerEventData data) => OnDrag?.Invoke(data.delta);

            void IEndDragHandler.OnEndDrag(PointerEventData data) => OnEnd?.Invoke();
        }

        /// <summary>The tooltip Tip attaches. Body may be changed while it shows.</summary>
        public sealed class Hint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Topic;
            public string Body;
            private GameObject _shown;
            private TextMeshProUGUI _words;

            /// <summary>
            /// When both are set, Topic and Body are joined by a newline. With only one set, that
            /// one is used; with neither, the text is an empty string.
            /// </summary>
            private string Words() =>
                string.IsNullOrEmpty(Topic) ? Body ?? "" : string.IsNullOrEmpty(Body) ? Topic : Topic + "\n" + Body;

            public void OnPointerEnter(PointerEventData data)
            {
                // Any tip still showing is removed first, so each Hint shows at most one.
                Hide();
                Canvas canvas = GetComponentInParent<Canvas>();
                RectTransform top = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
                if (top == null) return;

                Image plate = Panel(top, "TGM_Tip");
                // The tip takes no raycasts, so it never blocks the pointer over whatever lies
                // beneath it.
                plate.raycastTarget = false;
                _shown = plate.gameObject;
                RectTransform rect = plate.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(300f, 90f);
                Camera camera = canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
                // Just below and right of the pointer, so the tip never sits under it.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(top, ZInput.pointerPosition, camera, out Vector2 at);
                rect.anchoredPosition = at + new Vector2(16f, -16f);

                _words = Text(rect, "Words", Words(), 12f, MenuKit.Body);
                _words.raycastTarget = false;
                RectTransform fill = _words.rectTransform;
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                fill.offsetMin = new Vector2(8f, 6f);
                fill.offsetMax = new Vector2(-8f, -6f);
                // Set as the last sibling so the root canvas draws it above the other panels.
                _shown.transform.SetAsLastSibling();
            }

            public void OnPointerExit(PointerEventData data) => Hide();

            private void Update()
            {
                // The text is refreshed every frame while the tip shows, which is what lets
                // callers change Body under a visible tip.
                if (_words != null) _words.text = Words();
            }

            private void OnDisable() => Hide();

            private void Hide()
            {
                if (_shown != null) Destroy(_shown);
                _shown = null;
                _words = null;
            }
        }

        internal sealed class RightClick : MonoBehaviour, IPointerClickHandler
        {
            public Action Press;

            public void OnPointerClick(PointerEventData data)
            {
                // Only right-button clicks run the action; other buttons are ignored here.
                if (data != null && data.button == PointerEventData.InputButton.Right) Press?.Invoke();
            }
        }
    }
}
