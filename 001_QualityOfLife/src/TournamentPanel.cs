/*
 * Lazily builds, once, a full screen overlay with a centered card that lists every feature ban and
 * mod ban as a clickable row with a check mark, followed by host or guest buttons. Open builds the
 * UI if needed, switches between editable host mode and read-only guest mode, repaints the marks
 * from the current bans and raises the overlay. Build fills the static checks, modChecks and rows
 * lists, which Refresh and Open later walk. readOnly decides whether the marks come from the
 * lobby's bans or from the host's own settings, and clicking the dim area around the card closes
 * the overlay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    /// <summary>
    /// Centered rules overlay: the host toggles which Quality Of Life features
    /// and mods are banned in the games of the lobby; guests see the same list
    /// read only.
    /// </summary>
    internal static class TournamentPanel
    {
        /// <summary>
        /// Close only deactivates the root, so IsOpen turns false while every built object stays in
        /// place for the next Open to reuse.
        /// </summary>
        public static bool IsOpen { get { return blocker != null && blocker.gameObject.activeSelf; } }

        /// <summary>asGuest true shows the same list read only, with the host's bans.</summary>
        public static void Open(bool asGuest)
        {
            // This must run first, because title, intro, rows and both button lines are null until
            // Build creates them; from the second call on it returns at once.
            Build();
            readOnly = asGuest;
            title.text = readOnly ? "QoL RULES (set by the host)" : "QoL RULES";
            intro.text = readOnly
                ? "Quality Of Life features and mods allowed in the games of this lobby."
                : "Quality Of Life features and mods allowed in the games of your lobby. Players with the mod get the banned ones turned off when the game starts.";
            // A non-interactable button ignores clicks, and the row callback also returns early on
            // readOnly, so guests get two guards against toggling.
            foreach (Selectable r in rows) r.interactable = !readOnly;
            hostButtons.gameObject.SetActive(!readOnly);
            guestButtons.gameObject.SetActive(readOnly);
            // Refresh reads readOnly to pick its bit masks, so it has to come after readOnly is
            // set above.
            Refresh();
            hint.text = readOnly ? GuestHint : HostHint;
            blocker.gameObject.SetActive(true);
            // Moving the root to the last sibling draws it above everything else under
            // Overlay.Root, including anything added since it was built.
            blocker.SetAsLastSibling();
        }

        public static void Close()
        {
            // Before the first Open there is nothing to hide, and the call does nothing.
            if (blocker != null) blocker.gameObject.SetActive(false);
        }

        /// <summary>Called on every bans change so an open panel shows the current state.</summary>
        public static void RefreshIfOpen()
        {
            if (IsOpen) Refresh();
        }

        private static void Refresh()
        {
            // Bit n of a mask set means the Ban whose value is n is banned, and Checkbox gets true
            // for allowed. For example, bans = 5 (binary 101) leaves values 0 and 2 unticked and
            // value 1 ticked.
            int bans = readOnly ? Tournament.LobbyBans : Tournament.HostBans.Value;
            int mods = readOnly ? Tournament.LobbyModBans : Tournament.HostModBans.Value;
            foreach (KeyValuePair<Ban, Image> c in checks)
                if (c.Value != null) c.Value.sprite = PixelArt.Checkbox((bans & (1 << (int)c.Key)) == 0);
            foreach (KeyValuePair<ModBan, Image> c in modChecks)
                if (c.Value != null) c.Value.sprite = PixelArt.Checkbox((mods & (1 << (int)c.Key)) == 0);
        }

        private static void Build()
        {
            // blocker doubles as the built flag, so the body below runs once per lifetime of these
            // static fields.
            if (blocker != null) return;
            blocker = UIKit.Stretch(UIKit.Image(Overlay.Root, "QolRules", null, Theme.Blocker).rectTransform, 0, 0, 0, 0);
            // A button on the full screen dim layer turns a click outside the card into Close.
            // Transition None keeps the dim colour fixed on hover.
            Button dim = blocker.gameObject.AddComponent<Button>();
            dim.transition = Selectable.Transition.None;
            dim.onClick.AddListener(Close);

            Image panel = UIKit.Image(blocker, "Panel", PixelArt.PanelFrame(), Color.white);
            panel.gameObject.AddComponent<QolClickSink>();
            RectTransform card = UIKit.Place(panel.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(640, 400));
            VerticalLayoutGroup col = card.gameObject.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(30, 30, 16, 20);
            col.spacing = 2f;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            // The fitter sets the card's height to the column's preferred height, so the 400 given
            // to Place is only the starting height.
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            title = AddText(card, "QoL RULES", 40, Theme.White, 46f);
            intro = AddText(card, "", 19, Theme.TextGray, 48f);

            Section(card, "QUALITY OF LIFE FEATURES");
            // Clearing keeps each list index aligned with the rows built just below. rows is
            // cleared only here because it collects the toggle buttons of both sections.
            checks.Clear();
            rows.Clear();
            foreach (KeyValuePair<Ban, string> item in Tournament.Labels)
            {
                // Each lambda captures the ban of its own row, so toggling and hovering act on the
                // right entry.
                Ban ban = item.Key;
                Image check = Row(card, item.Value, () => Tournament.HostToggle(ban),
                    () => Tournament.Hints[ban], out Text unusedLabel);
                checks.Add(new KeyValuePair<Ban, Image>(ban, check));
            }

            Section(card, "MODS");
            modChecks.Clear();
            foreach (KeyValuePair<ModBan, string> item in Tournament.ModLabels)
            {
                ModBan mod = item.Key;
                Image check = Row(card, item.Value, () => Tournament.HostToggle(mod),
                    () => Tournament.ModHints[mod], out Text unusedLabel);
                modChecks.Add(new KeyValuePair<ModBan, Image>(mod, check));
            }

            hint = AddText(card, HostHint, 19, Theme.TextGray, 46f);

            hostButtons = UIKit.Rect("HostButtons", card);
            VerticalLayoutGroup hv = hostButtons.gameObject.AddComponent<VerticalLayoutGroup>();
            hv.spacing = 8f;
            hv.childControlWidth = true;
            hv.childControlHeight = true;
            hv.childForceExpandWidth = true;
            hv.childForceExpandHeight = false;
            RectTransform line1 = ButtonLine(hostButtons);
            // Each bans change is followed by Refresh so the marks match at once. EXPORT has no
            // Refresh after it.
            UIKit.GameButton(line1, "BanAll", "BAN ALL MODS", 22, () => { Tournament.HostBanAll(); Refresh(); });
            UIKit.GameButton(line1, "AllowAll", "ALLOW ALL", 22, () => { Tournament.HostAllowAll(); Refresh(); });
            RectTransform line2 = ButtonLine(hostButtons);
            UIKit.GameButton(line2, "Export", "EXPORT", 22, Tournament.ExportRules);
            UIKit.GameButton(line2, "Import", "IMPORT", 22, () => { Tournament.ImportRules(); Refresh(); });
            UIKit.GameButton(line2, "Done", "DONE", 22, Close);
            // The guest line sits straight in the card, and Open shows exactly one of it and
            // hostButtons.
            guestButtons = ButtonLine(card);
            UIKit.GameButton(guestButtons, "Close", "CLOSE", 22, Close);

            // The card starts hidden. Open fills its texts, then activates it.
            blocker.gameObject.SetActive(false);
        }

        /// <summary>Height of a section header and of a toggle row.</summary>
        private const float RowHeight = 30f;

        /// <summary>
        /// Each entry pairs a Ban with its mark image, in the order of Tournament.Labels.
        /// </summary>
        private static readonly List<KeyValuePair<Ban, Image>> checks = new List<KeyValuePair<Ban, Image>>();
        private static readonly List<KeyValuePair<ModBan, Image>> modChecks = new List<KeyValuePair<ModBan, Image>>();
        /// <summary>
        /// Every toggle button of both sections is listed here, so Open can switch them all between
        /// host and guest use.
        /// </summary>
        private static readonly List<Selectable> rows = new List<Selectable>();

        /// <summary>
        /// This is the root under Overlay.Root. It is null until the first Build.
        /// </summary>
        private static RectTransform blocker;
        private static Text title;
        private static Text intro;
        private static Text hint;
        private static RectTransform hostButtons;
        private static RectTransform guestButtons;
        /// <summary>True while showing a host's rules to a guest.</summary>
        private static bool readOnly;

        private const string HostHint = "Untick what you want to ban. Country flags stay: they only show names already visible.";
        private const string GuestHint = "Set by the host. Banned features and mods are turned off for everyone when the game starts.";

        /// <summary>Grey section header inside the centered card's column, sized like a row.</summary>
        private static void Section(RectTransform parent, string text)
        {
            Text label = AddText(parent, text, 22, Theme.Hex("#8C8C8C"), RowHeight);
            label.alignment = TextAnchor.LowerLeft;
        }

        /// <summary>
        /// One row of the panel: a whole line button toggling a ban, its check
        /// mark at the left edge and the label past the mark.
        /// Invisible until hovered, where rowHint fills the panel's hint line.
        /// </summary>
        private static Image Row(RectTransform parent, string text, Action toggle,
            Func<string> rowHint, out Text label)
        {
            // A click toggles the ban and repaints at once, but does nothing while a guest is
            // looking.
            Button button = UIKit.FlatButton(parent, "Row_" + text, null, 0, Color.white, Theme.White,
                () => { if (readOnly) return; toggle(); Refresh(); });
            ColorBlock rowColors = button.colors;
            // The row is transparent at rest, faintly white on hover (alpha 0.07) and brighter
            // when pressed (0.12). Selected and disabled stay transparent, so a clicked row does
            // not stay lit and guest rows look idle.
            rowColors.normalColor = new Color(1, 1, 1, 0f);
            rowColors.highlightedColor = new Color(1, 1, 1, 0.07f);
            rowColors.pressedColor = new Color(1, 1, 1, 0.12f);
            rowColors.selectedColor = new Color(1, 1, 1, 0f);
            rowColors.disabledColor = new Color(1, 1, 1, 0f);
            rowColors.colorMultiplier = 1f;
            button.colors = rowColors;
            button.gameObject.AddComponent<LayoutElement>().preferredHeight = RowHeight;
            Image check = UIKit.Image(button.transform, "Check", PixelArt.Checkbox(true), Color.white, false);
            // The mark is anchored at the middle of the left edge, 6 px in and 20 by 20. That ends
            // it at 26 px, and the label's 38 px left inset leaves a 12 px gap after it.
            UIKit.Place(check.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(6f, 0f), new Vector2(20f, 20f));
            label = UIKit.Text(button.transform, "Label", text, 24, Theme.White, TextAnchor.MiddleLeft);
            UIKit.Stretch(label.rectTransform, 38f, 0, 0, 0);
            // Hovering a row names it in the panel hint line; leaving restores the global hint.
            QolHover hover = button.gameObject.AddComponent<QolHover>();
            // Leaving a row puts back the mode's general hint. The null checks cover hover events
            // arriving before hint is assigned, since the rows are built before the hint line.
            hover.OnEnter = () => { if (hint != null) hint.text = rowHint(); };
            hover.OnExit = () => { if (hint != null) hint.text = readOnly ? GuestHint : HostHint; };
            rows.Add(button);
            return check;
        }

        private static Text AddText(RectTransform parent, string s, int size, Color color, float height)
        {
            Text text = UIKit.Text(parent, "Text", s, size, color);
            text.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            return text;
        }

        /// <summary>One line of the panel's buttons; they share its width by force expand.</summary>
        private static RectTransform ButtonLine(RectTransform parent)
        {
            RectTransform line = UIKit.Rect("Buttons", parent);
            // Each button line asks for 44 px of height in the card's column, and its children
            // fill that height and share the width equally.
            line.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            HorizontalLayoutGroup buttons = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            buttons.spacing = 12f;
            buttons.childControlWidth = true;
            buttons.childControlHeight = true;
            buttons.childForceExpandWidth = true;
            buttons.childForceExpandHeight = true;
            return line;
        }
    }
}
