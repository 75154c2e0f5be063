/*
 * Drives the game, with Quality Of Life and More Gamemodes installed, through scripted command
 * lists and checks its dumps, log and files for the features around a match. Each test builds a
 * command list from the shared lines and helpers and runs it with GameFolder.Run. It then splits
 * the output into dumps at each root "Canvas" line and counts or searches lines with multiline
 * regexes. The rules codec, the ban mask texts and the version compare are checked directly, the
 * last through reflection on a private static method.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using QualityOfLife;
using Xunit;

namespace GameTests
{
    // Quality Of Life around the game: lobby rules (host, guest, in game, file), the update guard, the login fix, country flags.
    public class AroundGameTests
    {
        /// <summary>
        /// Plugin folders handed to GameFolder: Quality Of Life first, then More Gamemodes, which
        /// some tests need to hide its own coded lines.
        /// </summary>
        private const string Qol = "001_QualityOfLife/QualityOfLife", Mg = "002_plugin/MoreGamemodes";
        // What a host's QoL Rules panel announces for PLAYER NUMBERS, GAME TIMER and OTHER MODS.
        private const string Rules = "[QOL] WP6ZVKYJ7CNB2T43";
        /// <summary>
        /// Both ids also name the profile pages and the country cache keys in the flags test, so
        /// the lobby, the game and the cache all refer to the same two players.
        /// </summary>
        private const string HostId = "76561198000000002", MyId = "76561198000000001";
        private const string Host = "{\"Nickname\":\"Hostie\",\"SteamId\":\"" + HostId + "\",\"Host\":true}";
        /// <summary>
        /// A server lobby message in which the local player is not host; the nested Host object
        /// marks Hostie as host.
        /// </summary>
        private const string GuestLobby = "recv {\"Type\":\"LobbyInfo\",\"Host\":false,\"LobbyID\":\"L1\",\"Players\":[" + Host
            + ",{\"Nickname\":\"Player\",\"SteamId\":\"" + MyId + "\"}]}";
        /// <summary>
        /// Opens a custom lobby as host and the QoL Rules panel; the short wait lets the lobby
        /// build before its button is clicked.
        /// </summary>
        private static readonly string[] HostLobby = { "click btnPlay", "click CustomGames", "wait 0.3", "click QolRules" };
        /// <summary>
        /// Starts the offline test game and dumps once it has run five seconds.
        /// </summary>
        private static readonly string[] Sandbox = { "click btnPlay", "click QolOfflineTest", "wait 0.3", "click Start", "wait 5", "dump" };
        /// <summary>
        /// An unhacked end of game, which later tests need before the end screen can be continued.
        /// </summary>
        private const string GameEnd = "recv {\"Type\":\"GameEnd\",\"Hacked\":false}";

        /// <summary>
        /// Wraps text as a lobby message sent by the host, so a test can feed the guest a plain
        /// line and the coded rules line the same way.
        /// </summary>
        private static string LobbyLine(string text) => "recv {\"Type\":\"LobbyMessage\",\"Message\":\"" + text + "\",\"Sender\":" + Host + "}";
        private static string Chat(int slot, string text) => "recv {\"Type\":\"ReceiveChat\",\"Slot\":" + slot + ",\"Message\":\"" + text + "\"}";

        // A 5-player custom game; "Hostie" has slot 0, the local "Player" slot 1.
        private static string[] Game(int naming) => new[]
        {
            "recv {\"Type\":\"GameFound\",\"PlayerNumber\":5,\"HackersAmount\":2,\"MissionInfo\":[2,3,2,3,3],\"MissionMinhacks\":[1,1,1,1,1],\"Hackers\":[],"
                + "\"FirstPlayer\":0,\"MatchType\":1,\"Map\":0,\"Options\":{\"MaxPlayers\":5,\"GameMode\":0,\"NamingConvention\":" + naming + "}}",
        }.Concat(new[] { "Hostie", "Player", "Cy", "Di", "Ed" }.Select((n, i) =>
            "recv {\"Type\":\"SpawnPlayer\",\"Slot\":" + i + ",\"Color\":" + i + ",\"Username\":\"" + n + "\",\"IsLocal\":" + (i == 1 ? "true" : "false") + "}"))
            .Concat(new[] { "wait 1.2" }).ToArray();

        /// <summary>
        /// Flattens strings and string arrays into one command list, in order; any other argument
        /// type fails the cast.
        /// </summary>
        private static string[] Cmds(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();

        // Each dump starts at the scene's root "Canvas": [1] is the first dump.
        private static string[] Dumps(string output) => Regex.Split(output, "^Canvas$", RegexOptions.Multiline);

        /// <summary>
        /// Counts matches per line, so a pattern anchored with ^ or $ counts lines.
        /// </summary>
        private static int Lines(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.Multiline).Count;

        /// <summary>
        /// Path of the plugin config that the rules tests write before a run and read after it.
        /// </summary>
        private static string Config(GameFolder g) => Path.Combine(g.Root, "BepInEx", "config", "jalnodor.mindnight.qualityoflife.cfg");

        private static void WriteConfig(GameFolder g, string text)
        {
            // The config folder may not exist before the game's first run, so it is created before
            // the write.
            Directory.CreateDirectory(Path.GetDirectoryName(Config(g)));
            File.WriteAllText(Config(g), text);
        }

        [Fact]
        public void HostRulesAreSavedAndAnnouncedAsOneCodedLobbyLine()
        {
            // BanAll then AllowAll leaves nothing banned, so after the two row clicks exactly CHAT
            // RESIZE and OTHER MODS are banned.
            using (var g = new GameFolder(Qol, Mg))
            {
                var run = g.Run(Cmds(HostLobby, "click BanAll", "dump", "click AllowAll", "click Row_CHAT RESIZE", "click Row_OTHER MODS",
                    "click Done", "wait 1.5", "dump"));
                // Dump 1 is taken with everything banned: all 12 bans are counted and OTHER MODS
                // shows unchecked.
                Assert.Contains("Functions/QolRules/Text : QoL Rules (12)", Dumps(run.Output)[1]);
                Assert.Contains("Row_OTHER MODS/Check [Qol_check_off]", Dumps(run.Output)[1]);
                Assert.Contains("Functions/QolRules/Text : QoL Rules (2)", Dumps(run.Output)[2]);
                Assert.DoesNotContain("QolOverlay/QolRules/Panel", Dumps(run.Output)[2]);
                // Exactly one coded line goes to the server once Done is clicked, and it is made
                // of 16 characters after the prefix.
                Assert.Equal(1, Lines(run.Output, @"^sent \{""Type"":""LobbyMessage"",""Message"":""\[QOL\] [0-9A-Z]{16}"""));
                Assert.Equal(0, Lines(run.Output, @"ChatLine : .*\[QOL\]"));   // the server's echo stays out of the lobby chat
                string cfg = File.ReadAllText(Config(g));
                // CHAT RESIZE is feature bit 8, so the feature mask is 256; OTHER MODS is mod bit
                // 1, so the mod mask is 2.
                Assert.Contains("BannedFeatures = 256", cfg);
                Assert.Contains("BannedMods = 2", cfg);
            }
        }

        [Fact]
        public void GuestSeesTheHostsRulesReadOnlyAndNotItsCodedLine()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                // The QolRules button is clicked after the coded line arrives; the first dump,
                // taken before it, must not have the button.
                var run = g.Run(GuestLobby, "wait 0.2", "dump", LobbyLine("hello lobby"), LobbyLine(Rules), "click QolRules", "dump");
                // The ( \[|$) ending matches the button's own line and no child path, so one match
                // means the button appears in the second dump only.
                Assert.Equal(1, Lines(run.Output, @"Functions/QolRules( \[|$)"));   // no button before the host's rules
                Assert.Contains("Functions/QolRules/Text : QoL Rules (3)", run.Output);
                Assert.Contains("QolRules/Panel/Text : QoL RULES (set by the host)", run.Output);
                Assert.Contains("QolRules/Panel/Buttons/Close", run.Output);
                Assert.DoesNotContain("HostButtons", run.Output);
                Assert.Contains("ChatLine : Hostie: hello lobby", run.Output);
                // The coded line itself never reaches the chat, while the plain lobby line does.
                Assert.DoesNotContain(Rules, run.Output);
            }
        }

        [Fact]
        public void RulesApplyInTheLobbysGameTurnOtherModsOffAndEndWithIt()
        {
            using (var g = new GameFolder(Qol, Mg, "tests/OtherMod/OtherMod"))
            {
                // A third plugin, Other Mod, logs what it sees; the host bans PLAYER NUMBERS, GAME
                // TIMER and OTHER MODS, plays the lobby's game, and sends chat and F8 before and
                // after a one-second wait.
                var run = g.Run(Cmds(HostLobby, "click Row_PLAYER NUMBERS", "click Row_GAME TIMER", "click Row_OTHER MODS", "click Done",
                    "wait 1.2", Game(0), "dump", Chat(2, "before"), "key F8", "wait 1", Chat(2, "after"), Chat(2, "[MG] 0123456789ABCDEF"),
                    "key F8", "key Escape", "dump", "key Escape", GameEnd, "click btnContinueToEndScreen", "wait 1.5"));
                string[] d = Dumps(run.Output);
                Assert.Contains("Tournament rules sent: banned PLAYER NUMBERS, GAME TIMER, OTHER MODS.", run.Log);
                // The first dump, right after the game starts, still shows player numbers and the
                // timer; the bans show only in the second, later dump.
                Assert.Contains("Guy0/txtUsername : 1. ", d[1]);
                Assert.Contains("TopDashboard/QolGameTimer", d[1]);
                Assert.Contains("Guy0/txtUsername : <color", d[2]);
                Assert.DoesNotContain("QolGameTimer", d[2]);
                // Banned rows are struck through in the panel that Escape opens.
                Assert.Contains("Row_Numbers/Label/Strike", run.Output);
                Assert.Contains("Row_Timer/Label/Strike", run.Output);
                // Other Mod's patch and Update stop; More Gamemodes still hides its coded line.
                Assert.Contains("other mods turned off: Other Mod.", run.Log);
                Assert.Contains("Other Mod saw: before", run.Log);
                Assert.DoesNotContain("Other Mod saw: after", run.Log);
                // Other Mod reacts to the first F8, before the wait, and not to the second.
                Assert.Equal(1, Lines(run.Log, "Other Mod: F8"));
                Assert.DoesNotContain("0123456789ABCDEF", run.Output);
                // After the game ends and its end screen is left, the rules are reported as
                // lifted.
                Assert.Contains("Tournament rules: everything allowed.", run.Log);
            }
        }

        [Fact]
        public void OfflineTestGameAppliesTheHostRulesOfTheConfig()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                // Mask 9 is bits 0 and 3, PLAYER NUMBERS and GAME TIMER, as the next assert's log
                // line names them; no mods are banned.
                WriteConfig(g, "[Tournament]\nBannedFeatures = 9\nBannedMods = 0\n");
                var run = g.Run(Sandbox);
                Assert.Contains("Tournament rules: banned PLAYER NUMBERS, GAME TIMER.", run.Log);
                Assert.Contains("PlayManager/Players/Guy0/txtUsername : <color", run.Output);
                Assert.DoesNotContain("QolGameTimer", run.Output);
            }
        }

        [Fact]
        public void RulesFileExportsAndImportsIgnoringUnknownLabels()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                g.Env["HOME"] = Path.Combine(g.Root, "home");   // Documents under Mono
                string file = Path.Combine(g.Root, "home", "MINDNIGHT QualityOfLife", "QoL rules.txt");
                // The first run bans HAMMER ICON and OTHER MODS, then exports them by label to the
                // rules file.
                g.Run(Cmds(HostLobby, "click Row_HAMMER ICON", "click Row_OTHER MODS", "click Export"));
                string text = File.ReadAllText(file);
                Assert.Contains("Banned features: HAMMER ICON", text);
                Assert.Contains("Banned mods: OTHER MODS", text);

                // The import text mixes case ("chat resize"), an unknown feature and an unknown
                // line; only the known labels may count.
                File.WriteAllText(file, "Banned features: GAME TIMER, chat resize, SUPER SPEED\nFavourite colour: red\nBanned mods: none\n");
                var run = g.Run(Cmds(HostLobby, "click Import", "wait 1.5", "dump"));
                // Only the two known features are imported, and the label is matched regardless of
                // case.
                Assert.Contains("Rules imported: banned GAME TIMER, CHAT RESIZE.", run.Log);
                Assert.Contains("Functions/QolRules/Text : QoL Rules (2)", run.Output);
                // GAME TIMER bit 3 plus CHAT RESIZE bit 8 gives 8 + 256 = 264, and "none" clears
                // the mods that the first run banned.
                Assert.Contains("BannedFeatures = 264", File.ReadAllText(Config(g)));
                Assert.Contains("BannedMods = 0", File.ReadAllText(Config(g)));
            }
        }

        [Fact]
        public void UpdateRequiredShowsOnlyForANewerVersionInAReadableManifest()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                string manifest = Path.Combine(g.Root, "web", "cyralin.pages.dev", "manifest.json");
                Directory.CreateDirectory(Path.GetDirectoryName(manifest));
                // A cut-off manifest cannot be parsed: the check logs it and blocks nothing.
                File.WriteAllText(manifest, "{\"mods\":[{\"id\":\"QualityOfLife\",");
                var run = g.Run("wait 1", "dump");
                Assert.Contains("Update check: unreadable manifest", run.Log);
                Assert.DoesNotContain("QolUpdateRequired", run.Output);

                // The installed plugin reports v0.6.3, so 0.7.0 is newer and blocks, while More
                // Gamemodes' 0.2.2 does not appear as outdated.
                File.WriteAllText(manifest, "{\"mods\":[{\"id\":\"QualityOfLife\",\"name\":\"Quality Of Life\",\"version\":\"0.7.0\"},"
                    + "{\"id\":\"MoreGamemodes\",\"name\":\"More Gamemodes\",\"version\":\"0.2.2\"}]}");
                run = g.Run("wait 1", "click btnPlay", "dump");
                Assert.Contains("QolUpdateRequired/Panel/Text : UPDATE REQUIRED", run.Output);
                // The blocker takes the click on btnPlay, so the play menu never opens.
                Assert.DoesNotContain("Canvas/PlayMenu", run.Output);   // nothing under the blocker opens
                Assert.Contains("Quality Of Life v0.6.3 (latest: v0.7.0)", run.Output);
                Assert.DoesNotContain("More Gamemodes v0.2.2 (latest", run.Output);

                // The launcher's PLAY ANYWAY marker lets this launch through.
                File.WriteAllText(Path.Combine(g.Root, "BepInEx", "config", "QualityOfLife", "outdated-ok.txt"), DateTime.UtcNow.Ticks.ToString());
                // With the marker file present, the same manifest no longer raises the blocker.
                run = g.Run("wait 1", "dump");
                Assert.Contains("the launcher allowed this launch", run.Log);
                Assert.DoesNotContain("QolUpdateRequired", run.Output);
            }
        }

        [Fact]
        public void LoginWaitsForTheSteamTicketAndRetriesRefusals()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                const string refused = "recv {\"Type\":\"AuthorizationResponse\",\"Success\":false}";
                // Four refusals are queued; the fix retries each, so five requests are sent in
                // all.
                var run = g.Run("dump", refused, refused, refused, refused, "wait 1.5");
                Assert.Contains("ConnectingScreen/txtStatus : CONNECTING...", run.Output);   // still held at the first dump
                // The connecting screen is dumped before the first authorization request appears,
                // so the request waits for the ticket.
                Assert.True(run.Output.IndexOf("ConnectingScreen/txtStatus") < run.Output.IndexOf("sent {\"Type\":\"AuthorizationRequest\""));
                Assert.Contains("Auth fix: Steam validated the ticket", run.Log);
                Assert.Contains("Logged in (after 4 refused attempt(s)).", run.Log);   // the game alone gives up at the 4th
                Assert.Equal(5, Lines(run.Output, "^sent \\{\"Type\":\"AuthorizationRequest\""));

                // With LoginFix off, the request goes out at once and no connecting screen or fix
                // log appears.
                WriteConfig(g, "[Network]\nLoginFix = false\n");
                run = g.Run("dump");
                Assert.DoesNotContain("ConnectingScreen", run.Output);   // sent at once, logged in before the first command
                Assert.DoesNotContain("Auth fix", run.Log);
            }
        }

        [Fact]
        public void CountryFlagsComeFromSteamProfilesExceptUnderAnonymousNames()
        {
            using (var g = new GameFolder(Qol, Mg))
            {
                string profiles = Path.Combine(g.Root, "web", "steamcommunity.com", "profiles");
                Directory.CreateDirectory(profiles);
                // The host's profile page carries a country flag image; the local player's page
                // has none.
                File.WriteAllText(Path.Combine(profiles, HostId), "<img src=\"https://x/images/countryflags/fr.gif\"> France");
                File.WriteAllText(Path.Combine(profiles, MyId), "<html>no location on this profile</html>");
                // Lobby dump, dump of a game with naming convention 0, then a second game with
                // naming convention 3, which the log reports as anonymous names.
                var run = g.Run(Cmds(GuestLobby, "wait 0.3", "dump", Game(0), "dump", GameEnd, "click btnContinueToEndScreen", "wait 1.5",
                    Game(3), "dump"));
                string[] d = Dumps(run.Output);
                // In the lobby only the host's panel gets a flag, since the local profile shows no
                // country.
                Assert.Equal(1, Lines(d[1], @"LobbyUserPanel/QolFlag/Flag( \[|$)"));
                // In game the host at slot 0 shows a flag, while the local player at slot 1 does
                // not.
                Assert.Contains("Guy0/txtUsername/QolFlag", d[2]);
                Assert.DoesNotContain("Guy1/txtUsername/QolFlag", d[2]);
                Assert.DoesNotContain("QolFlag", d.Last());
                Assert.Contains("anonymous names (AllAnonymous), no flags in game", run.Log);
                string cache = File.ReadAllText(Path.Combine(g.Root, "BepInEx", "config", "QualityOfLife", "countries.json"));
                // Both lookups are cached, the profile without a country as an empty code, so a
                // missing country is stored rather than looked up again.
                Assert.Contains("\"" + HostId + "\":{\"cc\":\"fr\"", cache);
                Assert.Contains("\"" + MyId + "\":{\"cc\":\"\"", cache);

                run = g.Run(Sandbox);   // 7 players: the 6 bots show made-up countries
                // The same ( \[|$) ending counts each flag node once, not its children.
                Assert.Equal(6, Lines(run.Output, @"txtUsername/QolFlag( \[|$)"));
            }
        }

        [Fact]
        public void RulesCodecCarriesBansBothWaysUnderItsKeyOnly()
        {
            // Codec with the tournament prefix, the rules key and version 1; decoding needs the
            // same key and a kind this version knows.
            var codec = new QolCodec(Tournament.Prefix, "MINDNIGHT/QualityOfLife/Rules/v1", 1);
            byte kind, d0, d1, d2, d3;
            Assert.True(codec.Decode(Rules, out kind, out d0, out d1, out d2, out d3));
            // Kind 1 carries the feature mask 9 in d0 and the mod mask 2 in d2.
            Assert.Equal(new byte[] { 1, 9, 0, 2, 0 }, new[] { kind, d0, d1, d2, d3 });
            string line = codec.Encode(1, 0x01, 0x04, 0x02, 0);
            // The code alphabet leaves out I, L, O and U.
            Assert.Matches(@"^\[QOL\] [0-9A-HJKMNP-TV-Z]{16}$", line);
            // The body still decodes after being lowercased, so only the prefix's case matters.
            Assert.True(codec.Decode(line.ToLowerInvariant().Replace("[qol]", "[QOL]"), out kind, out d0, out d1, out d2, out d3));
            Assert.Equal(new byte[] { 1, 1, 4, 2, 0 }, new[] { kind, d0, d1, d2, d3 });
            // The same line under another key does not decode.
            Assert.False(new QolCodec(Tournament.Prefix, "another key", 1).Decode(Rules, out kind, out d0, out d1, out d2, out d3));
            Assert.False(codec.Decode(new QolCodec(Tournament.Prefix, "MINDNIGHT/QualityOfLife/Rules/v1", 2).Encode(2, 0, 0, 0, 0),
                out kind, out d0, out d1, out d2, out d3));   // a kind this version does not know
            // Cut to 20 characters, the line keeps only 14 of its 16 code characters and is
            // refused.
            Assert.False(codec.Decode(Rules.Substring(0, 20), out kind, out d0, out d1, out d2, out d3));
        }

        [Fact]
        public void BanMaskBitsNameTheFeaturesAndUnknownBitsCountForNothing()
        {
            // Feature mask 9 gives PLAYER NUMBERS and GAME TIMER, mod mask 2 gives OTHER MODS,
            // listed features first.
            Assert.Equal("PLAYER NUMBERS, GAME TIMER, OTHER MODS", Tournament.Describe(9, 2));
            Assert.Equal("CHAT RESIZE", Tournament.Describe(1 << (int)Ban.ChatResize, 1));   // mod bit 0 is no mod
            // With every bit set in both masks only 12 bans are counted, so bits without a feature
            // or mod add nothing.
            Assert.Equal(12, Tournament.Count(-1, -1));
            Assert.Equal("nothing", Tournament.Describe(0, 0));
        }

        [Fact]
        public void UpdateGuardComparesVersionsAsNumbers()
        {
            // Older is private and static, so the test reaches it through reflection and invokes
            // it with a null target.
            var older = typeof(UpdateGuard).GetMethod("Older", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string, bool> Older = (a, b) => (bool)older.Invoke(null, new object[] { a, b });
            Assert.True(Older("0.6.3", "0.7.0"));
            // Compared part by part as numbers, 9 < 10, so 0.6.9 is older than 0.6.10, which a
            // text compare would not give.
            Assert.True(Older("0.6.9", "0.6.10"));
            Assert.False(Older("0.6.10", "0.6.9"));
            Assert.False(Older("0.6.3", "0.6.3"));
            Assert.False(Older("0.6.3", "latest"));   // unreadable: nothing blocked
        }
    }
}
