using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;

namespace MoreGamemodes
{
    /// <summary>
    /// Alphas: in a DEFAULT custom game of 5 to 7 players, everyone is Alpha or Beta.
    /// Alpha hackers must hack every node they are on. Beta hackers secure, and a Beta
    /// who hacks turns Alpha for the rest of the game. One of the players draws the
    /// alignments and hands them out over chat before the game starts.
    /// </summary>
    internal static class AlphasGame
    {
        public enum Kind : byte { Assign = 1, Ack = 2, Converted = 3 }

        public const string Prefix = "[ALPHAS] ";
        public const string RetryCommand = "!alphas";

        static readonly Codec codec = new Codec(Prefix, "MINDNIGHT/Alphas/v1", 3);

        public const int MinPlayers = 5;
        public const int MaxPlayers = 7;

        public const int Alpha = 1;
        public const int Beta = 2;

        /// <summary>Secured nodes a 2-player Beta hack needs.</summary>
        public const int BetaMayHackAt = 2;

        public const string BetaRule =
            "Beta hackers secure. A Beta may hack only when no Alpha teammate is on the node: on a node of 3 or more " +
            "players, or on a 2-player node once 2 nodes are secured. Hacking turns them Alpha " +
            "for the rest of the game.";

        // ----- Per-game state. Everything is re-derived at game start. -----
        static bool active;          // The mode is on and this is an eligible game.
        static bool gameEnded;       // The match is over: ground truth on the whole table.
        static bool shownIntro;      // The local player's alignment intro was shown.
        static PlayManager startedFor; // The game the state above is for.
        static string gameKey;       // Same key on a restart: the exchange is kept.

        static int mask = -1;        // Bit per slot: assigned Alpha.
        static int distributor = -1;
        static int ackedMask = -1;   // The mask this client already acknowledged.
        static readonly HashSet<int> acked = new HashSet<int>();
        static readonly HashSet<int> declared = new HashSet<int>(); // Betas who hacked, by their own word.
        static readonly HashSet<int> deduced = new HashSet<int>();  // Betas who must have hacked, from the node history.
        static float lastStart = -100f;
        static readonly System.Random rng = new System.Random();

        // ----- UI.         -----
        // The icon is a sibling Image of the vote token, anchored like it and
        // placed beside the body.
        static readonly Dictionary<int, Image> icons = new Dictionary<int, Image>();
        // A converted Beta: the struck-out Beta beside the Alpha icon.
        static readonly Dictionary<int, Image> formerIcons = new Dictionary<int, Image>();
        static readonly Dictionary<PlayerInfoItem, string> roleTexts = new Dictionary<PlayerInfoItem, string>();
        // Tooltip components added to the hack button: destroyed in ClearBlocks.
        static readonly List<TooltipTrigger> addedTips = new List<TooltipTrigger>();

        const float IconSize = 56f;
        const float IconSideOffset = 70f;
        const float IconDrop = 40f;
        const float FormerSize = 40f;
        static Text compositionLine;
        // The intro panel the alignment text was appended to.
        static pnlIntro introPanelDone;

        // ----- Composition -----

        /// <summary>Alphas, Betas, random draws for a player count; null = not playable.</summary>
        public static int[] Composition(int n)
        {
            switch (n)
            {
                case 5: return new[] { 2, 2, 1 };
                case 6: return new[] { 3, 2, 1 };
                case 7: return new[] { 3, 3, 1 };
                case 8: return new[] { 3, 3, 2 };
                default: return null;
            }
        }

        public static string CompositionText(int n, bool rich)
        {
            var c = Composition(n);
            if (c == null) return "";
            var alpha = rich ? AlphaArt.Word(true, c[0] > 1) : "Alpha" + (c[0] > 1 ? "s" : "");
            var beta = rich ? AlphaArt.Word(false, c[1] > 1) : "Beta" + (c[1] > 1 ? "s" : "");
            return $"{c[0]} {alpha}, {c[1]} {beta}, {c[2]} random";
        }

        // ----- Game detection and the exchange -----

        /// <summary>True for a custom Default game.</summary>
        static bool DefaultCustom(PlayManager pm)
        {
            return pm != null && pm.GameSession?.Options != null
                && pm.GameSession.Options.GameMode == GameMode.Default
                && PayloadGame.LastMatchType == MatchType.Custom;
        }

        /// <summary>The mode is picked in the lobby or by the sandbox.</summary>
        static bool Applies(PlayManager pm) => DefaultCustom(pm) && (Lobby.Current == Lobby.Mode.Alphas || SandboxBridge.AlphasSelected);
        static bool CountOk(PlayManager pm) => pm.GuysList.Count >= MinPlayers && pm.GuysList.Count <= MaxPlayers;

        /// <summary>True while the running match plays by the Alphas rules.</summary>
        public static bool IsAlphasGame => On(PlayManager.Instance);

