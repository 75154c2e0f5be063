// Stand-in for Steamworks.NET: plain sign-in as a fixed local account (MINDNIGHT_STEAM_NAME / MINDNIGHT_STEAM_ID), no Steam client.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1 }

    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public override string ToString() => m_SteamID.ToString();
    }

    public struct HAuthTicket
    {
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) => m_HAuthTicket = value;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public EResult m_eResult;
    }

    public static class SteamAPI
    {
        // Callbacks become due at the RunCallbacks after the one that sees them, so they always arrive on a later frame.
        static readonly List<object> waiting = new List<object>(), due = new List<object>();

        /// <summary>
        /// Always reports success here, while Steamworks' SteamAPI.Init returns false when it
        /// cannot reach a running Steam client.
        /// </summary>
        public static bool Init() => true;

        public static void RunCallbacks()
        {
            var now = due.ToArray();
            due.Clear();
            due.AddRange(waiting);
            waiting.Clear();
            foreach (var result in now) Dispatch?.Invoke(result);
        }

        internal static event Action<object> Dispatch;
        internal static void Post(object result) => waiting.Add(result);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => Environment.GetEnvironmentVariable("MINDNIGHT_STEAM_NAME") is string n && n != "" ? n : "Player";
    }

    public static class SteamUser
    {
        static uint lastTicket;

        public static CSteamID GetSteamID()
            => new CSteamID(ulong.TryParse(Environment.GetEnvironmentVariable("MINDNIGHT_STEAM_ID"), out var id) ? id : 76561198000000001UL);

        /// <summary>
        /// Fixed to true here, while Steamworks' BLoggedOn is false whenever the user is not logged
        /// on to Steam.
        /// </summary>
        public static bool BLoggedOn() => true;

        // The ticket names the account and the handle; the response callback follows on a later frame.
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            var ticket = new HAuthTicket(++lastTicket);
            var bytes = Encoding.UTF8.GetBytes($"ticket:{GetSteamID().m_SteamID}:{ticket.m_HAuthTicket}");
            pcbTicket = (uint)Math.Min(bytes.Length, Math.Min(cbMaxTicket, pTicket.Length));
            Array.Copy(bytes, pTicket, pcbTicket);
            SteamAPI.Post(new GetAuthSessionTicketResponse_t { m_eResult = EResult.k_EResultOK });
            return ticket;
        }
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        readonly DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public Callback(DispatchDelegate func)
        {
            this.func = func;
            SteamAPI.Dispatch += OnResult;
        }

        void OnResult(object result)
        {
            if (result is T r) func(r);
        }
    }
}
