/*
 * Tests the MoreGamemodes plugin in two ways. Most tests run MINDNIGHT.exe through GameFolder with
 * scripted lobby and game packets and clicks, then check the dumps, the lines the client sent and
 * the BepInEx log. The last tests call the plugin's own classes directly (Codec, PayloadGame,
 * AlphasGame, CodedChat) to check its coded chat lines and the Alphas composition. The helpers
 * only build command strings: LobbyInfo, LobbyLine and Chat make server packets, HostPicks, Start,
 * Offline and Mission make sequences, and Cmds flattens them into one script. Sent reads back the
 * Message of each outgoing packet of a type.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MoreGamemodes;
using Xunit;

namespace GameTests
{
    /// <summary>
    /// Each test builds its own GameFolder in a using block, so every run starts from a fresh copy
    /// and leaves nothing behind.
    /// </summary>
    public class MoreGamemodesTests
    {
        // A 5-player custom game: the server finds it, spawns everyone (slot 0 is the local player), then two chat lines.
        private static readonly string[] Game =
        {
            "recv {\"Type\":\"GameFound\",\"PlayerNumber\":5,\"HackersAmount\":2,\"MissionInfo\":[2,3,2,3,3],\"MissionMinhacks\":[1,1,1,1,1],\"Hackers\":[],\"FirstPlayer\":0,\"MatchType\":1,\"Map\":0,\"Options\":{\"MaxPlayers\":5,\"GameMode\":0}}",
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":0,\"Color\":0,\"Username\":\"Ada\",\"IsLocal\":true}",
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":1,\"Color\":1,\"Username\":\"Bo\"}",
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":2,\"Color\":2,\"Username\":\"Cy\"}",
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":3,\"Color\":3,\"Username\":\"Di\"}",
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":4,\"Color\":4,\"Username\":\"Ed\"}",
            "wait 2",
            "recv {\"Type\":\"ReceiveChat\",\"Slot\":1,\"Message\":\"hello agents\"}",
            "recv {\"Type\":\"ReceiveChat\",\"Slot\":2,\"Message\":\"[MG] 0123456789ABCDEF\"}",
            "dump",
            "quit",
        };

        /// <summary>
        /// One game without Quality Of Life: the plugin loads, seats fill, plain chat shows and the
        /// coded line does not.
        /// </summary>
        [Fact]
        public void MoreGamemodesLoadsAndHidesItsCodedChatInAGame()
        {
            // Only MoreGamemodes is installed.
            using (var game = new GameFolder("002_plugin/MoreGamemodes"))
            {
                // Game already ends in "quit", so it goes to Run as it is.
                var run = game.Run(Game);
                // A non-zero exit code fails the test.
                Assert.Equal(0, run.ExitCode);
                // The plugin logs its name and version when it loads.
                Assert.Contains("More Gamemodes 0.2.2 by Jalnodor loaded.", run.Log);
                // Five username fields, one per spawned player.
                Assert.Equal(5, run.Output.Split('\n').Count(l => l.Contains("/Players/Guy") && l.Contains("/txtUsername : ")));
                // Plain chat from slot 1 is shown.
                Assert.Contains("hello agents", run.Output);
                // The "[MG] " line from slot 2 never appears in the output.
                Assert.DoesNotContain("0123456789ABCDEF", run.Output);
            }
        }

        /// <summary>
        /// Plugin names as GameFolder expects them.
        /// </summary>
        private const string Mg = "002_plugin/MoreGamemodes", Qol = "001_QualityOfLife/QualityOfLife";
        // The lobby channel as every modded client reads it (Lobby.cs).
        private static readonly Codec LobbyCodec = new Codec("[MG] ", "MINDNIGHT/Lobby/v1", 1);
        /// <summary>
        /// The index is the slot: the local "Player" is slot 0, and Take(n) covers up to eight
        /// seats.
        /// </summary>
        private static readonly string[] Names = { "Player", "Bo", "Cy", "Di", "Ed", "Fi", "Gu", "Ha" };

        /// <summary>
        /// Each part is a string or a string[]; any other object fails the (string) cast with an
        /// InvalidCastException.
        /// </summary>
        private static string[] Cmds(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        /// <summary>
        /// JSON booleans must be lower case.
        /// </summary>
        private static string B(bool b) => b ? "true" : "false";
        /// <summary>
        /// The text goes into the JSON unescaped, so it must not contain quotes or backslashes.
        /// </summary>
        private static string Chat(int slot, string text) => "recv {\"Type\":\"ReceiveChat\",\"Slot\":" + slot + ",\"Message\":\"" + text + "\"}";
        /// <summary>
        /// A lobby chat line from a named sender; host marks whether the sender hosts the lobby.
        /// </summary>
        private static string LobbyLine(string from, bool host, string text)
            => "recv {\"Type\":\"LobbyMessage\",\"Message\":\"" + text + "\",\"Sender\":{\"Nickname\":\"" + from + "\",\"Host\":" + B(host) + "}}";

        // A lobby of n players: the local "Player" hosts it, or "Bo" does.
        private static string LobbyInfo(int n, bool host, int mode) => "recv {\"Type\":\"LobbyInfo\",\"Host\":" + B(host) + ",\"LobbyID\":\"L1\",\"Players\":["
            + string.Join(",", Names.Take(n).Select((p, i) => "{\"Nickname\":\"" + p + "\",\"Host\":" + B(i == (host ? 0 : 1)) + "}")) + "],\"GameOptions\":{\"GameMode\":" + mode + "}}";

        // The local player hosts a lobby of n players and picks a dropdown entry.
        private static string[] HostPicks(int n, string entry) => new[] { "click btnPlay", "click CustomGames", "wait 0.3", LobbyInfo(n, true, 0), "click drpGameMode", "click " + entry, "wait 0.3" };

        // A custom game of n players (the local "Player" in slot 0) in a base mode, with the local role and known hackers; it starts.
        private static string[] Start(int n, int mode, int role, int[] hackers, int first) => new[]
        {
            "recv {\"Type\":\"GameFound\",\"PlayerNumber\":" + n + ",\"HackersAmount\":" + (n < 7 ? 2 : 3) + ",\"Hacker\":" + B(role % 2 == 1 || role == 4) + ",\"GuyRole\":" + role
                + ",\"MissionInfo\":[2,3,2,3,3],\"MissionMinhacks\":[1,1,1,1,1],\"Hackers\":[" + string.Join(",", hackers) + "],\"FirstPlayer\":" + first
                + ",\"MatchType\":1,\"Map\":0,\"Options\":{\"MaxPlayers\":" + n + ",\"GameMode\":" + mode + "}}",
        }.Concat(Names.Take(n).Select((p, i) => "recv {\"Type\":\"SpawnPlayer\",\"Slot\":" + i + ",\"Color\":" + i + ",\"Username\":\"" + p + "\",\"IsLocal\":" + B(i == 0) + "}"))
            .Concat(new[] { "wait 2", "recv {\"Type\":\"GameStart\",\"Disconnected\":[],\"AFK\":[]}" }).ToArray();

        // The offline test game of Quality Of Life, from its play-menu tile.
        private static string[] Offline(string mode, string role, int n) => new[] { "click btnPlay", "click QolOfflineTest", "wait 0.3", "click Mode_" + mode, "click Role_" + role, "click P" + n, "click Start" };

        /// <summary>
        /// The node opens, then 0.3 s passes so the buttons are shown before the given commands
        /// (dumps, hovers, clicks) run.
        /// </summary>
        private static string[] Mission(int node, string team, params string[] then)
            => new[] { "recv {\"Type\":\"MissionPhaseStart\",\"Mission\":" + node + ",\"Players\":[" + team + "],\"Duration\":20000}", "wait 0.3" }.Concat(then).ToArray();
        /// <summary>
        /// The proposer is always 1; a hacked node counts one hack.
        /// </summary>
        private static string NodeEnd(int node, bool hacked)
            => "recv {\"Type\":\"MissionPhaseEnd\",\"Mission\":" + node + ",\"Failed\":" + B(hacked) + ",\"NumHacks\":" + (hacked ? 1 : 0) + ",\"Proposer\":1}";

        // Each dump starts at the scene's root "Canvas": [1] is the first dump.
        private static string[] Dumps(string output) => Regex.Split(output, "^Canvas\r?$", RegexOptions.Multiline);
        /// <summary>
        /// Strips every tag, e.g. "&lt;color=#A970FF&gt;ALPHAS&lt;/color&gt;" becomes "ALPHAS", so
        /// checks can ignore colouring.
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");
        /// <summary>
        /// Matches only lines of the form sent {"Type":"&lt;type&gt;","Message":"...", with Message
        /// as the second member; the capture stops at the first quote.
        /// </summary>
        private static string[] Sent(string output, string type) => Regex.Matches(output, "^sent \\{\"Type\":\"" + type + "\",\"Message\":\"([^\"]*)\"", RegexOptions.Multiline)
            .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        /// <summary>
        /// The slot whose username reads "Player"; with no such seat the group is empty and
        /// int.Parse throws.
        /// </summary>
        private static int LocalSlot(string dump) => int.Parse(Regex.Match(dump, @"Guy(\d+)/txtUsername : .*<noparse>Player<").Groups[1].Value);

        /// <summary>
        /// The host picks Payload from the dropdown; the choice is announced by coded lobby lines,
        /// again when the lobby grows, and withdrawn on a switch to MAINFRAME.
        /// </summary>
        [Fact]
        public void HostPicksPayloadInTheLobbyAndAnnouncesItToEveryJoiner()
        {
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // Three dumps: the Payload item hovered, Payload picked, and the dropdown reopened
                // after the lobby grew to eight players with mode 2.
                var run = g.Run(Cmds("click btnPlay", "click CustomGames", "wait 0.3", LobbyInfo(7, true, 0), "click drpGameMode", "hover Item 3: Payload", "dump",
                    "click Item 3: Payload", "wait 0.3", "dump", LobbyInfo(8, true, 2), "wait 0.3", "click drpGameMode", "dump", "click Item 2: MAINFRAME", "wait 0.3"));
                // d[1] to d[3] are the three dumps in order.
                var d = Dumps(run.Output);
                // The dropdown lists Payload in its own colour.
                Assert.Contains("Item 3: Payload/Item Label : <color=#C9A0FF>Payload</color>", d[1]);
                // Hovering the item shows its tooltip.
                Assert.Contains("Tooltip/Text : PAYLOAD: MAINFRAME + the Payload, an agent who sees the Admin and the Scriptie", d[1]);
                // Once picked, the dropdown label shows Payload.
                Assert.Contains("drpGameMode/Label : <color=#C9A0FF>Payload</color>", d[2]);
                // The description also gives the player range for Payload.
                Assert.Contains("txtGameModeDescription : MAINFRAME + the Payload, an agent who sees the Admin and the Scriptie. 7 or 8 players", d[2]);
                // With eight players, Alphas shows its 5-7 range beside its name.
                Assert.Contains("Item 4: Alphas/Item Label : Alphas (experimental) (5-7)", d[3]);   // 8 players: greyed
                // Payload, again for the joiner, then off with the base mode.
                var modes = Sent(run.Output, "LobbyMessage").Where(m => m.StartsWith("[MG] "))
                    .Select(m => LobbyCodec.Decode(m, out byte kind, out byte mode, out _) && kind == 1 ? mode : -1).ToArray();
                // Only the "[MG] " lines that decode with kind 1 are kept, as their mode byte: 1
                // at the pick, 1 again when the lobby changes, 0 after MAINFRAME.
                Assert.Equal(new[] { 1, 1, 0 }, modes);
                // The coded lines never reach the lobby chat log.
                Assert.DoesNotContain("LobbyChat/ChatLog/ScrollRect/Viewport/ChatContent/ChatLine", run.Output);
            }
        }

        /// <summary>
        /// A guest changes its mode only on the host's coded line; the same line from a non-host is
        /// ignored, and the host's plain chat stays visible.
        /// </summary>
        [Fact]
        public void GuestFollowsTheHostsModeLineOnly()
        {
            // The same kind 1, mode 1 line the host sends in the previous test.
            string payload = LobbyCodec.Encode(1, 1, 0);
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // Bo hosts (LobbyInfo with host false) in mode 2. Cy's coded line comes first and
                // is followed by a dump; then Bo's coded line and a plain line, followed by the
                // second dump.
                var run = g.Run(LobbyInfo(3, false, 2), "wait 0.6", LobbyLine("Cy", false, payload), "wait 0.3", "dump",
                    LobbyLine("Bo", true, payload), LobbyLine("Bo", true, "payload anyone?"), "wait 0.3", "dump");
                // d[1] after Cy's line, d[2] after Bo's.
                var d = Dumps(run.Output);
                // After Cy's line, the guest still shows the lobby's own mode.
                Assert.Contains("drpGameMode/Label : <color=#FFD84A>MAINFRAME</color>", d[1]);
                // After the host's line, the guest shows Payload.
                Assert.Contains("drpGameMode/Label : <color=#C9A0FF>Payload</color>", d[2]);
                // The description follows the new mode.
                Assert.Contains("txtGameModeDescription : MAINFRAME + the Payload", d[2]);
                // The coded line never appears in the output.
                Assert.DoesNotContain(payload, run.Output);
                // The host's plain line stays, with the mode word coloured.
                Assert.Contains("ChatLine : Bo: <color=#1DA61D>payload</color> anyone?", d[2]);
            }
        }

        /// <summary>
        /// The offline dialog lists the plugin's modes, and the mod badge line shows on the play
        /// menu.
        /// </summary>
        [Fact]
        public void OfflineTestOffersTheModesAndTheBadgeLineShowsOutsidePlay()
        {
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // One dump with the offline dialog open.
                var run = g.Run("click btnPlay", "click QolOfflineTest", "wait 0.3", "dump");
                // The offline dialog lists Payload among its modes.
                Assert.Contains("QolSandboxDialog/Panel/Modes/Mode_PAYLOAD", run.Output);
                // The offline dialog also lists Alphas.
                Assert.Contains("QolSandboxDialog/Panel/Modes/Mode_ALPHAS", run.Output);
                // The badge line names the plugin and its version.
                Assert.Contains("MindnightModBadges/More Gamemodes/Text : More Gamemodes v0.2.2", run.Output);
            }
        }

        /// <summary>
        /// An offline seven-player Payload game played as the Payload: its info panel and intro,
        /// the Quality Of Life badge, then the end after F9.
        /// </summary>
        [Fact]
        public void OfflinePayloadGameAsThePayloadShowsTheNamesAndEndsWithTheCoin()
        {
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // d[1] during the intro, d[2] after F9 ended the game.
                var run = g.Run(Cmds(Offline("PAYLOAD", "PAYLOAD", 7), "wait 5", "dump", "wait 6", "key F9", "wait 1", "dump"));
                var d = Dumps(run.Output);
                // The local role reads Payload.
                Assert.Contains("pnlPlayerInfo/PlayerInfoItem(Clone)/txtRole : Payload", d[1]);
                // Exactly two bot names are shown with the Admin-or-Scriptie icon and role.
                Assert.Equal(2, Regex.Matches(d[1], "imgIcon \\[admin_or_scriptie_logo\\]\r?\n.*txtName : <color=#\\w+><noparse>BOT \\w+</noparse></color>\r?\n.*txtRole : Admin or Scriptie").Count);
                // The good side's intro explains the Payload role.
                Assert.Contains("pnlIntroGood/Box/txtMain : You are a Payload.\\n\\nYou are an agent who also knows two names", d[1]);
                // Quality Of Life's badge shows the mode More Gamemodes runs.
                Assert.Contains("QolGameMode/Text : <color=#C9A0FF>PAYLOAD</color>", d[1]);   // Quality Of Life reads the Api
                // In play, More Gamemodes' badge line is hidden.
                Assert.DoesNotContain("MindnightModBadges/More Gamemodes", d[1]);
                // Tags are stripped so the chat line matches as plain text.
                Assert.Contains("[PAYLOAD] Payload mode is ready.", Plain(d[2]));
                // At the end, the Payload logo is on the local seat.
                Assert.Contains("Players/Guy" + LocalSlot(d[2]) + "/teamLogo [payload_logo]", d[2]);
                // Only one seat has the Payload logo.
                Assert.Single(Regex.Matches(d[2], "teamLogo \\[payload_logo\\]"));
            }
        }

        /// <summary>
        /// Payload was picked in the lobby, but the game starts with six players in mode 2.
        /// </summary>
        [Fact]
        public void PayloadNeedsSevenPlayers()
        {
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // The local host picks Payload with seven in the lobby, then a six-player game
                // starts with local role 0.
                var run = g.Run(Cmds(HostPicks(7, "Item 3: Payload"), Start(6, 2, 0, new int[0], 0), "wait 2.5"));
                // The only chat sent is the notice that the game is played as plain MAINFRAME.
                Assert.Equal(new[] { "[PAYLOAD] Payload needs at least 7 players (no Scriptie below 7). This is a regular MAINFRAME game." },
                    Sent(run.Output, "SendChat"));
            }
        }

        /// <summary>
        /// Local role 2 with known hackers 1 to 5: the pick must skip them and the local slot 0,
        /// leaving slot 6.
        /// </summary>
        [Fact]
        public void TheAdminNeverPicksAKnownHackerOrItselfAsThePayload()
        {
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // Slots 1 to 5 are the hackers the Admin knows: only slot 6 may be the Payload.
                var run = g.Run(Cmds(HostPicks(7, "Item 3: Payload"), Start(7, 2, 2, new[] { 1, 2, 3, 4, 5 }, 0), "wait 3.5"));
                // All chat lines the local client sent, in order.
                var sent = Sent(run.Output, "SendChat");
                // The first line is the coded pick.
                Assert.True(PayloadGame.Decode(sent[0], out var kind, out var payload));
                // The pick names slot 6, the only slot left.
                Assert.Equal((PayloadGame.Kind.Admin, 6), (kind, payload));
                // The closing notice lists the players who answered without the plugin, which here
                // is every bot.
                Assert.StartsWith("[PAYLOAD] The Payload role was not handed out. No More Gamemodes mod: Bo, Cy, Di, Ed, Fi, Gu.", sent.Last());
            }
        }

        /// <summary>
        /// The first hand-out does not finish, and "/payload" starts it again.
        /// </summary>
        [Fact]
        public void SlashPayloadRetriesAnUnfinishedHandOut()
        {
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // 8.5 s gives the first hand-out time to end before "/payload" is typed; 3.5 s
                // more lets the retry end.
                var run = g.Run(Cmds(HostPicks(7, "Item 3: Payload"), Start(7, 2, 0, new int[0], 0), "wait 8.5", "chat /payload", "wait 3.5"));
                // Everything sent in chat, in order.
                var sent = Sent(run.Output, "SendChat");
                // The typed command goes out as "!payload".
                Assert.Equal("!payload", sent[3]);
                // The coded count covers the first hand-out and the retry together.
                Assert.Equal(4, sent.Count(m => PayloadGame.Decode(m, out _, out _)));
                // The notice is sent once by the hand-out and once by the retry.
                Assert.Equal(2, sent.Count(m => m.Contains("The Payload role was not handed out")));
                // The log records the retry.
                Assert.Contains("Payload: retrying the distribution.", run.Log);
            }
        }

        /// <summary>
        /// Another player's "!alphas" or "!payload" starts nothing when the game is not in that
        /// mode; each case runs in its own folder.
        /// </summary>
        [Fact]
        public void RetryCommandsStartNoModeTheGameIsNotPlayedIn()
        {
            // The same guest lobby, marked public by adding Visibility 1.
            string publicLobby = LobbyInfo(3, false, 0).Replace("\"GameMode\":0}", "\"GameMode\":0,\"Visibility\":1}");
            // The using is the loop body, so each case gets a fresh folder, disposed before the
            // next.
            foreach (var cmds in new[]
            {
                Cmds(Start(5, 0, 0, new int[0], 0), Chat(1, "!alphas")),                  // Alphas not picked
                Cmds(Start(7, 2, 0, new int[0], 0), Chat(1, "!payload")),                 // Payload not picked
                Cmds("click btnPlay", "click CustomGames", "wait 0.3", publicLobby,       // refused: bots fill the public lobby
                    LobbyLine("Bo", true, LobbyCodec.Encode(1, 2, 0)), "wait 0.3", Start(5, 0, 0, new int[0], 1), Chat(1, "!alphas")),
            })
            using (var g = new GameFolder(Mg))
            {
                // Five seconds give any retry time to show.
                var run = g.Run(Cmds(cmds, "wait 5"));
                // No retry was logged.
                Assert.DoesNotContain("retrying the distribution", run.Log);
                // The client sent no chat line at all.
                Assert.Empty(Sent(run.Output, "SendChat"));
            }
        }

        /// <summary>
        /// An offline five-player Alphas game played as a hacker: alignments during the game,
        /// everyone revealed at the end.
        /// </summary>
        [Fact]
        public void OfflineAlphasGameHandsOutTheAlignmentsAndRevealsThemAtTheEnd()
        {
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // d[1] during the intro, d[2] after F9 ended the game.
                var run = g.Run(Cmds(Offline("ALPHAS", "HACKER", 5), "wait 5.2", "dump", "wait 5", "key F9", "wait 1", "dump"));
                // Two dumps, intro then end.
                var d = Dumps(run.Output);
                // The local seat, found by the name "Player".
                int me = LocalSlot(d[1]);
                // The local seat shows its own alignment symbol.
                Assert.Matches("Players/Guy" + me + "/MgAlign \\[(alpha|beta)_symbol\\]", d[1]);
                // The bad side's intro names the alignment and the teammates.
                Assert.Matches("pnlIntroBad/Box/txtMain : .*\\\\n\\\\nYou are (Alpha: hack every node|Beta: secure).*\\\\nTeammates: ", Plain(d[1]));
                // Five players give 2 Alphas, 2 Betas and 1 random, as Composition(5) returns.
                Assert.Contains("Canvas/UI/MgComposition : 2 ALPHAS, 2 BETAS, 1 RANDOM", Plain(d[1]));
                // Quality Of Life's badge names the mode.
                Assert.Contains("QolGameMode/Text : ALPHAS", Plain(d[1]));
                // The ready message repeats the composition.
                Assert.Contains("[ALPHAS] Alphas mode is ready: 2 Alphas, 2 Betas, 1 random.", Plain(d[2]));
                // Everyone revealed, drawn as the composition says (no node was played: nobody turned).
                Assert.Equal(5, Regex.Matches(d[2], "/MgAlign \\[(alpha|beta)_symbol\\]").Count);
                // The random seat can go either way, so 2 or 3 Alphas.
                Assert.InRange(Regex.Matches(d[2], "/MgAlign \\[alpha_symbol\\]").Count, 2, 3);
            }
        }

        /// <summary>
        /// Mission buttons under the Alphas rules: a hack is blocked when an Alpha teammate is on
        /// the node, or on a two-player node with no node secured; a Beta who hacks turns Alpha.
        /// </summary>
        [Fact]
        public void AlphasMissionButtonsFollowTheRulesAndABetaWhoHacksTurnsAlpha()
        {
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // Slot 1 hands out: Bo and Cy are Alpha. The local Player is a Beta hacker with Cy.
                var run = g.Run(Cmds(HostPicks(5, "Item 4: Alphas"), Start(5, 0, 1, new[] { 0, 2 }, 1), "wait 0.3",
                    Chat(1, AlphasGame.EncodeFor(AlphasGame.Kind.Assign, 0b110)), "wait 1.2", "dump",
                    Mission(1, "0,2", "dump"), NodeEnd(1, true),
                    Mission(2, "0,3", "dump"), NodeEnd(2, false),
                    Mission(3, "0,3,4", "hover Canvas/UI/MissionPhasePanel/btnHack", "dump"), NodeEnd(3, false),
                    Mission(4, "0,4", "hover Canvas/UI/MissionPhasePanel/btnHack", "dump", "click Canvas/UI/MissionPhasePanel/btnHack", "wait 0.5"), NodeEnd(4, true),
                    Mission(5, "0,3,4", "dump"),
                    "recv {\"Type\":\"GameEnd\",\"Hacked\":true,\"Roles\":[],\"Hackers\":[0,2]}", "wait 2", "dump"));
                // Seven dumps: after the hand-out, on nodes 1 to 5, and after GameEnd.
                var d = Dumps(run.Output);
                // The local seat, slot 0, is Beta.
                Assert.Contains("Guy0/MgAlign [beta_symbol]", d[1]);
                // Cy, slot 2, is shown as Alpha.
                Assert.Contains("Guy2/MgAlign [alpha_symbol]", d[1]);
                // Bo is not a hacker teammate here, so he shows no symbol.
                Assert.DoesNotContain("Guy1/MgAlign", d[1]);                        // not a teammate: unknown
                // The marker lines of a blocked hack button and a blocked secure button.
                const string hackBlocked = "btnHack/MgBlock [mission_block_cross]", secureBlocked = "btnSecure/MgBlock";
                // Node 1 has team 0 and 2, and slot 2 is Alpha.
                Assert.Contains(hackBlocked, d[2]);                                 // an Alpha teammate on the node
                // Node 2 has team 0 and 3, and node 1 was hacked, so none is secured yet.
                Assert.Contains(hackBlocked, d[3]);                                 // 2 players, no node secured yet
                // Node 3 has team 0, 3 and 4, none of them Alpha.
                Assert.DoesNotContain(hackBlocked, d[4]);                           // 3 players, no Alpha
                // The hover explains that hacking here makes the player Alpha.
                Assert.Contains("Tooltip/Text : No Alpha on this node: you may hack it, and you become Alpha", Plain(d[4]));
                // Nodes 2 and 3 were secured before node 4, team 0 and 4.
                Assert.DoesNotContain(hackBlocked, d[5]);                           // 2 players, 2 nodes secured
                // Neither button is blocked on node 4.
                Assert.DoesNotContain(secureBlocked, d[5]);
                // The hover explains the two-secured exception.
                Assert.Contains("Tooltip/Text : 2 nodes are secured: you may hack this 2-player node", Plain(d[5]));
                // After the local hack on node 4, the now-Alpha player may not secure node 5.
                Assert.Contains(secureBlocked, d[6]);                               // hacked once: now an Alpha
                // The old Beta symbol stays beside the seat, struck out.
                Assert.Contains("Guy0/MgAlignFormer [beta_struck]", d[6]);
                // The role text keeps Beta and adds Alpha.
                Assert.Contains("txtRole : Hacker  Beta Alpha", Plain(d[6]));
                // The old alignment in the role text is struck through.
                Assert.Contains("txtRole/MgStrike", d[6]);
                // At GameEnd, Bo's alignment is revealed as Alpha.
                Assert.Contains("Guy1/MgAlign [alpha_symbol]", d[7]);
                // At GameEnd, Di's alignment is revealed as Beta.
                Assert.Contains("Guy3/MgAlign [beta_symbol]", d[7]);
                // Each sent line is decoded with the Alphas codec as "kind:low byte"; a line that
                // does not decode stays as it is and shows in a failure.
                var sent = Sent(run.Output, "SendChat").Select(m => new Codec("[ALPHAS] ", "MINDNIGHT/Alphas/v1", 3).Decode(m, out byte k, out byte lo, out _) ? k + ":" + lo : m);
                // "2:6" carries back the hand-out mask 0b110 = 6 in its low byte; "3:0" follows
                // the local player's turn to Alpha.
                Assert.Equal(new[] { "2:6", "3:0" }, sent);                         // the ack, then "I turned" at the end
            }
        }

        /// <summary>
        /// Coded lines stay hidden both when they arrive live and when the chat is replayed, while
        /// plain lines have their mode words coloured.
        /// </summary>
        [Fact]
        public void CodedLinesStayHiddenWhenTheChatIsReplayedAndModeWordsAreColoured()
        {
            // A Nothing line with data -1, as round-tripped by the later decode test.
            string coded = PayloadGame.Encode(PayloadGame.Kind.Nothing, -1);
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // Take(7) is GameFound, the five spawns and "wait 2"; the coded line arrives live,
                // then again inside a MatchUpdate replay beside a plain line.
                var run = g.Run(Cmds(Game.Take(7).ToArray(), Chat(2, coded), "recv {\"Type\":\"MatchUpdate\",\"Chat\":[{\"PlayerSlot\":1,\"Message\":\"[ALPHAS] alpha or beta? payload\",\"ChatMessageType\":1},"
                    + "{\"PlayerSlot\":2,\"Message\":\"" + coded + "\",\"ChatMessageType\":1}]}", "wait 0.5", "dump"));
                // The coded line appears nowhere, live or replayed.
                Assert.DoesNotContain(coded, run.Output);
                // The replayed plain line keeps its sender and text, with the mode words wrapped
                // in colour tags.
                Assert.Contains("ChatLine : <color=#3FA6EE><noparse>Bo</noparse></color>: [<color=#A970FF>ALPHAS</color>] <color=#FFE884>a</color>", run.Output);
                // The rest of the same line is coloured the same way.
                Assert.Contains("<color=#3FA6EE>a</color>? <color=#1DA61D>payload</color>", run.Output);
            }
        }

        /// <summary>
        /// A seat move by Ctrl+Shift+click on a seat, undone with the RESET button.
        /// </summary>
        [Fact]
        public void TheOwnerMovesHisSeatAndBack()
        {
            // A fresh folder with both plugins.
            using (var g = new GameFolder(Mg, Qol))
            {
                // Env is copied into the game's environment by Run.
                g.Env["MINDNIGHT_STEAM_NAME"] = "Jalnodor";
                // Offline game, seat 2 selected, then the modifier click; the first dump follows
                // it and the second follows MgSeatBack.
                var run = g.Run(Cmds(Offline("DEFAULT", "RANDOM", 5), "wait 6", "click Canvas/PlayManager/Players/Guy2/selectButton",
                    "key LeftControl+LeftShift+Mouse0", "wait 1.5", "dump", "click MgSeatBack", "wait 1.5", "dump"));
                // d[1] after the move, d[2] after RESET.
                var d = Dumps(run.Output);
                // After the move, the variable's name is shown on a seat.
                Assert.Contains("<noparse>Jalnodor</noparse>", d[1]);
                // The RESET button is shown while a seat is moved.
                Assert.Contains("Players/MgSeatBack/Text : RESET", d[1]);
                // After RESET the button is gone.
                Assert.DoesNotContain("MgSeatBack", d[2]);
            }
        }

        // The old standalone Payload mod, built here: it logs every lobby line through a Harmony patch.
        private const string OldPayload = @"using BepInEx; using HarmonyLib;
[BepInPlugin(""jalnodor.mindnight.payload"", ""Payload"", ""1.3.0"")]
public class OldPayload : BaseUnityPlugin
{
    private static BepInEx.Logging.ManualLogSource log;
    private void Awake()
    {
        log = Logger;
        new Harmony(""jalnodor.mindnight.payload"").Patch(AccessTools.Method(typeof(Mindnight.UI.Chat.GlobalChat), ""OnLobbyMessage""),
            postfix: new HarmonyMethod(typeof(OldPayload), ""Seen""));
    }
    private static void Seen() { log.LogInfo(""Old Payload saw a lobby line.""); }
}";

        /// <summary>
        /// A separate plugin named Payload, built on the spot, is loaded by BepInEx but turned off
        /// by More Gamemodes before its patch runs.
        /// </summary>
        [Fact]
        public void TheOldPayloadModIsTurnedOff()
        {
            // Only MoreGamemodes is installed.
            using (var g = new GameFolder(Mg))
            {
                // Placed where GameFolder puts plugins: plugins/Payload/Payload.dll.
                string dll = Path.Combine(g.Root, "BepInEx", "plugins", "Payload", "Payload.dll");
                // The compiler writes the file but does not create its folder.
                Directory.CreateDirectory(Path.GetDirectoryName(dll));
                // A file inside the game copy, e.g. Lib("BepInEx/core", "BepInEx.dll").
                string Lib(string dir, string name) => Path.Combine(g.Root, dir, name);
                // Compiled against the folder's own BepInEx, Harmony, UnityEngine and game
                // assemblies, output straight into the plugins folder.
                var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[]
                {
                    Lib("BepInEx/core", "BepInEx.dll"), Lib("BepInEx/core", "0Harmony.dll"),
                    Lib("MINDNIGHT_Data/Managed", "UnityEngine.dll"), Lib("MINDNIGHT_Data/Managed", "Assembly-CSharp.dll"),
                }, dll), OldPayload);
                // The compile errors become the failure message.
                Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>()));
                // A lobby line would make the old patch log if it had stayed active.
                var run = g.Run("wait 0.5", LobbyLine("Bo", false, "hello"), "wait 0.5");
                // BepInEx still loads the old plugin.
                Assert.Contains("Loading [Payload 1.3.0]", run.Log);
                // More Gamemodes reports that it turned the old plugin off.
                Assert.Contains("the old Payload mod (now part of More Gamemodes) was also installed. It has been turned off", run.Log);
                // The old patch never logged.
                Assert.DoesNotContain("Old Payload saw", run.Log);
                // The file is moved aside for later starts.
                Assert.False(File.Exists(dll));
                // It is kept with ".disabled" appended.
                Assert.True(File.Exists(dll + ".disabled"));
            }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void CodedLinesDecodeBothWaysAndForgedOnesAreRefused()
        {
            // A line another client sent: the Admin names slot 4 as the Payload.
            const string fromAdmin = "[PAYLOAD] 834Q24H9DT272CG5";
            // A fixed line decodes as the Admin naming slot 4.
            Assert.True(PayloadGame.Decode(fromAdmin, out var kind, out var data));
            Assert.Equal((PayloadGame.Kind.Admin, 4), (kind, data));
            // Lower-casing the code, with the prefix restored, still decodes, so case does not
            // matter in the code part.
            Assert.True(PayloadGame.Decode(fromAdmin.ToLowerInvariant().Replace("[payload]", "[PAYLOAD]"), out _, out _));
            // Each kind that carries no slot uses -1 as data.
            foreach (var k in new[] { PayloadGame.Kind.Nothing, PayloadGame.Kind.Scriptie, PayloadGame.Kind.PayloadMissing })
            {
                // Encoding with -1 gives a line for the round trip.
                string line = PayloadGame.Encode(k, -1);
                // Every line Encode makes is also recognised by CodedChat.IsCoded.
                Assert.True(PayloadGame.Decode(line, out kind, out data) && CodedChat.IsCoded(line));
                // The round trip gives back the same kind and -1.
                Assert.Equal((k, -1), (kind, data));
            }
            // The Alphas channel as in the mission test.
            var codec = new Codec("[ALPHAS] ", "MINDNIGHT/Alphas/v1", 3);
            // 0x4A5 is split across two bytes.
            Assert.True(codec.Decode(AlphasGame.EncodeFor(AlphasGame.Kind.Ack, 0x4A5), out byte ack, out byte lo, out byte hi));
            // lo | hi << 8 shifts before or-ing: 0xA5 | 0x04 << 8 = 0x4A5.
            Assert.Equal((2, 0x4A5), (ack, lo | hi << 8));
            // Forged: a changed magic byte, a short code, a letter outside the alphabet, another prefix, another channel's key.
            foreach (var forged in new[] { "[PAYLOAD] 834Q24HADT272CG5", "[PAYLOAD] 834Q24H9DT272CG", "[PAYLOAD] 834Q24H9DT272CGU",
                "[payload] 834Q24H9DT272CG5", "[PAYLOAD] 0123456789ABCDEF" })
                Assert.False(PayloadGame.Decode(forged, out _, out _), forged);
            // A line valid on the seat channel fails on the lobby channel, even with the same
            // "[MG] " prefix.
            Assert.False(LobbyCodec.Decode("[MG] 1F5F17Q75Q8MTXFS", out _, out _, out _));   // a seat move, not a lobby line
            // The same line decodes with the seat channel's key.
            Assert.True(new Codec("[MG] ", "MINDNIGHT/Seat/v1", 2).Decode("[MG] 1F5F17Q75Q8MTXFS", out byte move, out _, out _));
            // It carries kind 1.
            Assert.Equal(1, move);
        }

        /// <summary>
        /// The composition for each supported player count, and none below five.
        /// </summary>
        [Fact]
        public void AlphasCompositionCoversFiveToSevenPlayers()
        {
            // Five players give 2 Alphas, 2 Betas and 1 random.
            Assert.Equal(new[] { 2, 2, 1 }, AlphasGame.Composition(5));
            // A sixth player adds an Alpha.
            Assert.Equal(new[] { 3, 2, 1 }, AlphasGame.Composition(6));
            // A seventh player adds a Beta.
            Assert.Equal(new[] { 3, 3, 1 }, AlphasGame.Composition(7));
            // Four players give no composition.
            Assert.Null(AlphasGame.Composition(4));
            // The text form of Composition(6), with false as the second argument.
            Assert.Equal("3 Alphas, 2 Betas, 1 random", AlphasGame.CompositionText(6, false));
        }
    }
}
