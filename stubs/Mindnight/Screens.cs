// Stand-in for MINDNIGHT's menu screens: main menu, play menu, custom-game lobby, login and small popups.
using System.Linq;
using System.Runtime.CompilerServices;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.UI.Chat;
using Mindnight.UI.Screens;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace Mindnight
{
    public class Matchmaking : MonoBehaviour
    {
        public static Matchmaking Instance { get; internal set; }
        public GameObject gameModeSelector;
        private void OnDestroy() { if (Instance == this) Instance = null; }
    }

    // Logs in when the main menu opens: the authorization request goes out, the server's answer closes it.
    public class ConnectingScreen : MonoBehaviour
    {
        public Text txtStatus;
        private int retries;
        private const int MaxRetries = 3;

        private void Start()
        {
            if (NetworkManager.Instance.IsAuthorized) gameObject.SetActive(false);
            else Authorize();
        }

        private void Authorize()
        {
            var nm = NetworkManager.Instance;
            nm.Connect();
            txtStatus.text = "CONNECTING...";
            var ticket = new byte[1024];
            SteamUser.GetAuthSessionTicket(ticket, ticket.Length, out uint size);
            nm.Send(new AuthorizationRequestPacket { SteamId = SteamUser.GetSteamID().m_SteamID.ToString(), Ticket = System.Convert.ToBase64String(ticket, 0, (int)size) });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthResponse()
        {
            NetworkManager.Instance.IsAuthorized = true;
            gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAuthFailed()
        {
            if (retries++ < MaxRetries) Authorize();
            else txtStatus.text = "LOGIN FAILED";
        }
    }

    public class LobbyUserPanel : MonoBehaviour
    {
        internal Image imgAvatar;
        internal Text txtName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPlayer(LobbyPlayer lobbyPlayer) => txtName.text = lobbyPlayer.Nickname + (lobbyPlayer.Host ? " (HOST)" : "");
    }
}

namespace Mindnight.UI.Screens
{
    public class MainMenuScreen : MonoBehaviour
    {
        internal UnityEngine.UI.Button btnPlay, btnOptions, btnHowToPlay;
        internal GameObject playMenu, howToPlay;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            btnPlay.onClick.AddListener(() => playMenu.SetActive(!playMenu.activeSelf));
            btnHowToPlay.onClick.AddListener(() => howToPlay.SetActive(true));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && playMenu.activeSelf) playMenu.SetActive(false);
        }
    }

    // The custom-game lobby: the mode picker (host only), the players and the lobby chat.
    public class CustomGameScreen : MonoBehaviour
    {
        internal static CustomGameScreen Current;
        internal static readonly string[] Descriptions =
        {
            "DEFAULT: agents secure 3 nodes, hackers hack 3.",
            "BLIND HACKER: the hackers don't know each other.",
            "MAINFRAME: the Admin knows the hackers; the Nuker may nuke the Admin.",
        };
        private LobbyInfoPacket LobbyConfig { get; set; }
        internal ChatControl lobbyChat;
        internal Dropdown drpGameMode;
        internal Text txtGameModeDescription;
        internal bool sendChanges;
        internal GameOptions gameOptions = new GameOptions();
        internal Transform playerList;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() { if (LobbyConfig != null) ResetUI(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnGameModeChange(int value)
        {
            gameOptions.GameMode = (GameMode)value;
            txtGameModeDescription.text = value < Descriptions.Length ? Descriptions[value] : "";
            if (sendChanges) UpdateLobbyOptions();
        }

        // The server would echo the new options to the whole lobby; the stand-in applies them here.
        private void UpdateLobbyOptions()
        {
            if (LobbyConfig != null && LobbyConfig.Host) LobbyConfig.GameOptions = gameOptions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetUI()
        {
            sendChanges = false;
            gameOptions = LobbyConfig.GameOptions ?? new GameOptions();
            drpGameMode.SetValueWithoutNotify((int)gameOptions.GameMode);
            drpGameMode.interactable = LobbyConfig.Host;
            txtGameModeDescription.text = Descriptions[(int)gameOptions.GameMode];
            foreach (Transform t in playerList) Destroy(t.gameObject);
            foreach (var p in LobbyConfig.Players ?? new LobbyPlayer[0]) Scenery.LobbyUser(playerList, p).SetPlayer(p);
            sendChanges = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }

        internal void OnLobbyInfo(LobbyInfoPacket packet)
        {
            LobbyConfig = packet;
            if (Matchmaking.Instance != null) Matchmaking.Instance.gameObject.SetActive(false);
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            else ResetUI();
        }

        internal void Leave()
        {
            LobbyConfig = null;
            gameObject.SetActive(false);
        }

        // The local player as the lobby lists them.
        internal static LobbyPlayer LocalPlayer()
        {
            var cfg = Current != null ? Current.LobbyConfig : null;
            string me = NetworkManager.LocalName;
            return cfg?.Players?.FirstOrDefault(p => p.Nickname == me) ?? new LobbyPlayer { Nickname = me, Host = cfg != null && cfg.Host };
        }

        private void OnDestroy() { if (Current == this) Current = null; }
    }

    public class HowToPlayScreen : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) gameObject.SetActive(false); }
    }

    public class JoinGamePopup : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) gameObject.SetActive(false); }
    }
}
