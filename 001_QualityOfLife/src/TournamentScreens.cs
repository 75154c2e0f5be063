using Mindnight;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    /// <summary>
    /// Lets the tournament rules follow the custom game lobby each time its
    /// screen is reset.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Mindnight.UI.Screens.CustomGameScreen), "ResetUI")]
    internal static class Patch_TournamentLobby
    {
        private static void Postfix(Mindnight.UI.Screens.CustomGameScreen __instance)
        {
            Features.Safe("tournament lobby", () => Tournament.OnLobbyReset(__instance));
        }
    }

    /// <summary>
    /// Prefix patch: QoL tournament messages are consumed before the game shows
    /// them. Returning false skips the original method; an exception here is
    /// caught inside Safe and the vanilla method then runs untouched.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Mindnight.UI.Chat.GlobalChat), "OnLobbyMessage")]
    internal static class Patch_TournamentLobbyMessage
    {
        private static bool Prefix(Mindnight.Packets.Serverbound.LobbyMessagePacket packet)
        {
            bool coded = false;
            Features.Safe("tournament lobby message", () => coded = Tournament.OnLobbyMessage(packet));
            return !coded;
        }
    }
}
