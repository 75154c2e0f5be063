using HarmonyLib;
using Mindnight;
using Mindnight.UI.Chat;

namespace QualityOfLife;

internal static class PauseMenu
{
    /// <summary>
    /// True when our panel is in charge of pausing: the setting is on and there is a match
    /// running.
    /// </summary>
    public static bool Replacing =>
        Settings.ModPauseMenu.Value && PlayManager.Instance != null;

    public static void Open()
    {
        InputGuard.ConsumeEscape();
        PlayManager pm = PlayManager.Instance;
        if (pm != null)
        {
            SettingsScreen s = pm.ui.settingsScreen;
            if (s != null)
            {
                if (s.gameObject.activeSelf) s.gameObject.SetActive(false);
                if (s.ExitScreen != null && s.ExitScreen.gameObject.activeSelf)
                    s.ExitScreen.gameObject.SetActive(false);
                if (s.blockerPanel != null) s.blockerPanel.gameObject.SetActive(false);
            }
        }
        SettingsPanel.Open();
    }

    public static void Tick()
    {
        if (!Replacing) return;
        SettingsScreen s = PlayManager.Instance.ui.settingsScreen;
        if (s != null && s.gameObject.activeSelf) Open();
    }
}

/// <summary>
/// With the setting on, Escape during a match opens QoL's panel instead of the game's
/// escape menu.
/// </summary>
[HarmonyPatch(typeof(PlayManager), "Update")]
static class Patch_PauseMenuEscape
{
    static bool Prefix(PlayManager __instance)
    {
        if (!Settings.ModPauseMenu.Value || InputGuard.BlockGame()) return true;
        if (!UnityEngine.Input.GetButtonDown("Cancel")) return true;

        //leave Esc-to-close-chat alone
        UIManager ui = __instance.ui;
        ChatBox chatBox = ui != null && ui.ChatControl != null ? ui.ChatControl.chatBox : null;
        if (chatBox == null || chatBox.IsInputActive) return true;

        Features.Safe("pause menu", PauseMenu.Open, false);
        return false;
    }
}

/// <summary>
/// While the panel stands in for the pause menu, resuming from the exit panel hides it
/// and reopens the panel.
/// </summary>
[HarmonyPatch(typeof(ExitPanel), "ResumeGame")]
static class Patch_ExitPanelResume
{
    static bool Prefix(ExitPanel __instance)
    {
        if (!PauseMenu.Replacing) return true;
        Features.Safe("exit resume", () =>
        {
            __instance.gameObject.SetActive(false);
            PauseMenu.Open();
        }, false);
        return false;
    }
}