        static bool On(PlayManager pm)
        {
            return active && pm != null && pm == startedFor;
        }

        /// <summary>True when the alignments are handed out and everyone answered.</summary>
        public static bool Ready => IsAlphasGame && mask >= 0 && AllAcked(PlayManager.Instance);

        static int Me(PlayManager pm) => pm != null && pm.localGuy != null ? pm.localGuy.Slot : -1;

        static bool InitialAlpha(int slot) { return mask >= 0 && slot >= 0 && slot < 16 && ((mask >> slot) & 1) == 1; }

        /// <summary>1 = Alpha, 2 = Beta, 0 = not an Alphas game (or alignments not drawn yet).</summary>
        public static int AlignmentOf(int slot)
        {
            if (mask < 0 || slot < 0) return 0;
            if (InitialAlpha(slot)) return Alpha;
            // A Beta who hacked is Alpha.
            return declared.Contains(slot) || deduced.Contains(slot) ? Alpha : Beta;
        }

        /// <summary>What the local player may know: their own alignment, a known hacker teammate's, or everyone's once the game ended.</summary>
        public static int KnownAlignment(int slot)
        {
            var pm = PlayManager.Instance;
            if (!IsAlphasGame || mask < 0 || pm == null)
                return 0;
            if (gameEnded) return AlignmentOf(slot);
            if (slot == Me(pm)) return AlignmentOf(slot);
            if (pm.IsHacker && pm.GameSession.KnownHackers != null && pm.GameSession.KnownHackers.Contains(slot))
                return AlignmentOf(slot);
            return 0;
        }

        /// <summary>Players in the numbers the game shows: table order from the first player.</summary>
        static IEnumerable<Guy> InNumberOrder(PlayManager pm)
        {
            var n = pm.GuysList.Count;
            var first = pm.GameSession.FirstPlayer;
            return pm.GuysList.Where(g => g != null).OrderBy(g => n > 0 ? (((g.Slot - first) % n) + n) % n : g.Slot);
        }

        /// <summary>At game start: begin the exchange, or stay out.</summary>
        public static void OnGameStart()
        {
            var pm = PlayManager.Instance;
            if (!Applies(pm))
            {
                active = false;
                return;
            }
            if (!CountOk(pm))
            {
                // The first player announces the wrong count: a plain DEFAULT game.
                active = false;
                Plugin.Instance.StartCoroutine(WrongCount(pm));
                return;
            }
            // A public lobby filled up with bots can't play Alphas.
            if (!SandboxBridge.AlphasSelected && Lobby.LastPublic && HasBots(pm))
            {
                active = false;
                Plugin.Instance.StartCoroutine(Announce(pm,
                    Prefix + "Alphas can't be played with bots (public lobby with fewer than 5 players). This is a regular DEFAULT game."));
                return;
            }
            var key = PayloadGame.KeyOf(pm);
            ResetUi();
            if (active && key == gameKey && !gameEnded)
            {
                // The same game again: the alignments and the exchange are still valid.
                startedFor = pm;
                shownIntro = true; // The intro was already shown.
                return;
            }
            Begin(pm, key);
            StartExchange(pm);
            if (SandboxBridge.AlphasSelected)
                Plugin.Instance.StartCoroutine(SandboxBridge.PlayAlphasBots(pm));

            Plugin.Log.LogInfo("Alphas: Alphas game, starting the exchange.");
        }

        static IEnumerator Announce(PlayManager pm, string text)
        {
            yield return new WaitForSeconds(1.5f);
            if (PlayManager.Instance != pm || Me(pm) != pm.GameSession.FirstPlayer) yield break;
            yield return ChatOut.Send(text);
        }

        static IEnumerator WrongCount(PlayManager pm)
        {
            yield return new WaitForSeconds(1.5f);
            if (PlayManager.Instance != pm || Me(pm) != pm.GameSession.FirstPlayer) yield break;
            yield return ChatOut.Send(
                Prefix + "Alphas needs " + MinPlayers + " to " + MaxPlayers + " players. This is a regular DEFAULT game.");
        }

        static void Begin(PlayManager pm, string key)
        {
            ResetUi();
            active = true;
            startedFor = pm;
            gameKey = key;
            ackedMask = mask = distributor = -1;
            declared.Clear();
            deduced.Clear();
            gameEnded = false;
            shownIntro = false;
        }

        static void StartExchange(PlayManager pm)
        {
            acked.Clear();
            lastStart = Time.time;
            if (routine != null) Plugin.Instance.StopCoroutine(routine);
            routine = Plugin.Instance.StartCoroutine(Run(pm));
        }

        static bool Alive(PlayManager pm) => On(pm) && PlayManager.Instance == pm;

