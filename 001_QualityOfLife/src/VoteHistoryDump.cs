/*
 * Writes a text tree of a UI hierarchy to the plugin log, to inspect its layout. Both entry points
 * start one string and hand their root to a recursive walk. The walk adds one indented line per
 * object, with its rect, image, text and layout group values. The result is then logged in a
 * single entry.
 */
using System.Text;
using Mindnight;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    internal static class VoteHistoryDump
    {
        public static void DumpTransform(Transform t)
        {
            // A null transform is ignored, and nothing is logged.
            if (t == null) return;
            var sb = new StringBuilder($"{t.name} dump:\n");
            Walk(t, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
        }

        // probe: prints the rect of every shape and every piece of text in the game's
        // vote history window, with the colors.
        public static void Dump()
        {
            // If the play manager, its UI or its vote history is missing, the probe ends without
            // logging.
            var vh = Game.PM?.ui?.VoteHistory;
            if (vh == null) return;
            var sb = new StringBuilder("VoteHistory dump:\n");
            Walk(vh.transform, 0, sb);
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            // Objects seven or more levels below the root, and all their children, are left out.
            if (depth > 6) return;
            var rt = t as RectTransform;
            // An object turned off itself is marked inactive, but one hidden only by a parent is
            // not.
            sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (inactive)");
            if (rt != null) sb.Append($" [aMin{rt.anchorMin} aMax{rt.anchorMax} pos{rt.anchoredPosition} size{rt.sizeDelta} rect{rt.rect.size}]");
            var img = t.GetComponent<Image>();
            if (img != null)
                sb.Append($" Image spr={(img.sprite != null ? img.sprite.name : "null")} col=#{ColorUtility.ToHtmlStringRGBA(img.color)} en={img.enabled}");
            var txt = t.GetComponent<Text>();
            if (txt != null)
                sb.Append($" Text '{txt.text}' size={txt.fontSize}");
            var tmp = t.GetComponent<TextMeshProUGUI>();
            if (tmp != null)
                sb.Append($" TMP '{tmp.text}' size={tmp.fontSize} align={tmp.alignment}");
            foreach (var c in t.GetComponents<Component>()) {
                // Spacing prints as 0 for layout groups that are not horizontal or vertical.
                if (c is LayoutGroup lg)
                    sb.Append($" {lg.GetType().Name}(spacing={(lg is HorizontalOrVerticalLayoutGroup h ? h.spacing : 0)} pad={lg.padding.left},{lg.padding.right},{lg.padding.top},{lg.padding.bottom})");
            }
            sb.Append('\n');

            // under Players only the first child is walked; the others repeat it
            int players = 0;
            foreach (Transform child in t) {
                // The post-increment is false only on the first pass, so the loop breaks at the
                // second child.
                if (t.name == "Players" && players++ > 0) {
                    break;
                }
                Walk(child, depth + 1, sb);
            }
        }
    }
}
