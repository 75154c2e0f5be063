using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Serverbound;
using UnityEngine;

// Logs every game chat line it sees (a Harmony patch) and the F8 key (its own Update).
[BepInPlugin("someone.mindnight.othermod", "Other Mod", "1.0.0")]
public class OtherMod : BaseUnityPlugin
{
    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        new Harmony("someone.mindnight.othermod").PatchAll(typeof(OtherMod).Assembly);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F8)) Log.LogInfo("Other Mod: F8.");
    }
}

[HarmonyPatch(typeof(PlayManager), "OnChatReceived")]
internal static class OtherModChat
{
    private static void Postfix(ReceiveChatPacket chatPacket) => OtherMod.Log.LogInfo("Other Mod saw: " + chatPacket.Message);
}
