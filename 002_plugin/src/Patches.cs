/*
 * Hooks the game's session and play lifecycle with Harmony and passes each event to the Payload,
 * Alphas, seat-move and coded-chat modes, with every call wrapped in Plugin.Safe under a label.
 * The match type is stored when a game loads, and then start, chat, end and teardown events
 * follow. Within each hook, Payload runs before Alphas.
 */
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;

namespace MoreGamemodes
{
    [HarmonyPatch(typeof(GameSession), "Load")]
    internal static class Patch_GameFound
    {
        private static void Prefix(GameFoundPacket gameFoundPacket)
        {
            // Runs before Load, so LastMatchType is set before the original method runs; a null
            // packet keeps the previous value.
            if (gameFoundPacket != null) { PayloadGame.LastMatchType = gameFoundPacket.MatchType; }
        }
    }

    [HarmonyPatch(typeof(GameSession), "OnGameStart")]
    internal static class Patch_GameStart
    {
        private static void Postfix()
        {
            Plugin.Safe("payload start", PayloadGame.OnGameStart);
            Plugin.Safe("alphas start", AlphasGame.OnGameStart);
        }
    }

    [HarmonyPatch(typeof(PlayManager), "OnChatReceived")]
    internal static class Patch_Chat
    {
        private static bool Prefix(ReceiveChatPacket chatPacket)
        {
            Plugin.Safe("payload chat", () => PayloadGame.OnChat(chatPacket));
            Plugin.Safe("alphas chat", () => AlphasGame.OnChat(chatPacket));
            Plugin.Safe("seat chat", () => SeatMove.OnChat(chatPacket));
            // Stays false unless ShouldHide returns true; returning false from this prefix makes
            // Harmony skip the original OnChatReceived, so the message is not handled.
            bool hide = false;
            Plugin.Safe("coded chat", () => hide = CodedChat.ShouldHide(chatPacket?.Message));
            return !hide;
        }
    }

    [HarmonyPatch(typeof(PlayManager), "OnGameEnd")]
    internal static class Patch_GameEnd
    {
        private static void Prefix()
        {
            // Runs before the original OnGameEnd; Postfix runs after it and gets the packet, which
            // Harmony matches by parameter name.
            Plugin.Safe("payload end start", PayloadGame.BeforeGameEnd);
            Plugin.Safe("alphas end start", AlphasGame.BeforeGameEnd);
        }

        private static void Postfix(GameEndPacket gameEnd)
        {
            Plugin.Safe("payload end", PayloadGame.OnGameEnd);
            Plugin.Safe("alphas end", () => AlphasGame.OnGameEnd(gameEnd));
        }
    }

    // Each time the game shows a team logo, give the Payload's its own icon.
    [HarmonyPatch(typeof(Guy), "ShowTeamLogo")]
    internal static class Patch_TeamLogo
    {
        private static void Postfix(Guy __instance, GuyRole role, bool show)
        {
            Plugin.Safe("payload logo", () => PayloadGame.OnTeamLogo(__instance, role, show));
        }
    }

    [HarmonyPatch(typeof(PlayManager), "OnDestroy")]
    internal static class Patch_Exit
    {
        private static void Prefix()
        {
            Plugin.Safe("payload exit", PayloadGame.OnExit);
            Plugin.Safe("alphas exit", AlphasGame.OnExit);
        }
    }
}
