using HarmonyLib;
using Mindnight;
using Mindnight.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // Entry buttons and button cloning: main menu tile, pause menu button and a generic
    // clone-to-any-panel helper.
    internal static class MenuButtons
    {
        // Main menu tile, cloned from the OPTIONS tile.
        public static void InjectMainMenu(MainMenuScreen screen)
        {
            Theme.ResetCache();
            var options = Traverse.Create(screen).Field("btnOptions").GetValue<Button>();
            if (options == null)
            {
                Plugin.Log.LogWarning("Main menu options button not found, the mod settings stay reachable from the in-game menu.");
                return;
            }
            // Every copy of this screen runs our Awake patch; only the first one gets the button
            if (options.transform.parent.Find("btnQualityOfLife") != null) return;

            var go = Object.Instantiate(options.gameObject, options.transform.parent, false);
            go.name = "btnQualityOfLife";
            go.transform.SetSiblingIndex(options.transform.GetSiblingIndex());
            // The clone keeps the OPTIONS button wiring (it copies the original's onClick too),
            // so it gets its own listener instead of ending up with two
            var btn = go.GetComponent<Button>();
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(SettingsPanel.Open);

            // Put our own icon on it instead of the OPTIONS gear, at a small fixed size
            Image icon = null;
            foreach (var img in go.GetComponentsInChildren<Image>(true))
                if (img.gameObject != go) { icon = img; break; }
            if (icon != null)
            {
                icon.sprite = PixelArt.QolIcon();
                icon.preserveAspect = true;
                icon.rectTransform.sizeDelta = PixelArt.QolIconSize;
            }

            UIKit.Tooltip(go, "Quality Of Life by Jalnodor (mod settings)");
            Plugin.Log.LogInfo("Main menu button added.");
            // Play menu tile
            Features.Safe("play menu tile", SandboxButtons.InjectPlayMenu, show: false);
        }

        // Pause menu button, in the top right corner of the settings screen, cloned from the
        // Resume button when there is one.
        public static void InjectPauseMenu(PlayManager pm)
        {
            var settings = pm.ui.settingsScreen;
            if (settings == null) return;
            if (settings.transform.Find("QolSettingsButton") != null) return;

            var resume = settings.transform.Find("ResumeButton")?.GetComponent<Button>();
            Component button;
            if (resume == null)
                button = UIKit.GameButton(settings.transform, "QolSettingsButton", "Quality Of Life", 28, SettingsPanel.Open);
            else
                button = CloneButton(resume, settings.transform, "QolSettingsButton", "Quality Of Life", SettingsPanel.Open);
            UIKit.Place((RectTransform)button.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-36f, -30f), new Vector2(170f, 46f));
            var t = button.GetComponentInChildren<Text>();
            if (t != null) t.fontSize = Mathf.Min(t.fontSize, 30);
        }

        // Duplicates an existing original-game button (all its sound/hover/animation triggers
        // included) into another panel and wires it to our code.
        public static Button CloneButton(Button source, Transform parent, string name, string label, System.Action onClick)
        {
            var go = Object.Instantiate(source.gameObject, parent, false);
            go.name = name;
            go.SetActive(true);
            var btn = go.GetComponent<Button>();
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => onClick());
            var t = go.GetComponentInChildren<Text>(true);
            if (t != null) t.text = label;
            // the original's tooltip does not describe the clone
            var tip = go.GetComponent<TooltipTrigger>();
            if (tip != null) Object.Destroy(tip);
            return btn;
        }
    }
}
