/*
 * Builds a small panel in the game's top dashboard that names the current game mode, colours it
 * and gives it a tooltip with that mode's rules. Attach creates the panel for each game. Tick runs
 * every frame to show or hide it by setting and game state, and every half second re-checks its
 * position and the mode. Text and tooltip are rebuilt only when the mode changes, and after Detach
 * drops the references Tick does nothing.
 */
using Mindnight;
using Mindnight.Data;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // In MINDNIGHT they call it the Game Mode, shown in game as Blind Hackers, Mainframe, Payload or Alphas.
    internal static class GameModeBadge
    {
        private static RectTransform root;
        private static Text text;
        /// <summary>
        /// Left position found by Attach, before any shift for the timer.
        /// </summary>
        private static float baseX;
        private static float nextCheck;
        private static string shownMode;

        public static void Attach(PlayManager pm)
        {
            TopDashboard td = pm.ui.topDashboard;
            if (td == null) return;

            // Defaults used when the dashboard's right part is missing or has no RectTransform.
            float height = 77f, x = 330f;
            if (td.right != null && td.right.transform is RectTransform ct)
            {
                // Right edge of that part plus 10: anchored x 100, width 200 and pivot 0.5 give
                // 100 + 100 + 10 = 210.
                x = ct.anchoredPosition.x + ct.sizeDelta.x * (1f - ct.pivot.x) + 10f;
                height = ct.sizeDelta.y;
            }
            baseX = x;

            Image backdrop = UIKit.Image(td.transform, "QolGameMode", Theme.GameSprite("whitepixel"), Theme.Hex("#302E2C"), true);
            root = UIKit.Place(backdrop.rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, 1f), new Vector2(x, 0f), new Vector2(190f, height));
            UIKit.Tooltip(backdrop.gameObject, "Game mode of this game.");

            UIKit.Place(UIKit.Text(root, "Label", "GAME MODE", 20, Theme.Hex("#808080"), TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(180f, 22f));

            text = UIKit.Text(root, "Text", "", 28, Theme.White, TextAnchor.MiddleCenter);
            UIKit.Place(text.rectTransform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(190f, 36f));
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            // Reset so the first Tick checks at once and fills the new empty text, even when the
            // mode matches the last game's.
            nextCheck = 0f;
            shownMode = null;
        }

        public static void Detach()
        {
            root = null;
            text = null;
            shownMode = null;
        }

        public static void Tick()
        {
            if (root == null || text == null) return;
            bool show = Settings.GameModeBadge.Value && Game.Active;
            // Comparing with activeSelf first avoids calling SetActive every frame.
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            // Unscaled time keeps the half-second throttle running whatever the game's time scale
            // is.
            if (!show || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f;

            // Next to the timer when that one is on too.
            float wantX = Settings.GameTimer.Value ? baseX + 160f : baseX;
            if (!Mathf.Approximately(root.anchoredPosition.x, wantX)) root.anchoredPosition = new Vector2(wantX, 0f);

            string mode = ModeName(Game.PM);
            if (mode != shownMode)
            {
                shownMode = mode;
                // Rich text must be on, or the colour tags from Colored would print as text.
                text.supportRichText = true;
                text.text = Colored(mode);
                // The tooltip is replaced along with the text, so it describes the mode shown.
                UIKit.Tooltip(root.gameObject, Rules(mode));
            }
        }

        // Each mode in its own colour; DEFAULT keeps the text's white.
        private static string Colored(string mode)
        {
            switch (mode)
            {
                case "BLIND HACKERS": return "<color=#FF7A7A>" + mode + "</color>";   // hacker red
                case "MAINFRAME":     return "<color=#FFD84A>" + mode + "</color>";
                case "PAYLOAD":       return "<color=#C9A0FF>" + mode + "</color>";
                case "ALPHAS":        return AlignArt.Gradient(mode, AlignArt.AlphaTop, AlignArt.AlphaBottom);  // alpha/beta blend
                default:              return mode;
            }
        }

        private static string Rules(string mode)
        {
            switch (mode)
            {
                case "DEFAULT":
                    return "DEFAULT\nAgents win by securing 3 nodes, hackers by hacking 3.\nHackers know each other, agents know nobody.";
                case "BLIND HACKERS":
                    return "BLIND HACKERS\nAgents win by securing 3 nodes, hackers by hacking 3.\nHackers don't know each other: every hacker plays alone.";
                case "MAINFRAME":
                    return "MAINFRAME\nAgents win by securing 3 nodes, hackers by hacking 3. Hackers know each other.\nADMIN (agent): knows every hacker, but not which one is the Scriptie.\nNUKER (hacker): if the agents secure 3 nodes, nukes one agent. Nuking the Admin wins the game for the hackers.\nSCRIPTIE (hacker, 7+ players): knows nobody, and the other hackers don't know them.";
                case "PAYLOAD":
                    return "PAYLOAD\nMAINFRAME with one more agent role.\nPAYLOAD (agent): sees the Admin and the Scriptie, without knowing which is which.\nAgents win by securing 3 nodes, hackers by hacking 3. Hackers know each other.\nADMIN (agent): knows every hacker, but not which one is the Scriptie.\nNUKER (hacker): if the agents secure 3 nodes, nukes one agent. Nuking the Admin wins the game for the hackers.\nSCRIPTIE (hacker, 7+ players): knows nobody, and the other hackers don't know them.";
                case "ALPHAS":
                {
                    // Player count comes from the live game; the composition line is added only
                    // for 5 to 8 players.
                    int n = Game.PM != null ? Game.PM.GuysList.Count : 0;
                    return "ALPHAS\nDEFAULT where every player is Alpha or Beta.\nAgents win by securing 3 nodes, hackers by hacking 3. Hackers know each other and each other's alignment.\nALPHA hackers must hack every node they are on.\nBETA hackers secure. A Beta may hack only when no Alpha teammate is on the node: on a node of 3 or more players, or on a 2-player node once 2 nodes are secured. Hacking turns them Alpha for the rest of the game.\nAlignments are revealed at the end." + (n >= 5 && n <= 8 ? "\n" + n + " players: " + Composition(n) + "." : "");
                }
                default:
                    return "Game mode of this game.";
            }
        }

        // The composition for 5 to 8 players.
        private static string Composition(int n)
        {
            switch (n)
            {
                case 5: return "2 Alphas, 2 Betas, 1 random";
                case 6: return "3 Alphas, 2 Betas, 1 random";
                case 7: return "3 Alphas, 3 Betas, 1 random";
                // Reached only with 8, since Rules calls this only for 5 to 8.
                default: return "3 Alphas, 3 Betas, 2 random";
            }
        }

        // The game's own mode, with Payload and Alphas taken from MoreGamemodesLink; DEFAULT otherwise.
        private static string ModeName(PlayManager pm)
        {
            GameOptions o = pm?.GameSession?.Options;
            // With no session or options this returns ?, which Colored leaves plain and Rules
            // answers with the generic tooltip.
            if (o == null) return "?";
            string extraMode = MoreGamemodesLink.Mode;
            switch (o.GameMode)
            {
                case GameMode.BlindHackers: return "BLIND HACKERS";
                // PAYLOAD needs both the game's Mainframe mode and the extra mode; any other extra
                // mode shows plain MAINFRAME.
                case GameMode.Mainframe: return extraMode == "PAYLOAD" ? "PAYLOAD" : "MAINFRAME";
                // Every mode other than the two above lands here and shows ALPHAS only when the
                // extra mode says so.
                default: return extraMode == "ALPHAS" ? "ALPHAS" : "DEFAULT";
            }
        }
    }
}
