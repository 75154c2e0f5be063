// Stand-in for MINDNIGHT's client plumbing: the network manager (with a stand-in server), the host entry the
// exe calls, scene loading, Discord presence, sound settings, the account's skins and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Mindnight.Data;
using Mindnight.DataAssets;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Chat;
using Mindnight.UI.Screens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mindnight
{
    public static class GameHost
    {
        public static void Boot()
        {
            EngineHost.SceneBuilder = Scenery.Build;
            Scenery.BuildPersistent();
        }

        public static void ShowMainMenu() => SceneManager.LoadScene(Scenes.MAINMENU);

        public static void Receive(string json) => NetworkManager.Instance.OnMessage(json);

        // Types into the open chat box (the game's, else the lobby's) and presses Enter.
        public static void Chat(string text)
        {
            var pm = PlayManager.Instance;
            var lobby = CustomGameScreen.Current;
            ChatBox box = pm != null ? pm.ui.ChatControl.chatBox
                : lobby != null && lobby.isActiveAndEnabled ? lobby.lobbyChat.chatBox : null;
            if (box == null) { Debug.LogWarning("No chat box is open."); return; }
            EngineHost.Click(box.input.gameObject);
            EngineHost.Type(text + "\n");
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Instance { get; internal set; }
        public GameSession gameSession = new GameSession();
        public NetworkState CurrentState = NetworkState.Connected;
        public bool IsAuthorized;
        public float lastKeepAlive;
        // Every packet the client sent, in order: the stand-in server answers only chat, lobby lines and the login.
        public readonly List<IPacket> Sent = new List<IPacket>();
        private readonly Queue<string> replies = new Queue<string>();
        private string sceneToLoad;

        private void Update()
        {
            SteamAPI.RunCallbacks();
            if (CurrentState == NetworkState.Connected) lastKeepAlive = Time.time;
            for (int n = replies.Count; n > 0; n--) OnMessage(replies.Dequeue());
            if (sceneToLoad != null) { SceneLoader.LoadViaLoadingScene(sceneToLoad); sceneToLoad = null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Send(IPacket msg)
        {
            Sent.Add(msg);
            if (CurrentState != NetworkState.Connected) return;
            // What the server sends back, one frame later.
            if (msg is SendChatPacket chat) Reply(new ReceiveChatPacket { Slot = LocalSlot, Message = chat.Message });
            else if (msg is LobbyMessagePacket lobby) Reply(new LobbyMessagePacket { Message = lobby.Message, Sender = CustomGameScreen.LocalPlayer() });
            else if (msg is AuthorizationRequestPacket) Reply(new AuthorizationResponsePacket());
        }

        public void SendChat(string text)
        {
            gameSession.lastChatSend = Time.time;
            Send(new SendChatPacket { Message = text });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveGame() => gameSession = new GameSession();

        public void Close()
        {
            CurrentState = NetworkState.KILLED;
            IsAuthorized = false;
            replies.Clear();
        }

        internal void Connect() => CurrentState = NetworkState.Connected;

        // The server's answer to the CUSTOM GAMES tile: a new lobby hosted by the local player.
        internal void CreateLobby() => Reply(new LobbyInfoPacket
        {
            Host = true, LobbyID = "lobby" + Time.frameCount,
            Players = new[] { new LobbyPlayer { Nickname = LocalName, SteamId = SteamUser.GetSteamID().m_SteamID.ToString(), Host = true } },
        });

        internal static string LocalName { get { try { return SteamFriends.GetPersonaName(); } catch { return "You"; } } }

        private int LocalSlot => PlayManager.Instance?.localGuy?.Slot ?? gameSession.Spawns.FirstOrDefault(s => s.IsLocal)?.Slot ?? 0;

        private void Reply(IPacket p) => replies.Enqueue(JsonConvert.SerializeObject(p));

        private static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json);

        // Every packet from the server: its "Type" picks the handler.
        public void OnMessage(string json)
        {
            string type = (string)JObject.Parse(json)["Type"];
            switch (type)
            {
                case "AuthorizationResponse":
                    var auth = Read<AuthorizationResponsePacket>(json);
                    var cs = FindObjectOfType<ConnectingScreen>();
                    if (cs == null) IsAuthorized = auth.Success;
                    else if (auth.Success) cs.OnAuthResponse();
                    else cs.OnAuthFailed();
                    return;
                case "LobbyInfo": CustomGameScreen.Current?.OnLobbyInfo(Read<LobbyInfoPacket>(json)); return;
                case "LobbyMessage": GlobalChat.Current?.OnLobbyMessage(Read<LobbyMessagePacket>(json)); return;
                case "GameFound":
                    gameSession = new GameSession();
                    gameSession.Load(Read<GameFoundPacket>(json));
                    sceneToLoad = Scenes.PLAY;
                    return;
                case "SpawnPlayer":
                    var spawn = Read<SpawnPlayerPacket>(json);
                    gameSession.Spawns.RemoveAll(s => s.Slot == spawn.Slot);
                    gameSession.Spawns.Add(spawn);
                    PlayManager.Instance?.Spawn(spawn);
                    return;
                case "GameStart": gameSession.OnGameStart(Read<GameStartPacket>(json)); return;
                case "MatchUpdate": gameSession.OnMatchUpdate(Read<MatchUpdatePacket>(json)); return;
            }
            var pm = PlayManager.Instance;
            if (pm == null) { Debug.LogWarning("Packet " + type + " needs a running game, ignored."); return; }
            switch (type)
            {
                case "TalkPhaseStart": pm.OnTalkingPhaseStart(Read<TalkPhaseStartPacket>(json)); break;
                case "TalkPhaseEnd": pm.OnTalkingPhaseEnd(Read<TalkPhaseEndPacket>(json)); break;
                case "SelectPhaseStart": pm.OnSelectPhaseStart(Read<SelectPhaseStartPacket>(json)); break;
                case "UpdateSelect": pm.OnUpdateSelect(Read<UpdateSelectPacket>(json)); break;
                case "SelectPhaseEnd": pm.OnSelectPhaseEnd(Read<SelectPhaseEndPacket>(json)); break;
                case "VotePhaseStart": pm.OnVotePhaseStart(Read<VotePhaseStartPacket>(json)); break;
                case "VoteMade": pm.OnVoteMade(Read<VoteMadePacket>(json)); break;
                case "VotePhaseEnd": pm.OnVotePhaseEnd(Read<VotePhaseEndPacket>(json)); break;
                case "MissionPhaseStart": pm.OnMissionPhaseStart(Read<MissionPhaseStartPacket>(json)); break;
                case "MissionPhaseEnd": pm.OnMissionPhaseEnd(Read<MissionPhaseEndPacket>(json)); break;
                case "NukePhaseStart": pm.OnNukePhaseStart(Read<NukePhaseStartPacket>(json)); break;
                case "NukeUpdateSelect": pm.OnNukeUpdateSelect(Read<NukeUpdateSelectPacket>(json)); break;
                case "NukePhaseEnd": pm.OnNukePhaseEnd(Read<NukePhaseEndPacket>(json)); break;
                case "ReceiveChat": pm.OnChatReceived(Read<ReceiveChatPacket>(json)); break;
                case "PlayAnimation": pm.OnPlayAnimation(Read<PlayAnimationPacket>(json)); break;
                case "GameEnd": pm.OnGameEnd(Read<GameEndPacket>(json)); break;
                default: Debug.LogWarning("Unknown packet type " + type + "."); break;
            }
        }
    }

    public static class Scenes
    {
        public const string MAINMENU = "MAINMENU", LOADING = "LOADING", PLAY = "PLAY";
    }

    public static class SceneLoader
    {
        public static void LoadViaLoadingScene(string scene)
        {
            LoadingManager.Next = scene;
            SceneManager.LoadScene(Scenes.LOADING);
        }
    }

    // Shows the next scene's loading screen with a tip, then loads the scene.
    public class LoadingManager : MonoBehaviour
    {
        internal static string Next = Scenes.MAINMENU;
        public string sceneToLoadNext;
        public UnityEngine.UI.Text tipText;
        private float shownAt;
        private bool loading;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => shownAt = Time.time;

        private void Update()
        {
            if (loading || Time.time - shownAt < 1f) return;
            loading = true;
            SceneManager.LoadScene(sceneToLoadNext);
        }
    }

    public static class DiscordController
    {
        // Discord's rich presence is not shown here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPlaying(Map map, MatchType matchType) { }
    }

    public class SoundSettings
    {
        public static SoundSettings Instance { get; } = new SoundSettings();
        private float master = 1f, fx = 1f, music = 0.6f, voice = 1f;
        public float GetMasterVol() => master;
        public void SetMasterVol(float v) => master = Mathf.Clamp01(v);
        public float GetFXVol() => fx;
        public void SetFXVol(float v) => fx = Mathf.Clamp01(v);
        public float GetMusicVol() => music;
        public void SetMusicVol(float v) => music = Mathf.Clamp01(v);
        public float GetVoiceVol() => voice;
        public void SetVoiceVol(float v) => voice = Mathf.Clamp01(v);
        // The game keeps these in its player prefs; the stand-in keeps them for the session and says so.
        public void SaveSoundSettings() => Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Sound settings saved: master {0:0.##}, fx {1:0.##}, music {2:0.##}, voice {3:0.##}", master, fx, music, voice));
    }

    public class AccountControl
    {
        public static AccountControl Instance { get; } = new AccountControl();
        public AccountStats Stats = new AccountStats();
        public ItemDataList SkinDataList = new ItemDataList();
        public ItemData GetCurrentSkin() => SkinDataList.Items[0];

        private AccountControl()
        {
            // One skin: 9 palettes (the last 8 are the player colours), and its female version.
            SkinData Skin() { var s = new SkinData { InternalName = "skin_default" }; for (int i = 0; i < 9; i++) s.ColorPalettes.Add(new ColorPalette { PaletteColors = { new Color(i / 8f, 0.5f, 1f - i / 8f) } }); return s; }
            var skin = Skin();
            skin.DatabaseAttributes.ItemId = 1;
            skin.FemaleVersion = Skin();
            SkinDataList.Items.Add(skin);
            Stats.ClaimedItems = new[] { 1 };
        }
    }
    public class AccountStats { public int[] ClaimedItems = new int[0]; }
    public class ItemDataList { public List<ItemData> Items = new List<ItemData>(); }

    public static class CursorUtil
    {
        // No cursor is drawn.
        public static void SetCursorHighlight() { }
        public static void SetCursorNormal() { }
    }

    // A chat line that carries an account verification code ("!verify CODE"); logs leave it out.
    public class VerifyToken
    {
        public static VerifyToken TryParse(string message)
            => Regex.IsMatch(message ?? "", @"^\s*!verify\s+[A-Za-z0-9]{6,}\s*$") ? new VerifyToken() : null;
    }
}