        /// <summary>The first player in table order draws and hands out the alignments; the others wait their turn.</summary>
        static IEnumerator Run(PlayManager pm)
        {
            var t0 = Time.time;
            var me = Me(pm);
            if (me < 0) yield break;
            if (mask >= 0 && distributor != me)
            {
                // Someone else already handed out the alignments.
                routine = null;
                yield break;
            }

            if (mask < 0)
            {
                var rank = InNumberOrder(pm).Select(g => g.Slot).ToList().IndexOf(me);
                // The first in order draws after a short random wait, the others later.
                var myTurn = rank <= 0 ? Rand(0.3f, 0.6f) : 3.5f * rank;
                while (mask < 0 && Time.time < t0 + myTurn)
                {
                    if (!Alive(pm)) yield break;
                    yield return null;
                }
                if (mask >= 0)
                {
                    routine = null;
                    yield break; // Somebody announced first.
                }
                mask = Draw(pm);
                distributor = me;
                Plugin.Log.LogInfo("Alphas: you hand out the alignments (rank " + rank + ").");
            }

            yield return ChatOut.Send(codec.Encode((byte)Kind.Assign, (byte)(mask & 0xFF), (byte)((mask >> 8) & 0xFF)));

            RefreshUi(pm);
            var until = Time.time + 4f;
            while (Time.time < until && !AllAcked(pm))
            {
                if (!Alive(pm)) yield break;
                yield return null;
            }
            yield return new WaitForSeconds(0.4f);
            if (!Alive(pm)) yield break;
            yield return ChatOut.Send(ReadyText());
            routine = null;
        }

        static int Draw(PlayManager pm)
        {
            var slots = pm.GuysList.Where(g => g != null).Select(g => g.Slot).OrderBy(_ => rng.Next()).ToList();
            var comp = Composition(slots.Count) ?? new[] { slots.Count / 2, slots.Count / 2, slots.Count % 2 };
            var m = 0;
            for (var i = 0; i < slots.Count; i++)
                if (i < comp[0] || (i >= comp[0] + comp[1] && rng.Next(2) == 0))
                    m |= 1 << slots[i];

            return m;
        }

        /// <summary>Everyone but the distributor answered, or every other human when bots fill the table.</summary>
        static bool AllAcked(PlayManager pm)
        {
            if (mask < 0 || pm == null) return false;
            var others = pm.GuysList.Where(g => g != null && g.Slot != distributor).ToList();
            if (others.All(g => acked.Contains(g.Slot))) return true;
            var humans = SandboxBridge.AlphasSelected ? 0 : Lobby.HumanCount;
            return humans > 0 && humans < pm.GuysList.Count
                && others.Count(g => acked.Contains(g.Slot)) >= humans - 1; // The distributor never acks.
        }

        static bool HasBots(PlayManager pm)
        {
            return !SandboxBridge.AlphasSelected && Lobby.HumanCount > 0 && pm != null && Lobby.HumanCount < pm.GuysList.Count;
        }

        /// <summary>The status line: lists exactly who never answered.</summary>
        public static string ReadyText()
        {
            var pm = PlayManager.Instance;
            if (pm == null || mask < 0) return Prefix + "Alphas mode is not ready: nobody handed out the alignments. Type " + RetryCommand + " to retry.";
            var missing = InNumberOrder(pm).Where(g => g.Slot != distributor && !acked.Contains(g.Slot)).Select(g => g.Username).ToList();
            return AllAcked(pm)
                ? Prefix + "Alphas mode is ready: " + CompositionText(pm.GuysList.Count, false) + "." + (HasBots(pm) ? " Bots don't follow the alignment rules." : "")
                : ChatOut.Fit(Prefix + "Alphas mode is not ready. No answer from ", "", missing, " (no More Gamemodes mod?). Type " + RetryCommand + " to retry.");
        }

        static void Retry()
        {
            var pm = PlayManager.Instance;
            if (!Applies(pm) || !CountOk(pm) || Lobby.LastPublic && HasBots(pm) || On(pm) && AllAcked(pm) || Time.time - lastStart < 8f) return;
            if (!On(pm)) Begin(pm, PayloadGame.KeyOf(pm));
            ackedMask = -1;
            Plugin.Log.LogInfo("Alphas: retrying the distribution.");
            StartExchange(pm);
        }

        public static void OnChat(ReceiveChatPacket packet)
        {
            if (packet == null || packet.Message == null) return;
            if (packet.Message.Trim().Equals(RetryCommand, StringComparison.OrdinalIgnoreCase)) { Retry(); return; }

            var pm = PlayManager.Instance;
            if (!On(pm) || !codec.Decode(packet.Message, out var kind, out var lo, out var hi)) return;
            var m = lo | (hi << 8);
            switch ((Kind)kind)
            {
                case Kind.Assign:
                    // The first distributor wins; a repeat from the same distributor is taken.
                    if (mask >= 0 && distributor != packet.Slot && distributor >= 0) break;
                    mask = m;
                    distributor = packet.Slot;
                    if (pm != null && packet.Slot != Me(pm) && ackedMask != mask)
                    {
                        ackedMask = mask; // One ack per mask.
                        Plugin.Instance.StartCoroutine(AckLater(pm, mask));
                    }
                    RefreshUi(pm);
                    break;

                case Kind.Ack:
                    if (m == mask) acked.Add(packet.Slot);
                    break;

                case Kind.Converted:
                    declared.Add(packet.Slot);
                    RefreshUi(pm);
                    break;
            }
        }

