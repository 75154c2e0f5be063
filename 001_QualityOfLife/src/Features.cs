/*
 * Calls every feature's hook for game start, game end, game exit, a settings refresh and each
 * frame. Each call goes through Safe, so an exception is logged instead of escaping. Per-frame
 * hooks pass once, so a failure that repeats every frame is logged only the first time under its
 * label. Start, end, refresh and frame hooks each get their own Safe, while all exit teardown runs
 * inside a single one.
 */
using System;
using Mindnight;

namespace QualityOfLife
{
    // Dispatches to everything and isolates failures: one broken feature must never kill the rest.
    internal static class Features
    {
        public static void OnGameInit(PlayManager pm)
        {
            // A separate Safe per hook means one failing attach does not stop the ones after it.
            Safe("tournament", () => Tournament.OnGameInit(pm));
            Safe("players", () => PlayersFeature.Attach(pm));
            Safe("hammer", () => Hammer.Attach(pm));
            Safe("flags", () => CountryFlags.AttachGame(pm));
            Safe("chat", () => ChatFeature.Attach(pm));
            Safe("chat resize", () => ChatResize.Attach(pm));
            Safe("vote history", () => VoteHistoryView.Attach(pm));
            Safe("nodes", () => NodePips.Refresh());
            Safe("timer", () => GameTimer.Attach(pm));
            Safe("game mode", () => GameModeBadge.Attach(pm));
            Safe("pause menu button", () => MenuButtons.InjectPauseMenu(pm));
        }

        public static void OnGameEnd()
        {
            Safe("export", ExportFeature.OnGameEnd);
            Safe("hammer end", Hammer.OnGameEnd);
        }

        public static void OnGameExit()
        {
            // All teardown shares one Safe, so an exception in one step skips every step after it
            // in this block.
            Safe("exit", () =>
            {
                NotesPopup.Close();
                ChatFeature.Detach();
                ChatResize.Detach();
                VoteHistoryView.Detach();
                GameTimer.Detach();
                GameModeBadge.Detach();
                ExportFeature.Detach();
                PlayersFeature.Detach();
                Hammer.Detach();
                CountryFlags.Detach();
                Tournament.OnGameExit();
            });
        }

        public static void RefreshAll()
        {
            Safe("refresh players", PlayersFeature.Refresh);
            Safe("refresh hammer", Hammer.Refresh);
            Safe("refresh flags", CountryFlags.Refresh);
            Safe("refresh chat", ChatFeature.Refresh);
            Safe("refresh chat size", ChatResize.Refresh);
            Safe("refresh vote history", VoteHistoryView.Refresh);
            Safe("refresh nodes", NodePips.Refresh);
            Safe("refresh export", ExportFeature.Refresh);
            Safe("refresh popup", NotesPopup.Refresh);
            Safe("refresh panel", SettingsPanel.RefreshChecks);
        }

        // Per-frame work: clocks, keys and the menu buttons.
        public static void Tick()
        {
            Safe("timer tick", GameTimer.Tick, once: true);
            Safe("game mode tick", GameModeBadge.Tick, once: true);
            Safe("vote history tick", VoteHistoryView.Tick, once: true);
            Safe("esc", InputGuard.HandleEscape, once: true);
            Safe("pause menu", PauseMenu.Tick, once: true);
            Safe("popup tick", NotesPopup.Tick, once: true);
            Safe("sandbox", Sandbox.Tick, once: true);
            Safe("sandbox buttons", SandboxButtons.Tick, once: true);
            Safe("badge", ModBadge.Tick, once: true);
            Safe("flags tick", CountryFlags.Tick, once: true);
        }

        /// <summary>
        /// Labels already logged by once calls. The set is never cleared, so each such label logs
        /// at most once for the whole run.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();

        public static void Safe(string what, Action a, bool once = false, bool show = true)
        {
            try { a(); }
            catch (Exception e)
            {
                // Add returns false for a label already present, so a repeat is dropped. The first
                // failure still logs, and calls without once log every time.
                if (once && !reported.Add(what)) return;
                // show only picks error or warning level; the exception is logged either way.
                if (show) Plugin.Log.LogError("[" + what + "] " + e); else Plugin.Log.LogWarning("[" + what + "] " + e);
            }
        }
    }
}
