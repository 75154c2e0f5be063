/*
 * Hooks the plugin's Payload and Alphas modes into QualityOfLife's offline test game, reaching its
 * static bridge type only through reflection. Tick has to find that type first; until then bridge
 * stays null, every Get returns the default value and the Active and selection flags read false.
 * Once found, PlayBots and PlayAlphasBots run as coroutines bound to one PlayManager. They read
 * the seating from the bridge's properties and make bot slots speak by invoking its BotChat with
 * text built by PayloadGame or AlphasGame. Both coroutines stop early when their mode is
 * deselected or PlayManager.Instance changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mindnight;
using UnityEngine;

namespace MoreGamemodes
{
    /// <summary>Offline test game against QualityOfLife's bots for the Payload and Alphas modes: the bots
    ///          send our encoded chat, driven through QualityOfLife's bridge type, which is found by name.</summary>
    internal static class SandboxBridge
    {
        /// <summary>
        /// Reflection handle to QualityOfLife's bridge type; null means no test game, and every
        /// reader below treats it that way.
        /// </summary>
        private static Type bridge;
        private static bool registered;
        /// <summary>
        /// Tick's retry budget and the unscaled time before which it won't search again.
        /// </summary>
        private static int attempts;
        private static float nextAttempt;
        /// <summary>
        /// One shared generator for the bot shuffles, delays and Alphas coin flips.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        public static bool Active => bridge != null && Get<bool>("Active");
        public static bool PayloadSelected => bridge != null && Get<bool>("PayloadSelected");
        public static bool AlphasSelected => bridge != null && Get<bool>("AlphasSelected");

        /// <summary>Looks for QualityOfLife's bridge a limited number of times and tells it that our modes
        ///          are available.</summary>
        public static void Tick()
        {
            // Gives up after 15 searches spaced at least 2 s apart in unscaled time, so the
            // spacing ignores Time.timeScale and a missing mod costs at most 15 lookups.
            if (registered || attempts >= 15 || Time.unscaledTime < nextAttempt) return;
            attempts++;
            nextAttempt = Time.unscaledTime + 2f;

            bridge = AccessTools.TypeByName("QualityOfLife.SandboxBridge");
            if (bridge == null) return;
            // If the field is absent, the ?. skips the write, yet the bridge is still marked
            // registered and no further search happens.
            bridge.GetField("MoreGamemodesAvailable", BindingFlags.Static | BindingFlags.Public)?.SetValue(null, true);
            registered = true;
            Plugin.Log.LogInfo("More Gamemodes: QualityOfLife found, its offline test game offers the PAYLOAD and ALPHAS modes.");
        }

        private static bool HasProperty(string property) =>
            bridge?.GetProperty(property, BindingFlags.Static | BindingFlags.Public) != null;

        /// <summary>
        /// Returns default(T) (false, 0 or null) when the bridge or the property is missing, which
        /// is why the array reads below fall back with ?? new int[0].
        /// </summary>
        private static T Get<T>(string property)
        {
            var p = bridge?.GetProperty(property, BindingFlags.Static | BindingFlags.Public);
            return p != null ? (T)p.GetValue(null) : default(T);
        }

        /// <summary>
        /// Does nothing when the bridge or its BotChat method is missing.
        /// </summary>
        private static void BotChat(int slot, string text) =>
            bridge?.GetMethod("BotChat", BindingFlags.Static | BindingFlags.Public)
                ?.Invoke(null, new object[] { slot, text });

        /// <summary>
        /// Round one has each bot announce its role, the Admin bot also naming the payload slot;
        /// round two has the payload bot report ready or missing; last, a bot that holds the first
        /// slot sends the ready text.
        /// </summary>
        public static IEnumerator PlayBots(PlayManager pm)
        {
            int local = Get<int>("LocalSlot");
            int first = Get<int>("FirstSlot");
            _ = Get<int[]>("Hackers") ?? new int[0];
            var bots = Get<int[]>("Bots") ?? new int[0];
            int admin = Get<int>("AdminSlot");
            int scriptie = Get<int>("ScriptieSlot");
            // PayloadSlot is optional on the bridge; without it the human's own slot is taken as
            // the payload.
            int payload = HasProperty("PayloadSlot") ? Get<int>("PayloadSlot") : local;
            Plugin.Log.LogInfo($"Payload (test game): Admin = slot {admin}, Scriptie = slot {scriptie}, Payload = slot {payload} (you are slot {local}).");
            float t0 = Time.time;
            // Bots speak in shuffled order. Their delays are drawn in 0.2 to 0.5 s and then
            // sorted, so the i-th bot in order gets the i-th smallest delay. For example, draws
            // 0.41, 0.22, 0.35 become 0.22, 0.35, 0.41 after t0.
            var order = bots.OrderBy(_ => rng.Next()).ToList();
            var times = order.Select(_ => 0.2f + (float)rng.NextDouble() * 0.3f).OrderBy(t => t).ToList();
            for (int i = 0; i < order.Count; i++)
            {
                // Waits frame by frame rather than with WaitForSeconds so Running is checked every
                // frame.
                while (Time.time < t0 + times[i])
                {
                    if (!Running(pm)) yield break;
                    yield return null;
                }
                int slot = order[i];
                PayloadGame.Kind k = slot == admin ? PayloadGame.Kind.Admin
                                   : slot == scriptie ? PayloadGame.Kind.Scriptie
                                   : PayloadGame.Kind.Nothing;
                // Only the Admin bot's message carries the payload slot; every other bot sends -1.
                BotChat(slot, PayloadGame.Encode(k, slot == admin ? payload : -1));
            }
            while (Time.time < t0 + PayloadGame.Round2)
            {
                if (!Running(pm)) yield break;
                yield return null;
            }
            // A negative payload slot from the bridge is replaced by the slot PayloadGame has
            // recorded.
            if (payload < 0) payload = PayloadGame.PayloadSlot;
            foreach (int slot in order)
            {
                yield return new WaitForSeconds((float)rng.NextDouble() * 0.04f);
                if (!Running(pm)) yield break;
                // The payload bot reports PayloadReady only if both the admin and scriptie slots
                // are nonnegative; every other bot sends Nothing.
                PayloadGame.Kind k = slot == payload
                    ? (admin >= 0 && scriptie >= 0 ? PayloadGame.Kind.PayloadReady : PayloadGame.Kind.PayloadMissing)
                    : PayloadGame.Kind.Nothing;
                BotChat(slot, PayloadGame.Encode(k, -1));
            }
            while (Time.time < t0 + PayloadGame.Round3 + 0.1f)
            {
                if (!Running(pm)) yield break;
                yield return null;
            }
            // When the human holds the first slot, no bot sends the ready text.
            if (first != local)
                BotChat(first, PayloadGame.ReadyText());
        }

        /// <summary>
        /// Ties a coroutine to the PlayManager it started with, so a new game or a deselected mode
        /// ends it.
        /// </summary>
        private static bool Running(PlayManager pm) => PayloadSelected && PlayManager.Instance == pm;

        /// <summary>While QoL's AlphasSelected flag is up: when a bot hands out the roles, it rolls the Alphas
        ///          (the mode's composition, else roughly half the guys) and sends them; the other bots then
        ///          acknowledge the roles, and the handing bot reports ready.</summary>
        public static IEnumerator PlayAlphasBots(PlayManager pm)
        {
            int local = Get<int>("LocalSlot");
            int first = Get<int>("FirstSlot");
            var bots = Get<int[]>("Bots") ?? new int[0];
            // The role assignment is sent by a bot only when a bot, not the human, holds the first
            // slot.
            bool botHandsOut = first != local;
            if (botHandsOut)
            {
                yield return new WaitForSeconds(0.3f + (float)rng.NextDouble() * 0.3f);
                if (!RunningAlphas(pm)) yield break;
                var order = pm.GuysList.Where(g => g != null).Select(g => g.Slot).OrderBy(_ => rng.Next()).ToList();
                // Without a composition for this count, the fallback is half, half, remainder; 5
                // guys give {2, 2, 1}.
                int[] comp = AlphasGame.Composition(order.Count) ?? new[] { order.Count / 2, order.Count / 2, order.Count % 2 };
                int mask = 0;
                for (int i = 0; i < order.Count; i++)
                    if (i < comp[0] || (i >= comp[0] + comp[1] && rng.Next(2) == 0)) mask |= 1 << order[i];
                BotChat(first, AlphasGame.EncodeFor(AlphasGame.Kind.Assign, mask));
            }
            float t0 = Time.time;
            // Waits up to 6 s for AlphasGame.Mask to become nonnegative, whoever sent the
            // assignment.
            while (AlphasGame.Mask < 0 && Time.time < t0 + 6f)
            {
                if (!RunningAlphas(pm)) yield break;
                yield return null;
            }
            int m = AlphasGame.Mask;
            if (m < 0) yield break;
            // Every bot except the first-slot one acknowledges the same mask, in random order, 0.2
            // to 0.6 s apart.
            foreach (int slot in bots.Where(b => b != first).OrderBy(_ => rng.Next()))
            {
                yield return new WaitForSeconds(0.2f + (float)rng.NextDouble() * 0.4f);
                if (!RunningAlphas(pm)) yield break;
                BotChat(slot, AlphasGame.EncodeFor(AlphasGame.Kind.Ack, m));
            }
            if (!botHandsOut) yield break;
            yield return new WaitForSeconds(2f);   // the human gets to read their role first
            if (RunningAlphas(pm))
                BotChat(first, AlphasGame.ReadyText());
        }

        private static bool RunningAlphas(PlayManager pm) => AlphasSelected && PlayManager.Instance == pm;
    }
}
