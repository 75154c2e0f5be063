// Stand-in for MINDNIGHT's scene files: the persistent managers and the MAINMENU, LOADING and PLAY scenes,
// built in code with the object names the mods look up. Sprites and fonts are blank placeholders.
using System;
using System.Linq;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;
using Mindnight.UI.Chat;
using Mindnight.UI.Elements;
using Mindnight.UI.Screens;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UButton = UnityEngine.UI.Button;
using ToggleGroup = Mindnight.UI.Controls.ToggleGroup;
using ToggleButton = Mindnight.UI.Controls.ToggleButton;

namespace Mindnight
{
    internal static class Assets
    {
        internal static Sprite White, ChatBackground, ButtonNormal, ButtonHover, AgentLogo, HackerLogo, AdminIcon, ScriptieIcon, VoteFor, VoteAgainst;
        internal static Font Font;
        internal static TMP_FontAsset TmpFont;

        internal static void Create()
        {
            White = Blank("whitepixel", 4); ChatBackground = Blank("chatbackground", 16); Blank("emoji_hammer", 16);
            ButtonNormal = Blank("button_normal", 16); ButtonHover = Blank("button_hover", 16);
            AgentLogo = Blank("logo_agent", 28); HackerLogo = Blank("logo_hacker", 28);
            AdminIcon = Blank("icon_admin", 28); ScriptieIcon = Blank("icon_scriptie", 28);
            VoteFor = Blank("vote_for", 16); VoteAgainst = Blank("vote_against", 16);
            Font = new Font("MUNRO");
            TmpFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
            TmpFont.name = "MUNRO SDF";
        }

