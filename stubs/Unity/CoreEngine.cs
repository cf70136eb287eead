// Stand-in for the Unity API (UnityEngine): the host's frame loop (Engine), the registry of live objects and the message calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Not a Unity type: the host's handle on the stand-in engine.</summary>
    public static partial class Engine
    {
        /// <summary>Raised at the start of every RunFrame, before Time advances.</summary>
        public static event Action FrameStarting;
        /// <summary>Raised by Reset after every object is destroyed, so other areas clear their static state.</summary>
        public static event Action Resetting;
        /// <summary>Every Debug.Log* line, as printed to the console.</summary>
        public static event Action<string> Logged;
        /// <summary>Set by Application.Quit; cleared by Reset.</summary>
        public static bool QuitRequested { get; private set; }

        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly Dictionary<Type, List<Component>> s_byType = new Dictionary<Type, List<Component>>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_behaviourSnapshot = Array.Empty<MonoBehaviour>();
        static bool s_behavioursChanged, s_registryDirty;
        static readonly List<MonoBehaviour> s_startQueue = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static List<MonoBehaviour> s_deferred;
        static bool s_quitSent;

        /// <summary>
        /// A frame here has no FixedUpdate step, physics, rendering or OnGUI pass. It runs only
        /// Update, then coroutines, then LateUpdate, then queued destruction.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            SceneManagement.SceneManager.RunPending();
            FrameStarting?.Invoke();
            Time.Advance(deltaTime);
            FlushStarts();
            foreach (var b in Snapshot())
                if (b.m_started && b.m_messages.Update != null && b.isActiveAndEnabled) Call(b, b.m_messages.Update);
            ResumeCoroutines();
            foreach (var b in Snapshot())
                if (b.m_started && b.m_messages.LateUpdate != null && b.isActiveAndEnabled) Call(b, b.m_messages.LateUpdate);
            FlushDestroyed();
            // After Quit, frames keep running until the host stops calling RunFrame, and isPlaying
            // stays true. OnApplicationQuit is not followed by the OnDisable and OnDestroy that
            // Unity sends when its player shuts down.
            if (QuitRequested && !s_quitSent)
            {
                s_quitSent = true;
                foreach (var b in Snapshot())
                    if (b.m_messages.OnApplicationQuit != null && !b.m_destroyed && b.m_gameObject.m_activeInHierarchy)
                        Call(b, b.m_messages.OnApplicationQuit);
            }
        }

        public static void Reset()
        {
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent is null) DestroyNow(go);
            foreach (var go in s_gameObjects.ToArray()) if (!go.m_destroyed) DestroyNow(go);
            s_gameObjects.Clear();
            s_byType.Clear();
            s_behaviours.Clear();
            s_behaviourSnapshot = Array.Empty<MonoBehaviour>();
            s_startQueue.Clear();
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            s_deferred = null;
            s_registryDirty = false;
            s_quitSent = false;
            QuitRequested = false;
            Time.Reset();
            SceneManagement.SceneManager.ResetState();
            Resetting?.Invoke();
        }

        internal static void RequestQuit() => QuitRequested = true;

        internal static void Log(string line)
        {
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        // ---- registry ----

        internal static void Register(GameObject go) => s_gameObjects.Add(go);

        internal static Component CreateComponent(Type type, GameObject go)
        {
            var previous = Component.s_constructing;
            Component.s_constructing = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = go;
                return c;
            }
            finally { Component.s_constructing = previous; }
        }

        // Puts a created component on its object and into the registry, without any message.
        internal static void Attach(Component c)
        {
            var go = c.m_gameObject;
            if (c is Transform && go.m_components.Count > 0 && go.m_components[0] is Transform) go.m_components[0] = c;
            else if (c is Transform) go.m_components.Insert(0, c);
            else go.m_components.Add(c);
            var type = c.GetType();
            if (!s_byType.TryGetValue(type, out var list)) { list = new List<Component>(); s_byType.Add(type, list); s_matching.Clear(); }
            list.Add(c);
            if (c is MonoBehaviour mb)
            {
                mb.m_messages = Messages.Of(type);
                int at = s_behaviours.Count;
                while (at > 0 && s_behaviours[at - 1].m_messages.Order > mb.m_messages.Order) at--;
                s_behaviours.Insert(at, mb);
                s_behavioursChanged = true;
            }
        }

        // Destroyed entries stay in the registry lists until Compact.
        static void Detach(Component c)
        {
            c.m_gameObject.m_components.Remove(c);
            s_registryDirty = true;
        }

        static void Compact()
        {
            if (!s_registryDirty) return;
            s_registryDirty = false;
            s_gameObjects.RemoveAll(go => go.m_destroyed);
            foreach (var list in s_byType.Values) list.RemoveAll(c => c.m_destroyed);
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_behavioursChanged = true;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(go.m_transform)) ReplaceTransform(go, type);
                return go.m_transform;
            }
            foreach (RequireComponentAttribute require in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && go.GetComponent(needed) == null) AddComponent(go, needed);
            var c = CreateComponent(type, go);
            Attach(c);
            if (c is MonoBehaviour mb && go.m_activeInHierarchy) Activate(mb);
            return c;
        }

        static void ReplaceTransform(GameObject go, Type type)
        {
            var old = go.m_transform;
            var t = (Transform)CreateComponent(type, go);
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent is object) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            foreach (var child in old.m_children) { child.m_parent = t; t.m_children.Add(child); }
            old.m_children.Clear();
            go.m_transform = t;
            old.m_destroyed = true;
            s_registryDirty = true;
            Attach(t);
        }

        static readonly Dictionary<Type, List<Type>> s_matching = new Dictionary<Type, List<Type>>();

        /// <summary>Live components of type T (or GameObjects), in creation order of each concrete type.</summary>
        internal static List<T> FindAll<T>(bool includeInactive, bool firstOnly = false) where T : class
        {
            var found = new List<T>();
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
            {
                foreach (var go in s_gameObjects)
                    if (!go.m_destroyed && (includeInactive || go.m_activeInHierarchy)) { found.Add(go as T); if (firstOnly) return found; }
                if (typeof(T) == typeof(GameObject)) return found;
            }
            if (!s_matching.TryGetValue(typeof(T), out var types))
            {
                types = new List<Type>();
                foreach (var type in s_byType.Keys) if (typeof(T).IsAssignableFrom(type)) types.Add(type);
                s_matching.Add(typeof(T), types);
            }
            foreach (var type in types)
                foreach (var c in s_byType[type])
                    if (!c.m_destroyed && (includeInactive || c.m_gameObject.m_activeInHierarchy))
                    {
                        found.Add(c as T);
                        if (firstOnly) return found;
                    }
            return found;
        }

        // ---- activation and messages ----

        internal static void UpdateActive(GameObject go)
        {
            if (go.m_destroyed) return;
            var p = go.m_transform.m_parent;
            bool active = go.m_activeSelf && (p is null || p.gameObject.m_activeInHierarchy);
            if (active == go.m_activeInHierarchy) return;
            go.m_activeInHierarchy = active;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                if (active) Activate(mb);
                else
                {
                    Disable(mb);
                    foreach (var co in mb.m_coroutines.ToArray()) co.Stop();
                }
                if (go.m_activeInHierarchy != active || go.m_destroyed) return;
            }
            foreach (var child in go.m_transform.m_children.ToArray()) UpdateActive(child.gameObject);
        }

        // Awake if not yet, then OnEnable if enabled: for a behaviour whose object is (now) active.
        static void Activate(MonoBehaviour mb)
        {
            if (s_deferred != null) { s_deferred.Add(mb); return; }
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                if (mb.m_messages.Awake != null) Call(mb, mb.m_messages.Awake);
                if (mb.m_destroyed || !mb.m_gameObject.m_activeInHierarchy) return;
            }
            if (mb.m_enabled) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.m_onEnabled || !mb.m_awoken) return;
            mb.m_onEnabled = true;
            if (!mb.m_started && !mb.m_startQueued)
            {
                mb.m_startQueued = true;
                s_startQueue.Add(mb);
            }
            if (mb.m_messages.OnEnable != null) Call(mb, mb.m_messages.OnEnable);
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_onEnabled) return;
            mb.m_onEnabled = false;
            if (mb.m_messages.OnDisable != null) Call(mb, mb.m_messages.OnDisable);
        }

        // Runs the builder with Awake and OnEnable held back, then calls them in execution order, as a scene load does.
        internal static void BuildScene(Action builder)
        {
            var deferred = new List<MonoBehaviour>();
            var outer = s_deferred;
            s_deferred = deferred;
            try { builder(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_deferred = outer; }
            var ordered = new List<MonoBehaviour>(deferred);
            for (int i = 1; i < ordered.Count; i++)
            {
                var b = ordered[i];
                int j = i;
                while (j > 0 && ordered[j - 1].m_messages.Order > b.m_messages.Order) { ordered[j] = ordered[j - 1]; j--; }
                ordered[j] = b;
            }
            foreach (var b in ordered)
                if (!b.m_destroyed && b.m_gameObject.m_activeInHierarchy) Activate(b);
        }

        static void FlushStarts()
        {
            while (s_startQueue.Count > 0)
            {
                var queue = s_startQueue.ToArray();
                s_startQueue.Clear();
                Array.Sort(queue, (a, b) => a.m_messages.Order != b.m_messages.Order
                    ? a.m_messages.Order.CompareTo(b.m_messages.Order) : a.m_id.CompareTo(b.m_id));
                foreach (var b in queue)
                {
                    b.m_startQueued = false;
                    if (b.m_destroyed || b.m_started || !b.isActiveAndEnabled) continue;
                    b.m_started = true;
                    var start = b.m_messages.Start;
                    if (start == null) continue;
                    var result = Call(b, start);
                    if (result is System.Collections.IEnumerator routine && !b.m_destroyed && b.m_gameObject.m_activeInHierarchy)
                        b.StartCoroutine(routine);
                }
            }
        }

        static MonoBehaviour[] Snapshot()
        {
            if (s_behavioursChanged)
            {
                s_behaviourSnapshot = s_behaviours.ToArray();
                s_behavioursChanged = false;
            }
            return s_behaviourSnapshot;
        }

        internal static object Call(MonoBehaviour b, MethodInfo method)
        {
            try { return method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        internal sealed class Messages
        {
            /// <summary>
            /// No FixedUpdate, OnGUI, OnApplicationPause or OnApplicationFocus is looked up, so
            /// behaviours never receive these messages, unlike in Unity.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

            public static Messages Of(Type type)
            {
                if (s_cache.TryGetValue(type, out var m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"), OnApplicationQuit = Find(type, "OnApplicationQuit"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0,
                };
                s_cache.Add(type, m);
                return m;
            }

            static MethodInfo Find(Type type, string name)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                    if (method != null) return method;
                }
                return null;
            }
        }

        // ---- coroutines ----

        static void ResumeCoroutines()
        {
            foreach (var co in s_coroutines.ToArray())
                if (!co.m_done && co.Ready()) co.Step();
            s_coroutines.RemoveAll(co => co.m_done);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj) => s_destroyQueue.Add(obj);

        static void FlushDestroyed()
        {
            if (s_destroyQueue.Count == 0) return;
            while (s_destroyQueue.Count > 0)
            {
                var due = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (var obj in due) DestroyNow(obj);
            }
            Compact();
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            // An Object that is neither a GameObject nor a Component is only marked destroyed and
            // receives no message, whereas Unity sends a ScriptableObject OnDisable and OnDestroy.
            if (obj is GameObject go) DestroyGameObject(go, true);
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.m_destroyed = true;
        }

        static void DestroyGameObject(GameObject go, bool detach)
        {
            if (go.m_destroyed) return;
            if (go.m_activeInHierarchy) DisableAll(go);
            CallOnDestroy(go);
            foreach (var child in go.m_transform.m_children.ToArray()) DestroyGameObject(child.gameObject, false);
            var t = go.m_transform;
            if (detach && t.m_parent is object) t.m_parent.m_children.Remove(t);
            foreach (var c in go.m_components.ToArray()) { RemoveCoroutines(c); Detach(c); c.m_destroyed = true; }
            go.m_destroyed = true;
            go.m_activeInHierarchy = false;
            s_registryDirty = true;
        }

        static void DisableAll(GameObject go)
        {
            go.m_activeInHierarchy = false;
            foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb && !mb.m_destroyed) Disable(mb);
            foreach (var child in go.m_transform.m_children.ToArray())
                if (child.gameObject.m_activeInHierarchy) DisableAll(child.gameObject);
        }

        static void CallOnDestroy(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed && mb.m_messages.OnDestroy != null)
                    Call(mb, mb.m_messages.OnDestroy);
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                if (mb.m_awoken && mb.m_messages.OnDestroy != null) Call(mb, mb.m_messages.OnDestroy);
            }
            RemoveCoroutines(c);
            Detach(c);
            c.m_destroyed = true;
        }

        static void RemoveCoroutines(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            foreach (var co in mb.m_coroutines.ToArray()) co.Stop();
        }

        // Destroys every root object not kept across scenes (for a scene load).
        internal static void DestroySceneObjects()
        {
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent is null && !go.m_dontDestroy) DestroyGameObject(go, true);
            Compact();
        }
    }
}
