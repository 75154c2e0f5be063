/*
 * Shows a per-player popup on the overlay with the player's approved nodes, tag buttons, an
 * Alpha/Beta guess row, a notes field and a chat-filter button. Build creates the UI once, and
 * every later Open or Refresh reuses it. Open then sets `current`, runs Fill to copy that player's
 * stored data into the controls, and places the panel. Each edit writes straight into the player's
 * data and calls Store.MarkDirty, and tag and align clicks call Fill again to repaint. Tick closes
 * the panel on any click outside it, and a drag saves a per-player position for later opens.
 */
using Mindnight;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QualityOfLife;

internal static class NotesPopup
{
    /// <summary>
    /// Fixed panel width, used by Build for the frame and by Position and Clamp to keep the right
    /// edge on screen.
    /// </summary>
    const float Width = 330f;
    static RectTransform root;
    static TextMeshProUGUI title;
    static RectTransform tagRow;
    static RectTransform nodeRow;
    static Image[] tagBgs;
    static Text[] tagLabels;
    static RectTransform alignRow;
    static Image[] alignBgs;
    static QolInputField input;
    static Button chatButton;
    static Text chatButtonText;
    static Guy current;
    /// <summary>
    /// Set only while Fill writes the stored notes into the input, so the change listener doesn't
    /// write them back and mark the store dirty.
    /// </summary>
    static bool loading;

    /// <summary>
    /// -1 means nothing is suppressed; otherwise it holds the slot whose popup was just closed by a
    /// right-click outside.
    /// </summary>
    static int suppressSlot = -1;

    public static bool IsOpen => root != null && root.gameObject.activeSelf;

    public static void Toggle(Guy g)
    {
        if (g == null) return;
        // Swallows one Toggle for the slot whose popup a right-click outside just closed, so that
        // click doesn't reopen the same popup.
        if (suppressSlot == g.Slot)
        {
            suppressSlot = -1;
            return;
        }
        // Toggling the shown player closes it, and toggling another player refills the open panel
        // for them.
        if (IsOpen && current == g) Close();
        else Open(g);
    }

    public static void Tick()
    {
        bool rightMouse = Input.GetMouseButtonDown(1);
        // Any new right-click clears an old suppression, so it lasts only for the click that
        // closed the popup.
        if (rightMouse) suppressSlot = -1;
        if (!IsOpen || QolDragHandle.Dragging) return;
        bool mouse = Input.GetMouseButtonDown(0) || rightMouse;
        if (!mouse) return;
        // A null camera is what RectangleContainsScreenPoint takes for a screen-space overlay
        // canvas; clicks inside the panel keep it open.
        if (RectTransformUtility.RectangleContainsScreenPoint(root, Input.mousePosition, null)) return;
        if (rightMouse && current != null) suppressSlot = current.Slot;
        Close();
    }

    public static void Open(Guy g)
    {
        if (g == null || !Game.Active) return;
        // Nothing opens when both notes and tags are switched off, since the panel would be mostly
        // empty.
        if (!Settings.PlayerNotes.Value && !Settings.PlayerTags.Value) return;
        Build();
        current = g;
        Fill();
        // Placement comes after Fill because the panel's height depends on which rows Fill shows.
        Position(g);
        root.gameObject.SetActive(true);
        // Moving to the last sibling draws the panel above the other overlay children.
        root.SetAsLastSibling();
    }

    public static void Close()
    {
        if (root == null) return;
        // Drops focus from the notes field so keystrokes stop going into a hidden input.
        if (input != null && input.isFocused) input.DeactivateInputField();
        root.gameObject.SetActive(false);
        current = null;
    }

    public static void Refresh()
    {
        if (!IsOpen) return;
        if (!Game.Active || (!Settings.PlayerNotes.Value && !Settings.PlayerTags.Value))
        {
            Close();
            return;
        }
        Fill();
    }

