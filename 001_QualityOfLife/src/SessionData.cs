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
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualityOfLife {
/* ----------------------------------------------------------------- identity */

[Serializable] public class PlayerData {
    public int Slot;
    public string Name = "";
    public int Color;              // color index in the game's lists, or -1
    public int Number;             // own number, 0 = unset
    public int Tag;                // own flag, 0 = unset
    public string Notes = "";
    public bool PopupPlaced;       // user dragged the note popup somewhere
    public int PopupX, PopupY;
    public int Align;              // your guess: 1 Alpha, 2 Beta, 0 none
}

[Serializable] public class ChatLineData {
    public int Slot = -1;          // server slot of the sender, -1 unknown (player left)
    public string From = "";       // sender name at the time
    public string Message = "";
    public long UtcTicks;          // 0: unknown
    public bool TimeKnown;
}

[Serializable] public class SessionData {
    public string Key = "";
    public string Map = "";
    public long CreatedUtcTicks;
    public long StartUtcTicks;
    public bool StartApprox;
    public long EndUtcTicks;
    public bool Ended;
    public string Result = "";     // "AGENT WINS" / "HACKER WINS" (empty: unknown)
    public int Bans;               // feature bans of the custom lobby (BannedFeatures bits)
    public int BanMods;            // Mods-category bans of the custom lobby (BannedMods bits)
    public string GlobalNotes = "";
    public List<PlayerData> Players = new List<PlayerData>();
    public List<ChatLineData> Chat = new List<ChatLineData>();

    public PlayerData Player(int slot) {
        foreach (var p in Players) if (p.Slot == slot) return p;
        var np = new PlayerData { Slot = slot };
        Players.Add(np);
        return np;
    }
}

} // namespace QualityOfLife
