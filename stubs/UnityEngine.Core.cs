// Stand-in for Unity's engine core (UnityEngine): objects, components, the transform tree, behaviours and their
// messages. Plain working code so the plug-in can run outside the engine; EngineHost drives the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal bool m_destroyed;
        private string m_name = "";
        private static int s_nextId = 1;
        private readonly int m_id = s_nextId++;

        public string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o && this == o;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at the end of the current frame (or of the next one when called between frames).</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) EngineHost.PendingDestroy.Add(obj); }
    }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        private Transform m_transform;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            EngineHost.Objects.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy =>
            m_active && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) EngineHost.ActiveChanged(this, activeInHierarchy);
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            c.name = name;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(RectTransform).IsAssignableFrom(componentType))
            {
                if (m_transform is RectTransform r) return r;
                var rect = new RectTransform();
                rect.TakeOver(m_transform);
                m_components[m_components.IndexOf(m_transform)] = rect;
                rect.m_gameObject = this;
                rect.name = name;
                m_transform = rect;
                return rect;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            EngineHost.Added(c);
            return c;
        }

        public T GetComponent<T>() => m_transform.GetComponent<T>();
        public T[] GetComponents<T>() => m_transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_transform.GetComponentInParent<T>();

    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        private static bool Live(Component c) => !c.m_destroyed;
        private static bool IsInstance<T>(Component c) => c is T && Live(c);

        public T GetComponent<T>()
        {
            foreach (Component c in m_gameObject.m_components) if (IsInstance<T>(c)) return (T)(object)c;
            return default;
        }
        public Component GetComponent(Type type) =>
            m_gameObject.m_components.Find(c => type.IsInstanceOfType(c) && Live(c));
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_gameObject.m_components) if (IsInstance<T>(c)) found.Add((T)(object)c);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(transform, includeInactive, c => c is T, found);
            return found.ConvertAll(c => (T)(object)c).ToArray();
        }

        private static void Collect(Transform t, bool includeInactive, Predicate<Component> match, List<Component> found)
        {
            if (t.m_destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            foreach (Component c in t.gameObject.m_components) if (Live(c) && match(c)) found.Add(c);
            foreach (Transform child in t.m_children.ToArray()) Collect(child, includeInactive, match, found);
        }

        /// <summary>
        /// Unlike Unity, which returns only components on active GameObjects from this overload,
        /// this stub walks up from this transform and returns the first live match, whether or not
        /// its object is active.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                    EngineHost.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_started;
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        internal void TakeOver(Transform old)
        {
            m_parent = old.m_parent;
            SetLocalPosition(old.m_localPosition);
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            foreach (Transform child in old.m_children) { child.m_parent = this; m_children.Add(child); }
            old.m_children.Clear();
        }

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            Vector3 world = position;
            Quaternion worldRot = rotation;
            // Reparenting here only moves the transform between child lists and sends no OnEnable
            // or OnDisable, unlike Unity, which sends them when the move changes
            // activeInHierarchy.
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRot; }
        }

        /// <summary>
        /// A root transform always reports index 0 in this stub, and SetSiblingIndex below leaves a
        /// root where it is, unlike Unity, which orders root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (string part in parts)
            {
                t = t.m_children.Find(c => !c.m_destroyed && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        internal virtual Vector3 GetLocalPosition() => m_localPosition;
        internal virtual void SetLocalPosition(Vector3 value) => m_localPosition = value;
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
    }

    public static partial class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogException(Exception exception) => System.Console.WriteLine("Exception: " + exception);
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Screen width and height have public setters in this stub, so a host can pick any size,
        /// unlike Unity, where both are read-only and follow the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static Vector2 Scroll;

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta => Scroll;

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, M = 109, F5 = 286,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323,
    }
}
