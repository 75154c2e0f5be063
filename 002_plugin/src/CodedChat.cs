using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Chat;
using TMPro;
using UnityEngine;

namespace MoreGamemodes
{
	// Keeps the mod's own coded chat off screen.
	internal static class CodedChat
	{
		// a code is "[TAG]" then 16 base32 characters at the end of the message
		private static readonly Regex coded =
			new Regex(@"\[(ALPHAS|PAYLOAD|MG)\]\s+[0-9A-Z]{16}\s*$");

		// rich-text tags, stripped before a log line is checked
		private static readonly Regex tags = new Regex("<[^>]*>");

		// coded messages are dropped from a replayed chat history; seat codes are
		// still handed on
		public static void OnReplay(MatchUpdatePacket packet)
		{
			if (packet?.Chat == null) return;
			var kept = new List<ChatMessage>();
			foreach (ChatMessage msg in packet.Chat)
				if (msg == null || !IsCoded(msg.Message)) kept.Add(msg);
				else
				{
					if (msg.Message.StartsWith(SeatMove.Prefix))
						Plugin.Safe("seat replay", () => SeatMove.OnChat(new ReceiveChatPacket
						{ Slot = msg.PlayerSlot, Message = msg.Message }));
				}
			if (kept.Count != packet.Chat.Count)
			{
				packet.Chat.Clear();
				packet.Chat.AddRange(kept);
			}
		}

		private static readonly AccessTools.FieldRef<ChatLog, RectTransform> ContentRef =
			AccessTools.FieldRefAccess<ChatLog, RectTransform>("ChatContent");
		private static float next;

		// coded lines already in the chat log are removed on a timer
		public static void Tick()
		{
			PlayManager pm = PlayManager.Instance;
			if (pm == null || Time.unscaledTime < next) return;
			next = Time.unscaledTime + 1f;
			ChatLog log = pm.ui?.ChatControl?.chatLog;
			if (log == null) return;
			RectTransform content = ContentRef(log);
			if (content == null) return;
			for (int i = content.childCount - 1; i >= 0; i--)
			{
				Transform li = content.GetChild(i);
				if (!li.gameObject.activeSelf) continue;
				var tmp = li.GetComponent<TextMeshProUGUI>();
				if (tmp == null) continue;
				string visible = tags.Replace(tmp.text ?? "", "").Trim();
				if (coded.IsMatch(visible))
				{
					li.gameObject.SetActive(false);
					UnityEngine.Object.Destroy(li.gameObject);
				}
			}
		}

		public static bool IsCoded(string message)
		{
			return message != null && coded.IsMatch(message.Trim());
		}

		public static bool ShouldHide(string message) => IsCoded(message);
	}

	[HarmonyPatch(typeof(GameSession), "OnMatchUpdate")]
	internal static class Patch_CodedReplay
	{
		private static void Prefix(MatchUpdatePacket packet)
		{
			Plugin.Safe("coded replay", () => CodedChat.OnReplay(packet));
		}
	}
}
