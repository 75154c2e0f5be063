/*
 * Shows country flags next to player names in the lobby and during a game. Lobby panels record
 * each nickname's Steam id and get a flag image. In a game, players are matched to Steam ids
 * through the local Steam name or, in custom matches, through lobby nicknames, and at game end
 * through the packet's identities. Country codes come from a JSON cache on disk; missing or stale
 * ids are queued, and Tick runs up to two coroutines that read the public Steam profile, store the
 * code and call Refresh to redraw every tracked image. Flag sprites are cut from an embedded PNG
 * atlas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace QualityOfLife;

// Country fetched from the public Steam community profile.
internal static class CountryFlags
{
    /// <summary>
    /// Country is a two-letter code, or an empty string for a profile with no country; Ticks is the
    /// UTC fetch time used to judge staleness.
    /// </summary>
    private class Entry { public string Country; public long Ticks; }

    /// <summary>
    /// Entries older than two days are fetched again, and an id tried within the last ten minutes
    /// is not requested again.
    /// </summary>
    private const float RefreshDays = 2f, RetryMinutes = 10f;

    private static Texture2D atlas;
    private static readonly Dictionary<string, Rect> cells = new Dictionary<string, Rect>();
    private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    /// <summary>
    /// Stays null until the first CountryOf call loads it from disk.
    /// </summary>
    private static Dictionary<string, Entry> cache;
    private static readonly Queue<string> queue = new Queue<string>();
    /// <summary>
    /// Mirrors the queue so an id is enqueued at most once until its fetch ends.
    /// </summary>
    private static readonly HashSet<string> queued = new HashSet<string>();
    private static readonly Dictionary<string, DateTime> lastAttempt = new Dictionary<string, DateTime>();
    /// <summary>
    /// Number of running Fetch coroutines; Tick keeps it at two or fewer.
    /// </summary>
    private static int inFlight;

    private static readonly Dictionary<string, string> steamIdByName =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, string> steamIdBySlot = new Dictionary<int, string>();
    private static readonly Dictionary<int, Image> gameFlags = new Dictionary<int, Image>();
    /// <summary>
    /// A country set here for a slot replaces the looked-up one in Refresh; it is cleared by
    /// AttachGame.
    /// </summary>
    private static readonly Dictionary<int, string> fakeCountryBySlot = new Dictionary<int, string>();
    /// <summary>
    /// Pairs each lobby flag image with its Steam id so Refresh can reapply it after a fetch.
    /// </summary>
    private static readonly List<KeyValuePair<Image, string>> lobbyFlags = new List<KeyValuePair<Image, string>>();
    private static readonly AccessTools.FieldRef<LobbyUserPanel, Image> AvatarRef =
        AccessTools.FieldRefAccess<LobbyUserPanel, Image>("imgAvatar");
    public static MatchType LastMatchType = MatchType.Custom;
    /// <summary>
    /// True only in custom matches with Regular naming; OnGameEnd uses it as a gate.
    /// </summary>
    private static bool realNames;

    private static bool NamesCanBeReal(NamingConvention n) =>
        n == NamingConvention.Regular || n == NamingConvention.UseSteamNames || n == NamingConvention.FirstNameAnonymous;

    /// <summary>
    /// Any exception from Steam gives null, which callers treat as an unknown player.
    /// </summary>
    private static string MyName()
    { try { return Steamworks.SteamFriends.GetPersonaName(); } catch { return null; } }
    private static string MyId()
    { try { return Steamworks.SteamUser.GetSteamID().m_SteamID.ToString(); } catch { return null; } }
    /// <summary>
    /// Returns a copy of the atlas codes, which is empty when the embedded resources are missing.
    /// </summary>
    public static List<string> Codes()
    {
        if (atlas == null) LoadAtlas();
        return new List<string>(cells.Keys);
    }

    public static void SetFakeCountry(int slot, string cc) { fakeCountryBySlot[slot] = cc; Refresh(); }

    private static string CachePath => Path.Combine(Plugin.DataDir, "countries.json");

    /// <summary>
    /// An empty code, which includes the empty string cached for profiles without a country, gives
    /// no flag. The null test on a cached sprite also catches one Unity has destroyed, so it is
    /// rebuilt.
    /// </summary>
    public static Sprite Flag(string cc)
    {
        if (string.IsNullOrEmpty(cc)) return null;
        if (sprites.TryGetValue(cc, out var s) && s != null) return s;
        if (atlas == null) LoadAtlas();
        if (!cells.TryGetValue(cc, out var r)) return null;
        s = Sprite.Create(atlas, r, new Vector2(0.5f, 0.5f), 100f);
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        sprites[cc] = s;
        return s;
    }

    private static void LoadAtlas()
    {
        var asm = Assembly.GetExecutingAssembly();
        using (var png = asm.GetManifestResourceStream("flags.png"))
        using (var map = asm.GetManifestResourceStream("flags.txt"))
        {
            // With either resource missing, atlas stays null and the next call tries to load it
            // again.
            if (png == null || map == null) return;
            var bytes = new byte[png.Length];
            png.Read(bytes, 0, bytes.Length);
            // The 2x2 size is replaced by LoadImage; point filtering keeps the small flags sharp.
            atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            atlas.LoadImage(bytes);
            atlas.filterMode = FilterMode.Point;
            // Line i of the map names cell i in a grid 16 wide, each cell 26x20. For i = 17: x =
            // 26, y = 20, and the rect's y is height - 40, because texture rows count from the
            // bottom. Trim drops a trailing '\r'.
            var names = new StreamReader(map).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                int x = (i % 16) * 26, y = (i / 16) * 20;
                cells[names[i].Trim()] = new Rect(x, atlas.height - y - 20, 26, 20);
            }
        }
    }

    /// <summary>
    /// Reads a JSON object keyed by Steam id, with values {cc, t}; any error leaves the cache empty
    /// or partly filled.
    /// </summary>
    private static void LoadCache()
    {
        cache = new Dictionary<string, Entry>();
        try
        {
            if (!File.Exists(CachePath)) return;
            var root = MiniJson.Read(File.ReadAllText(CachePath)) as Dictionary<string, object>;
            if (root == null) return;
            foreach (var kv in root)
                if (kv.Value is Dictionary<string, object> o)
                    cache[kv.Key] = new Entry { Country = MiniJson.Str(o, "cc"), Ticks = MiniJson.Long(o, "t") };
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file after each fetch; write errors are swallowed.
    /// </summary>
    private static void SaveCache()
    {
        try
        {
            var root = new Dictionary<string, object>();
            foreach (var kv in cache)
                root[kv.Key] = new Dictionary<string, object> { ["cc"] = kv.Value.Country, ["t"] = kv.Value.Ticks };
            File.WriteAllText(CachePath, MiniJson.Write(root));
        }
        catch { }
    }

    /// <summary>
    /// A stale entry is still returned while a refresh is queued. Null means unknown, disabled, or
    /// no id, and an unknown id is requested on every call, which Request deduplicates.
    /// </summary>
    public static string CountryOf(string steamId)
    {
        if (string.IsNullOrEmpty(steamId) || !Settings.CountryFlags.Value) return null;
        if (cache == null) LoadCache();
        if (cache.TryGetValue(steamId, out var e))
        {
            if ((DateTime.UtcNow - new DateTime(e.Ticks, DateTimeKind.Utc)).TotalDays >= RefreshDays)
                Request(steamId);
            return e.Country;
        }
        Request(steamId);
        return null;
    }

    private static void Request(string steamId)
    {
        if (lastAttempt.TryGetValue(steamId, out var at) && (DateTime.UtcNow - at).TotalMinutes < RetryMinutes)
            return;
        if (queued.Add(steamId)) queue.Enqueue(steamId);
    }

    /// <summary>
    /// Only starts fetches when Plugin.Instance exists to host the coroutines; otherwise ids wait
    /// in the queue.
    /// </summary>
    public static void Tick()
    {
        while (inFlight < 2 && queue.Count > 0 && Plugin.Instance != null)
        {
            inFlight++;
            Plugin.Instance.StartCoroutine(Fetch(queue.Dequeue()));
        }
    }

    private static IEnumerator Fetch(string steamId)
    {
        // Set before the request, so both failures and successes block a new attempt for
        // RetryMinutes.
        lastAttempt[steamId] = DateTime.UtcNow;
        string cc = null;
        using (var req = UnityWebRequest.Get("https://steamcommunity.com/profiles/" + steamId))
        {
            req.timeout = 12; // default is unlimited, so a dead connection would pin an inFlight slot forever
            yield return req.SendWebRequest();
            if (!req.isNetworkError && !req.isHttpError)
            {
                // The code is taken from the flag image path in the page. Storing an empty string
                // when none is found caches that answer for two days.
                var m = Regex.Match(req.downloadHandler.text ?? "", @"countryflags/([a-z]{2})\.gif");
                cc = m.Success ? m.Groups[1].Value : ""; // public profile without a country
            }
        }
        // The slot and the queued mark are released whatever the outcome, so a failed id can be
        // queued again once RetryMinutes has passed.
        inFlight--;
        queued.Remove(steamId);
        if (cc == null) yield break; // transient failure, retry after RetryMinutes

        cache[steamId] = new Entry { Country = cc, Ticks = DateTime.UtcNow.Ticks };
        SaveCache();
        // Redraws every lobby and game flag so the new code shows at once.
        Features.Safe("flags refresh", Refresh, show: false);
    }

    /// <summary>
    /// The nickname map is case-insensitive and feeds AttachGame. SetPlayer can run again on the
    /// same panel, so the QolFlag holder is made only once per avatar cell and reused after that.
    /// </summary>
    public static void OnLobbyPanel(LobbyUserPanel panel, LobbyPlayer player)
    {
        if (panel == null || player == null) return;
        if (!string.IsNullOrEmpty(player.Nickname) && !string.IsNullOrEmpty(player.SteamId))
            steamIdByName[player.Nickname] = player.SteamId;

        var avatar = AvatarRef(panel);
        if (avatar == null) return;
        var cell = avatar.transform.parent;
        var flagCell = cell.Find("QolFlag");
        Image img;
        if (flagCell == null)
        {
            var holder = UIKit.Rect("QolFlag", cell);
            // Takes the avatar's index, which pushes the avatar one place to the right.
            holder.SetSiblingIndex(avatar.transform.GetSiblingIndex()); // first, left of the avatar
            var lay = holder.gameObject.AddComponent<LayoutElement>();
            lay.preferredWidth = 34;
            lay.minWidth = 34;
            img = UIKit.Image(holder, "Flag", null, Color.white);
            UIKit.Place(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26, 20));
        }
        else img = flagCell.GetComponentInChildren<Image>(true);

        // Dropping any earlier entry for this image keeps one entry per image when a panel is
        // given a different player.
        lobbyFlags.RemoveAll(kv => kv.Key == null || kv.Key == img);
        lobbyFlags.Add(new KeyValuePair<Image, string>(img, player.SteamId));
        Apply(img, player.SteamId);
    }

    /// <summary>
    /// Clears all per-game slot state. Missing session options count as AllAnonymous, so no flags
    /// are shown.
    /// </summary>
    public static void AttachGame(PlayManager pm)
    {
        gameFlags.Clear();
        steamIdBySlot.Clear();
        fakeCountryBySlot.Clear();
        var naming = pm.GameSession != null && pm.GameSession.Options != null ? pm.GameSession.Options.NamingConvention : NamingConvention.AllAnonymous;
        bool custom = LastMatchType == MatchType.Custom;
        realNames = custom && naming == NamingConvention.Regular;
        if (!NamesCanBeReal(naming))
        {
            Plugin.Log.LogInfo($"Flags: anonymous names ({naming}), no flags in game.");
            return;
        }
        var me = MyName();
        var meId = MyId();
        int found = 0;
        foreach (var g in pm.GuysList)
        {
            string steamId = null;
            // Your own name maps to your own Steam id in any match type; other players are matched
            // only in custom matches.
            if (!string.IsNullOrEmpty(me) && string.Equals(g.Username, me, StringComparison.OrdinalIgnoreCase))
                steamId = meId;
            else if (custom && !string.IsNullOrEmpty(g.Username))
                steamIdByName.TryGetValue(g.Username, out steamId);
            if (!string.IsNullOrEmpty(steamId)) { steamIdBySlot[g.Slot] = steamId; found++; }

            // Images start hidden under the username text; Refresh shows them when a flag exists.
            if (g.txtUsername == null) continue;
            var img = UIKit.Image(g.txtUsername.transform, "QolFlag", null, Color.white);
            UIKit.Place(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26, 20));
            img.gameObject.SetActive(false);
            gameFlags[g.Slot] = img;
        }
        Plugin.Log.LogInfo($"Flags: {found}/{pm.GuysList.Count} players with a known Steam account ({naming}, {LastMatchType}).");
        Refresh();
    }

    /// <summary>
    /// Only the images are dropped; slot ids stay until the next AttachGame.
    /// </summary>
    public static void Detach() => gameFlags.Clear();

    // Slots hold Steam ids from the end-of-game identities only when real names are in use.
    public static void OnGameEnd(GameEndPacket packet)
    {
        // Identities from the packet overwrite the slot ids guessed from names.
        if (packet?.PlayerIdentities == null || !realNames) return;
        foreach (var id in packet.PlayerIdentities)
            if (!string.IsNullOrEmpty(id.Steamid)) steamIdBySlot[id.Slot] = id.Steamid;
        Refresh();
    }

    /// <summary>
    /// Lobby flags are always redrawn; game flags only while Game.Active.
    /// </summary>
    public static void Refresh()
    {
        lobbyFlags.RemoveAll(kv => kv.Key == null);
        foreach (var kv in lobbyFlags)
            Apply(kv.Key, kv.Value);

        if (!Game.Active) return;
        foreach (var kv in gameFlags)
        {
            var img = kv.Value;
            if (img == null) continue;
            steamIdBySlot.TryGetValue(kv.Key, out var steamId);
            if (fakeCountryBySlot.TryGetValue(kv.Key, out var fake)) ApplyCountry(img, fake);
            else Apply(img, steamId);

            if (!img.gameObject.activeSelf) continue;
            var guy = Game.PM.GuyArray[kv.Key];
            if (guy == null) continue;
            // The flag sits 16 units right of the visible text, whose width is its preferred width
            // capped by the rect. For text 100 wide, the flag's x is 66 from the center.
            float width = Mathf.Min(guy.txtUsername.GetPreferredValues(guy.txtUsername.text).x,
                guy.txtUsername.rectTransform.rect.width);
            img.rectTransform.anchoredPosition = new Vector2(width / 2f + 16f, 1f);
        }
    }

    private static void Apply(Image img, string steamId) => ApplyCountry(img, CountryOf(steamId));

    /// <summary>
    /// Hides the flag when the setting is off or there is no sprite, keeping the old sprite. A
    /// lobby flag toggles its QolFlag holder so the layout gives back its width; a game image is
    /// itself named QolFlag, so it toggles itself.
    /// </summary>
    private static void ApplyCountry(Image img, string cc)
    {
        var sprite = Flag(cc);
        bool show = Settings.CountryFlags.Value && sprite != null;
        if (show) img.sprite = sprite;
        var target = img.transform.parent != null && img.transform.parent.name == "QolFlag"
            ? img.transform.parent.gameObject : img.gameObject;
        if (target.activeSelf != show) target.SetActive(show);
    }
}

/// <summary>
/// Runs before Load, so LastMatchType is already set when AttachGame reads it.
/// </summary>
[HarmonyPatch(typeof(GameSession), nameof(GameSession.Load))]
internal static class Patch_GameSessionLoad
{
    private static void Prefix(GameFoundPacket gameFoundPacket)
    {
        if (gameFoundPacket != null) CountryFlags.LastMatchType = gameFoundPacket.MatchType;
    }
}

/// <summary>
/// Runs after the game has filled the panel, inside Features.Safe, so an error here does not break
/// SetPlayer.
/// </summary>
[HarmonyPatch(typeof(LobbyUserPanel), nameof(LobbyUserPanel.SetPlayer))]
internal static class Patch_LobbyUserPanel
{
    private static void Postfix(LobbyUserPanel __instance, LobbyPlayer lobbyPlayer)
    {
        Features.Safe("lobby flag", () => CountryFlags.OnLobbyPanel(__instance, lobbyPlayer), show: false);
    }
}
