// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour (plain: nothing is drawn).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        // Assets and GameObjects alive (components are reached through their GameObject).
        internal static readonly HashSet<Object> live = new HashSet<Object>();
        static int nextId;
        /// <summary>
        /// Ids here start at 1 and count up across every object and copy, whereas Unity gives
        /// objects created at run time negative ids.
        /// </summary>
        [NonSerialized] int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string m_Name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { if (!(this is Component)) live.Add(this); }

        public string name
        {
            get => this is Component c ? c.gameObject.m_Name : m_Name;
            set { if (this is Component c) c.gameObject.m_Name = value; else m_Name = value; }
        }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroyed objects compare equal to null while C# references remain.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            if (!Dead(obj)) EngineHost.destroyQueue.Add(new KeyValuePair<Object, double>(obj, EngineHost.now + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            if (!Dead(obj)) obj.Kill();
        }
        internal virtual void Kill() { destroyed = true; live.Remove(this); }
        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId; live.Add(o);
            return o;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // An object below a root moves its whole root to the kept scene in this stub, whereas
            // Unity only logs a warning for an object that is not a root and leaves it in its
            // scene.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.MoveTo(SceneData.ddol);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Clone(original, parent, worldPositionStays);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            SceneData.Ordered.SelectMany(s => s.roots.ToArray()).SelectMany(r => r.gameObject.Walk(false))
                .SelectMany(g => g.comps.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, whereas Unity also sends Awake and OnEnable to the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal SceneData m_Scene;   // meaningful on roots only
        [NonSerialized] internal bool m_Active = true;
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            m_Scene = SceneData.Target;
            m_Scene.roots.Add(transform);
            foreach (var t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform) && GetComponent(t) == null) AddComponent(t);
        }

        public Transform transform => comps[0] as Transform;
        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject.m_Scene);
        public bool activeSelf => m_Active;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = (Transform)comps[0]; t is not null; t = t.m_Parent) if (!t.go.m_Active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy) EngineHost.TreeActive(this, !was);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) EngineHost.behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 == typeof(RectTransform)) ToRect();
                else if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineHost.Activate(mb);
            return c;
        }

        // UI components turn the plain Transform into a RectTransform, as Unity does.
        void ToRect()
        {
            var old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform { go = this, children = old.children, m_Parent = old.m_Parent, m_LocalScale = old.m_LocalScale };
            comps[0] = rt;
            var sib = old.Siblings;
            sib[sib.IndexOf(old)] = rt;
            foreach (var c in rt.children) c.m_Parent = rt;
            rt.localPosition = old.m_LocalPosition;
            old.destroyed = true;
        }

        internal void MoveTo(SceneData s)
        {
            m_Scene.roots.Remove(transform);
            m_Scene = s;
            s.roots.Add(transform);
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var g in Walk(includeInactive)) foreach (var c in g.comps) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.m_Parent)
                if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.comps) if (c is T r) return r;
            return default;
        }

        // This object and its descendants, depth first; inactive subtrees skipped unless asked for.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            var list = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list;
        }
        void Collect(List<GameObject> list, bool includeInactive)
        {
            list.Add(this);
            foreach (var c in transform.children)
                if (includeInactive || c.go.m_Active) c.go.Collect(list, includeInactive);
        }

        public static GameObject Find(string name)
        {
            bool path = name.Contains('/'), rooted = name.StartsWith("/");
            foreach (var s in SceneData.Ordered)
                foreach (var r in s.roots.ToArray())
                    foreach (var g in r.gameObject.Walk(false))
                    {
                        if (!path) { if (g.name == name) return g; continue; }
                        string p = g.transform.Path;
                        if (rooted ? "/" + p == name : p == name || p.EndsWith("/" + name)) return g;
                    }
            return null;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) EngineHost.TreeActive(this, false);
            transform.Siblings.Remove(transform);
            foreach (var g in Walk(true).ToList())
            {
                foreach (var c in g.comps.ToArray()) if (c is Transform) c.destroyed = true; else c.Kill();
                g.destroyed = true;
                live.Remove(g);
                if (EventSystems.EventSystem.selected == g) EventSystems.EventSystem.selected = null;
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal override void Kill()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb)
            {
                if (mb.onEnabled) { mb.onEnabled = false; EngineHost.Send(mb, Msg.OnDisable); }
                if (mb.awoken) EngineHost.Send(mb, Msg.OnDestroy);
                mb.StopAllCoroutines();
                EngineHost.behaviours.Remove(mb);
            }
            destroyed = true;
            go.comps.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy)
                    if (value) EngineHost.Activate(mb); else EngineHost.Deactivate(mb, false);
            }
        }
        public bool isActiveAndEnabled => m_Enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, onEnabled, started;
        [NonSerialized] internal System.Reflection.MethodInfo[] msgs;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            EngineHost.coroutines.Add(co);
            EngineHost.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines()
        {
            foreach (var c in EngineHost.coroutines) if (c.owner == (object)this) c.done = true;
        }
    }
}