        static IEnumerator AckLater(PlayManager pm, int m)
        {
            yield return new WaitForSeconds(Rand(0.2f, 0.8f));
            if (!Alive(pm) || mask != m) yield break;
            yield return ChatOut.Send(codec.Encode((byte)Kind.Ack, (byte)(m & 0xFF), (byte)((m >> 8) & 0xFF)));
        }

        // ----- Test access -----

        /// <summary>Chat codec access for tests.</summary>
        public static string EncodeFor(Kind kind, int data) => codec.Encode((byte)kind, (byte)(data & 0xFF), (byte)((data >> 8) & 0xFF));
        public static int Mask => mask;

        // ----- Hacker panel blocks -----

        public static void OnHackerPanel(MissionPhasePanel panel)
        {
            ClearBlocks(panel);
            var pm = PlayManager.Instance;
            if (!IsAlphasGame || panel == null || pm == null || !pm.IsHacker) return;
            var me = Me(pm);
            var mine = AlignmentOf(me);
            if (mine == Alpha)
            {
                Block(panel.btnSecure, "You are " + AlphaArt.Word(true) + ": Alpha hackers must hack every node they are on.");
                return;
            }
            if (mine != Beta) return;

            var team = pm.missionPhaseStartPacket?.Players ?? new int[0];
            var alphaWord = AlphaArt.Word(true);
            var betaWord = AlphaArt.Word(false);
            switch (BetaMayHack(me, team, pm.missionsSucceeded))
            {
                case BetaChoice.AlphaOnNode:
                    Block(panel.btnHack, "You are " + betaWord + " and an " + alphaWord + " teammate is on this node: " + betaWord + " hackers secure when an " + alphaWord + " is with them.");
                    break;
                case BetaChoice.TooEarly:
                    Block(panel.btnHack, "You are " + betaWord + ": you can't hack a 2-player node before " + BetaMayHackAt + " nodes are secured.");
                    break;
                case BetaChoice.BigNode:
                    Tip(panel.btnHack, "No " + alphaWord + " on this node: you may hack it, and you become " + alphaWord +
                        " for the rest of the game." +
                        (team.Count(s => s != me && IsKnownHacker(pm, s) && AlignmentOf(s) == Beta) > 0
                            ? " Another " + betaWord + " is with you: only one of you should hack." : ""));
                    break;
                case BetaChoice.LateTwoNode:
                    Tip(panel.btnHack, BetaMayHackAt + " nodes are secured: you may hack this 2-player node, and you become " + alphaWord + " for the rest of the game.");
                    break;
            }
        }

        enum BetaChoice { AlphaOnNode, TooEarly, BigNode, LateTwoNode }

        static BetaChoice BetaMayHack(int me, int[] team, int secured)
        {
            var pm = PlayManager.Instance;
            if (team.Any(s => s != me && IsKnownHacker(pm, s) && AlignmentOf(s) == Alpha)) return BetaChoice.AlphaOnNode;
            if (team.Length >= 3) return BetaChoice.BigNode;
            return secured < BetaMayHackAt ? BetaChoice.TooEarly : BetaChoice.LateTwoNode;
        }

        static bool IsKnownHacker(PlayManager pm, int slot) { return pm != null && pm.GameSession?.KnownHackers != null && pm.GameSession.KnownHackers.Contains(slot); }

        /// <summary>Panel recycling: the blocks ride buttons the game re-enables.</summary>
        public static void ClearBlocks(MissionPhasePanel panel)
        {
            if (panel == null) return;
            foreach (var b in new ButtonFill[] { panel.btnSecure, panel.btnHack })
            {
                if (b == null) continue;
                var overlay = b.transform.Find("MgBlock");
                if (overlay != null) overlay.gameObject.SetActive(false);
            }
            foreach (var t in addedTips)
                if (t != null) UnityEngine.Object.DestroyImmediate(t);
            addedTips.Clear();
        }

