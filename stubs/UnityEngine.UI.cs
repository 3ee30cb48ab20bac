// Stand-in for Unity's UI system (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): graphics keep the
// values they are given, events run their listeners, and EngineHost.Click/Hover/Drag deliver pointer events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in m_listeners.ToArray()) call(); }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
    }

    public partial class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1 }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Does nothing in this stub, while in Unity it marks the graphic for a mesh rebuild, and
        /// that rebuild runs its mesh effects.
        /// </summary>
        public void SetVerticesDirty() { }
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public partial class RectMask2D : UIBehaviour
    {
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        /// <summary>
        /// Only stored in this stub: nothing tints targetGraphic, unlike Unity's Selectable, which
        /// changes its colour on hover, on press and while not interactable.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }
}

namespace UnityEngine
{
    public static partial class EngineHost
    {
        private static PointerEventData Pointer(GameObject target, int button) => new PointerEventData
        {
            button = (PointerEventData.InputButton)button,
            position = Input.mousePosition,
        };

        /// <summary>Clicks a control as the player would: each IPointerClickHandler on it gets the event
        /// (a Button runs its onClick for the left button).</summary>
        public static void Click(GameObject target, int button = 0)
        {
            PointerEventData data = Pointer(target, button);
            foreach (IPointerDownHandler h in target.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (IPointerUpHandler h in target.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            foreach (IPointerClickHandler h in target.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
        }

        public static void Hover(GameObject target, bool enter)
        {
            PointerEventData data = Pointer(target, 0);
            if (enter) foreach (IPointerEnterHandler h in target.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            else foreach (IPointerExitHandler h in target.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
        }

        /// <summary>Drags the object by delta: begin, one drag step, end.</summary>
        public static void Drag(GameObject target, Vector2 delta)
        {
            PointerEventData data = Pointer(target, 0);
            foreach (IBeginDragHandler h in target.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(data);
            data.delta = delta;
            data.position += delta;
            foreach (IDragHandler h in target.GetComponents<IDragHandler>()) h.OnDrag(data);
            data.delta = Vector2.zero;
            foreach (IEndDragHandler h in target.GetComponents<IEndDragHandler>()) h.OnEndDrag(data);
        }
    }
}
