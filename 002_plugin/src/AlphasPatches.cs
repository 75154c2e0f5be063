using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Mindnight;
using Mindnight.UI.Chat;
using Mindnight.UI.Screens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MoreGamemodes
{
	// a hacker's mission panel gets the alphas buttons
	[HarmonyPatch(typeof(MissionPhasePanel), "SetHacker")]
	internal static class Patch_AlphasHackerButtons
	{
		private static void Postfix(MissionPhasePanel __instance)
		{
			Plugin.Safe("alphas buttons", () => AlphasGame.OnHackerPanel(__instance));
		}
	}

	// agents and bystanders get none
	[HarmonyPatch(typeof(MissionPhasePanel), "SetAgent")]
	internal static class Patch_AlphasAgentButtons
	{
		private static void Postfix(MissionPhasePanel __instance)
		{
			Plugin.Safe("alphas buttons clear", () => AlphasGame.ClearBlocks(__instance));
		}
	}

	[HarmonyPatch(typeof(MissionPhasePanel), "SetBystander")]
	internal static class Patch_AlphasBystanderButtons
	{
		private static void Postfix(MissionPhasePanel __instance)
		{
			Plugin.Safe("alphas buttons clear", () => AlphasGame.ClearBlocks(__instance));
		}
	}

	// the local player's hack is seen before it goes out
	[HarmonyPatch(typeof(Mindnight.PlayStates.MissionPhase), "SendMissionActionFail")]
	internal static class Patch_AlphasLocalHack
	{
		/// <summary>
		/// A prefix, so it runs before the game sends the fail action.
		/// </summary>
		private static void Prefix()
		{
			Plugin.Safe("alphas hack", AlphasGame.OnLocalHack);
		}
	}

	// the public surface other mods can read
	public static class Api
	{
		// which custom mode the room's running, or null if it's plain mindnight
		public static string Mode => AlphasGame.IsAlphasGame ? "ALPHAS" : PayloadGame.IsPayloadGame ? "PAYLOAD" : null;
		public static bool IsPayloadGame => PayloadGame.IsPayloadGame;
		public static bool IsAlphasGame => AlphasGame.IsAlphasGame;

		// the alignment known for a slot
		public static int KnownAlignment(int slot) => AlphasGame.KnownAlignment(slot);

		// the slot's actual alignment (0 if the mode isn't running)
		public static int Alignment(int slot) => AlphasGame.IsAlphasGame ? AlphasGame.AlignmentOf(slot) : 0;

		// the composition line for a player count
		public static string Composition(int players) => AlphasGame.CompositionText(players, false);
	}

	// [ALPHAS] / [PAYLOAD] go loud in every chat, and alpha / beta / payload get their
	// own colours.
	internal static class ChatColors
	{
		/// <summary>
		/// With NoBracketAfter, this keeps a word touching a bracket uncoloured, so the "PAYLOAD"
		/// inside "[PAYLOAD]" keeps the tag colour instead of the payload colour.
		/// </summary>
		const string NotInBrackets = @"(?<!\[)";
		const string NoBracketAfter = @"(?!\])";
		private static FindReplacePair alpha;
		private static FindReplacePair beta;
		private static FindReplacePair payload;
		private static FindReplacePair tag;
		private static float next;

		// [ALPHAS] / [PAYLOAD] in a line written outside the chat's own regexes
		public const string ModeTagColor = "#A970FF";
		/// <summary>
		/// Same pattern and replacement as the tag pair in EnsureAll; keep the two in step.
		/// </summary>
		private static readonly System.Text.RegularExpressions.Regex modeTag =
			new System.Text.RegularExpressions.Regex(@"\[(ALPHAS|PAYLOAD)\]");
		public static string TagModes(string text) =>
			modeTag.Replace(text, "[<color=" + ModeTagColor + ">$1</color>]");
		public static void Tick()
		{
			// Runs at most every half second of real time, so a paused or slowed timescale doesn't
			// stall it.
			if (Time.unscaledTime < next) return;
			next = Time.unscaledTime + 0.5f;

			PlayManager pm = PlayManager.Instance;
			if (pm != null && pm.ui != null && pm.ui.ChatControl != null) EnsureAll(pm.ui.ChatControl);

			CustomGameScreen screen = Lobby.Screen;
			if (screen != null && screen.isActiveAndEnabled)
			{
				// The lobby chat is a private field of the screen, so it is read by reflection,
				// and only while the screen is active.
				var chat = Traverse.Create(screen).Field("lobbyChat").GetValue<ChatControl>();
				if (chat != null) EnsureAll(chat);
			}
		}

		private static void EnsureAll(ChatControl chat)
		{
			// A null list means the chat isn't ready yet; the next tick tries again.
			List<FindReplacePair> pairs = Traverse.Create(chat).Field("priorityRegex").Field("findPairs").GetValue<List<FindReplacePair>>();
			if (pairs == null) return;

			// Each pair is built once and kept, so every tick the Contains check in Ensure sees
			// the same object rather than a fresh one.
			Ensure(chat, pairs, tag ?? (tag = new FindReplacePair(@"\[(ALPHAS|PAYLOAD)\]", "[<color=" + ModeTagColor + ">$1</color>]",
				System.Text.RegularExpressions.RegexOptions.None, 200)));
			Ensure(chat, pairs, alpha ?? (alpha = Gradient("alpha", AlphaArt.AlphaTop, AlphaArt.AlphaBottom)));
			Ensure(chat, pairs, beta ?? (beta = Gradient("beta", AlphaArt.BetaTop, AlphaArt.BetaBottom)));
			// payload is one colour, so it goes in one piece rather than as a gradient
			Ensure(chat, pairs, payload ?? (payload = new FindReplacePair(NotInBrackets + @"\bpayloads?\b" + NoBracketAfter,
				PriorityRegex.ColorReplacePatternHex("#1DA61D"),
				System.Text.RegularExpressions.RegexOptions.IgnoreCase, 200)));
		}

		// a pair already in the chat's list is left alone
		private static void Ensure(ChatControl chat, List<FindReplacePair> pairs, FindReplacePair pair)
		{
			if (!pairs.Contains(pair)) chat.AddFindReplacePattern(pair);
		}

		// each letter in its own group, coloured along a top-to-bottom gradient
		private static FindReplacePair Gradient(string word, Color32 top, Color32 bottom)
		{
			// For "beta": (?<!\[)\b(b)(e)(t)(a)(s?)\b(?!\]), one colour span per letter.
			var pattern = new StringBuilder(NotInBrackets + @"\b");
			var replace = new StringBuilder();
			for (int i = 0; i < word.Length; i++)
			{
				pattern.Append('(').Append(word[i]).Append(')');
				// Each letter sits at i/(len-1) along the gradient; "alpha" uses 0, 0.25, 0.5,
				// 0.75, 1. A one-letter word takes the top colour.
				Color32 c = Color32.Lerp(top, bottom, word.Length > 1 ? (float)i / (word.Length - 1) : 0f);
				replace.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append('$').Append(i + 1);
				// The optional plural "s" group goes inside the last letter's span, so it shares
				// that colour.
				if (i == word.Length - 1) replace.Append("${").Append(word.Length + 1).Append('}');
				replace.Append("</color>");
			}
			pattern.Append(@"(s?)\b" + NoBracketAfter);

			return new FindReplacePair(pattern.ToString(), replace.ToString(),
				System.Text.RegularExpressions.RegexOptions.IgnoreCase, 200);
		}
	}
}
