using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mindnight;
using UnityEngine;
using UnityEngine.UI;
using MNButton = Mindnight.UI.Button;

namespace QualityOfLife
{
    // A sideways voting history: one column per node, a row per player. The original
    // control draws the rows along the columns and, in a small window, overflows it;
    // this one sizes the cells and the text to the window and scrolls sideways when the
    // window is too narrow to hold the whole game at once.
    internal static class VoteHistoryView
    {
        // the limits of a cell. Below the floor the table scrolls instead of getting smaller
        private const float MinCellWidth = 22f;
        private const float MaxCellWidth = 110f;
        private const float MinRowHeight = 10f;
        private const float MaxRowHeight = 56f;
        private const float CellSpacing = 2f;
        private const float NodeGap = 4f;
        // the space between consecutive player rows so that these can be distinguished.
        private const float RowSpacing = 2f;
        // the separator that distinguish nodes from each other.
        private const float SeparatorWidth = 2f;
        // from one node to the next: a gap, the separator, a gap.
        private const float NodeSpacing = NodeGap * 2f + SeparatorWidth;
        private static readonly Color SeparatorColor = new Color(1f, 1f, 1f, 0.35f);
        // the height of the node header and of the proposal header, in player rows.
        private const float NodeHeaderRows = 1.3f;
        private const float PropHeaderRows = 0.75f;

        // the colors used by the vote history of the base game, replaced by the prefab's own when it has them
        private static Color cellColor = new Color32(161, 161, 161, 30);
        private static Color teamColor = new Color32(255, 255, 0, 44);
        private static Color leaderColor = new Color32(255, 227, 0, 178);

        private static RectTransform root, names, area, table;
        private static GameObject original;
        private static ScrollRect scroll;
        private static VoteHistory vh;
        private static Sprite forIcon, againstIcon, leaderSprite, cellSprite, white;
        private static Vector2 lastSize;
        private static int lastSignature = -1;
        private static bool pending;
        private static int activeSince = -1;
        private static float nameWidth, cellWidth, rowHeight, nodeHeaderHeight, propHeaderHeight;

        private static bool On { get { return Settings.DetailedVotes.Value; } }

        public static void Attach(PlayManager pm)
        {
            table = null;
            area = null;
            names = null;
            root = null;
            original = null;
            lastSignature = -1;
            lastSize = Vector2.zero;
            pending = true;
            activeSince = -1;
            vh = pm != null ? pm.ui?.VoteHistory : null;
            if (vh == null) return;

            forIcon = vh.VoteForIcon;
            againstIcon = vh.VoteAgainstIcon;
            white = Theme.GameSprite("whitepixel");
            var pref = vh.PlayerListEntryPrefab != null ? vh.PlayerListEntryPrefab.GetComponent<PlayerVoteHistory>() : null;
            var refNode = pref != null && pref.Nodes != null && pref.Nodes.Length > 0 ? pref.Nodes[0] : null;
            if (refNode != null) {
                var img = refNode.GetComponent<Image>();
                if (img != null) {
                    cellSprite = img.sprite;
                    cellColor = img.color;
                }

                if (refNode.OnMission != null) teamColor = refNode.OnMission.color;
                if (refNode.Leader != null) {
                    leaderSprite = refNode.Leader.sprite;
                    leaderColor = refNode.Leader.color;
                }
            }

            var panel = vh.transform.Find("Panel");
            original = panel != null ? panel.gameObject : null;
            Build(vh.transform);
            ApplyVisibility();
        }

        public static void Detach()
        {
            table = null;
            area = null;
            names = null;
            root = null;
            original = null;
            vh = null;
        }

        public static void Refresh()
        {
            ApplyVisibility();
            lastSignature = -1;
            pending = true;
        }

        private static void ApplyVisibility()
        {
            if (root != null && root.gameObject.activeSelf != On) root.gameObject.SetActive(On);
            // Hides the original instead of destroying it, so it comes back when the option is turned off.
            // If toggling is on, we hide the original vote history panel and show the root, which is the new vote history panel.
            if (original != null && original.activeSelf == On) original.SetActive(!On);
        }

        // The control lays itself out during its own first frame, so a first frame
        // measurement comes up empty. Wait that frame out, then keep checking the
        // window rather than trusting creation order
        public static void Tick()
        {
            if (root == null || !On) return;
            // The game deactivates the whole vote history window at times; start the
            // wait over once it is shown again
            if (!root.gameObject.activeInHierarchy) {
                activeSince = -1;
                return;
            }
            if (activeSince < 0) {
                activeSince = Time.frameCount;
                return;
            }

            var size = root.rect.size;
            if (pending || Mathf.Abs(size.x - lastSize.x) > 0.5f || Mathf.Abs(size.y - lastSize.y) > 0.5f) Rebuild();
        }

