// Stand-in for the one HarmonyX member (the Harmony build the mod loader ships) that plain
// Lib.Harmony lacks: removing every patch this Harmony instance made.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
