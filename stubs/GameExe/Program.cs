// Stand-in for MINDNIGHT.exe, the game's executable: boots the engine and the game, starts BepInEx as Doorstop
// would, opens the main menu, then plays the player commands read from standard input until its end.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mindnight;
using UnityEngine;

internal static class Program
{
    private static string managed;

    private static int Main()
    {
        string exe = Assembly.GetEntryAssembly().Location;
        managed = Path.Combine(Path.GetDirectoryName(exe), "MINDNIGHT_Data", "Managed");
        AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        return Player.Run(exe);
    }

    // The engine and game assemblies live in MINDNIGHT_Data/Managed, as in a Unity build.
    private static Assembly Resolve(object sender, ResolveEventArgs e)
    {
        string name = new AssemblyName(e.Name).Name;
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        if (loaded != null) return loaded;
        string path = Path.Combine(managed, name + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }
}

internal static class Player
{
    private static int printed;

    internal static int Run(string exe)
    {
        string root = Path.GetDirectoryName(exe);
        GameHost.Boot();
        if (DoorstopEnabled(root)) StartBepInEx(root, exe);
        GameHost.ShowMainMenu();
        EngineHost.Run(0.5f);
        PrintSent();
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line == "quit") { EngineHost.Quit(); return 0; }
            try { Command(line); }
            catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            PrintSent();
        }
        EngineHost.Run(2f);
        PrintSent();
        EngineHost.Quit();
        return 0;
    }

    private static void Command(string line)
    {
        int space = line.IndexOf(' ');
        string cmd = space < 0 ? line : line.Substring(0, space);
        string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
        switch (cmd)
        {
            case "wait": EngineHost.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "click":
                var go = Pointer.Reach(arg);
                if (go != null && !EngineHost.Click(go)) Console.WriteLine("nothing to click on " + arg);
                break;
            case "hover": Pointer.Hover(Pointer.Reach(arg)); break;
            case "rclick":
            case "dclick": Pointer.Click(Pointer.Reach(arg), arg, cmd == "dclick"); break;
            case "drag": Pointer.Drag(arg); break;
            case "inspect": Pointer.Inspect(EngineHost.Find(arg), arg); break;
            case "key": foreach (var k in arg.Split('+')) EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), k, true)); break;   // "A+B": together
            case "type": EngineHost.Type(arg.Replace("\\n", "\n")); break;
            case "chat": GameHost.Chat(arg); break;
            case "recv": GameHost.Receive(arg); break;
            case "dump": foreach (string l in EngineHost.Dump()) Console.WriteLine(l); break;
            default: Console.WriteLine("unknown command " + cmd); break;
        }
    }

    // What the client sent to the (stand-in) server, so a player sees it.
    private static void PrintSent()
    {
        var sent = NetworkManager.Instance.Sent;
        while (printed < sent.Count) Console.WriteLine("sent " + JsonUtility.ToJson(sent[printed++]));
    }

    private static bool DoorstopEnabled(string root)
    {
        string ini = Path.Combine(root, "doorstop_config.ini");
        return File.Exists(ini) && File.Exists(Path.Combine(root, "BepInEx", "core", "BepInEx.dll"))
            && File.ReadAllLines(ini).Any(l => l.Replace(" ", "").Equals("enabled=true", StringComparison.OrdinalIgnoreCase));
    }

    private static void StartBepInEx(string root, string exe)
    {
        var chainloader = Assembly.LoadFrom(Path.Combine(root, "BepInEx", "core", "BepInEx.dll")).GetType("BepInEx.Bootstrap.Chainloader", true);
        chainloader.GetMethod("Initialize").Invoke(null, new object[] { exe });
        chainloader.GetMethod("Start").Invoke(null, null);
    }
}

// The mouse moves onto an object: the last hovered ones get pointer exit, this one and its parents enter.
// Apart from Player, whose fields load before the engine assemblies resolve.
internal static class Pointer
{
    private static GameObject hovered;

    // The named object, when the pointer at its centre reaches it; else what stops it is printed.
    internal static GameObject Reach(string name)
    {
        var go = EngineHost.Find(name);
        if (go == null) { Console.WriteLine("no active object " + name); return null; }
        string cover = EngineHost.CoveredBy(go);
        if (cover != null) { Console.WriteLine(name + " is covered by " + cover); return null; }
        return go;
    }

    internal static void Hover(GameObject go)
    {
        if (go == null) return;
        var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
        for (var t = hovered != null ? hovered.transform : null; t != null; t = t.parent)
            UnityEngine.EventSystems.ExecuteEvents.Execute(t.gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerExitHandler);
        for (var t = (hovered = go).transform; t != null; t = t.parent)
            UnityEngine.EventSystems.ExecuteEvents.Execute(t.gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerEnterHandler);
    }

    // A right click, or a double click (a click, then one with clickCount 2).
    internal static void Click(GameObject go, string name, bool twice)
    {
        if (go == null) return;
        bool ok = twice ? EngineHost.Click(go) && EngineHost.Click(go, UnityEngine.EventSystems.PointerEventData.InputButton.Left, 2)
            : EngineHost.Click(go, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
        if (!ok) Console.WriteLine("nothing to click on " + name);
    }

    // What a dump leaves out of one object: where its centre is on screen, its size and its text's font size.
    internal static void Inspect(GameObject go, string name)
    {
        if (go == null) { Console.WriteLine("no active object " + name); return; }
        var rt = go.transform as RectTransform;
        Vector2 at = rt != null ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)go.transform.position;
        float? font = go.GetComponent<TMPro.TMP_Text>()?.fontSize ?? go.GetComponent<UnityEngine.UI.Text>()?.fontSize;
        Console.WriteLine(FormattableString.Invariant($"inspect {name}: at {at.x},{at.y} size {(rt != null ? rt.rect.width + "x" + rt.rect.height : "-")} font {(font.HasValue ? font.ToString() : "-")}"));
    }

    // "drag NAME DX DY": by that many screen pixels, y up.
    internal static void Drag(string arg)
    {
        string[] p = arg.Split(' ');
        string name = string.Join(" ", p, 0, Math.Max(0, p.Length - 2));
        var go = Reach(name);
        if (go != null && !EngineHost.Drag(go, new Vector2(float.Parse(p[p.Length - 2], CultureInfo.InvariantCulture), float.Parse(p[p.Length - 1], CultureInfo.InvariantCulture))))
            Console.WriteLine("nothing to drag on " + name);
    }
}