    /// <summary>
    /// Needs Build to have run and `current` to be set, which Open guarantees before its first
    /// call.
    /// </summary>
    static void Fill()
    {
        Guy g = current;
        PlayerData data = Game.Player(g.Slot);
        title.text = Game.RichLabel(g);

        FillNodes(g);

        tagRow.gameObject.SetActive(Settings.PlayerTags.Value);
        for (int i = 0; i < tagBgs.Length; i++)
        {
            // Entries can be null because the arrays are indexed by tag value and only tags listed
            // in Tags.Order get a button.
            if (tagBgs[i] == null) continue;
            // Tag 0 means no tag and is never highlighted; with data.Tag = 2 only button 2 lights,
            // and after SetTag(2) again the tag is 0 and none do.
            bool active = data.Tag == i && i > 0;
            tagBgs[i].color = active ? Theme.Hex("#5A5A5A") : Theme.TabIdle;
            tagLabels[i].color = active ? Theme.White : Theme.TextGray;
        }

        // The guess row shows only when tags are on and MoreGamemodesLink.IsAlphasGame is true.
        alignRow.gameObject.SetActive(Settings.PlayerTags.Value && MoreGamemodesLink.IsAlphasGame);
        // Align values 1 and 2 map to the two buttons, and 0 leaves both idle.
        for (int i = 1; i <= 2; i++)
            alignBgs[i].color = data.Align == i ? Theme.Hex("#5A5A5A") : Theme.TabIdle;

        input.gameObject.SetActive(Settings.PlayerNotes.Value);
        loading = true;
        input.text = data.Notes ?? "";
        loading = false;

        chatButton.gameObject.SetActive(Settings.ChatFilter.Value);
        // The label tells whether the chat filter is already set to this player's slot.
        chatButtonText.text = ChatFeature.FilterSlot == g.Slot ? "SHOW ALL CHAT" : "ONLY THEIR CHAT";
    }

