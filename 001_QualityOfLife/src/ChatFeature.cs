/*
 * Extends the in-game chat log with timestamps, a text size setting, a per-player filter and a
 * NOTES tab, keeping a record of each game-channel line in per-game state. Attach must run first.
 * It caches the log's private content and scroll rect, builds the filter row and the notes tab,
 * and then calls Refresh. OnPrint records each new printed line and wraps its UI object in a
 * QolChatLine. ApplyAll and Refresh later rebuild every wrapped line from that record when
 * settings or the filter change. BeginReplay and EndReplay bracket a match update so that replayed
 * lines are paired with the copies already stored. The two MonoBehaviours at the end forward drag,
 * click and per-frame events to ChatResize.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.UI.Chat;
using Mindnight.UI.Controls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ToggleGroup = Mindnight.UI.Controls.ToggleGroup;

namespace QualityOfLife
{
    /// <summary>
    /// Chat timestamps, per player filters, text size and a per game
    /// NOTES tab.
    /// </summary>
    static class ChatFeature
    {
        /// <summary>
        /// Sentinel meaning "no filter". It is -2 so it cannot collide with -1, which marks an
        /// unknown slot in the replay queue and in PendingSlot.
        /// </summary>
        public const int AllSlots = -2;
        public static int FilterSlot = AllSlots; // -2 = All, else a guy slot

        /// <summary>
        /// Harmony field refs built once, giving read access to ChatLog's private ChatContent and
        /// ScrollRect fields on any instance.
        /// </summary>
        static readonly AccessTools.FieldRef<ChatLog, RectTransform> ContentRef
            = AccessTools.FieldRefAccess<ChatLog, RectTransform>("ChatContent");
        static readonly AccessTools.FieldRef<ChatLog, ScrollRect> ScrollRef
            = AccessTools.FieldRefAccess<ChatLog, ScrollRect>("ScrollRect");

        /// <summary>
        /// Set by Attach and nulled by Detach. OnPrint only handles lines from the log cached here.
        /// </summary>
        static ChatLog log;
        static RectTransform content;
        static ScrollRect scroll;

        // Replay dedupe: the server may replay chat after a reconnect that
        // we already have. Lines we already have keep their old time,
        // new ones in the replay get an unknown time.
        static Queue<int> replayQueue;
        /// <summary>
        /// The chat list as it stood before a replay started. replayCursor is the index in it from
        /// which FindOld resumes its search.
        /// </summary>
        static List<ChatLineData> replayOld;
        static int replayCursor;

        // Filter row
        static readonly Dictionary<int, Image> filterBgs = new Dictionary<int, Image>();
        static RectTransform filterRow;
        /// <summary>
        /// scrollShifted records whether the ScrollRect's top is currently lowered by
        /// FilterRowHeight, so that Refresh applies or undoes the shift exactly once.
        /// </summary>
        static float scrollTopOriginal;
        static bool scrollShifted;
        const float FilterRowHeight = 26f;

        // Notes tab
        static ToggleGroup group;
        static ToggleButton notesTab;
        static QolInputField notesInput;
        static GameObject notesPanel;
        static CanvasGroup notesPanelGroup;
        /// <summary>
        /// True while the notes text is being set from code, so the change listener does not write
        /// it back and mark the store dirty.
        /// </summary>
        static bool loadingNotes;

        /// <summary>
        /// Slot given to the next line when no replay is running. It defaults to -1, an unknown
        /// slot.
        /// </summary>
        public static int PendingSlot = -1;

        /// <summary>
        /// FilterSlot and scrollShifted are reset before building, because the new ScrollRect has
        /// not been shifted yet. Refresh at the end then applies the current settings to the fresh
        /// UI.
        /// </summary>
        public static void Attach(PlayManager pm)
        {
            log = pm.ui.ChatControl.chatLog;
            content = ContentRef(log);
            scroll = ScrollRef(log);
            FilterSlot = AllSlots;
            scrollShifted = false;

            MakeLinesFollowWidth();
            BuildFilterRow();
            BuildNotesTab(pm);
            Refresh();
        }

        public static void Detach()
        {
            log = null;
            content = null;
            scroll = null;
            filterRow = null;
            filterBgs.Clear();
            group = null;
            notesTab = null;
            notesInput = null;
            replayQueue = null;
            replayOld = null;
            FilterSlot = AllSlots;
        }

        // ---------------------------------------------------------------
        //  Replay dedupe
        // ---------------------------------------------------------------

        public static void BeginReplay(MatchUpdatePacket packet)
        {
            // One queue entry per message in the packet, in packet order. Private messages
            // contribute their player slot and all others contribute -1. For example, [public,
            // private from slot 3] becomes the queue [-1, 3], consumed one entry per printed line.
            if (!Game.Active || packet == null || packet.Chat == null) return;
            replayQueue = new Queue<int>(packet.Chat.Select(m =>
                m.ChatMessageType == ChatMessageType.Private ? m.PlayerSlot : -1));
            // The stored list is set aside and replaced with an empty one, so the replayed lines
            // rebuild Game.S.Chat in replay order.
            replayOld = Game.S.Chat;
            replayCursor = 0;
            Game.S.Chat = new List<ChatLineData>();
        }

        public static void EndReplay()
        {
            // If no line was printed during the update but the old list had lines, the swap is
            // undone. Otherwise the rebuilt list stays, and old lines that were not replayed are
            // no longer in it.
            if (replayOld != null && Game.S != null && Game.S.Chat.Count == 0 && replayOld.Count > 0)
                Game.S.Chat = replayOld; // not a replay after all, keep what we had
            replayQueue = null;
            replayOld = null;
        }

        // ---------------------------------------------------------------
        //  New lines
        // ---------------------------------------------------------------

        public static void OnPrint(ChatLog chatLog, string from, string message, RectTransform rt)
        {
            // Only lines from the attached log's game channel are recorded. Other channels get no
            // QolChatLine, so ApplyAll skips them.
            if (!Game.Active || rt == null || chatLog != log || chatLog.Channel != ChatChannel.game) return;

            int slot = PendingSlot;
            // During a replay the slot comes from the packet queue instead of PendingSlot. Once
            // the queue is empty it falls back to -1.
            if (replayQueue != null)
                slot = replayQueue.Count > 0 ? replayQueue.Dequeue() : -1;

            ChatLineData d = new ChatLineData
            {
                Slot = slot,
                From = from ?? "",
                Message = message ?? ""
            };

            if (replayQueue != null)
            {
                // Reconnect replay. Already have it? Keep the old time.
                ChatLineData old = FindOld(d);
                if (old != null)
                {
                    d.UtcTicks = old.UtcTicks;
                    d.TimeKnown = old.TimeKnown;
                }
            }
            else
            {
                // Live lines are stamped with the current UTC ticks. Conversion to local time
                // happens only when Stamp formats the line.
                d.UtcTicks = System.DateTime.UtcNow.Ticks;
                d.TimeKnown = true;
            }

            Game.S.Chat.Add(d);
            Store.MarkDirty();

            // New lines get the same width fix that MakeLinesFollowWidth gave the existing ones.
            FitLineWidth(rt);

            var text = rt.GetComponent<TextMeshProUGUI>();
            QolChatLine line = rt.gameObject.AddComponent<QolChatLine>();
            line.Data = d;
            // The text is kept without a stamp, so ApplyStamp can rebuild it from scratch whenever
            // the setting changes instead of stacking prefixes. Without a TextMeshPro component it
            // falls back to sender plus message.
            line.Original = text != null ? text.text : d.From + d.Message;
            // A base size of 0 makes ApplySize leave the line alone.
            line.BaseSize = text != null ? text.fontSize : 0f;

            ApplyStamp(line);
            ApplySize(line);
            // Visibility is decided at once, so a line from a filtered-out player never appears.
            rt.gameObject.SetActive(IsVisible(line));
        }

        /// <summary>
        /// Static and not reset by Detach, so the line component layout is logged once per process.
        /// </summary>
        static bool loggedLineLayout;

        /// <summary>
        /// Lets the list content and its lines take the panel's width:
        /// the layout group controls and expands child width, and the
        /// content is stretched horizontally instead of fitted.
        /// </summary>
        static void MakeLinesFollowWidth()
        {
            if (content == null) return;

            var vlg = content.GetComponent<VerticalLayoutGroup>();
            if (vlg == null) return;

            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;

            var fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter != null) fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            // Horizontal anchors 0..1 with a width delta of 0 make the content exactly as wide as
            // its parent, keeping its vertical placement.
            content.anchorMin = new Vector2(0f, content.anchorMin.y);
            content.anchorMax = new Vector2(1f, content.anchorMax.y);
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
            content.anchoredPosition = new Vector2(0f, content.anchoredPosition.y);

            Plugin.Log.LogInfo($"Chat list: padding {vlg.padding.left}/{vlg.padding.right}, width {content.rect.width:0}");

            // Lines printed before Attach get the same treatment as new ones.
            foreach (Transform child in content)
                FitLineWidth(child as RectTransform);
        }

        static void FitLineWidth(RectTransform rt)
        {
            if (rt == null) return;

            if (!loggedLineLayout)
            {
                loggedLineLayout = true;
                var names = new List<string>();
                foreach (var c in rt.GetComponents<Component>()) names.Add(c.GetType().Name);
                Plugin.Log.LogInfo($"Chat line layout: [{string.Join(", ", names.ToArray())}] width {rt.rect.width:0}");
            }

            // An unconstrained fitter stops the line sizing itself to its text, so the parent
            // layout group decides its width.
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var le = rt.GetComponent<LayoutElement>();
            if (le != null)
            {
                // In Unity's LayoutElement, -1 leaves these widths unset, so the layout group's
                // forced expansion decides the width.
                le.preferredWidth = -1f;
                le.minWidth = -1f;
            }
        }

        /// <summary>Pair a replayed line with our old copy, which sits later
        /// in the list. Both lists are in arrival order so the cursor only
        /// moves forward.</summary>
        static ChatLineData FindOld(ChatLineData d)
        {
            // Example: the old list is [A, B, C] and the replay prints B then C. B matches index 1
            // and the cursor moves to 2, then C matches index 2. An A replayed after that is no
            // longer found. Identical duplicate lines pair up in order.
            if (replayOld == null) return null;
            for (int i = replayCursor; i < replayOld.Count; i++)
            {
                ChatLineData o = replayOld[i];
                if (o.Slot == d.Slot && o.From == d.From && o.Message == d.Message)
                {
                    replayCursor = i + 1;
                    return o;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------
        //  Timestamps and size, applied to existing lines
        // ---------------------------------------------------------------

        static void ApplyStamp(QolChatLine line)
        {
            var text = line.GetComponent<TextMeshProUGUI>();
            if (text == null) return;

            text.text = Settings.ChatTimestamps.Value
                ? Stamp(line.Data) + line.Original
                : line.Original;
        }

        static string Stamp(ChatLineData d)
        {
            bool seconds = Settings.TimestampSeconds.Value;
            // Unknown times show dashes of the same shape as the time, so stamped lines stay
            // aligned.
            string time = d.TimeKnown
                ? new System.DateTime(d.UtcTicks, System.DateTimeKind.Utc).ToLocalTime()
                    .ToString(seconds ? "HH:mm:ss" : "HH:mm")
                : (seconds ? "--:--:--" : "--:--");
            // The stamp is greyed with a TextMeshPro rich text tag, for example "[14:05] " when
            // seconds are off.
            return $"<color=#7A7A7A>[{time}]</color> ";
        }

        static void ApplySize(QolChatLine line)
        {
            if (line.BaseSize <= 0f) return;
            var text = line.GetComponent<TextMeshProUGUI>();
            if (text == null) return;
            // The setting is a percentage of the line's original size. For example, base 20 with
            // setting 150 gives 30.
            float size = line.BaseSize * Settings.ChatTextSize.Value / 100f;
            // The font size is only assigned when it differs, so ApplyAll does not reassign it on
            // every line each pass.
            if (!Mathf.Approximately(text.fontSize, size)) text.fontSize = size;
        }

        // ---------------------------------------------------------------
        //  Filters
        // ---------------------------------------------------------------

        static bool IsVisible(QolChatLine line)
        {
            // When the filter is off or set to All, everything shows. Otherwise a line without
            // data is hidden.
            if (!Settings.ChatFilter.Value || FilterSlot == AllSlots) return true;
            return line.Data != null && line.Data.Slot == FilterSlot;
        }

        public static void SetFilter(int slot)
        {
            // Clicking the active player's button goes back to All. The ALL button passes
            // AllSlots, so it always lands on All.
            FilterSlot = (FilterSlot == slot) ? AllSlots : slot;
            ApplyAll();
            UpdateFilterButtons();
            NotesPopup.Refresh();
        }

        static void BuildFilterRow()
        {
            filterBgs.Clear();
            if (log == null || scroll == null) return;

            // Top of the ScrollRect before the row shifts it, so toggling
            // the setting more than once does not compound it.
            scrollTopOriginal = ((RectTransform)scroll.transform).offsetMax.y;

            // The row is inset 8 units on each side and spans from 6 to 28 units below the log's
            // top, inside the band that Refresh frees by lowering the ScrollRect by
            // FilterRowHeight.
            filterRow = UIKit.Rect("QolFilterRow", log.transform);
            filterRow.anchorMin = new Vector2(0f, 1f);
            filterRow.anchorMax = new Vector2(1f, 1f);
            filterRow.pivot = new Vector2(0.5f, 1f);
            filterRow.offsetMin = new Vector2(8f, -(FilterRowHeight + 2f));
            filterRow.offsetMax = new Vector2(-8f, -6f);

            var hlg = filterRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 3f;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = true;

            // ALL is 44 units wide. Each player button is FilterRowHeight wide, in the order given
            // by Game.GuysByNumber.
            AddFilterButton(AllSlots, "ALL", Theme.White, 44f, "Show every message");
            foreach (var guy in Game.GuysByNumber())
            {
                AddFilterButton(guy.Slot, Game.Number(guy.Slot).ToString(), Game.ColorOf(guy),
                    FilterRowHeight, "Only " + guy.Username + "'s messages");
            }

            UpdateFilterButtons();
        }

        static void AddFilterButton(int slot, string label, Color fg, float width, string tooltip)
        {
            Button b = UIKit.FlatButton(filterRow, "Filter_" + label, label, 18, Theme.TabIdle, fg,
                () => SetFilter(slot));
            var le = b.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.minWidth = width;
            UIKit.Tooltip(b.gameObject, tooltip);
            // Buttons are keyed by slot so UpdateFilterButtons can highlight the one matching
            // FilterSlot.
            filterBgs[slot] = (Image)b.targetGraphic;
        }

        static void UpdateFilterButtons()
        {
            foreach (var kv in filterBgs)
            {
                if (kv.Value == null) continue;
                bool on = (kv.Key == FilterSlot);
                // Only the active filter's button gets the lighter background. All others use the
                // idle tab colour.
                kv.Value.color = on ? Theme.Hex("#6A6A6A") : Theme.TabIdle;
            }
        }

        static void ApplyAll()
        {
            if (content == null) return;
            // Every wrapped line is rebuilt from its record, because a settings change can affect
            // stamp, size and visibility at once.
            foreach (Transform child in content)
            {
                QolChatLine line = child.GetComponent<QolChatLine>();
                if (line == null) continue;
                ApplyStamp(line);
                ApplySize(line);
                bool vis = IsVisible(line);
                if (child.gameObject.activeSelf != vis) child.gameObject.SetActive(vis);
            }
            // Hiding or resizing lines moves the content, so the view is sent back to the newest
            // line.
            ScrollToBottom();
        }

        public static void ScrollToBottomPublic() { ScrollToBottom(); }

        static void ScrollToBottom()
        {
            if (scroll == null) return;
            // Forcing a canvas update first lets the layout reflect the changes just made before
            // the position is set. A vertical position of 0 is the bottom.
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 0f;
        }

        // ---------------------------------------------------------------
        //  NOTES tab
        // ---------------------------------------------------------------

        static void BuildNotesTab(PlayManager pm)
        {
            group = pm.ui.ChatControl.GetComponent<ToggleGroup>();
            // The tab group must have buttons and a content for each one, because the notes tab is
            // appended to both arrays as a matching pair.
            if (group == null || group.Buttons == null || group.Buttons.Length == 0
                || group.Contents == null || group.Contents.Length != group.Buttons.Length)
            {
                Plugin.Log.LogWarning("Chat tabs not found, NOTES tab disabled.");
                group = null;
                return;
            }

            // The new tab is a clone of the last existing tab, so it inherits that tab's look,
            // parent and height.
            ToggleButton source = group.Buttons[group.Buttons.Length - 1];
            RectTransform sourceRt = (RectTransform)source.transform;

            GameObject go = Object.Instantiate(source.gameObject, source.transform.parent, false);
            go.name = "QolNotesButton";
            notesTab = go.GetComponent<ToggleButton>();
            notesTab.BindActiveObject = null; // don't let ToggleGroup tie it to a chat box

            RectTransform rt = (RectTransform)go.transform;
            // Gap is the chat control's width minus the right edge of the last tab. For example, a
            // width of 600 and a tab at x 400, 120 wide with pivot 0.5, gives an edge of 460 and a
            // gap of 140. The clamp then keeps the width between 80 and the source width, here
            // 120.
            float gap = ((RectTransform)pm.ui.ChatControl.transform).rect.width
                - (sourceRt.anchoredPosition.x + sourceRt.rect.width * (1f - sourceRt.pivot.x));
            rt.sizeDelta = new Vector2(Mathf.Clamp(gap, 80f, sourceRt.rect.width), sourceRt.sizeDelta.y);
            // The new tab's pivot point is placed its pivot share of its own width past the
            // source's right edge. In the example above that is 460 + 60 = 520, so the two tabs
            // touch.
            rt.anchoredPosition = new Vector2(
                sourceRt.anchoredPosition.x + sourceRt.rect.width * (1f - sourceRt.pivot.x) + rt.sizeDelta.x * rt.pivot.x,
                sourceRt.anchoredPosition.y);

            Text label = go.GetComponentInChildren<Text>();
            if (label != null) label.text = "NOTES";

            TooltipTrigger tip = go.GetComponent<TooltipTrigger>();
            if (tip != null) tip.tooltipString = "Your private notes for this game. Only you can see them.";

            Button b = notesTab.Button;
            // A fresh event drops the listeners copied from the cloned tab, so clicking NOTES only
            // runs the handler below.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() =>
            {
                // A second click while open is a reveal request, not a
                // toggle-off.
                if (notesPanel != null && notesPanel.activeInHierarchy
                    && notesPanelGroup != null && notesPanelGroup.alpha > 0.5f)
                    notesTab.Toggled = false;
                // After the group call, the input is focused once it can take input.
                group.OnToggleButton(notesTab);
                FocusNotes();
            });
            notesTab.Toggled = false;

            // Notes panel beside the chat contents, covering the box.
            Transform parent = group.Contents[0].transform.parent;
            RectTransform panel = UIKit.Rect("QolNotesPanel", parent);
            UIKit.Stretch(panel);
            var cg = panel.gameObject.AddComponent<CanvasGroup>();
            notesPanel = panel.gameObject;
            notesPanelGroup = cg;

            // Chat panel background behind it.
            Sprite woodSprite = Theme.GameSprite("chatbackground");
            // The panel reuses the game's chat background sprite. If the sprite is not found, a
            // plain input colour is used instead.
            UIKit.Stretch(UIKit.Image(panel, "Background", woodSprite,
                woodSprite != null ? Color.white : Theme.InputBg).rectTransform);

            notesInput = UIKit.Input(panel, "NotesInput", "Global notes for this game...", 20, true);
            UIKit.Stretch(notesInput.GetComponent<RectTransform>(), 8f, 10f, 8f, 10f);
            // The saved notes are loaded with the listener guard set, so loading them is not
            // recorded as an edit.
            loadingNotes = true;
            notesInput.text = Game.S.GlobalNotes ?? "";
            loadingNotes = false;
            notesInput.onValueChanged.AddListener(v =>
            {
                // Edits made while no game is active are not stored.
                if (loadingNotes || !Game.Active) return;
                Game.S.GlobalNotes = v;
                Store.MarkDirty();
            });

            // Hidden until the tab is opened.
            panel.gameObject.SetActive(false);
            Plugin.Instance.StartCoroutine(PrewarmNotes());

            // Register with the tab group.
            group.Buttons = group.Buttons.Concat(new[] { notesTab }).ToArray();
            group.Contents = group.Contents.Concat(new[] { cg }).ToArray();
        }

        /// <summary>
        /// After a short delay, shows the notes panel invisibly for two
        /// frames so it lays out before its first real use, then hides it
        /// again unless the tab was opened meanwhile.
        /// </summary>
        static IEnumerator PrewarmNotes()
        {
            yield return new WaitForSeconds(1.5f);
            if (notesPanel == null || notesPanelGroup == null || notesPanel.activeSelf) yield break;

            // The group's current settings are saved here and put back only if the tab was not
            // opened during the warm-up.
            float alpha = notesPanelGroup.alpha;
            bool raycasts = notesPanelGroup.blocksRaycasts;
            bool interactable = notesPanelGroup.interactable;

            // Invisible and inert while it lays out.
            notesPanelGroup.alpha = 0f;
            notesPanelGroup.blocksRaycasts = false;
            notesPanelGroup.interactable = false;

            notesPanel.SetActive(true);
            // Two frames give the layout time to build while the panel is invisible.
            yield return null;
            yield return null;
            if (notesPanel == null || notesPanelGroup == null) yield break;
            if (notesTab != null && notesTab.Toggled) yield break; // opened for real meanwhile

            notesPanel.SetActive(false);
            notesPanelGroup.alpha = alpha;
            notesPanelGroup.blocksRaycasts = raycasts;
            notesPanelGroup.interactable = interactable;
        }

        static void FocusNotes()
        {
            if (notesInput != null) Plugin.Instance.StartCoroutine(FocusNotesWhenReady());
        }

        static IEnumerator FocusNotesWhenReady()
        {
            // Wait up to a second for the input to become active and
            // interactable before selecting it.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime)
            {
                if (notesInput == null) yield break;
                if (notesInput.isActiveAndEnabled && notesInput.IsInteractable())
                {
                    var es = EventSystem.current;
                    if (es != null) es.SetSelectedGameObject(notesInput.gameObject);
                    notesInput.ActivateInputField();
                    // Two frames pass after activation before the caret is moved to the end
                    // without a selection. The move only happens if the field really has focus.
                    yield return null;
                    yield return null;
                    if (notesInput != null && notesInput.isFocused) notesInput.MoveTextEnd(false);
                    yield break;
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------------
        //  Refresh
        // ---------------------------------------------------------------

        public static void Refresh()
        {
            if (log == null) return;
            bool filterOn = Settings.ChatFilter.Value;

            // Turning the filter setting off also clears any active filter, so no lines stay
            // hidden.
            if (!filterOn) FilterSlot = AllSlots;
            if (filterRow != null) filterRow.gameObject.SetActive(filterOn);

            // The shift is applied only when the state changes, so repeated Refresh calls never
            // compound it. For example, a top offset of -40 becomes -66 with the filter on, and
            // -40 again with it off.
            if (scroll != null && filterOn != scrollShifted)
            {
                RectTransform srt = (RectTransform)scroll.transform;
                srt.offsetMax = new Vector2(srt.offsetMax.x,
                    filterOn ? scrollTopOriginal - FilterRowHeight : scrollTopOriginal);
                scrollShifted = filterOn;
            }
            UpdateFilterButtons();

            if (notesTab != null)
            {
                bool notesOn = Settings.GlobalNotes.Value;
                // If notes are disabled while the tab is open, the group goes back to its first
                // page before the tab is hidden.
                if (!notesOn && notesTab.Toggled) group.GoToPage(0); // closing setting closes the tab
                notesTab.gameObject.SetActive(notesOn);
            }

            ApplyAll();
        }

    }

    /// <summary>
    /// Drag handle that resizes the chat. Double click resets the size.
    /// </summary>
    public class QolChatResizer : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Offset from the cursor to the handle corner, in the chat parent's local space, captured
        /// when the drag starts.
        /// </summary>
        Vector2 grabOffset;

        public void OnPointerEnter(PointerEventData e) { CursorUtil.SetCursorHighlight(); }
        public void OnPointerExit(PointerEventData e) { CursorUtil.SetCursorNormal(); }

        public void OnBeginDrag(PointerEventData e)
        {
            Vector2 local;
            if (ChatResize.Chat == null || !ChatResize.MouseInParent(e, out local)) return;
            // Hold the handle under the cursor where the player grabbed it.
            Vector2 handle = (Vector2)ChatResize.Chat.localPosition + ChatResize.Chat.sizeDelta;
            grabOffset = handle - local;
        }

        public void OnDrag(PointerEventData e)
        {
            Vector2 local;
            if (ChatResize.Chat == null || !ChatResize.MouseInParent(e, out local)) return;
            // Continuing that example, moving the cursor to (595, 345) asks for a size of (595 + 5
            // - 100, 345 + 5 - 50) = (500, 300).
            ChatResize.SetSize(local + grabOffset - (Vector2)ChatResize.Chat.localPosition);
        }

        /// <summary>
        /// The size is saved only when the drag ends, not on every drag step.
        /// </summary>
        public void OnEndDrag(PointerEventData e) { ChatResize.SaveSize(); }

        public void OnPointerClick(PointerEventData e)
        {
            // A double click resets the size. Single clicks do nothing.
            if (e.clickCount == 2) ChatResize.ResetSize();
        }
    }

    /// <summary>Keeps the resize handle following the chat, every
    /// LateUpdate.</summary>
    public class QolChatHandleFollower : MonoBehaviour
    {
        /// <summary>
        /// Running in LateUpdate comes after all Update calls that frame, so the handle tracks the
        /// chat's final position.
        /// </summary>
        void LateUpdate() { ChatResize.Follow(); }
    }
}
