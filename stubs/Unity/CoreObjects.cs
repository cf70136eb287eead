// Stand-in for the Unity API (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_nextId;
        internal readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        internal string m_name = "";

        public string name
        {
            get => this is Component c && c.gameObject is GameObject go ? go.m_name : m_name;
            set { if (this is Component c && c.gameObject is GameObject go) go.m_name = value ?? ""; else m_name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null && b is null) return true;
            if (b is null) return a.m_destroyed;
            if (a is null) return b.m_destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;

        public override int GetHashCode() => m_id;

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            Engine.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.m_transform.m_parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Engine.Clone(original, parent, true, worldPositionStays);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var found = Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, true);
            return found.Count > 0 ? found[0] : null;
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_activeInHierarchy = true;
        internal bool m_dontDestroy;


        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            if (components != null)
                foreach (var t in components) if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            Engine.Register(this);
            m_transform = (Transform)Engine.CreateComponent(transformType, this);
            Engine.Attach(m_transform);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        /// <summary>
        /// Any integer is stored as the layer in this stub, unlike Unity, which accepts only layers
        /// 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeInHierarchy => m_activeInHierarchy;

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            Engine.UpdateActive(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }


        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }


        public T GetComponentInChildren<T>(bool includeInactive) => FindInChildren<T>(m_transform, includeInactive);

        static T FindInChildren<T>(Transform t, bool includeInactive)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.m_activeInHierarchy) return default;
            foreach (var c in go.m_components) if (c is T found && !c.m_destroyed) return found;
            foreach (var child in t.m_children)
            {
                var found = FindInChildren<T>(child, includeInactive);
                if (found != null) return found;
            }
            return default;
        }


        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(m_transform, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> list)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.m_activeInHierarchy) return;
            foreach (var c in go.m_components) if (c is T found && !c.m_destroyed) list.Add(found);
            foreach (var child in t.m_children) CollectInChildren(child, includeInactive, list);
        }


        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.m_activeInHierarchy) continue;
                foreach (var c in go.m_components) if (c is T found && !c.m_destroyed) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            // Only an exact name match is found here, unlike Unity's GameObject.Find, which also
            // accepts a path whose parts are separated by '/' to walk down the hierarchy.
            foreach (var go in Engine.s_gameObjects)
                if (!go.m_destroyed && go.m_activeInHierarchy && go.m_name == name) return go;
            return null;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_constructing;
        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = s_constructing;
            s_constructing = null;
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.m_activeInHierarchy) return;
                if (this is MonoBehaviour mb)
                {
                    if (value) Engine.Enable(mb); else Engine.Disable(mb);
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.m_activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal Engine.Messages m_messages;
        internal bool m_awoken, m_onEnabled, m_started, m_startQueued;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.m_activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Engine.s_coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_owner == this) routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }
    }
}
