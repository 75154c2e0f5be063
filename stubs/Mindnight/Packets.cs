// Stand-in for MINDNIGHT's packets. Each carries its kind in "Type", so NetworkManager.OnMessage can dispatch
// the JSON; the split between the namespaces follows the files that import them, not the names.
using System.Collections.Generic;
using Mindnight.Data;
using Mindnight.Packets;

namespace Mindnight.Packets
{
    public interface IPacket { }
}

namespace Mindnight.Packets.Data
{
    // Only imported by 001; a namespace exists once a type lives in it.
    internal static class Placeholder { }
}

namespace Mindnight.Packets.Clientbound
{
    public class AuthorizationRequestPacket : IPacket { public string Type = "AuthorizationRequest"; public string SteamId, Ticket; }
    public class AuthorizationResponsePacket : IPacket { public string Type = "AuthorizationResponse"; public bool Success = true; }
    public class LobbyInfoPacket : IPacket { public string Type = "LobbyInfo"; public bool Host; public string LobbyID; public LobbyPlayer[] Players = new LobbyPlayer[0]; public GameOptions GameOptions = new GameOptions(); }
    public class GameFoundPacket : IPacket
    {
        public string Type = "GameFound";
        public int PlayerNumber, HackersAmount, FirstPlayer;
        public bool Hacker, VoiceChat;
        public GuyRole GuyRole;
        public int[] MissionInfo, MissionMinhacks, Hackers;
        public MatchType MatchType;
        public Map Map;
        public GameOptions Options;
    }
    public class SpawnPlayerPacket : IPacket { public string Type = "SpawnPlayer"; public int Slot, Color; public string Username, Skin; public bool Female, IsLocal; }
    public class GameStartPacket : IPacket { public string Type = "GameStart"; public int[] Disconnected, AFK; }
    public class MatchUpdatePacket : IPacket { public string Type = "MatchUpdate"; public List<ChatMessage> Chat = new List<ChatMessage>(); }
    public class TalkPhaseStartPacket : IPacket { public string Type = "TalkPhaseStart"; public int Duration; }
    public class TalkPhaseEndPacket : IPacket { public string Type = "TalkPhaseEnd"; }
    public class UpdateSelectPacket : IPacket { public string Type = "UpdateSelect"; public int[] Slots; public bool Submit, Pass; }
    public class SelectPhaseEndPacket : IPacket { public string Type = "SelectPhaseEnd"; public int Proposer; public int[] SelectedTeam; public bool Passed; }
    public class VotePhaseStartPacket : IPacket { public string Type = "VotePhaseStart"; public int[] Players; public int Duration, Proposer; }
    public class VoteMadePacket : IPacket { public string Type = "VoteMade"; public int Slot; }
    public class VotePhaseEndPacket : IPacket { public string Type = "VotePhaseEnd"; public int[] VotesFor, VotesAgainst; public bool Passed; }
    public class MissionPhaseStartPacket : IPacket { public string Type = "MissionPhaseStart"; public int Mission, Duration; public int[] Players; }
    public class MissionPhaseEndPacket : IPacket { public string Type = "MissionPhaseEnd"; public int Mission, NumHacks, Proposer; public bool Failed; }
    public class NukePhaseStartPacket : IPacket { public string Type = "NukePhaseStart"; public int Nuker, Amount, Duration, NodeNumber; public int[] Nukeable; }
    public class NukeUpdateSelectPacket : IPacket { public string Type = "NukeUpdateSelect"; public int[] Slots; public bool Submit; }
    public class NukePhaseEndPacket : IPacket { public string Type = "NukePhaseEnd"; public int Nuker, SelectedAgent, NodeNumber; }
    public class GameEndPacket : IPacket
    {
        public string Type = "GameEnd";
        public bool Hacked, Canceled;
        public SlotRole[] Roles;
        public int[] Hackers;
        public int Timeout;
        public PlayerIdentity[] PlayerIdentities;
        public string AfterGameLobby;
    }
    public class PlayAnimationPacket : IPacket { public string Type = "PlayAnimation"; public int Player; public string AnimationName; }
}

namespace Mindnight.Packets.Serverbound
{
    public class ReceiveChatPacket : IPacket { public string Type = "ReceiveChat"; public int Slot; public string Message; }
    public class SelectPhaseStartPacket : IPacket { public string Type = "SelectPhaseStart"; public int Player, NextPlayer, Amount, Duration, Mission; }
    public class LobbyMessagePacket : IPacket { public string Type = "LobbyMessage"; public string Message; public LobbyPlayer Sender; }
    public class SendChatPacket : IPacket { public string Type = "SendChat"; public string Message; }
    public class RequestAnimationPacket : IPacket { public string Type = "RequestAnimation"; public string AnimationName; }
    public class TalkPhaseSkipPacket : IPacket { public string Type = "TalkPhaseSkip"; }
    public class VotePacket : IPacket { public string Type = "Vote"; public VoteAction Action; }
    public class MissionActionPacket : IPacket { public string Type = "MissionAction"; public MissionAction MissionAction; }
}
