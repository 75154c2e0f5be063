// Stand-in for Unity's UnityEngine.SceneManagement: scenes are built in code by EngineHost.SceneBuilder.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        internal static readonly List<SceneData> loaded = new List<SceneData>();
        internal static readonly SceneData ddol = new SceneData("DontDestroyOnLoad") { isLoaded = true };
        internal static SceneData active, building;
        internal readonly string name;
        internal readonly List<Transform> roots = new List<Transform>();
        internal bool isLoaded;
        SceneData(string name) { this.name = name; }

        // Loaded scenes in load order, then DontDestroyOnLoad.
        internal static IEnumerable<SceneData> Ordered => loaded.Concat(new[] { ddol }).ToArray();
        // Where new objects go: the scene being built, else the active one (a first empty scene before any load).
        internal static SceneData Target => building ?? active ?? (active = New(""));
        static SceneData New(string name) { var d = new SceneData(name) { isLoaded = true }; loaded.Add(d); return d; }

        internal static void Load(string name, LoadSceneMode mode, AsyncOperation op)
        {
            if (mode == LoadSceneMode.Single) foreach (var s in loaded.ToArray()) Unload(s);
            var d = New(name);
            d.isLoaded = false;
            if (mode == LoadSceneMode.Single || active == null) active = d;
            building = d;
            try { EngineHost.SceneBuilder?.Invoke(name); }
            catch (Exception e) { Debug.LogException(e); }
            finally { building = null; }
            d.isLoaded = true;
            op?.Complete();
            SceneManager.Loaded(new Scene(d), mode);
        }

        internal static void Unload(SceneData d)
        {
            foreach (var r in d.roots.ToArray()) r.gameObject.Kill();
            loaded.Remove(d);
            d.isLoaded = false;
            if (active == d) active = loaded.FirstOrDefault();
            SceneManager.Unloaded(new Scene(d));
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly SceneData d;
        internal Scene(SceneData d) { this.d = d; }
        public string name => d?.name;
        public bool isLoaded => d != null && d.isLoaded;
        public bool IsValid() => d != null;
        public int rootCount => d?.roots.Count ?? 0;
        public GameObject[] GetRootGameObjects() => d?.roots.Select(t => t.gameObject).ToArray() ?? new GameObject[0];
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.d == rhs.d;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.d != rhs.d;
        public override bool Equals(object other) => other is Scene s && s.d == d;
        public override int GetHashCode() => d?.GetHashCode() ?? 0;
    }

    // Loads asked for during a frame happen at its end, as in Unity; outside a frame (host code) at once.
    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        internal static void Loaded(Scene s, LoadSceneMode m) => sceneLoaded?.Invoke(s, m);
        internal static void Unloaded(Scene s) => sceneUnloaded?.Invoke(s);

        public static int sceneCount => SceneData.loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(SceneData.loaded[index]);
        public static Scene GetActiveScene() => new Scene(SceneData.active);
        public static Scene GetSceneByName(string name) => new Scene(SceneData.loaded.FirstOrDefault(s => s.name == name));

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(() => SceneData.Load(sceneName, mode, null));
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Queue(() => SceneData.Load(sceneName, mode, op));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            Queue(() => { var d = SceneData.loaded.FirstOrDefault(s => s.name == sceneName); if (d != null) SceneData.Unload(d); op.Complete(); });
            return op;
        }
        static void Queue(Action load) { if (EngineHost.inFrame) EngineHost.endOfFrame.Add(load); else load(); }
    }
}
