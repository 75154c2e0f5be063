/*
 * After the vote history loads from a game session, this Harmony postfix flags the sideways table
 * for a rebuild.
 */
using HarmonyLib;
using Mindnight;

namespace QualityOfLife
{
    [HarmonyPatch(typeof(VoteHistory), nameof(VoteHistory.LoadFromGameSession))]
    internal static class Patch_VoteHistoryLoad
    {
        private static void Postfix()
        {
            VoteHistoryView.OnHistoryChanged();
        }
    }
}