    static void FillNodes(Guy g)
    {
        // Walks backwards while deleting children; each is also deactivated because Destroy takes
        // effect later in the frame and the layout would still count it.
        for (int i = nodeRow.childCount - 1; i >= 0; i--)
        {
            GameObject child = nodeRow.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        MatchHistory mh = Game.PM?.GameSession?.MatchHistory;
        int count = 0;
        if (mh != null)
        {
            foreach (NodeHistory h in mh.NodeHistory)
            {
                // Only approved nodes count; the circle uses the Agent colour when the node was
                // extracting and the Hacker colour when it wasn't.
                bool approved = h.State == NodeState.ApprovedExtracting || h.State == NodeState.ApprovedNoExtracting;
                List<Guy> proposed = h.LastProposal?.ProposedPlayers;
                // Skips nodes whose last proposal didn't include this player.
                if (!approved || proposed == null || !proposed.Contains(g)) continue;
                Image n = UIKit.Image(nodeRow, "N" + h.NodeNumber, PixelArt.Circle(),
                    h.State == NodeState.ApprovedExtracting ? Theme.Agent : Theme.Hacker, false);
                n.rectTransform.sizeDelta = new Vector2(28f, 28f);
                Text label = UIKit.Text(n.transform, "Label", "n" + h.NodeNumber, 17, Theme.White, TextAnchor.MiddleCenter);
                UIKit.Stretch(label.rectTransform, 0f, 1f, 0f, 0f);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                count++;
            }
        }
        // Placeholder text so the row isn't empty when the player is on no approved node.
        if (count == 0)
        {
            Text none = UIKit.Text(nodeRow, "None", "No node yet", 18, Theme.TextGray, TextAnchor.MiddleLeft);
            none.rectTransform.sizeDelta = new Vector2(200f, 28f);
        }
    }

    static void Position(Guy g)
    {
        // Forces the layout and the ContentSizeFitter to run now so rect.height reflects the rows
        // Fill just set.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(root);
        float h = root.rect.height;
        // A top-left pivot makes anchoredPosition the panel's top-left corner, which the offsets
        // here and in Clamp assume.
        root.pivot = new Vector2(0f, 1f);

        PlayerData data = Game.Player(g.Slot);
        Vector2 pos;
        // A position saved by an earlier drag wins over placement next to the player.
        if (data.PopupPlaced) pos = new Vector2(data.PopupX, data.PopupY);
        else
        {
            Vector2 ui = Overlay.FromWorld(g.transform);
            bool left = ui.x < 0f;
            // For a player at ui.x = -200 (left half) x becomes -125, to their right; at ui.x =
            // 200 it becomes 200 - 75 - 330 = -205, so the panel ends 75 units left of them.
            pos = new Vector2(left ? ui.x + 75f : ui.x - 75f - Width, ui.y + 90f + h / 2f);
        }
        root.anchoredPosition = Clamp(pos, h);
    }

    static Vector2 Clamp(Vector2 pos, float h)
    {
        // Keeps a 10-unit margin inside the overlay; with a 1920x1080 root, x stays in [-950, 620]
        // and y in [-530 + h, 530].
        Vector2 half = Overlay.Root.rect.size / 2f;
        pos.x = Mathf.Clamp(pos.x, -half.x + 10f, half.x - Width - 10f);
        pos.y = Mathf.Clamp(pos.y, -half.y + h + 10f, half.y - 10f);
        return pos;
    }

    static void OnDragEnd()
    {
        // Clamps even when nothing is saved, so a drag never leaves the panel off screen.
        root.anchoredPosition = Clamp(root.anchoredPosition, root.rect.height);
        if (current == null || !Game.Active) return;
        PlayerData data = Game.Player(current.Slot);
        data.PopupPlaced = true;
        // Stored as rounded integers; Position reads them back as the corner.
        data.PopupX = Mathf.RoundToInt(root.anchoredPosition.x);
        data.PopupY = Mathf.RoundToInt(root.anchoredPosition.y);
        Store.MarkDirty();
    }

    static void SetTag(int tag)
    {
        if (current == null) return;
        PlayerData data = Game.Player(current.Slot);
        // Clicking the active tag again clears it to 0.
        data.Tag = data.Tag == tag ? 0 : tag;
        Store.MarkDirty();
        PlayersFeature.UpdateBadge(current);
        Fill();
    }

    static void SetAlign(int align)
    {
        if (current == null) return;
        PlayerData data = Game.Player(current.Slot);
        data.Align = data.Align == align ? 0 : align;
        Store.MarkDirty();
        PlayersFeature.UpdateBadge(current);
        Fill();
    }

    static void Build()
    {
        // Builds once, and the static references are reused for every player afterwards.
        if (root != null) return;
        root = UIKit.Image(Overlay.Root, "QolNotesPopup", PixelArt.PanelFrame(), Color.white, true).rectTransform;
        // The 200 height is only a start value, because the ContentSizeFitter below sizes the
        // height to the content.
        UIKit.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(Width, 200f));
        VerticalLayoutGroup layout = root.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 10, 12);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        root.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        QolDragHandle drag = root.gameObject.AddComponent<QolDragHandle>();
        drag.Target = root;
        drag.OnEnd = OnDragEnd;

        RectTransform header = UIKit.Rect("Header", root);
        header.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
        title = UIKit.Tmp(header, "Title", "", 28f, Theme.White, TextAlignmentOptions.Left);
        UIKit.Stretch(title.rectTransform, 2f, 0f, 36f, 0f);
        Transform closeT = UIKit.FlatButton(header, "Close", null, 0, Theme.TabIdle, Theme.White, Close).transform;
        UIKit.Place((RectTransform)closeT, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(28f, 28f));
        UIKit.Place(UIKit.Image(closeT, "Icon", PixelArt.CloseIcon(), Color.white, false).rectTransform,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(14f, 14f));

        nodeRow = UIKit.Rect("Nodes", root);
        nodeRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
        HorizontalLayoutGroup nl = nodeRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        nl.spacing = 6f;
        nl.childAlignment = TextAnchor.MiddleLeft;
        nl.childControlWidth = false;
        nl.childControlHeight = false;
        nl.childForceExpandWidth = false;
        nl.childForceExpandHeight = false;

