/*
 * Binds the mod's settings to the BepInEx config file and records the visible ones as
 * FeatureToggle rows for the mod panel. Bind fills the static option fields and must run before
 * any of them is read. Toggles gets its rows in the order of the Add, AddSlider and AddAction
 * calls. Each entry bound through Add, AddSlider or Hidden raises Changed when its value changes.
 * BoolOption, IntOption and AlwaysOn pair a setting with a Ban, so a custom lobby's rules can
 * force it off or back to its default without changing the saved value.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Data;
using Mindnight.Packets.Serverbound;
using Mindnight.UI;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife {

/* ---------------------------------------------------------------- settings */

// One row of the mod panel: a switch, a slider or an action button.
class FeatureToggle {
    public string Label;
    public string Hint;
    public string Category;
    /// <summary>
    /// A switch row sets Entry and a slider row sets Choice; an action row sets neither and uses
    /// OnClick and ActionText.
    /// </summary>
    public ConfigEntry<bool> Entry;
    public ConfigEntry<int> Choice;
    /// <summary>
    /// Nothing in Settings assigns Values.
    /// </summary>
    public int[] Values;
    public bool IsSlider;
    public int Min, Max;
    public int Step = 1;
    public string Suffix = "";
    public Action OnClick;
    public string ActionText;
    /// <summary>
    /// Null means no lobby ban applies to the row.
    /// </summary>
    public Ban? Ban;

    /// <summary>
    /// Action rows have no config entry, so their key comes from the label: "  RESET CHAT SIZE" is
    /// trimmed to "RESET CHAT SIZE" and becomes "RESET_CHAT_SIZE".
    /// </summary>
    public string Key => Entry != null ? Entry.Definition.Key
        : Choice != null ? Choice.Definition.Key
        : Label.Trim().Replace(' ', '_');

    public bool Banned => Tournament.IsBanned(Ban);
}

static class Settings {
    public const string CatPlayers = "PLAYERS";
    public const string CatGame    = "GAME";
    public const string CatChat    = "CHAT";
    public const string CatMisc    = "MISCELLANEOUS";

    /// <summary>
    /// Holds the same four category names as the constants above, in the order listed.
    /// </summary>
    public static readonly string[] Categories = { CatPlayers, CatGame, CatChat, CatMisc };

    public static BoolOption PlayerNumbers, HammerIcon, NodePips, GameTimer, GameModeBadge,
        DetailedVotes, ChatTimestamps, TimestampSeconds, ChatResize;
    public static ConfigEntry<bool> CountryFlags;

    /// <summary>
    /// Raised by every bound entry's SettingChanged handler; RaiseChanged lets other code fire it
    /// without a config change.
    /// </summary>
    public static event Action Changed;
    public static void RaiseChanged() => Changed?.Invoke();
    public static IntOption ChatTextSize;
    // Always available, no switch: only a ban of the custom lobby turns them off.
    public static readonly AlwaysOn PlayerNotes = new AlwaysOn(Ban.NotesAndTags);
    public static readonly AlwaysOn PlayerTags = new AlwaysOn(Ban.NotesAndTags);
    public static readonly AlwaysOn GlobalNotes = new AlwaysOn(Ban.NotesAndTags);
    public static readonly AlwaysOn ChatFilter = new AlwaysOn(Ban.ChatFilter);
    public static readonly AlwaysOn ChatExport = new AlwaysOn();          // no switch, no ban
    public static ConfigEntry<bool> AuthFix;
    public static ConfigEntry<bool> ModPauseMenu;
    public static ConfigEntry<KeyCode> ScreenshotKey;
    public static readonly List<FeatureToggle> Toggles = new List<FeatureToggle>();

