// Stand-in for Unity's UI layout core (UnityEngine): RectTransform, Canvas, Camera and RectTransformUtility, computed
// plainly from the rect tree. A root overlay canvas covers the screen, so its world units are screen pixels.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private float m_z;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        /// <summary>The lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 change = value - offsetMin;
                m_sizeDelta -= change;
                m_anchoredPosition += Vector2.Scale(change, Vector2.one - m_pivot);
            }
        }

        /// <summary>The upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 change = value - offsetMax;
                m_sizeDelta += change;
                m_anchoredPosition += Vector2.Scale(change, m_pivot);
            }
        }

        // A root canvas that isn't in world space takes the whole screen, in units of its scale factor.
        private Canvas ScreenCanvas
        {
            get
            {
                Canvas canvas = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
                return canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace ? canvas : null;
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Canvas screen = ScreenCanvas;
                Vector2 size = screen != null
                    ? new Vector2(Screen.width, Screen.height) / screen.scaleFactor
                    : Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        // Where the anchored position is measured from, in the parent's space.
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return p.min + Vector2.Scale(p.size, m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot));
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            if (parent == null && ScreenCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, m_z);
            Vector2 p = AnchorReference + m_anchoredPosition;
            return new Vector3(p.x, p.y, m_z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            m_anchoredPosition = (Vector2)value - AnchorReference;
            m_z = value.z;
        }

        /// <summary>Lower-left, upper-left, upper-right, lower-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>
    /// Only two modes exist in this stub, while Unity's RenderMode also has ScreenSpaceCamera.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        private float m_scaleFactor = 1f;

        /// <summary>Screen pixels per canvas unit; a root canvas is scaled by it.</summary>
        public float scaleFactor
        {
            get => m_scaleFactor;
            set
            {
                m_scaleFactor = value;
                if (isRootCanvas) transform.localScale = new Vector3(value, value, value);
            }
        }

        public bool isRootCanvas => ParentCanvas() == null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (Canvas up = c.ParentCanvas(); up != null; up = c.ParentCanvas()) c = up;
                return c;
            }
        }

        private Canvas ParentCanvas() => transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
    }

    public sealed partial class CanvasRenderer : Component
    {
    }

    /// <summary>A camera that maps its own x and y axes one unit to a pixel, its position to the screen's centre.</summary>
    public sealed partial class Camera : Behaviour
    {
        /// <summary>
        /// A plain offset with no projection, unlike Unity's camera, whose projection matrix, field
        /// of view and viewport decide the screen point.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            return new Vector3(p.x + Screen.width / 2f, p.y + Screen.height / 2f, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            transform.TransformPoint(new Vector3(position.x - Screen.width / 2f, position.y - Screen.height / 2f, position.z));
    }

    public static partial class RectTransformUtility
    {
        private static Vector3 ScreenToWorld(Camera cam, Vector2 screenPoint) =>
            cam == null ? new Vector3(screenPoint.x, screenPoint.y, 0f) : cam.ScreenToWorldPoint(screenPoint);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(ScreenToWorld(cam, screenPoint));
            // Always true in this stub, while Unity's returns false when the screen ray misses the
            // rectangle's plane.
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector2 local = rect.InverseTransformPoint(ScreenToWorld(cam, screenPoint));
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}
