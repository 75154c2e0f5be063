// Stand-in for Unity's player loop (EngineHost, the host-only API), Time, Input, Screen, Application, Debug and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;
        public static Action<string> SceneBuilder;

        internal static double now;
        internal static int frames;
        internal static bool inFrame;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        internal static readonly List<Action> endOfFrame = new List<Action>();
        static readonly Dictionary<KeyValuePair<System.Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<System.Type, string>, MethodInfo>();

        public static void Frame()
        {
            inFrame = true;
            frames++;
            now += FrameTime;
            Input.BeginFrame();
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator r && Live(b)) b.StartCoroutine(r);
                }
            foreach (var b in list) if (Live(b) && b.started) Send(b, "Update");
            StepAll(false);
            foreach (var b in list) if (Live(b) && b.started) Send(b, "LateUpdate");
            Layout.RebuildAll();
            StepAll(true);
            for (int i = 0; i < destroyQueue.Count; i++)
                if (destroyQueue[i].Value <= now + 1e-6)
                {
                    var o = destroyQueue[i].Key;
                    destroyQueue.RemoveAt(i--);
                    if (o) o.Kill();
                }
            var later = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (var a in later) a();
            Input.EndFrame();
            inFrame = false;
        }

        public static void Run(float seconds)
        {
            double end = now + seconds;
            while (now + 1e-6 < end) Frame();
        }

        public static void PressKey(KeyCode key) => Input.pending.Add(key);

        // A pointer press and click at the object's centre, as the event system sends them.
        public static bool Click(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (var t = go.transform; t is not null; t = t.m_Parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.blocksRaycasts) return false;
                if (g != null && g.enabled && g.ignoreParentGroups) break;
            }
            var target = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (target == null) return false;
            var sel = target.GetComponent<Selectable>();
            if (sel != null && !sel.IsInteractable()) return false;
            if (go.transform is RectTransform rt) Input.mousePosition = rt.TransformPoint(rt.rect.center);
            Input.pending.Add(KeyCode.Mouse0);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition, pressPosition = Input.mousePosition, clickCount = 1, pointerPress = target };
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != EventSystem.selected) EventSystem.Select(null);
            var down = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            if (down != null) ExecuteEvents.Execute(down, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        // Keystrokes into the focused input field; a final "\n" is Enter (Return held while it is handled).
        public static void Type(string text)
        {
            var go = EventSystem.selected;
            var f = go != null ? go.GetComponents<IEditable>().FirstOrDefault(e => e.Focused) : null;
            if (f == null) { Debug.LogWarning("Type: no focused input field"); return; }
            bool enter = text.EndsWith("\n");
            foreach (var c in enter ? text.Substring(0, text.Length - 1) : text) f.TypeChar(c);
            if (!enter) return;
            bool added = Input.down.Add(KeyCode.Return);
            try { f.Submit(); } finally { if (added) Input.down.Remove(KeyCode.Return); }
        }

        public static GameObject Find(string nameOrPath) => GameObject.Find(nameOrPath);

        public static IEnumerable<string> Dump()
        {
            var lines = new List<string>();
            foreach (var s in SceneData.Ordered)
                foreach (var r in s.roots.ToArray())
                    foreach (var g in r.gameObject.Walk(false))
                    {
                        string text = g.GetComponent<InputField>()?.text ?? g.GetComponent<TMPro.TMP_InputField>()?.text
                            ?? g.GetComponent<Text>()?.text ?? g.GetComponent<TMPro.TMP_Text>()?.text;
                        lines.Add(text == null ? g.transform.Path : g.transform.Path + " : " + text.Replace("\r", "").Replace("\n", "\\n"));
                    }
            return lines;
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        // Engine messages are found by name on the behaviour's class chain, private ones included.
        internal static object Send(MonoBehaviour b, string message)
        {
            var key = new KeyValuePair<System.Type, string>(b.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = key.Key; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        internal static void Activate(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            }
            if (b.enabled && !b.onEnabled) { b.onEnabled = true; Send(b, "OnEnable"); }
        }

        internal static void Deactivate(MonoBehaviour b, bool objectOff)
        {
            if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
            if (objectOff) b.StopAllCoroutines();
        }

        // The part of the tree whose activeInHierarchy flipped gets Awake/OnEnable or OnDisable.
        internal static void TreeActive(GameObject go, bool on)
        {
            foreach (var c in go.comps.ToArray())
                if (c is MonoBehaviour b && !b.destroyed && (!on || go.activeInHierarchy))
                    if (on) Activate(b); else Deactivate(b, true);
            foreach (var t in go.transform.children.ToArray())
                if (t.gameObject.m_Active) TreeActive(t.gameObject, on);
        }

        internal static void Step(Coroutine co)
        {
            co.frame = frames;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                if (y is WaitForSeconds w) co.until = now + w.m_Seconds;
                return;
            }
            co.done = true;
        }

        static void StepAll(bool atEnd)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool endWait = co.wait is WaitForEndOfFrame;
                if (atEnd != endWait || co.frame == frames && !endWait) continue;
                bool ready = co.wait is WaitForSeconds ? now + 1e-6 >= co.until
                    : co.wait is Coroutine c ? c.done
                    : !(co.wait is AsyncOperation a) || a.isDone;
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    // What Type() needs from InputField and TMP_InputField.
    internal interface IEditable
    {
        bool Focused { get; }
        void TypeChar(char c);
        void Submit();
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double until;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = EngineHost.now + time; }
        public override bool keepWaiting => EngineHost.now + 1e-6 < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_Done;
        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete() { m_Done = true; completed?.Invoke(this); }
    }

    public static class Time
    {
        public static float time => (float)EngineHost.now;
        public static float unscaledTime => (float)EngineHost.now;
        public static float realtimeSinceStartup => (float)EngineHost.now;
        public static float deltaTime => EngineHost.frames > 0 ? EngineHost.FrameTime : 0f;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount => EngineHost.frames;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        internal static void BeginFrame() { down.UnionWith(pending); pending.Clear(); }
        internal static void EndFrame() => down.Clear();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetButtonDown(string buttonName) =>
            buttonName == "Cancel" ? GetKeyDown(KeyCode.Escape) : buttonName == "Submit" && (GetKeyDown(KeyCode.Return) || GetKeyDown(KeyCode.KeypadEnter));
        public static bool anyKeyDown => down.Count > 0;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static RuntimePlatform platform =>
            Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        // Nothing is opened here: the request is only logged.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        public static void Quit() => quitting?.Invoke();

        internal static void Log(string text, string trace, LogType type)
        {
            Console.WriteLine(type == LogType.Exception ? text + "\n" + trace : text);
            logMessageReceived?.Invoke(text, trace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) =>
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }
}