        private static void Build(Transform parent)
        {
            // root sits where the original control is parented, so the game still resizes it
            root = UIKit.Rect("QolVoteHistory", parent);
            UIKit.Stretch(root, 5, 5, 5, 5);

            names = UIKit.Rect("Names", root);
            names.anchorMin = new Vector2(0, 0);
            names.anchorMax = new Vector2(0, 1);
            names.pivot = new Vector2(0, 1);
            names.anchoredPosition = Vector2.zero;

            area = UIKit.Rect("Table", root);
            area.anchorMin = new Vector2(0, 0);
            area.anchorMax = new Vector2(1, 1);
            area.offsetMax = Vector2.zero;
            scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            var viewport = UIKit.Image(area, "Viewport", Theme.GameSprite("whitepixel"), new Color(1, 1, 1, 0.003f), true);
            UIKit.Stretch(viewport.rectTransform, 0, 0, 0, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            scroll.viewport = viewport.rectTransform;
            table = UIKit.Rect("Content", viewport.rectTransform);
            table.anchorMin = new Vector2(0, 1);
            table.anchorMax = new Vector2(0, 1);
            table.pivot = new Vector2(0, 1);
            table.anchoredPosition = Vector2.zero;
            scroll.content = table;
        }

        public static void OnHistoryChanged()
        {
            pending = true;
        }

        private static void Rebuild()
        {
            pending = false;
            RebuildNow();
        }

        // Rebuilds the table now, unless neither the history nor the window size has changed
        private static void RebuildNow()
        {
            if (table == null || root == null || !Game.Active) return;
            var hist = Game.PM.GameSession?.MatchHistory;
            if (hist == null) return;
            var size = root.rect.size;
            if (size.x < 20 || size.y < 20) {
                pending = true;
                return;
            }

            int signature = (Signature(hist) * 31 + Settings.ChatTextSize.Value) * 2 + (Settings.PlayerNumbers.Value ? 1 : 0);
            if (signature == lastSignature && size == lastSize) return;
            lastSignature = signature;
            lastSize = size;

            Clear(names);
            Clear(table);

            var guys = Game.GuysByNumber();
            var nodes = hist.NodeHistory.OrderBy(n => n.NodeNumber).ToList();
            var props = nodes.ToDictionary(n => n, n => n.ProposeHistoryList.Where(p => p != null && p.ProposedPlayers != null && p.ProposedPlayers.Count > 0).ToList());
            int columns = nodes.Sum(n => Mathf.Max(1, props[n].Count));

            MeasureRows(size, guys.Count);
            float chatFont = ChatFontSize();

            // player names
            float widest = 0f;
            for (int r = 0; r < guys.Count; r++) {
                var guy = guys[r];
                var label = Settings.PlayerNumbers.Value ? Game.RichLabel(guy) : PlayerColors.GuyName(guy);
                var t = UIKit.Tmp(names, "Name" + guy.Slot, label, chatFont, Theme.White, TMPro.TextAlignmentOptions.Left);
                t.enableWordWrapping = false;
                t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                t.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                t.raycastTarget = false;
                Put(t.rectTransform, 0, RowTop(r), 0, rowHeight, true);
                float w = t.GetPreferredValues(label).x;
                if (w < 1f) w = Regex.Replace(label, "<[^>]*>", "").Length * chatFont * 0.6f;
                widest = Mathf.Max(widest, w);
            }
            nameWidth = Mathf.Ceil(Mathf.Min(widest + 6f, size.x * 0.45f));
            names.sizeDelta = new Vector2(nameWidth, 0);
            area.offsetMin = new Vector2(nameWidth + 4f, 0);

            MeasureCells(size, columns, nodes.Count);
            int headerFont = Mathf.Clamp(Mathf.RoundToInt(nodeHeaderHeight * 0.62f), 12, 34);
            int proposalFont = Mathf.Clamp(Mathf.RoundToInt(propHeaderHeight * 0.85f), 10, 26);
            float bodyHeight = RowTop(guys.Count) - 2f;

            float x = 0f;
            for (int ni = 0; ni < nodes.Count; ni++) {
                var node = nodes[ni];
                if (ni > 0) {
                    Put(Img(table, "Separator", white, SeparatorColor, false).rectTransform, x + NodeGap, 0, SeparatorWidth, bodyHeight);
                    x += NodeSpacing;
                }

                var list = props[node];
                int span = Mathf.Max(1, list.Count);
                float width = span * cellWidth + (span - 1) * CellSpacing;
                int chosen = ChosenIndex(node, list);

                // node header, tinted with the paint of the node state
                var nodeHeader = Img(table, "Node" + node.NodeNumber, white, NodeColor(node.State), false);
                Put(nodeHeader.rectTransform, x, 0, width, nodeHeaderHeight);
                string nodeText = width >= headerFont * 3.2f ? "Node " + node.NodeNumber : "N" + node.NodeNumber;
                var nodeLabel = UIKit.Text(nodeHeader.transform, "Text", nodeText, headerFont, Theme.White, TextAnchor.MiddleCenter);
                UIKit.Stretch(nodeLabel.rectTransform, 0, 0, 0, 0);
                nodeLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                nodeLabel.raycastTarget = false;

                // a node that was never up gets one blank foursquare per player, the way
                // the original vote history draws it
                if (list.Count == 0) {
                    for (int r = 0; r < guys.Count; r++) Put(Img(table, "Cell", cellSprite ?? white, cellColor, false).rectTransform, x, RowTop(r), cellWidth, rowHeight);
                }

                for (int pi = 0; pi < list.Count; pi++) {
                    var p = list[pi];
                    bool isChosen = pi == chosen;
                    float cx = x + pi * (cellWidth + CellSpacing);

                    // proposal header; the whole column is tinted when this is the team that
                    // went up, which is what shows the vote was accepted
                    var ph = Img(table, "P" + (pi + 1), cellSprite ?? white, isChosen ? NodeColor(node.State) : new Color(1f, 1f, 1f, 0.05f), true);
                    Put(ph.rectTransform, cx, nodeHeaderHeight + 2f, cellWidth, propHeaderHeight);
                    var pn = UIKit.Text(ph.transform, "N", (pi + 1).ToString(), proposalFont, isChosen ? Theme.White : Theme.TextGray, TextAnchor.MiddleCenter);
                    UIKit.Stretch(pn.rectTransform, 0, 0, 0, 0);
                    pn.horizontalOverflow = HorizontalWrapMode.Overflow;
                    pn.verticalOverflow = VerticalWrapMode.Overflow;
                    pn.raycastTarget = false;
                    UIKit.Tooltip(ph.gameObject, ProposalTip(node, p, pi, isChosen));

                    for (int r = 0; r < guys.Count; r++) PlayerCell(guys[r], p, cx, RowTop(r));
                }
                x += width;
            }
            table.sizeDelta = new Vector2(x, bodyHeight);
            // open at the right-hand end rather than at the first node, which is the usual end to look at once a game is over
            scroll.horizontalNormalizedPosition = 1f;
        }

        private static float RowTop(int r)
        {
            return nodeHeaderHeight + propHeaderHeight + 4f + r * (rowHeight + RowSpacing);
        }

        // Fits the node header, the proposal header and the player rows into the height of the window.
        private static void MeasureRows(Vector2 size, int players)
        {
            int guys = Mathf.Max(1, players);
            float rows = guys + NodeHeaderRows + PropHeaderRows;
            float available = Mathf.Clamp((size.y - 2f * (guys + 1)) / rows, MinRowHeight, MaxRowHeight);
            nodeHeaderHeight = Mathf.Floor(available * NodeHeaderRows);
            propHeaderHeight = Mathf.Floor(available * PropHeaderRows);
            rowHeight = Mathf.Clamp(Mathf.Floor((size.y - 2f * (guys + 1) - nodeHeaderHeight - propHeaderHeight) / guys),
                MinRowHeight, MaxRowHeight);
        }

        // .. and this measures the cell widths given the amount of columns
        private static void MeasureCells(Vector2 size, int columns, int nodeCount)
        {
            float available = size.x - nameWidth - 4f;
            float gaps = Mathf.Max(0, nodeCount - 1) * NodeSpacing + Mathf.Max(0, columns - nodeCount) * CellSpacing;
            cellWidth = Mathf.Floor(Mathf.Clamp((available - gaps) / Mathf.Max(1, columns), MinCellWidth, MaxCellWidth));
        }

        // the chat text is the one the player has already sized to suit themselves; borrow its prefab's size and
        // apply the same chat zoom, so the table grows and shrinks with the rest
        private static float ChatFontSize()
        {
            float prefab = 0f;
            try {
                var chat = Game.PM?.ui?.ChatControl?.chatLog;
                Component prefabRoot = chat != null ? Traverse.Create(chat).Field("ChatTextPrefab").GetValue<Component>() : null;
                var label = prefabRoot != null ? prefabRoot.GetComponent<TMPro.TextMeshProUGUI>() : null;
                if (label != null) prefab = label.fontSize;
            } catch { }
            if (prefab <= 0) prefab = 20f;
            return Mathf.Round(prefab * Settings.ChatTextSize.Value / 100f);
        }

        // one player's cell of a proposal: team tint, leader mark and vote icon
        private static void PlayerCell(Guy g, ProposeHistory p, float x, float y)
        {
            var cell = Img(table, "Cell", cellSprite ?? white, cellColor, true);
            Put(cell.rectTransform, x, y, cellWidth, rowHeight);

            bool onMission = p.ProposedPlayers.Contains(g);
            bool leader = p.Proposer == g;
            bool voted = p.AgreedGuys != null && p.AgreedGuys.Contains(g);
            bool opposed = p.RefusedGuys != null && p.RefusedGuys.Contains(g);

            if (onMission) UIKit.Stretch(Img(cell.transform, "OnMission", white, teamColor, false).rectTransform, 2, 2, 2, 2);
            if (leader) {
                var crown = Img(cell.transform, "Leader", leaderSprite ?? white, leaderColor, false);
                if (leaderSprite != null) crown.type = Image.Type.Sliced;
                UIKit.Stretch(crown.rectTransform, 0, 0, 0, 0);
            }
            if (voted || opposed) {
                var swatch = Img(cell.transform, "Vote", voted ? forIcon : againstIcon, Color.white, false);
                swatch.preserveAspect = true;
                UIKit.Stretch(swatch.rectTransform, 2, 2, 2, 2);
            }

            string tip = g.Username + (leader ? " proposed this team" : onMission ? " was on this team" : " was not on this team")
                + (voted ? ", voted for it." : opposed ? ", voted against it." : ".");
            UIKit.Tooltip(cell.gameObject, tip);
        }

        // the proposal that went up. NodeHistory does not store it, so this works it
        // out from the node state and the vote counts of the last proposal
        private static int ChosenIndex(NodeHistory node, List<ProposeHistory> list)
        {
            if (list.Count == 0) return -1;
            // a node that was secured or hacked went up with its last proposal
            bool finished = node.State == NodeState.Hacked || node.State == NodeState.Secured;
            var last = list[list.Count - 1];
            bool accepted = last.AgreedGuys != null && last.RefusedGuys != null && last.AgreedGuys.Count > last.RefusedGuys.Count;
            return finished || accepted ? list.Count - 1 : -1;
        }

        // the paint the game gives each node state, from the control itself
        private static Color NodeColor(NodeState state)
        {
            if (vh == null) return Theme.TabIdle;
            switch (state) {
                case NodeState.Secured: return vh.NodeSecuredColor;
                case NodeState.Hacked: return vh.NodeHackedColor;
                case NodeState.Active: return vh.NodeActiveColor;
                default: return vh.NodeDefaultColor;
            }
        }

        // how the vote went, shown on a proposal's header
        private static string ProposalTip(NodeHistory node, ProposeHistory p, int index, bool chosen)
        {
            string proposer = p.Proposer != null ? Game.PlainLabel(p.Proposer) : "?";
            int yes = p.AgreedGuys?.Count ?? 0;
            int no = p.RefusedGuys?.Count ?? 0;
            string result = yes + no == 0 ? "vote in progress" : (yes > no ? "accepted" : "refused") + $" {yes}-{no}";
            string team = string.Join(", ", p.ProposedPlayers.Select(Game.PlainLabel).ToArray());
            return $"Node {node.NodeNumber}, proposal {index + 1} by {proposer}: {result}.\nTeam: {team}."
                + (chosen ? "\nThis is the team that went on the node." : "");
        }

        // cheap change detection
        private static int Signature(MatchHistory hist)
        {
            unchecked {
                int h = 17;
                foreach (var n in hist.NodeHistory) {
                    h = h * 31 + (int)n.State;
                    foreach (var p in n.ProposeHistoryList) {
                        if (p == null) continue;
                        h = h * 31 + (p.ProposedPlayers?.Count ?? 0);
                        h = h * 31 + (p.AgreedGuys?.Count ?? 0) * 7 + (p.RefusedGuys?.Count ?? 0);
                    }
                }
                return h;
            }
        }

        private static void Clear(RectTransform rt)
        {
            for (int i = rt.childCount - 1; i >= 0; i--) {
                var child = rt.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static Image Img(Transform parent, string name, Sprite sprite, Color color, bool raycast)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        private static void Put(RectTransform rt, float x, float y, float w, float h, bool stretchWidth = false)
        {
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(stretchWidth ? 1 : 0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(stretchWidth ? 0 : w, h);
        }
    }
}
