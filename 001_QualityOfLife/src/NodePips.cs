/*
 * Refresh draws the pips under the first NodeDisplay it finds, but only while the setting is on
 * and a match is active. It keeps one strip as a child of that display. On every call it clears
 * the strip and redraws the pips from the match history. The strip is destroyed when the setting
 * is off, no display is found, or the display has been replaced.
 */
using System.Linq;
using Mindnight;
using Mindnight.Data;
using Mindnight.UI.Elements;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // NODE TEAM PIPS: under each finished node, one pip per player who went on it, in their colour.
    // Rebuilt from the match history on every call; removed when the option is off or banned.
    internal static class NodePips
    {
        private const int Nodes = 5;
        private const float PipSize = 12f;
        private static RectTransform row;

        public static void Refresh()
        {
            // Reading Game.Active also runs Game.Tick, and the scene is searched for a display on
            // every call.
            NodeDisplay display = Settings.NodePips.Value && Game.Active
                ? Object.FindObjectsOfType<NodeDisplay>().FirstOrDefault() : null;
            // A strip under an old display, such as one left from an earlier scene, is dropped and
            // rebuilt under the new one.
            if (row != null && (display == null || row.parent != display.transform))
            {
                Object.Destroy(row.gameObject);
                row = null;
            }
            if (display == null) return;
            if (row == null)
            {
                // A strip under the node display, one fifth of its width per node.
                row = UIKit.Rect("QolNodePips", display.transform);
                row.anchorMin = new Vector2(0f, 0f);
                row.anchorMax = new Vector2(1f, 0f);
                // The top pivot and the bottom anchors make the strip hang 4 units below the
                // display's lower edge.
                row.pivot = new Vector2(0.5f, 1f);
                row.sizeDelta = new Vector2(0f, PipSize);
                row.anchoredPosition = new Vector2(0f, -4f);
            }
            for (int i = row.childCount - 1; i >= 0; i--)
            {
                GameObject old = row.GetChild(i).gameObject;
                // The old pips are deactivated before Destroy so they leave the layout this frame.
                old.SetActive(false);
                Object.Destroy(old);
            }

            // When Active is true, PM is set, so only the session can be null here.
            MatchHistory mh = Game.PM.GameSession?.MatchHistory;
            if (mh == null) return;
            foreach (NodeHistory h in mh.NodeHistory)
            {
                var team = h.LastProposal?.ProposedPlayers;
                // Only secured or hacked nodes whose last proposal named players get pips.
                if ((h.State != NodeState.Secured && h.State != NodeState.Hacked) || team == null || team.Count == 0) continue;
                // The node centre is at (NodeNumber − 0.5) / 5 of the width: node 1 at 0.1, node 3
                // at 0.5. Three players give a width of 3 × 14 = 42.
                RectTransform node = UIKit.Place(UIKit.Rect("Node" + h.NodeNumber, row),
                    new Vector2((h.NodeNumber - 0.5f) / Nodes, 1f), new Vector2(0.5f, 1f), Vector2.zero,
                    new Vector2(team.Count * (PipSize + 2f), PipSize));
                HorizontalLayoutGroup hg = node.gameObject.AddComponent<HorizontalLayoutGroup>();
                hg.spacing = 2f;
                hg.childAlignment = TextAnchor.MiddleCenter;
                hg.childControlWidth = true;
                hg.childControlHeight = true;
                hg.childForceExpandWidth = false;
                hg.childForceExpandHeight = false;
                // Ordering by player number matches the "1. Name" labels.
                foreach (Guy g in team.OrderBy(x => Game.Number(x.Slot)))
                {
                    LayoutElement le = UIKit.Image(node, "Pip" + g.Slot, PixelArt.Pip(Game.ColorOf(g)), Color.white, false)
                        .gameObject.AddComponent<LayoutElement>();
                    le.preferredWidth = PipSize;
                    le.preferredHeight = PipSize;
                }
            }
        }
    }
}
