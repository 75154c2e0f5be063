/*
 * Everything runs inside one coroutine, Run, which seats the players, deals the roles and then
 * plays talk, proposal, vote and mission phases for up to five nodes, with an optional nuke phase
 * before EndGame. Start sets the mode and player count, closes the live connection and launches
 * Run. While Run is waiting, OnSend turns the game's outgoing packets into echoes for the pending
 * queue or into local* flags, and Run reads those flags through the condition passed to Wait. Tick
 * drains the queue and handles F9. Bots decide from shared per-game static state: the hacker
 * seats, the special role seats, and per-slot suspicion and adminScore tables that every node
 * updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mindnight;
using Mindnight.Data;
using Mindnight.DataAssets;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.PlayStates;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;

namespace QualityOfLife
{
    /// <summary>
    /// Offline test games. Everything runs 100% client side: the real NetworkManager is closed,
    /// its JSON entry point is called directly with match packets, and the local player's own
    /// messages are queued and injected one frame later as if they had come from the server.
    /// Nothing is sent to the server.
    /// </summary>
    internal static class Sandbox
    {
        /// <summary>
        /// Lower bound used by Start's clamp unless AllowSmall is set, which lowers it to 1 for
        /// that one start.
        /// </summary>
        public const int MinPlayers = 5;
        /// <summary>
        /// BotNames holds nine names, so at this maximum the nine bots each get a distinct name.
        /// </summary>
        public const int MaxPlayers = 10;

        // Whether an offline test game is running.
        public static bool Active = false;

        /// <summary>
        /// Blind maps to BLIND_HACKER in the GameFoundPacket, and both MAINFRAME and PAYLOAD map to
        /// the MAINFRAME game mode.
        /// </summary>
        public const string ModeDefault = "DEFAULT";
        public const string ModeBlind = "BLIND HACKER";
        public const string ModeMainframe = "MAINFRAME";
        public const string ModePayload = "PAYLOAD";
        public const string ModeAlphas = "ALPHAS";
        /// <summary>
        /// Start raises any smaller count to this in PAYLOAD mode.
        /// </summary>
        public const int PayloadMinPlayers = 7;
        /// <summary>
        /// Start clamps ALPHAS games to this range, so a request for 10 players becomes 7 and a
        /// request for 3 becomes 5.
        /// </summary>
        public const int AlphasMinPlayers = 5;
        public const int AlphasMaxPlayers = 7;

        /// <summary>
        /// RANDOM makes ResolveRole draw the role; the other values are requests checked by
        /// RoleAllowed.
        /// </summary>
        public const string RoleRandom = "RANDOM";
        public const string RoleAgent = "AGENT";
        public const string RoleHacker = "HACKER";
        public const string RoleAdmin = "ADMIN";
        public const string RoleNuker = "NUKER";
        public const string RoleScriptie = "SCRIPTIE";
        public const string RolePayload = "PAYLOAD";

        /// <summary>
        /// The first proposer is always seat 0, while LocalSlot is drawn at random, so the local
        /// player may or may not open node 1.
        /// </summary>
        private const int FirstSlot = 0;
        /// <summary>
        /// The local player's seat, drawn anew by Run at the start of each game.
        /// </summary>
        private static int LocalSlot;
        /// <summary>
        /// Set by EndGame; once true, Alive is false, so every pending Wait returns and the
        /// coroutines stop.
        /// </summary>
        private static bool ended;
        /// <summary>
        /// Tick ignores F9 during the first 10 seconds after this time.
        /// </summary>
        private static float startedAt;
        /// <summary>
        /// Display names indexed by slot and filled by Run; Fill and the chat helpers read them.
        /// </summary>
        private static string[] names;
        /// <summary>
        /// Hacker slots in ascending order. This is null before the first game, which is why
        /// HackerSeats falls back to an empty array.
        /// </summary>
        private static int[] hackers;
        /// <summary>
        /// One-shot flag: Start reads it for the clamp and clears it right away.
        /// </summary>
        internal static bool AllowSmall;
        /// <summary>
        /// localSkip through localMission are written by OnSend and polled by Run. localVote is 0
        /// for not yet voted, 1 for accept and 2 for reject. localMission is 0 for no choice yet, 1
        /// for secure and 2 for hack.
        /// </summary>
        private static bool localSkip;
        private static bool localSubmitted;
        private static bool localPassed;
        private static int[] localTeam;
        private static int localVote;
        private static int localMission;
        /// <summary>
        /// When set, bots stay silent: BotSays, Banter, SayLater, OnLocalChat and the post-game
        /// chat all check it.
        /// </summary>
        internal static bool Quiet;
        /// <summary>
        /// One-shot override that ResolveRole consumes before it looks at LocalRole.
        /// </summary>
        internal static bool ForceLocalHacker;
        /// <summary>
        /// Makes the node loop stop early and the nuke phase run; Run clears it at the start of
        /// every game.
        /// </summary>
        internal static bool ForceNuke;
        /// <summary>
        /// True for the Hacker, Nuker and Scriptie roles, because all three sit on the hacker team.
        /// </summary>
        private static bool localHacker;

        /// <summary>
        /// Shuffled once per game; bots take names in seat order from the shuffled list.
        /// </summary>
        private static readonly string[] BotNames = { "Hannes", "Kogsworth", "NightOwl", "Vex", "Moira", "Basil", "Juniper", "Ozzie", "Tamsin" };
        /// <summary>
        /// OnSend fills this queue and Tick empties it.
        /// </summary>
        private static readonly Queue<IPacket> pending = new Queue<IPacket>();
        /// <summary>
        /// The current game's size, which Start sets after clamping.
        /// </summary>
        private static int players = 7;
        /// <summary>
        /// A seat value of -1 means the role is not in play; Run resets all of these each game.
        /// </summary>
        private static int adminSeat = -1;
        private static int scriptieSeat = -1;
        private static int nukerSeat = -1;
        /// <summary>
        /// A single generator is shared by every random decision in the sandbox.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// These two modes need the MoreGamemodes mod. Start falls back to a built-in mode when the
        /// mod is missing, and Run skips hiding the intro panel for them.
        /// </summary>
        public static bool IsModdedMode(string m)
        {
            return m == ModePayload || m == ModeAlphas;
        }

        // Roles a player can ask for, per mode. Scriptie only fits 7+ players because the real mode only starts at 7.
        public static string[] RolesFor(string mode)
        {
            // RANDOM always comes first. Modes that are not listed get only the three basic
            // choices.
            if (mode == ModeMainframe) return new[] { RoleRandom, RoleAgent, RoleAdmin, RoleHacker, RoleNuker, RoleScriptie };
            if (mode == ModePayload) return new[] { RoleRandom, RolePayload, RoleAgent, RoleAdmin, RoleHacker, RoleNuker, RoleScriptie };
            return new[] { RoleRandom, RoleAgent, RoleHacker };
        }

        /// <summary>
        /// Examples: ("MAINFRAME", "SCRIPTIE", 6) is false because of the player count, and
        /// ("DEFAULT", "ADMIN", 7) is false because DEFAULT's list has no Admin.
        /// </summary>
        public static bool RoleAllowed(string mode, string role, int n)
        {
            return RolesFor(mode).Contains(role) && (role != RoleScriptie || n >= 7);
        }

        /// <summary>
        /// The role the player asked for. The role actually dealt is stored in localRole.
        /// </summary>
        public static string LocalRole = RoleRandom;

        // The mode the offline game is played in.
        public static string Mode = ModeDefault;

        /// <summary>
        /// A game can start only when no sandbox or real game is running and a NetworkManager
        /// exists that is not in the KILLED state.
        /// </summary>
        public static bool CanStart
        {
            get { return !Active && !Game.Active && NetworkManager.Instance != null && NetworkManager.Instance.CurrentState != NetworkState.KILLED; }
        }

        public static void Start(int playerCount, string mode = ModeDefault)
        {
            // Without MoreGamemodes, PAYLOAD falls back to MAINFRAME and ALPHAS to DEFAULT. This
            // happens before the CanStart check.
            Mode = IsModdedMode(mode) && !SandboxBridge.MoreGamemodesAvailable
                ? (mode == ModePayload ? ModeMainframe : ModeDefault)
                : mode;
            // These modes only make sense once a full mainframe team exists, so the game starts at their real minimum.
            if (Mode == ModePayload) playerCount = Mathf.Max(playerCount, PayloadMinPlayers);
            // The ALPHAS clamp runs before the general clamp below, and PAYLOAD's minimum of 7
            // also survives it because 7 is above 5.
            if (Mode == ModeAlphas) playerCount = Mathf.Clamp(playerCount, AlphasMinPlayers, AlphasMaxPlayers);
            if (!CanStart)
            {
                Toast.Show("The offline test game can only be started from the main menu.", 5f);
                return;
            }
            // Examples: a request for 12 becomes 10, and a request for 3 becomes 5, or stays 3
            // when AllowSmall is set.
            players = Mathf.Clamp(playerCount, AllowSmall ? 1 : MinPlayers, MaxPlayers);
            AllowSmall = false;
            Active = true;
            ended = false;
            startedAt = Time.time;
            // Drops any packets left over from an earlier game before the new one starts filling
            // the queue.
            pending.Clear();
            SettingsPanel.Close();
            Plugin.Log.LogInfo("Sandbox: starting an offline " + Mode + " test game with " + players + " players (nothing is sent to the server).");
            // The live connection is closed before Run injects anything, so only the sandbox feeds
            // packets in.
            NetworkManager.Instance.Close();
            // Run is hosted on the plugin's MonoBehaviour, so it keeps running across scene loads
            // as long as the plugin lives.
            Plugin.Instance.StartCoroutine(Run());
        }

        public static void Disconnect()
        {
            // Calling this again after the game has ended does nothing.
            if (!Active) return;
            Active = false;
            // Quiet is reset here so that the next sandbox game has bot chat again.
            Quiet = false;
            pending.Clear();
            if (NetworkManager.Instance != null) NetworkManager.Instance.Close();
            Plugin.Log.LogInfo("Sandbox: ended, the game will reconnect normally.");
        }

        // The game can end by itself (voted off, timed out or abandoned) while the sandbox is still
        // "active" because the injected GameEndPacket never reaches the real game logic. Without
        // this the guard keeps every other mod suppressed and the main menu hidden.
        public static void OnGameExit()
        {
            Disconnect();
        }

        public static void Tick()
        {
            if (!Active || NetworkManager.Instance == null) return;
            // Injected offline: never let the keep-alive timer close us.
            NetworkManager.Instance.lastKeepAlive = Time.time;
            // Empties the whole queue in one call, so every echo captured since the last Tick is
            // delivered together.
            while (pending.Count > 0)
            {
                Inject(pending.Dequeue());
            }
            // F9 ends the game as a Hacker win. It needs a running game scene, at least 10 seconds
            // of play, no text input in progress, and a game that has not already ended.
            if (Game.Active && !ended && Time.time - startedAt > 10f && Input.GetKeyDown(KeyCode.F9) && !InputGuard.Typing)
            {
                EndGame(true);
            }
        }

        // ---- local player: captured from the game's own outgoing messages ----

        public static void OnSend(IPacket msg)
        {
            // Each outgoing packet matches at most one branch. Chat and animation packets are
            // echoed back under LocalSlot so they show up as if relayed; the other types only set
            // the flags Run is waiting on.
            var chat = msg as SendChatPacket;
            if (chat != null)
            {
                // Besides the echo, the message may draw a bot reply or "gg" answers through
                // OnLocalChat.
                pending.Enqueue(new ReceiveChatPacket { Slot = LocalSlot, Message = chat.Message });
                OnLocalChat(chat.Message);
                return;
            }
            var animation = msg as RequestAnimationPacket;
            if (animation != null)
            {
                pending.Enqueue(new PlayAnimationPacket { Player = LocalSlot, AnimationName = animation.AnimationName });
                return;
            }
            if (msg is TalkPhaseSkipPacket)
            {
                // A skip cuts short every talk-phase Wait still running in Run.
                localSkip = true;
                return;
            }
            var select = msg as UpdateSelectPacket;
            // Only a submitted selection counts, so live selection updates are ignored. A null
            // slot list becomes an empty array, which fails Run's size check and leads to a
            // bot-built team.
            if (select != null && select.Submit)
            {
                localPassed = select.Pass;
                localTeam = select.Slots ?? new int[0];
                localSubmitted = true;
                return;
            }
            var vote = msg as VotePacket;
            if (vote != null)
            {
                // Any action other than ACCEPT counts as a reject (2). Run resets localVote to 0
                // before each vote, so 0 keeps meaning that no vote was cast yet.
                localVote = vote.Action == VoteAction.ACCEPT ? 1 : 2;
                return;
            }
            var mission = msg as MissionActionPacket;
            if (mission != null)
            {
                // Any action other than HACK counts as secure (1).
                localMission = mission.MissionAction == MissionAction.HACK ? 2 : 1;
                return;
            }
            var nuke = msg as NukeUpdateSelectPacket;
            // Only the first selected slot is used as the target. A submit with no slots is
            // ignored, so Run keeps waiting until its 30 seconds are up.
            if (nuke != null && nuke.Submit && nuke.Slots != null && nuke.Slots.Length != 0)
            {
                localNukeTarget = nuke.Slots[0];
            }
        }

        /// <summary>
        /// Serialises the packet with JsonUtility and hands the text to NetworkManager.OnMessage.
        /// If no manager exists, the packet is dropped.
        /// </summary>
        private static void Inject(IPacket packet)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.OnMessage(JsonUtility.ToJson(packet));
        }

        private static void Chat(int slot, string text)
        {
            // Rejects slots outside the game and the local seat, so bots can never speak as the
            // local player; the local player's own chat is echoed through OnSend instead.
            if (slot >= 0 && slot < players && slot != LocalSlot)
            {
                Inject(new ReceiveChatPacket { Slot = slot, Message = text });
            }
        }

        /// <summary>
        /// Uses the Steam persona name. Any exception or an empty name falls back to "You".
        /// </summary>
        private static string LocalName()
        {
            try
            {
                string name = SteamFriends.GetPersonaName();
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }
            return "You";
        }

        /// <summary>
        /// Team size for each of the five nodes. Counts below 5 get five nodes of 2, or five nodes
        /// of 1 at 2 players or fewer. Counts of 8 to 10 get 3, 4, 4, 5, 5.
        /// </summary>
        private static int[] MissionSizes(int n)
        {
            switch (n)
            {
                case 5: return new[] { 2, 3, 2, 3, 3 };
                case 6: return new[] { 2, 3, 4, 3, 4 };
                case 7: return new[] { 2, 3, 3, 4, 4 };
                default:
                    if (n < 5) return Enumerable.Repeat(n <= 2 ? 1 : 2, 5).ToArray();
                    return new[] { 3, 4, 4, 5, 5 };
            }
        }

        /// <summary>
        /// Examples: 1–2 players have 0 hackers, 3–4 have 1, 5–6 have 2, 7–9 have 3 and 10 have 4.
        /// </summary>
        private static int HackerCount(int n)
        {
            if (n < 3) return 0;
            if (n < 5) return 1;
            if (n <= 6) return 2;
            if (n <= 9) return 3;
            return 4;
        }

        private static bool Alive
        {
            // Once the sandbox stops, the game scene goes away or EndGame runs, this is false and
            // all of Run's waits end.
            get { return Active && Game.Active && !ended; }
        }

        /// <summary>
        /// The WaitUntil finishes at the timeout, as soon as done() is true, or as soon as Alive
        /// turns false. Callers therefore have to check Alive again after yielding. Example:
        /// Wait(20f, () =&gt; localMission != 0) returns the moment the local mission choice
        /// arrives.
        /// </summary>
        private static WaitUntil Wait(float seconds, Func<bool> done = null)
        {
            float end = Time.time + seconds;
            return new WaitUntil(() => !Alive || Time.time >= end || (done != null && done()));
        }

        internal static int LocalSeat { get { return LocalSlot; } }

        internal static int FirstSeat { get { return FirstSlot; } }
        /// <summary>
        /// Returns an empty array before the first game has dealt any hackers.
        /// </summary>
        internal static int[] HackerSeats { get { return hackers ?? new int[0]; } }
        internal static int AdminSeat { get { return adminSeat; } }
        internal static int ScriptieSeat { get { return scriptieSeat; } }
        internal static int PayloadSeat { get { return payloadSeat; } }
        /// <summary>
        /// Recomputed on every read; empty while no sandbox game is active.
        /// </summary>
        internal static int[] BotSeats { get { return Active ? BotSlots().ToArray() : new int[0]; } }

        internal static void BotChat(int slot, string text) { Chat(slot, text); }

        /// <summary>
        /// Every seat except the local one, in ascending order.
        /// </summary>
        private static IEnumerable<int> BotSlots() { return Enumerable.Range(0, players).Where(s => s != LocalSlot); }

        /// <summary>
        /// Uniform float in [a, b).
        /// </summary>
        private static float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
        /// <summary>
        /// True with probability p.
        /// </summary>
        private static bool Chance(double p) { return rng.NextDouble() < p; }

        // A random bot, optionally excluding some slots. Falls back to the local player if the
        // lobby somehow has no bots left.
        private static int Bot(params int[] exclude)
        {
            // If the exclusions remove every bot, this returns the lowest bot seat anyway,
            // ignoring the exclusions. It returns LocalSlot only when there are no bots at all, as
            // in a one-player game.
            var free = BotSlots().Where(s => !exclude.Contains(s)).ToList();
            if (free.Count == 0) return BotSlots().Any() ? BotSlots().First() : LocalSlot;
            return free[rng.Next(free.Count)];
        }

        // One random bot chats about someone else.
        private static void BotSays(string[] lines, int exclude = -1)
        {
            if (Quiet) return;
            // The speaker is never the excluded seat, and the subject is never the speaker; the
            // subject can be the local player.
            int speaker = Bot(exclude);
            int about = Bot(speaker);
            string line = lines[rng.Next(lines.Length)];
            Chat(speaker, line.Replace("{p}", names[about]));
            // Only this exact TalkLines entry triggers the follow-up, and only when its target is
            // a bot that can answer through Chat.
            if (line == "{p} you're quiet" && about != LocalSlot)
            {
                Plugin.Instance.StartCoroutine(SayLater(about, Rand(1.5f, 2.5f), QuietMeme));
            }
        }

        /// <summary>
        /// Says the lines one second apart after the first delay. It stops as soon as the game ends
        /// or Quiet is turned on in the middle of the sequence.
        /// </summary>
        private static IEnumerator SayLater(int slot, float delay, params string[] lines)
        {
            yield return Wait(delay);
            foreach (string line in lines)
            {
                if (!Alive || Quiet) yield break;
                Chat(slot, line);
                yield return Wait(1f);
            }
        }

        private static string Pick(string[] lines)
        {
            return lines[rng.Next(lines.Length)];
        }

        /// <summary>
        /// {p} becomes a random bot other than who, and {me} becomes the local name. {mate} and
        /// {enemy} are replaced only when their seat is 0 or more, and otherwise stay as literal
        /// text.
        /// </summary>
        private static string Fill(string text, int who, int mate = -1, int enemy = -1)
        {
            if (text.Contains("{p}")) text = text.Replace("{p}", names[Bot(who)]);
            text = text.Replace("{me}", names[LocalSlot]);
            if (mate >= 0) text = text.Replace("{mate}", names[mate]);
            if (enemy >= 0) text = text.Replace("{enemy}", names[enemy]);
            return text;
        }

        /// <summary>
        /// The line is picked and filled now; SayLater only delays when it is spoken. When who is
        /// not given, a random bot speaks.
        /// </summary>
        private static void Banter(string[] lines, float delay, int who = -1)
        {
            if (Quiet) return;
            if (who < 0) who = Bot();
            Plugin.Instance.StartCoroutine(SayLater(who, delay, Fill(Pick(lines), who)));
        }

        private static void OnLocalChat(string message)
        {
            // Messages typed while Quiet, outside a game or empty never draw a reply.
            if (Quiet || !Active || !Game.Active || string.IsNullOrEmpty(message)) return;
            string lower = message.ToLowerInvariant();
            if (ended)
            {
                // After the game, a message containing "gg" draws "gg" or "gg wp" from 1 or 2
                // random bots (rng.Next(1, 3)).
                if (lower.Contains("gg"))
                {
                    foreach (int bot in BotSlots().OrderBy(_ => rng.Next()).Take(rng.Next(1, 3)))
                    {
                        Plugin.Instance.StartCoroutine(SayAfterGame(bot, Rand(0.8f, 2.5f), Chance(0.5) ? "gg" : "gg wp"));
                    }
                }
                return;
            }
            // At most one reply per 8 seconds, and even then only with a 35% chance. lastReplyAt
            // moves only when a reply is actually scheduled.
            if (Time.time - lastReplyAt < 8f || !Chance(0.35)) return;
            lastReplyAt = Time.time;
            // A message containing a question mark draws from QuestionReplies instead of
            // ReplyLines.
            Banter(lower.Contains("?") ? QuestionReplies : ReplyLines, Rand(1.2f, 2.5f));
        }

        /// <summary>
        /// Uses WaitForSeconds rather than Wait because Alive is already false once the game has
        /// ended. Checking Active and Game.Active instead still drops the line if the player has
        /// left.
        /// </summary>
        private static IEnumerator SayAfterGame(int slot, float delay, string line)
        {
            yield return new WaitForSeconds(delay);
            if (Active && Game.Active && !Quiet) Chat(slot, line);
        }

        // From the second node on, one bot may recite the deduction meme, once per game.
        private static void MaybeDeduceMeme(int node)
        {
            // Example: nodes 2 and 3 give a 30% chance and nodes 4 and 5 a 60% chance. deduceSaid
            // limits the meme to one per game until Run resets it.
            if (Quiet || deduceSaid || node < 2 || !Chance(node >= 4 ? 0.6 : 0.3)) return;
            deduceSaid = true;
            Plugin.Instance.StartCoroutine(SayLater(Bot(), Rand(1f, 4f), DeduceMeme));
        }

        /// <summary>
        /// BotSays matches the quiet line by its exact text, so changing that entry also switches
        /// off the reply it triggers.
        /// </summary>
        private static readonly string[] TalkLines =
        {
            "hi all, gl hf",
            "who wants node 1?",
            "I'm agent, trust me",
            "propose me pls",
            "{p} you're quiet",
            "I can go on this one",
            "not {p} please",
            "let's keep the same team",
            "{p} is clean for me",
            "hammer is coming, think about it",
            "sus",
            "I don't like this",
            "trust",
            "where is {p}'s vote from?"
        };
        private static readonly string[] SecuredLines = { "clean node, nice", "ez", "told you", "good team" };
        private static readonly string[] HackedLines = { "it wasn't me!!", "{p}?", "who hacked", "I knew it", "wow" };
        /// <summary>
        /// SayLater posts these lines one after another, one second apart.
        /// </summary>
        private static readonly string[] DeduceMeme = { "passed on props", "and votign patterns", "I have deduced that Pemberfold", "is agent", "my level is 30 rank 23" };
        private static readonly string[] HammerLines = { "HAMMER. think before you click", "if this fails we all go home", "no pressure but it's hammer", "{p} don't you dare", "accept or I uninstall", "I can't watch" };
        private static readonly string[] RejectedLines = { "who rejected that??", "democracy is broken", "ok who's the comedian", "{p} explain your vote", "we'll be here all night", "reject reject reject, classic" };
        /// <summary>
        /// These use {me} and are said by a bot that was not on the node.
        /// </summary>
        private static readonly string[] LocalHackedLines = { "{me} explain", "it was {me}, calling it now", "{me} on a hacked node, what a surprise", "{me} I trusted you", "{me} why are you sweating", "never trusting {me} again" };
        private static readonly string[] LocalSecuredLines = { "{me} clean", "{me} confirmed agent (for now)", "ok {me} is cool" };
        private static readonly string[] ReplyLines =
        {
            "that's exactly what a hacker would say",
            "source?",
            "sus",
            "true",
            "lol",
            "{me} hacker confirmed",
            "least suspicious {me} message",
            "ok",
            "noted",
            "who asked",
            "agreed",
            "{me} is cooking"
        };
        private static readonly string[] QuestionReplies = { "idk", "yes", "no", "maybe", "ask {p}", "why are you asking me", "trust me" };
        private static readonly string[] NukeLines = { "it's me, I'm the Admin, nuke me", "nuke {p}, Admin for sure", "please not me I have a family", "eeny meeny miny moe", "{p} is sweating", "the suspense is killing me" };
        /// <summary>
        /// The four end-of-game pools use {mate} and {enemy}. PostGameBanter skips a line when no
        /// seat exists for its placeholder.
        /// </summary>
        private static readonly string[] AgentWinLines = { "gg wp", "gg ez", "{enemy} you were SO obvious", "{mate} MVP", "agents diff", "clean game", "never doubted us" };
        private static readonly string[] AgentLoseLines = { "{mate} noob", "gg go next", "{mate} why did you accept that", "I SAID {enemy} was sus. nobody listens", "uninstalling", "this is why I play solo", "worst agents I've ever seen", "next time listen to me", "how did nobody see {enemy}", "my teammates are bots. oh wait", "{mate} you're on my list now" };
        private static readonly string[] HackerWinLines = { "gg ez", "hackers diff", "{enemy} trusted me lol", "sorry {enemy} :)", "{mate} MVP", "too easy", "thanks for the trust {enemy}" };
        private static readonly string[] HackerLoseLines = { "{mate} you had ONE job", "{mate} noob", "{mate} too obvious bro", "we were so close", "gg go next", "I hacked, who didn't hack??", "my teammates are bots. oh wait", "next time I hack alone" };
        /// <summary>
        /// Starts far in the past so that the first reply is not blocked by the 8-second limit.
        /// </summary>
        private static float lastReplyAt = -100f;
        /// <summary>
        /// Each member of a failed node gets +1 and each member of a secured node gets -0.4.
        /// Proposers prefer players with low scores, and an Agent bot mostly rejects a team with
        /// any member at 1 or more.
        /// </summary>
        private static readonly Dictionary<int, float> suspicion = new Dictionary<int, float>();

        // Per-player "guess who the Admin is" score the bot Nuker uses to pick whom to nuke.
        private static readonly Dictionary<int, float> adminScore = new Dictionary<int, float>();
        /// <summary>
        /// The last node played, which is reported in the nuke packets.
        /// </summary>
        private static int lastNode = 1;

        // Our own role.
        private static string localRole = RoleAgent;
        private static int payloadSeat = -1;
        /// <summary>
        /// Stays -1 until OnSend records a submitted nuke pick.
        /// </summary>
        private static int localNukeTarget = -1;

        // Betas that hacked a node and turned Alpha.
        private static readonly HashSet<int> turnedAlpha = new HashSet<int>();
        /// <summary>
        /// Handed to PostGameBanter; -1 means no nuke phase took place.
        /// </summary>
        private static int lastNuked = -1;

        private static void AddAdminScore(int slot, float v)
        {
            // Adds v to the slot's running total, treating a missing entry as 0.
            float cur; adminScore[slot] = (adminScore.TryGetValue(slot, out cur) ? cur : 0f) + v;
        }

        private static float Sus(int slot)
        {
            float v; return suspicion.TryGetValue(slot, out v) ? v : 0f;
        }

        private static bool IsHacker(int slot) { return hackers.Contains(slot); }

        // Hackers a player is told about at the start: a normal Hacker is told about every Hacker
        // but the Scriptie, while Blind Hacker and a Scriptie are not shown any other Hacker at all.
        // The Admin is told about every Hacker.
        private static HashSet<int> KnownHackers(int slot)
        {
            var known = new HashSet<int>();
            // Example with hackers {1, 3, 5} and Scriptie 5: the Admin knows {1, 3, 5}, Hacker 1
            // knows {1, 3}, Scriptie 5 knows only {5}, and an Agent knows nothing.
            if (slot == adminSeat) { foreach (int h in hackers) known.Add(h); return known; }
            if (!IsHacker(slot)) return known;
            known.Add(slot);
            if (Mode == ModeBlind || slot == scriptieSeat) return known;
            foreach (int h in hackers) if (h != scriptieSeat) known.Add(h);
            return known;
        }

        // Proposers always put themselves on the team and prefer members they find least suspicious.
        // The Admin leaves out every Hacker, a Hacker leaves out the Hackers it knows.
        private static int[] BotTeam(int proposer, int size, int hacksNeeded = 1)
        {
            var team = new List<int> { proposer };
            // This list holds every seat but the proposer's, the local seat included, so bots can
            // draft the local player.
            var bots = Enumerable.Range(0, players).Where(s => s != proposer).ToList();
            if (proposer == adminSeat)
            {
                // The Admin knows exactly who the hackers are.
                team.AddRange(bots.Where(s => !IsHacker(s)).OrderBy(s => Sus(s) + Rand(0f, 0.6f)).Take(size - 1));
            }
            else if (IsHacker(proposer))
            {
                var known = KnownHackers(proposer);
                // A node that needs two hacks gets a second known hacker on the team.
                if (hacksNeeded >= 2)
                {
                    // Any other hacker the proposer knows about can serve as the second hacker. A
                    // Scriptie knows only itself, so it never brings one.
                    var backup = known.Where(h => h != proposer).ToList();
                    if (backup.Count > 0) team.Add(backup[rng.Next(backup.Count)]);
                }
                // Example: a size-3 node proposed by a Hacker with hacksNeeded 1 adds the two
                // least suspicious players that this Hacker does not know to be hackers.
                team.AddRange(bots.Where(s => !team.Contains(s) && !known.Contains(s)).OrderBy(s => Sus(s) + Rand(0f, 0.8f)).Take(size - team.Count));
            }
            else
            {
                team.AddRange(bots.OrderBy(s => Sus(s) + Rand(0f, 0.5f)).Take(size - 1));
            }
            // If the filters above left too few candidates, the team is topped up from the
            // remaining seats by lowest suspicion, hackers included.
            if (team.Count < size)
            {
                team.AddRange(bots.Where(s => !team.Contains(s)).OrderBy(s => Sus(s)).Take(size - team.Count));
            }
            return team.Take(size).ToArray();
        }

        private static bool BotVote(int bot, int[] team, bool hammer)
        {
            // A hammer vote is always an accept. Otherwise, the Admin accepts only teams without
            // hackers, and only 60% of the time when not on the team. A Hacker accepts at 90% with
            // a known partner on the team, otherwise at 85% when on it and 15% when off it. An
            // Agent accepts at 10% when a member's suspicion is at least 1, otherwise at 90% on
            // the team and 20% off it.
            if (hammer) return true;
            bool onTeam = team.Contains(bot);
            if (bot == adminSeat) return !team.Any(IsHacker) && (onTeam || Chance(0.6));
            if (IsHacker(bot))
            {
                var known = KnownHackers(bot);
                if (team.Any(s => s != bot && known.Contains(s))) return Chance(0.9);
                if (!onTeam) return Chance(0.15);
                return Chance(0.85);
            }
            if (team.Max(s => Sus(s)) >= 1f) return Chance(0.1);
            if (!onTeam) return Chance(0.2);
            return Chance(0.9);
        }

        private static string LocalSkin()
        {
            try
            {
                // Any exception or a missing skin name falls back to skin_default.
                ItemData s = AccountControl.Instance != null ? AccountControl.Instance.GetCurrentSkin() : null;
                if (s != null && !string.IsNullOrEmpty(s.InternalName)) return s.InternalName;
            }
            catch { }
            return "skin_default";
        }

        // Skins the local player actually owns; the bots only wear those.
        private static List<string> OwnedSkins()
        {
            var owned = new List<string>();
            try
            {
                AccountControl acc = AccountControl.Instance;
                // A skin counts as owned when its item id is among the claimed items, and
                // skin_default always counts. An exception keeps what was collected before it, and
                // an empty result becomes just skin_default.
                int[] items = acc.Stats.ClaimedItems ?? new int[0];
                foreach (ItemData skin in acc.SkinDataList.Items)
                {
                    if (skin == null || string.IsNullOrEmpty(skin.InternalName)) continue;
                    if (items.Contains(skin.DatabaseAttributes.ItemId) || skin.InternalName == "skin_default") owned.Add(skin.InternalName);
                }
            }
            catch { }
            if (owned.Count == 0) owned.Add("skin_default");
            return owned;
        }

        private static IEnumerator Run()
        {
            int n = players;
            names = new string[n];
            // Example: with n = 7 and LocalSlot 3, seats 0–2 and 4–6 take the first six shuffled
            // bot names.
            LocalSlot = rng.Next(n);
            string[] botNames = BotNames.OrderBy(_ => rng.Next()).ToArray();
            int nextName = 0;
            for (int i = 0; i < n; i++)
            {
                names[i] = i == LocalSlot ? LocalName() : "BOT " + botNames[nextName++ % botNames.Length];
            }
            int hackerCount = HackerCount(n);
            localRole = ResolveRole(n, hackerCount);
            localHacker = localRole == RoleHacker || localRole == RoleNuker || localRole == RoleScriptie;
            // Example: at 7 players with 3 hackers and a local Nuker, the local seat plus two
            // random bots are hackers. If hackerCount is 0, Take(-1) returns nothing and the local
            // player is the only hacker.
            IEnumerable<int> chosen = localHacker
                ? new[] { LocalSlot }.Concat(BotSlots().OrderBy(_ => rng.Next()).Take(hackerCount - 1))
                : BotSlots().OrderBy(_ => rng.Next()).Take(hackerCount);
            // Kept sorted for the Hackers fields of the packets and for HackerSeats.
            hackers = chosen.OrderBy(s => s).ToArray();
            turnedAlpha.Clear();
            // Special seats from the previous game must not carry over.
            payloadSeat = nukerSeat = scriptieSeat = adminSeat = -1;
            localNukeTarget = -1;
            if (Mode == ModeMainframe || Mode == ModePayload)
            {
                var agentBots = BotSlots().Where(s => !hackers.Contains(s)).OrderBy(_ => rng.Next()).ToList();
                var hackerBots = hackers.Where(s => s != LocalSlot).OrderBy(_ => rng.Next()).ToList();
                // The Admin is the local player if dealt that role, otherwise the first shuffled
                // agent bot. The Nuker works the same way with the hacker bots. The Scriptie comes
                // from the hacker bots left over, and only at 7 players or more.
                adminSeat = localRole == RoleAdmin ? LocalSlot : (agentBots.Count > 0 ? agentBots[0] : -1);
                nukerSeat = localRole == RoleNuker ? LocalSlot : (hackerBots.Count > 0 ? hackerBots[0] : -1);
                var otherHackers = hackerBots.Where(s => s != nukerSeat).ToList();
                if (n >= 7)
                {
                    scriptieSeat = localRole == RoleScriptie ? LocalSlot : (otherHackers.Count > 0 ? otherHackers[0] : -1);
                }
                // The Payload seat exists only when the local player is not the Admin, and is
                // drawn from the agents other than the Admin and the local player.
                if (Mode == ModePayload && adminSeat != LocalSlot)
                {
                    if (localRole == RolePayload)
                    {
                        payloadSeat = LocalSlot;
                    }
                    else
                    {
                        var candidates = Enumerable.Range(0, n).Where(s => !hackers.Contains(s) && s != adminSeat && s != LocalSlot).ToList();
                        if (candidates.Count > 0) payloadSeat = candidates[rng.Next(candidates.Count)];
                    }
                }
                Plugin.Log.LogInfo(string.Format("Sandbox MAINFRAME roles: Admin slot {0}, Nuker slot {1}, Scriptie slot {2}, Payload slot {3}.", adminSeat, nukerSeat, scriptieSeat, payloadSeat));
            }
            Plugin.Log.LogInfo("Sandbox: you are slot " + LocalSlot + ", role " + localRole + ".");
            int[] sizes = MissionSizes(n);
            // The fourth node needs two hacks at 7 players or more. Example: at n = 7, a 4-player
            // node 4 with a single hack still counts as secured.
            int[] minHacks = { 1, 1, 1, n >= 7 ? 2 : 1, 1 };
            int first = FirstSlot;
            suspicion.Clear();
            adminScore.Clear();
            // These per-game values are reset before any packet goes out.
            ForceNuke = false;
            deduceSaid = false;
            lastNuked = -1;
            List<string> skins = OwnedSkins();
            // The local Payload role has no branch of its own and is announced as AGENT. Hackers
            // holds only the seats the local player is told about.
            Inject(new GameFoundPacket
            {
                PlayerNumber = n,
                Hacker = localHacker,
                GuyRole = localRole == RoleAdmin ? GuyRole.SYSTEMADMINISTRATOR
                    : localRole == RoleNuker ? GuyRole.NUKER
                    : localRole == RoleScriptie ? GuyRole.SCRIPTIE
                    : localHacker ? GuyRole.HACKER
                    : GuyRole.AGENT,
                HackersAmount = hackerCount,
                MissionInfo = sizes,
                MissionMinhacks = minHacks,
                Hackers = KnownHackers(LocalSlot).OrderBy(s => s).ToArray(),
                FirstPlayer = first,
                MatchType = MatchType.CUSTOM,
                Map = Map.RANDOM,
                Options = new GameOptions
                {
                    MaxPlayers = n,
                    HammerEnabled = true,
                    SkipTalkingPhaseEnabled = true,
                    GameMode = Mode == ModeBlind ? GameMode.BLIND_HACKER
                        : (Mode == ModeMainframe || Mode == ModePayload) ? GameMode.MAINFRAME
                        : GameMode.DEFAULT
                },
                VoiceChat = false
            });
            // Above 8 players, extra colours are used when ExtraColors.Ensure succeeds. Otherwise
            // colours wrap at 8, so seats 0 and 8 share one.
            bool extraColors = n > 8 && ExtraColors.Ensure();
            for (int v = 0; v < n; v++)
            {
                int color = extraColors ? v % ExtraColors.Count : v % 8;
                // Odd seats get the female model.
                bool female = v % 2 == 1;
                string skin = v == LocalSlot ? LocalSkin() : skins[rng.Next(skins.Count)];
                // When the skin has no variant for that model and colour, the local player keeps
                // the skin and first tries the male model, then the base colour. A bot switches to
                // another owned skin that fits, or else to skin_default, male, in a base colour.
                if (!ExtraColors.Supports(skin, female, color))
                {
                    if (v == LocalSlot)
                    {
                        if (ExtraColors.Supports(skin, false, color)) female = false;
                        else color = v % 8;
                    }
                    else
                    {
                        var fitting = skins.Where(s => ExtraColors.Supports(s, female, color)).ToList();
                        if (fitting.Count > 0)
                        {
                            skin = fitting[rng.Next(fitting.Count)];
                        }
                        else
                        {
                            skin = "skin_default";
                            female = false;
                            color = v % 8;
                        }
                    }
                }
                Inject(new SpawnPlayerPacket { Slot = v, Color = color, Username = names[v], Female = female, IsLocal = v == LocalSlot, Skin = skin });
            }
            // After the spawns, waits three seconds, then loads PLAY through the loading scene
            // unless PLAY or LOADING is already loaded.
            yield return new WaitForSeconds(3f);
            Scene scene = SceneManager.GetSceneByName(Scenes.PLAY);
            if (!scene.isLoaded)
            {
                scene = SceneManager.GetSceneByName(Scenes.LOADING);
                if (!scene.isLoaded) SceneLoader.LoadViaLoadingScene(Scenes.PLAY);
            }
            // Gives up after 60 seconds, or as soon as the sandbox is stopped, and disconnects if
            // the game scene never comes up.
            float waitStart = Time.time;
            while (!Game.Active)
            {
                if (Time.time - waitStart > 60f || !Active)
                {
                    Plugin.Log.LogWarning("Sandbox: the game scene did not initialize.");
                    Disconnect();
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
            Inject(new GameStartPacket { Disconnected = new int[0], AFK = new int[0] });
            // Only codes that CountryFlags knows are used. Bots cycle through the shuffled list,
            // so codes repeat only when there are more bots than codes.
            var flags = new HashSet<string>(CountryFlags.Codes());
            var countries = BotCountries.Where(flags.Contains).OrderBy(_ => rng.Next()).ToList();
            int nextCountry = 0;
            foreach (int bot in BotSlots())
            {
                if (countries.Count > 0) CountryFlags.SetFakeCountry(bot, countries[nextCountry++ % countries.Count]);
            }
            // The PlayManager is captured before the wait, and the wait returns early if the game
            // ends.
            PlayManager pm = Game.PM;
            yield return Wait(2.5f);
            if (!Alive) yield break;
            if (pm == null) yield break;
            // Outside the modded modes the intro panel's parent is hidden; modded modes keep it.
            if (!IsModdedMode(Mode)) pm.ui.pnlIntroGood.transform.parent.gameObject.SetActive(false);
            pm.ui.topDashboard.ShowStartGameState();
            Toast.Show("Offline test game: the bots play every phase with you. F9 ends the game.", 8f);

            int proposer = first;
            int secured = 0;
            int hacked = 0;
            int node = 1;
            // Ends after node 5, at three secured or three hacked nodes, or when ForceNuke is set.
            // Example: S, S, H, S ends after node 4 with secured = 3.
            while (node <= 5 && secured < 3 && hacked < 3 && !ForceNuke)
            {
                localSkip = false;
                // Each bot line comes only if nobody skipped. The last Wait runs a full talk
                // length on top of the 5–9 seconds already spent.
                float talk = node == 1 ? 20f : 12f;
                Inject(new TalkPhaseStartPacket { Duration = (int)(talk * 1000f) });
                yield return Wait(Rand(2f, 4f), () => localSkip);
                if (!localSkip) BotSays(TalkLines);
                yield return Wait(Rand(3f, 5f), () => localSkip);
                if (!localSkip) BotSays(TalkLines);
                if (!localSkip) MaybeDeduceMeme(node);
                yield return Wait(talk, () => localSkip);
                if (!Alive) yield break;
                Inject(new TalkPhaseEndPacket());
                yield return Wait(0.5f);

                // Counts rejected proposals on this node, so the fifth proposal (fails = 4) is the
                // hammer.
                int fails = 0;
                int[] team;
                while (true)
                {
                    int next = (proposer + 1) % n;
                    bool hammer = fails >= 4;
                    localSubmitted = false;
                    localPassed = false;
                    localTeam = null;
                    // The local proposer gets 60 seconds, bots 30.
                    float selectTime = proposer == LocalSlot ? 60f : 30f;
                    Inject(new SelectPhaseStartPacket { Player = proposer, NextPlayer = next, Amount = sizes[node - 1], Duration = (int)(selectTime * 1000f), Mission = node });
                    bool passed;
                    if (proposer == LocalSlot)
                    {
                        yield return Wait(selectTime, () => localSubmitted);
                        if (!Alive) yield break;
                        // The local player may pass except on the hammer. A timeout counts as a
                        // pass, unless it is the hammer, in which case a bot-built team is sent.
                        passed = localSubmitted ? localPassed && !hammer : !hammer;
                        // The local team is used only if it was submitted with exactly the node's
                        // size; anything else becomes a BotTeam for the local seat.
                        team = localSubmitted && !localPassed && localTeam != null && localTeam.Length == sizes[node - 1]
                            ? localTeam
                            : BotTeam(LocalSlot, sizes[node - 1], minHacks[node - 1]);
                    }
                    else
                    {
                        // Bots pass 12% of the time outside the hammer. The team is only shown
                        // when the bot is not passing, and one frame goes by before the phase
                        // ends.
                        passed = !hammer && Chance(0.12);
                        team = BotTeam(proposer, sizes[node - 1], minHacks[node - 1]);
                        if (!passed) Inject(new UpdateSelectPacket { Slots = team, Submit = false });
                        yield return null;
                        if (!Alive) yield break;
                    }
                    if (passed)
                    {
                        // A pass moves the turn on without raising fails, so passing never brings
                        // the hammer closer.
                        Inject(new SelectPhaseEndPacket { Proposer = proposer, SelectedTeam = new int[0], Passed = true });
                        proposer = next;
                        yield return Wait(1f);
                        continue;
                    }
                    Inject(new SelectPhaseEndPacket { Proposer = proposer, SelectedTeam = team, Passed = false });
                    // A proposer who put any hacker on the team gets -3 toward being the Admin; a
                    // hacker-free team gets +1.5.
                    AddAdminScore(proposer, team.Any(IsHacker) ? -3f : 1.5f);
                    localVote = 0;
                    Inject(new VotePhaseStartPacket { Players = team, Duration = 30000, Proposer = proposer });
                    if (hammer && Chance(0.7)) Banter(HammerLines, Rand(0.5f, 1.5f));
                    var votes = new Dictionary<int, bool>();
                    float voteEnd = Time.time + 30f;
                    // All bot votes are decided and announced at once; which way each went is
                    // revealed only in VotePhaseEnd.
                    foreach (int bot in BotSlots())
                    {
                        votes[bot] = BotVote(bot, team, hammer);
                        Inject(new VoteMadePacket { Slot = bot });
                    }
                    yield return new WaitUntil(() => !Alive || localVote != 0 || Time.time >= voteEnd);
                    yield return Wait(0.3f);
                    if (!Alive) yield break;
                    // A local player who did not vote counts as accepting, since only 2 means
                    // reject.
                    votes[LocalSlot] = localVote != 2;
                    bool hackerOnTeam = team.Any(IsHacker);
                    foreach (var vote in votes)
                    {
                        // When the team had a hacker, rejecting it earns +2 and accepting it -2.
                        // Otherwise accepting earns +0.5 and rejecting -0.5.
                        AddAdminScore(vote.Key, hackerOnTeam ? (vote.Value ? -2f : 2f) : (vote.Value ? 0.5f : -0.5f));
                    }
                    int[] votesFor = votes.Where(kv => kv.Value).Select(kv => kv.Key).OrderBy(s => s).ToArray();
                    int[] votesAgainst = votes.Where(kv => !kv.Value).Select(kv => kv.Key).OrderBy(s => s).ToArray();
                    // The team needs a strict majority, so a tie rejects. Example: 4 for and 3
                    // against passes, while 3–3 fails. The hammer always passes.
                    bool accepted = votesFor.Length > votesAgainst.Length || hammer;
                    Inject(new VotePhaseEndPacket { VotesFor = votesFor, VotesAgainst = votesAgainst, Passed = accepted });
                    if (!accepted && Chance(0.3)) Banter(RejectedLines, Rand(0.8f, 2f));
                    yield return Wait(3f);
                    if (!Alive) yield break;
                    if (accepted) break;
                    fails++;
                    proposer = next;
                }

                localMission = 0;
                bool localOnTeam = team.Contains(LocalSlot);
                Inject(new MissionPhaseStartPacket { Mission = node, Players = team, Duration = 20000 });
                // A local team member waits up to 20 seconds for the mission choice; otherwise the
                // mission takes 3–5 seconds.
                if (localOnTeam) yield return Wait(20f, () => localMission != 0);
                else yield return Wait(Rand(3f, 5f));
                if (!Alive) yield break;
                bool betaHacked = false;
                // Each hacker bot on the team decides through BotHacks. betaHacked is shared
                // across the team, so at most one Beta turns Alpha per node. The local hack is
                // counted separately, and a secure or missing choice adds nothing.
                int hacks = team.Count(s => IsHacker(s) && s != LocalSlot && BotHacks(s, team, secured, ref betaHacked));
                if (localMission == 2) hacks++;
                bool failed = hacks >= minHacks[node - 1];
                Inject(new MissionPhaseEndPacket { Mission = node, Failed = failed, NumHacks = hacks, Proposer = proposer });
                if (failed) hacked++;
                else secured++;
                foreach (int member in team)
                {
                    // Applies the suspicion rule to every member, the local player included.
                    suspicion[member] = Sus(member) + (failed ? 1f : -0.4f);
                }
                lastNode = node;
                // The next node's first proposer is the seat after the proposer whose team was
                // accepted.
                proposer = (proposer + 1) % n;
                yield return Wait(Rand(4f, 5f));
                if (!Alive) yield break;
                // Bot(team) picks a commenter who was not on the node.
                if (localOnTeam && Chance(failed ? 0.5 : 0.3)) Banter(failed ? LocalHackedLines : LocalSecuredLines, 0f, Bot(team));
                else BotSays(failed ? HackedLines : SecuredLines);
                yield return Wait(2.5f);
                if (!Alive) yield break;
                node++;
            }
            yield return Wait(1.5f);
            if (!Alive) yield break;

            // The nuke phase needs MAINFRAME or PAYLOAD, a Nuker seat, and either three secured
            // nodes or ForceNuke. Hitting the Admin turns the game into a Hacker win.
            if ((secured >= 3 || ForceNuke) && (Mode == ModeMainframe || Mode == ModePayload) && nukerSeat >= 0)
            {
                // Every non-hacker can be nuked, the local player included.
                int[] nukeable = Enumerable.Range(0, players).Where(s => !IsHacker(s)).ToArray();
                Inject(new NukePhaseStartPacket { Nuker = nukerSeat, Amount = 1, Duration = 30000, Nukeable = nukeable, NodeNumber = lastNode });
                // Bot(hackers) makes an agent-side bot comment.
                if (Chance(0.7)) Banter(NukeLines, Rand(0.5f, 2f), Bot(hackers));
                int target;
                if (nukerSeat == LocalSlot)
                {
                    localNukeTarget = -1;
                    yield return Wait(30f, () => localNukeTarget >= 0);
                    if (!Alive) yield break;
                    // If no target arrives in time, a random nukeable seat is used.
                    target = localNukeTarget >= 0 ? localNukeTarget : nukeable[rng.Next(nukeable.Length)];
                }
                else
                {
                    yield return Wait(Rand(4f, 7f));
                    if (!Alive) yield break;
                    // Sorted by adminScore, highest first, with random tie-breaks. Target: the top
                    // seat at 70%, the second at 20%, a random seat at 10%. Example: a roll of
                    // 0.75 picks ranked[1].
                    int[] ranked = nukeable
                        .OrderByDescending(s => { float score; return adminScore.TryGetValue(s, out score) ? score : 0f; })
                        .ThenBy(_ => rng.Next())
                        .ToArray();
                    double roll = rng.NextDouble();
                    target = roll < 0.7 || ranked.Length < 2 ? ranked[0] : roll < 0.9 ? ranked[1] : nukeable[rng.Next(nukeable.Length)];
                    Plugin.Log.LogInfo("Sandbox nuke scores: " + string.Join(", ", ranked.Select(s =>
                    {
                        float score;
                        return string.Format("{0} {1:0.#}{2}", names[s], adminScore.TryGetValue(s, out score) ? score : 0f, s == adminSeat ? " (Admin)" : "");
                    }).ToArray()));
                    // Shows the selection moving from the runner-up to the top pick and then to
                    // the final target. Example: ranked [4, 2] with target 4 shows 2, 4, 4.
                    foreach (int pick in ranked.Take(2).Reverse().Concat(new[] { target }))
                    {
                        Inject(new NukeUpdateSelectPacket { Slots = new[] { pick }, Submit = false });
                        yield return Wait(Rand(1f, 1.8f));
                        if (!Alive) yield break;
                    }
                }
                Inject(new NukePhaseEndPacket { Nuker = nukerSeat, SelectedAgent = target, NodeNumber = lastNode });
                lastNuked = target;
                Plugin.Log.LogInfo("Sandbox nuke: " + names[nukerSeat] + " nuked " + names[target] + " (" + (target == adminSeat ? "the Admin" : "not the Admin") + ").");
                yield return Wait(3f);
                if (!Alive) yield break;
                EndGame(target == adminSeat);
                yield break;
            }
            // Without a nuke phase, the hackers win only with three hacked nodes, including a
            // ForceNuke that comes when no nuke phase is possible.
            EndGame(hacked >= 3);
        }

        // The role the sandbox deals the local player: the chosen role if it fits the mode and the
        // player count, otherwise a random draw. In MAINFRAME and PAYLOAD a Hacker seat can turn out
        // Nuker or Scriptie and an Agent seat Admin or Payload.
        private static string ResolveRole(int n, int hackerCount)
        {
            // The forced flag beats any request and is cleared so that it applies to one game
            // only.
            if (ForceLocalHacker) { ForceLocalHacker = false; return RoleHacker; }
            if (LocalRole != RoleRandom && RoleAllowed(Mode, LocalRole, n)) return LocalRole;
            bool mainframeRoles = Mode == ModeMainframe || Mode == ModePayload;
            // A hacker seat has a chance of hackerCount/n, for example 3/7. In the mainframe modes
            // r = 0 makes a Nuker and r = 1 a Scriptie at 7 players or more, so with 3 hackers
            // each comes up a third of the time.
            if (rng.Next(n) < hackerCount)
            {
                if (!mainframeRoles) return RoleHacker;
                int r = rng.Next(hackerCount);
                if (r == 0) return RoleNuker;
                if (r == 1 && n >= 7) return RoleScriptie;
                return RoleHacker;
            }
            if (!mainframeRoles) return RoleAgent;
            // Example: at 7 players with 3 hackers, s ranges over 4 agent seats, so Admin comes up
            // a quarter of the time, and Payload as well in PAYLOAD mode.
            int s = rng.Next(n - hackerCount);
            if (s == 0) return RoleAdmin;
            if (s == 1 && Mode == ModePayload) return RolePayload;
            return RoleAgent;
        }
        // A player's loyalty for MoreGamemodes: a turned Beta counts as Alpha (1), 0 when unknown.
        private static int Alignment(int slot)
        {
            // Sandbox turns are checked first. After that, a static Alignment method on
            // MoreGamemodes.Api is looked up by reflection on every call, and any failure gives 0.
            if (turnedAlpha.Contains(slot)) return AlignArt.Alpha;
            try
            {
                var t = HarmonyLib.AccessTools.TypeByName("MoreGamemodes.Api");
                var m = t?.GetMethod("Alignment");
                return m != null ? (int)m.Invoke(null, new object[] { slot }) : 0;
            }
            catch { return 0; }
        }

        // Whether a Hacker bot on the team hacks the node. In ALPHAS an Alpha always hacks, while a
        // Beta holds back next to an Alpha and otherwise may hack once per node, turning Alpha.
        private static bool BotHacks(int slot, int[] team, int securedSoFar, ref bool betaHacked)
        {
            // Outside ALPHAS, and for plain Hackers, a bot always hacks, except on a two-player
            // team, where it holds back 35% of the time.
            if (Mode != ModeAlphas) return team.Length != 2 || !Chance(0.35);
            int role = Alignment(slot);   // 1 Alpha, 2 Beta, 0 Hacker
            if (role == AlignArt.Alpha) return true;
            if (role == AlignArt.Beta)
            {
                if (team.Any(o => o != slot && IsHacker(o) && Alignment(o) == AlignArt.Alpha)) return false;
                // A Beta also holds back on a team smaller than 3 before two nodes are secured,
                // when another Beta has already hacked this node, or on a failed 50% roll.
                if ((team.Length < 3 && securedSoFar < 2) || betaHacked || !Chance(0.5)) return false;
                betaHacked = true;
                turnedAlpha.Add(slot);
                return true;
            }
            return team.Length != 2 || !Chance(0.35);
        }

        /// <summary>
        /// Ends the game as a Hacker win, but only while a sandbox game is running and has not
        /// ended yet.
        /// </summary>
        public static void EndGameNow() { if (Active && Game.Active && !ended) EndGame(true); }

        // The role each seat is revealed with at the end of the game.
        private static GuyRole RoleOf(int slot)
        {
            // Checks run in this order, so the Admin, Nuker and Scriptie show their own roles, and
            // the Payload seat is revealed as AGENT.
            if (slot == adminSeat) return GuyRole.SYSTEMADMINISTRATOR;
            if (slot == nukerSeat) return GuyRole.NUKER;
            if (slot == scriptieSeat) return GuyRole.SCRIPTIE;
            if (hackers.Contains(slot)) return GuyRole.HACKER;
            return GuyRole.AGENT;
        }
        private static void EndGame(bool hackersWon)
        {
            // Set before injecting so that Run's waits return and stop the node loop.
            ended = true;
            SlotRole[] roles = Enumerable.Range(0, players).Select(i => new SlotRole { Slot = i, Role = RoleOf(i) }).ToArray();
            Inject(new GameEndPacket
            {
                Hacked = hackersWon,
                Canceled = false,
                Roles = roles,
                Hackers = hackers,
                Timeout = 60,
                PlayerIdentities = new PlayerIdentity[0],
                AfterGameLobby = "no-lobby"
            });
            // Post-game chat is skipped entirely while Quiet is set.
            if (!Quiet) PostGameBanter(hackersWon, lastNuked);
        }

        // Both teams say a little something once the game is over: one or two bots per team say a
        // line each, staggered over a few seconds, and no line is said twice. After a nuke the
        // Nuker and the nuked player comment on it first.
        private static void PostGameBanter(bool hackersWon, int nuked)
        {
            // Agents means every non-hacker, the local player included.
            var agents = Enumerable.Range(0, players).Where(s => !IsHacker(s)).ToList();
            var winners = hackersWon ? new List<int>(hackers) : agents;
            var losers = hackersWon ? agents : new List<int>(hackers);
            var said = new List<string>();
            float t = Rand(1.5f, 2.5f);
            // When the local player is the Nuker, Chat drops the Nuker's line because it comes
            // from LocalSlot.
            if (nuked >= 0 && nukerSeat >= 0)
            {
                bool hit = nuked == adminSeat;
                Plugin.Instance.StartCoroutine(SayAfterGame(nukerSeat, t, hit ? "found you " + names[nuked] + " :)" : "oops"));
                t += Rand(1f, 2f);
                if (nuked != LocalSlot) Plugin.Instance.StartCoroutine(SayAfterGame(nuked, t, hit ? "how??" : "why me?? I'm flattered"));
                else Plugin.Instance.StartCoroutine(SayAfterGame(Bot(nukerSeat), t, "nice nuke " + names[nukerSeat] + " lmao"));
                t += Rand(1f, 2f);
            }
            foreach (var side in new[] { winners, losers })
            {
                bool won = side == winners;
                var pool = side == agents ? (won ? AgentWinLines : AgentLoseLines) : (won ? HackerWinLines : HackerLoseLines);
                // One or two bots speak per side; the local player never speaks.
                var speakers = side.Where(s => s != LocalSlot).OrderBy(_ => rng.Next()).Take(rng.Next(1, 3)).ToList();
                var others = won ? losers : winners;
                foreach (int bot in speakers)
                {
                    string line = Pick(pool);
                    // A repeated line is skipped, not redrawn, so a side may say fewer lines.
                    if (said.Contains(line)) continue;
                    said.Add(line);
                    var mates = side.Where(s => s != bot).ToList();
                    // Losers like to bring up the local player.
                    int mate = (!won && mates.Contains(LocalSlot) && Chance(0.5)) ? LocalSlot : (mates.Count > 0 ? mates[rng.Next(mates.Count)] : -1);
                    // A line is dropped when it needs a teammate or an opponent that does not
                    // exist.
                    int enemy = others.Count > 0 ? others[rng.Next(others.Count)] : -1;
                    if (mate < 0 && line.Contains("{mate}")) continue;
                    if (enemy < 0 && line.Contains("{enemy}")) continue;
                    Plugin.Instance.StartCoroutine(SayAfterGame(bot, t, Fill(line, bot, mate, enemy)));
                    t += Rand(1f, 2.5f);
                }
            }
        }

        /// <summary>
        /// Run keeps only the codes that CountryFlags.Codes lists.
        /// </summary>
        private static readonly string[] BotCountries = { "fr", "us", "de", "gb", "br", "es", "it", "ru", "pl", "se", "nl", "ca", "jp", "kr", "au", "mx", "ar", "tr", "ua", "ge" };
        // What a bot that was called quiet answers.
        private const string QuietMeme = "stop saying i'm quiet, i'm not quiet I just don't talk";
        /// <summary>
        /// Reset by Run each game; set by MaybeDeduceMeme.
        /// </summary>
        private static bool deduceSaid = false;
    }
}
