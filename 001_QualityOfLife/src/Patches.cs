/*
 * Hooks the game's packet handlers, UI methods and component Update loops with Harmony and hands
 * each event on to the mod's feature classes. Prefixes run before the game's method and can skip
 * it by returning false. Postfixes run after it and can read its arguments and return value.
 * Finalizers run on every exit, including a throw. ChatFeature's replay and PendingSlot are set in
 * a prefix and undone in a finalizer, so the game's handler runs in between with them in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;
using Mindnight.UI.Chat;
using Mindnight.UI.Elements;
using Mindnight.UI.Screens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// ─────────────────────────────────────────────────────────────────────────────
// Patches against the game assembly
//
// Every patch body runs through Features.Safe: one feature throwing can never
// take down the game's own handler with it.
// ─────────────────────────────────────────────────────────────────────────────

namespace QualityOfLife
{
    // ─────────────────────────────────────────────────────────────────────────
    // Match lifecycle
    // ─────────────────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(GameSession), "OnMatchUpdate")]
    internal static class Patch_MatchUpdate
    {
        /// <summary>
        /// Tournament rules see the packet before the replay begins, and both run before the game
        /// applies the packet.
        /// </summary>
        private static void Prefix(MatchUpdatePacket packet)
        {
            Features.Safe("replay rules", () => Tournament.OnMatchUpdate(packet));
            Features.Safe("replay begin", () => ChatFeature.BeginReplay(packet));
        }

        /// <summary>
        /// The replay is closed first, so the match-update and hammer features run outside it.
        /// Hammer.FromHistory runs only after the game's handler has returned.
        /// </summary>
        private static void Postfix(MatchUpdatePacket packet)
        {
            Features.Safe("replay end",     ChatFeature.EndReplay);
            Features.Safe("match update",   () => Game.OnMatchUpdate(packet));
            Features.Safe("hammer history", Hammer.FromHistory);
        }

        // Ends the replay even when the game's handler threw.
        private static Exception Finalizer(Exception __exception)
        {
            ChatFeature.EndReplay();
            // Returning the exception unchanged lets Harmony rethrow it to the caller; it is null
            // when nothing threw.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayManager), "OnGameEnd")]
    internal static class Patch_GameEnd
    {
        /// <summary>
        /// Each feature gets its own Features.Safe call, and both see the same packet after the
        /// game's end handling.
        /// </summary>
        private static void Postfix(GameEndPacket gameEnd)
        {
            Features.Safe("game end",  () => Game.OnGameEnd(gameEnd));
            Features.Safe("flags end", () => CountryFlags.OnGameEnd(gameEnd));
        }
    }

    [HarmonyPatch(typeof(PlayManager), "OnDestroy")]
    internal static class Patch_PlayManagerDestroy
    {
        // Before the game's own cleanup.
        private static void Prefix()  => Features.Safe("game exit", Game.OnExit);
        /// <summary>
        /// Runs once the game's OnDestroy has finished, the opposite side from the game-exit
        /// prefix.
        /// </summary>
        private static void Postfix() => Features.Safe("sandbox exit", Sandbox.OnGameExit);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Hammer
    // ─────────────────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(PlayManager), "OnSelectPhaseStart")]
    internal static class Patch_SelectPhaseStart
    {
        private static void Postfix(SelectPhaseStartPacket packet)
            => Features.Safe("hammer select", () => Hammer.OnSelectPhaseStart(packet));
    }

    [HarmonyPatch(typeof(PlayManager), "OnTalkingPhaseStart")]
    internal static class Patch_TalkingPhaseStart
    {
        private static void Postfix()
            => Features.Safe("hammer talk", Hammer.OnTalkingPhaseStart);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Chat
    // ─────────────────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(PlayManager), "OnChatReceived")]
    internal static class Patch_ChatReceived
    {
        private static bool Prefix(ReceiveChatPacket chatPacket)
        {
            // A message the tournament feature handles never reaches the
            // game's own chat handling.
            var coded = false;

            // The local is written only after OnChat returns. If OnChat throws, coded stays false
            // and the message goes on to the game as usual.
            Features.Safe("tournament chat", () => coded = Tournament.OnChat(chatPacket));

            if (coded)
            {
                return false;
            }

            // The sender's slot is left for ChatFeature to read while the game's handler runs. A
            // null packet gives -1, the same value the finalizer resets to.
            ChatFeature.PendingSlot = chatPacket?.Slot ?? -1;
            return true;
        }

        // Clears the pending slot even when the game's handler threw.
        private static Exception Finalizer(Exception __exception)
        {
            // Harmony also runs this when the prefix returned false, so the slot is reset after a
            // tournament-handled message too.
            ChatFeature.PendingSlot = -1;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ChatLog), "Print")]
    internal static class Patch_ChatPrint
    {
        /// <summary>
        /// __result is the RectTransform that Print returned for the new line. It is passed on with
        /// the sender and text.
        /// </summary>
        private static void Postfix(ChatLog __instance, string from, string message, RectTransform __result)
            => Features.Safe("chat line", () => ChatFeature.OnPrint(__instance, from, message, __result));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Notes and node pips
    // ─────────────────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(NodeDisplay), "LoadFromGameSession")]
    internal static class Patch_NodeDisplay
    {
        /// <summary>
        /// Runs after LoadFromGameSession returns, so both refreshes see the display's reloaded
        /// state.
        /// </summary>
        private static void Postfix()
        {
            Features.Safe("node pips",    NodePips.Refresh);
            Features.Safe("popup nodes",  NotesPopup.Refresh);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Main menu button
    // ─────────────────────────────────────────────────────────────────────────

    [HarmonyPatch(typeof(MainMenuScreen), "Start")]
    internal static class Patch_MainMenu
    {
        /// <summary>
        /// Runs after the menu's own Start, so its setup is finished before the button is added.
        /// </summary>
        private static void Postfix(MainMenuScreen __instance)
            => Features.Safe("main menu button", () => MenuButtons.InjectMainMenu(__instance));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Input guard
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Skips the Update of the listed game components while InputGuard says
    /// the game must not see input.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_InputGuard
    {
        /// <summary>
        /// Adding a type here patches its Update, but only if that type declares one.
        /// </summary>
        private static readonly Type[] Targets =
        {
            typeof(PlayManager),
            typeof(ChatControl),
            typeof(MissionPhasePanel),
            typeof(Mindnight.PlayStates.TalkingPhase),
            typeof(ButtonOptionalFill),
            typeof(SettingsScreen),
            typeof(ExitPanel),
            typeof(MainMenuScreen),
            typeof(CustomGameScreen),
            typeof(HowToPlayScreen),
            typeof(JoinGamePopup),
        };

        // A target is skipped unless it declares Update itself.
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in Targets)
            {
                var update = AccessTools.Method(type, "Update");
                // AccessTools.Method can return an inherited Update. Patching that one would
                // suppress every class sharing it, not just the listed type.
                if (update != null && update.DeclaringType == type)
                {
                    yield return update;
                }
            }
        }

        /// <summary>
        /// Returning false skips that target's Update for the frame. One parameterless prefix fits
        /// every target method.
        /// </summary>
        private static bool Prefix() => !InputGuard.BlockGame();
    }
}
