/*
 * Open builds the panel on the first call only and refills its list on every call, so each opening
 * reads the plugin folder afresh. The dim blocker covers the whole overlay and closes the panel on
 * any click outside the card. Fill lists the plugins the loader has loaded, then every set-aside
 * file under the plugin folder. Clicking a row renames its file through Switch and redraws the
 * checkbox from whether the file now exists. The blocker and list fields persist between openings,
 * and they stay valid across scenes because the overlay root is never destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // The panel behind the mod badges: one switch per installed mod. A mod is turned off the way
    // the loader understands, by setting its file aside (".disabled", as MoreGamemodes does with the
    // old Payload mod), so a switch takes effect at the next start of the game.
    internal static class ModsPanel
    {
        /// <summary>
        /// Appended to the full .dll path; Fill strips it by its length, so "X.dll.disabled"
        /// becomes "X.dll".
        /// </summary>
        private const string Off = ".disabled";
        private static RectTransform blocker;
        private static RectTransform list;

        /// <summary>
        /// False before the first Build, while blocker is still null.
        /// </summary>
        public static bool IsOpen => blocker != null && blocker.gameObject.activeSelf;

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public static void Close()
        {
            if (blocker != null) blocker.gameObject.SetActive(false);
        }

        private static void Open()
        {
            Build();
            Fill();
            // SetAsLastSibling draws the panel above the other panels already on the overlay root.
            blocker.gameObject.SetActive(true);
            blocker.SetAsLastSibling();
        }

        private static void Build()
        {
            if (blocker != null) return;
            Image dim = UIKit.Image(Overlay.Root, "QolMods", null, Theme.Blocker);
            blocker = UIKit.Stretch(dim.rectTransform);
            // No transition, so the full-screen dim never flashes when it is clicked.
            Button close = dim.gameObject.AddComponent<Button>();
            close.transition = Selectable.Transition.None;
            close.onClick.AddListener(Close);

            Image panel = UIKit.Image(blocker, "Panel", PixelArt.PanelFrame());
            // Without this sink, a click on the card would reach the blocker's button and close
            // the panel.
            panel.gameObject.AddComponent<QolClickSink>();
            RectTransform card = UIKit.Place(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(560f, 300f));
            VerticalLayoutGroup col = card.gameObject.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(30, 30, 16, 20);
            col.spacing = 4f;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            // The fitter sets the card's height to the column's preferred height, so only the 560
            // width of the size given to Place takes effect.
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Line(card, "MODS", 40, Theme.White, 46f);
            list = UIKit.Rect("List", card);
            VerticalLayoutGroup rows = list.gameObject.AddComponent<VerticalLayoutGroup>();
            rows.spacing = 2f;
            rows.childControlWidth = true;
            rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;
            Line(card, "Changes take effect the next time you start the game.", 19, Theme.TextGray, 40f);
            UIKit.GameButton(card, "Close", "CLOSE", 22, Close).gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
            // Built hidden; Open is what shows it.
            blocker.gameObject.SetActive(false);
        }

        // Every plugin file: the loaded ones and those set aside.
        private static void Fill()
        {
            for (int i = list.childCount - 1; i >= 0; i--)
            {
                GameObject old = list.GetChild(i).gameObject;
                // Destroy only runs at the end of the frame, so the old rows are deactivated first
                // to take them out of the layout before the new rows are added.
                old.SetActive(false);
                UnityEngine.Object.Destroy(old);
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(p => p?.Metadata != null).OrderBy(p => p.Metadata.Name))
            {
                string label = info.Metadata.Name + " v" + info.Metadata.Version;
                // A null file gives this mod's own row a switch that cannot be turned off.
                if (info.Metadata.GUID == Plugin.Guid) Row(label + "  (this panel)", null);
                else Row(label, info.Location);
            }
            // A failure here, such as an unreadable folder, only logs a warning; the rows for
            // loaded plugins are already in the list.
            try
            {
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll" + Off, SearchOption.AllDirectories))
                    Row(Path.GetFileName(file).Replace(".dll" + Off, ""), file.Substring(0, file.Length - Off.Length));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mods panel: " + e.Message); }
        }

        // One switch; file is the plugin's .dll path (on while it exists), null for a switch that stays on.
        private static void Row(string label, string file)
        {
            // Declared before the lambda, which captures the variable and reads it after the
            // assignment below.
            Image check = null;
            Button row = UIKit.FlatButton(list, "Row_" + label, null, 0, Color.white, Theme.White, () =>
            {
                // A failed switch leaves the checkbox as it was.
                if (file == null || !Switch(file)) return;
                check.sprite = PixelArt.Checkbox(File.Exists(file));
            });
            ColorBlock c = row.colors;
            // The normal colour is fully transparent, so only the hover and press tints show on
            // the row.
            c.normalColor = new Color(1f, 1f, 1f, 0f);
            c.highlightedColor = new Color(1f, 1f, 1f, 0.07f);
            c.pressedColor = new Color(1f, 1f, 1f, 0.12f);
            c.selectedColor = new Color(1f, 1f, 1f, 0f);
            c.colorMultiplier = 1f;
            row.colors = c;
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
            check = UIKit.Image(row.transform, "Check", PixelArt.Checkbox(file == null || File.Exists(file)), Color.white, false);
            UIKit.Place(check.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(20f, 20f));
            // The 38 inset on the left keeps the label clear of the checkbox, which spans x 6 to
            // 26.
            UIKit.Stretch(UIKit.Text(row.transform, "Label", label, 24, Theme.White, TextAnchor.MiddleLeft).rectTransform, 38f, 0f, 0f, 0f);
        }

        // Moves the file between its name and its set-aside name.
        private static bool Switch(string file)
        {
            try
            {
                // File.Move throws when the source is missing or the destination already exists;
                // either exception shows the toast below.
                if (File.Exists(file)) File.Move(file, file + Off);
                else File.Move(file + Off, file);
                Plugin.Log.LogInfo("Mods panel: " + Path.GetFileName(file) + (File.Exists(file) ? " on" : " off") + " from the next start.");
                return true;
            }
            catch (Exception e)
            {
                Toast.Show("Could not switch the mod: " + e.Message, 6f);
                return false;
            }
        }

        private static void Line(RectTransform parent, string s, int size, Color color, float height)
        {
            UIKit.Text(parent, "Text", s, size, color).gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        }
    }
}
