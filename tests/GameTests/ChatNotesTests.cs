/*
 * Runs the game through scripted commands to check chat timestamps, rejoin replays, chat size and
 * filter, the notes tab and player cards, the game log export and the saved session. Online
 * matches are fed as server messages, while offline ones start the test game from the menu.
 * Results come from dumps split at each root "Canvas" line, from "inspect" lines giving position,
 * size and font, and from session.json in the plugin's config folder. The session tests run the
 * game several times in one folder, so a later run reads what an earlier run saved.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GameTests
{
    // Quality Of Life's chat tools, notes and tags, the game log export and the saved session (issue 8).
    public class ChatNotesTests
    {
        // A 5-player game from the server (slot 0 is the local player, Ada); names as given.
        private static string[] Server(params string[] names) => new[]
        {
            "recv {\"Type\":\"GameFound\",\"PlayerNumber\":5,\"HackersAmount\":2,\"MissionInfo\":[2,3,2,3,3],\"MissionMinhacks\":[1,1,1,1,1],\"Hackers\":[],\"FirstPlayer\":0,\"MatchType\":1,\"Map\":0,\"Options\":{\"MaxPlayers\":5,\"GameMode\":0}}",
        }.Concat(names.Select((n, i) => "recv {\"Type\":\"SpawnPlayer\",\"Slot\":" + i + ",\"Color\":" + i + ",\"Username\":\"" + n + "\",\"IsLocal\":" + (i == 0 ? "true" : "false") + "}"))
         .Concat(new[] { "wait 2" }).ToArray();

        /// <summary>
        /// Names in slot order for Server, so slot 1 is Bo and shows as "2." in the game's
        /// numbering.
        /// </summary>
        private static readonly string[] Players = { "Ada", "Bo", "Cy", "Di", "Ed" };
        /// <summary>
        /// Starts a five-player offline game from the menu, with waits long enough for it to begin.
        /// </summary>
        private static readonly string[] Offline = { "click btnPlay", "wait 1", "click QolOfflineTest", "wait 1", "click P5", "click Start", "wait 8" };
        /// <summary>
        /// Escape followed by a wait toggles the settings panel, so a pair of these opens and then
        /// closes it around a click or drag.
        /// </summary>
        private static readonly string[] Panel = { "key Escape", "wait 0.5" };

        private static string Chat(int slot, string text) => "recv {\"Type\":\"ReceiveChat\",\"Slot\":" + slot + ",\"Message\":\"" + text + "\"}";
        /// <summary>
        /// Turns slot and text pairs into one replayed chat list, in order; an odd last element is
        /// dropped.
        /// </summary>
        private static string Replay(params object[] slotText) => "recv {\"Type\":\"MatchUpdate\",\"Chat\":[" + string.Join(",", Enumerable.Range(0, slotText.Length / 2)
            .Select(i => "{\"PlayerSlot\":" + slotText[2 * i] + ",\"Message\":\"" + slotText[2 * i + 1] + "\",\"ChatMessageType\":1}")) + "]}";
        private static string[] Cmds(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        private static string[] Dumps(string output) => Regex.Split(output, "^Canvas$", RegexOptions.Multiline);
        /// <summary>
        /// The time is put into the regex as it stands, so callers can pass \d\d:\d\d or a literal
        /// --:--, while the message text is escaped.
        /// </summary>
        private static string Line(string text, string time) => @"ChatLine : <color=#7A7A7A>\[" + time + @"\]</color> .*" + Regex.Escape(text) + "$";
        private static string Session(GameFolder g) => File.ReadAllText(Path.Combine(g.Root, "BepInEx", "config", "QualityOfLife", "session.json"));
        /// <summary>
        /// Takes the saved player object with that slot, up to its first closing brace.
        /// </summary>
        private static string Player(string session, int slot) => Regex.Match(session, "\\{\"Slot\":" + slot + ",[^}]*\\}").Value;

        // "inspect NAME: at X,Y size WxH font F" -> (at, size, font).
        private static string[] Inspect(string output, string name) => Regex.Matches(output, "^inspect " + Regex.Escape(name) + ": at (\\S+) size (\\S+) font (\\S+)$", RegexOptions.Multiline)
            .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToArray();

        /// <summary>
        /// Each test gets a fresh game folder with both plugins.
        /// </summary>
        private static GameFolder Game() => new GameFolder("001_QualityOfLife/QualityOfLife", "002_plugin/MoreGamemodes");

        [Fact]
        public void ChatLinesShowTheirTimeWithSecondsOnRequest()
        {
            using (var g = Game())
            {
                // Dumps the chat, turns on seconds in the panel, then dumps again.
                var run = g.Run(Cmds(Server(Players), "chat hello from me", "dump", Panel, "click Row_TimestampSeconds", Panel, "dump"));
                var dumps = Dumps(run.Output);
                // The first dump shows hh:mm and the last shows hh:mm:ss for the same line.
                Assert.Matches(new Regex(Line("Ada</noparse></color>: hello from me", @"\d\d:\d\d"), RegexOptions.Multiline), dumps[1]);
                Assert.Matches(new Regex(Line("Ada</noparse></color>: hello from me", @"\d\d:\d\d:\d\d"), RegexOptions.Multiline), dumps.Last());
            }
        }

        // A rejoin replays the whole chat: each replayed line takes the time of the next line we have with the same
        // sender and text (in order), the others show --:--, a sender slot nobody has included.
        [Fact]
        public void ReplayedChatKeepsKnownTimesAndMarksTheRestUnknown()
        {
            using (var g = Game())
            {
                // Live chat: Bo "ok", Cy "hi", Bo "ok". The replay then sends Bo ok, Cy hi, Di's
                // line, Bo ok, Bo ok and slot 9: the first, second and fourth match live lines in
                // order, and the fifth finds no third live "ok".
                var run = g.Run(Cmds(Server(Players), Chat(1, "ok"), Chat(2, "hi"), Chat(1, "ok"), "wait 1",
                    Replay(1, "ok", 2, "hi", 3, "said while you were away", 1, "ok", 1, "ok", 9, "from a slot nobody has"), "wait 0.5", "dump"));
                // The replay replaces what was shown, so the last dump holds its six lines and not
                // the nine received.
                var lines = Dumps(run.Output).Last().Split('\n').Where(l => l.Contains("/ChatLine : ")).ToArray();
                Assert.Equal(6, lines.Length);
                // "[" means a real hh:mm time is expected on that line; the others must show
                // --:--.
                string[] known = { "[", "[", "[--:--]", "[", "[--:--]", "[--:--]" };
                for (int i = 0; i < 6; i++)
                    Assert.True(known[i] == "[" ? Regex.IsMatch(lines[i], @"\[\d\d:\d\d\]") : lines[i].Contains(known[i]), lines[i]);
                Assert.EndsWith("[--:--]</color> from a slot nobody has", lines[5]);
                // The session keeps the unknown-time flag and an empty sender for slot 9.
                Assert.Contains("\"TimeKnown\":false,\"Slot\":9,\"From\":\"\",\"Message\":\"from a slot nobody has\"", Session(g));
            }
        }

        [Fact]
        public void ChatTextSizeSliderScalesTheChatLines()
        {
            using (var g = Game())
            {
                // 100 % of 80-200 in steps of 5: the handle moved by 10 of 24 steps of its 128 px track is 150 %.
                var run = g.Run(Cmds(Server(Players), "chat hello from me", "inspect ChatLine", Panel,
                    "drag Row_TextSize/Slider/Handle Slide Area/Handle 55 0", Panel, "inspect ChatLine"));
                // Takes the font field of each inspect line, read with the invariant culture so
                // the decimal point parses on any locale.
                var fonts = Inspect(run.Output, "ChatLine").Select(s => float.Parse(s.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(2, fonts.Length);
                // 55 px of the 128 px track is about 10.3 of 24 steps, which lands on step 10, 150
                // %; the font is then exactly 1.5 times the first.
                Assert.Equal(fonts[0] * 1.5f, fonts[1]);
                Assert.Contains("TextSize = 150", File.ReadAllText(Path.Combine(g.Root, "BepInEx", "config", "jalnodor.mindnight.qualityoflife.cfg")));
            }
        }

        [Fact]
        public void ChatResizeHandleGrowsTheChatUntilReset()
        {
            using (var g = Game())
            {
                const string chat = "Canvas/UI/ChatControl";
                // The chat is inspected at start, after a drag, after a double-click, after an
                // oversized drag, and after RESET CHAT SIZE in the panel.
                var run = g.Run(Cmds(Server(Players), "inspect " + chat, "drag QolChatResize 200 150", "inspect " + chat,
                    "dclick QolChatResize", "inspect " + chat, "drag QolChatResize 3000 3000", "inspect " + chat,
                    Panel, "click Row_RESET_CHAT_SIZE", Panel, "inspect " + chat));
                var sizes = Inspect(run.Output, chat).Select(s => s.Split(' ')[1]).ToArray();
                Assert.Equal(5, sizes.Length);
                int Width(string s) => int.Parse(s.Split('x')[0]);
                int Height(string s) => int.Parse(s.Split('x')[1]);
                Assert.True(Width(sizes[1]) > Width(sizes[0]) && Height(sizes[1]) > Height(sizes[0]), string.Join(" ", sizes));
                Assert.Equal(sizes[0], sizes[2]);   // double-click on the handle
                // 1344 = 0.70 × 1920 and 810 = 0.75 × 1080, so the run's screen is 1920×1080.
                Assert.Equal("1344x810", sizes[3]); // at most 70 % of the screen's width and 75 % of its height
                Assert.Equal(sizes[0], sizes[4]);   // RESET CHAT SIZE
            }
        }

        [Fact]
        public void ChatFilterShowsOnePlayersLines()
        {
            using (var g = Game())
            {
                // Filter_3 selects the third player, Cy at slot 2; then the right-click card's
                // OnlyChat selects Bo, and Filter_ALL clears it.
                var run = g.Run(Cmds(Server(Players), Chat(1, "Bo says"), Chat(2, "Cy says"), "dump", "click Filter_3", "dump",
                    "rclick Guy1/selectButton", "click OnlyChat", "dump", "click Filter_ALL", "dump"));
                var d = Dumps(run.Output);
                Assert.Contains("Filter_ALL/Text : ALL", d[1]);
                Assert.Contains("Filter_5/Text : 5", d[1]);
                bool Shown(string dump, string text) => Regex.IsMatch(dump, "/ChatLine : .*" + text + "$", RegexOptions.Multiline);
                // Filter numbers are 1-based, so Filter_3 keeps Cy's line and hides Bo's.
                Assert.True(!Shown(d[2], "Bo says") && Shown(d[2], "Cy says"), d[2]);
                Assert.True(Shown(d[3], "Bo says") && !Shown(d[3], "Cy says"), d[3]);
                // While a player filter is on, the card's button offers to show all chat again.
                Assert.Contains("QolNotesPopup/OnlyChat/Text : SHOW ALL CHAT", d[3]);
                Assert.True(Shown(d[4], "Bo says") && Shown(d[4], "Cy says"), d[4]);
            }
        }

        [Fact]
        public void NotesTabKeepsNotesForTheWholeGame()
        {
            using (var g = Game())
            {
                // Opens the notes tab, types two lines, then leaves it with btnTab and waits.
                var run = g.Run(Cmds(Server(Players), Chat(1, "Bo says"), "click QolNotesButton", "wait 0.5", "type watch Cy\\nand Di",
                    "dump", "click btnTab", "wait 4", "dump"));
                var d = Dumps(run.Output);
                Assert.Contains("ChatControl/QolNotesPanel/NotesInput : watch Cy\\nand Di", d[1]);
                // While the notes tab is open, the chat lines are not shown.
                Assert.DoesNotContain("ChatLine", d[1]);
                Assert.DoesNotContain("QolNotesPanel", d[2]);
                Assert.Contains("/ChatLine : ", d[2]);
                // The notes are kept in the session, so they outlast the tab.
                Assert.Contains("\"GlobalNotes\":\"watch Cy\\nand Di\"", Session(g));
            }
        }

        // Right-click a player: the card shows the nodes they went on, takes a tag and notes, and opens again where it was dragged.
        [Fact]
        public void NotesCardTagsPlayersAndKeepsItsPlace()
        {
            using (var g = Game())
            {
                // One round, with team 1 and 2 proposed, voted through and hacked on mission 1,
                // gives Bo a node before his card is opened, tagged, noted and dragged 150 px up.
                var run = g.Run(Cmds(Server(Players),
                    "recv {\"Type\":\"SelectPhaseStart\",\"Player\":0,\"NextPlayer\":1,\"Amount\":2,\"Duration\":30000,\"Mission\":1}",
                    "recv {\"Type\":\"SelectPhaseEnd\",\"Proposer\":0,\"SelectedTeam\":[1,2],\"Passed\":false}",
                    "recv {\"Type\":\"VotePhaseEnd\",\"VotesFor\":[0,1,2],\"VotesAgainst\":[3,4],\"Passed\":true}",
                    "recv {\"Type\":\"MissionPhaseEnd\",\"Mission\":1,\"Failed\":true,\"NumHacks\":1,\"Proposer\":0}",
                    "rclick Guy1/selectButton", "inspect QolNotesPopup", "click Tag_SUSPECT", "click QolNotesPopup/Notes", "type lied about n1",
                    "drag QolNotesPopup/Header 0 -150", "inspect QolNotesPopup", "dump",
                    "rclick Guy1/selectButton", "dump", "rclick Guy3/selectButton", "dump", "rclick Guy1/selectButton", "inspect QolNotesPopup", "wait 4"));
                var d = Dumps(run.Output);
                // The card's title shows Bo's number "2." and name in his colour.
                Assert.Contains("QolNotesPopup/Header/Title : 2. <color=#3FA6EE><noparse>Bo</noparse></color>", d[1]);
                Assert.Contains("QolNotesPopup/Nodes/N1/Label : n1", d[1]);
                Assert.Contains("QolNotesPopup/Notes : lied about n1", d[1]);
                // The SUSPECT tag shows on Bo's name as tag sprite 3, the same number the session
                // stores.
                Assert.Contains("Players/Guy1/txtUsername/QolTag [Qol_tag_3]", d[1]);
                // A second right-click on the same player closes the card.
                Assert.DoesNotContain("QolNotesPopup", d[2]);                    // the same player again closes it
                // Di was on no team, so his card has no node and empty notes.
                Assert.Contains("QolNotesPopup/Nodes/None : No node yet", d[3]);
                Assert.Contains("QolNotesPopup/Notes : \n", d[3] + "\n");
                // The place is kept in whole pixels.
                var at = Inspect(run.Output, "QolNotesPopup").Select(s => s.Split(' ')[0].Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
                Assert.Equal(new[] { at[0][0], at[0][1] - 150 }, at[1]);
                // Reopened, the card's x is within a pixel and its y exactly where it was dragged.
                Assert.True(System.Math.Abs(at[2][0] - at[1][0]) < 1 && at[2][1] == at[1][1], string.Join(" ", at.Select(a => a[0] + "," + a[1])));
                // Tag, notes and the flag for a dragged place are saved on the player's session
                // entry.
                Assert.Matches("\"Tag\":3,\"Notes\":\"lied about n1\",\"PopupPlaced\":true", Player(Session(g), 1));
            }
        }

        // The offline game played to the end (F9), then EXPORT CHAT and OPEN FOLDER on the end screen.
        [Fact]
        public void ExportWritesTheGameLogWithoutCodedLines()
        {
            using (var g = Game())
            {
                g.Env["HOME"] = Path.Combine(g.Root, "home");
                // Sends the local chat, a !verify line, a [QOL] line with sixteen code characters
                // and a [QOL] line of plain words, then tags two players, writes notes and plays
                // to the end.
                var run = g.Run(Cmds(Offline, "chat hello from me", Chat(2, "!verify ABC123XYZ"), Chat(3, "[QOL] ZZZZZZZZZZZZZZZZ"), Chat(3, "[QOL] not a code"),
                    "rclick Guy1/selectButton", "click Tag_SUSPECT", "click QolNotesPopup/Notes", "type lied about n1",
                    "rclick Guy2/selectButton", "click Tag_TRUST", "click QolNotesButton", "wait 0.5", "type watch 2 and 3",
                    "click btnTab", "wait 3", "key F9", "wait 2", "click QolExportButton", "wait 0.5", "click QolExportFolder"));
                // The export logs its path, which the rest of the test reads.
                string path = Regex.Match(run.Log, "Exported game log: (.*)").Groups[1].Value.Trim();
                Assert.StartsWith(Path.Combine(g.Env["HOME"], "MINDNIGHT QualityOfLife", ""), path);
                // The file name is the date and time followed by the map name, RANDOM in this
                // game.
                Assert.Matches(@"\d{4}-\d\d-\d\d_\d\d-\d\d_RANDOM\.txt$", path);
                string log = File.ReadAllText(path), session = Session(g);
                // Offline names come from the game itself, so they are read back from the saved
                // session by slot.
                string Name(int slot) => Regex.Match(Player(session, slot), "\"Name\":\"([^\"]*)\"").Groups[1].Value;
                Assert.Contains("Result   : ", log);
                // Each player line gives number, name, role and tag.
                Assert.Matches(@"   2\. " + Name(1) + @" +(AGENT|HACKER) +tag: SUSPECT\r?\n", log);
                Assert.Matches(@"   3\. " + Name(2) + @" +(AGENT|HACKER) +tag: TRUST\r?\n", log);
                // Each chat line in the log has a [hh:mm:ss] time, a +dd:dd stamp, then the
                // player's number and name.
                Assert.Matches(@"\[\d\d:\d\d:\d\d\] \+\d\d:\d\d +\d\. [^:]+: hello from me", log);
                Assert.Contains("[QOL] not a code", log);
                // The !verify line and the sixteen-character [QOL] line are left out, while the
                // plain-word [QOL] line stays.
                Assert.DoesNotContain("!verify", log);
                Assert.DoesNotContain("ZZZZ", log);
                // Notes: the game's, then each tagged or noted player; a tag without notes has no note lines.
                Assert.Contains("NOTES\n  Global:\n    watch 2 and 3\n  2. " + Name(1) + " [SUSPECT]:\n    lied about n1\n  3. " + Name(2) + " [TRUST]:\n", log.Replace("\r", ""));
                // OPEN FOLDER opens the log's folder as a file URL with spaces written as %20.
                Assert.Contains("Application.OpenURL: file://" + Path.GetDirectoryName(path).Replace(" ", "%20"), run.Output);
            }
        }

        // Quit in the middle of an offline game (its host bans GAME TIMER), start again and rejoin it: the server
        // sends the match and its chat; notes, tags, chat times and bans come back.
        [Fact]
        public void RejoiningTheSameMatchAfterARestartRestoresTheSession()
        {
            using (var g = Game())
            {
                Directory.CreateDirectory(Path.Combine(g.Root, "BepInEx", "config"));
                // Mask 8 bans GAME TIMER only, so the saved session must carry the host's bans as
                // well.
                File.WriteAllText(Path.Combine(g.Root, "BepInEx", "config", "jalnodor.mindnight.qualityoflife.cfg"), "[Tournament]\nBannedFeatures = 8\n");
                g.Run(Cmds(Offline, "chat hello from me", "rclick Guy1/selectButton", "click Tag_SUSPECT", "click QolNotesPopup/Notes", "type lied",
                    "click QolNotesButton", "wait 0.5", "type watch 2", "click btnTab", "wait 4", "quit"));
                // The first run quit mid-game, so the session holds an unfinished match.
                string saved = Session(g);
                Assert.Contains("\"Bans\":8,", saved);
                var players = Enumerable.Range(0, 5).Select(i => Player(saved, i)).ToArray();
                // Reads a saved field's value, quoted or not, up to the next quote or comma.
                string Field(string p, string key) => Regex.Match(p, "\"" + key + "\":\"?([^\",]*)").Groups[1].Value;
                // The offline local player is saved under the name "Player"; its slot is marked
                // local in the rejoin.
                int me = players.ToList().FindIndex(p => Field(p, "Name") == "Player");

                // Rebuilds the same match from the saved colours and names, with the local slot
                // marked, then replays one line from the local player and one from the next slot.
                var run = g.Run(Cmds("recv {\"Type\":\"GameFound\",\"PlayerNumber\":5,\"MatchType\":1,\"Map\":0,\"FirstPlayer\":0,\"Options\":{\"MaxPlayers\":5}}",
                    players.Select((p, i) => "recv {\"Type\":\"SpawnPlayer\",\"Slot\":" + i + ",\"Color\":" + Field(p, "Color") + ",\"Username\":\"" + Field(p, "Name") + "\",\"IsLocal\":" + (i == me ? "true" : "false") + "}").ToArray(),
                    "wait 2", Replay(me, "hello from me", (me + 1) % 5, "said while you were away"), "wait 0.5", "dump", "rclick Guy1/selectButton", "dump", "quit"));
                var d = Dumps(run.Output);
                // The log confirms the session was matched and restored, along with its GAME TIMER
                // ban.
                Assert.Contains("Game: 5 players on RANDOM, saved session restored.", run.Log);
                Assert.Contains("Tournament rules: banned GAME TIMER.", run.Log);
                Assert.DoesNotContain("QolGameTimer", d[1]);
                Assert.Matches(new Regex(Line("Player</noparse></color>: hello from me", @"\d\d:\d\d"), RegexOptions.Multiline), d[1]);
                // The replayed line that was never shown before gets --:--, while the local line
                // keeps a real time.
                Assert.Matches(new Regex(Line("</noparse></color>: said while you were away", "--:--"), RegexOptions.Multiline), d[1]);
                Assert.Contains("Players/Guy1/txtUsername/QolTag [Qol_tag_3]", d[1]);
                Assert.Contains("QolNotesPopup/Notes : lied", d[2]);
                Assert.Contains("\"GlobalNotes\":\"watch 2\"", Session(g));
            }
        }

        // The saved session comes back only for the same match (map, slots and names) and while it is not over.
        [Fact]
        public void OnlyTheSameUnfinishedMatchGetsTheSavedSession()
        {
            using (var g = Game())
            {
                // Tags Bo, waits so the session can be saved, and quits.
                string[] tag = { "rclick Guy1/selectButton", "click Tag_SUSPECT", "wait 4", "quit" };
                g.Run(Cmds(Server(Players), tag));
                // A different fifth name makes it another match, so no saved tag comes back.
                var other = g.Run(Cmds(Server("Ada", "Bo", "Cy", "Di", "Eve"), "dump", "quit"));
                Assert.Contains("Game: 5 players on RANDOM.", other.Log);
                Assert.DoesNotContain("QolTag [", other.Output);

                // Only the right-click and tag are used here, then the game ends, so the saved
                // session is marked as ended.
                g.Run(Cmds(Server(Players), tag.Take(2).ToArray(), "recv {\"Type\":\"GameEnd\",\"Hacked\":true,\"Roles\":[]}", "wait 1", "quit"));
                Assert.Contains("\"Ended\":true", Session(g));
                // The same players again, but the saved match is over, so nothing is restored.
                var again = g.Run(Cmds(Server(Players), "dump", "quit"));
                Assert.Contains("Game: 5 players on RANDOM.", again.Log);
                Assert.DoesNotContain("QolTag [", again.Output);
            }
        }
    }
}
