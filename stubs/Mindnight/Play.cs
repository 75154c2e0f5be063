// Stand-in for MINDNIGHT's game scene: the PlayManager and its packet handlers, the guys and the in-game panels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.PlayStates;
using Mindnight.UI;
using Mindnight.UI.Chat;
using Mindnight.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Mindnight
{
    public class PlayManager : MonoBehaviour
    {
        public static PlayManager Instance { get; internal set; }
        public UIManager ui;
        public GameSession GameSession;
        public List<Guy> GuysList = new List<Guy>();
        public Guy[] GuyArray = new Guy[0];
        public Guy localGuy;
        public RectTransform PlayerParent;
        public ChatBubble[] ChatBubbles;
        public int voteFails, missionsSucceeded;
        public SelectPhaseStartPacket selectPhasePacket;
        public MissionPhaseStartPacket missionPhaseStartPacket;
        public GameEndPacket gameEndPacket;
        public bool IsHacker => GameSession != null && GameSession.Hacker;
        internal TalkingPhase talking;
        internal MissionPhase mission;
        private readonly List<int> selection = new List<int>();
        private int proposer = -1, nuker = -1;

        internal int LocalSlot => localGuy != null ? localGuy.Slot : -1;
        internal Guy GuyAt(int slot) => slot >= 0 && slot < GuyArray.Length ? GuyArray[slot] : null;
        private NodeHistory Node => GameSession.MatchHistory.GetCurrentNode();

        internal void Spawn(SpawnPlayerPacket s)
        {
            GuysList.RemoveAll(g => g == null || g.Slot == s.Slot);
            if (s.Slot >= GuyArray.Length) Array.Resize(ref GuyArray, Math.Max(s.Slot + 1, GameSession.PlayerNumber));
            if (GuyArray[s.Slot] != null) Destroy(GuyArray[s.Slot].gameObject);
            Guy g = Scenery.Guy(this, s);
            GuyArray[s.Slot] = g;
            GuysList.Add(g);
            GuysList.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            if (s.IsLocal) localGuy = g;
        }

        private void Start()
        {
            DiscordController.SetPlaying(GameSession.Map, GameSession.MatchType);
            ui.txtHackersInSystem.text = GameSession.HackersAmount + " HACKERS IN THE SYSTEM";
            ui.nodeDisplay.LoadFromGameSession();
            ui.VoteHistory.LoadFromGameSession();
            ui.proposals.SetProposals(0);
        }

        // GameSession.OnGameStart: the role intro and the role rows.
        internal void OnGameStarted()
        {
            ui.topDashboard.ShowStartGameState();
            var role = GameSession.LocalGuyRole;
            pnlIntro intro = IsHacker ? ui.pnlIntroBad : ui.pnlIntroGood;
            (IsHacker ? ui.pnlIntroGood : ui.pnlIntroBad).gameObject.SetActive(false);
            intro.txtMain.text = intro.sContentTemplate.Replace("$ROLE", Scenery.RoleName(role))
                .Replace("$DescriptionRole", IsHacker ? "Hack 3 nodes without being found out." : "Secure 3 nodes and find the hackers.");
            intro.SetHackerNumber(GameSession.HackersAmount);
            intro.gameObject.SetActive(true);
            intro.transform.parent.gameObject.SetActive(true);
            var info = ui.pnlPlayerInfo;
            foreach (var old in info.Items) Destroy(old.gameObject);
            info.Items.Clear();
            info.Items.Add(info.CreatePlayerInfoItem(role, null, "Your role.", false));
            if (IsHacker)
                foreach (int s in GameSession.KnownHackers.Where(s => s != LocalSlot))
                    info.Items.Add(info.CreatePlayerInfoItem(GuyRole.HACKER, GuyAt(s) != null ? PlayerColors.GuyName(GuyAt(s)) : "?", "A hacker teammate.", true));
            ui.txtHackersInSystem.transform.SetAsLastSibling();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTalkingPhaseStart(TalkPhaseStartPacket packet)
        {
            ui.pnlIntroGood.transform.parent.gameObject.SetActive(false);
            talking = new TalkingPhase(this, packet.Duration / 1000f);
            ui.btnSkipTalk.gameObject.SetActive(true);
        }

        public void OnTalkingPhaseEnd(TalkPhaseEndPacket packet)
        {
            talking = null;
            ui.btnSkipTalk.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSelectPhaseStart(SelectPhaseStartPacket packet)
        {
            selectPhasePacket = packet;
            proposer = packet.Player;
            selection.Clear();
            var node = GameSession.MatchHistory.Node(packet.Mission);
            node.ProposeHistoryList.Add(new ProposeHistory { Proposer = GuyAt(packet.Player) });
            ui.topDashboard.Show(Name(packet.Player) + " IS PROPOSING " + packet.Amount + " PLAYERS");
            ui.btnSubmitTeam.gameObject.SetActive(packet.Player == LocalSlot);
            ui.proposals.SetProposals(voteFails);
        }

        public void OnUpdateSelect(UpdateSelectPacket packet)
        {
            selection.Clear();
            selection.AddRange(packet.Slots ?? new int[0]);
            if (Node?.LastProposal != null) Node.LastProposal.ProposedPlayers = selection.Select(GuyAt).Where(g => g != null).ToList();
        }

        public void OnSelectPhaseEnd(SelectPhaseEndPacket packet)
        {
            ui.btnSubmitTeam.gameObject.SetActive(false);
            proposer = -1;
            if (!packet.Passed) OnUpdateSelect(new UpdateSelectPacket { Slots = packet.SelectedTeam });
            ui.topDashboard.Show(packet.Passed ? Name(packet.Proposer) + " PASSED" : "TEAM: " + string.Join(", ", (packet.SelectedTeam ?? new int[0]).Select(Name)));
        }

        public void OnVotePhaseStart(VotePhaseStartPacket packet)
        {
            foreach (var g in GuysList) g.VoteImage.gameObject.SetActive(false);
            ui.pnlVote.SetActive(true);
        }

        public void OnVoteMade(VoteMadePacket packet)
        {
            var g = GuyAt(packet.Slot);
            if (g == null) return;
            g.VoteImage.sprite = Assets.White;
            g.VoteImage.gameObject.SetActive(true);
        }

        public void OnVotePhaseEnd(VotePhaseEndPacket packet)
        {
            ui.pnlVote.SetActive(false);
            var p = Node?.LastProposal;
            if (p != null)
            {
                p.IsCompleted = true;
                p.Accepted = packet.Passed;
                p.AgreedGuys = (packet.VotesFor ?? new int[0]).Select(GuyAt).Where(g => g != null).ToList();
                p.RefusedGuys = (packet.VotesAgainst ?? new int[0]).Select(GuyAt).Where(g => g != null).ToList();
            }
            foreach (var g in GuysList)
            {
                bool agreed = packet.VotesFor != null && packet.VotesFor.Contains(g.Slot);
                g.VoteImage.sprite = agreed ? ui.VoteHistory.VoteForIcon : ui.VoteHistory.VoteAgainstIcon;
                g.VoteImage.gameObject.SetActive(true);
            }
            if (!packet.Passed) voteFails++;
            ui.topDashboard.Show(packet.Passed ? "THE TEAM WAS ACCEPTED" : "THE TEAM WAS REFUSED");
            ui.proposals.SetProposals(voteFails);
            ui.VoteHistory.LoadFromGameSession();
        }

        public void OnMissionPhaseStart(MissionPhaseStartPacket packet)
        {
            missionPhaseStartPacket = packet;
            mission = new MissionPhase();
            var panel = ui.missionPanel;
            panel.gameObject.SetActive(true);
            if (packet.Players == null || !packet.Players.Contains(LocalSlot)) panel.SetBystander();
            else if (IsHacker) panel.SetHacker();
            else panel.SetAgent();
        }

        public void OnMissionPhaseEnd(MissionPhaseEndPacket packet)
        {
            mission = null;
            ui.missionPanel.gameObject.SetActive(false);
            var node = GameSession.MatchHistory.Node(packet.Mission);
            node.State = packet.Failed ? NodeState.Hacked : NodeState.Secured;
            node.NumHacks = packet.NumHacks;
            if (!packet.Failed) missionsSucceeded++;
            voteFails = 0;
            ui.topDashboard.Show("NODE " + packet.Mission + (packet.Failed ? " HACKED" : " SECURED"));
            ui.proposals.SetProposals(0);
            ui.nodeDisplay.LoadFromGameSession();
            ui.VoteHistory.LoadFromGameSession();
        }

        public void OnNukePhaseStart(NukePhaseStartPacket packet)
        {
            nuker = packet.Nuker;
            ui.topDashboard.Show(Name(packet.Nuker) + " IS CHOOSING WHOM TO NUKE");
        }

        public void OnNukeUpdateSelect(NukeUpdateSelectPacket packet)
        {
            selection.Clear();
            selection.AddRange(packet.Slots ?? new int[0]);
        }

        public void OnNukePhaseEnd(NukePhaseEndPacket packet)
        {
            nuker = -1;
            ui.topDashboard.Show(Name(packet.Nuker) + " NUKED " + Name(packet.SelectedAgent));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnChatReceived(ReceiveChatPacket chatPacket)
        {
            var g = GuyAt(chatPacket.Slot);
            ui.ChatControl.Print(g != null ? PlayerColors.GuyName(g) + ": " : "", chatPacket.Message);
            if (g != null && ChatBubbles != null && g.Spawn < ChatBubbles.Length) ChatBubbles[g.Spawn].Show(chatPacket.Message);
        }

        public void OnPlayAnimation(PlayAnimationPacket packet) => GuyAt(packet.Player)?.GuyAnim.Play(packet.AnimationName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGameEnd(GameEndPacket gameEnd)
        {
            gameEndPacket = gameEnd;
            talking = null; mission = null;
            ui.missionPanel.gameObject.SetActive(false);
            ui.pnlVote.SetActive(false);
            foreach (var r in gameEnd.Roles ?? new SlotRole[0]) GuyAt(r.Slot)?.ShowTeamLogo(r.Role, true);
            ui.topDashboard.Show(gameEnd.Canceled ? "THE GAME WAS CANCELED" : gameEnd.Hacked ? "THE HACKERS WIN" : "THE AGENTS WIN");
            ui.btnContinueToEndScreen.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && !ui.ChatControl.chatBox.IsInputActive)
                ui.settingsScreen.gameObject.SetActive(!ui.settingsScreen.gameObject.activeSelf);
            talking?.Update();
        }

        // What the local player's chat box sends: a line for everyone, or a /command.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChatOrCommand(string text)
        {
            if (text.StartsWith("/")) ui.ChatControl.SystemMessage("Unknown command: " + text, false);
            else NetworkManager.Instance.SendChat(text);
        }

        public void BackToMainMenu()
        {
            NetworkManager.Instance.LeaveGame();
            SceneManager.LoadScene(Scenes.MAINMENU);
        }

        // A click on a guy: picks the team while the local player proposes, or the target while they nuke.
        internal void OnGuyClicked(Guy g)
        {
            if (nuker >= 0 && nuker == LocalSlot)
                NetworkManager.Instance.Send(new NukeUpdateSelectPacket { Slots = new[] { g.Slot }, Submit = true });
            else if (proposer >= 0 && proposer == LocalSlot)
            {
                if (!selection.Remove(g.Slot)) selection.Add(g.Slot);
                NetworkManager.Instance.Send(new UpdateSelectPacket { Slots = selection.ToArray() });
            }
        }

        internal void SubmitTeam() => NetworkManager.Instance.Send(new UpdateSelectPacket { Slots = selection.ToArray(), Submit = true });

        private string Name(int slot) => GuyAt(slot)?.Username ?? "?";
    }

    public class UIManager : MonoBehaviour
    {
        public ChatControl ChatControl;
        public SettingsScreen settingsScreen;
        public TopDashboard topDashboard;
        public VoteHistory VoteHistory;
        public NodeDisplay nodeDisplay;
        public pnlProposals proposals;
        public MissionPhasePanel missionPanel;
        public pnlIntro pnlIntroGood, pnlIntroBad;
        public PlayerInfoPanel pnlPlayerInfo;
        public Text txtHackersInSystem;
        public UnityEngine.UI.Button btnContinueToEndScreen, btnSubmitTeam, btnSkipTalk;
        public GameObject pnlVote;
    }

    public class Guy : MonoBehaviour
    {
        public int Slot, Spawn, ColorId;
        public string Username;
        public TextMeshProUGUI txtUsername;
        public UnityEngine.UI.Button selectButton;
        public Image VoteImage, teamLogo;
        public GuyAnimation GuyAnim;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowTeamLogo(GuyRole role, bool show)
        {
            teamLogo.sprite = role == GuyRole.AGENT || role == GuyRole.SYSTEMADMINISTRATOR ? Assets.AgentLogo : Assets.HackerLogo;
            teamLogo.gameObject.SetActive(show);
        }
    }

    public class GuyAnimation : MonoBehaviour
    {
        public Image ShadowImage;
        // Nothing is animated.
        public void Play(string animationName) { }
    }

    public class ChatBubble : MonoBehaviour
    {
        public Text txtMessage;
        private float hideAt;
        internal void Show(string message) { txtMessage.text = message; gameObject.SetActive(true); hideAt = Time.time + 4f; }
        private void Update() { if (Time.time > hideAt) gameObject.SetActive(false); }
    }

    public static class PlayerColors
    {
        private static List<Color> TextColors = new List<Color>
        {
            new Color32(237, 28, 37, 255), new Color32(63, 166, 238, 255), new Color32(101, 214, 79, 255), new Color32(255, 216, 74, 255),
            new Color32(201, 160, 255, 255), new Color32(255, 137, 39, 255), new Color32(255, 122, 200, 255), new Color32(62, 222, 196, 255),
        };

        public static string GuyName(Guy g)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(TextColors[g.ColorId % TextColors.Count]) + "><noparse>" + g.Username + "</noparse></color>";
    }

    public class TopDashboard : MonoBehaviour
    {
        public RectTransform right;
        public Text txtState;
        public void ShowStartGameState() => Show("THE GAME HAS STARTED");
        internal void Show(string state) => txtState.text = state;
    }

    public class VoteHistory : MonoBehaviour
    {
        public Sprite VoteForIcon, VoteAgainstIcon;
        public GameObject PlayerListEntryPrefab;
        public Color NodeSecuredColor = new Color32(63, 166, 238, 255), NodeHackedColor = new Color32(237, 28, 37, 255),
            NodeActiveColor = Color.white, NodeDefaultColor = new Color(0.3f, 0.3f, 0.3f, 1f);

        // One row per player: a cell per node, marked when they went on it or proposed its last team.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadFromGameSession()
        {
            var pm = PlayManager.Instance;
            if (pm == null) return;
            Transform panel = transform.Find("Panel");
            foreach (Transform row in panel) Destroy(row.gameObject);
            var nodes = pm.GameSession.MatchHistory.NodeHistory;
            foreach (var g in pm.GuysList)
            {
                var row = Instantiate(PlayerListEntryPrefab, panel, false);
                row.name = "Player" + g.Slot;
                row.SetActive(true);
                var entry = row.GetComponent<PlayerVoteHistory>();
                entry.txtName.text = g.Username;
                for (int i = 0; i < entry.Nodes.Length; i++)
                {
                    var node = nodes.FirstOrDefault(n => n.NodeNumber == i + 1);
                    var last = node?.LastCompleteProposal;
                    entry.Nodes[i].GetComponent<Image>().color = node == null ? NodeDefaultColor
                        : node.State == NodeState.Secured ? NodeSecuredColor : node.State == NodeState.Hacked ? NodeHackedColor : NodeActiveColor;
                    entry.Nodes[i].OnMission.gameObject.SetActive(last != null && last.ProposedPlayers.Contains(g));
                    entry.Nodes[i].Leader.gameObject.SetActive(last != null && last.Proposer == g);
                }
            }
        }
    }

    public class PlayerVoteHistory : MonoBehaviour
    {
        public Text txtName;
        public VoteHistoryNode[] Nodes;
    }

    public class VoteHistoryNode : MonoBehaviour { public Image OnMission, Leader; }

    public class pnlProposals : MonoBehaviour
    {
        public Text txtProposalFails;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProposals(int voteFails) => txtProposalFails.text = voteFails + "/5";
    }

    public class MissionPhasePanel : MonoBehaviour
    {
        public ButtonFill btnSecure, btnHack;
        public Text txtInfo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHacker() => Set("SECURE OR HACK THE NODE", true, true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAgent() => Set("SECURE THE NODE", true, false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBystander() => Set("WAITING FOR THE TEAM", false, false);

        private void Set(string info, bool buttons, bool canHack)
        {
            txtInfo.text = info;
            btnSecure.gameObject.SetActive(buttons);
            btnHack.gameObject.SetActive(buttons);
            btnSecure.interactable = true;
            btnHack.interactable = canHack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
    }

    public class SettingsScreen : MonoBehaviour
    {
        public ExitPanel ExitScreen;
        public GameObject blockerPanel;
        public void BackToMenu() => PlayManager.Instance?.BackToMainMenu();
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { if (blockerPanel != null && !blockerPanel.activeSelf) blockerPanel.SetActive(true); }
        private void OnDisable() { if (blockerPanel != null) blockerPanel.SetActive(false); }
    }

    public class ExitPanel : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResumeGame()
        {
            gameObject.SetActive(false);
            PlayManager.Instance?.ui.settingsScreen.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) ResumeGame(); }
    }
}

namespace Mindnight.PlayStates
{
    public class TalkingPhase
    {
        private readonly PlayManager pm;
        private readonly float endsAt;
        internal TalkingPhase(PlayManager pm, float seconds) { this.pm = pm; endsAt = Time.time + seconds; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => pm.ui.topDashboard.Show("TALKING: " + Mathf.CeilToInt(Mathf.Max(0f, endsAt - Time.time)) + "s");
    }

    public class MissionPhase
    {
        public void SendMissionActionSuccess() => Act(MissionAction.SECURE);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMissionActionFail() => Act(MissionAction.HACK);

        private static void Act(MissionAction action)
        {
            NetworkManager.Instance.Send(new MissionActionPacket { MissionAction = action });
            PlayManager.Instance?.ui.missionPanel.SetBystander();
        }
    }
}

namespace Mindnight.UI
{
    // Only named by a using alias in 001.
    public class Button { }

    public class PlayerInfoPanel : MonoBehaviour
    {
        public List<PlayerInfoItem> Items = new List<PlayerInfoItem>();
        public PlayerInfoItem PlayerInfoPanelPrefab;

        public PlayerInfoItem CreatePlayerInfoItem(GuyRole role, string playerName, string tooltip, bool teammate)
        {
            var item = Instantiate(PlayerInfoPanelPrefab, transform, false);
            item.gameObject.SetActive(true);
            item.imgIcon.sprite = role == GuyRole.SYSTEMADMINISTRATOR ? item.AdminSprite : role == GuyRole.SCRIPTIE ? item.ScriptieSprite
                : role == GuyRole.AGENT ? Assets.AgentLogo : Assets.HackerLogo;
            item.txtName.text = playerName ?? "";
            item.txtRole.text = Scenery.RoleName(role);
            item.GetComponent<TooltipTrigger>().tooltipString = tooltip;
            return item;
        }
    }

    public class PlayerInfoItem : MonoBehaviour
    {
        public Image imgIcon;
        public Text txtRole;
        public Sprite AdminSprite, ScriptieSprite;
        [SerializeField] internal Text txtName;   // the player a row is about, beside the role
    }

    public class pnlIntro : MonoBehaviour
    {
        public string sContentTemplate = "You are an $ROLE.\n\n$DescriptionRole";
        public Text txtMain, txtHackers;
        public void SetHackerNumber(int hackers) => txtHackers.text = hackers + " HACKERS ARE IN THE SYSTEM";
    }

    // The mission panel's big buttons.
    public class ButtonFill : MonoBehaviour
    {
        public Image imageButton;
        public bool interactable { set => GetComponent<UnityEngine.UI.Button>().interactable = value; }
    }
}

namespace Mindnight.UI.Elements
{
    public class NodeDisplay : MonoBehaviour
    {
        public Text[] nodes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadFromGameSession()
        {
            var s = PlayManager.Instance?.GameSession;
            if (s == null) return;
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = s.MatchHistory.NodeHistory.FirstOrDefault(n => n.NodeNumber == i + 1);
                nodes[i].text = (i < s.MissionInfo.Length ? s.MissionInfo[i] + "" : "-")
                    + (node == null ? "" : node.State == NodeState.Secured ? " SECURED" : node.State == NodeState.Hacked ? " HACKED" : " ACTIVE");
            }
        }
    }

    public class ButtonOptionalFill : MonoBehaviour
    {
        // The game fades the button's fill in and out here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
    }
}
