/*
 * Intercept diverts an authorization packet to a coroutine, which waits until the Steam
 * ticket-response callback count rises past the value captured at interception, or about 6 seconds
 * pass. It then sends the packet with bypass set, so Intercept lets it through. Patch_AuthFailed
 * counts refusals and resets the screen's retry counter while below MaxAttempts.
 * Patch_AuthResponse logs the count and clears it on success.
 */
using System.Collections;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Clientbound;
using Steamworks;
using UnityEngine;

namespace QualityOfLife;

// Holds back the authorization packet until Steam has answered the session ticket request
// (or a timeout passes), then sends it.
internal static class AuthFix
{
    // Refused logins are retried only while fewer than this many have failed.
    public const int MaxAttempts = 6;

    static Callback<GetAuthSessionTicketResponse_t> callback;
    /// <summary>
    /// Only ever increases, so callbacks that arrived before an interception never count as
    /// confirmation for it.
    /// </summary>
    static int responses;
    static EResult lastResult;
    /// <summary>
    /// True only during the resend, so Intercept returns false for that packet instead of diverting
    /// it again.
    /// </summary>
    static bool bypass;
    public static int Fails;
    static bool warnedOffline;

    static void EnsureCallback()
    {
        // The callback is created once and shared by every later interception.
        if (callback != null) return;
        callback = Callback<GetAuthSessionTicketResponse_t>.Create(r =>
        {
            responses++;
            lastResult = r.m_eResult;
        });
    }

    // True means the authorization was intercepted and will be sent once the ticket is
    // verified; the caller must then not send the original packet itself.
    public static bool Intercept(Mindnight.Packets.IPacket msg)
    {
        if (bypass || !(msg is AuthorizationRequestPacket) || !Settings.AuthFix.Value) return false;
        if (Plugin.Instance == null) return false;
        try { EnsureCallback(); }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Auth fix: Steam callback unavailable (" + e.Message + "), sending as usual.");
            return false;
        }
        // The current response count becomes the baseline that a new callback must exceed.
        Plugin.Instance.StartCoroutine(SendWhenTicketReady(msg, responses));
        return true;
    }

    static IEnumerator SendWhenTicketReady(Mindnight.Packets.IPacket msg, int baseline)
    {
        bool online = true;
        try { online = SteamUser.BLoggedOn(); } catch { }
        if (!online && !warnedOffline)
        {
            warnedOffline = true;
            Plugin.Log.LogWarning("Steam client is not logged on to Steam servers: login tickets cannot be validated.");
            Toast.Show("Steam is offline on this PC (account used elsewhere?). Reconnect Steam, then restart the game.", 30f);
        }
        float waited = 0f;
        // Uses unscaled time, so a zero timescale cannot stall the wait. The total delay is at
        // most about 6.75s.
        while (responses <= baseline && waited < 6f) { waited += Time.unscaledDeltaTime; yield return null; }
        yield return new WaitForSecondsRealtime(0.75f);

        bool verified = responses > baseline;
        Plugin.Log.LogInfo(verified
            ? $"Auth fix: Steam validated the ticket after {waited:0.0}s ({lastResult}), sending authorization."
            : "Auth fix: no Steam ticket confirmation after 6s, sending authorization anyway.");

        // If the connection dropped during the wait, the held packet is discarded without being
        // sent.
        if (NetworkManager.Instance == null || NetworkManager.Instance.CurrentState != NetworkState.Connected)
            yield break;
        bypass = true;
        try { NetworkManager.Instance.Send(msg); }
        finally { bypass = false; }
    }
}

[HarmonyPatch(typeof(ConnectingScreen), "OnAuthFailed")]
internal static class Patch_AuthFailed
{
    static void Prefix(ConnectingScreen __instance)
    {
        AuthFix.Fails++;
        Plugin.Log.LogWarning($"Server refused the login (attempt {AuthFix.Fails}).");
        // With MaxAttempts 6, failures 1 to 5 reset retries to 0, and the sixth leaves it
        // unchanged.
        if (Settings.AuthFix.Value && AuthFix.Fails < AuthFix.MaxAttempts)
            Traverse.Create(__instance).Field("retries").SetValue(0);
    }
}

[HarmonyPatch(typeof(ConnectingScreen), "OnAuthResponse")]
internal static class Patch_AuthResponse
{
    static void Postfix()
    {
        Plugin.Log.LogInfo($"Logged in (after {AuthFix.Fails} refused attempt(s)).");
        AuthFix.Fails = 0;
    }
}
