/*
 * Shows the total game time in a small panel beside the top dashboard's right box. Attach builds
 * the panel and keeps its root and time text in static fields. Tick uses those fields to show or
 * hide the panel and refresh the time, and Detach clears them so Tick does nothing until the next
 * Attach. Elapsed measures from the session's start ticks to its end ticks, or to the current UTC
 * time while the game runs, and Format turns that span into a clock string.
 */
using System;
using Mindnight;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // Total game time, on the top dashboard.
    internal static class GameTimer
    {
        private static RectTransform root;
        private static Text text;
        /// <summary>
        /// The last string written to the time text; Tick compares against it so the Text is
        /// assigned only when the shown time changes.
        /// </summary>
        private static string lastText;

        public static void Attach(PlayManager pm)
        {
            TopDashboard td = pm.ui.topDashboard;
            if (td == null) return;

            // Placed right of the dashboard's right box, as tall as it.
            float height = 77f, x = 330f;
            if (td.right != null && td.right.transform is RectTransform ct)
            {
                // The box's right edge, whatever its pivot, plus a 10-unit gap: x 200, width 100
                // and pivot 0.5 give 200 + 50 + 10 = 260.
                x = ct.anchoredPosition.x + ct.sizeDelta.x * (1f - ct.pivot.x) + 10f;
                height = ct.sizeDelta.y;
            }

            Image backdrop = UIKit.Image(td.transform, "QolGameTimer", Theme.GameSprite("whitepixel"), Theme.Hex("#302E2C"), true);
            root = UIKit.Place(backdrop.rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, 1f), new Vector2(x, 0f), new Vector2(150f, height));
            UIKit.Tooltip(backdrop.gameObject, "Total game time.");

            // Icon and label side by side at the top, the time alone on the next line; a layout group keeps them from overlapping.
            RectTransform head = UIKit.Place(UIKit.Rect("Head", root), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -8f), new Vector2(140f, 22f));
            HorizontalLayoutGroup headLayout = head.gameObject.AddComponent<HorizontalLayoutGroup>();
            headLayout.spacing = 6f;
            headLayout.childAlignment = TextAnchor.MiddleCenter;
            headLayout.childControlWidth = true;
            headLayout.childControlHeight = true;
            headLayout.childForceExpandWidth = false;
            headLayout.childForceExpandHeight = false;

            Image icon = UIKit.Image(head, "Icon", PixelArt.ClockIcon(Theme.Hex("#808080")), Color.white, false);
            LayoutElement iconSize = icon.gameObject.AddComponent<LayoutElement>();
            iconSize.preferredWidth = 14f;
            iconSize.preferredHeight = 14f;

            Text label = UIKit.Text(head, "Label", "GAME TIME", 20, Theme.Hex("#808080"), TextAnchor.MiddleLeft);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;

            text = UIKit.Text(root, "Text", "--:--", 32, Theme.White, TextAnchor.MiddleCenter);
            UIKit.Place(text.rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 8f), new Vector2(150f, 38f));
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            // Cleared so the first Tick after a new Attach writes the new text, even if the time
            // matches the string cached from before.
            lastText = null;
        }

        public static void Detach()
        {
            root = null;
            text = null;
        }

        public static void Tick()
        {
            if (root == null || text == null) return;
            bool show = Settings.GameTimer.Value && Game.Active;
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) return;

            string t = Elapsed(out bool approx);
            if (approx) t = "~" + t; // counted from a reconnection: not the true game start
            if (t != lastText) { text.text = t; lastText = t; }
        }

        public static string Elapsed(out bool approx)
        {
            approx = false;
            SessionData s = Game.S;
            // A zero start tick means no start has been recorded, so the placeholder is returned
            // without the approximate mark.
            if (s == null || s.StartUtcTicks == 0) return "--:--";
            approx = s.StartApprox;
            long end = s.Ended && s.EndUtcTicks > 0 ? s.EndUtcTicks : DateTime.UtcNow.Ticks;
            // Clamped at zero so an end tick earlier than the start shows 00:00 rather than a
            // negative span.
            TimeSpan elapsed = TimeSpan.FromTicks(Math.Max(0, end - s.StartUtcTicks));
            return Format(elapsed);
        }

        /// <summary>
        /// For example, 125 seconds gives 02:05 and 3725 seconds gives 1:02:05; because TotalHours
        /// is used, hours keep counting past a day.
        /// </summary>
        public static string Format(TimeSpan t)
        {
            // MM:SS, or H:MM:SS from an hour on.
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}
