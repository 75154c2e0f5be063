// Stand-in for the HarmonyX-only static Harmony.UnpatchID, on top of Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtras
    {
        extension(Harmony)
        {
            public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
        }
    }
}
