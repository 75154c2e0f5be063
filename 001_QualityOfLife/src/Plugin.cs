using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QualityOfLife
{
    // Quality Of Life: the BepInEx entry point. It binds the settings, applies the patches and
    // drives every per-frame dispatcher (Features, Game, Store, UpdateGuard).
    [BepInPlugin(Guid, "Quality Of Life", "0.6.3")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "jalnodor.mindnight.qualityoflife";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        // BepInEx/config/QualityOfLife: session, country cache, launcher marker, screenshots.
        internal static string DataDir;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            DataDir = Path.Combine(Paths.ConfigPath, "QualityOfLife");
            Directory.CreateDirectory(Path.Combine(DataDir, "screenshots"));

            Settings.Bind(Config);
            Settings.Changed += Features.RefreshAll;

            // One patch class that cannot bind (game update) must not take the others down.
            var harmony = new Harmony(Guid);
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                Features.Safe("patch " + t.Name, () => harmony.CreateClassProcessor(t).Patch());

            UpdateGuard.Start();
            Log.LogInfo("Quality Of Life 0.6.3 by Jalnodor loaded.");
        }

        private void Update()
        {
            Features.Safe("game", Game.Tick, once: true);
            Features.Tick();
            Features.Safe("store", Store.Tick, once: true);
            Features.Safe("update guard", UpdateGuard.Tick, once: true);
            Features.Safe("toast", Toast.Tick, once: true);
            Features.Safe("screenshot", Screenshot, once: true);
        }

        // Screenshot key: a picture plus the layout probes, to share layout issues.
        private static void Screenshot()
        {
            if (!UnityEngine.Input.GetKeyDown(Settings.ScreenshotKey.Value)) return;
            string file = Path.Combine(Path.Combine(DataDir, "screenshots"), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
            ScreenCapture.CaptureScreenshot(file);
            Log.LogInfo("Screenshot saved: " + file);
            if (Game.Active)
            {
                ChatResize.LogInfo();
                VoteHistoryDump.Dump();
            }
            LoadingTip.DebugCapture = true;   // the next loading screen is captured too
        }

        private void OnApplicationQuit()
        {
            Features.Safe("session save", Store.SaveNow);
        }
    }
}
