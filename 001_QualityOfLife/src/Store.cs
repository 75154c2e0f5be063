/*
 * Keeps the live SessionData and persists it as session.json in Plugin.DataDir through MiniJson.
 * Callers change Current, call MarkDirty, and call Tick often; Tick saves at most once per three
 * seconds of unscaled time, and SaveNow can force a write. ToJson and FromJson map each field by
 * name to plain dictionaries and lists. LoadLast reads the file back and returns null on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Mindnight.Packets.Clientbound;

namespace QualityOfLife {

/* --------------------------------------------------------------- live data */

static class Store {
    public static SessionData Current;

    /// <summary>
    /// Only sets the flag; the write happens on a later Tick or SaveNow.
    /// </summary>
    public static void MarkDirty() => dirty = true;

    public static void Tick() {
        // Throttles writes: after a save at t=10, edits made at t=11 wait until a Tick at or after
        // t=13.
        if (!dirty || Time.unscaledTime < nextSave) return;
        SaveNow();
    }

    public static void SaveNow() {
        // With no session or nothing changed, no file is written and the throttle timer is left
        // alone.
        if (Current == null || !dirty) return;
        dirty = false;
        // The throttle starts before the write, so a failed save is retried no earlier than three
        // seconds later.
        nextSave = Time.unscaledTime + 3f;
        try {
            // The whole text is written to a .tmp file first, so a failure while writing leaves
            // the previous session.json unchanged. The catch sets dirty again, so a later Tick
            // retries.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, MiniJson.Write(ToJson(Current)), new System.Text.UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        } catch (Exception e) { dirty = true; Plugin.Log.LogWarning($"Session save failed: {e.Message}"); }
    }

    public static SessionData LoadLast() {
        try {
            if (!File.Exists(FilePath)) return null;
            // Text that is not a JSON object gives null from the cast, and FromJson then returns
            // null.
            return FromJson(MiniJson.Read(File.ReadAllText(FilePath)) as Dictionary<string, object>);
        } catch (Exception e) { Plugin.Log.LogWarning($"Session load failed: {e.Message}"); return null; }
    }

    static string FilePath => Path.Combine(Plugin.DataDir, "session.json");
    static bool dirty;
    static float nextSave;

    // ---- MiniJson mapping -------------------------------------------------

    static Dictionary<string, object> ToJson(SessionData s) {
        var players = new List<object>();
        foreach (var p in s.Players)
            players.Add(new Dictionary<string, object> {
                ["Slot"] = p.Slot, ["Name"] = p.Name, ["Color"] = p.Color, ["Number"] = p.Number,
                ["Tag"] = p.Tag, ["Notes"] = p.Notes, ["PopupPlaced"] = p.PopupPlaced,
                ["PopupX"] = p.PopupX, ["PopupY"] = p.PopupY, ["Align"] = p.Align });
        var chat = new List<object>();
        foreach (var c in s.Chat)
            chat.Add(new Dictionary<string, object> {
                ["UtcTicks"] = c.UtcTicks, ["TimeKnown"] = c.TimeKnown, ["Slot"] = c.Slot,
                ["From"] = c.From, ["Message"] = c.Message });
        // Bans and BanMods are stored as long, read back with MiniJson.Long and narrowed to int in
        // FromJson.
        return new Dictionary<string, object> {
            ["Version"] = 1, ["Key"] = s.Key, ["Map"] = s.Map, ["CreatedUtcTicks"] = s.CreatedUtcTicks,
            ["StartUtcTicks"] = s.StartUtcTicks, ["StartApprox"] = s.StartApprox,
            ["EndUtcTicks"] = s.EndUtcTicks, ["Ended"] = s.Ended, ["Result"] = s.Result,
            ["GlobalNotes"] = s.GlobalNotes, ["Bans"] = (long)s.Bans, ["BanMods"] = (long)s.BanMods,
            ["Players"] = players, ["Chat"] = chat };
    }

    static SessionData FromJson(Dictionary<string, object> o) {
        // A null root means the text held no JSON object, so there is no session.
        if (o == null) return null;
        var s = new SessionData {
            Key = MiniJson.Str(o, "Key"), Map = MiniJson.Str(o, "Map"),
            CreatedUtcTicks = MiniJson.Long(o, "CreatedUtcTicks"), StartUtcTicks = MiniJson.Long(o, "StartUtcTicks"),
            StartApprox = MiniJson.Bool(o, "StartApprox"), EndUtcTicks = MiniJson.Long(o, "EndUtcTicks"),
            Ended = MiniJson.Bool(o, "Ended"), Result = MiniJson.Str(o, "Result"),
            GlobalNotes = MiniJson.Str(o, "GlobalNotes"),
            Bans = (int)MiniJson.Long(o, "Bans"), BanMods = (int)MiniJson.Long(o, "BanMods") };
        foreach (var it in MiniJson.List(o, "Players")) {
            // List items that are not objects are skipped instead of failing the whole load.
            var d = it as Dictionary<string, object>; if (d == null) continue;
            s.Players.Add(new PlayerData {
                Slot = MiniJson.Int(d, "Slot"), Name = MiniJson.Str(d, "Name"), Color = MiniJson.Int(d, "Color"),
                Number = MiniJson.Int(d, "Number"), Tag = MiniJson.Int(d, "Tag"), Notes = MiniJson.Str(d, "Notes"),
                PopupPlaced = MiniJson.Bool(d, "PopupPlaced"), PopupX = MiniJson.Int(d, "PopupX"), PopupY = MiniJson.Int(d, "PopupY"), Align = MiniJson.Int(d, "Align") });
        }
        foreach (var it in MiniJson.List(o, "Chat")) {
            var d = it as Dictionary<string, object>; if (d == null) continue;
            s.Chat.Add(new ChatLineData {
                UtcTicks = MiniJson.Long(d, "UtcTicks"), TimeKnown = MiniJson.Bool(d, "TimeKnown"),
                Slot = MiniJson.Int(d, "Slot"), From = MiniJson.Str(d, "From"), Message = MiniJson.Str(d, "Message") });
        }
        return s;
    }
}

} // namespace QualityOfLife
