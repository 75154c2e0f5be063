/*
 * Adds an EXPORT CHAT button to the left of the end screen's continue button. Pressing it has
 * ExportWriter write the game log, keeps the file path and reveals an OPEN FOLDER button stacked
 * above it. The buttons live in static fields, so OnGameEnd builds them once until Detach clears
 * the references. Refresh shows or hides them by the ChatExport setting, and export or folder
 * failures are logged and shown as a toast rather than thrown.
 */
using System;
using System.IO;
using Mindnight;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // Writes a readable log of the game (who had which role, who proposed what, every public message,
    // your notes) to a txt file, from a button on the end screen.
    internal static class ExportFeature
    {
        private static Button endButton, folderButton;

        private static string lastExport;

        public static string Folder
        {
            // Both the writer and OpenFolder use this one path under the user's Personal special
            // folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MINDNIGHT QualityOfLife"); }
        }

        public static void OnGameEnd()
        {
            // A non-null endButton means this end screen already has its button, so a repeated end
            // call adds no duplicate; Detach resets it for the next game.
            if (!Game.Active || endButton != null) return;
            Button continueButton = Game.PM.ui.btnContinueToEndScreen;
            if (continueButton == null) return;

            RectTransform template = (RectTransform)continueButton.transform;
            endButton = MenuButtons.CloneButton(continueButton, template.parent, "QolExportButton", "EXPORT CHAT", Export);

            // On the left of [ CONTINUE ], same height, with a visible gap.
            RectTransform r = (RectTransform)endButton.transform;
            r.pivot = new Vector2(1f, template.pivot.y);
            // Left edge of the continue button. With x 500, width 300 and pivot 0.5 this is 350,
            // so the export button's pivot, its right edge, lands at 334, 16 units short of it.
            float left = template.anchoredPosition.x - template.sizeDelta.x * template.pivot.x;
            r.anchoredPosition = new Vector2(left - 16f, template.anchoredPosition.y);
            r.sizeDelta = new Vector2(250f, template.sizeDelta.y);
            Refresh();
        }

        public static void Detach()
        {
            endButton = null;
            folderButton = null;
        }

        public static void Refresh()
        {
            // Only while the end screen exists.
            if (endButton != null) endButton.gameObject.SetActive(Settings.ChatExport.Value);
            // The folder button needs both the setting and a successful export, since it opens or
            // selects that file.
            if (folderButton != null) folderButton.gameObject.SetActive(Settings.ChatExport.Value && lastExport != null);
        }

        public static void Export()
        {
            try
            {
                string path = ExportWriter.Write();
                lastExport = path;
                Toast.Show("Game exported.", 5f);
                Plugin.Log.LogInfo("Exported game log: " + path);
                ShowFolderButton();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
                Toast.Show("Export failed: " + e.Message, 7f);
            }
        }

        private static void ShowFolderButton()
        {
            if (endButton == null || !Game.Active) return;
            if (folderButton == null)
            {
                Button continueButton = Game.PM.ui.btnContinueToEndScreen;
                if (continueButton == null) return;

                RectTransform template = (RectTransform)endButton.transform;
                folderButton = MenuButtons.CloneButton(continueButton, template.parent, "QolExportFolder", "OPEN FOLDER", OpenFolder);

                // Sits right above the export button, same column.
                RectTransform r = (RectTransform)folderButton.transform;
                r.anchorMin = template.anchorMin;
                r.anchorMax = template.anchorMax;
                r.pivot = template.pivot;
                r.sizeDelta = template.sizeDelta;
                // Same pivot and size, so raising it by one height plus 10 leaves a 10-unit gap: a
                // 60-high export button puts this one 70 higher.
                r.anchoredPosition = template.anchoredPosition + new Vector2(0f, template.sizeDelta.y + 10f);
            }
            folderButton.gameObject.SetActive(true);
        }

        private static void OpenFolder()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // On Windows, explorer's /select opens the folder with the last export
                // highlighted. Elsewhere, or when that file is gone, the folder itself opens
                // through its file URI. Process.Start may return null, hence the conditional
                // Dispose.
                if (Application.platform == RuntimePlatform.WindowsPlayer && lastExport != null && File.Exists(lastExport))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + lastExport + "\"")?.Dispose();
                else
                    Application.OpenURL(new Uri(Folder).AbsoluteUri);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
                Toast.Show("Could not open the folder: " + e.Message, 7f);
            }
        }
    }
}
