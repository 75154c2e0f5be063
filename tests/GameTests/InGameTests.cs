/*
 * Drives MINDNIGHT.exe with both plugin builds to check the Quality Of Life overlays and its
 * offline test game inside a match. Each test composes one script of player commands: Recv turns a
 * server packet into a "recv" line, and Opening, Proposal, Mission and GameEnd chain such packets
 * into a match. Switch toggles settings rows through the Esc panel, and "dump" prints the scene.
 * Play flattens the parts, appends "quit", runs the game once, and fails on a non-zero exit or on
 * any "Exception" in the BepInEx log. Dumps cuts stdout at each dump, so most tests read their
 * dumps counted back from the end.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GameTests
{
    // Quality Of Life inside a match: the offline test game and the in-game overlays, played through MINDNIGHT.exe
    // with both plugins, by the player commands (the server's packets come in as "recv").
    public class InGameTests
    {
        /// <summary>
        /// The fields are spliced in raw after the Type member, with no escaping, so they must be
        /// valid JSON members without braces; e.g. Recv("GameStart", "\"AFK\":[]") gives recv
        /// {"Type":"GameStart","AFK":[]}.
        /// </summary>
        private static string Recv(string type, string fields) => "recv {\"Type\":\"" + type + "\"," + fields + "}";

        // A 5-player game found by the server: slot 0 (Ada) is the local player, `first` makes the first proposal.
        private static string[] Opening(int first, int mode = 0) => new[]
        {
            Recv("GameFound", "\"PlayerNumber\":5,\"HackersAmount\":2,\"MissionInfo\":[2,3,2,3,3],\"MissionMinhacks\":[1,1,1,1,1],\"Hackers\":[],\"FirstPlayer\":" + first
                + ",\"MatchType\":1,\"Map\":0,\"Options\":{\"MaxPlayers\":5,\"HammerEnabled\":true,\"GameMode\":" + mode + "}"),
        }.Concat(new[] { "Ada", "Bo", "Cy", "Di", "Ed" }.Select((n, i) => Recv("SpawnPlayer", "\"Slot\":" + i + ",\"Color\":" + i + ",\"Username\":\"" + n + "\"" + (i == 0 ? ",\"IsLocal\":true" : ""))))
         .Concat(new[] { "wait 2", Recv("GameStart", "\"Disconnected\":[],\"AFK\":[]") }).ToArray();

        // One proposal of a node: its select phase, the team, the vote (`yes` for, the others against).
        private static string[] Proposal(int node, int proposer, int[] team, int[] yes)
        {
            // n is every slot from 0 to 4 not in yes, so all five players vote; e.g. yes {3} makes
            // 0, 1, 2 and 4 vote against.
            string t = string.Join(",", team), y = string.Join(",", yes), n = string.Join(",", Enumerable.Range(0, 5).Except(yes));
            // The select end always reports Passed false, since the proposer picked a team. The
            // vote passes only with more than two votes for, a majority of five. NextPlayer wraps
            // with % 5, so proposer 4 hands over to 0.
            return new[]
            {
                Recv("SelectPhaseStart", $"\"Player\":{proposer},\"NextPlayer\":{(proposer + 1) % 5},\"Amount\":{team.Length},\"Duration\":30000,\"Mission\":{node}"),
                Recv("SelectPhaseEnd", $"\"Proposer\":{proposer},\"SelectedTeam\":[{t}],\"Passed\":false"),
                Recv("VotePhaseStart", $"\"Players\":[{t}],\"Duration\":30000,\"Proposer\":{proposer}"),
                Recv("VotePhaseEnd", $"\"VotesFor\":[{y}],\"VotesAgainst\":[{n}],\"Passed\":{(yes.Length > 2 ? "true" : "false")}"),
            };
        }

        /// <summary>
        /// A hacked node reports one hack and a secured node none; Proposer is always 0, whoever
        /// proposed.
        /// </summary>
        private static string[] Mission(int node, int[] team, bool hacked) => new[]
        {
            Recv("MissionPhaseStart", $"\"Mission\":{node},\"Players\":[{string.Join(",", team)}],\"Duration\":20000"),
            Recv("MissionPhaseEnd", $"\"Mission\":{node},\"Failed\":{(hacked ? "true" : "false")},\"NumHacks\":{(hacked ? 1 : 0)},\"Proposer\":0"),
        };

        /// <summary>
        /// An agents' win with empty role lists, used to close a match so the tests can check that
        /// overlays are gone afterwards.
        /// </summary>
        private static readonly string GameEnd = Recv("GameEnd", "\"Hacked\":false,\"Roles\":[],\"Hackers\":[],\"Timeout\":60,\"PlayerIdentities\":[]");

        // Esc opens the mod panel in a game; each row named flips its switch, RESUME closes the panel.
        private static string[] Switch(params string[] rows) =>
            new[] { "key Escape" }.Concat(rows.Select(r => "click Row_" + r)).Concat(new[] { "click QolSettings/Panel/GameBox/Actions/Resume", "wait 1" }).ToArray();

        /// <summary>
        /// parts are flattened in order and "quit" is appended so the game exits by itself instead
        /// of running into GameFolder.Run's 180 s timeout.
        /// </summary>
        private static (int ExitCode, string Output, string Log) Play(GameFolder game, params string[][] parts)
        {
            var run = game.Run(parts.SelectMany(p => p).Concat(new[] { "quit" }).ToArray());
            // A non-zero exit code fails the test before any dump is read.
            Assert.Equal(0, run.ExitCode);
            // Any logged exception fails the test, even one that left the visible output correct.
            Assert.DoesNotContain("Exception", run.Log);
            // Callers get the whole run back to assert on its output and log.
            return run;
        }

        /// <summary>
        /// Both plugins, each named "&lt;project folder&gt;/&lt;assembly name&gt;" as GameFolder
        /// expects.
        /// </summary>
        private static GameFolder NewGame() => new GameFolder("001_QualityOfLife/QualityOfLife", "002_plugin/MoreGamemodes");

        // The output cut at each dump (a dump starts with the scene's root "Canvas"): [0] is what came before the first.
        private static string[] Dumps(string output) => Regex.Split(output, "(?m)^(?=Canvas$)");

        /// <summary>
        /// Plays the whole offline test game from its play-menu tile: setup, chat, a proposal and a
        /// refusal, then F9, which the assertions expect to end in a hackers' win, and finally the
        /// return to the menu.
        /// </summary>
        [Fact]
        public void OfflineTestGameRunsFromItsTileUntilF9AndLeavingReconnects()
        {
            // A fresh folder per test, deleted when the using block ends.
            using (var game = NewGame())
            {
                // Four dumps in order: after the start, after skipping the talk, after the
                // refusal, and after F9 plus the move to the end screen.
                var run = Play(game, new[]
                {
                    "click btnPlay", "click QolOfflineTest", "click Mode_DEFAULT", "click P5", "click Role_AGENT", "click Start",
                    "wait 8", "dump", "chat hello bots", "click btnSkipTalk", "wait 3", "dump",
                    "click btnSubmitTeam", "wait 1", "click btnRefuse", "wait 1", "dump", "key F9", "wait 1", "dump",
                    "click btnContinueToEndScreen", "wait 2", "dump",
                });
                // The sandbox reports the mode and the player count picked in the dialog.
                Assert.Contains("Sandbox: starting an offline DEFAULT test game with 5 players", run.Log);
                Assert.Contains("role AGENT", run.Log);
                // Dumps(...)[1] is the first dump; five username fields mean all five seats were
                // filled.
                Assert.Equal(5, Regex.Matches(Dumps(run.Output)[1], "/Players/Guy\\d/txtUsername : ").Count);
                // The local player's chat line is shown under the name "Player", wrapped in
                // noparse and a colour tag.
                Assert.Matches("ChatContent/.* : .*Player</noparse></color>: hello bots", run.Output);
                // The talk skipped, the bots propose and wait for the local vote, or wait for the local proposal.
                Assert.Matches("Canvas/UI/(pnlVote/btnRefuse|btnSubmitTeam)/Text", Dumps(run.Output)[2]);
                // After the local refusal, the vote history already holds a vote-against cell.
                Assert.Contains("QolVoteHistory/Table/Viewport/Content/Cell/Vote [vote_against]", Dumps(run.Output)[3]);
                // end is the position of the win text in the whole output; the later checks are
                // ordered against it.
                int end = run.Output.IndexOf("txtState : THE HACKERS WIN");
                // CONTINUE must come after the win text, so the end screen follows the win state
                // rather than showing earlier.
                Assert.True(end > 0 && run.Output.IndexOf("btnContinueToEndScreen/Text : CONTINUE") > end);
                // Back on the main menu the network is opened again and logs in.
                Assert.Contains("Sandbox: ended, the game will reconnect normally.", run.Log);
                // LastIndexOf beyond end shows that a login request went out after the game ended,
                // not only the one sent at start-up.
                Assert.True(run.Output.LastIndexOf("sent {\"Type\":\"AuthorizationRequest\"") > end);
                // The last dump is back on the main menu.
                Assert.Contains("MainMenuScreen/txtTitle : MINDNIGHT", Dumps(run.Output).Last());
            }
        }

        /// <summary>
        /// The dialog is left open while a server game arrives, and its Start button must then
        /// refuse.
        /// </summary>
        [Fact]
        public void OfflineTestDialogRefusesToStartOnceAGameIsOn()
        {
            using (var game = NewGame())
            {
                // Order matters: the dialog opens on the menu, then Opening's packets start a
                // match, and only then is Start clicked.
                var run = Play(game, new[] { "click btnPlay", "click QolOfflineTest" }, Opening(0), new[] { "click Start", "dump" });
                // The refusal shows as a toast in the dump.
                Assert.Contains("QolToast/Text : The offline test game can only be started from the main menu.", run.Output);
                // No sandbox game was started.
                Assert.DoesNotContain("Sandbox: starting", run.Log);
            }
        }

        /// <summary>
        /// Checks the seat numbers counted from the first proposer, then their removal by the
        /// Numbers switch.
        /// </summary>
        [Fact]
        public void PlayersAreNumberedFromTheFirstProposerUntilSwitchedOff()
        {
            using (var game = NewGame())
            {
                // Two dumps: dumps[Length - 2] with numbers on, dumps.Last() after
                // Switch("Numbers").
                var run = Play(game, Opening(3), new[] { "dump" }, Switch("Numbers"), new[] { "dump" });
                var dumps = Dumps(run.Output);
                // Slot 3 proposes first, then 4, 0, 1, 2: the numbers wrap round the table.
                foreach (var (slot, label) in new[] { (3, "1. "), (4, "2. "), (0, "3. "), (1, "4. "), (2, "5. ") })
                    Assert.Contains($"Guy{slot}/txtUsername : {label}<color=", dumps[dumps.Length - 2]);
                // Switched off, the username starts directly with its colour tag and carries no
                // "1. " prefix.
                Assert.Contains("Guy3/txtUsername : <color=", dumps.Last());
            }
        }

        /// <summary>
        /// Follows the hammer icon through refused proposals and a pass on node 1, then checks that
        /// GameEnd removes it.
        /// </summary>
        [Fact]
        public void HammerMarksTheLastProposerOfTheNodeAndTheFourthRefusal()
        {
            using (var game = NewGame())
            {
                // Only the start of a select phase, with no end, so the dump is taken while that
                // player is still picking.
                string[] Select(int player) => new[] { Recv("SelectPhaseStart", $"\"Player\":{player},\"NextPlayer\":{(player + 1) % 5},\"Amount\":2,\"Duration\":30000,\"Mission\":1") };
                // Four dumps: at the start; after slot 3's refusal, slot 4's pass (empty team,
                // Passed true) and slot 0's select; after slot 0's, 1's and 2's refusals (Skip(1)
                // drops slot 0's repeated select start) and slot 3's select; and after GameEnd.
                var run = Play(game, Opening(3), new[] { "dump" },
                    Proposal(1, 3, new[] { 3, 0 }, new[] { 3 }), Select(4), new[] { Recv("SelectPhaseEnd", "\"Proposer\":4,\"SelectedTeam\":[],\"Passed\":true") },
                    Select(0), new[] { "dump" }, Proposal(1, 0, new[] { 0, 1 }, new[] { 0 }).Skip(1).ToArray(),
                    Proposal(1, 1, new[] { 1, 2 }, new[] { 1 }), Proposal(1, 2, new[] { 2, 3 }, new[] { 2 }),
                    Select(3), new[] { "dump", GameEnd, "wait 1", "dump" });
                // dumps[Length - 4] to dumps.Last() are the four dumps in script order.
                var dumps = Dumps(run.Output);
                // The slots showing the hammer icon.
                string Hammer(string dump) => string.Join(",", Regex.Matches(dump, @"Guy(\d)/QolHammer").Cast<Match>().Select(m => m.Groups[1].Value));
                // 5 players, first proposer slot 3: the fifth proposal of the node is slot 2's.
                Assert.Equal("2", Hammer(dumps[dumps.Length - 4]));
                // One refusal, then slot 4 passes: slot 0 proposes with 3 proposals left, the hammer moves to slot 3.
                Assert.Equal("3", Hammer(dumps[dumps.Length - 3]));
                // With one refusal, the counter carries no HAMMER banner yet.
                Assert.DoesNotContain("QolHammerBanner/Label", dumps[dumps.Length - 3]);
                // Four refusals: slot 3 proposes the hammer, the counter says so.
                Assert.Equal("3", Hammer(dumps[dumps.Length - 2]));
                // Four refused proposals of five are counted as 4/5.
                Assert.Contains("txtProposalFails : 4/5", dumps[dumps.Length - 2]);
                // The banner hangs under the refusal counter once the hammer is the next proposal.
                Assert.Contains("txtProposalFails/QolHammerBanner/Label : HAMMER", dumps[dumps.Length - 2]);
                // After GameEnd, no hammer icon or banner is left.
                Assert.DoesNotContain("QolHammer", dumps.Last());
            }
        }

        /// <summary>
        /// One secured node with team {3, 0}, then the pips removed by their switch.
        /// </summary>
        [Fact]
        public void NodePipsShowWhoWentOnEachFinishedNode()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Three votes for (3, 0, 1) pass the proposal, and Mission(..., false) secures
                // node 1 before the first dump.
                var run = Play(game, Opening(3), Proposal(1, 3, new[] { 3, 0 }, new[] { 3, 0, 1 }), Mission(1, new[] { 3, 0 }, false),
                    new[] { "dump" }, Switch("TeamPips"), new[] { "dump" });
                // dumps[Length - 2] has the pips; dumps.Last() follows Switch("TeamPips").
                var dumps = Dumps(run.Output);
                // In number order (slot 3 is number 1), each pip in its player's colour.
                Assert.Matches(@"QolNodePips/Node1/Pip3 \[Qol_pip_FFD84A\]\r?\n.*QolNodePips/Node1/Pip0 \[Qol_pip_ED1C25\]", dumps[dumps.Length - 2]);
                // Switched off, the pips are gone.
                Assert.DoesNotContain("QolNodePips", dumps.Last());
            }
        }

        /// <summary>
        /// The timer shows during a match and goes with its switch.
        /// </summary>
        [Fact]
        public void GameTimerRunsUntilSwitchedOff()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Two dumps: with the timer shown, then after Switch("Timer").
                var run = Play(game, Opening(0), new[] { "dump" }, Switch("Timer"), new[] { "dump" });
                // Read from the end: Length - 2 is before the switch, Last after it.
                var dumps = Dumps(run.Output);
                // The timer has its own heading.
                Assert.Contains("QolGameTimer/Head/Label : GAME TIME", dumps[dumps.Length - 2]);
                // Elapsed time is shown as two-digit minutes and seconds.
                Assert.Matches(@"QolGameTimer/Text : \d\d:\d\d", dumps[dumps.Length - 2]);
                // Switched off, the timer is gone.
                Assert.DoesNotContain("QolGameTimer", dumps.Last());
            }
        }

        /// <summary>
        /// Mode 2 in the GameFound options; the assertions expect the badge to read MAINFRAME.
        /// </summary>
        [Fact]
        public void GameModeBadgeNamesTheModeWithItsRulesUntilSwitchedOff()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // The badge is hovered before the dump so that its tooltip is in the scene.
                var run = Play(game, Opening(0, mode: 2), new[] { "wait 1", "hover QolGameMode", "dump" }, Switch("ModeBadge"), new[] { "dump" });
                // Length - 2 is the hovered dump, Last the one after the switch.
                var dumps = Dumps(run.Output);
                // The badge names the mode in a colour tag.
                Assert.Contains("QolGameMode/Text : <color=#FFD84A>MAINFRAME</color>", dumps[dumps.Length - 2]);
                // "\\n" is a literal backslash-n, matching how the dump prints the tooltip's line
                // breaks.
                Assert.Contains("TooltipCanvas/Tooltip/Text : MAINFRAME\\nAgents win by securing 3 nodes", dumps[dumps.Length - 2]);
                // The tooltip also lists the mode's roles.
                Assert.Contains("NUKER (hacker): if the agents secure 3 nodes, nukes one agent.", dumps[dumps.Length - 2]);
                // Switched off, the badge is gone.
                Assert.DoesNotContain("QolGameMode", dumps.Last());
            }
        }

        /// <summary>
        /// Checks the detailed vote history cells: team, leader and vote per player, one column per
        /// proposal, grouped by node.
        /// </summary>
        [Fact]
        public void DetailedVoteHistoryHasAColumnPerProposalUntilSwitchedOff()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Node 1: slot 3's proposal refused, slot 4's passed with three for and hacked;
                // node 2: slot 0's refused. F11 logs the tints, then the switch turns the table
                // off.
                var run = Play(game, Opening(3),
                    Proposal(1, 3, new[] { 3, 0 }, new[] { 3 }), Proposal(1, 4, new[] { 4, 1 }, new[] { 4, 1, 2 }), Mission(1, new[] { 4, 1 }, true),
                    Proposal(2, 0, new[] { 0, 1, 2 }, new[] { 0, 1 }), new[] { "wait 1", "dump", "key F11" }, Switch("DetailedVoteHistory"), new[] { "dump" });
                // Length - 2 is the table dump, Last the one after the switch.
                var dumps = Dumps(run.Output);
                // Keeps only the table lines and cuts each after "/Content/" (9 characters), so a
                // line reads like "Cell/Vote [vote_for]".
                string table = string.Join("\n", dumps[dumps.Length - 2].Split('\n').Where(l => l.Contains("QolVoteHistory/Table/Viewport/Content/"))
                    .Select(l => l.Substring(l.IndexOf("/Content/") + 9).Trim()));
                // Node 1: the refused proposal of slot 3, then the accepted one of slot 4; node 2: the refused one of slot 0.
                // Rows in number order (slots 3, 4, 0, 1, 2); a cell marks the team, the proposer and the vote.
                string Column(int p, params string[] cells) => $"P{p} [whitepixel]\nP{p}/N : {p}\n" + string.Join("\n", cells.Select(c => "Cell [whitepixel]" + c));
                // Each cell starts with "Cell [whitepixel]" and adds these lines for what applies
                // to that row.
                const string Team = "\nCell/OnMission [whitepixel]", Lead = "\nCell/Leader [whitepixel]", For = "\nCell/Vote [vote_for]", No = "\nCell/Vote [vote_against]";
                // Node 1, column 1 (slot 3's proposal, team {3, 0}, only slot 3 for), rows for
                // slots 3, 4, 0, 1, 2: team, lead and for; against; team and against; against;
                // against.
                Assert.Contains(Column(1, Team + Lead + For, No, Team + No, No, No), table);
                // Node 1, column 2 (slot 4, team {4, 1}, for 4, 1, 2): against; team, lead and
                // for; against; team and for; for.
                Assert.Contains(Column(2, No, Team + Lead + For, No, Team + For, For), table);
                // The table opens with node 1's header, labelled either "N1" or "Node 1".
                Assert.Matches(@"^Node1 \[whitepixel\]\nNode1/Text : N(ode )?1\n", table);
                // A separator comes before node 2's header.
                Assert.Contains("Separator [whitepixel]\nNode2 [whitepixel]", table);
                // The last column is slot 0's on node 2 (team {0, 1, 2}, for 0 and 1): against,
                // against, team, lead and for, team and for, team and against.
                Assert.EndsWith(Column(1, No, No, Team + Lead + For, Team + For, Team + No), table);
                // The F11 probe shows the tints: the column that went on the node takes the node's colour (hacked: red).
                Assert.Matches(@"P1 \[.*\] Image spr=whitepixel col=#FFFFFF0D", run.Log);
                // P2 is the column whose team went on node 1, which was hacked, so it takes that
                // node's tint, unlike the refused P1.
                Assert.Matches(@"P2 \[.*\] Image spr=whitepixel col=#ED1C25FF", run.Log);
                // Switched off, the mod's table is gone from the scene.
                Assert.DoesNotContain("QolVoteHistory", dumps.Last());
                // In its place the game's own vote history panel shows.
                Assert.Contains("VoteHistory/Panel/Player3", dumps.Last());
            }
        }

        /// <summary>
        /// The Esc panel: sound sliders, RESUME and LEAVE.
        /// </summary>
        [Fact]
        public void EscapeOpensTheModPanelWithSoundResumeAndLeave()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Three dumps: panel open; after dragging the music slider 1000 px left and
                // resuming; after Esc and LEAVE.
                var run = Play(game, Opening(0), new[]
                {
                    "key Escape", "dump", "drag QolSettings/Panel/GameBox/Sound/Sound_MUSIC/Slider -1000 0", "click QolSettings/Panel/GameBox/Actions/Resume",
                    "wait 1", "dump", "key Escape", "click QolSettings/Panel/GameBox/Actions/Leave", "wait 2", "dump",
                });
                // Length - 3 is the open panel, Length - 2 after resume, Last after leaving.
                var dumps = Dumps(run.Output);
                // \r is dropped so " : NAME\n" also matches Windows line endings.
                foreach (var s in new[] { "SOUND", "MASTER", "FX", "MUSIC", "VOICE" })
                    Assert.Contains(" : " + s + "\n", dumps[dumps.Length - 3].Replace("\r", ""));
                // The panel's own RESUME button is present.
                Assert.Contains("GameBox/Actions/Resume/Text : RESUME", dumps[dumps.Length - 3]);
                // The game's settings screen is not opened instead.
                Assert.DoesNotContain("Canvas/UI/SettingsScreen", dumps[dumps.Length - 3]);
                // The slider went to the far left: one save for the whole drag, when the panel closes.
                Assert.Single(Regex.Matches(run.Output, "Sound settings saved: master 1, fx 1, music 0, voice 1"));
                // After RESUME the panel is closed while the match goes on.
                Assert.DoesNotContain("QolSettings", dumps[dumps.Length - 2]);
                // The match is still on: the local seat is in the scene.
                Assert.Contains("PlayManager/Players/Guy0", dumps[dumps.Length - 2]);
                // LEAVE lands on the main menu.
                Assert.Contains("MainMenuScreen/txtTitle : MINDNIGHT", dumps.Last());
                // No match is left in the scene after leaving.
                Assert.DoesNotContain("PlayManager", dumps.Last());
            }
        }

        /// <summary>
        /// A game found but not started shows the loading screen with a Quality Of Life tip beside
        /// the game's own tip.
        /// </summary>
        [Fact]
        public void LoadingScreenBeforeAGameCarriesTheModTip()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Take(2) keeps only GameFound and Ada's spawn, so GameStart never comes and the
                // loading screen stays up for the dump.
                var run = Play(game, Opening(0).Take(2).ToArray(), new[] { "dump" });
                // The game's own tip is still shown.
                Assert.Contains("LoadingManager/tipText : TIP:", run.Output);
                // The mod's tip is added as a separate text under the canvas.
                Assert.Contains("Canvas/QolTip : <color=#3DD13D>Quality Of Life:</color> right-click a player to take notes", run.Output);
            }
        }

        /// <summary>
        /// The badge opens the mods panel, where a row switches a plugin off for the next start; in
        /// a match the badge is hidden.
        /// </summary>
        [Fact]
        public void ModBadgeOpensTheModsPanelAndHidesInAGame()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // MoreGamemodes' installed file, as GameFolder places it.
                string dll = Path.Combine(game.Root, "BepInEx", "plugins", "MoreGamemodes", "MoreGamemodes.dll");
                // The first dump has the panel open; the row click switches More Gamemodes off,
                // Close shuts the panel, and the last dump is inside a match.
                var run = Play(game, new[] { "click MindnightModBadges", "dump", "click Row_More Gamemodes v0.2.2", "click QolMods/Panel/Close" }, Opening(0), new[] { "dump" });
                // dumps[1] is the first dump.
                var dumps = Dumps(run.Output);
                // Each plugin is a row labelled with its name and version.
                Assert.Contains("QolMods/Panel/List/Row_More Gamemodes v0.2.2/Label : More Gamemodes v0.2.2", dumps[1]);
                // The Quality Of Life row is marked as the panel's own.
                Assert.Contains("Row_Quality Of Life v0.6.3  (this panel)", dumps[1]);
                // Switched off: the file is set aside for the next start.
                Assert.True(File.Exists(dll + ".disabled") && !File.Exists(dll));
                // The log confirms that the change waits for the next start.
                Assert.Contains("Mods panel: MoreGamemodes.dll off from the next start.", run.Log);
                // In a match the badge line is hidden.
                Assert.DoesNotContain("MindnightModBadges/QualityOfLife", dumps.Last());
            }
        }

        /// <summary>
        /// F11 writes one picture into the plugin's config folder.
        /// </summary>
        [Fact]
        public void ScreenshotKeyWritesAPicture()
        {
            // A fresh folder per test.
            using (var game = NewGame())
            {
                // Only F11 on the main menu; Play adds "quit".
                Play(game, new[] { "key F11" });
                // Directory.GetFiles throws if the screenshots folder was never created.
                var shots = Directory.GetFiles(Path.Combine(game.Root, "BepInEx", "config", "QualityOfLife", "screenshots"), "*.png");
                // Exactly one file for one key press.
                Assert.Single(shots);
                // The first four bytes are the start of the PNG file signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shots[0]).Take(4));
            }
        }
    }
}
