using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mindnight;
using Mindnight.Packets.Clientbound;
using UnityEngine;

namespace QualityOfLife
{
    // The live match as the mod sees it: the PLAY scene's PlayManager and the saved session of
    // that game. No game event marks the start of a match, so the PlayManager is noticed by
    // polling: every frame, and whenever Active is read.
    internal static class Game
    {
        private static bool active;
        private static PlayManager begun;   // the last PlayManager set up: never twice

        public static PlayManager PM { get; private set; }
        public static SessionData S => Store.Current;
        public static bool Restored { get; private set; }

        public static bool Active
        {
            get { Tick(); return active; }
        }

        public static void Tick()
        {
            if (active && PM == null) OnExit();   // destroyed without its OnDestroy
            PlayManager pm = PlayManager.Instance;
            if (active || pm == null || ReferenceEquals(pm, begun)) return;
            if (pm.ui == null || pm.GameSession == null || pm.GuysList == null || pm.GuysList.Count == 0) return;
            Begin(pm);
        }

        // Once per match, scene reloads included: the saved session comes back when the match is the same.
        private static void Begin(PlayManager pm)
        {
            begun = pm;
            PM = pm;
            active = true;
            string key = KeyOf(pm);
            SessionData s = Store.Current != null && Store.Current.Key == key ? Store.Current : Store.LoadLast();
            Restored = s != null && s.Key == key && !s.Ended;
            if (!Restored)
            {
                long now = DateTime.UtcNow.Ticks;
                s = new SessionData { Key = key, Map = pm.GameSession.Map.ToString(), CreatedUtcTicks = now, StartUtcTicks = now };
            }
            Store.Current = s;
            foreach (Guy g in pm.GuysList)
            {
                PlayerData p = s.Player(g.Slot);
                p.Name = g.Username ?? "";
                p.Color = ColorIndex(g);
                p.Number = Number(g.Slot);
            }
            Store.MarkDirty();
            Store.SaveNow();
            Plugin.Log.LogInfo("Game: " + pm.GuysList.Count + " players on " + s.Map + (Restored ? ", saved session restored." : "."));
            Features.OnGameInit(pm);
        }

        // The map and every slot with its name, as MoreGamemodes keys a match.
        private static string KeyOf(PlayManager pm)
        {
            return pm.GameSession.Map + "|" + string.Join("|", pm.GuysList.OrderBy(g => g.Slot)
                .Select(g => g.Slot + ":" + g.Username).ToArray());
        }

        // A match joined while under way: without a saved session its clock starts from here.
        public static void OnMatchUpdate(MatchUpdatePacket packet)
        {
            if (!Active || Restored || S.StartApprox) return;
            S.StartApprox = true;
            S.StartUtcTicks = DateTime.UtcNow.Ticks;
            Store.MarkDirty();
        }

        public static void OnGameEnd(GameEndPacket gameEnd)
        {
            if (!Active) return;
            S.Ended = true;
            S.EndUtcTicks = DateTime.UtcNow.Ticks;
            S.Result = gameEnd == null || gameEnd.Canceled ? "" : gameEnd.Hacked ? "HACKER WINS" : "AGENT WINS";
            Store.MarkDirty();
            Store.SaveNow();
            Features.OnGameEnd();
        }

        // Before the game's own cleanup. Inactive first: leaving must not clear the bans saved with the game.
        public static void OnExit()
        {
            if (!active) return;
            active = false;
            Features.OnGameExit();
            Store.SaveNow();
            PM = null;
            Restored = false;
        }

        public static PlayerData Player(int slot) => S?.Player(slot);

        // "1. Name", counted from the first proposer; the next proposer is the next slot.
        public static int Number(int slot)
        {
            int n = PM != null ? PM.GuysList.Count : 0;
            if (n == 0) return slot + 1;
            int first = PM.GameSession != null ? PM.GameSession.FirstPlayer : 0;
            return ((slot - first) % n + n) % n + 1;
        }

        public static string RichLabel(Guy g) => Number(g.Slot) + ". " + PlayerColors.GuyName(g);

        public static string PlainLabel(Guy g) => g == null ? "?" : Number(g.Slot) + ". " + g.Username;

        public static List<Guy> GuysByNumber()
        {
            return PM == null ? new List<Guy>() : PM.GuysList.OrderBy(g => Number(g.Slot)).ToList();
        }

        public static Color ColorOf(Guy g)
        {
            int i = ColorIndex(g);
            List<Color> colors = TextColors();
            if (colors != null && i >= 0 && i < colors.Count) return colors[i];
            return g != null && g.txtUsername != null ? g.txtUsername.color : Color.white;
        }

        // The player's index in the game's colour list, read back from its coloured name; -1 unknown.
        private static int ColorIndex(Guy g)
        {
            List<Color> colors = TextColors();
            if (g == null || colors == null) return -1;
            Match m = Regex.Match(PlayerColors.GuyName(g) ?? "", "<color=#?([0-9A-Fa-f]{6})");
            Color c;
            if (!m.Success || !ColorUtility.TryParseHtmlString("#" + m.Groups[1].Value, out c))
            {
                if (g.txtUsername == null) return -1;
                c = g.txtUsername.color;
            }
            string hex = ColorUtility.ToHtmlStringRGB(c);
            return colors.FindIndex(x => ColorUtility.ToHtmlStringRGB(x) == hex);
        }

        private static List<Color> TextColors()
        {
            return Traverse.Create(typeof(PlayerColors)).Field("TextColors").GetValue<List<Color>>();
        }
    }
}
