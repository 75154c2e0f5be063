// Stand-in for Unity's player loop (EngineHost, the host-only API), Time, Input, Screen, Application, Debug and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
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
        static readonly Dictionary<System.Type, MethodInfo[]> messages = new Dictionary<System.Type, MethodInfo[]>();

        public static void Frame()
        {
            inFrame = true;
            frames++;
            // The clock moves by the fixed FrameTime step each frame, however much wall-clock time
            // has passed, unlike Unity, where each frame advances by the measured elapsed time.
            now += FrameTime;
            Input.BeginFrame();
            var list = behaviours.ToArray();
            foreach (var b in list)
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    if (Send(b, Msg.Start) is IEnumerator r && Live(b)) b.StartCoroutine(r);
                }
            foreach (var b in list) if (Has(b, Msg.Update) && Live(b) && b.started) Send(b, Msg.Update);
            StepAll(false);
            foreach (var b in list) if (Has(b, Msg.LateUpdate) && Live(b) && b.started) Send(b, Msg.LateUpdate);
            try { Layout.RebuildAll(); } catch (Exception e) { Debug.LogException(e); }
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
            foreach (var a in later)
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            Input.EndFrame();
            inFrame = false;
        }

        public static void Run(float seconds)
        {
            double end = now + seconds;
            while (now + 1e-6 < end) Frame();
        }

        public static void PressKey(KeyCode key) => Input.pending.Add(key);

        // The player quits: every live behaviour gets OnApplicationQuit.
        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (Live(b)) Send(b, Msg.OnApplicationQuit);
        }

        // A pointer press and click at the object's centre, as the event system sends them. Another button than
        // the left one is seen pressed for a frame first (GetMouseButtonDown), as the click comes on the release.
        public static bool Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
        {
            if (go == null || !go.activeInHierarchy || !Raycasts(go.transform)) return false;
            var target = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (target == null) return false;
            var sel = target.GetComponent<Selectable>();
            if (sel != null && !sel.IsInteractable()) return false;
            if (go.transform is RectTransform rt) Input.mousePosition = rt.TransformPoint(rt.rect.center);
            Input.pending.Add(KeyCode.Mouse0 + (int)button);
            if (button != PointerEventData.InputButton.Left && !inFrame) Frame();
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition, clickCount = clickCount, button = button };
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != EventSystem.selected) EventSystem.Select(null);
            var down = ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            if (down != null) ExecuteEvents.Execute(down, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        // What the event system's raycast finds at the object's centre when that is not the object, inside it or
        // holding it: the topmost raycast target, by its canvas' sorting order, then drawing order (later is on top).
        public static string CoveredBy(GameObject go)
        {
            if (go == null || !(go.transform is RectTransform rt)) return null;
            Vector2 at = rt.TransformPoint(rt.rect.center);
            Graphic top = null;
            foreach (var g in Object.FindObjectsOfType<Graphic>())
                if (g.enabled && g.raycastTarget && g.canvas != null && Raycasts(g.transform)
                    && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, at) && (top == null || Order(g) >= Order(top))) top = g;
            return top == null || top.transform.IsChildOf(go.transform) || go.transform.IsChildOf(top.transform) ? null : top.transform.Path;
        }
        static int Order(Graphic g) => g.canvas.overrideSorting ? g.canvas.sortingOrder : g.canvas.rootCanvas.sortingOrder;
        static bool Raycasts(Transform t)
        {
            for (; t is not null; t = t.m_Parent)
                if (t.gameObject.GetComponent<CanvasGroup>() is CanvasGroup g && g.enabled && !g.blocksRaycasts) return false;
            return true;
        }

        // A left press on the object's centre, moved by `by` screen pixels over a few frames, then released.
        public static bool Drag(GameObject go, Vector2 by)
        {
            var target = go != null && go.activeInHierarchy ? ExecuteEvents.GetEventHandler<IDragHandler>(go) : null;
            if (target == null) return false;
            Vector2 start = go.transform is RectTransform rt ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)Input.mousePosition;
            var data = new PointerEventData(EventSystem.current) { position = start };
            Input.mousePosition = start;
            Input.pending.Add(KeyCode.Mouse0);
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.beginDragHandler);
            for (int i = 1; i <= 4; i++)
            {
                Frame();
                Input.mousePosition = data.position = start + by * (i / 4f);
                ExecuteEvents.Execute(target, data, ExecuteEvents.dragHandler);
            }
            ExecuteEvents.Execute(target, data, ExecuteEvents.endDragHandler);
            return true;
        }

        // Keystrokes into the focused input field; a final "\n" is Enter (Return held while it is handled).
        public static void Type(string text)
        {
            var go = EventSystem.selected;
            var f = go != null ? go.GetComponents<IEditable>().FirstOrDefault(e => e.Focused) : null;
            if (f == null) { Debug.LogWarning("Type: no focused input field"); return; }
            bool enter = text.EndsWith("\n"), added = false;
            try
            {
                foreach (var c in enter ? text.Substring(0, text.Length - 1) : text) f.TypeChar(c);
                if (enter) { added = Input.down.Add(KeyCode.Return); f.Submit(); }
            }
            catch (Exception e) { Debug.LogException(e); }
            finally { if (added) Input.down.Remove(KeyCode.Return); }
        }

        public static GameObject Find(string nameOrPath) => GameObject.Find(nameOrPath);

        public static IEnumerable<string> Dump()
        {
            var lines = new List<string>();
            foreach (var s in SceneData.Ordered)
                foreach (var r in s.roots.ToArray())
                    foreach (var g in r.gameObject.Walk(false))
                    {
                        string text = g.GetComponent<InputField>()?.text ?? g.GetComponent<Text>()?.text ?? g.GetComponent<TMPro.TMP_Text>()?.text;
                        // An image shows its sprite's name, so a dump tells icons apart.
                        string sprite = text == null && g.GetComponent<Image>() is Image img && img.enabled && img.sprite != null ? " [" + img.sprite.name + "]" : "";
                        lines.Add(text == null ? g.transform.Path + sprite : g.transform.Path + " : " + text.Replace("\r", "").Replace("\n", "\\n"));
                    }
            return lines;
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        // Engine messages are found by name on the behaviour's class chain, private ones included.
        static MethodInfo[] Messages(MonoBehaviour b)
        {
            if (b.msgs != null) return b.msgs;
            var type = b.GetType();
            if (!messages.TryGetValue(type, out var ms))
            {
                ms = new MethodInfo[8];
                for (int i = 0; i < ms.Length; i++)
                    for (var t = type; ms[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        ms[i] = t.GetMethod(((Msg)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                messages[type] = ms;
            }
            return b.msgs = ms;
        }
        static bool Has(MonoBehaviour b, Msg m) => Messages(b)[(int)m] != null;

        internal static object Send(MonoBehaviour b, Msg message)
        {
            var m = Messages(b)[(int)message];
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
                Send(b, Msg.Awake);
                if (b.destroyed || !b.gameObject.activeInHierarchy) return;
            }
            if (b.enabled && !b.onEnabled) { b.onEnabled = true; Send(b, Msg.OnEnable); }
        }

        internal static void Deactivate(MonoBehaviour b, bool objectOff)
        {
            if (b.onEnabled) { b.onEnabled = false; Send(b, Msg.OnDisable); }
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

    internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

    // What Type() needs from InputField.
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
        /// <summary>
        /// The deadline is set on the simulated clock, so this wait ends only as frames advance
        /// that clock, unlike Unity, which measures real elapsed time.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = EngineHost.now + time; }
        public override bool keepWaiting => EngineHost.now + 1e-6 < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_Done;
        public bool isDone => m_Done;
        internal void Complete() => m_Done = true;
    }

    public static class Time
    {
        /// <summary>
        /// Scaled and unscaled time read the same simulated clock, and no time scale applies to
        /// either. deltaTime is 0 before the first frame and the fixed step after it.
        /// </summary>
        public static float time => (float)EngineHost.now;
        public static float unscaledTime => (float)EngineHost.now;
        public static float deltaTime => EngineHost.frames > 0 ? EngineHost.FrameTime : 0f;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount => EngineHost.frames;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always reported as 1920 by 1080, unlike Unity, which gives the current
        /// window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        /// <summary>
        /// The pointer starts at the screen's centre, (960, 540), and moves only when EngineHost
        /// sets it, while Unity tracks the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; internal set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

        internal static void BeginFrame() { down.UnionWith(pending); pending.Clear(); }
        internal static void EndFrame() => down.Clear();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// A key counts as held only in the frame it was pressed, the same as GetKeyDown, while
        /// Unity's GetKey stays true for every frame the key is held down.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Only "Cancel" (Escape) and "Submit" (Return or keypad Enter) are known here, and any
        /// other name gives false, while Unity throws for a button that is not set up in its input
        /// manager.
        /// </summary>
        public static bool GetButtonDown(string buttonName) =>
            buttonName == "Cancel" ? GetKeyDown(KeyCode.Escape) : buttonName == "Submit" && (GetKeyDown(KeyCode.Return) || GetKeyDown(KeyCode.KeypadEnter));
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

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        /// <summary>
        /// Any Unix-like system reports LinuxPlayer and every other system reports WindowsPlayer,
        /// while Unity reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform =>
            Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        // Nothing is opened here: the request is only logged.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        // Ends the run as the player's "quit" does.
        public static void Quit() { EngineHost.Quit(); Environment.Exit(0); }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message?.ToString() ?? "Null");
        /// <summary>
        /// Warnings, errors and exceptions are printed the same way as plain messages, so nothing
        /// in the output shows their level, unlike Unity, which marks each entry by its log type.
        /// </summary>
        public static void LogWarning(object message) => Log(message);
        public static void LogError(object message) => Log(message);
        public static void LogException(Exception exception) => Log(exception);
    }
}
