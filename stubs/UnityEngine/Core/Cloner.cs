// Stand-in for Unity's Object.Instantiate: a deep copy of a GameObject tree by reflection, with Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Skip = new object();

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<object, object>(new RefEq());
            var root = Make(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component)
                    CopyFields(kv.Key, kv.Value, map, kv.Key.GetType().Assembly == typeof(Cloner).Assembly, 0);
            root.transform.SetParent(parent, worldPositionStays);
            root.SetActive(src.m_Active);
            return original is GameObject ? (T)(object)root : (T)map[original];
        }

        // Objects and components first (inactive, so no message is sent), fields once every reference can be remapped.
        static GameObject Make(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_Active = false;
            go.layer = src.layer;
            go.transform.m_LocalPosition = src.transform.m_LocalPosition;
            go.transform.m_LocalScale = src.transform.m_LocalScale;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children)
            {
                var g = Make(child.gameObject, map);
                g.m_Active = child.gameObject.m_Active;
                g.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, bool own, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool mine = own || t.Assembly == typeof(Cloner).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || !mine && (f.IsInitOnly || !f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    var v = CopyValue(f.GetValue(src), map, mine, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool own, int depth)
        {
            // A null field stays null here, while Unity's serializer gives a field whose type is a
            // [Serializable] class a new default instance in the clone.
            if (v == null || v is string || v is Object o && !map.ContainsKey(o)) return v;
            if (v is Object) return map[v];
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            // Listeners stand in for the editor-wired (persistent) ones Unity copies; targets inside the copy are remapped.
            if (v is UnityEventBase e)
            {
                var n = (UnityEventBase)Activator.CreateInstance(t, true);
                foreach (var d in e.m_Calls)
                    n.m_Calls.Add(d.Target != null && map.TryGetValue(d.Target, out var nt) ? Delegate.CreateDelegate(d.GetType(), nt, d.Method) : d);
                return n;
            }
            if (depth > 7 || v is Delegate) return own ? v : Skip;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var x = CopyValue(a.GetValue(i), map, own, depth + 1); n.SetValue(x == Skip ? null : x, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) { var y = CopyValue(x, map, own, depth + 1); n.Add(y == Skip ? null : y); }
                return n;
            }
            // Every struct is copied whole, private fields included, while Unity copies a custom
            // struct only when it is [Serializable], and then only its serialized fields.
            if (t.IsValueType) return v;
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"))
            {
                var n = New(t);
                CopyFields(v, n, map, false, depth + 1);
                return n;
            }
            return own ? v : Skip;
        }

        static object New(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);

        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
