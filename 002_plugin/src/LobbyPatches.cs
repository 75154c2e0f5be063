using System;
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Chat;
using Mindnight.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace MoreGamemodes
{
    // Adds the mod's modes to the lobby's mode list.
    [HarmonyPatch(typeof(CustomGameScreen), "OnEnable")]
    internal static class Patch_LobbyEnable
    {
        private static void Postfix(CustomGameScreen __instance)
            => Plugin.Safe("lobby mode list", () => Lobby.OnEnable(__instance));
    }

    // A pick of one of the mod's modes is handled here; base modes run the original handler.
    [HarmonyPatch(typeof(CustomGameScreen), "OnGameModeChange")]
    internal static class Patch_LobbyModeChange
    {
        private static bool Prefix(CustomGameScreen __instance, int value)
        {
            bool runOriginal = true;
            Plugin.Safe("lobby mode change", () => runOriginal = Lobby.OnGameModeChange(__instance, value));
            return runOriginal;
        }
    }

    [HarmonyPatch(typeof(CustomGameScreen), "ResetUI")]
    internal static class Patch_LobbyReset
    {
        private static void Postfix(CustomGameScreen __instance) => Plugin.Safe("lobby reset", () => Lobby.AfterResetUI(__instance));
    }

    // A coded mod line is consumed here so the chat doesn't show it; everything else runs the base handler.
    [HarmonyPatch(typeof(GlobalChat), "OnLobbyMessage")]
    internal static class Patch_LobbyMessage
    {
        private static bool Prefix(LobbyMessagePacket packet)
        {
            bool coded = false;
            Plugin.Safe("lobby message", () => coded = Lobby.OnLobbyMessage(packet));
            return !coded;
        }
    }

    // Colors the mode dropdown's caption.
    [HarmonyPatch(typeof(Dropdown), nameof(Dropdown.RefreshShownValue))]
    internal static class Patch_ModeDropdownCaption
    {
        private static void Postfix(Dropdown __instance)
            => Plugin.Safe("lobby mode caption", () => Lobby.OnCaptionRefreshed(__instance));
    }

    // Greys out the picks this lobby can't support when the list opens.
    [HarmonyPatch(typeof(Dropdown), nameof(Dropdown.Show))]
    internal static class Patch_ModeDropdownShow
    {
        private static void Postfix(Dropdown __instance)
        {
            Plugin.Safe("lobby mode greyed", () => Lobby.OnDropdownShown(__instance));
        }
    }

    // The /payload and /alphas commands are sent on as !payload and !alphas chat lines.
    [HarmonyPatch(typeof(PlayManager), "SendChatOrCommand")]
    internal static class Patch_SlashRetry
    {
        private static bool Prefix(string text)
        {
            string send = null;
            string command = text?.Trim().ToLowerInvariant();
            if (command == "/payload") send = "!payload";
            if (command == "/alphas") send = "!alphas";
            if (send == null) return true;
            Plugin.Safe("slash retry", () => Mindnight.NetworkManager.Instance?.SendChat(send));
            return false;
        }
    }
}