    /// <summary>
    /// Each row's category decides its group, and the section/key pair decides where the value
    /// lives in the config file.
    /// </summary>
    public static void Bind(ConfigFile cfg) {
        PlayerNumbers  = new BoolOption(Add(cfg, CatPlayers, "Players", "Numbers", true, "PLAYER NUMBERS",
            "\"1. Name\", counted from the first proposer, counter-clockwise", Ban.PlayerNumbers), Ban.PlayerNumbers);
        HammerIcon     = new BoolOption(Add(cfg, CatPlayers, "Players", "Hammer", true, "HAMMER ICON",
            "Hammer on the player who makes the last proposal of the node if nobody passes", Ban.HammerIcon), Ban.HammerIcon);
        // Bound with no Ban, so it stays a plain ConfigEntry and no lobby ban affects it.
        CountryFlags   = Add(cfg, CatPlayers, "Players", "CountryFlags", true, "COUNTRY FLAGS",
            "Flag from each player's public Steam profile, in lobbies and in custom games (only for real names, never when names are anonymous)");
        NodePips       = new BoolOption(Add(cfg, CatGame, "Nodes", "TeamPips", true, "NODE TEAM PIPS",
            "Colored pips next to each finished node showing who was on it", Ban.NodePips), Ban.NodePips);
        GameTimer      = new BoolOption(Add(cfg, CatGame, "Game", "Timer", true, "GAME TIMER",
            "Total game duration", Ban.GameTimer), Ban.GameTimer);
        GameModeBadge  = new BoolOption(Add(cfg, CatGame, "Game", "ModeBadge", true, "GAME MODE",
            "Shows the game mode at the top of the screen (DEFAULT, BLIND HACKERS, MAINFRAME, PAYLOAD, ALPHAS)", Ban.GameMode), Ban.GameMode);
        DetailedVotes  = new BoolOption(Add(cfg, CatGame, "Game", "DetailedVoteHistory", true, "DETAILED VOTE HISTORY",
            "VOTE HISTORY tab: every proposal of every node (who proposed, the team, the votes), not only the team that went. Off: the game's table.", Ban.DetailedVotes), Ban.DetailedVotes);
        ChatTimestamps = new BoolOption(Add(cfg, CatChat, "Chat", "Timestamps", true, "CHAT TIMESTAMPS",
            "Shows the time of each chat message", Ban.ChatTimestamps), Ban.ChatTimestamps);
        // Shares Ban.ChatTimestamps with the timestamps switch, so banning timestamps also forces
        // this row off. The leading spaces are kept in the label; Key trims them.
        TimestampSeconds = new BoolOption(Add(cfg, CatChat, "Chat", "TimestampSeconds", false, "  WITH SECONDS",
            "Timestamps as HH:MM:SS instead of HH:MM", Ban.ChatTimestamps), Ban.ChatTimestamps);
        // A slider from 80 to 200 in steps of 5, default 100; while banned, IntOption reads 100
        // whatever value is saved.
        ChatTextSize   = new IntOption(AddSlider(cfg, CatChat, "Chat", "TextSize", 100, 80, 200, 5, "%",
            "CHAT TEXT SIZE", "Size of the chat messages", Ban.ChatTextSize), Ban.ChatTextSize);
        ChatResize     = new BoolOption(Add(cfg, CatChat, "Chat", "Resize", true, "CHAT RESIZE",
            "Handle at the top right of the chat: drag it to make the chat bigger. Off: the chat keeps its original size.", Ban.ChatResize), Ban.ChatResize);
        // An action row with no config entry: its button calls ChatResize.ResetSize, and the
        // chat-resize ban also covers it.
        AddAction(CatChat, "  RESET CHAT SIZE", "RESET",
            "Puts the chat back to its original size (it also starts at that size every time you launch the game)",
            QualityOfLife.ChatResize.ResetSize, Ban.ChatResize);
        // Bound with no Ban, like CountryFlags.
        AuthFix = Add(cfg, CatMisc, "Network", "LoginFix", true, "LOGIN FIX",
            "Waits for Steam to validate your login ticket before sending it, and retries more. Helps when stuck on Authorizing.");
        // Saved in the config file but left out of Toggles, so the panel has no row for it.
        ModPauseMenu   = Hidden(cfg, "Game", "PauseMenu", true, "Escape in game opens the mod panel, with the sound sliders, instead of the game's menu.");
        // These two are bound straight into Tournament, with no panel row and no Changed hook.
        Tournament.HostBans = cfg.Bind("Tournament", "BannedFeatures", 0,
            "Features banned in the games of the custom lobbies you host (set with the QoL RULES button of the lobby). 0 = everything allowed.");
        Tournament.HostModBans = cfg.Bind("Tournament", "BannedMods", 0,
            "Mods that are not part of CyvariaMods, banned in the games of the custom lobbies you host (2 = banned, 0 = allowed).");
        // Runs after the binds above, so orphaned entries hold only keys that nothing has bound.
        RemoveOldChatSize(cfg);
        ScreenshotKey  = cfg.Bind("Debug", "ScreenshotKey", KeyCode.F11, "Saves a screenshot to BepInEx/config/QualityOfLife/screenshots (to share layout issues).");
    }

