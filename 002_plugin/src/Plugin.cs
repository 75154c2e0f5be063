/*
 * Loads the mod under BepInEx. Awake stores the instance and logger that the static helpers use
 * and applies the Harmony patches found in this assembly. Update then runs each feature's
 * per-frame step in a fixed order, each one isolated. Badge clones the first entry of a shared mod
 * badge group once, while in menus, and shows the clone only while no game is running.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mindnight;
using UnityEngine;

namespace MoreGamemodes
{
    // More Gamemodes: optional hidden roles for custom games, coordinated between
    // the clients that run this mod over coded chat messages.
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            // Other code starts its coroutines through Instance, so it must be set before any of
            // them run.
            Instance = this;
            Log = Logger;
            new Harmony(ModInfo.Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("More Gamemodes 0.2.2 by Jalnodor loaded.");
        }

        private void Update()
        {
            // Each step is wrapped separately, so a failing feature does not skip the ones after
            // it in the same frame.
            Safe("old payload", OldPayloadGuard.Tick);
            Safe("sandbox bridge", SandboxBridge.Tick);
            Safe("badge", Badge.Tick);
            Safe("alphas", AlphasGame.Tick);
            Safe("seat move", SeatMove.Tick);
            Safe("chat colors", ChatColors.Tick);
            Safe("coded chat", CodedChat.Tick);
        }

        // No step may break the Unity Update loop: isolate each one and log, never throw.
        internal static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Log?.LogError("[" + what + "] " + e); }
        }
    }

    internal static class Badge
    {
        private static GameObject line;

        /// <summary>
        /// A missing PlayManager counts as being in the menus. The badge line is only cloned there,
        /// and afterwards it is switched off while a game runs.
        /// </summary>
        public static void Tick()
        {
            bool inMenus = PlayManager.Instance == null;
            if (line == null)
            {
                if (!inMenus) return;
                GameObject group = GameObject.Find("MindnightModBadges");
                if (group == null || group.transform.childCount == 0) return;
                // The clone goes under the same group parent, so it lines up with the other
                // badges.
                line = UnityEngine.Object.Instantiate(group.transform.GetChild(0).gameObject, group.transform, false);
                line.name = "More Gamemodes";
                UnityEngine.UI.Text t = line.GetComponentInChildren<UnityEngine.UI.Text>(true);
                if (t != null) t.text = "More Gamemodes v0.2.2  <color=#6A6A6A>loaded</color>";
            }
            if (line.activeSelf != inMenus) line.SetActive(inMenus);
        }
    }
}
