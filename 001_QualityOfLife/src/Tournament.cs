/*
 * Holds sets of banned features and mods as bit masks and passes the host's choice to the other
 * players of a custom lobby. The host's choice lives in two config entries; each edit schedules a
 * delayed lobby message, and at game start a coroutine sends the same masks as a coded chat line.
 * Joiners store what lobby messages carry and show it on a button cloned into the lobby screen.
 * Coded lines in the game chat and in a rejoined match's chat history go through SetActive, which
 * sets Active and ActiveMods, mirrors them into the saved game and raises the settings-changed
 * event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Serverbound;
using Mindnight.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife
{
    // Tournament rules: the host of a custom lobby picks which QoL features and mods are banned.
    // The choice is announced in the lobby and sent again in the game chat as a hidden coded
    // message; every player running the mod applies it for that game.
    internal static class Tournament
    {
        /// <summary>
        /// The chat and lobby handlers check for this prefix with StartsWith before trying to
        /// decode, and the codec is built with it.
        /// </summary>
        public const string Prefix = "[QOL] ";
        /// <summary>
        /// Kind byte that Encode writes; Decode turns down any message whose kind byte is
        /// different.
        /// </summary>
        private const byte KindRules = 1;

        // Sister mod that stays on when other mods are banned.
        private const string MoreGamemodesGuid = "jalnodor.mindnight.moregamemodes";

        // Host's remembered choice.
        public static ConfigEntry<int> HostBans;
        /// <summary>
        /// Bit masks indexed by ModBan values, paired with HostBans for Ban values; SetHost drops
        /// unknown bits before storing.
        /// </summary>
        public static ConfigEntry<int> HostModBans;

        /// <summary>
        /// The host's masks as a joiner last received them in a lobby message; both reset to zero
        /// when the lobby ID changes.
        /// </summary>
        private static int lobbyBans;
        private static int lobbyModBans;
        /// <summary>
        /// Shows when the player has moved to a different lobby, so values from the previous lobby
        /// are not kept.
        /// </summary>
        private static string lobbyId;
        /// <summary>
        /// Read again from the lobby config on every lobby reset.
        /// </summary>
        private static bool lobbyHost;
        /// <summary>
        /// Player count seen at the last reset; when it grows, the host announces the rules again.
        /// </summary>
        private static int lobbyPlayers;
        /// <summary>
        /// One-way latch: nothing in this class turns the other mods back on, so the unpatching
        /// runs at most once per process.
        /// </summary>
        private static bool otherModsDisabled;
        /// <summary>
        /// Created once from the lobby's invite button and reused on later resets.
        /// </summary>
        private static Button lobbyButton;
        /// <summary>
        /// sendScheduled is true while a LobbySend coroutine is waiting; sendAt is the unscaled
        /// time it waits for, and each new schedule call moves it later.
        /// </summary>
        private static bool sendScheduled;
        private static float sendAt;

        /// <summary>
        /// Rules in force for the current game; features check them through IsBanned.
        /// </summary>
        public static int Active { get; private set; }
        public static int ActiveMods { get; private set; }

        /// <summary>
        /// A null ban counts as allowed; otherwise the bit 1 &lt;&lt; ban value is tested in
        /// Active.
        /// </summary>
        public static bool IsBanned(Ban? b) { return b.HasValue && (Active & Bit(b.Value)) != 0; }
        /// <summary>
        /// For example, a ban value of 3 gives the bit 8.
        /// </summary>
        private static int Bit(Ban b) { return 1 << (int)b; }
        private static int Bit(ModBan b) { return 1 << (int)b; }
        /// <summary>
        /// OR of the bits of every Ban that has a label; a Ban value missing from Labels is removed
        /// by any masking with this.
        /// </summary>
        private static int AllMask { get { return Labels.Keys.Aggregate(0, (m, b) => m | Bit(b)); } }
        private static int AllModsMask { get { return ModLabels.Keys.Aggregate(0, (m, b) => m | Bit(b)); } }

        /// <summary>
        /// Counts only the bits that have labels, so stray bits are not counted; bans with two
        /// labelled bits set and modBans 0 gives 2.
        /// </summary>
        public static int Count(int bans, int modBans)
        {
            return Labels.Keys.Count(b => (bans & Bit(b)) != 0) + ModLabels.Keys.Count(b => (modBans & Bit(b)) != 0);
        }

        /// <summary>
        /// Feature labels come first, then mod labels, each in dictionary order and joined by
        /// commas; an empty set gives "nothing".
        /// </summary>
        public static string Describe(int bans, int modBans)
        {
            var names = Labels.Where(kv => (bans & Bit(kv.Key)) != 0).Select(kv => kv.Value)
                .Concat(ModLabels.Where(kv => (modBans & Bit(kv.Key)) != 0).Select(kv => kv.Value)).ToArray();
            return names.Length == 0 ? "nothing" : string.Join(", ", names);
        }

        /// <summary>
        /// Masks the input first so that unknown bits are never stored. The saved game is updated
        /// even when Active does not change, so a restored match keeps its rules.
        /// </summary>
        static void SetActive(int bans, int modBans, bool announce)
        {
            bans &= AllMask;
            modBans &= AllModsMask;
            // In-game, mirror the rules into the saved game so they come back with it
            if (Game.Active && (Game.S.Bans != bans || Game.S.BanMods != modBans))
            {
                Game.S.Bans = bans;
                Game.S.BanMods = modBans;
                Store.MarkDirty();
            }
            // Unchanged rules end here, so the same rules arriving again do not log again or raise
            // the change event.
            if (Active == bans && ActiveMods == modBans) return;
            Active = bans;
            ActiveMods = modBans;
            Plugin.Log.LogInfo("Tournament rules: " + (bans == 0 && modBans == 0 ? "everything allowed."
                : "banned " + Describe(bans, modBans) + "."));
            // Clearing this bit later does not bring the other mods back, because the disabling
            // cannot be undone.
            if ((modBans & Bit(ModBan.OtherMods)) != 0) DisableOtherMods();
            // Closes the notes popup once notes and tags are banned, so it does not stay open.
            if (bans != 0 && IsBanned(Ban.NotesAndTags)) NotesPopup.Close();
            // Features read IsBanned live
            Settings.RaiseChanged();
        }

        // Removes every Harmony patch that belongs to another plugin's assembly and turns that
        // plugin off. Returns the names of the plugins turned off, or null.
        static string DisableOtherMods()
        {
            // The latch is set before any work, so an exception partway through does not lead to a
            // second run.
            if (otherModsDisabled) return null;
            otherModsDisabled = true;
            var disabled = new List<string>();
            try
            {
                // A snapshot of every patched method is taken before any patches are removed.
                var targets = Harmony.GetAllPatchedMethods().ToList();
                foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    if (info?.Instance == null) continue;
                    var guid = info.Metadata?.GUID;
                    // Skips this plugin and the sister mod, which stay on.
                    if (guid == Plugin.Guid || guid == MoreGamemodesGuid) continue;
                    // A patch counts as the plugin's when its patch method is declared in the
                    // plugin instance's assembly, whatever Harmony ID applied it.
                    var asm = info.Instance.GetType().Assembly;
                    foreach (var m in targets)
                    {
                        var patches = Harmony.GetPatchInfo(m);
                        if (patches == null) continue;
                        // ToList copies the matches before Unpatch changes the patch info.
                        // Unpatching with the patch's own owner ID removes only that patch method
                        // from m.
                        foreach (var p in patches.Prefixes.Concat(patches.Postfixes)
                            .Concat(patches.Transpilers).Concat(patches.Finalizers)
                            .Where(x => x.PatchMethod?.DeclaringType != null && x.PatchMethod.DeclaringType.Assembly == asm)
                            .ToList())
                            new Harmony(p.owner).Unpatch(m, p.PatchMethod);
                    }
                    // Plugins with no patches are turned off as well.
                    info.Instance.enabled = false;
                    disabled.Add(info.Metadata.Name);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; plugins already handled stay off and are still
                // listed in the log below.
                Plugin.Log.LogWarning("Tournament rules: could not turn every other mod off: " + ex.Message);
            }
            Plugin.Log.LogInfo("Tournament rules: other mods turned off: " + (disabled.Count > 0 ? string.Join(", ", disabled.ToArray()) : "none installed") + ".");
            return disabled.Count > 0 ? string.Join(", ", disabled.ToArray()) : null;
        }

        // --- matches ------------------------------------------------------------------------------

        public static void OnGameInit(PlayManager pm)
        {
            // A new game closes the rules panel if it is open.
            TournamentPanel.Close();
            // Rejoined/loaded match: the banned features were saved with the game
            if (Game.Restored && Game.S != null) SetActive(Game.S.Bans, Game.S.BanMods, false);
            else SetActive(0, 0, false);

            // Rules are sent only in a sandbox game or when the local player hosted the custom
            // lobby this match came from.
            bool tournament = Sandbox.Active || (lobbyHost && CountryFlags.LastMatchType == MatchType.CustomLobby);
            if (!tournament) return;

            int bans = HostBans.Value & AllMask;
            int modBans = HostModBans.Value & AllModsMask;
            // A restored match already has its rules from the save, so nothing is sent again.
            if (bans == 0 && modBans == 0 || Game.Restored) return; // nothing banned, or loaded match

            // The coroutine runs on the plugin's MonoBehaviour.
            Plugin.Instance.StartCoroutine(SendRules(pm, bans, modBans));
        }

        // Clears the game-scoped ban state when the scene is left.
        public static void OnGameExit()
        {
            // Only resets when something was banned, which avoids a needless change event.
            if (Active != 0 || ActiveMods != 0) SetActive(0, 0, false);
        }

        static IEnumerator SendRules(PlayManager pm, int bans, int mods)
        {
            // After the 0.8 s wait it gives up if a different PlayManager now exists or there is
            // no game session.
            yield return new WaitForSeconds(0.8f);
            var nm = NetworkManager.Instance;
            if (PlayManager.Instance != pm || nm == null || nm.gameSession == null) yield break;
            while (Time.time - nm.gameSession.lastChatSend < 0.35f) yield return null;
            nm.SendChat(Encode(bans, mods));
            Plugin.Log.LogInfo("Tournament rules sent: banned " + Describe(bans, mods) + ".");
        }

        static string Encode(int bans, int mods)
        {
            // Feature bans are split into a low and a high byte, so only bits 0 to 15 of features
            // and 0 to 7 of mods are sent; the reserved byte is 0. For example, bans 0x0105 gives
            // low 0x05 and high 0x01.
            return codec.Encode(KindRules, (byte)(bans & 0xFF), (byte)((bans >> 8) & 0xFF), (byte)(mods & 0xFF), 0);
        }

        static bool Decode(string message, out int bans, out int mods)
        {
            bans = mods = 0;
            byte kind, low, high, modBits, reserved;
            if (!codec.Decode(message, out kind, out low, out high, out modBits, out reserved) || kind != KindRules) return false;
            // The shift is applied before the OR, so low 0x05 and high 0x01 give 0x105 again.
            bans = low | high << 8;
            mods = modBits;
            return true;
        }

        // Rules arriving in the game chat: applied and kept out of the chat.
        public static bool OnChat(ReceiveChatPacket packet)
        {
            // Returning true keeps the message out of the chat; messages without the prefix return
            // false and display normally.
            if (packet == null || packet.Message == null || !packet.Message.StartsWith(Prefix)) return false;
            byte kind, low, high, modBits, reserved;
            // Any prefixed message that decodes is hidden, but only a rules-kind message is
            // applied.
            if (!codec.Decode(packet.Message, out kind, out low, out high, out modBits, out reserved)) return false;
            int bans, mods;
            if (Decode(packet.Message, out bans, out mods)) SetActive(bans, mods, true);
            return true;
        }

        // Chat history of a rejoined match: rules found there are applied and removed.
        public static void OnMatchUpdate(MatchUpdatePacket packet)
        {
            if (packet?.Chat == null) return;
            // The loop runs backwards so RemoveAt does not shift entries not yet visited. Because
            // of this, the lowest-index rules message is applied last and its masks stay in force.
            for (int i = packet.Chat.Count - 1; i >= 0; i--)
            {
                var msg = packet.Chat[i];
                byte kind, low, high, modBits, reserved;
                if (msg == null || msg.Message == null || !msg.Message.StartsWith(Prefix)
                    || !codec.Decode(msg.Message, out kind, out low, out high, out modBits, out reserved)) continue;
                int bans, mods;
                if (Decode(msg.Message, out bans, out mods)) SetActive(bans, mods, false);
                packet.Chat.RemoveAt(i);
            }
        }

        // --- lobby --------------------------------------------------------------------------------

        public static bool IsLobbyHost { get { return lobbyHost; } }
        public static int LobbyBans { get { return lobbyBans; } }
        public static int LobbyModBans { get { return lobbyModBans; } }

        /// <summary>
        /// Runs on each lobby reset. It works out host status, detects a new lobby, re-announces to
        /// late joiners and makes sure the lobby button exists.
        /// </summary>
        public static void OnLobbyReset(CustomGameScreen screen)
        {
            if (screen == null) return;
            // LobbyConfig is read by reflection; a null config means not host and an empty lobby
            // ID.
            var cfg = Traverse.Create(screen).Property("LobbyConfig").GetValue<LobbyInfoPacket>();
            lobbyHost = cfg != null && cfg.Host;

            string id = cfg?.LobbyID ?? "";
            // A new lobby ID clears the masks received earlier and the player count.
            if (id != lobbyId) { lobbyId = id; lobbyBans = lobbyModBans = 0; lobbyPlayers = 0; }

            // Re-announce to late joiners; a new lobby starts from nothing banned on the joiner side
            int players = cfg?.Players != null ? cfg.Players.Length : 0;
            // For example, going from 3 to 4 players makes the host schedule another announcement.
            if (lobbyHost && players > lobbyPlayers) ScheduleLobbySend();
            lobbyPlayers = players;

            if (lobbyButton == null)
            {
                var functions = screen.transform.Find("Functions");
                var src = functions != null ? functions.Find("btnInvite")?.GetComponent<Button>() : null;
                if (src == null) return;
                // lobbyHost is read when the button is clicked, not when it is created.
                lobbyButton = MenuButtons.CloneButton(src, functions, "QolRules", "QoL Rules", () => TournamentPanel.Open(!lobbyHost));
                var rt = (RectTransform)lobbyButton.transform;
                rt.anchoredPosition = new Vector2(-107f, -78f);
                rt.sizeDelta = new Vector2(176f, 58f);
                UIKit.Tooltip(lobbyButton.gameObject, "Quality Of Life features and mods allowed in the games of this lobby (tournament rules)");
            }
            RefreshLobbyButton();
        }

        /// <summary>
        /// The host counts its own config and a joiner counts what it received. A joiner whose host
        /// banned nothing does not see the button.
        /// </summary>
        public static void RefreshLobbyButton()
        {
            if (lobbyButton == null) return;
            int count = lobbyHost ? Count(HostBans.Value, HostModBans.Value) : Count(lobbyBans, lobbyModBans);
            lobbyButton.gameObject.SetActive(lobbyHost || count > 0);
            var label = lobbyButton.GetComponentInChildren<Text>(true);
            if (label != null) label.text = count == 0 ? "QoL Rules" : "QoL Rules (" + count + ")";
        }

        // Several changes in a row are sent once
        static void ScheduleLobbySend()
        {
            // Each call moves sendAt to one second from now, but only the first starts the
            // coroutine; a burst of toggles is sent once, one second after the last toggle.
            sendAt = Time.unscaledTime + 1.0f;
            if (sendScheduled || Plugin.Instance == null) return;
            sendScheduled = true;
            Plugin.Instance.StartCoroutine(LobbySend());
        }

        static IEnumerator LobbySend()
        {
            while (Time.unscaledTime < sendAt) yield return null;
            sendScheduled = false;
            // Checked again after the wait: nothing is sent if the player is no longer host or a
            // game has started.
            if (!lobbyHost || NetworkManager.Instance == null || PlayManager.Instance != null) yield break;
            NetworkManager.Instance.Send(new LobbyMessagePacket()
            {
                Message = Encode(HostBans.Value & AllMask, HostModBans.Value & AllModsMask),
            });
            Plugin.Log.LogInfo("Tournament rules announced in the lobby.");
        }

        /// <summary>
        /// Any decodable rules message is consumed, whoever sent it. Only one sent by the host,
        /// received by someone who is not host, updates the stored masks, so the host ignores its
        /// own echo.
        /// </summary>
        public static bool OnLobbyMessage(LobbyMessagePacket packet)
        {
            if (packet?.Message == null || !packet.Message.StartsWith(Prefix)) return false;
            int bans, mods;
            if (!Decode(packet.Message, out bans, out mods)) return false;

            // Joiners show the host's choice
            if (packet.Sender != null && packet.Sender.Host && !lobbyHost)
            {
                lobbyBans = bans;
                lobbyModBans = mods;
                RefreshLobbyButton();
                TournamentPanel.RefreshIfOpen();
            }
            return true;
        }

        // --- host choice ----------------------------------------------------------------------------

        public static bool HostAllows(Ban b) { return (HostBans.Value & Bit(b)) == 0; }
        /// <summary>
        /// An allowed entry is one whose bit is clear in the host's mask.
        /// </summary>
        public static bool HostAllows(ModBan b) { return (HostModBans.Value & Bit(b)) == 0; }
        /// <summary>
        /// XOR flips just that ban's bit and leaves the others as they are.
        /// </summary>
        public static void HostToggle(Ban b) { SetHost(HostBans.Value ^ Bit(b), HostModBans.Value); }
        public static void HostToggle(ModBan b) { SetHost(HostBans.Value, HostModBans.Value ^ Bit(b)); }
        public static void HostAllowAll() { SetHost(0, 0); }
        public static void HostBanAll() { SetHost(AllMask, AllModsMask); }

        /// <summary>
        /// Every change to the host's choice goes through here: mask, store in config, update the
        /// button, and announce if hosting.
        /// </summary>
        static void SetHost(int bans, int mods)
        {
            HostBans.Value = bans & AllMask;
            HostModBans.Value = mods & AllModsMask;
            RefreshLobbyButton();
            if (lobbyHost) ScheduleLobbySend();
        }

        // --- rules file -----------------------------------------------------------------------------

        public static string RulesFile { get { return Path.Combine(ExportFeature.Folder, "QoL rules.txt"); } }

        /// <summary>
        /// Writes label names, which are the same strings ImportRules matches against, then opens
        /// the folder.
        /// </summary>
        public static void ExportRules()
        {
            try
            {
                Directory.CreateDirectory(ExportFeature.Folder);
                var sb = new StringBuilder();
                sb.AppendLine("Quality Of Life tournament rules (CyraLin).");
                sb.AppendLine("Hosts: put this file in Documents/MINDNIGHT QualityOfLife, then click IMPORT in the QoL Rules window of your custom lobby.");
                sb.AppendLine();
                sb.AppendLine("Banned features: " + Names(Labels, HostBans.Value));
                sb.AppendLine("Banned mods: " + Names(ModLabels, HostModBans.Value));
                File.WriteAllText(RulesFile, sb.ToString());
                Toast.Show("Rules saved: Documents/MINDNIGHT QualityOfLife/QoL rules.txt", 6f);
                // Opens the folder through a file URI built from its path.
                Application.OpenURL(new Uri(ExportFeature.Folder).AbsoluteUri);
            }
            catch (Exception ex)
            {
                Toast.Show("Could not save the rules: " + ex.Message, 7f);
            }
        }

        /// <summary>
        /// Convert.ToInt32 turns the enum key into its bit index; an empty result gives "none".
        /// </summary>
        static string Names<TKey>(Dictionary<TKey, string> labels, int mask) where TKey : struct
        {
            var names = labels.Where(kv => (mask & 1 << Convert.ToInt32(kv.Key)) != 0).Select(kv => kv.Value).ToArray();
            return names.Length == 0 ? "none" : string.Join(", ", names);
        }

        public static void ImportRules()
        {
            if (!File.Exists(RulesFile))
            {
                // If the file is missing, the player is told and the folder is created and opened;
                // errors while doing so are ignored.
                Toast.Show("No rules file: put \"QoL rules.txt\" in Documents/MINDNIGHT QualityOfLife first.", 7f);
                try
                {
                    Directory.CreateDirectory(ExportFeature.Folder);
                    Application.OpenURL(new Uri(ExportFeature.Folder).AbsoluteUri);
                }
                catch
                {
                }
                return;
            }
            try
            {
                int bans = 0;
                int mods = 0;
                foreach (var raw in File.ReadAllLines(RulesFile))
                {
                    // Reads lines of the form "key: A, B". The key is matched without regard to
                    // case; values are upper-cased and must match a label exactly, and unknown
                    // names are skipped. For example, "Banned features: game timer, chat resize"
                    // sets the GAME TIMER and CHAT RESIZE bits.
                    var line = raw.Trim();
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    var key = line.Substring(0, colon).Trim().ToLowerInvariant();
                    var values = line.Substring(colon + 1).Split(',').Select(x => x.Trim().ToUpperInvariant()).ToList();
                    if (key == "banned features")
                    {
                        foreach (var kv in Labels)
                            if (values.Contains(kv.Value)) bans |= Bit(kv.Key);
                    }
                    else if (key == "banned mods")
                    {
                        foreach (var kv in ModLabels)
                            if (values.Contains(kv.Value)) mods |= Bit(kv.Key);
                    }
                }
                // The imported masks replace both host masks; a list that is missing from the file
                // becomes zero.
                SetHost(bans, mods);
                Toast.Show("Rules imported: banned " + Describe(bans, mods) + ".", 6f);
            }
            catch (Exception ex)
            {
                Toast.Show("Could not read the rules file: " + ex.Message, 7f);
            }
        }

        // --- data -----------------------------------------------------------------------------------

        private static readonly QolCodec codec = new QolCodec(Prefix, "MINDNIGHT/QualityOfLife/Rules/v1", 1);

        /// <summary>
        /// Its keys set which Ban bits exist for AllMask, Count and the rules file; its values are
        /// the names shown to players and written to the file.
        /// </summary>
        public static readonly Dictionary<Ban, string> Labels = new Dictionary<Ban, string>
        {
            [Ban.PlayerNumbers] = "PLAYER NUMBERS",
            [Ban.HammerIcon] = "HAMMER ICON",
            [Ban.NodePips] = "NODE TEAM PIPS",
            [Ban.GameTimer] = "GAME TIMER",
            [Ban.GameMode] = "GAME MODE",
            [Ban.DetailedVotes] = "DETAILED VOTE HISTORY",
            [Ban.ChatTimestamps] = "CHAT TIMESTAMPS",
            [Ban.ChatTextSize] = "CHAT TEXT SIZE",
            [Ban.ChatResize] = "CHAT RESIZE",
            [Ban.NotesAndTags] = "PLAYER NOTES AND TAGS",
            [Ban.ChatFilter] = "CHAT FILTER BY PLAYER",
        };

        /// <summary>
        /// Short descriptions keyed by the same Ban values as Labels.
        /// </summary>
        public static readonly Dictionary<Ban, string> Hints = new Dictionary<Ban, string>
        {
            [Ban.PlayerNumbers] = "\"1. Name\" numbers in front of the names",
            [Ban.HammerIcon] = "Hammer on the player who makes the last proposal of the node",
            [Ban.NodePips] = "Colored pips next to the finished nodes",
            [Ban.GameTimer] = "Total game duration at the top of the screen",
            [Ban.GameMode] = "Game mode at the top of the screen",
            [Ban.DetailedVotes] = "Every proposal of every node in the VOTE HISTORY tab",
            [Ban.ChatTimestamps] = "Time of each chat message",
            [Ban.ChatTextSize] = "Bigger chat text",
            [Ban.ChatResize] = "Bigger chat box",
            [Ban.NotesAndTags] = "Right-click card with notes and tags on players, and the NOTES tab",
            [Ban.ChatFilter] = "Chat filtered by player (number buttons above the chat)",
        };

        /// <summary>
        /// With a single entry, AllModsMask is just the OtherMods bit.
        /// </summary>
        public static readonly Dictionary<ModBan, string> ModLabels = new Dictionary<ModBan, string>
        {
            [ModBan.OtherMods] = "OTHER MODS",
        };

        public static readonly Dictionary<ModBan, string> ModHints = new Dictionary<ModBan, string>
        {
            [ModBan.OtherMods] = "Every mod that is not part of CyraLin (mods made by other people). They stay off until the player restarts the game.",
        };
    }
}
