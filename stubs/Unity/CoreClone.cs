// Stand-in for the Unity API (UnityEngine): Instantiate's copying of objects, hierarchies and serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        static readonly object Skip = new object();
        const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool hasParent, bool worldPositionStays)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }

            var root = CloneTree(source, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c) CopyComponent(c, (Component)pair.Value, map);
            root.m_name = source.m_name + "(Clone)";
            var rt = root.m_transform;
            if (hasParent && parent is object)
            {
                if (worldPositionStays)
                {
                    var st = source.m_transform;
                    Vector3 wp = st.position, ws = st.lossyScale;
                    Quaternion wr = st.rotation;
                    rt.m_localPosition = wp;
                    rt.m_localRotation = wr;
                    rt.m_localScale = ws;
                    rt.SetParent(parent, true);
                }
                else rt.SetParent(parent, false);
            }
            else UpdateActive(root);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.m_name, source.m_transform.GetType());
            copy.m_activeSelf = source.m_activeSelf;
            copy.m_activeInHierarchy = false;
            copy.layer = source.layer;
            map[source] = copy;
            map[source.m_transform] = copy.m_transform;
            foreach (var c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = CreateComponent(c.GetType(), copy);
                Attach(cc);
                map[c] = cc;
            }
            foreach (var child in source.m_transform.m_children)
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.m_transform.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(childCopy.m_transform);
            }
            return copy;
        }

        static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Transform ft && to is Transform tt)
            {
                tt.m_localPosition = ft.m_localPosition;
                tt.m_localRotation = ft.m_localRotation;
                tt.m_localScale = ft.m_localScale;
            }
            if (from is Behaviour fb) ((Behaviour)to).m_enabled = fb.m_enabled;
            CopyFields(from, to, map);
        }

        static bool IsCoreType(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject);

        static bool IsStub(Type t) => t.Assembly == typeof(Object).Assembly;

        // Types of this assembly copy all their fields; the game's types copy what Unity serializes: public, non-readonly, not [NonSerialized].
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && !IsCoreType(t); t = t.BaseType)
            {
                bool stub = IsStub(t);
                foreach (var f in t.GetFields(DeclaredFields))
                {
                    // For the game's types private fields are never copied, so a private field
                    // marked with SerializeField keeps its constructor value in the clone, whereas
                    // Unity copies it.
                    if (!stub && (!f.IsPublic || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsLiteral)) continue;
                    if (stub && f.IsLiteral) continue;
                    var value = CopyValue(f.GetValue(from), map, stub);
                    if (value != Skip) f.SetValue(to, value);
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool stub)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is decimal) return v;
            if (type.IsValueType) return v;
            if (v is Delegate) return stub ? v : Skip;
            // A class object that is reached twice maps to one copy, so shared references stay
            // shared in the clone; Unity's default serialization gives each field its own copy of
            // a plain serializable object.
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[v] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    var e = CopyValue(array.GetValue(i), map, stub);
                    if (e != Skip) copy.SetValue(e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (var item in (IList)v)
                {
                    var e = CopyValue(item, map, stub);
                    copy.Add(e == Skip ? null : e);
                }
                return copy;
            }
            bool serializable = IsStub(type) || (!stub && type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true);
            if (!serializable || type.IsAbstract || type.GetConstructor(DeclaredFields & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) == null)
                return stub && !(type.Namespace?.StartsWith("System") ?? false) ? v : Skip;
            var obj = Activator.CreateInstance(type, true);
            map[v] = obj;
            CopyFields(v, obj, map);
            return obj;
        }
    }
}
