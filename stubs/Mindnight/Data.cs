// Stand-in for MINDNIGHT's game data: enums, options, lobby data, the match session and its history.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mindnight.Data;
using Mindnight.DataAssets;
using Mindnight.Packets.Clientbound;
using UnityEngine;

namespace Mindnight
{
    // The files spell these values several ways; every spelling is a name of the one value it means.
    public enum MatchType { Casual = 0, Custom = 1, CUSTOM = 1, CustomLobby = 1 }
    public enum Map { RANDOM }
    public enum NetworkState { Connected, KILLED }
    public enum NodeState
    {
        Inactive, Active,
        Secured, Completed = Secured, WON = Secured, ApprovedExtracting = Secured,
        Hacked, LOST = Hacked, Failed = Hacked, ApprovedNoExtracting = Hacked,
    }

    // Only named by a using alias in 001.
    public class Game { }

    public class GameSession
    {
        public GameOptions Options = new GameOptions();
        public MatchHistory MatchHistory = new MatchHistory();
        public int FirstPlayer;
        public Map Map;
        public MatchType MatchType;
        public GuyRole LocalGuyRole;
        public bool Hacker;
        public int[] KnownHackers = new int[0];
        public int HackersAmount;
        public int PlayerNumber;
        public int[] MissionInfo = new int[0];
        public float lastChatSend = -10f;
        // Players announced before the PLAY scene is up; PlayManager spawns them when it starts.
        public readonly List<SpawnPlayerPacket> Spawns = new List<SpawnPlayerPacket>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(GameFoundPacket gameFoundPacket)
        {
            var p = gameFoundPacket;
            Options = p.Options ?? new GameOptions();
            FirstPlayer = p.FirstPlayer; Map = p.Map; MatchType = p.MatchType;
            LocalGuyRole = p.GuyRole; Hacker = p.Hacker; KnownHackers = p.Hackers ?? new int[0];
            HackersAmount = p.HackersAmount; PlayerNumber = p.PlayerNumber;
            MissionInfo = p.MissionInfo ?? new int[0];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGameStart(GameStartPacket packet)
        {
            PlayManager.Instance?.OnGameStarted();
        }

        // A rejoin: the server replays the match's chat.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMatchUpdate(MatchUpdatePacket packet)
        {
            var pm = PlayManager.Instance;
            if (pm == null || packet.Chat == null) return;
            pm.ui.ChatControl.chatLog.Clear();
            foreach (var m in packet.Chat)
            {
                Guy g = pm.GuyAt(m.PlayerSlot);
                pm.ui.ChatControl.Print(m.ChatMessageType == ChatMessageType.Private && g != null ? PlayerColors.GuyName(g) + ": " : "", m.Message);
            }
        }
    }

    public class MatchHistory
    {
        public List<NodeHistory> NodeHistory = new List<NodeHistory>();
        public NodeHistory GetCurrentNode() => NodeHistory.LastOrDefault();

        internal NodeHistory Node(int number)
        {
            var n = NodeHistory.FirstOrDefault(x => x.NodeNumber == number);
            if (n == null) NodeHistory.Add(n = new NodeHistory { NodeNumber = number, State = NodeState.Active });
            return n;
        }
    }

    public class NodeHistory
    {
        public int NodeNumber;
        public NodeState State;
        public int NumHacks;
        public List<ProposeHistory> ProposeHistoryList = new List<ProposeHistory>();
        public int NumFailedProposals => ProposeHistoryList.Count(p => p.IsCompleted && !p.Accepted);
        public ProposeHistory LastProposal => ProposeHistoryList.LastOrDefault();
        public ProposeHistory LastCompleteProposal => ProposeHistoryList.LastOrDefault(p => p.IsCompleted);
    }

    public class ProposeHistory
    {
        public Guy Proposer;
        public bool IsCompleted, Accepted;
        public List<Guy> ProposedPlayers = new List<Guy>(), AgreedGuys = new List<Guy>(), RefusedGuys = new List<Guy>();
    }
}

namespace Mindnight.Data
{
    public enum GameMode
    {
        DEFAULT = 0, Default = 0, AgentVsHacker = 0,
        BLIND_HACKER = 1, BlindHackers = 1,
        MAINFRAME = 2, Mainframe = 2, MainframeMode = 2,
    }
    public enum GuyRole
    {
        AGENT = 0, Agent = 0, HACKER = 1,
        SYSTEMADMINISTRATOR = 2, Admin = 2, NUKER = 3, SCRIPTIE = 4, Scriptie = 4,
    }
    public enum NamingConvention { Regular, UseSteamNames, FirstNameAnonymous, AllAnonymous }
    public enum Visibility { Private, Public }
    public enum VoteAction { ACCEPT, REFUSE }
    public enum MissionAction { SECURE, HACK }
    // Private: a line a player wrote (it carries the slot); System: the game's own line.
    public enum ChatMessageType { System, Private }

    [Serializable]
    public class GameOptions
    {
        public int MaxPlayers = 8;
        public GameMode GameMode;
        public bool HammerEnabled = true, SkipTalkingPhaseEnabled;
        public NamingConvention NamingConvention;
        public Visibility Visibility;
    }

    [Serializable] public class SlotRole { public int Slot; public GuyRole Role; }
    [Serializable] public class PlayerIdentity { public int Slot; public string Steamid; }
    [Serializable] public class LobbyPlayer { public string Nickname, SteamId; public bool Host; }
    [Serializable] public class ChatMessage { public int PlayerSlot; public string Message; public ChatMessageType ChatMessageType; }
}

namespace Mindnight.DataAssets
{
    public class ItemData { public string InternalName; public ItemAttributes DatabaseAttributes = new ItemAttributes(); }
    public class ItemAttributes { public int ItemId; }
    public class SkinData : ItemData { public SkinData FemaleVersion; public List<ColorPalette> ColorPalettes = new List<ColorPalette>(); }
    public class ColorPalette { public List<Color> PaletteColors = new List<Color>(); }
}
