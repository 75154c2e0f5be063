using System.Reflection;
using HarmonyLib;

namespace QualityOfLife
{
    // Reads MoreGamemodes' public Api by reflection (as Sandbox reads Api.Alignment): null/false
    // when that mod is not loaded. The handles are looked up once.
    internal static class MoreGamemodesLink
    {
        private static bool looked;
        private static PropertyInfo mode;
        private static PropertyInfo alphas;

        // "ALPHAS", "PAYLOAD" or null.
        public static string Mode
        {
            get
            {
                Look();
                try { return mode != null ? mode.GetValue(null, null) as string : null; }
                catch { return null; }
            }
        }

        public static bool IsAlphasGame
        {
            get
            {
                Look();
                try { return alphas != null && (bool)alphas.GetValue(null, null); }
                catch { return false; }
            }
        }

        private static void Look()
        {
            if (looked) return;
            looked = true;
            var api = AccessTools.TypeByName("MoreGamemodes.Api");
            mode = api?.GetProperty("Mode");
            alphas = api?.GetProperty("IsAlphasGame");
        }
    }
}
