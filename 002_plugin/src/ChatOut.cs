using System.Collections;
using System.Collections.Generic;
using System.Text;
using Mindnight;
using UnityEngine;

namespace MoreGamemodes
{
	// Outbound chat.
	internal static class ChatOut
	{
		// Mindnight's chat is 140 characters; longer lines are cut to fit.
		public const int MaxLength = 140;

		public static IEnumerator Send(string text)
		{
			NetworkManager nm = NetworkManager.Instance;
			if (nm == null || nm.gameSession == null) yield break;
			while (Time.time - nm.gameSession.lastChatSend < 0.35f) yield return null;
			nm.SendChat(text.Length <= MaxLength ? text : text.Substring(0, MaxLength));
		}

		// head, then the label and as many names as fit, then tail. Names that don't
		// fit are cut off with ", ..." so the line stays within the limit.
		public static string Fit(string head, string listLabel, List<string> names, string tail)
		{
			// With no label or no names, only the head is returned and the tail is dropped.
			if (listLabel == null || names.Count == 0) return head;

			var line = new StringBuilder(head + listLabel);
			for (int i = 0; i < names.Count; i++)
			{
				string part = (i > 0 ? ", " : "") + names[i];
				// The 5 reserves room for ", ..." itself. With head+label at 120 and tail at 10, a
				// 6-character part is refused, since 120+6+10+5 = 141.
				if (line.Length + part.Length + tail.Length + 5 > MaxLength) { line.Append(", ..."); break; }
				line.Append(part);
			}
			line.Append(tail);
			// Still cut in case head, label and tail alone exceed the limit.
			return line.Length > MaxLength ? line.ToString().Substring(0, MaxLength) : line.ToString();
		}

		// A system line in the local chat.
		public static void System(string text)
		{
			PlayManager pm = PlayManager.Instance;
			if (pm != null && pm.ui != null && pm.ui.ChatControl != null) pm.ui.ChatControl.SystemMessage(ChatColors.TagModes(text), false);
		}
	}
}
