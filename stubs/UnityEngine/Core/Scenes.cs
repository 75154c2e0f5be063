// Stand-in for Unity's UnityEngine.SceneManagement: scenes are built in code by EngineHost.SceneBuilder.
using System;
using System.Collections.Generic;
using System.Linq;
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

        internal static void Load(string name, LoadSceneMode mode)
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
        }

        internal static void Unload(SceneData d)
        {
            foreach (var r in d.roots.ToArray()) r.gameObject.Kill();
            loaded.Remove(d);
            d.isLoaded = false;
            if (active == d) active = loaded.FirstOrDefault();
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
        public bool isLoaded => d != null && d.isLoaded;
        public bool IsValid() => d != null;
    }

    // Loads asked for during a frame happen at its end, as in Unity; outside a frame (host code) at once.
    public static class SceneManager
    {
        public static Scene GetSceneByName(string name) => new Scene(SceneData.loaded.FirstOrDefault(s => s.name == name));

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(() => SceneData.Load(sceneName, mode));
        static void Queue(Action load) { if (EngineHost.inFrame) EngineHost.endOfFrame.Add(load); else load(); }
    }
}
