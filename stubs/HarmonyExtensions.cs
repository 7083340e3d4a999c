// Stand-in for the mod loader's Harmony fork (HarmonyX): its UnpatchSelf, over the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Only this instance's own patches; a bare UnpatchAll() would take every mod's.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
