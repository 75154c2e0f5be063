using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GameTests
{
    // A game folder as a user has it: a temp copy of <repo>/build/game with BepInEx installed (the stand-in's
    // BepInEx.dll and 0Harmony.dll in BepInEx/core, doorstop_config.ini enabled) and the given plugins, each named
    // "<project folder>/<assembly name>" (e.g. "002_plugin/MoreGamemodes") and copied from that project's build
    // output into BepInEx/plugins/<assembly name>/. Run(commands) starts `mono MINDNIGHT.exe` with the player
    // commands on its input and returns its exit code, what it printed and BepInEx/LogOutput.log. Web requests read
    // from the empty folder <Root>/web (MINDNIGHT_WEB_ROOT); Env adds variables. Dispose deletes the folder.
    public sealed class GameFolder : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "mindnight-game-" + Guid.NewGuid().ToString("N"));
        public Dictionary<string, string> Env { get; } = new Dictionary<string, string>();

        public GameFolder(params string[] plugins)
        {
            Copy(Path.Combine(Repo, "build", "game"), Root);
            string core = Path.Combine(Root, "BepInEx", "core");
            Directory.CreateDirectory(core);
            foreach (var dll in new[] { "BepInEx.dll", "0Harmony.dll" })
                File.Copy(Path.Combine(Output("stubs/BepInEx"), dll), Path.Combine(core, dll));
            SetDoorstop(true);
            foreach (var plugin in plugins)
            {
                string name = Path.GetFileName(plugin), dir = Path.Combine(Root, "BepInEx", "plugins", name);
                Directory.CreateDirectory(dir);
                File.Copy(Path.Combine(Output(Path.GetDirectoryName(plugin)), name + ".dll"), Path.Combine(dir, name + ".dll"));
            }
            Directory.CreateDirectory(Path.Combine(Root, "web"));
        }

        public void SetDoorstop(bool enabled) => File.WriteAllText(Path.Combine(Root, "doorstop_config.ini"),
            "[General]\nenabled=" + (enabled ? "true" : "false") + "\ntarget_assembly=BepInEx\\core\\BepInEx.Preloader.dll\n");

        public (int ExitCode, string Output, string Log) Run(params string[] commands)
        {
            var start = new ProcessStartInfo("mono", "MINDNIGHT.exe")
            {
                WorkingDirectory = Root, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.EnvironmentVariables["MINDNIGHT_WEB_ROOT"] = Path.Combine(Root, "web");
            foreach (var kv in Env) start.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(start))
            {
                var stderr = p.StandardError.ReadToEndAsync();
                var stdout = p.StandardOutput.ReadToEndAsync();
                foreach (var c in commands) p.StandardInput.WriteLine(c);
                p.StandardInput.Close();
                if (!p.WaitForExit(180000)) { p.Kill(); throw new TimeoutException("MINDNIGHT.exe did not quit:\n" + stdout.Result); }
                string log = Path.Combine(Root, "BepInEx", "LogOutput.log");
                return (p.ExitCode, stdout.Result + stderr.Result, File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        // <repo>/<project>/bin/<this test's configuration>/net48.
        private static string Output(string project)
        {
            string config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
            return Path.Combine(Repo, project, "bin", config, "net48");
        }

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Mindnight.slnx"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("Mindnight.slnx not found above the test assembly.");
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
