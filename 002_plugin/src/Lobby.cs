using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace MoreGamemodes
{
    // The lobby game-mode picker. The base game's modes stay as they are. Payload and Alphas are the mod's:
    // picking one sets the lobby to the matching base server mode, and the host announces it in a coded chat
    // line that only modded clients read.
    internal static class Lobby
    {
        private enum LobbyKind : byte { Mode = 1 }
        // The lobby's mod mode. None means the lobby is on a base game mode.
        public enum Mode { None, Payload, Alphas }

        // One offered mode: its dropdown label, its server mode and legal player counts, the plain messages that
        // announce it, and the description under the dropdown at a given headcount.
        private sealed class Def
        {
            public Mode Mode;
            public string Label;
            public GameMode Server;
            public int Min, Max;
            public string OnText, OffText;
            public Func<int, string> Description;
        }
        private static readonly Codec lobbyCodec = new Codec("[MG] ", "MINDNIGHT/Lobby/v1", 1);
        // Bots fill a lobby up to at least this many players.
        public const int BotFill = 5;
        private const string NoBotsText = "Not available in a public lobby with fewer than 5 players: "
            + "the game fills it with bots, and bots can't answer the mod's coded messages.";
        private const string Experimental = " <color=#8C8C8C>(experimental)</color>";
        /// <summary>
        /// For example, 3 humans count as 5 and 6 humans count as 6.
        /// </summary>
        private static int Effective(int humans) => Mathf.Max(humans, BotFill);
        // The lobby's human headcount as of the last roster update.
        public static int HumanCount => lastPlayerCount;
        // Whether the lobby was public as of the last roster update.
        public static bool LastPublic => lastPublic;
        private static bool lastPublic;
        /// <summary>
        /// Labels must be unique and must match the "Payload" and "Alphas" checks in ColoredLabel,
        /// Rules and OnDropdownShown.
        /// </summary>
        private static readonly Def[] Defs = new[]
        {
            new Def { Mode = Mode.Payload, Label = "Payload", Server = GameMode.MainframeMode, Min = PayloadGame.MinPlayers, Max = 8,
                OnText = "[PAYLOAD] Game mode set to Payload: MAINFRAME + the Payload role. Every player needs the More Gamemodes mod.",
                OffText = "[PAYLOAD] Payload mode is off.",
                Description = n => "MAINFRAME + the Payload, an agent who sees the Admin and the Scriptie. 7 or 8 players, everyone needs More Gamemodes." + Warning(n, PayloadGame.MinPlayers, 8) },
            new Def { Mode = Mode.Alphas, Label = "Alphas", Server = GameMode.AgentVsHacker, Min = AlphasGame.MinPlayers, Max = AlphasGame.MaxPlayers,
                OnText = "[ALPHAS] Game mode set to Alphas: DEFAULT + Alpha / Beta alignments. Every player needs the More Gamemodes mod.",
                OffText = "[ALPHAS] Alphas mode is off.",
                Description = n => "<color=#8C8C8C>(experimental)</color> DEFAULT + " + AlphaArt.Word(true) + " / " + AlphaArt.Word(false)
                                   + ": Alpha hackers hack, Beta hackers secure. 5 to 7 players, everyone needs More Gamemodes."
                                   + (n is >= AlphasGame.MinPlayers and <= AlphasGame.MaxPlayers ? "\n" + n + " players: " + AlphasGame.CompositionText(n, true) + "." : Warning(n, AlphasGame.MinPlayers, AlphasGame.MaxPlayers)) },
        };
        private static Mode mode;
        // A mode stays live only in the lobby it was announced in. Null means no mode.
        private static string lobbyId;
        // The lobby screen's mode dropdown, recognised in the dropdown postfixes.
        private static Dropdown modeDropdown;
        // The screen the picker was last set up on.
        private static CustomGameScreen screenRef;
        // The lobby's human headcount as of the last reset, so the host re-announces the mode when someone joins.
        private static int lastPlayerCount;

        /// <summary>
        /// mode keeps its last value after a mode ends; only lobbyId decides whether it is live, so
        /// clearing lobbyId alone turns the mode off.
        /// </summary>
        public static Mode Current => lobbyId == null ? Mode.None : mode;
        // The lobby screen the picker stands on.
        internal static CustomGameScreen Screen => screenRef;

        private static Def Find(Mode m) => Defs.FirstOrDefault(d => d.Mode == m);
        private static Def FindLabel(string label) => Defs.FirstOrDefault(d => d.Label == label);

        private static Traverse T(CustomGameScreen s) => Traverse.Create(s);
        private static Dropdown ModeDropdown(CustomGameScreen s) => T(s).Field("drpGameMode").GetValue<Dropdown>();
        private static LobbyInfoPacket Config(CustomGameScreen s)
            => T(s).Property("LobbyConfig").GetValue<LobbyInfoPacket>();
        /// <summary>
        /// A missing config or roster counts as 0 players.
        /// </summary>
        private static int PlayerCount(LobbyInfoPacket cfg) => cfg?.Players == null ? 0 : cfg.Players.Length;

        // A public lobby under BotFill is filled with bots, which can't take part in the mod's modes.
        private static bool BotsInPublic(LobbyInfoPacket cfg)
            => cfg?.GameOptions != null && cfg.GameOptions.Visibility == Visibility.Public && PlayerCount(cfg) < BotFill;

        private static int IndexOf(Dropdown drp, string label)
        {
            for (int i = 0; i < drp.options.Count; i++)
                if (drp.options[i].text == label) return i;
            return -1;
        }

        private static void SetDescription(CustomGameScreen screen, Def def)
        {
            var txt = T(screen).Field("txtGameModeDescription").GetValue<Text>();
            if (txt == null) return;
            txt.supportRichText = true;
            var cfg = Config(screen);
            var humans = PlayerCount(cfg);
            // Use the effective count, because bots fill the lobby up to BotFill.
            string desc = def.Description(Effective(humans));
            if (BotsInPublic(cfg)) desc += "\n<color=#ED1C25>" + NoBotsText + "</color>";
            // Say how the counting works: the humans plus bots up to the game's minimum.
            else if (humans < BotFill) desc += "\n<color=#8C8C8C>" + humans + " player" + (humans > 1 ? "s" : "")
                + " + bots up to " + BotFill + " (bots don't follow the mode).</color>";
            txt.text = desc;
        }

        // Adds the mod's entries to the mode dropdown when the lobby screen opens.
        public static void OnEnable(CustomGameScreen screen)
        {
            var drp = ModeDropdown(screen);
            if (drp == null) return;
            screenRef = screen;
            modeDropdown = drp;
            bool added = false;
            foreach (var def in Defs)
                if (IndexOf(drp, def.Label) < 0)
                {
                    drp.options.Add(new Dropdown.OptionData(def.Label));
                    added = true;
                }
            // The options were already added, so the template was already sized.
            if (!added) return;
            // Grow the list template to hold every option, and drop its scrollbar.
            var template = drp.template;
            if (template != null)
            {
                var toggle = template.GetComponentInChildren<Toggle>(true);
                // If there is no toggle or its height is zero, fall back to 36.
                float row = toggle != null ? ((RectTransform)toggle.transform).rect.height : 36f;
                // For example, 5 options with 36-pixel rows give 5 × 36 + 40 = 220. Max never
                // shrinks a taller template.
                template.sizeDelta = new Vector2(template.sizeDelta.x,
                    Mathf.Max(template.sizeDelta.y, (row > 0f ? row : 36f) * drp.options.Count + 40f));
                var scroll = template.GetComponent<ScrollRect>();
                if (scroll != null && scroll.verticalScrollbar != null)
                {
                    scroll.verticalScrollbar.gameObject.SetActive(false);
                    // Clearing the reference stops the ScrollRect from driving the hidden bar.
                    scroll.verticalScrollbar = null;
                }
            }
        }

        // A modded mode sets the lobby's server mode and, for the host, announces it; anything else stays the
        // base game's and turns a live mod mode off. Returns false (skipping the base handler) when the pick is
        // one of ours, true for a base mode.
        public static bool OnGameModeChange(CustomGameScreen screen, int value)
        {
            var t = T(screen);
            bool send = t.Field("sendChanges").GetValue<bool>();
            var drp = ModeDropdown(screen);
            var cfg = Config(screen);
            bool host = cfg != null && cfg.Host;
            var def = drp != null && value >= 0 && value < drp.options.Count ? FindLabel(drp.options[value].text) : null;

            if (def != null)
            {
                var options = t.Field("gameOptions").GetValue<GameOptions>();
                if (options != null) options.GameMode = def.Server;
                SetDescription(screen, def);
                t.Method("UpdateLobbyOptions").GetValue();
                // Only the host with the screen's sendChanges flag set records and announces the
                // mode. Otherwise the pick changes only this screen's options and description.
                if (send && host)
                {
                    mode = def.Mode;
                    // The ?? keeps a lobby with no ID non-null, since null means no mode.
                    lobbyId = cfg.LobbyID ?? "";
                    SendLobbyMode(def.Mode);
                }
                // Skip the base handler so it does not treat the appended index as a base mode.
                return false;
            }

            // Picking a base mode while a mod mode is live tells the lobby the mode is off before
            // clearing it here.
            if (send && host && Current != Mode.None) { SendLobbyMode(Mode.None); lobbyId = null; }
            return true;
        }

        // Keeps the mode in step with the lobby after the base screen refreshes: a different lobby or a base
        // server mode ends it, the host re-announces it when someone joins, and the dropdown shows it.
        public static void AfterResetUI(CustomGameScreen screen)
        {
            var cfg = Config(screen);
            var drp = ModeDropdown(screen);
            if (cfg == null || drp == null) return;

            // Missing options count as AgentVsHacker.
            var g = cfg.GameOptions?.GameMode ?? GameMode.AgentVsHacker;
            var found = Find(Current);
            // On entering a different lobby, the host keeps the mode only if the new lobby's
            // server mode already matches; a client drops it. Zeroing lastPlayerCount makes any
            // roster with players trigger a re-announce below.
            if (found != null && lobbyId != (cfg.LobbyID ?? ""))
            {
                if (cfg.Host && g == found.Server) lobbyId = cfg.LobbyID ?? "";
                else lobbyId = null;
                lastPlayerCount = 0;
            }
            // The lobby's server mode no longer matches ours.
            if (found != null && g != found.Server) lobbyId = null;

            // Look the mode up again, because the lines above may have cleared lobbyId.
            found = Find(Current);               // lobbyId may have just gone
            int players = PlayerCount(cfg);
            lastPublic = cfg.GameOptions?.Visibility == Visibility.Public;
            // Re-announce only when the headcount grows, so players who join after the pick still
            // learn the mode. A roster that shrinks or stays the same sends nothing.
            if (found != null && cfg.Host && players > lastPlayerCount) SendLobbyMode(found.Mode);

            lastPlayerCount = players;
            if (found != null)
            {
                int index = IndexOf(drp, found.Label);
                if (index >= 0) drp.SetValueWithoutNotify(index);
                SetDescription(screen, found);       // the roster count moved too
            }
        }

        // Returns true when the message is the mod's coded line, so the chat doesn't show it.
        public static bool OnLobbyMessage(LobbyMessagePacket packet)
        {
            if (packet?.Message == null) return false;
            if (lobbyCodec.Decode(packet.Message, out byte lbKind, out byte lbMode, out _))
            {
                // A coded line is hidden even when it is not from the host. Only the host's line
                // changes the mode.
                if (lbKind == (byte)LobbyKind.Mode && FromHost(packet)) ApplyMode((Mode)lbMode);
                return true;
            }
            // Plain announcement lines are a fallback. They return false, so they still show in
            // chat.
            if (Defs.FirstOrDefault(d => packet.Message == d.OnText || packet.Message == d.OffText) is not { } found) return false;
            // Only the host's announcement may switch the mode.
            if (!FromHost(packet)) return false;
            // OnText switches to that mode. OffText clears it only if that mode is current and
            // otherwise leaves the current mode alone.
            ApplyMode(packet.Message == found.OnText ? found.Mode : Current == found.Mode ? Mode.None : Current);
            return false;
        }

        // Whether the sender is the host, by the packet's flag or by the lobby roster.
        private static bool FromHost(LobbyMessagePacket packet)
        {
            // With no lobby screen found, only the packet's host flag counts.
            var page = UnityEngine.Object.FindObjectOfType<CustomGameScreen>();
            var cfg = page != null ? Config(page) : null;
            // A sender flagged as host counts. A sender explicitly flagged as not host still
            // counts if the roster's host has the same nickname. A null sender never counts.
            return packet.Sender != null && packet.Sender.Host
                ? true : packet.Sender?.Host == false && cfg?.Players != null
                    && cfg.Players.Any(p => p.Host && p.Nickname == packet.Sender.Nickname);
        }

        private static void ApplyMode(Mode m)
        {
            var page = UnityEngine.Object.FindObjectOfType<CustomGameScreen>();
            var cfg = page != null ? Config(page) : null;
            // ApplyMode binds the mode to the lobby on screen. AfterResetUI then syncs the
            // dropdown, and may end the mode again if the server mode differs.
            if (m is Mode.Payload or Mode.Alphas) { mode = m; lobbyId = cfg?.LobbyID ?? ""; }
            else lobbyId = null;
            if (page != null) AfterResetUI(page);
        }

        // When the mode list opens: entries the lobby can't support are greyed out with the reason, and every
        // entry gets a hover tip with its rules.
        public static void OnDropdownShown(Dropdown drp)
        {
            if (drp == null || drp != modeDropdown || screenRef == null) return;
            var cfg = Config(screenRef);
            int humans = PlayerCount(cfg);
            int players = Effective(humans);
            bool botFilled = BotsInPublic(cfg);
            // m_Items is the dropdown's private list of shown items. If it is not an IList, leave
            // the list as the game drew it.
            if (HarmonyLib.Traverse.Create(drp).Field("m_Items").GetValue() is not System.Collections.IList items) return;
            for (int i = 0; i < items.Count && i < drp.options.Count; i++)
            {
                string label = drp.options[i].text;
                var def = FindLabel(label);
                var item = HarmonyLib.Traverse.Create(items[i]);
                var toggle = item.Property("toggle").GetValue<Toggle>();
                var text = item.Property("text").GetValue<Text>();
                // Base modes (def null) always fit and stay selectable.
                bool fits = def == null || players >= def.Min && players <= def.Max;
                bool wanted = def == null || (fits && !botFilled);
                if (toggle != null) toggle.interactable = wanted;
                // For example, 7 and 8 give "7-8", and equal bounds give a single number.
                string span = def == null ? "" : def.Min == def.Max ? def.Min + "" : def.Min + "-" + def.Max;
                string range = span + " players";
                if (text != null)
                {
                    text.supportRichText = true;
                    string word = label == "Alphas" ? label + " (experimental)" : label;
                    // A greyed entry that fits but is bot-filled shows no range. One that doesn't
                    // fit shows it, e.g. "Payload (7-8)".
                    text.text = wanted ? ColoredLabel(i, label) : fits ? word : word + " (" + span + ")";
                    if (!wanted) text.color = new Color(0.42f, 0.42f, 0.42f, 1f);
                    // The label must not take pointer events meant for the toggle, which carries
                    // the hover tip.
                    text.raycastTarget = false;
                }
                var go = toggle != null ? toggle.gameObject : null;
                // Reopening the list reuses the existing HoverTip instead of adding another.
                if (go != null) (go.GetComponent<HoverTip>() ?? go.AddComponent<HoverTip>()).Text =
                    Rules(i, label) + ( wanted ? "" : !fits
                        ? "\nNot available: needs " + range + ". There " + (humans == 1 ? "is" : "are") + " " + humans + " in the lobby"
                          + (humans < BotFill ? " (bots only fill up to " + BotFill + ")." : ".")
                        : "\n" + NoBotsText);
            }
        }

        // Colors the dropdown's caption once the game has written it.
        public static void OnCaptionRefreshed(Dropdown drp)
        {
            if (drp == null || drp != modeDropdown || drp.captionText == null) return;
            int value = drp.value;
            if (value < 0 || value >= drp.options.Count) return;
            drp.captionText.supportRichText = true;
            drp.captionText.text = ColoredLabel(value, drp.options[value].text);
        }

        // The option's label in its highlight color.
        private static string ColoredLabel(int index, string label)
        {
            // Indexes 1 and 2 are base entries. Index 0 and the appended mod entries fall through
            // to the label checks, so this relies on the base options keeping their order.
            switch (index)
            {
                case 1: return "<color=#FF7A7A>" + label + "</color>";
                case 2: return "<color=#FFD84A>" + label + "</color>";
                default:
                    if (label == "Payload") return "<color=#C9A0FF>" + label + "</color>";
                    if (label == "Alphas") return AlphaArt.Gradient(label, AlphaArt.AlphaTop, AlphaArt.AlphaBottom)
                        + Experimental;
                    return label;
            }
        }

        // The rules of each mode, shown as the entry's hover tip.
        private static string Rules(int index, string label)
        {
            // Indexes 0 to 2 are the base modes in dropdown order, and the mod entries are matched
            // by label.
            switch (index)
            {
                case 0: return "DEFAULT: agents win by securing 3 nodes, hackers by hacking 3. Hackers know each other.";
                case 1: return "BLIND HACKER: like DEFAULT, but the hackers don't know each other.";
                case 2: return "MAINFRAME: the Admin (agent) knows the hackers. If the agents win, the Nuker (hacker) "
                    + "can nuke the Admin to steal the win. From 7 players, the Scriptie (hacker) is unknown to the other hackers.";
                default:
                    if (label == "Payload") return "PAYLOAD: MAINFRAME + the Payload, an agent who sees the Admin and the Scriptie "
                        + "without knowing which is which. 7 or 8 players, everyone needs the More Gamemodes mod.";
                    if (label == "Alphas") return "ALPHAS: DEFAULT where everyone is Alpha or Beta. Alpha hackers always hack. "
                        + "Beta hackers secure, and may hack only without an Alpha teammate on the node (any node of 3+, "
                        + "or a 2-player node once 2 are secured), turning Alpha. 5 to 7 players (bots fill up to 5), "
                        + "everyone needs the More Gamemodes mod.";
                    return label;
            }
        }

        private static string Warning(int n, int min, int max)
            => n < min || n > max ? "\n<color=#ED1C25>Needs " + min + " to " + max + " players (now " + n + ").</color>" : "";

        // Sends the coded mode line to the lobby.
        private static void SendLobbyMode(Mode m)
        {
            if (NetworkManager.Instance == null) return;
            // The third byte is ignored by OnLobbyMessage.
            NetworkManager.Instance.Send(new LobbyMessagePacket { Message = lobbyCodec.Encode((byte)LobbyKind.Mode, (byte)m, 0) });
            Plugin.Log.LogInfo("More Gamemodes: lobby mode sent (" + m + ").");
        }
    }
}