        tagRow = UIKit.Rect("Tags", root);
        tagRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 104f;
        VerticalLayoutGroup tl = tagRow.gameObject.AddComponent<VerticalLayoutGroup>();
        tl.spacing = 4f;
        tl.childControlWidth = true;
        tl.childControlHeight = true;
        tl.childForceExpandWidth = true;
        tl.childForceExpandHeight = true;
        // Indexed by tag value, not by button order, so every tag value in Tags.Order must be
        // below Tags.Count.
        tagBgs = new Image[Tags.Count];
        tagLabels = new Text[Tags.Count];
        RectTransform line = null;
        for (int i = 0; i < Tags.Order.Length; i++)
        {
            // Starts a new row every three tag buttons.
            if (i % 3 == 0)
            {
                line = UIKit.Rect("TagLine", tagRow);
                HorizontalLayoutGroup l = line.gameObject.AddComponent<HorizontalLayoutGroup>();
                l.spacing = 4f;
                l.childControlWidth = true;
                l.childControlHeight = true;
                l.childForceExpandWidth = true;
                l.childForceExpandHeight = true;
            }
            // Declared inside the loop so each button's lambda captures its own tag value.
            int tag = Tags.Order[i];
            TagInfo info = Tags.Get(tag);
            Button b = UIKit.FlatButton(line, "Tag_" + info.Label, null, 0, Theme.TabIdle, Theme.White, () => SetTag(tag));
            UIKit.Tooltip(b.targetGraphic.gameObject, info.Hint + " Click again to remove it.");
            UIKit.Place(UIKit.Image(b.transform, "Badge", PixelArt.TagBadge(tag), Color.white, false).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -5f), new Vector2(18f, 18f));
            Text label = UIKit.Text(b.transform, "Label", info.Label, 15, Theme.TextGray, TextAnchor.LowerCenter);
            UIKit.Stretch(label.rectTransform, 0f, 3f, 0f, 0f);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            tagBgs[tag] = (Image)b.targetGraphic;
            tagLabels[tag] = label;
        }

        alignRow = UIKit.Rect("Align", root);
        alignRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 34f;
        HorizontalLayoutGroup al = alignRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        al.spacing = 4f;
        al.childControlWidth = true;
        al.childControlHeight = true;
        al.childForceExpandWidth = true;
        al.childForceExpandHeight = true;
        // Size 3 so indices 1 and 2 match the align values; index 0 stays unused.
        alignBgs = new Image[3];
        for (int i = 1; i <= 2; i++)
        {
            // A for-loop variable is shared by all iterations, so the lambda captures this copy
            // instead of i.
            int align = i;
            bool alpha = i == 1;
            Button b = UIKit.FlatButton(alignRow, alpha ? "Alpha" : "Beta", null, 0, Theme.TabIdle, Theme.White, () => SetAlign(align));
            Image badge = UIKit.Image(b.transform, "Badge", AlignArt.Badge(alpha), Color.white, false);
            badge.preserveAspect = true;
            UIKit.Place(badge.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-34f, 0f), new Vector2(22f, 22f));
            Text word = UIKit.Text(b.transform, "Label", AlignArt.Word(alpha), 18, Theme.White, TextAnchor.MiddleLeft);
            word.supportRichText = true;
            UIKit.Place(word.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f), new Vector2(-18f, 0f), new Vector2(80f, 30f));
            word.horizontalOverflow = HorizontalWrapMode.Overflow;
            alignBgs[i] = (Image)b.targetGraphic;
            UIKit.Tooltip(b.targetGraphic.gameObject, alpha
                ? "Your guess: this player is Alpha. Only you see it."
                : "Your guess: this player is Beta. Only you see it.");
        }

        input = UIKit.Input(root, "Notes", "Notes about this player...", 20, true);
        input.gameObject.AddComponent<LayoutElement>().preferredHeight = 150f;
        // Fires on every keystroke and also when Fill sets the text, which the loading flag
        // filters out.
        input.onValueChanged.AddListener(v =>
        {
            if (loading || current == null || !Game.Active) return;
            Game.Player(current.Slot).Notes = v;
            Store.MarkDirty();
        });

        chatButton = UIKit.FlatButton(root, "OnlyChat", "ONLY THEIR CHAT", 20, Theme.TabIdle, Theme.White,
            () => { if (current != null) ChatFeature.SetFilter(current.Slot); });
        chatButton.gameObject.AddComponent<LayoutElement>().preferredHeight = 30f;
        chatButtonText = chatButton.GetComponentInChildren<Text>();

        // Starts hidden; Open activates it after filling and placing it.
        root.gameObject.SetActive(false);
    }
}
