using System.Linq;
using Xunit;

namespace GameTests
{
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

        [Fact]
        public void MoreGamemodesLoadsAndHidesItsCodedChatInAGame()
        {
            using (var game = new GameFolder("002_plugin/MoreGamemodes"))
            {
                var run = game.Run(Game);
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("More Gamemodes 0.2.2 by Jalnodor loaded.", run.Log);
                Assert.Equal(5, run.Output.Split('\n').Count(l => l.Contains("/Players/Guy") && l.Contains("/txtUsername : ")));
                Assert.Contains("hello agents", run.Output);
                Assert.DoesNotContain("0123456789ABCDEF", run.Output);
            }
        }

        [Fact]
        public void DisabledDoorstopLoadsNoPlugin()
        {
            using (var game = new GameFolder("002_plugin/MoreGamemodes"))
            {
                game.SetDoorstop(false);
                var run = game.Run(Game);
                Assert.Equal("", run.Log);
                Assert.Contains("[MG] 0123456789ABCDEF", run.Output);
            }
        }
    }
}
