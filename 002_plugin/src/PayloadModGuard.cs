using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MoreGamemodes
{
    // Turns off the old standalone Payload mod when it is also installed: removes its Harmony patches, destroys
    // its plugin and badge, and renames its file out of the loader's way.
    internal static class OldPayloadGuard
    {
        private const string OldGuid = "jalnodor.mindnight.payload";
        private static bool done;

        public static void Tick()
        {
            if (done) return;
            if (!Chainloader.PluginInfos.TryGetValue(OldGuid, out var info))
            {
                if (Time.frameCount > 600) done = true;
                return;
            }
            done = true;

            Harmony.UnpatchID(OldGuid);
            if (info.Instance != null) UnityEngine.Object.Destroy(info.Instance);
            var bar = GameObject.Find("MindnightModBadges");
            var oldBadge = bar != null ? bar.transform.Find("Payload") : null;
            if (oldBadge != null) UnityEngine.Object.Destroy(oldBadge.gameObject);
            // Rename the file so the loader skips it on the next start.
            try
            {
                string loc = info.Location;
                if (!string.IsNullOrEmpty(loc) && File.Exists(loc))
                {
                    string off = loc + ".disabled";
                    if (File.Exists(off)) File.Delete(off);
                    File.Move(loc, off);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("More Gamemodes: could not set the old Payload mod aside: " + e.Message); }

            Plugin.Log.LogWarning("More Gamemodes: the old Payload mod (now part of More Gamemodes) was also installed. It has been turned off; update the launcher to remove it.");
        }
    }
}