        private static Sprite Blank(string name, int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            tex.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), size * size).ToArray());
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }
    }

    internal static class Scenery
    {
        internal static void BuildPersistent()
        {
            Assets.Create();
            var root = new GameObject("GameManagers");
            UnityEngine.Object.DontDestroyOnLoad(root);
            NetworkManager.Instance = root.AddComponent<NetworkManager>();
            SteamAPI.Init();
            if (EventSystem.current == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem)));
            var canvas = CanvasRoot("TooltipCanvas");
            UnityEngine.Object.DontDestroyOnLoad(canvas.gameObject);
            var system = canvas.gameObject.AddComponent<TooltipSystem>();
            TooltipSystem.Instance = system;
            system.tooltip = Img(canvas, "Tooltip", Assets.White, 0, 0, 400, 80).gameObject.AddComponent<Tooltip>();
            system.tooltip.txtTooltip = Label(system.tooltip.transform, "Text", "", 0, 0, 380, 70, 20);
            system.tooltip.gameObject.SetActive(false);
        }

        internal static void Build(string scene)
        {
            if (scene == Scenes.MAINMENU) MainMenu();
            else if (scene == Scenes.LOADING) Loading();
            else if (scene == Scenes.PLAY) Play();
        }

        internal static string RoleName(GuyRole role)
            => role == GuyRole.SYSTEMADMINISTRATOR ? "Admin" : role == GuyRole.NUKER ? "Nuker" : role == GuyRole.SCRIPTIE ? "Scriptie"
             : role == GuyRole.HACKER ? "Hacker" : "Agent";

        // ---- MAINMENU ----

        private static void MainMenu()
        {
            var canvas = CanvasRoot("Canvas");
            var menu = Full("MainMenuScreen", canvas).gameObject.AddComponent<MainMenuScreen>();
            Label(menu.transform, "txtTitle", "MINDNIGHT", 0, 380, 900, 140, 96);
            var buttons = Rect("Buttons", menu.transform, 0, -60, 420, 400);
            // A column, as the game's menu: a button added beside OPTIONS gets a place of its own.
            var column = buttons.gameObject.AddComponent<VerticalLayoutGroup>();
            column.childControlWidth = column.childControlHeight = false;
            column.childAlignment = TextAnchor.MiddleCenter;
            column.spacing = 20;
            UButton MenuButton(string name, string label) { var b = Btn(buttons, name, label, 0, 0, 400, 70, null); b.gameObject.AddComponent<ButtonOptionalFill>(); return b; }
            menu.btnPlay = MenuButton("btnPlay", "PLAY");
            menu.btnOptions = MenuButton("btnOptions", null);   // the gear icon, no label
            Img(menu.btnOptions.transform, "Icon", Assets.White, -160, 0, 36, 36);
            menu.btnHowToPlay = MenuButton("btnHowToPlay", "HOW TO PLAY");

            var play = Full("PlayMenu", canvas);
            var matchmaking = play.gameObject.AddComponent<Matchmaking>();
            Matchmaking.Instance = matchmaking;
            var selector = Rect("GameModeSelector", play, 0, 0, 1400, 500);
            matchmaking.gameModeSelector = selector.gameObject;
            Tile(selector, "CasualMode", "CASUAL", "Play a public game with players from all over the world.", -330, null);
            Tile(selector, "CustomGames", "CUSTOM GAMES", "Host a lobby, pick the mode and invite your friends.", 330, () => NetworkManager.Instance.CreateLobby());
            Btn(play, "btnBack", "BACK", 0, -420, 240, 60, () => play.gameObject.SetActive(false));
            play.gameObject.SetActive(false);
            menu.playMenu = play.gameObject;

            CustomGame(canvas);

            var how = Full("HowToPlayScreen", canvas);
            how.gameObject.AddComponent<HowToPlayScreen>();
            Label(how, "Text", "Agents secure nodes, hackers hack them. Three nodes win the game.", 0, 100, 1200, 100, 30);
            Btn(how, "btnClose", "CLOSE", 0, -300, 240, 60, () => how.gameObject.SetActive(false));
            how.gameObject.SetActive(false);
            menu.howToPlay = how.gameObject;

            var join = Rect("JoinGamePopup", canvas, 0, 0, 700, 300);
            join.gameObject.AddComponent<JoinGamePopup>();
            Label(join, "Text", "JOIN A GAME", 0, 80, 600, 60, 36);
            join.gameObject.SetActive(false);

            var connecting = Full("ConnectingScreen", canvas).gameObject.AddComponent<ConnectingScreen>();
            connecting.txtStatus = Label(connecting.transform, "txtStatus", "CONNECTING...", 0, 0, 800, 80, 40);
        }

        private static void Tile(RectTransform parent, string name, string title, string info, float x, UnityAction onClick)
        {
            var tile = Img(parent, name, Assets.White, x, 0, 560, 420);
            var b = tile.gameObject.AddComponent<UButton>();
            b.targetGraphic = tile;
            if (onClick != null) b.onClick.AddListener(onClick);
            Label(Img(tile.transform, "Image", Assets.White, 0, 170, 560, 80).transform, "Text", title, 0, 0, 540, 70, 40);
            Label(tile.transform, "txtInfo", info, 0, -150, 520, 100, 22);
            Img(Rect("images", tile.transform, 0, 20, 520, 220), "Art", Assets.White, 0, 0, 520, 220);
        }

        private static void CustomGame(RectTransform canvas)
        {
            var rt = Full("CustomGameScreen", canvas);
            rt.gameObject.SetActive(false);
            var screen = rt.gameObject.AddComponent<CustomGameScreen>();
            CustomGameScreen.Current = screen;
            var functions = Rect("Functions", rt, 0, -460, 900, 80);
            Btn(functions, "btnInvite", "INVITE", -200, 0, 260, 60, null);
            Btn(functions, "btnLeave", "LEAVE", 200, 0, 260, 60, screen.Leave);
            screen.drpGameMode = Dropdown(rt, "drpGameMode", -500, 320, 420, 56, "DEFAULT", "BLIND HACKER", "MAINFRAME");
            screen.drpGameMode.onValueChanged.AddListener(screen.OnGameModeChange);
            screen.txtGameModeDescription = Label(rt, "txtGameModeDescription", "", -500, 190, 520, 170, 22);
            screen.playerList = Rect("Players", rt, -500, -170, 520, 420);
            screen.playerList.gameObject.AddComponent<VerticalLayoutGroup>();
            screen.lobbyChat = Chat(rt, "LobbyChat", ChatChannel.lobby, "LOBBY", 450, 0, 700, 760);
            var global = screen.lobbyChat.gameObject.AddComponent<GlobalChat>();
            global.chat = screen.lobbyChat;
            GlobalChat.Current = global;
            screen.lobbyChat.chatBox.send = global.Send;
        }

        internal static LobbyUserPanel LobbyUser(Transform parent, LobbyPlayer player)
        {
            var panel = Rect("LobbyUserPanel", parent, 0, 0, 500, 60).gameObject.AddComponent<LobbyUserPanel>();
            panel.imgAvatar = Img(panel.transform, "imgAvatar", Assets.White, -220, 0, 50, 50);
            panel.txtName = Label(panel.transform, "txtName", player.Nickname, 40, 0, 400, 50, 26);
            return panel;
        }

        // ---- LOADING ----

        private static void Loading()
        {
            var canvas = CanvasRoot("Canvas");
            var lm = Full("LoadingManager", canvas).gameObject.AddComponent<LoadingManager>();
            lm.sceneToLoadNext = LoadingManager.Next;
            Label(lm.transform, "txtLoading", "LOADING...", 0, 0, 600, 80, 48);
            lm.tipText = Label(lm.transform, "tipText", "TIP: hackers know each other, agents don't.", 0, -420, 1200, 50, 26);
        }

        // ---- PLAY ----

        private static void Play()
        {
            var nm = NetworkManager.Instance;
            var canvas = CanvasRoot("Canvas");
            var pm = Full("PlayManager", canvas).gameObject.AddComponent<PlayManager>();
            PlayManager.Instance = pm;
            pm.GameSession = nm.gameSession;
            pm.PlayerParent = Rect("Players", pm.transform, 0, 60, 1300, 700);
            var bubbles = Rect("ChatBubbles", pm.transform, 0, 60, 1300, 700);
            pm.ChatBubbles = Enumerable.Range(0, 10).Select(i =>
            {
                var seat = Seat(i);
                var img = Img(bubbles, "ChatBubble" + i, Assets.White, seat.x, seat.y + 150, 240, 60);
                img.raycastTarget = false;   // a bubble over the next seat doesn't take its clicks
                var bubble = img.gameObject.AddComponent<ChatBubble>();
                bubble.txtMessage = Label(bubble.transform, "Text", "", 0, 0, 230, 56, 18);
                bubble.gameObject.SetActive(false);
                return bubble;
            }).ToArray();

            var ui = Full("UI", canvas).gameObject.AddComponent<UIManager>();
            pm.ui = ui;
            var top = Rect("TopDashboard", ui.transform, 0, 500, 1920, 80);
            ui.topDashboard = top.gameObject.AddComponent<TopDashboard>();
            Rect("left", top, -720, 0, 400, 80);
            ui.topDashboard.right = Rect("right", top, 720, 0, 400, 80);
            ui.topDashboard.txtState = Label(top, "txtState", "WAITING FOR THE PLAYERS", 0, 0, 1000, 70, 32);

            var nodes = Rect("NodeDisplay", ui.transform, 0, 420, 700, 70);
            ui.nodeDisplay = nodes.gameObject.AddComponent<NodeDisplay>();
            ui.nodeDisplay.nodes = Enumerable.Range(1, 5).Select(i => Label(nodes, "Node" + i, "", -280 + 140 * (i - 1), 0, 130, 60, 22)).ToArray();
            ui.proposals = Rect("pnlProposals", ui.transform, 720, 420, 240, 60).gameObject.AddComponent<pnlProposals>();
            ui.proposals.txtProposalFails = Label(ui.proposals.transform, "txtProposalFails", "0/5", 0, 0, 230, 56, 28);
            ui.txtHackersInSystem = Label(ui.transform, "txtHackersInSystem", "", 0, 360, 800, 40, 24);

            var history = Rect("VoteHistory", ui.transform, 760, 120, 380, 420);
            ui.VoteHistory = history.gameObject.AddComponent<VoteHistory>();
            ui.VoteHistory.VoteForIcon = Assets.VoteFor;
            ui.VoteHistory.VoteAgainstIcon = Assets.VoteAgainst;
            Rect("Panel", history, 0, 0, 380, 420).gameObject.AddComponent<VerticalLayoutGroup>();
            var entry = Rect("PlayerListEntry", history, 0, 0, 380, 36);
            var row = entry.gameObject.AddComponent<PlayerVoteHistory>();
            row.txtName = Label(entry, "txtName", "", -110, 0, 160, 34, 18);
            row.Nodes = Enumerable.Range(1, 5).Select(i =>
            {
                var cell = Img(entry, "Node" + i, Assets.White, 10 + 36 * (i - 1), 0, 32, 32).gameObject.AddComponent<VoteHistoryNode>();
                cell.OnMission = Img(cell.transform, "OnMission", Assets.White, 0, 0, 16, 16);
                cell.Leader = Img(cell.transform, "Leader", Assets.White, 10, 10, 12, 12);
                return cell;
            }).ToArray();
            entry.gameObject.SetActive(false);
            ui.VoteHistory.PlayerListEntryPrefab = entry.gameObject;

            // Bottom left, pivot at its bottom-left corner: Quality Of Life's resize grows it to the right and up.
            ui.ChatControl = Chat(ui.transform, "ChatControl", ChatChannel.game, "GAME", -940, -520, 380, 620);
            ((RectTransform)ui.ChatControl.transform).pivot = Vector2.zero;
            ui.ChatControl.chatBox.send = text => PlayManager.Instance?.SendChatOrCommand(text);

            var mission = Rect("MissionPhasePanel", ui.transform, 0, -330, 700, 200).gameObject.AddComponent<MissionPhasePanel>();
            mission.txtInfo = Label(mission.transform, "txtInfo", "", 0, 70, 680, 50, 28);
            ButtonFill Fill(string name, string label, float x, UnityAction onClick)
            {
                var b = Btn(mission.transform, name, label, x, -20, 260, 100, onClick);
                var fill = b.gameObject.AddComponent<ButtonFill>();
                fill.imageButton = (Image)b.targetGraphic;
                return fill;
            }
            mission.btnSecure = Fill("btnSecure", "SECURE", -160, () => pm.mission?.SendMissionActionSuccess());
            mission.btnHack = Fill("btnHack", "HACK", 160, () => pm.mission?.SendMissionActionFail());
            mission.gameObject.SetActive(false);
            ui.missionPanel = mission;

            var vote = Rect("pnlVote", ui.transform, 0, -330, 560, 100);
            Btn(vote, "btnAccept", "ACCEPT", -140, 0, 240, 70, () => nm.Send(new VotePacket { Action = VoteAction.ACCEPT }));
            Btn(vote, "btnRefuse", "REFUSE", 140, 0, 240, 70, () => nm.Send(new VotePacket { Action = VoteAction.REFUSE }));
            vote.gameObject.SetActive(false);
            ui.pnlVote = vote.gameObject;
            ui.btnSubmitTeam = Btn(ui.transform, "btnSubmitTeam", "PROPOSE", 0, -240, 300, 60, pm.SubmitTeam);
            ui.btnSkipTalk = Btn(ui.transform, "btnSkipTalk", "SKIP", 0, -240, 300, 60, () => nm.Send(new TalkPhaseSkipPacket()));
            ui.btnContinueToEndScreen = Btn(ui.transform, "btnContinueToEndScreen", "CONTINUE", 0, -330, 300, 70, pm.BackToMainMenu);
            foreach (var b in new[] { ui.btnSubmitTeam, ui.btnSkipTalk, ui.btnContinueToEndScreen }) b.gameObject.SetActive(false);

            var info = Rect("pnlPlayerInfo", ui.transform, 760, -360, 380, 220);
            ui.pnlPlayerInfo = info.gameObject.AddComponent<PlayerInfoPanel>();
            info.gameObject.AddComponent<VerticalLayoutGroup>();
            var item = Rect("PlayerInfoItem", info, 0, 0, 380, 40).gameObject.AddComponent<PlayerInfoItem>();
            item.imgIcon = Img(item.transform, "imgIcon", Assets.White, -170, 0, 32, 32);
            item.txtName = Label(item.transform, "txtName", "", -60, 0, 200, 36, 22);
            item.txtRole = Label(item.transform, "txtRole", "", 100, 0, 150, 36, 22);
            item.AdminSprite = Assets.AdminIcon;
            item.ScriptieSprite = Assets.ScriptieIcon;
            item.gameObject.AddComponent<TooltipTrigger>();
            item.gameObject.SetActive(false);
            ui.pnlPlayerInfo.PlayerInfoPanelPrefab = item;

            var intro = Full("pnlIntro", ui.transform);
            ui.pnlIntroGood = Intro(intro, "pnlIntroGood");
            ui.pnlIntroBad = Intro(intro, "pnlIntroBad");
            intro.gameObject.SetActive(false);

            var blocker = Img(ui.transform, "blockerPanel", Assets.White, 0, 0, 1920, 1080);
            blocker.gameObject.SetActive(false);
            var settings = Rect("SettingsScreen", ui.transform, 0, 0, 700, 600);
            settings.gameObject.SetActive(false);
            var exit = Rect("ExitPanel", ui.transform, 0, 0, 700, 300);
            exit.gameObject.SetActive(false);
            ui.settingsScreen = settings.gameObject.AddComponent<SettingsScreen>();
            var exitPanel = exit.gameObject.AddComponent<ExitPanel>();
            ui.settingsScreen.ExitScreen = exitPanel;
            ui.settingsScreen.blockerPanel = blocker.gameObject;
            Label(settings, "txtTitle", "OPTIONS", 0, 240, 600, 70, 40);
            Btn(settings, "ResumeButton", "RESUME", 0, 60, 340, 70, () => settings.gameObject.SetActive(false));
            Btn(settings, "ExitButton", "LEAVE GAME", 0, -40, 340, 70, () => exit.gameObject.SetActive(true));
            Label(exit, "txtQuestion", "LEAVE THE GAME?", 0, 80, 600, 60, 34);
            Btn(exit, "btnLeave", "LEAVE", -150, -60, 260, 70, ui.settingsScreen.BackToMenu);
            Btn(exit, "btnResume", "RESUME", 150, -60, 260, 70, exitPanel.ResumeGame);

            foreach (var s in nm.gameSession.Spawns.ToList()) pm.Spawn(s);
        }

        private static pnlIntro Intro(RectTransform parent, string name)
        {
            var intro = Rect(name, parent, 0, 0, 900, 760).gameObject.AddComponent<pnlIntro>();
            var box = Rect("Box", intro.transform, 0, 0, 860, 560);
            intro.txtMain = Label(box, "txtMain", "", 0, 0, 840, 540, 28);
            intro.txtHackers = Label(intro.transform, "txtHackers", "", 0, -330, 840, 50, 26);
            return intro;
        }

        // Seats around the table, slot 0 at the top.
        private static Vector2 Seat(int i)
        {
            float a = Mathf.PI / 2f - i * Mathf.PI * 2f / 10f;
            return new Vector2(Mathf.Cos(a) * 560f, Mathf.Sin(a) * 280f);
        }

        internal static Guy Guy(PlayManager pm, SpawnPlayerPacket s)
        {
            var seat = Seat(s.Slot);
            var rt = Rect("Guy" + s.Slot, pm.PlayerParent, seat.x, seat.y, 160, 220);
            var g = rt.gameObject.AddComponent<Guy>();
            g.Slot = s.Slot; g.Spawn = s.Slot; g.ColorId = s.Color; g.Username = s.Username;
            g.GuyAnim = Rect("GuyAnim", rt, 0, 0, 160, 200).gameObject.AddComponent<GuyAnimation>();
            g.GuyAnim.ShadowImage = Img(g.GuyAnim.transform, "Shadow", Assets.White, 0, -100, 140, 30);
            Img(g.GuyAnim.transform, "Body", Assets.White, 0, 0, 120, 180);
            g.selectButton = Btn(rt, "selectButton", null, 0, 0, 160, 220, () => pm.OnGuyClicked(g));
            g.VoteImage = Img(rt, "VoteImage", Assets.White, 0, 140, 48, 48);
            g.teamLogo = Img(rt, "teamLogo", Assets.AgentLogo, 0, 190, 56, 56);
            g.VoteImage.gameObject.SetActive(false);
            g.teamLogo.gameObject.SetActive(false);
            g.txtUsername = Rect("txtUsername", rt, 0, -130, 280, 36).gameObject.AddComponent<TextMeshProUGUI>();
            g.txtUsername.font = Assets.TmpFont;
            g.txtUsername.fontSize = 24;
            g.txtUsername.text = PlayerColors.GuyName(g);
            return g;
        }

        // ---- shared parts ----

        // A chat: one tab (toggle group), the log with its scrolling line list and line prefab, and the input box.
        private static ChatControl Chat(Transform parent, string name, ChatChannel channel, string tab, float x, float y, float w, float h)
        {
            var rt = Rect(name, parent, x, y, w, h);
            var control = rt.gameObject.AddComponent<ChatControl>();
            var group = rt.gameObject.AddComponent<ToggleGroup>();
            var tabButton = Btn(rt, "btnTab", tab, -w / 2f + 80f, h / 2f + 20f, 160, 40, null);   // above the box: a page covers the box
            var toggle = tabButton.gameObject.AddComponent<ToggleButton>();
            toggle.Button = tabButton;
            toggle.Toggled = true;
            tabButton.gameObject.AddComponent<TooltipTrigger>().tooltipString = tab == "GAME" ? "Messages of this game." : "Messages of this lobby.";
            tabButton.onClick.AddListener(() => group.OnToggleButton(toggle));

            var logRt = Rect("ChatLog", rt, 0, 10, w, h - 100);
            var log = logRt.gameObject.AddComponent<ChatLog>();
            log.Channel = channel;
            var page = logRt.gameObject.AddComponent<CanvasGroup>();
            Img(logRt, "Background", Assets.ChatBackground, 0, 0, w, h - 100);
            var scrollRt = Rect("ScrollRect", logRt, 0, 0, w - 20, h - 120);
            var scroll = scrollRt.gameObject.AddComponent<ScrollRect>();
            var viewport = Rect("Viewport", scrollRt, 0, 0, w - 20, h - 120);
            var content = Rect("ChatContent", viewport, 0, 0, w - 20, 0);
            content.pivot = new Vector2(0.5f, 1f);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            var prefab = Rect("ChatTextPrefab", logRt, 0, 0, w - 20, 28).gameObject.AddComponent<TextMeshProUGUI>();
            prefab.font = Assets.TmpFont;
            prefab.fontSize = 20;
            prefab.gameObject.SetActive(false);
            log.ChatContent = content;
            log.ScrollRect = scroll;
            log.ChatTextPrefab = prefab;

            var boxRt = Img(rt, "ChatBox", Assets.White, 0, -h / 2f + 35f, w, 60).rectTransform;
            var box = boxRt.gameObject.AddComponent<ChatBox>();
            box.input = boxRt.gameObject.AddComponent<InputField>();
            box.input.textComponent = Label(boxRt, "Text", "", 0, 0, w - 20, 50, 22);
            box.input.onEndEdit.AddListener(box.Submit);
            toggle.BindActiveObject = boxRt.gameObject;

            group.Buttons = new[] { toggle };
            group.Contents = new[] { page };
            control.chatLog = log;
            control.chatBox = box;
            return control;
        }

        private static Dropdown Dropdown(Transform parent, string name, float x, float y, float w, float h, params string[] options)
        {
            var bg = Img(parent, name, Assets.ButtonNormal, x, y, w, h);
            var drp = bg.gameObject.AddComponent<Dropdown>();
            drp.targetGraphic = bg;
            drp.captionText = Label(bg.transform, "Label", "", 0, 0, w - 20, h - 6, 26);
            var template = Rect("Template", bg.transform, 0, -h / 2f - 75f, w, 150);
            template.gameObject.AddComponent<Image>();
            var scroll = template.gameObject.AddComponent<ScrollRect>();
            var viewport = Rect("Viewport", template, 0, 0, w, 150);
            var content = Rect("Content", viewport, 0, 0, w, 36);
            var item = Rect("Item", content, 0, 0, w, 36);
            var toggle = item.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = Img(item, "Item Background", Assets.White, 0, 0, w, 36);
            Img(item, "Item Checkmark", Assets.White, -w / 2f + 20f, 0, 20, 20);
            toggle.isOn = true;
            drp.itemText = Label(item, "Item Label", "", 20, 0, w - 60, 32, 22);
            scroll.viewport = viewport;
            scroll.content = content;
            template.gameObject.SetActive(false);
            drp.template = template;
            drp.AddOptions(options.ToList());
            drp.RefreshShownValue();
            return drp;
        }

        private static RectTransform CanvasRoot(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(1920, 1080);
            return rt;
        }

        private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private static RectTransform Full(string name, Transform parent)
        {
            var rt = Rect(name, parent, 0, 0, 0, 0);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            return rt;
        }

        private static Text Label(Transform parent, string name, string text, float x, float y, float w, float h, int size)
        {
            var t = Rect(name, parent, x, y, w, h).gameObject.AddComponent<Text>();
            t.font = Assets.Font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        private static Image Img(Transform parent, string name, Sprite sprite, float x, float y, float w, float h)
        {
            var img = Rect(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            return img;
        }

        // A game button: button_normal, button_hover on hover, and its label in "Text".
        private static UButton Btn(Transform parent, string name, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            var img = Img(parent, name, Assets.ButtonNormal, x, y, w, h);
            var b = img.gameObject.AddComponent<UButton>();
            b.targetGraphic = img;
            b.transition = Selectable.Transition.SpriteSwap;
            b.spriteState = new SpriteState { highlightedSprite = Assets.ButtonHover };
            if (label != null) Label(img.transform, "Text", label, 0, 0, w - 10, h - 6, 28);
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }
    }
}
