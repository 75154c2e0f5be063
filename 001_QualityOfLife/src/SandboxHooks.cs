/*
 * Harmony prefixes that reroute the game's networking while a sandbox session runs; a prefix that
 * returns false skips the original method. Outgoing packets go to Sandbox.OnSend instead of the
 * network, leaving a game ends the sandbox instead, and Discord presence updates are dropped.
 */
using HarmonyLib;
using Mindnight;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Data;
using Mindnight.Packets.Serverbound;
using UnityEngine;

namespace QualityOfLife {
/* ------------------------------------------------------------------ hooks */

[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.Send))]
static class Patch_SandboxSend {
    static bool Prefix(IPacket msg) {
        if (Sandbox.Active) { Sandbox.OnSend(msg); return false; }
        // Outside the sandbox, AuthFix.Intercept returning true means it has taken the packet, so
        // the real Send is skipped.
        return !AuthFix.Intercept(msg);
    }
}

[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.LeaveGame))]
static class Patch_SandboxLeave {
    static bool Prefix() {
        if (!Sandbox.Active) return true;
        // Features.Safe wraps the call, and the original LeaveGame is skipped whether or not
        // Disconnect succeeds.
        Features.Safe("sandbox leave", Sandbox.Disconnect);
        return false;
    }
}

// Discord presence describes a live lobby; a sandbox session has none, so it is suppressed.
[HarmonyPatch(typeof(DiscordController), nameof(DiscordController.SetPlaying),
    new[] { typeof(Map), typeof(MatchType) })]
static class Patch_SandboxDiscord {
    static bool Prefix() => !Sandbox.Active;
}

} // namespace QualityOfLife
