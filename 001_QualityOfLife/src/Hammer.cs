using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Serverbound;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QualityOfLife
{
    // Marks the player whose proposal will be the last one of the node (the hammer). No packet
    // carries it, so it is worked out from the upcoming proposer and the current fail count.
    internal static class Hammer
    {
        private const float Size = 60f;
        private const float SideOffset = 70f;
        private static bool ended;
        private static bool loggedLayout;
        private static RectTransform banner;
        private static int lastFails;
        private static readonly Dictionary<int, Image> icons = new Dictionary<int, Image>();
        private static int hammerSlot = -1;

        // The icons are created afresh for each game.
        public static void Attach(PlayManager pm)
        {
            icons.Clear();
            ended = false;
            loggedLayout = false;
            Sprite sprite = Theme.GameSprite("emoji_hammer") ?? PixelArt.HammerIcon();

            foreach (Guy g in pm.GuysList)
            {
                if (g.VoteImage == null)
                    continue;
                RectTransform vote = g.VoteImage.rectTransform;
                Image img = UIKit.Image(vote.parent, "QolHammer", sprite, Color.white, false);
                RectTransform rt = img.rectTransform;
                rt.anchorMin = vote.anchorMin;
                rt.anchorMax = vote.anchorMax;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Size, Size);
                // Below the vote image; PlaceBesideBody moves it beside the body when it finds one.
                rt.anchoredPosition = vote.anchoredPosition + new Vector2(0f, -(vote.rect.height / 2f + 4f + 30f));
                PlaceBesideBody(g, vote, rt);
                img.preserveAspect = true;
                if (rt.lossyScale.x < 0f)
                    rt.localScale = new Vector3(-1f, 1f, 1f);
                UIKit.Tooltip(img.gameObject,
                    "Hammer: last proposal of this node if nobody passes. Refusing it makes the hackers win.");
                img.gameObject.SetActive(false);
                icons[g.Slot] = img; // indexed by slot
            }
            Set(pm.GameSession.FirstPlayer, 0);
        }

        // Beside the center of the body, on the side of the player that faces away from the
        // middle of the screen.
        private static void PlaceBesideBody(Guy g, RectTransform vote, RectTransform rt)
        {
            RectTransform body = Body(g);
            if (body == null)
                return;
            RectTransform panel = (RectTransform)vote.parent;
            Vector3 center = panel.InverseTransformPoint(body.TransformPoint(body.rect.center));
            float dir = Overlay.FromWorld(g.transform).x < 0f ? -1f : 1f;
            // A mirrored panel flips the offset.
            float unit = panel.lossyScale.x < 0f ? -1f : 1f;
            rt.localPosition = new Vector3(center.x + dir * unit * SideOffset, center.y, 0f);
            if (!loggedLayout)
            {
                loggedLayout = true;
                Plugin.Log.LogInfo(string.Format("Hammer layout: body {0} {1:0}x{2:0}, center {3:0},{4:0} in {5}, scale {6:0.###}",
                    body.name, body.rect.width, body.rect.height, center.x, center.y, panel.name, panel.lossyScale.x));
            }
        }

        // The largest Image under the guy's animation, the shadow excepted, is taken as the body.
        private static RectTransform Body(Guy g)
        {
            if (g.GuyAnim == null)
                return null;
            Image best = null;
            float area = 0f;
            foreach (Image img in g.GuyAnim.GetComponentsInChildren<Image>(true))
            {
                if (img == g.GuyAnim.ShadowImage)
                    continue;
                float a = img.rectTransform.rect.width * img.rectTransform.rect.height;
                if (a > area)
                {
                    area = a;
                    best = img;
                }
            }
            return best == null ? null : best.rectTransform;
        }

        public static void Detach()
        {
            icons.Clear();
            hammerSlot = -1;
            banner = null;
            lastFails = 0;
        }

        // Remembers the fail count and builds the banner beside the counter the first time.
        public static void OnProposalsChanged(pnlProposals panel, int voteFails)
        {
            lastFails = voteFails;
            if (panel == null || panel.txtProposalFails == null)
                return;
            if (banner == null)
                BuildBanner(panel.txtProposalFails);
            RefreshBanner();
        }

        // A red HAMMER label with the hammer icon, placed at the fail counter.
        private static void BuildBanner(Text counter)
        {
            banner = UIKit.Rect("QolHammerBanner", counter.transform);
            banner.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            UIKit.Place(banner, new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
                new Vector2(0f, -2f), new Vector2(200f, 30f));
            HorizontalLayoutGroup hg = banner.gameObject.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = 6f;
            hg.childAlignment = TextAnchor.MiddleCenter;
            hg.childControlWidth = true;
            hg.childControlHeight = true;
            hg.childForceExpandWidth = false;
            hg.childForceExpandHeight = false;
            Text label = UIKit.Text(banner, "Label", "HAMMER", 26, Theme.Hex("#FF1C1C"), TextAnchor.MiddleCenter);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            Shadow shadow = label.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
            shadow.effectDistance = new Vector2(2f, -2f);
            Image icon = UIKit.Image(banner, "Icon", Theme.GameSprite("emoji_hammer") ?? PixelArt.HammerIcon(), Color.white, false);
            icon.preserveAspect = true;
            LayoutElement le = icon.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = 28f;
            le.preferredHeight = 28f;
        }

        // Shown after the fourth failed proposal, unless the game has the hammer turned off.
        private static void RefreshBanner()
        {
            if (banner == null)
                return;
            GameOptions opt = Game.PM != null ? Game.PM.GameSession?.Options : null;
            bool show = Settings.HammerIcon.Value && !ended && lastFails == 4
                && (opt == null || opt.HammerEnabled);
            if (banner.gameObject.activeSelf != show)
                banner.gameObject.SetActive(show);
        }

        // The packet's player proposes next; the hammer follows from the current fail count.
        public static void OnSelectPhaseStart(SelectPhaseStartPacket packet)
        {
            if (!Game.Active || packet == null)
                return;
            Set(packet.Player, Game.PM.voteFails);
        }

        // A pending select phase names the next player; otherwise the game's first player starts.
        public static void OnTalkingPhaseStart()
        {
            if (!Game.Active)
                return;
            SelectPhaseStartPacket pending = Game.PM.selectPhasePacket;
            if (pending != null)
                Set(pending.NextPlayer, 0);
            else
                Set(Game.PM.GameSession.FirstPlayer, 0);
        }

        // Used when Hammer Icon is enabled after the node is already under way.
        public static void FromHistory()
        {
            if (!Game.Active)
                return;
            MatchHistory mh = Game.PM.GameSession?.MatchHistory;
            if (mh == null || mh.NodeHistory.Count == 0)
                return;

            NodeHistory node = mh.GetCurrentNode();
            ProposeHistory current = node.ProposeHistoryList.LastOrDefault(p => p.Proposer != null);
            if (current != null)
            {
                if (!current.IsCompleted)
                {
                    Set(current.Proposer.Slot, node.NumFailedProposals);
                    return;
                }
                if (current.AgreedGuys.Count > current.RefusedGuys.Count)
                {
                    Set(current.Proposer.Slot + 1, 0);
                    return;
                }
                Set(current.Proposer.Slot + 1, node.NumFailedProposals);
                return;
            }

            ProposeHistory prev = mh.NodeHistory
                .LastOrDefault(n => n.State == NodeState.WON || n.State == NodeState.LOST)?.LastProposal;
            Set(prev?.Proposer != null ? prev.Proposer.Slot + 1 : Game.PM.GameSession.FirstPlayer, 0);
        }

        public static void OnGameEnd()
        {
            ended = true;
            Refresh();
        }

        private static void Set(int upcomingSlot, int fails)
        {
            PlayManager pm = Game.PM;
            int n = pm.GuysList.Count;
            GameOptions opt = pm.GameSession?.Options;
            if (n == 0 || (opt != null && !opt.HammerEnabled))
            {
                hammerSlot = -1;
            }
            else
            {
                hammerSlot = ((upcomingSlot + Mathf.Max(0, 4 - fails)) % n + n) % n;
            }
            Refresh();
        }

        public static void Refresh()
        {
            RefreshBanner();
            bool on = Settings.HammerIcon.Value && !ended;
            foreach (KeyValuePair<int, Image> kv in icons)
            {
                if (kv.Value == null)
                    continue;
                bool show = on && kv.Key == hammerSlot;
                if (kv.Value.gameObject.activeSelf != show)
                    kv.Value.gameObject.SetActive(show);
            }
        }
    }

    // Passes every update of the fail counter on to the hammer banner.
    [HarmonyPatch(typeof(pnlProposals), nameof(pnlProposals.SetProposals))]
    internal static class Patch_ProposalsCounter
    {
        private static void Postfix(pnlProposals __instance, int voteFails)
        {
            Features.Safe("hammer banner", () =>
            {
                Hammer.OnProposalsChanged(__instance, voteFails);
            }, show: false);
        }
    }

    // Adds a tip about the mod to the loading screen before a game.
    [HarmonyPatch(typeof(LoadingManager), "Start")]
    internal static class LoadingTip
    {
        // When set, the next loading tip also dumps the canvas and takes a screenshot.
        public static bool DebugCapture;

        private static void Postfix(LoadingManager __instance)
        {
            Features.Safe("loading tip", () => { Add(__instance); }, show: false);
        }

        // The tip is a copy of the game's own tip text, placed under the root canvas.
        private static void Add(LoadingManager lm)
        {
            if (lm.sceneToLoadNext != Scenes.PLAY || lm.tipText == null)
                return;
            Text src = lm.tipText;
            Transform holder = src.canvas != null ? src.canvas.rootCanvas.transform : src.transform.parent;
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, holder, false);
            go.name = "QolTip";
            foreach (ContentSizeFitter f in go.GetComponents<ContentSizeFitter>())
                UnityEngine.Object.Destroy(f); // it would rubber-band the width and center the start
            Text t = go.GetComponent<Text>();
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.alignment = TextAnchor.LowerCenter;
            t.text = "<color=#3DD13D>Quality Of Life:</color> right-click a player to take notes, tag them and see the nodes they went on.";
            t.fontSize = 22;

            // Centered horizontally, just above the game's own tip.
            Vector3[] corners = new Vector3[4];
            src.rectTransform.GetWorldCorners(corners);
            RectTransform holderRt = (RectTransform)holder;
            float above = holderRt.InverseTransformPoint(corners[1]).y;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(1600f, 30f);
            rt.anchoredPosition = new Vector2(0f, above + 16f);
            go.transform.SetAsLastSibling();
            if (DebugCapture)
            {
                DebugCapture = false;
                VoteHistoryDump.DumpTransform(holder);
                Plugin.Instance.StartCoroutine(Shot());
            }
        }

        private static System.Collections.IEnumerator Shot()
        {
            yield return new WaitForSecondsRealtime(0.15f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Plugin.DataDir, "screenshots", "loading.png"));
        }
    }

    // A line in a stack shared by mods, shown outside of play, that says the mod is loaded.
    // Clicking the stack toggles the mods panel.
    internal static class ModBadge
    {
        public const string StackName = "MindnightModBadges";
        private static RectTransform line;

        public static void Tick()
        {
            bool inMenus = PlayManager.Instance == null && !Sandbox.Active;
            if (line == null)
            {
                if (!inMenus)
                    return;
                Build();
            }
            if (line.gameObject.activeSelf != inMenus)
                line.gameObject.SetActive(inMenus);
            // The panel closes once play is under way.
            if (!inMenus && ModsPanel.IsOpen)
                ModsPanel.Close();
        }

        // The first mod to get here creates the stack; the others find it by name.
        private static RectTransform Stack()
        {
            GameObject existing = GameObject.Find(StackName);
            if (existing != null)
                return (RectTransform)existing.transform;
            RectTransform rt = UIKit.Place(UIKit.Rect(StackName, Overlay.Root),
                new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(205f, 6f), new Vector2(560f, 30f));
            VerticalLayoutGroup vg = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            vg.spacing = 2f;
            vg.childAlignment = TextAnchor.LowerLeft;
            vg.childControlWidth = true;
            vg.childControlHeight = true;
            vg.childForceExpandWidth = false;
            vg.childForceExpandHeight = false;
            ContentSizeFitter csf = rt.gameObject.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        // The stack gets a single button; the first mod to add it owns the click.
        private static void MakeClickable(RectTransform stack)
        {
            if (stack.GetComponent<Button>() != null)
                return;
            Image img = stack.gameObject.GetComponent<Image>() ?? stack.gameObject.AddComponent<Image>();
            // Raycast needs a graphic; the button's colors set its tint.
            img.color = Color.white;
            img.raycastTarget = true;
            Button b = stack.gameObject.AddComponent<Button>();
            ColorBlock c = b.colors;
            c.normalColor = new Color(1f, 1f, 1f, 0f);
            c.highlightedColor = new Color(1f, 1f, 1f, 0.08f);
            c.pressedColor = new Color(1f, 1f, 1f, 0.14f);
            c.selectedColor = new Color(1f, 1f, 1f, 0f);
            c.colorMultiplier = 1f;
            b.colors = c;
            b.onClick.AddListener(() => ModsPanel.Toggle());
            UIKit.Tooltip(stack.gameObject, "Click to turn mods on or off.");
        }

        private static void Build()
        {
            RectTransform stack = Stack();
            MakeClickable(stack);
            line = UIKit.Rect("QualityOfLife", stack);
            HorizontalLayoutGroup hg = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            hg.spacing = 8f;
            hg.childAlignment = TextAnchor.MiddleLeft;
            hg.childControlWidth = true;
            hg.childControlHeight = true;
            hg.childForceExpandWidth = false;
            hg.childForceExpandHeight = false;
            LayoutElement dot = UIKit.Image(line, "Dot", PixelArt.Pip(Theme.Hex("#3DD13D")), Color.white, false)
                .gameObject.AddComponent<LayoutElement>();
            dot.preferredWidth = 14f;
            dot.preferredHeight = 14f;
            Text t = UIKit.Text(line, "Text", "Quality Of Life v0.6.3  <color=#6A6A6A>loaded</color>",
                20, Theme.Hex("#B4B4B4"), TextAnchor.MiddleLeft);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            Shadow sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
            sh.effectDistance = new Vector2(2f, -2f);
        }
    }
}