        /// <summary>Disabled button with a cross overlay and a tooltip saying why.</summary>
        static void Block(ButtonFill button, string why)
        {
            if (button == null) return;
            button.interactable = false;
            var x = Overlay(button, "MgBlock", AlphaArt.Cross(), Color.white);
            x.preserveAspect = true;
            var rt = x.rectTransform;
            rt.anchorMin = new Vector2(0.06f, 0.06f);
            rt.anchorMax = new Vector2(0.94f, 0.94f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            SetTip(x.gameObject, why);
        }

        static void Tip(ButtonFill button, string text)
        {
            if (button == null || button.imageButton == null) return;
            var go = button.imageButton.gameObject;
            if (go.GetComponent<TooltipTrigger>() != null) return;
            var tt = go.AddComponent<TooltipTrigger>();
            tt.tooltipString = text;
            addedTips.Add(tt);
        }

        static Image Overlay(ButtonFill button, string name, Sprite sprite, Color color)
        {
            var t = button.transform.Find(name);
            Image img;
            if (t == null)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(button.transform, false);
                img = go.GetComponent<Image>();
            }
            else
            {
                img = t.GetComponent<Image>();
            }
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = true;
            img.transform.SetAsLastSibling();
            img.gameObject.SetActive(true);
            return img;
        }

        static void SetTip(GameObject go, string text)
        {
            var tt = go.GetComponent<TooltipTrigger>() ?? go.AddComponent<TooltipTrigger>();
            tt.tooltipString = text;
        }

        // ----- UI  -----

        internal static void DebugTurn(int slot) // Test-only entry.
        {
            if (!IsAlphasGame) return;
            declared.Add(slot);
            RefreshUi(PlayManager.Instance);
        }

        /// <summary>A hacker's hack request just went out: if their slot is Beta, they just turned Alpha.</summary>
        public static void OnLocalHack()
        {
            var pm = PlayManager.Instance;
            if (!IsAlphasGame || pm == null || !pm.IsHacker) return;
            var me = Me(pm);
            if (AlignmentOf(me) != Beta) return;
            declared.Add(me);
            RefreshUi(pm);
        }

        /// <summary>
        /// Marks Betas who must have hacked. On every hacked or failed node, the hacks beyond
        /// the Alphas on it go to its Betas when there are enough for all of them, or else to
        /// the Betas who declared their hack when they account for exactly the rest.
        /// </summary>
        static void Deduce(PlayManager pm, ICollection<int> hackers)
        {
            var history = pm?.GameSession?.MatchHistory;
            if (history == null || hackers == null || mask < 0) return;

            deduced.Clear();
            foreach (var node in history.NodeHistory)
            {
                if (node.State != NodeState.Hacked && node.State != NodeState.Failed) continue;
                var team = node.LastCompleteProposal?.ProposedPlayers;
                if (team == null) continue;
                var list = team.Where(g => g != null && hackers.Contains(g.Slot)).Select(g => g.Slot).ToList();
                var alphas = list.Where(s => InitialAlpha(s) || deduced.Contains(s)).ToList();
                var betas = list.Except(alphas).ToList();
                var room = node.NumHacks - alphas.Count;
                if (room <= 0 || betas.Count == 0) continue;
                if (room >= betas.Count)
                {
                    // Enough hacks left for every Beta on the node: they all hacked.
                    foreach (var s in betas) deduced.Add(s);
                    continue;
                }
                // Otherwise only the Betas who declared their hack, when they account for the rest.
                var chose = betas.Where(declared.Contains).ToList();
                if (chose.Count == room)
                    foreach (var s in chose) deduced.Add(s);
            }
        }

        static void ResetUi()
        {
            foreach (var img in icons.Values)
                if (img != null) UnityEngine.Object.Destroy(img.gameObject);
            foreach (var img in formerIcons.Values)
                if (img != null) UnityEngine.Object.Destroy(img.gameObject);
            foreach (var kv in roleTexts)
            {
                var txt = kv.Key != null ? kv.Key.txtRole : null;
                if (txt == null) continue;
                txt.text = kv.Value;
                var strike = txt.transform.Find("MgStrike");
                if (strike != null) strike.gameObject.SetActive(false);
            }
            if (compositionLine != null) UnityEngine.Object.Destroy(compositionLine.gameObject);
            icons.Clear();
            formerIcons.Clear();
            roleTexts.Clear();
            compositionLine = null;
            introPanelDone = null;
        }

        public static void Tick()
        {
            var pm = PlayManager.Instance;
            if (!IsAlphasGame || pm == null) return;
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;    // Recycled rows and late packets: the UI repairs itself.
            if (!gameEnded && pm.IsHacker && Time.unscaledTime >= nextDeduce)
            {
                nextDeduce = Time.unscaledTime + 1f;
                Deduce(pm, pm.GameSession.KnownHackers);
            }
            RefreshUi(pm);
        }

        // ----- Player cards -----

        static float nextTick;
        static float nextDeduce;

