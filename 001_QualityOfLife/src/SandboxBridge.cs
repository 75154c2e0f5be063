using HarmonyLib;
using Mindnight;
using Mindnight.Packets;
using Mindnight.Packets.Clientbound;
using Mindnight.Packets.Data;
using Mindnight.Packets.Serverbound;
using UnityEngine;

namespace QualityOfLife {
/* ----------------------------------------------------------------- bridge */
// The surface other mods read; the sandbox session itself is gated by Sandbox.Active.

public static class SandboxBridge {
    public static bool Active => Sandbox.Active;
    /// <summary>
    /// Mode is only read while a session is active, so both selections are false outside the
    /// sandbox whatever Mode holds.
    /// </summary>
    public static bool PayloadSelected => Sandbox.Active && Sandbox.Mode == "PAYLOAD";
    public static bool AlphasSelected => Sandbox.Active && Sandbox.Mode == "ALPHAS";
    /// <summary>
    /// These seat values carry no Active gate; test Active before relying on them.
    /// </summary>
    public static int PayloadSlot => Sandbox.PayloadSeat;
    public static int LocalSlot => Sandbox.LocalSeat;
    public static int FirstSlot => Sandbox.FirstSeat;
    public static int[] Hackers => Sandbox.HackerSeats;
    public static int AdminSlot => Sandbox.AdminSeat;
    public static int ScriptieSlot => Sandbox.ScriptieSeat;
    public static int[] Bots => Sandbox.BotSeats;
    public static void BotChat(int slot, string text) => Sandbox.BotChat(slot, text);
    /// Set true by an external gamemode mod (e.g. Overthrow).
    public static bool MoreGamemodesAvailable;
}

} // namespace QualityOfLife
