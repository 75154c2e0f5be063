/*
 * Builds the game log as plain text, one section after another: a header with date, map, duration
 * and result, then players with revealed roles and tags, node and proposal history, public chat
 * without coded or token lines, and notes. Roles and nodes need the live PlayManager, so without
 * it the role column is blank and the node section is left out. The text is saved as UTF-8 without
 * a byte order mark under ExportFeature.Folder, in a file named after start time and map, and
 * Write returns its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mindnight;
using Mindnight.Data;
using Mindnight.Packets.Clientbound;
using UnityEngine;

namespace QualityOfLife
{
    // One readable txt per game: roles, proposals, public messages, your notes.
    internal static class ExportWriter
    {
        // Coded chat lines, left out of the export.
        private static readonly Regex CodedMessage = new Regex(@"^\[(ALPHAS|PAYLOAD|MG|QOL)\]\s+[0-9A-Z]{16}$");

        public static string Write()
        {
            SessionData s = Game.S;
            if (s == null) throw new InvalidOperationException("no game to export");
            PlayManager pm = Game.Active ? Game.PM : null;

            StringBuilder b = new StringBuilder();
            // A zero start tick means the start was never seen, so the session's creation time
            // stands in for the date and the file name.
            DateTime start = new DateTime(s.StartUtcTicks == 0 ? s.CreatedUtcTicks : s.StartUtcTicks, DateTimeKind.Utc).ToLocalTime();
            bool approx;
            string time = GameTimer.Elapsed(out approx);

            b.AppendLine("MINDNIGHT game log, exported by Quality Of Life 0.6.3 (by Jalnodor)");
            b.AppendLine(new string('=', 64));
            b.AppendLine(string.Format("Date     : {0:yyyy-MM-dd HH:mm}", start));
            b.AppendLine("Map      : " + s.Map);
            b.AppendLine("Duration : " + time + (approx ? " (approx., started from a reconnection)" : ""));
            if (!string.IsNullOrEmpty(s.Result)) b.AppendLine("Result   : " + s.Result);
            if (pm != null && pm.localGuy != null) b.AppendLine("You      : " + Game.PlainLabel(pm.localGuy));
            b.AppendLine();

            // Who had which role.
            Dictionary<int, string> roles = new Dictionary<int, string>();
            if (pm != null && pm.gameEndPacket?.Roles != null)
                foreach (SlotRole sr in pm.gameEndPacket.Roles) roles[sr.Slot] = sr.Role.ToString().ToUpperInvariant();

            b.AppendLine("PLAYERS");
            foreach (PlayerData p in s.Players.OrderBy(x => x.Number))
            {
                string role = roles.TryGetValue(p.Slot, out string r) ? r : "";
                string tag = p.Tag > 0 ? "tag: " + Tags.Get(p.Tag).Label : "";
                // Fixed widths line the columns up; TrimEnd drops the padding left when role and
                // tag are empty.
                b.AppendLine(string.Format("  {0,2}. {1,-22} {2,-9} {3}", p.Number, p.Name, role, tag).TrimEnd());
            }
            b.AppendLine();

            // Node history: who proposed what and the final vote.
            MatchHistory matchHistory = pm?.GameSession?.MatchHistory;
            if (matchHistory != null)
            {
                b.AppendLine("NODES");
                foreach (NodeHistory node in matchHistory.NodeHistory)
                {
                    // One hack reads HACKED (1 hack) and two read HACKED (2 hacks); any other
                    // state prints its enum name in capitals.
                    string result = node.State == NodeState.Completed ? "SECURED"
                        : node.State == NodeState.Hacked ? string.Format("HACKED ({0} hack{1})", node.NumHacks, node.NumHacks > 1 ? "s" : "")
                        : node.State.ToString().ToUpperInvariant();
                    b.AppendLine(string.Format("  Node {0}: {1}", node.NodeNumber, result));
                    int attempt = 1;
                    foreach (ProposeHistory proposal in node.ProposeHistoryList)
                    {
                        string agreed = Names(proposal.AgreedGuys), refused = Names(proposal.RefusedGuys), team = Names(proposal.ProposedPlayers);
                        // Only completed proposals show who voted for and against; the attempt
                        // number restarts at 1 for each node.
                        string vote = proposal.IsCompleted ? " | for: " + agreed + " | against: " + refused : "";
                        b.AppendLine(string.Format("    #{0} by {1}: [{2}]{3}", attempt++, Game.PlainLabel(proposal.Proposer), team, vote));
                    }
                }
                b.AppendLine();
            }

            // Public chat.
            b.AppendLine("CHAT");
            foreach (ChatLineData l in s.Chat)
            {
                // The filters test the stripped, trimmed text, so markup or surrounding spaces do
                // not keep a coded or token line in the log.
                string message = Strip(l.Message).Trim();
                if (CodedMessage.IsMatch(message)) continue;
                if (VerifyToken.TryParse(message) != null) continue;
                string t = l.TimeKnown ? new DateTime(l.UtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm:ss") : "--:--:--";
                string offset = l.TimeKnown && s.StartUtcTicks != 0 && l.UtcTicks >= s.StartUtcTicks
                    ? "+" + GameTimer.Format(TimeSpan.FromTicks(l.UtcTicks - s.StartUtcTicks)) : "";
                // Non-negative slots are players and get their number; other lines keep their
                // stripped sender.
                string who = l.Slot >= 0 ? NumberedFrom(l) : Strip(l.From);
                b.AppendLine(string.Format("  [{0}] {1,-8} {2}{3}", t, offset, who, Strip(l.Message)));
            }
            b.AppendLine();

            // Your notes.
            b.AppendLine("NOTES");
            if (!string.IsNullOrEmpty(s.GlobalNotes))
            {
                b.AppendLine("  Global:");
                // Splitting on \n and trimming \r reads both LF and CRLF notes line by line.
                foreach (string line in s.GlobalNotes.Split('\n')) b.AppendLine("    " + line.TrimEnd('\r'));
            }
            foreach (PlayerData p in s.Players.OrderBy(x => x.Number))
            {
                // Players with neither notes nor a tag are left out of this section.
                if (string.IsNullOrEmpty(p.Notes) && p.Tag == 0) continue;
                b.AppendLine(string.Format("  {0}. {1}{2}:", p.Number, p.Name, p.Tag > 0 ? " [" + Tags.Get(p.Tag).Label + "]" : ""));
                if (!string.IsNullOrEmpty(p.Notes))
                    foreach (string line in p.Notes.Split('\n')) b.AppendLine("    " + line.TrimEnd('\r'));
            }

            Directory.CreateDirectory(ExportFeature.Folder);
            string stamp = string.Format("{0:yyyy-MM-dd_HH-mm}_{1}", start, Sanitize(s.Map));
            string path = Path.Combine(ExportFeature.Folder, stamp + ".txt");
            // Name collisions get _2, _3 and so on, so an earlier export from the same minute and
            // map is not overwritten.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(ExportFeature.Folder, string.Format("{0}_{1}.txt", stamp, n));
            File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
            return path;
        }

        // Players' chat lines are written as "1. Name: ...".
        private static string NumberedFrom(ChatLineData line)
        {
            PlayerData p = Game.S.Players.FirstOrDefault(x => x.Slot == line.Slot);
            // A slot with no matching player falls back to the stripped sender text.
            if (p == null) return Strip(line.From);
            return string.Format("{0}. {1}: ", p.Number, p.Name);
        }

        private static string Names(List<Guy> guys)
        {
            if (guys == null || guys.Count == 0) return "-";
            return string.Join(", ", guys.Select(Game.PlainLabel).ToArray());
        }

        // Game markup and sprite tags turned into plain text.
        public static string Strip(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A sprite tag, quoted or not, becomes its name between colons: <sprite name="star">
            // turns into :star:.
            s = Regex.Replace(s, @"<sprite name=""?([^"">]+)""?>", ":$1:");
            // Then any tag that opens with a letter or #, such as <b> or </color>, is removed.
            // Text like <3 stays because a digit follows the <.
            s = Regex.Replace(s, @"</?[a-zA-Z#][^<>]*>", "");
            return s;
        }

        private static string Sanitize(string s)
        {
            // Each character the file system rejects in names becomes an underscore.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
