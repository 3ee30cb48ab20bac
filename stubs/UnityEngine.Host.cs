// Host-side control of the Unity engine stand-in: the scene's objects, the frame loop, destruction and input.
// Tests and the example drive the engine through EngineHost; nothing in the real engine has this class.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> s_messages = new Dictionary<(System.Type, string), MethodInfo>();

        /// <summary>Runs one frame: Start for each new behaviour, then Update and LateUpdate of each running
        /// behaviour, then the objects destroyed during it are removed; Time advances by seconds.</summary>
        public static void Frame(float seconds = 0.02f)
        {
            Time.deltaTime = seconds * Time.timeScale;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            // A frame sends only Start, Update and LateUpdate, unlike Unity's loop, which also
            // runs FixedUpdate, coroutines and rendering.
            foreach (MonoBehaviour b in Running())
                if (!b.m_started && Runs(b)) { b.m_started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Running()) if (b.m_started && Runs(b)) Send(b, "Update");
            foreach (MonoBehaviour b in Running()) if (b.m_started && Runs(b)) Send(b, "LateUpdate");

            FlushDestroyed();
            Input.Down.Clear();
            Input.Scroll = Vector2.zero;
        }

        /// <summary>Forgets every object (a fresh scene) and resets time and input; the frame count runs on, as the engine's does.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) go.m_destroyed = true;
            foreach (GameObject go in Objects) foreach (Component c in go.m_components) c.m_destroyed = true;
            Objects.Clear();
            PendingDestroy.Clear();
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.deltaTime = 0.02f;
            Time.timeScale = 1f;
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Scroll = Vector2.zero;
            Input.mousePosition = Vector3.zero;
            RenderTexture.active = null;
        }

        /// <summary>A tap: GetKeyDown and GetKey are true until the end of the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.Down.Add(key);
        public static void HoldKey(KeyCode key, bool held)
        {
            if (held && Input.Held.Add(key)) Input.Down.Add(key);
            else if (!held) Input.Held.Remove(key);
        }
        public static void SetMouse(Vector3 position) => Input.mousePosition = position;
        public static void Scroll(float amount) => Input.Scroll = new Vector2(0f, amount);

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in Objects.ToArray())
                foreach (Component c in go.m_components) if (c is MonoBehaviour b) list.Add(b);
            return list;
        }
        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Calls a behaviour's message method (Awake, Start, Update, ...) by name, if it has one.</summary>
        internal static void Send(Component c, string message)
        {
            System.Type type = c.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (System.Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (c is not MonoBehaviour b) return;
            // Awake is sent as soon as the component is added, even on an inactive object, unlike
            // Unity, which holds it back until the object first becomes active.
            Send(b, "Awake");
            if (!b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            // Every enabled behaviour below the object gets the message, including those whose own
            // object is inactive, unlike Unity, which sends it only where activeInHierarchy
            // actually changed.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b.enabled) Send(b, active ? "OnEnable" : "OnDisable");
        }

        private static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.m_destroyed = true;
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            }
            return found;
        }
    }
}
