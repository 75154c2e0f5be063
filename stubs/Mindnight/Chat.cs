// Stand-in for MINDNIGHT's chat (game and lobby), its tab group and the tooltips.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Mindnight;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Mindnight.UI.Chat
{
    public enum ChatChannel { game, lobby }

    public class ChatLog : MonoBehaviour
    {
        public ChatChannel Channel;
        internal RectTransform ChatContent;
        internal ScrollRect ScrollRect;
        internal TextMeshProUGUI ChatTextPrefab;

        // One line: a copy of the line prefab in the content list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RectTransform Print(string from, string message)
        {
            var line = Instantiate(ChatTextPrefab, ChatContent, false);
            line.name = "ChatLine";
            line.text = from + message;
            line.gameObject.SetActive(true);
            ScrollRect.verticalNormalizedPosition = 0f;
            return line.rectTransform;
        }

        internal void Clear()
        {
            foreach (Transform line in ChatContent) Destroy(line.gameObject);
        }
    }

    public class ChatControl : MonoBehaviour
    {
        public ChatLog chatLog;
        public ChatBox chatBox;
        internal PriorityRegex priorityRegex = new PriorityRegex();

        // A player's line goes through the find/replace patterns (colours) first.
        internal RectTransform Print(string from, string message) => chatLog.Print(from, priorityRegex.Apply(message));

        public void SystemMessage(string message, bool important)
            => chatLog.Print("", "<color=" + (important ? "#ED1C25" : "#8C8C8C") + ">" + message + "</color>");

        public void AddFindReplacePattern(FindReplacePair pair)
        {
            priorityRegex.findPairs.Add(pair);
            priorityRegex.findPairs.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }

        // Enter opens the chat box.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Return) && !chatBox.IsInputActive && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(chatBox.input.gameObject);
        }
    }

    public class ChatBox : MonoBehaviour
    {
        internal InputField input;
        internal Action<string> send;
        public bool IsInputActive => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == input.gameObject;

        internal void Submit(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            input.text = "";
            EventSystem.current?.SetSelectedGameObject(null);   // sending closes the box
            send(text.Trim());
        }
    }

    // The lobby's chat.
    public class GlobalChat : MonoBehaviour
    {
        internal static GlobalChat Current;
        public ChatControl chat;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyMessage(LobbyMessagePacket packet)
            => chat.Print((packet.Sender?.Nickname ?? "?") + ": ", packet.Message);

        internal void Send(string text) => NetworkManager.Instance.Send(new LobbyMessagePacket { Message = text });

        private void OnDestroy() { if (Current == this) Current = null; }
    }

    public class FindReplacePair
    {
        internal readonly Regex Regex;
        internal readonly string Replacement;
        internal readonly int Priority;

        public FindReplacePair(string pattern, string replacement, RegexOptions options, int priority)
        {
            Regex = new Regex(pattern, options);
            Replacement = replacement;
            Priority = priority;
        }
    }

    public class PriorityRegex
    {
        internal List<FindReplacePair> findPairs = new List<FindReplacePair>();

        public static string ColorReplacePatternHex(string hex) => "<color=" + hex + ">$0</color>";

        // One pass over the line as written: where matches overlap, the higher priority (then the earlier) wins.
        internal string Apply(string text)
        {
            var taken = new List<KeyValuePair<FindReplacePair, Match>>();
            foreach (var hit in findPairs.SelectMany(p => p.Regex.Matches(text).Cast<Match>().Where(m => m.Length > 0)
                         .Select(m => new KeyValuePair<FindReplacePair, Match>(p, m))).OrderByDescending(h => h.Key.Priority).ThenBy(h => h.Value.Index))
                if (!taken.Any(t => hit.Value.Index < t.Value.Index + t.Value.Length && t.Value.Index < hit.Value.Index + hit.Value.Length)) taken.Add(hit);
            foreach (var t in taken.OrderByDescending(t => t.Value.Index))
                text = text.Substring(0, t.Value.Index) + t.Value.Result(t.Key.Replacement) + text.Substring(t.Value.Index + t.Value.Length);
            return text;
        }
    }
}

namespace Mindnight.UI.Controls
{
    // Tabs: each button shows its content page (and its bound object) and hides the others.
    public class ToggleGroup : MonoBehaviour
    {
        public ToggleButton[] Buttons;
        public CanvasGroup[] Contents;

        public void OnToggleButton(ToggleButton button) => GoToPage(Array.IndexOf(Buttons, button));

        public void GoToPage(int page)
        {
            for (int i = 0; i < Buttons.Length; i++)
            {
                bool on = i == page;
                Buttons[i].Toggled = on;
                if (Buttons[i].BindActiveObject != null) Buttons[i].BindActiveObject.SetActive(on);
                if (i >= Contents.Length) continue;
                Contents[i].alpha = on ? 1f : 0f;
                Contents[i].blocksRaycasts = on;
                Contents[i].gameObject.SetActive(on);
            }
        }
    }

    public class ToggleButton : MonoBehaviour
    {
        public GameObject BindActiveObject;
        public UnityEngine.UI.Button Button;
        public bool Toggled;
    }
}

public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string tooltipString;
    public void OnPointerEnter(PointerEventData eventData) => TooltipSystem.Instance?.ShowTooltip(this, GetComponentInParent<Canvas>(), tooltipString, false, false);
    public void OnPointerExit(PointerEventData eventData) => TooltipSystem.Instance?.HideTooltip(this);
}

public class TooltipSystem : MonoBehaviour
{
    public static TooltipSystem Instance { get; internal set; }
    public Tooltip activeTooltip;
    internal Tooltip tooltip;
    private TooltipTrigger owner;

    public void ShowTooltip(TooltipTrigger trigger, Canvas canvas, string text, bool above, bool wide)
    {
        if (string.IsNullOrEmpty(text)) return;
        owner = trigger;
        tooltip.txtTooltip.text = text;
        tooltip.gameObject.SetActive(true);
        activeTooltip = tooltip;
    }

    public void HideTooltip(TooltipTrigger trigger)
    {
        if (trigger != owner) return;
        owner = null;
        activeTooltip = null;
        tooltip.gameObject.SetActive(false);
    }
}

public class Tooltip : MonoBehaviour
{
    public Text txtTooltip;
}