        public static void RefreshUi(PlayManager pm)
        {
            if (!IsAlphasGame || pm == null) return;
            foreach (var g in pm.GuysList)
                if (g != null) UpdateIcon(g, KnownAlignment(g.Slot));

            UpdatePlayerInfo(pm);
            UpdateCompositionLine(pm);
            if (!shownIntro && mask >= 0 && !gameEnded)
            {
                shownIntro = true; // Once, even if the intro cannot be shown.
                ShowIntro(pm);
            }
        }

        static void UpdateIcon(Guy g, int align)
        {
            if (g.VoteImage == null) return;
            if (!icons.TryGetValue(g.Slot, out var img) || img == null)
            {
                if (align == 0) return;
                var anchor = g.VoteImage.rectTransform;
                var go = new GameObject("MgAlign", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(anchor.parent, false);
                img = go.GetComponent<Image>();
                img.raycastTarget = true;
                img.preserveAspect = true;
                go.AddComponent<TooltipTrigger>();
                var rt = img.rectTransform;
                rt.anchorMin = anchor.anchorMin;
                rt.anchorMax = anchor.anchorMax;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(IconSize, IconSize);
                rt.anchoredPosition = anchor.anchoredPosition;
                icons[g.Slot] = img;
            }
            var show = align != 0;
            if (img.gameObject.activeSelf != show) img.gameObject.SetActive(show);
            if (!show) return;
            img.sprite = AlphaArt.Symbol(align == Alpha);
            var tt = img.GetComponent<TooltipTrigger>();
            if (tt != null) tt.tooltipString = IconTip(g, align == Alpha);
            var toLeft = PlaceBesideBody(g, img.rectTransform);

            // A converted Beta wears both marks: the class now, the side they had before it.
            var former = align == Alpha && !InitialAlpha(g.Slot);
            formerIcons.TryGetValue(g.Slot, out var under);
            if (former && under == null)
            {
                var go = new GameObject("MgAlignFormer", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(img.transform.parent, false);
                under = go.GetComponent<Image>();
                under.raycastTarget = true;
                under.preserveAspect = true;
                under.sprite = AlphaArt.StruckBeta();
                go.AddComponent<TooltipTrigger>();
                var rt = under.rectTransform;
                var top = img.rectTransform;
                rt.anchorMin = top.anchorMin;
                rt.anchorMax = top.anchorMax;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(FormerSize, FormerSize);
                formerIcons[g.Slot] = under;
            }
            if (under == null) return;
            if (under.gameObject.activeSelf != former) under.gameObject.SetActive(former);
            if (!former) return;
            var utt = under.GetComponent<TooltipTrigger>();
            if (utt != null) utt.tooltipString = img.GetComponent<TooltipTrigger>()?.tooltipString;
            under.rectTransform.localPosition = img.rectTransform.localPosition + new Vector3(toLeft * (IconSize + FormerSize) / 2f, 0f, 0f);
            under.rectTransform.localScale = img.rectTransform.localScale;
        }

        /// <summary>Tooltip text of an alignment icon.</summary>
        static string IconTip(Guy g, bool alpha)
        {
            var pm = PlayManager.Instance;
            var word = AlphaArt.Word(alpha);
            var rule = alpha ? "Alpha hackers must hack every node they are on."
                             : BetaRule;
            var converted = alpha && !InitialAlpha(g.Slot);
            if (gameEnded) return g.Username + " was " + word + (converted ? " (turned Alpha by hacking during the game)." : ".");
            if (pm != null && g.Slot == Me(pm))
                return "You are " + word + (converted ? " (you hacked as a Beta)" : "") + ". "
                    + (pm.IsHacker ? rule
                        : "As an agent you always secure: alignments only bind hackers. " + rule);
            return "Your hacker teammate " + g.Username + " is " + word + (converted ? " (turned Alpha by hacking)" : "") + ". " + rule;
        }

        /// <summary>
        /// Places the icon beside and below the body, on the side facing the table's center,
        /// and returns that side (1 or -1) in the parent's space.
        /// </summary>
        static float PlaceBesideBody(Guy g, RectTransform rt)
        {
            var body = Body(g);
            if (body == null || !(rt.parent is RectTransform parent))
                return 1f;

            // Project the body's center into the parent's space.
            var p = parent.InverseTransformPoint(body.TransformPoint(body.rect.center));
            // Players left of the table's center get the icon on their right, the others on their left.
            var centerX = 0f;
            var n = 0;
            var pm = PlayManager.Instance;
            if (pm != null) foreach (var other in pm.GuysList)
            {
                if (other == null) continue;
                centerX += other.transform.position.x;
                n++;
            }
            centerX = n > 0 ? centerX / n : 0f;
            var toLeft = g.transform.position.x < centerX ? 1f : -1f;
            var sign = parent.lossyScale.x < 0f ? -1f : 1f;
            rt.localPosition = new Vector3(p.x + toLeft * sign * IconSideOffset, p.y - IconDrop, 0f);
            var scaleX = rt.parent.lossyScale.x < 0f ? -1f : 1f;
            if (!Mathf.Approximately(rt.localScale.x, scaleX)) rt.localScale = new Vector3(scaleX, 1f, 1f);
            return toLeft * sign;
        }

        /// <summary>The body: the biggest image under the figure, its shadow left out.</summary>
        static RectTransform Body(Guy g)
        {
            if (g.GuyAnim == null) return null;
            Image best = null;
            var bestArea = 0f;
            foreach (var img in g.GuyAnim.GetComponentsInChildren<Image>(true))
            {
                if (img == g.GuyAnim.ShadowImage) continue;
                var area = img.rectTransform.rect.width * img.rectTransform.rect.height;
                if (area <= bestArea) continue;
                bestArea = area;
                best = img;
            }

            return best != null ? best.rectTransform : null;
        }

        static void UpdatePlayerInfo(PlayManager pm)
        {
            var info = pm.ui?.pnlPlayerInfo;
            if (info?.Items == null || info.Items.Count == 0) return;
            var me = Me(pm);
            SetRole(info.Items[0], me);

            // Rows after the first are the hacker teammates, for hackers only.
            if (pm.IsHacker && pm.GameSession.KnownHackers != null)
            {
                var teammates = pm.GameSession.KnownHackers.Where(s => s != me).ToList();
                for (var i = 0; i < teammates.Count && i + 1 < info.Items.Count; i++)
                    SetRole(info.Items[i + 1], teammates[i]);
            }
        }

        static void SetRole(PlayerInfoItem item, int slot)
        {
            var align = KnownAlignment(slot);
            if (item == null || item.txtRole == null || align == 0) return;
            var txt = item.txtRole;
            if (!roleTexts.TryGetValue(item, out var baseText))
            {
                baseText = txt.text;
                roleTexts[item] = baseText;
            }

            // A converted Beta shows the struck-out Beta before the Alpha.
            var converted = align == Alpha && !InitialAlpha(slot);
            var prefix = baseText + "  ";
            var labeled = prefix + (converted ? AlphaArt.Word(false) + " " + AlphaArt.Word(true) : AlphaArt.Word(align == Alpha));
            if (txt.text != labeled)
            {
                txt.supportRichText = true;
                txt.text = labeled;
            }

            var strike = txt.transform.Find("MgStrike");
            if (!converted)
            {
                if (strike != null) strike.gameObject.SetActive(false);
                return;
            }
            Image bar;
            if (strike == null)
            {
                // A bar striking out the Beta word.
                var go = new GameObject("MgStrike", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(txt.transform, false);
                bar = go.GetComponent<Image>();
                bar.raycastTarget = false;
                bar.color = new Color32(237, 28, 37, 255);
            }
            else
            {
                bar = strike.GetComponent<Image>();
            }
            bar.gameObject.SetActive(true);

            // Span the Beta word, measured with the row's own settings.
            var before = TextWidth(txt, prefix);
            var after = TextWidth(txt, prefix + AlphaArt.Word(false));
            var a = txt.alignment;
            var ay = a == TextAnchor.UpperLeft || a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight ? 1f
                   : a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight ? 0f : 0.5f;
            var rt = bar.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, ay);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(Mathf.Max(2f, after - before + 2f), Mathf.Max(2f, Mathf.Round(txt.fontSize / 8f)));
            // Half a line down from the top edge, or up from the bottom edge.
            var w = txt.fontSize;
            rt.anchoredPosition = new Vector2(before - 1f, ay == 1f ? -w / 2f : (ay == 0f ? w / 2f : 0f));
        }

        /// <summary>Preferred width of a rich-text string in the row's font.</summary>
        static float TextWidth(Text t, string s)
        {
            var settings = t.GetGenerationSettings(new Vector2(10000f, t.rectTransform.rect.height));
            settings.richText = true;
            return t.cachedTextGeneratorForLayout.GetPreferredWidth(s, settings) / t.pixelsPerUnit;
        }

        static void UpdateCompositionLine(PlayManager pm)
        {
            var src = pm.ui?.txtHackersInSystem;
            if (src == null) return;
            if (compositionLine == null)
            {
                compositionLine = UnityEngine.Object.Instantiate(src, src.transform.parent, false);
                compositionLine.name = "MgComposition";
                compositionLine.supportRichText = true;
                compositionLine.color = new Color(0.78f, 0.78f, 0.78f, 1f);
                compositionLine.fontSize = Mathf.RoundToInt(src.fontSize * 0.8f);
                var tt = compositionLine.GetComponent<TooltipTrigger>() ?? compositionLine.gameObject.AddComponent<TooltipTrigger>();
                tt.tooltipString = "Alphas mode: every player is Alpha or Beta. Alpha hackers must hack. Beta hackers secure. A Beta may hack only when no Alpha teammate is on the node: on a node of 3 or more players, or on a 2-player node once " + BetaMayHackAt + " nodes are secured. Hacking turns them Alpha for the rest of the game. Hackers know their teammates' alignment.";
            }
            // Upper case, with the color tags kept in lower case.
            var text = CompositionText(pm.GuysList.Count, true).ToUpperInvariant();
            text = System.Text.RegularExpressions.Regex.Replace(text, @"<COLOR=#([0-9A-F]{6})>", "<color=#$1>").Replace("</COLOR>", "</color>");
            if (compositionLine.text != text) compositionLine.text = text;
            // Keep the line right after the hackers-in-system line.
            var want = src.transform.GetSiblingIndex() + 1;
            if (compositionLine.transform.GetSiblingIndex() != want) compositionLine.transform.SetSiblingIndex(want);
            if (!compositionLine.gameObject.activeSelf) compositionLine.gameObject.SetActive(true);
        }

        // ----- Alignment intro -----

        static void ShowIntro(PlayManager pm)
        {
            var me = Me(pm);
            var align = AlignmentOf(me);
            if (align == 0) return;
            var alpha = align == Alpha;
            string alignmentText;
            if (!pm.IsHacker)
            {
                alignmentText = "Your alignment: " + AlphaArt.Word(alpha) + " (it only binds hackers).";
            }
            else if (alpha)
            {
                alignmentText = "You are " + AlphaArt.Word(true) + ": hack every node you are on.";
            }
            else
            {
                alignmentText = "You are " + AlphaArt.Word(false) + ": secure. Without an " + AlphaArt.Word(true) +
                    " on the node, you may hack 3+ nodes (2-player nodes once 2 are secured) and turn " + AlphaArt.Word(true) + ".";
            }

            // Hackers also see their teammates' alignments.
            if (pm.IsHacker && pm.GameSession.KnownHackers != null)
            {
                var teammates = pm.GameSession.KnownHackers.Where(s => s != me).Select(s => pm.GuyArray[s]).Where(g => g != null).ToList();
                if (teammates.Count > 0)
                {
                    alignmentText += "\nTeammates: " + string.Join(", ", teammates.Select(g => PlainColoredName(g) + " (" + AlphaArt.Word(AlignmentOf(g.Slot) == Alpha) + ")").ToArray()) + ".";
                }
            }

            var panel = pm.IsHacker ? pm.ui?.pnlIntroBad : pm.ui?.pnlIntroGood;
            if (panel == null || panel.txtMain == null) return;
            // Once per panel object: the text is appended only once.
            if (introPanelDone != panel)
            {
                introPanelDone = panel;
                panel.txtMain.supportRichText = true;
                panel.txtMain.text = panel.txtMain.text.TrimEnd() + "\n\n" + alignmentText;
            }
            // Make room for the longer text.
            var box = panel.txtMain.transform.parent as RectTransform;
            if (box != null && box.rect.height < 666f) box.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 666f);
            // Show this panel and hide the other one.
            var other = pm.IsHacker ? pm.ui.pnlIntroGood : pm.ui.pnlIntroBad;
            if (other != null) other.gameObject.SetActive(false);
            panel.gameObject.SetActive(true);
            panel.transform.parent.gameObject.SetActive(true);
        }

        static string PlainColoredName(Guy g) => PlayerColors.GuyName(g).Replace("<noparse>", "").Replace("</noparse>", ""); // The intro text would print the noparse tags.

        // ----- Game end -----

        public static void BeforeGameEnd()
        {
            var pm = PlayManager.Instance;
            if (!On(pm)) return;
            gameEnded = true;
            // Hide an intro still on screen.
            foreach (var intro in new[] { pm?.ui?.pnlIntroGood, pm?.ui?.pnlIntroBad })
                if (intro != null && intro.transform.parent.gameObject.activeSelf)
                    intro.transform.parent.gameObject.SetActive(false);
        }

        public static void OnGameEnd(GameEndPacket packet)
        {
            var pm = PlayManager.Instance;
            if (!On(pm) || mask < 0) return;
            gameEnded = true;
            // A Beta who hacked tells the others.
            var me = Me(pm);
            if (declared.Contains(me) && !InitialAlpha(me))
                Plugin.Instance.StartCoroutine(ChatOut.Send(codec.Encode((byte)Kind.Converted, (byte)me, 0)));

            Deduce(pm, packet?.Hackers ?? new int[0]);
            RefreshUi(pm);
            Plugin.Instance.StartCoroutine(LateRefresh(pm));
        }

        static IEnumerator LateRefresh(PlayManager pm)
        {
            yield return new WaitForSeconds(1.5f);
            if (PlayManager.Instance == pm) RefreshUi(pm);
        }

        public static void OnExit()
        {
            if (routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(routine);
            routine = null;
            ResetUi();
        }

        static Coroutine routine;
        static float Rand(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
    }
}
