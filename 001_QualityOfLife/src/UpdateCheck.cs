using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace QualityOfLife
{
    /// <summary>
    /// Soft block: the game still starts, but the main menu is hidden by a
    /// centered panel when an installed mod is older than the version the
    /// manifest publishes.
    /// </summary>
    internal static class UpdateGuard
    {
        /// <summary>Base address of the mods site.</summary>
        public const string Feed = "https://cyralin.pages.dev";
        /// <summary>Site serving /manifest.json. Empty falls back to the release manifest asset.</summary>
        private const string SiteUrl = "https://cyralin.pages.dev";

        private static RectTransform blocker;

        /// <summary>The site's manifest, or the release manifest asset when no site is set.</summary>
        private static string ManifestUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(SiteUrl))
                    return SiteUrl.TrimEnd('/') + "/manifest.json";
                return "https://github.com/pellerix/Mindnight-Mods/releases/latest/download/manifest.json";
            }
        }

        public static bool Blocked { get { return blocker != null; } }

        public static void Start()
        {
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Check());
        }

        private static System.Collections.IEnumerator Check()
        {
            string json = null;
            using (UnityWebRequest req = UnityWebRequest.Get(ManifestUrl))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();

                if (req.isNetworkError || req.isHttpError)
                {
                    Plugin.Log.LogInfo("Update check: no manifest (" + req.error + "), nothing blocked.");
                }
                else
                {
                    json = req.downloadHandler.text;
                }
            }
            if (json == null) yield break;

            // Manifest: {"mods":[{"id":"QualityOfLife","version":"0.7.0"},...]}.
            List<string> outdated = new List<string>();
            try
            {
                object root = MiniJson.Read(json);
                Dictionary<string, object> doc = root as Dictionary<string, object>;
                object mods;
                if (doc != null && doc.TryGetValue("mods", out mods))
                {
                    List<object> list = mods as List<object>;
                    if (list != null)
                    {
                        foreach (object item in list)
                        {
                            Dictionary<string, object> entry = item as Dictionary<string, object>;
                            if (entry == null) continue;
                            string id = MiniJson.Str(entry, "id");
                            string latest = MiniJson.Str(entry, "version");
                            string label = MiniJson.Str(entry, "name");
                            string guid;
                            if (!Guids.TryGetValue(id, out guid)) continue;

                            string installed = InstalledVersion(guid);
                            if (installed != null && Older(installed, latest))
                                outdated.Add((string.IsNullOrEmpty(label) ? id : label)
                                    + " v" + installed + " (latest: v" + latest + ")");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Update check: unreadable manifest: " + e.Message);
            }

            if (outdated.Count == 0)
            {
                Plugin.Log.LogInfo("Update check: mods up to date.");
            }
            else
            {
                Plugin.Log.LogWarning("Update check: outdated mods: " + string.Join(", ", outdated.ToArray()));
                // The launcher writes this marker after a failed auto update so
                // the user can keep playing with the outdated mods (re-checked
                // every launch; wrong or stale markers change nothing: the game
                // simply stays blocked as before).
                if (LauncherAllowed())
                {
                    Plugin.Log.LogInfo("Update check: the launcher allowed this launch with outdated mods (update failed), not blocked.");
                }
                else
                {
                    Show(outdated);
                }
            }
        }

        /// <summary>
        /// True while outdated-ok.txt in the data folder holds a UTC time (in
        /// DateTime ticks) less than 15 minutes ago.
        /// Every unreadable or stale state means false: blocked as usual.
        /// </summary>
        private static bool LauncherAllowed()
        {
            try
            {
                string path = System.IO.Path.Combine(QualityOfLife.Plugin.DataDir, "outdated-ok.txt");
                long seconds;
                if (!System.IO.File.Exists(path)
                    || !long.TryParse(System.IO.File.ReadAllText(path).Trim(), out seconds))
                    return false;
                DateTime marked = new DateTime(seconds, DateTimeKind.Utc);
                return (DateTime.UtcNow - marked).TotalMinutes < 15;
            }
            catch { return false; }
        }

        /// <summary>Version of an installed mod, or null when absent. This plugin answers for its own version.</summary>
        private static string InstalledVersion(string guid)
        {
            if (guid == "jalnodor.mindnight.qualityoflife") return "0.6.3";
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info)) return null;
            return info != null && info.Metadata != null && info.Metadata.Version != null ? info.Metadata.Version.ToString() : null;
        }

        /// <summary>True when the installed version is strictly below the latest one.</summary>
        private static bool Older(string installed, string latest)
        {
            Version a, b;
            return Version.TryParse(installed, out a) && Version.TryParse(latest, out b) && a < b;
        }

        /// <summary>Manifest id -> installed plugin guid.</summary>
        private static readonly Dictionary<string, string> Guids = new Dictionary<string, string>
        {
            { "QualityOfLife", "jalnodor.mindnight.qualityoflife" },
            { "MoreGamemodes", "jalnodor.mindnight.moregamemodes" },
        };

        /// <summary>
        /// Full screen panel: the game must not be played, so nothing outside
        /// the panel is clickable.
        /// </summary>
        public static void Show(List<string> outdated)
        {
            if (blocker != null) return;

            blocker = UIKit.Stretch(UIKit.Image(Overlay.Root, "QolUpdateRequired",
                null, new Color(0, 0, 0, 0.85f)).rectTransform, 0, 0, 0, 0);

            Image panel = UIKit.Image(blocker, "Panel", PixelArt.PanelFrame());
            RectTransform card = UIKit.Place(panel.rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 400));
            VerticalLayoutGroup col = card.gameObject.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(36, 36, 24, 28);
            col.spacing = 10f;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            card.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            Line(card, "UPDATE REQUIRED", 44, Theme.Hacker, 52f);
            Line(card,
                "These mods are out of date:\n" + string.Join("\n", outdated.ToArray()),
                24, Theme.White, 30 + 28 * outdated.Count);
            Line(card,
                "Close the game and open CyraLin: it updates the mods (PLAY VANILLA plays without them). " +
                "Or download the latest version yourself: https://cyralin.pages.dev",
                22, Theme.TextGray, 84f);
            UIKit.GameButton(card, "Site", "OPEN WEBSITE", 26,
                () => Application.OpenURL("https://cyralin.pages.dev")).gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            UIKit.GameButton(card, "Quit", "QUIT GAME", 26,
                Application.Quit).gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;

            blocker.SetAsLastSibling();
        }

        /// <summary>Keeps the panel on top once the game initialises (self-guarded).</summary>
        public static void Tick()
        {
            if (blocker != null && blocker.GetSiblingIndex() != blocker.parent.childCount - 1)
                blocker.SetAsLastSibling();
        }

        private static void Line(RectTransform parent, string s, int size, Color color, float height)
        {
            Text t = UIKit.Text(parent, "Text", s, size, color);
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        }
    }
}