    static ConfigEntry<bool> Add(ConfigFile cfg, string category, string section, string key, bool def, string label,
        string hint, Ban? ban = null) {
        var entry = cfg.Bind(section, key, def, hint);
        // Forwards any change of this entry to Changed, whether it comes from the panel or from a
        // reload of the file.
        entry.SettingChanged += (_, _) => Changed?.Invoke();
        Toggles.Add(new FeatureToggle { Label = label, Hint = hint, Category = category, Entry = entry, Ban = ban });
        return entry;
    }

    // not shown in the panel, but saved in the config file
    static ConfigEntry<bool> Hidden(ConfigFile cfg, string section, string key, bool def, string description) {
        // Bound and hooked like Add, but no FeatureToggle is created.
        var entry = cfg.Bind(section, key, def, description);
        entry.SettingChanged += (_, _) => Changed?.Invoke();
        return entry;
    }

    // chat size keys of an older version: not used anymore, removed from the config file
    static void RemoveOldChatSize(ConfigFile cfg) {
        try {
            // OrphanedEntries holds keys read from the file that no Bind call claimed; it is read
            // through reflection with Traverse.
            var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            if (orphans == null) return;
            // Uses | rather than || so both keys are removed even when the first one was found.
            // The file is saved only when at least one key was removed.
            if (orphans.Remove(new ConfigDefinition("Chat", "Width")) | orphans.Remove(new ConfigDefinition("Chat", "Height"))) cfg.Save();
        } catch (Exception e) {
            // Any failure here is logged as a warning and does not stop Bind.
            Plugin.Log.LogWarning($"Old chat size not removed from the config: {e.Message}");
        }
    }

    static void AddAction(string category, string label, string actionText, string hint, Action onClick, Ban? ban = null)
        => Toggles.Add(new FeatureToggle { Label = label, Hint = hint, Category = category, OnClick = onClick, ActionText = actionText, Ban = ban });

    static ConfigEntry<int> AddSlider(ConfigFile cfg, string category, string section, string key, int def, int min, int max, int step,
        string suffix, string label, string hint, Ban? ban = null) {
        // AcceptableValueRange makes BepInEx clamp stored values into min..max, so a hand-edited
        // 500 reads back as 200.
        var entry = cfg.Bind(section, key, def, new ConfigDescription(hint, new AcceptableValueRange<int>(min, max)));
        entry.SettingChanged += (_, _) => Changed?.Invoke();
        Toggles.Add(new FeatureToggle { Label = label, Hint = hint, Category = category, Choice = entry, IsSlider = true,
            Min = min, Max = max, Step = step, Suffix = suffix, Ban = ban });
        return entry;
    }
}

// a setting with no switch that a ban of the custom lobby can still turn off
sealed class AlwaysOn {
    readonly Ban? ban;
    /// <summary>
    /// Without a Ban, IsBanned gets null and the setting follows only what IsBanned returns for it.
    /// </summary>
    public AlwaysOn(Ban? ban = null) => this.ban = ban;
    public bool Value => !Tournament.IsBanned(ban);
}

// ConfigEntry<bool> that can also be banned in a custom lobby.
sealed class BoolOption {
    public readonly ConfigEntry<bool> Entry;
    readonly Ban? ban;
    public BoolOption(ConfigEntry<bool> entry, Ban? ban) { Entry = entry; this.ban = ban; }
    /// <summary>
    /// The getter reads the saved switch AND "not banned"; the setter writes the saved value even
    /// while banned, so the user's choice comes back when the ban is lifted.
    /// </summary>
    public bool Value { get => Entry.Value && !Tournament.IsBanned(ban); set => Entry.Value = value; }
}

// ConfigEntry<int> with the same thing: banned -> default value.
sealed class IntOption {
    public readonly ConfigEntry<int> Entry;
    readonly Ban? ban;
    public IntOption(ConfigEntry<int> entry, Ban? ban) { Entry = entry; this.ban = ban; }
    /// <summary>
    /// While banned, the entry's default is returned (for example 100 for ChatTextSize even if 150
    /// is saved); writes still go to the saved value.
    /// </summary>
    public int Value { get => Tournament.IsBanned(ban) ? (int)Entry.DefaultValue : Entry.Value; set => Entry.Value = value; }
}

} // namespace QualityOfLife
