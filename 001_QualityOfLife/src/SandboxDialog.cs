/*
 * Builds a modal dialog for setting up an offline test game, and adds two entry points that open
 * it: a copied play-menu tile and a fallback button. The dialog is built once, on the first Open.
 * Each later Open re-applies the stored mode and player count through SelectMode and SelectCount,
 * and those rebuild and recolour the role buttons. The mode, the player count and the role chosen
 * for each mode are kept in static fields, so they survive closing and reopening the dialog.
 * InjectPlayMenu clones an existing tile for the new entry. Tick, when polled, shows a separate
 * button after the client has stayed unauthorized on the main menu for eight seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualityOfLife
{
    // The offline test game dialog: game mode, role and player count, opened from a tile
    // in the play menu.
    internal static class SandboxDialog
    {
        /// <summary>
        /// Full-screen backdrop at the root of the dialog. It stays null until Build runs, and its
        /// active state is what IsOpen reports.
        /// </summary>
        private static RectTransform blocker;
        private static Button start;
        private static Text warning;
        // Label under the experimental mode.
        private const string Experimental = "(experimental)";
        /// <summary>
        /// The buttons of the two modded modes are kept so that Open can hide them when the mod
        /// that adds them is absent.
        /// </summary>
        private static GameObject payloadMode;
        private static GameObject alphasMode;

        // Each mode has its own colour, white by default. The picked one is filled in its
        // own colour, the others get the idle tab colour.
        private static Color ModeColor(string m)
        {
            switch (m)
            {
                case "BLIND HACKER": return Theme.Hex("#FF7A7A");
                case "MAINFRAME": return Theme.Hex("#FFD84A");
                case "PAYLOAD": return Theme.Hex("#C9A0FF");
                // ALPHAS uses the bottom colour of its label gradient, so its filled tab matches
                // the label.
                case "ALPHAS": return AlignArt.AlphaBottom;
                default: return Color.white;
            }
        }

        // The mode name, tinted with its colour. The experimental one is a gradient, with
        // a line under it marking it out as experimental.
        private static string ModeText(string m)
        {
            // Used for unselected tabs only. A selected tab gets plain text instead, set in
            // SelectMode.
            if (m == "ALPHAS")
                return AlignArt.Gradient(m, AlignArt.AlphaTop, AlignArt.AlphaBottom) +
                    "\n<size=13><color=#8C8C8C>" + Experimental + "</color></size>";
            return "<color=#" + ColorUtility.ToHtmlStringRGB(ModeColor(m)) + ">" + m + "</color>";
        }

        /// <summary>
        /// This is false before the first Build, because blocker is still null.
        /// </summary>
        public static bool IsOpen => blocker != null && blocker.gameObject.activeSelf;

        public static void Open()
        {
            // Build returns at once after its first run, so Open can call it every time.
            Build();
            // The dialog still opens when a game can't start, so the warning can explain why Start
            // is disabled.
            bool ok = Sandbox.CanStart;
            start.interactable = ok;
            warning.text = ok ? "" : "Only available from the main menu, outside of a game.";
            // The modded modes are only offered when the mod that adds them is loaded.
            if (payloadMode != null)
                payloadMode.SetActive(SandboxBridge.MoreGamemodesAvailable);
            if (alphasMode != null)
                alphasMode.SetActive(SandboxBridge.MoreGamemodesAvailable);
            // A modded mode stored from an earlier open would point at a hidden tab if the mod is
            // now missing, so it falls back to DEFAULT.
            if (Sandbox.IsModdedMode(mode) && !SandboxBridge.MoreGamemodesAvailable)
                mode = "DEFAULT";
            SelectMode(mode);
            SelectCount(players);
            // Moving the backdrop to the last sibling draws it above everything else under the
            // overlay root.
            blocker.gameObject.SetActive(true);
            blocker.SetAsLastSibling();
        }

        public static void Close()
        {
            // Closing only hides the dialog. The built UI and the selections are kept for the next
            // Open.
            if (blocker != null) blocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Keyed by player count, one entry per count from Sandbox.MinPlayers to MaxPlayers. Filled
        /// in Build.
        /// </summary>
        private static readonly Dictionary<int, Image> countBgs = new Dictionary<int, Image>();
        private static readonly Dictionary<int, Button> countButtons = new Dictionary<int, Button>();
        private static int players = 7;
        private static string mode = "DEFAULT";
        private static readonly Dictionary<string, Image> modeBgs = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Text> modeLabels = new Dictionary<string, Text>();
        private static Text modeHint;

        private static void SelectCount(int n)
        {
            // The count is forced into the range the mode accepts. With ALPHAS limits of 5 and 7,
            // a stored 9 becomes 7 and a 3 becomes 5. PAYLOAD only has a lower bound.
            if (mode == "PAYLOAD" && n < Sandbox.PayloadMinPlayers) n = Sandbox.PayloadMinPlayers;
            if (mode == "ALPHAS") n = Mathf.Clamp(n, Sandbox.AlphasMinPlayers, Sandbox.AlphasMaxPlayers);
            players = n;
            foreach (var kv in countBgs)
            {
                if (kv.Value == null) continue;
                // Mirrors the clamp above, so counts the clamp would reject are greyed out and
                // can't be clicked. Other modes allow every count.
                bool allowed = mode == "PAYLOAD" ? kv.Key >= Sandbox.PayloadMinPlayers
                         : mode == "ALPHAS" ? kv.Key >= Sandbox.AlphasMinPlayers && kv.Key <= Sandbox.AlphasMaxPlayers
                         : true;
                // Uses three states: highlight for the current count, the idle colour for allowed
                // counts, and a dark colour for disallowed ones.
                kv.Value.color = kv.Key == n ? Theme.Hex("#3DD13D") : allowed ? Theme.TabIdle : Theme.Hex("#0E0E0E");
                Button button;
                if (countButtons.TryGetValue(kv.Key, out button) && button != null)
                    button.interactable = allowed;
            }
            // The count can change the role list, for instance the Scriptie.
            RefreshRoles();
        }

        private static void SelectMode(string m)
        {
            mode = m;
            foreach (var kv in modeBgs)
            {
                if (kv.Value == null) continue;
                bool sel = kv.Key == m;
                var col = ModeColor(kv.Key);
                // The selected tab is filled in its mode colour and its label turns dark for
                // contrast. Unselected tabs keep the idle background and show the mode colour
                // through rich text.
                kv.Value.color = sel ? col : Theme.TabIdle;
                Text lbl;
                if (modeLabels.TryGetValue(kv.Key, out lbl) && lbl != null)
                {
                    lbl.supportRichText = true;
                    // The selected ALPHAS label drops the gradient and grey colour tags, but keeps
                    // the experimental line under the name.
                    lbl.text = sel ? (kv.Key == "ALPHAS" ? kv.Key + "\n<size=13>" + Experimental + "</size>" : kv.Key) : ModeText(kv.Key);
                    lbl.color = sel ? Theme.Hex("#161616") : Color.white;
                }
            }
            if (modeHint != null)
                modeHint.text =
                    m == "PAYLOAD" ? "MAINFRAME + the Payload role. The Scriptie only exists from 7 players." :
                    m == "ALPHAS" ? "Experimental: DEFAULT where every player is Alpha or Beta, 5 to 7 players." :
                    m == "MAINFRAME" ? "Admin, Nuker and Scriptie roles (Scriptie from 7 players)." :
                    m == "BLIND HACKER" ? "The hackers don't know each other." :
                    "The classic MINDNIGHT game.";
            // BuildRoles must run before SelectCount, because SelectCount ends in RefreshRoles,
            // which colours the newly built role buttons.
            BuildRoles();
            // A role the mode or the count doesn't support gets reset to Random.
            SelectCount(players);
        }

        /// <summary>
        /// Keyed by role name and rebuilt on every mode change.
        /// </summary>
        private static readonly Dictionary<string, Image> roleBgs = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Button> roleButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Maps each mode to the role last clicked in it. Entries are never removed, so a choice
        /// survives switching modes and closing the dialog.
        /// </summary>
        private static readonly Dictionary<string, string> roleByMode = new Dictionary<string, string>();
        /// <summary>
        /// The row that holds the role buttons. It is null until Build creates it.
        /// </summary>
        private static RectTransform roleRow;

        // The last picked role, per game mode. Defaults to Random, which draws one like a
        // real game. An unsupported one falls back to Random.
        private static string CurrentRole()
        {
            string r;
            // The stored choice is only overridden on read, never erased. If SCRIPTIE is picked at
            // 7 players and RoleAllowed rejects it at 5, RANDOM is returned, and going back to 7
            // restores SCRIPTIE.
            if (!roleByMode.TryGetValue(mode, out r) || !Sandbox.RoleAllowed(mode, r, players))
                r = "RANDOM";
            return r;
        }

        // The buttons for the current mode, in the order Sandbox gives them. Unsupported
        // ones are kept in place, just not selectable.
        private static void BuildRoles()
        {
            // Nothing is built before the row exists.
            if (roleRow == null) return;
            // Walks the children from the last one down to index 0.
            for (int i = roleRow.childCount - 1; i >= 0; i--)
            {
                var go = roleRow.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame; hiding the old buttons now
                // keeps them out of the layout while the new ones are built.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            roleBgs.Clear();
            roleButtons.Clear();
            foreach (var r in Sandbox.RolesFor(mode))
            {
                var b = UIKit.FlatButton(roleRow, "Role_" + r, r, 19, Theme.TabIdle, Theme.White,
                    delegate { roleByMode[mode] = r; RefreshRoles(); });
                roleBgs[r] = (Image)b.targetGraphic;
                roleButtons[r] = b;
                if (r == "RANDOM") UIKit.Tooltip(b.targetGraphic.gameObject, "Your role is drawn like in a real game.");
                if (r == "SCRIPTIE") UIKit.Tooltip(b.targetGraphic.gameObject, "The Scriptie only exists from 7 players.");
            }
        }

        private static void RefreshRoles()
        {
            // Colours the role buttons the same way as the player counts, so that the effective
            // role, after any fallback to RANDOM, is the one highlighted.
            string cur = CurrentRole();
            foreach (var kv in roleBgs)
            {
                if (kv.Value == null) continue;
                bool ok = Sandbox.RoleAllowed(mode, kv.Key, players);
                kv.Value.color = kv.Key == cur ? Theme.Hex("#3DD13D") : ok ? Theme.TabIdle : Theme.Hex("#0E0E0E");
                Button b;
                if (roleButtons.TryGetValue(kv.Key, out b) && b != null) b.interactable = ok;
            }
        }

        private static void Build()
        {
            if (blocker != null) return;
            // The backdrop is parented to the overlay root and stretched to cover it.
            var bl = UIKit.Image(Overlay.Root, "QolSandboxDialog", null, Theme.Blocker, true);
            blocker = UIKit.Stretch(bl.rectTransform, 0, 0, 0, 0);
            // A click on the backdrop, outside the panel, closes the dialog. Transition None stops
            // the backdrop from tinting on hover or press.
            var blb = bl.gameObject.AddComponent<Button>();
            blb.transition = Selectable.Transition.None;
            blb.onClick.AddListener(new UnityAction(Close));

            var panel = UIKit.Image(blocker, "Panel", PixelArt.PanelFrame(), Color.white, true);
            panel.gameObject.AddComponent<QolClickSink>();
            // The card is centred at 820 by 400. The ContentSizeFitter added below then sets its
            // height from the children's preferred sizes.
            var card = UIKit.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(820, 400));
            var box = card.gameObject.AddComponent<VerticalLayoutGroup>();
            box.padding = new RectOffset(32, 32, 24, 24);
            box.spacing = 10;
            box.childControlWidth = true;
            box.childControlHeight = true;
            box.childForceExpandWidth = true;
            box.childForceExpandHeight = false;
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var icon = UIKit.Image(card, "Icon", PixelArt.QolIcon(), Color.white, false);
            icon.preserveAspect = true;
            // The icon is shown at three times the art's pixel height.
            icon.gameObject.AddComponent<LayoutElement>().preferredHeight = PixelArt.QolIconSize.y * 3f;

            Line(card, "OFFLINE TEST GAME", 44, Theme.White, 48);
            Line(card, "A fake local game to try Quality Of Life. You are disconnected from the MINDNIGHT server while it runs, and reconnected when you leave it. F9 ends the game.", 22, Theme.TextGray, 84);

            Line(card, "GAME MODE", 26, Theme.White, 30);
            var modes = UIKit.Rect("Modes", card);
            modes.gameObject.AddComponent<LayoutElement>().preferredHeight = 46;
            var mh = modes.gameObject.AddComponent<HorizontalLayoutGroup>();
            mh.spacing = 8;
            mh.childAlignment = TextAnchor.MiddleCenter;
            mh.childControlWidth = true;
            mh.childControlHeight = true;
            mh.childForceExpandWidth = true;
            mh.childForceExpandHeight = true;
            modeBgs.Clear();
            modeLabels.Clear();
            // The tabs are created in this fixed order and laid out left to right.
            foreach (string m in new string[] { "DEFAULT", "BLIND HACKER", "MAINFRAME", "PAYLOAD", "ALPHAS" })
            {
                var b = UIKit.FlatButton(modes, "Mode_" + m, m, 19, Theme.TabIdle, Theme.White, delegate { SelectMode(m); });
                modeBgs[m] = (Image)b.targetGraphic;
                modeLabels[m] = b.GetComponentInChildren<Text>();
                if (m == "PAYLOAD") payloadMode = b.gameObject;
                if (m == "ALPHAS") alphasMode = b.gameObject;
            }
            // Left empty here. SelectMode fills it with a hint for the picked mode.
            modeHint = Line(card, "", 18, Theme.TextGray, 22);

            Line(card, "YOUR ROLE", 26, Theme.White, 30);
            roleRow = UIKit.Rect("Roles", card);
            roleRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 40;
            var rh = roleRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            rh.spacing = 8;
            rh.childAlignment = TextAnchor.MiddleCenter;
            rh.childControlWidth = true;
            rh.childControlHeight = true;
            rh.childForceExpandWidth = true;
            rh.childForceExpandHeight = true;
            // The buttons come from SelectMode.

            Line(card, "PLAYERS", 26, Theme.White, 30);
            var counts = UIKit.Rect("Counts", card);
            counts.gameObject.AddComponent<LayoutElement>().preferredHeight = 44;
            var ch = counts.gameObject.AddComponent<HorizontalLayoutGroup>();
            ch.spacing = 8;
            ch.childAlignment = TextAnchor.MiddleCenter;
            ch.childControlWidth = true;
            ch.childControlHeight = true;
            ch.childForceExpandWidth = true;
            ch.childForceExpandHeight = true;
            countBgs.Clear();
            countButtons.Clear();
            for (int n = Sandbox.MinPlayers; n <= Sandbox.MaxPlayers; n++)
            {
                // The loop variable of a for loop is shared by every iteration. Without this copy,
                // every button would call SelectCount with MaxPlayers plus one.
                int count = n;
                var b = UIKit.FlatButton(counts, "P" + n, n + "P", 26, Theme.TabIdle, Theme.White, delegate { SelectCount(count); });
                countBgs[n] = (Image)b.targetGraphic;
                countButtons[n] = b;
            }
            warning = Line(card, "", 20, Theme.Hex("#E6BE28"), 26);

            var buttons = UIKit.Rect("Buttons", card);
            buttons.gameObject.AddComponent<LayoutElement>().preferredHeight = 50;
            var hg = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = 12;
            hg.childControlWidth = true;
            hg.childControlHeight = true;
            hg.childForceExpandWidth = true;
            hg.childForceExpandHeight = true;
            start = UIKit.GameButton(buttons, "Start", "START", 30, delegate
            {
                // The dialog is closed first, then the role is resolved, then the game starts with
                // the current count and mode.
                Close();
                // The last picked role of this mode, or Random.
                Sandbox.LocalRole = CurrentRole();
                Sandbox.Start(players, mode);
            });
            UIKit.GameButton(buttons, "Cancel", "CANCEL", 30, Close);
            // Built hidden. Open shows it only after the buttons reflect the current state.
            blocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds a centred text line whose height in the vertical layout is fixed by its
        /// LayoutElement.
        /// </summary>
        private static Text Line(RectTransform parent, string s, int size, Color color, float height)
        {
            var t = UIKit.Text(parent, "Text", s, size, color, TextAnchor.MiddleCenter);
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return t;
        }
    }

    // Adds the offline test entry to the play menu. Copying an existing tile keeps the
    // same look and size.
    internal static class SandboxButtons
    {
        /// <summary>
        /// Returns early when the matchmaking menu is absent or the tile already exists. Repeated
        /// calls therefore add the tile at most once.
        /// </summary>
        public static void InjectPlayMenu()
        {
            var matchmaking = Mindnight.Matchmaking.Instance;
            if (matchmaking == null || matchmaking.gameModeSelector == null) return;
            var panel = matchmaking.gameModeSelector.transform;
            if (panel.Find("QolOfflineTest") != null) return;

            // Both tiles are needed: Custom games is the template for the copy, and both of them
            // set its position.
            var customGames = panel.Find("CustomGames") as RectTransform;
            var casual = panel.Find("CasualMode") as RectTransform;
            if (customGames == null || casual == null)
            {
                Plugin.Log.LogWarning("Play menu tiles not found, the offline test game stays in the settings panel.");
                return;
            }

            // Move Casual and Custom games left to make room for the new tile.
            casual.anchoredPosition += new Vector2(-60f, 0f);
            customGames.anchoredPosition += new Vector2(-60f, 0f);

            var go = UnityEngine.Object.Instantiate<GameObject>(customGames.gameObject, panel, false);
            go.name = "QolOfflineTest";
            ((RectTransform)go.transform).anchoredPosition = new Vector2(
                customGames.anchoredPosition.x + customGames.sizeDelta.x + 60f,
                (casual.anchoredPosition.y + customGames.anchoredPosition.y) / 2f);

            // The tile gets its own colour.
            var img = go.GetComponent<Image>();
            if (img != null) img.color = Theme.Hex("#1F6F78E6");

            var btn = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from Custom games, so the new tile only
            // opens the dialog.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(new UnityAction(SandboxDialog.Open));

            // If a child path is not found, the copied text stays unchanged.
            var title = go.transform.Find("Image/Text")?.GetComponent<Text>();
            if (title != null) title.text = "OFFLINE TEST";
            var desc = go.transform.Find("txtInfo")?.GetComponent<Text>();
            if (desc != null) desc.text = "Play a fake local game against bots, in any game mode and role, to try the mods. You are offline while it runs.";

            // Swap the copied tile's art for the offline one.
            RectTransform images = go.transform.Find("images") as RectTransform;
            if (images != null)
            {
                var old = new List<GameObject>();
                // The original children are listed before OfflineArt.Build adds new ones, so only
                // the originals get hidden.
                foreach (Transform t in images) old.Add(t.gameObject);
                // Keep the original images until the art is in, so the tile is never empty.
                if (OfflineArt.Build(images))
                    foreach (var t in old) t.SetActive(false);
            }
            Plugin.Log.LogInfo("Offline test tile added to the play menu.");
        }

        // When the client stays unauthorized on the main menu the play menu can't be
        // reached, so after a while the entry gets a button of its own.
        private static Button authFallback;
        /// <summary>
        /// A value of -1 means the client is not currently stuck. Otherwise it holds the unscaled
        /// time at which being stuck was first seen.
        /// </summary>
        private static float notAuthorizedSince = -1f;

        public static void Tick()
        {
            var net = Mindnight.NetworkManager.Instance;
            // Stuck means connected but not authorized, allowed to start a sandbox, with no game
            // running, and the main menu scene loaded.
            bool stuck = net != null && !net.IsAuthorized && Sandbox.CanStart &&
                         Mindnight.PlayManager.Instance == null &&
                         UnityEngine.SceneManagement.SceneManager.GetSceneByName(Mindnight.Scenes.MAINMENU).isLoaded;
            if (!stuck)
            {
                // Resetting the timer means any new stuck period has to last the full eight
                // seconds again.
                notAuthorizedSince = -1f;
                if (authFallback != null && authFallback.gameObject.activeSelf)
                    authFallback.gameObject.SetActive(false);
                return;
            }
            if (notAuthorizedSince < 0f) notAuthorizedSince = Time.unscaledTime;
            // Unscaled time keeps the wait independent of the time scale. If being stuck is first
            // seen at 100 s, the button appears from 108 s.
            if (Time.unscaledTime - notAuthorizedSince < 8f) return;

            if (authFallback == null)
            {
                // Parented to the overlay, not the play menu, which can go inactive and
                // take its children with it.
                authFallback = UIKit.GameButton(Overlay.Root, "QolAuthSandbox", "OFFLINE TEST GAME", 26,
                    SandboxDialog.Open);
                // The button is anchored to the bottom-left corner, offset 24 right and 64 up, and
                // sized 300 by 50.
                UIKit.Place((RectTransform)authFallback.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                    new Vector2(24f, 64f), new Vector2(300f, 50f));
            }
            // The active state is only set when it actually changes.
            if (!authFallback.gameObject.activeSelf) authFallback.gameObject.SetActive(true);
        }
    }
}
