/*
 * Runs a hidden Payload role on top of custom MAINFRAME games by trading prefixed, encoded chat
 * lines between clients. OnGameStart checks the mode and player count, records the game in static
 * fields keyed by map and seating, and starts the Run coroutine. Run sends one line per timed
 * round: role announcements, then the Payload's acknowledgement, then the first player's verdict.
 * OnChat decodes incoming lines into the same statics, and ShowUi reads them to relabel the
 * Payload's player panel and intro. The statics outlive scene reloads, so most entry points check
 * On against the PlayManager that the game started with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MoreGamemodes
{
    /// <summary>
    /// "Payload" hidden role for custom MAINFRAME games. The Admin picks a player they don't know
    /// as a hacker to be the Payload and announces it in coded chat; the Admin and the Scriptie
    /// announce themselves the same way. The Payload then reports whether both names arrived,
    /// and the first player posts the result.
    /// </summary>
    internal static class PayloadGame
    {
        /// <summary>
        /// Heads every coded line, and OnChat ignores chat that does not start with it; the plain
        /// notices use it too.
        /// </summary>
        public const string Prefix = "[PAYLOAD] ";
        /// <summary>
        /// Anyone may type this in chat, and it is matched after trimming and ignoring case. It
        /// reruns the exchange through Retry.
        /// </summary>
        public const string RetryCommand = "!payload";

        /// <summary>
        /// Below this count OnGameStart falls back to a plain game, and TooFewPlayers posts a
        /// notice instead.
        /// </summary>
        public const int MinPlayers = 7;

        /// <summary>
        /// Sent as the kind byte of each coded line. Clients with no role still send Nothing, so
        /// heardFrom counts them as running the mod.
        /// </summary>
        public enum Kind : byte
        {
            Nothing = 0,
            Admin = 1,          // "I am the Admin"; data = the Payload's real slot
            Scriptie = 2,       // "I am the Scriptie"
            PayloadReady = 3,   // the Payload shouts: both names arrived
            PayloadMissing = 4, // the Payload shouts: not both names arrived
        }

        // round 2 happens about 1.5 s in, round 3 about 2.8 s in
        public const float Round2 = 1.5f;
        /// <summary>
        /// These are offsets from t0 in Run, which itself first waits a random 0.2 to 0.5 s;
        /// TooFewPlayers also reuses Round2 as its delay.
        /// </summary>
        public const float Round3 = 2.8f;

        /// <summary>
        /// Set by Begin and cleared when a game fails Applies or EnoughPlayers; together with
        /// startedFor it gates everything through On.
        /// </summary>
        private static bool active;
        private static PlayManager startedFor;
        /// <summary>
        /// A later OnGameStart with the same key and no ended game is treated as the same game
        /// reloading.
        /// </summary>
        private static string gameKey;
        /// <summary>
        /// -1 means not heard yet; StartExchange resets this slot and the next three.
        /// </summary>
        private static int adminSlot = -1;
        private static int scriptieSlot = -1;
        private static int payloadSlot = -1;
        private static int ackSlot = -1;
        /// <summary>
        /// Only meaningful once ackSlot is set: true after PayloadReady, false after
        /// PayloadMissing.
        /// </summary>
        private static bool ackOk;
        /// <summary>
        /// Only Begin clears this, and StartExchange leaves it alone, so a retry within the same
        /// game announces the same Payload again.
        /// </summary>
        private static int chosenPayload = -1;
        /// <summary>
        /// Holds the slots that sent any decodable coded line in this exchange; ReadyText lists
        /// everyone else as lacking the mod.
        /// </summary>
        private static readonly HashSet<int> heardFrom = new HashSet<int>();
        /// <summary>
        /// Keeps ShowUi from adding the two name rows a second time.
        /// </summary>
        private static bool uiShown;
        /// <summary>
        /// Set by BeforeGameEnd; it blocks resuming on reload and enables OnTeamLogo.
        /// </summary>
        private static bool gameEnded;
        /// <summary>
        /// Starting at -100 lets the first Retry pass the 8 second cooldown.
        /// </summary>
        private static float lastStart = -100f;
        private static Coroutine routine;
        public static MatchType LastMatchType = MatchType.Custom;

        private static readonly Random rng = new Random();
        private static readonly Codec codec = new Codec(Prefix, "MINDNIGHT/Payload/v1", 4);

        /// <summary>
        /// Tolerates a missing session or options. Applies additionally requires Payload to be
        /// picked, either in the lobby or through SandboxBridge.
        /// </summary>
        private static bool MainframeCustom(PlayManager pm)
        {
            return pm != null && pm.GameSession?.Options != null
                && pm.GameSession.Options.GameMode == GameMode.Mainframe
                && LastMatchType == MatchType.Custom;
        }

        private static bool Applies(PlayManager pm)
        {
            return MainframeCustom(pm) && (Lobby.Current == Lobby.Mode.Payload || SandboxBridge.PayloadSelected);
        }

        private static bool EnoughPlayers(PlayManager pm)
        {
            if (pm.GuysList.Count >= MinPlayers) return true;
            return false;
        }

        /// <summary>
        /// True only after the Payload's client answered PayloadReady in the current game.
        /// </summary>
        public static bool Ready { get { return On(PlayManager.Instance) && ackSlot >= 0 && ackOk; } }
        public static int PayloadSlot { get { return payloadSlot; } }
        public static bool IsPayloadGame { get { return On(PlayManager.Instance); } }

        /// <summary>
        /// Binds the statics to one PlayManager. When a new PlayManager appears, this fails until
        /// OnGameStart or Retry adopts it.
        /// </summary>
        private static bool On(PlayManager pm)
        {
            return active && pm != null && pm == startedFor;
        }

        // Who is in the game: the map and every slot with its username, in slot order.
        internal static string KeyOf(PlayManager pm)
        {
            return pm.GameSession.Map + "|" + string.Join("|", pm.GuysList.OrderBy(g => g.Slot)
                .Select(g => g.Slot + ":" + g.Username).ToArray());
        }

        /// <summary>
        /// Has three outcomes: no Payload game (active cleared), too few players (active cleared
        /// and a notice queued), or a Payload game. A Payload game either resumes the running one
        /// or starts fresh.
        /// </summary>
        public static void OnGameStart()
        {
            PlayManager pm = PlayManager.Instance;
            if (!Applies(pm)) { active = false; return; }
            if (!EnoughPlayers(pm))
            {
                active = false;
                Plugin.Instance.StartCoroutine(TooFewPlayers(pm));
                return;
            }

            string key = KeyOf(pm);
            // This is cleared before the reload check, so ShowUi rebuilds the rows on the new
            // scene's panel.
            uiShown = false;
            if (active && key == gameKey && !gameEnded)
            {
                // The game scene reloads but these statics do not: stay and re-show the panel.
                startedFor = pm;
                ShowUi();
                return;
            }

            Begin(pm, key);
            StartExchange(pm);
            if (SandboxBridge.PayloadSelected) Plugin.Instance.StartCoroutine(SandboxBridge.PlayBots(pm));
            Plugin.Log.LogInfo("Payload: Payload game, starting the exchange.");
        }

        /// <summary>
        /// After Round2 seconds, the notice is posted only by the first player's client, and only
        /// if it is still in the same game, so the table sees it once.
        /// </summary>
        private static IEnumerator TooFewPlayers(PlayManager pm)
        {
            yield return new WaitForSeconds(Round2);
            if (PlayManager.Instance != pm || pm.localGuy == null || pm.localGuy.Slot != pm.GameSession.FirstPlayer) yield break;
            yield return ChatOut.Send(Prefix + "Payload needs at least " + MinPlayers + " players (no Scriptie below "
                + MinPlayers + "). This is a regular MAINFRAME game.");
        }

        private static void Begin(PlayManager pm, string key)
        {
            active = true; startedFor = pm; gameKey = key;
            chosenPayload = -1;
            gameEnded = false; uiShown = false;
        }

        /// <summary>
        /// Drops the previous exchange's replies and restarts Run. The old coroutine is stopped
        /// first so that two runs never post overlapping rounds.
        /// </summary>
        private static void StartExchange(PlayManager pm)
        {
            adminSlot = scriptieSlot = payloadSlot = ackSlot = -1; ackOk = false;
            heardFrom.Clear();
            lastStart = Time.time;
            if (routine != null) Plugin.Instance.StopCoroutine(routine);
            routine = Plugin.Instance.StartCoroutine(Run(pm));
        }

        /// <summary>
        /// Does nothing unless the game still qualifies, the Payload has not already confirmed, and
        /// at least 8 s have passed since the last start. For example, a !payload typed 5 s after a
        /// start is ignored.
        /// </summary>
        private static void Retry()
        {
            PlayManager pm = PlayManager.Instance;
            if (!Applies(pm) || !EnoughPlayers(pm) || (On(pm) && ackOk) || Time.time - lastStart < 8f) return;
            // If the statics belong to no game or to another PlayManager, a fresh game is started
            // with a new key and no chosen Payload.
            if (!On(pm)) Begin(pm, KeyOf(pm));
            Plugin.Log.LogInfo("Payload: retrying the distribution.");
            StartExchange(pm);
        }

        /// <summary>
        /// Sends exactly one line in each of the first two rounds whatever the role, so replies can
        /// be told apart from a missing mod. Only the first player speaks in round three.
        /// </summary>
        private static IEnumerator Run(PlayManager pm)
        {
            float t0 = Time.time;
            int me = pm.localGuy != null ? pm.localGuy.Slot : -1;
            yield return new WaitForSeconds(Rand(0.2f, 0.5f));
            if (!Alive(pm)) yield break;

            GuyRole role = pm.GameSession.LocalGuyRole;
            if (role == GuyRole.Admin)
            {
                // Pick the Payload from the players this Admin does not know as hackers,
                // never the Admin themselves.
                HashSet<int> hackers = new HashSet<int>(pm.GameSession.KnownHackers ?? new int[0]);
                List<int> agents = pm.GuysList.Select(g => g.Slot)
                    .Where(s => s != me && !hackers.Contains(s)).ToList();
                // The earlier choice is reused on retries. With no candidate, the value stays -1,
                // which Encode sends as 255.
                if (chosenPayload < 0 && agents.Count > 0) chosenPayload = agents[rng.Next(agents.Count)];
                yield return ChatOut.Send(Encode(Kind.Admin, chosenPayload));
            }
            else if (role == GuyRole.Scriptie) yield return ChatOut.Send(Encode(Kind.Scriptie, -1));
            else yield return ChatOut.Send(Encode(Kind.Nothing, -1));

            float round2 = t0 + Round2;
            // Polls every frame instead of one long wait, so the run stops as soon as Alive fails.
            while (Time.time < round2) { if (!Alive(pm)) yield break; yield return null; }

            // Only the client whose slot the Admin named reports whether both the Admin and
            // Scriptie lines reached it by now.
            if (me >= 0 && payloadSlot == me)
                yield return ChatOut.Send(Encode(adminSlot >= 0 && scriptieSlot >= 0 ? Kind.PayloadReady : Kind.PayloadMissing, -1));
            else yield return ChatOut.Send(Encode(Kind.Nothing, -1));

            float round3 = t0 + Round3;
            while (Time.time < round3) { if (!Alive(pm)) yield break; yield return null; }

            // the first player posts the verdict
            if (me >= 0 && me == pm.GameSession.FirstPlayer) yield return ChatOut.Send(ReadyText());
            routine = null;
        }

        // The first player's summary of the exchange.
        public static string ReadyText()
        {
            PlayManager pm = PlayManager.Instance;
            List<string> silent = pm == null ? new List<string>()
                : pm.GuysList.Where(g => !heardFrom.Contains(g.Slot)).OrderBy(g => g.Slot).Select(g => g.Username).ToList();
            if (ackSlot >= 0 && ackOk)
                return ChatOut.Fit(Prefix + "Payload mode is ready.",
                    silent.Count > 0 ? " Without the More Gamemodes mod: " : null,
                    silent, ".");
            if (silent.Count > 0)
                return ChatOut.Fit(Prefix + "The Payload role was not handed out. No More Gamemodes mod: ",
                    "", silent, ". Type " + RetryCommand + " to retry.");
            // Checked in exchange order, so the earliest missing reply is named. For example, if
            // the Admin was heard but no Scriptie was, the Scriptie's mod is reported.
            string why = adminSlot < 0 ? "no answer from the Admin's mod"
                : scriptieSlot < 0 ? "no answer from the Scriptie's mod"
                : ackSlot < 0 ? "no answer from the Payload's mod"
                : "the Payload did not get both names";
            return Prefix + "The Payload role was not handed out correctly (" + why + "). Type " + RetryCommand + " to try again.";
        }

        private static bool Alive(PlayManager pm) { return On(pm) && PlayManager.Instance == pm; }
        private static float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        // ---------- the exchange ---------------------------------------------------------------

        public static void OnChat(ReceiveChatPacket packet)
        {
            if (packet == null || packet.Message == null) return;
            // The retry command is checked before On, so it works even when no Payload game is
            // active.
            if (packet.Message.Trim().Equals(RetryCommand, StringComparison.OrdinalIgnoreCase)) { Retry(); return; }
            if (!On(PlayManager.Instance) || !packet.Message.StartsWith(Prefix)) return;
            Kind kind; int data;
            if (!Decode(packet.Message, out kind, out data)) return;
            // Any decodable line counts the sender as a mod user, including Nothing and unknown
            // kinds, which the switch skips.
            heardFrom.Add(packet.Slot);
            switch (kind)
            {
                // The Admin's data byte becomes payloadSlot on every client, or -1 if the Admin
                // had no candidate.
                case Kind.Admin: adminSlot = packet.Slot; payloadSlot = data; break;
                case Kind.Scriptie: scriptieSlot = packet.Slot; break;
                case Kind.PayloadReady: ackSlot = packet.Slot; ackOk = true; break;
                case Kind.PayloadMissing: ackSlot = packet.Slot; ackOk = false; break;
            }
            // Called after every message because the Admin and Scriptie lines may arrive in either
            // order.
            ShowUi();
        }

        // ---------- end of game ------------------------------------------------------------------

        public static void BeforeGameEnd()
        {
            PlayManager pm = PlayManager.Instance;
            if (!On(pm)) return;
            gameEnded = true;
            // close the intro panel if it is still open
            pnlIntro intro = pm.ui?.pnlIntroGood;
            if (intro != null && intro.transform.parent.gameObject.activeSelf)
                intro.transform.parent.gameObject.SetActive(false);
        }

        /// <summary>
        /// Removes only the noparse tags and keeps the rest of the colored name, for joining into
        /// the intro text.
        /// </summary>
        private static string PlainColoredName(Guy g)
        {
            return PlayerColors.GuyName(g).Replace("<noparse>", "").Replace("</noparse>", "");
        }

        // After the game, the Payload's agent logo shows the Payload icon.
        public static void OnTeamLogo(Guy g, GuyRole role, bool show)
        {
            if (!IsPayloadGame || !gameEnded || !show || role != GuyRole.Agent) return;
            if (g == null || g.Slot != payloadSlot || g.teamLogo == null) return;
            g.teamLogo.sprite = Icons.Payload();
        }

        public static void OnGameEnd() { }

        /// <summary>
        /// Only the coroutine and uiShown are reset. The key and active stay, so a later
        /// OnGameStart for the same unfinished game can resume.
        /// </summary>
        public static void OnExit()
        {
            if (routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(routine);
            routine = null; uiShown = false;
        }

        /// <summary>
        /// Returns null for out-of-range slots, including -1 for an unknown slot.
        /// </summary>
        private static Guy Guy(PlayManager pm, int slot)
        {
            return (slot < 0 || slot >= pm.GuyArray.Length) ? null : pm.GuyArray[slot];
        }

        private static string Name(PlayManager pm, int slot)
        {
            Guy g = Guy(pm, slot);
            return g != null ? PlayerColors.GuyName(g) : "?";
        }

        /// <summary>
        /// Runs once, and only on the Payload's client, after both the Admin and Scriptie slots are
        /// known and the info panel has rows.
        /// </summary>
        private static void ShowUi()
        {
            PlayManager pm = PlayManager.Instance;
            if (uiShown || pm == null || pm.localGuy == null || payloadSlot != pm.localGuy.Slot) return;
            if (adminSlot < 0 || scriptieSlot < 0) return;
            PlayerInfoPanel panel = pm.ui?.pnlPlayerInfo;
            if (panel == null || panel.Items == null || panel.Items.Count == 0) return;
            uiShown = true;

            // their own row says Payload, its tooltip carries the hint
            PlayerInfoItem row = panel.Items[0];
            row.imgIcon.sprite = Icons.Payload();
            row.txtRole.text = "Payload";
            TooltipTrigger tip = row.GetComponent<TooltipTrigger>();
            if (tip != null) tip.tooltipString = "You are the Payload: an agent who knows two names. One is the Admin, the other is the Scriptie.";

            // two rows for the two names, in seat order from the first player:
            // Admin or Scriptie, one per name
            PlayerInfoItem prefab = panel.PlayerInfoPanelPrefab;
            Sprite adminOrScriptie = Icons.AdminOrScriptie(prefab != null ? prefab.AdminSprite : null, prefab != null ? prefab.ScriptieSprite : null);
            int n = pm.GuysList.Count, first = pm.GameSession.FirstPlayer;
            // Sorts by seat distance from the first player, wrapping around, so the row order does
            // not show which name is the Admin. For example, with 8 players and first player 6,
            // slot 1 scores ((1-6)%8+8)%8 = 3 and slot 7 scores 1, so slot 7 is listed first.
            IOrderedEnumerable<Guy> pair = new[] { Guy(pm, adminSlot), Guy(pm, scriptieSlot) }
                .Where(g => g != null)
                .OrderBy(g => n > 0 ? ((g.Slot - first) % n + n) % n : g.Slot);
            foreach (Guy g in pair)
            {
                PlayerInfoItem item = panel.CreatePlayerInfoItem(GuyRole.Admin, PlayerColors.GuyName(g),
                    "Admin or Scriptie: one of these two players is the Admin, the other is the Scriptie.", false);
                if (adminOrScriptie != null) item.imgIcon.sprite = adminOrScriptie;
                item.txtRole.text = "Admin or Scriptie";
                panel.Items.Add(item);
            }
            // Moves the hackers-in-system text after the newly added rows in its parent's child
            // order.
            if (pm.ui.txtHackersInSystem != null) pm.ui.txtHackersInSystem.transform.SetAsLastSibling();
            ShowIntro(pm, pair.ToArray());
            Plugin.Log.LogInfo("Payload: you are the Payload.");
        }

        // The intro fills the stock template with the Payload role and its description.
        private static void ShowIntro(PlayManager pm, Guy[] names)
        {
            pnlIntro panel = pm.ui.pnlIntroGood;
            if (panel == null) return;

            string knows = "You are an agent who also knows two names: one is the Admin, the other is the Scriptie. You don't know which is which.\n\n"
                + "Admin or Scriptie: "
                + string.Join(", ", names.Select(PlainColoredName).ToArray()) + "\n\n"
                + "Help the agents secure 3 nodes, and keep the Admin's true identity hidden from the hackers.";

            if (!string.IsNullOrEmpty(panel.sContentTemplate) && panel.txtMain != null)
            {
                // "an $ROLE" becomes "a $ROLE", keeping the capital and any tags in between
                string described = Regex.Replace(panel.sContentTemplate, @"\b[Aa]n(\s+(?:<[^>]+>\s*)*)\$ROLE",
                    m => (m.Value[0] == 'A' ? "A" : "a") + m.Groups[1].Value + "$ROLE");
                panel.txtMain.text = described.Replace("$ROLE", "Payload").Replace("$DescriptionRole", knows);
                panel.SetHackerNumber(pm.GameSession.HackersAmount);
                // give the text box room for the longer description
                RectTransform box = panel.txtMain.transform.parent as RectTransform;
                if (box != null) box.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 666f);
            }
            if (pm.ui.pnlIntroBad != null) pm.ui.pnlIntroBad.gameObject.SetActive(false);
            panel.gameObject.SetActive(true);
            panel.transform.parent.gameObject.SetActive(true);
        }

        // data = the Payload's slot on Admin messages (255 when there is none);
        // the other kinds carry nothing.
        public static string Encode(Kind kind, int data)
        {
            return codec.Encode((byte)kind, (byte)(data < 0 || data > 254 ? 255 : data), (byte)rng.Next(256));
        }

        /// <summary>
        /// A kind byte outside the enum still decodes successfully; 255 turns back into -1.
        /// </summary>
        public static bool Decode(string message, out Kind kind, out int data)
        {
            kind = Kind.Nothing; data = -1;
            byte k, b, pad;
            if (!codec.Decode(message, out k, out b, out pad)) return false;
            kind = (Kind)k;
            data = b == 255 ? -1 : b;
            return true;
        }
    }
}
